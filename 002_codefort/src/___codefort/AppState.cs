using miralio.App_Code;

namespace ___codefort
{
    /// <summary>
    /// State shared by the pages. The SmartDNS connection must be Disconnected before a VPN connect.
    /// </summary>
    public static class AppState
    {
        public static ConnectionState SmartDnsState = ConnectionState.Disconnected;
    }
}
