using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace ___codefort
{
    public sealed partial class VpnController
    {
        public sealed partial class ManagementSession
        {
            private byte[] buffer = new byte[4096];
            private Decoder decoder = Encoding.UTF8.GetDecoder();
            private object writeLock = new object();
            private volatile bool closed;

            /// <summary>
            /// True once OpenVPN has closed the management link (or the session was closed here);
            /// no more lines will come.
            /// </summary>
            public bool IsClosed
            {
                get
                {
                    return closed;
                }
            }

            /// <summary>
            /// Sends one management command line. Commands may come from the window's thread and
            /// from the monitor at once, so writes are serialized. A link OpenVPN has already
            /// closed (it exits on SIGTERM or after a failure) is only logged.
            /// </summary>
            public void SendCommand(string command)
            {
                byte[] bytes = Encoding.ASCII.GetBytes(command + "\r\n");
                lock (writeLock)
                {
                    try
                    {
                        netStream.Write(bytes, 0, bytes.Length);
                        netStream.Flush();
                    }
                    catch (IOException ex)
                    {
                        closed = true;
                        miralio.App.Log.Info("openvpn management " + command + " " + ex.Message);
                    }
                    catch (ObjectDisposedException ex)
                    {
                        closed = true;
                        miralio.App.Log.Info("openvpn management " + command + " " + ex.Message);
                    }
                }
            }

            /// <summary>
            /// Returns the next line OpenVPN sent, without its line end. Null when no whole line
            /// arrived within the one-second read timeout, or when the link is closed (IsClosed).
            /// </summary>
            public string ReadLine()
            {
                if (list.Count == 0 && !closed)
                    Receive();
                if (list.Count == 0)
                    return null;

                string line = list.First.Value;
                list.RemoveFirst();
                return line;
            }

            /// <summary>
            /// Closes the link; a read waiting on it ends.
            /// </summary>
            public void Close()
            {
                closed = true;
                netStream.Close();
            }

            /// <summary>
            /// One read: the text is added to sBuilder, and every whole line in it moves to list.
            /// A timed-out read adds nothing; a read of 0 bytes or a broken link closes the session.
            /// </summary>
            private void Receive()
            {
                int count;
                try
                {
                    count = netStream.Read(buffer, 0, buffer.Length);
                }
                catch (IOException ex)
                {
                    // The one-second timeout reports TimedOut (WouldBlock where the socket layer
                    // reports it as a non-blocking read); anything else is a broken link.
                    SocketException socketException = ex.InnerException as SocketException;
                    if (socketException == null || (socketException.SocketErrorCode != SocketError.TimedOut && socketException.SocketErrorCode != SocketError.WouldBlock))
                        closed = true;
                    return;
                }
                catch (ObjectDisposedException)
                {
                    closed = true;
                    return;
                }

                if (count == 0)
                {
                    closed = true;
                    return;
                }

                char[] chars = new char[decoder.GetCharCount(buffer, 0, count)];
                decoder.GetChars(buffer, 0, count, chars, 0);
                sBuilder.Append(chars);

                string text = sBuilder.ToString();
                int start = 0;
                int end = text.IndexOf('\n', start);
                while (end >= 0)
                {
                    string line = text.Substring(start, end - start).TrimEnd('\r');
                    if (line.Length > 0)
                        list.AddLast(line);
                    start = end + 1;
                    end = text.IndexOf('\n', start);
                }
                sBuilder.Remove(0, start);
            }
        }
    }
}
