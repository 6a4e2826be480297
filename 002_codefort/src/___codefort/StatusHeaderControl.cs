using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace ___codefort
{
    /// <summary>
    /// Header of the server page (ServerSelectorPage.StatusHeader): the widget page that
    /// WebEndpoints.ShowStatusPage shows while the fastest server is looked up, and LogoImage, the progress
    /// image shown until that page has loaded.
    /// </summary>
    public sealed partial class StatusHeaderControl : UserControl
    {
        public StatusHeaderControl()
        {
            this.InitializeComponent();
        }

        public void ShowPage(string url)
        {
            this.LoaderBrowser.Visibility = Visibility.Visible;
            this.LoaderBrowser.Navigate(url);
        }

        private void LoaderBrowser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            this.LogoImage.Visibility = Visibility.Collapsed;
        }
    }
}
