/*
 * Holds the state of one file transfer: a fixed-size buffer and how far it is filled, the data
 * stream, source address, file name, start time, checksum, last error and three callbacks. HTTP
 * and FTP transfers share this state through the base class and differ only in the request and
 * response types they declare.
 */
using System;
using System.IO;
using System.Net;
using miralio.App_Code;

namespace ___codefort
{
    public abstract class FileTransferBase
    {
        public int BufferOffset;
        public long TotalBytes;
        public double Progress;
        public Stream DataStream;
        public byte[] Buffer;
        public Uri Uri;
        public string FileName;
        public DateTime StartTime;
        public byte[] Checksum;
        public Exception LastError;
        WebRequest Request;
        WebResponse Response;
        public ResponseInfoDelegate ResponseInfoCallback;
        public ProgressDelegate ProgressCallback;
        public DoneDelegate DoneCallback;

        public FileTransferBase(int buffSize)
        {
            this.BufferOffset = 0;
            // The buffer length is fixed here by buffSize, and DataStream stays null until a
            // caller sets it.
            Buffer = new byte[buffSize];
            DataStream = null;
        }
    }

    public sealed class HttpTransfer : FileTransferBase
    {
        HttpWebRequest Request;
        HttpWebResponse Response;

        public HttpTransfer(int buffSize)
            : base(buffSize)
        {
        }
    }

    public sealed class FtpTransfer : FileTransferBase
    {
        FtpWebRequest Request;
        FtpWebResponse Response;

        public FtpTransfer(int buffSize) :
            base(buffSize)
        {
        }
    }
}
