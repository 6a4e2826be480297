using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Windows;
using miralio.App_Code;

namespace ___codefort
{
    public static class WebEndpoints
    {
        public const string PromotionBannerPath = "Banners/promotion.html";
        public const string BillingBannerPath = "Banners/billing.html";
        public const string FeedbackBannerPath = "Banners/feedback.html";
        public const string GettingStartedBannerPath = "Banners/GettingStarted/index.html";

        public const string TellAFriendPath = "about:blank/tell_a_friend.php";

        public const string TicketsPath = "about:blank/tickets.php";
        public const string FeedbackFormPath = "about:blank/feedback.php";
        public const string FeedbackPagePath = "about:blank/feedback.php";

        public const string HomePagePath = "about:blank/index.html";
        public const string ChatPath = "about:blank/chat.html";
        public const string AllowedUsersPath = "about:blank/allowed_user.txt";

        public const string IpLocationUrl = @"http://api.vpnservice.example/dialer/select-location/Dialer_XMLS/ip_location.php";
        public const string SuggestedServersUrl = @"https://api.vpnservice.example/dialer/select-location/Dialer_XMLS/suggested_servers.php";

        public const string CedexisSpeedUrl = @"https://api.vpnservice.example/dialer/select-location/Dialer_XMLS/oauth/cedexis-speed.php?miralio_app=1&";
        public const string CedexisSpeedLegacyUrl = @"https://api.vpnservice.example/dialer/select-location/Dialer_XMLS/oauth/cedexis-speed.php?miralio_app=1&";

        public const string FlashLoaderIndexUrl = @"https://api.vpnservice.example/dialer/select-location/Dialer_XMLS/widgets/flash_loader/index.php";

        public const string FlashLoaderUrl = @"https://api.vpnservice.example/dialer/select-location/Dialer_XMLS/widgets/flash_loader/loader.php";

        public const string UpdateTextUrl = "https://downloads.vpnservice.example/windows/update_text.txt";
        public const string ServerListUrl = "https://downloads.vpnservice.example/windows/servers.xml";
        public const string VersionUrl = "https://downloads.vpnservice.example/windows/version.txt";
        public const string OpenVpnConfigZipUrl = "https://downloads.vpnservice.example/windows/OpenVPN-Files/config.zip";
        public const string OpenVpnVersionUrl = "https://downloads.vpnservice.example/windows/OpenVPN-Files/openvpn-version.xml";

        public const string SupportUrl = @"http://www.vpnservice.example/support/";

        public const int PacketSize = 1448;

        /// <summary>
        /// Reports the outcome of a values upload through PageHelper. A null e is neither
        /// success nor error; because the else-if tests e.Error, a null e throws there.
        /// </summary>
        private static void UploadValuesCallback(object sender, System.Net.UploadValuesCompletedEventArgs e)
        {
            if (e != null && e.Error == null)
            {
                if (false.Equals(e.Cancelled))
                {
                    string xmlData = Encoding.Default.GetString(e.Result);
                    // Keeps the response up to and including the first "</xml>", which is six
                    // characters long. A response without the tag is shown whole.
                    int xmlEnd = xmlData.IndexOf("</xml>");
                    string resultData = xmlEnd < 0 ? xmlData : xmlData.Substring(0, xmlEnd + 6);

                    PageHelper.ShowMessage(string.Format("Success. Response:\n{0}", resultData), false);

                    return;
                }

                PageHelper.ShowMessage("Cancelled.", false);
            }
            else if (e.Error != null)
            {
                PageHelper.ShowMessage(Utility.FormatException(e.Error), true);
            }
        }

        public delegate void GetDataAsyncCompletedHandler(object sender, DownloadCompletedEventArgs e);

        public sealed class DownloadCompletedEventArgs : System.EventArgs
        {
            public readonly bool IsSuccess;
            public readonly string Result;
            public readonly string RequestedUrl;
            public readonly Exception Error;

            public DownloadCompletedEventArgs(string requestedUrl, bool isSuccess, string result, Exception error)
            {
                this.IsSuccess = isSuccess;
                this.Result = result;
                this.RequestedUrl = requestedUrl;
                this.Error = error;
            }
        }

        private sealed class DownloadStringHandler
        {
            public string RequestUrl;

            /// <summary>
            /// Forwards every completion to the shared static handler, tagged with the URL that was
            /// requested. A failure or cancellation is passed on with an empty Result and the
            /// error, which is null when the download was cancelled.
            /// </summary>
            public void OnDownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
            {
                if (e.Error == null && !e.Cancelled)
                {
                    // With no handler attached, the result is dropped without notice.
                    if (dataReceived == null)
                        return;

                    dataReceived(null, new DownloadCompletedEventArgs(RequestUrl, true, e.Result, null));
                }
                else
                {
                    if (dataReceived == null)
                        return;

                    dataReceived(null, new DownloadCompletedEventArgs(RequestUrl, false, "", e.Error));
                }
            }
        }

        private sealed class LogoVisibilityUpdater
        {
            public MainWindow Connection;

            public void ShowLogo()
            {
                Connection.ConnectionView.StatusHeader.LogoImage.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// One handler is shared by all downloads, so subscribers tell the results apart by
        /// RequestedUrl.
        /// </summary>
        static GetDataAsyncCompletedHandler dataReceived;

        static WebEndpoints()
        {
        }

        /// <summary>
        /// Every Fetch reply is handed to the subscribers of this event, tagged with its URL.
        /// </summary>
        public static event GetDataAsyncCompletedHandler DataReceived
        {
            add { dataReceived += value; }
            remove { dataReceived -= value; }
        }

        /// <summary>
        /// Downloads url as text (UTF-8) in the background; the reply, or the error, reaches
        /// DataReceived through a DownloadStringHandler that carries the URL. It raises the event on
        /// a pool thread or on the calling thread, so subscribers hand it to their dispatcher.
        /// </summary>
        public static void Fetch(string url)
        {
            WebClient client = new WebClient();
            client.Encoding = Encoding.UTF8;
            DownloadStringHandler handler = new DownloadStringHandler();
            handler.RequestUrl = url;
            client.DownloadStringCompleted += new DownloadStringCompletedEventHandler(handler.OnDownloadStringCompleted);
            client.DownloadStringAsync(new Uri(url));
        }

        /// <summary>
        /// Posts the form (application/x-www-form-urlencoded) to url and returns the reply text
        /// (UTF-8). Blocks until the reply is in; a failed post gives an empty reply.
        /// </summary>
        public static string PostForm(string url, NameValueCollection form)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    byte[] reply = client.UploadValues(url, "POST", form);
                    return Encoding.UTF8.GetString(reply);
                }
            }
            catch (WebException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Shows the widget page at url in the status header of the server page (above the
        /// Personalized and Server Selection tabs), with the header's progress image while it loads.
        /// The page is shown as given; mode does not change it.
        /// </summary>
        public static void ShowStatusPage(string url, SortMode mode)
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            if (mainWindow == null || mainWindow.ConnectionView == null)
                return;

            mainWindow.ConnectionView.StatusHeader.ShowPage(url);
            LogoVisibilityUpdater updater = new LogoVisibilityUpdater();
            updater.Connection = mainWindow;
            mainWindow.Dispatcher.BeginInvoke(new Action(updater.ShowLogo));
        }
    }
}
