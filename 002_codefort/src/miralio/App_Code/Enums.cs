/*
 * Declares the shared enum values and callback delegate signatures for connection state, protocol,
 * encryption, split status, progress and responses. None of them hold state or logic.
 */
using System;

#pragma warning disable 1591

namespace miralio
{
    public delegate void ShowMessageDelegate(string message, bool isError);
}

namespace miralio.App_Code
{
    public enum ConnectionState
    {

        Disconnected = 0,

        Connecting = 1,

        Connected = 2,

        Disconnecting = 3
    }

    public delegate void DoneDelegate(Uri uri, string response, Exception exception);

    public enum Enc
    {

        /// <summary>
        /// Enable is 0, so an unassigned Enc field or default(Enc) reads as Enable, not Disable.
        /// </summary>
        Enable = 0,

        Disable = 1
    }

    public enum EncryptionValue
    {

        Default = 0,

        Option1 = 1,

        Option2 = 2,

        Option3 = 3
    }

    /// <summary>
    /// Values 0 to 2 match ConnectionState numerically, but nothing here corresponds to
    /// Disconnecting (3).
    /// </summary>
    public enum OVPNConnectionState
    {

        Disconnected = 0,

        Connecting = 1,

        Connected = 2
    }

    public delegate void ProgressDelegate(int totalBytes, double pctComplete, double transferRate);

    public enum ProtocolEnum
    {

        Automatic = 0,

        PPTP = 1,

        L2TP = 2,

        SSTP = 3,

        OpenVPN_UDP = 4,

        OpenVPN_TCP = 5,

        VPNPROXY = 6,

        None = 7
    }

    public delegate void ResponseInfoDelegate(string statusDescr, string contentLength);

    public enum SplitStatus
    {

        /// <summary>
        /// As with Enc, default(SplitStatus) is Enable.
        /// </summary>
        Enable = 0,

        Disable = 1
    }
}
