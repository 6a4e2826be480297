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
            if (mainWindow == null) return;
            mainWindow.ChatHost.No.SelectedIndex = 1;
            mainWindow.ChatHost.Nq.azh(0);
        }

        private void OnProceedClick(object sender, RoutedEventArgs e)
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            if (mainWindow == null) return;
            mainWindow.ChatHost.No.SelectedIndex = 1;
            mainWindow.ChatHost.Nq.azd();
        }

        public void SetGridVisibility(int index)
        {
            currentIndex = index;
            RootGrid.Visibility = System.Windows.Visibility.Visible;
        }

        private void OnBrowserLoaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
