using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;

namespace ___codefort
{
    /// <summary>
    /// Watches whether the computer has a usable network connection, and checks the published
    /// client version (version.txt) against the running assembly.
    /// </summary>
    public sealed class NetworkMonitor
    {
        private bool isInternetAvailable;

        private bool updateAvailable;

        private string latestVersion;

        public NetworkMonitor()
        {
            this.isInternetAvailable = true;
            this.latestVersion = string.Empty;
        }

        /// <summary>
        /// True when, at the last Refresh, a network interface other than loopback or tunnel was up.
        /// </summary>
        public bool IsInternetAvailable
        {
            get
            {
                return this.isInternetAvailable;
            }
        }

        /// <summary>
        /// True when the last CheckForUpdates found a published version newer than this one.
        /// </summary>
        public bool UpdateAvailable
        {
            get
            {
                return this.updateAvailable;
            }
        }

        /// <summary>
        /// The version text of the last CheckForUpdates (empty when it could not be read).
        /// </summary>
        public string LatestVersion
        {
            get
            {
                return this.latestVersion;
            }
        }

        public static Version CurrentVersion
        {
            get
            {
                return typeof(NetworkMonitor).Assembly.GetName().Version;
            }
        }

        public void Refresh()
        {
            try
            {
                this.isInternetAvailable = NetworkInterface.GetIsNetworkAvailable();
            }
            catch (NetworkInformationException)
            {
                this.isInternetAvailable = false;
            }
        }

        /// <summary>
        /// Downloads the published version number (WebEndpoints.VersionUrl, plain text) and compares
        /// it with the running version. A failed download or an unreadable reply means no update.
        /// </summary>
        public void CheckForUpdates()
        {
            string reply;
            try
            {
                WebClient webClient = new WebClient();
                try
                {
                    reply = Encoding.UTF8.GetString(webClient.DownloadData(WebEndpoints.VersionUrl));
                }
                finally
                {
                    webClient.Dispose();
                }
            }
            catch (WebException)
            {
                reply = string.Empty;
            }
            this.latestVersion = reply.Trim();
            this.updateAvailable = IsNewerVersion(this.latestVersion, CurrentVersion);
        }

        /// <summary>
        /// True when latest is a version number (e.g. "2.1.0") greater than current. Missing parts
        /// count as 0, so "2.1" equals "2.1.0.0".
        /// </summary>
        public static bool IsNewerVersion(string latest, Version current)
        {
            Version version;
            if (string.IsNullOrEmpty(latest) || !Version.TryParse(latest.Trim(), out version))
            {
                return false;
            }
            return Normalize(version).CompareTo(Normalize(current)) > 0;
        }

        private static Version Normalize(Version version)
        {
            return new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
        }
    }
}
