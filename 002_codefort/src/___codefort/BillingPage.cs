/*
 * A billing panel that shows a banner page in its embedded browser and hands control back to the
 * chat host in the main window. Both buttons select the host's second tab (index 1). Return resets
 * the package details with SetLoadingState(0), while Proceed calls StartChat on them.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace ___codefort
{
    public sealed partial class BillingPage : UserControl
    {
        private int currentIndex;

        public BillingPage()
        {
            this.InitializeComponent();
        }

        private void OnReturnClick(object sender, RoutedEventArgs e)
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            // Application.Current.MainWindow may be unset or of another window type; the as-cast
            // then gives null and the click does nothing.
            if (mainWindow == null) return;
            mainWindow.ChatHost.MainTabs.SelectedIndex = 1;
            mainWindow.ChatHost.PackageDetails.SetLoadingState(0);
        }

        private void OnProceedClick(object sender, RoutedEventArgs e)
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            if (mainWindow == null) return;
            mainWindow.ChatHost.MainTabs.SelectedIndex = 1;
            mainWindow.ChatHost.PackageDetails.StartChat();
        }

        public void SetGridVisibility(int index)
        {
            currentIndex = index;
            RootGrid.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Shows the billing banner from the install folder.
        /// </summary>
        private void OnBrowserLoaded(object sender, RoutedEventArgs e)
        {
            // BaseDirectory is the application's own folder, so the banner path does not depend on
            // the process's current working directory.
            string bannerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WebEndpoints.BillingBannerPath);
            Browser.Navigate(new Uri(bannerPath));
        }
    }
}
