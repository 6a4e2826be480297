using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace ___codefort
{
    public sealed partial class LiveChatUserControl : UserControl
    {
        private bool isLoaded;

        private void OnContentLoaded(object sender, EventArgs e)
        {
            Loaded = true;
        }

        public bool Loaded
        {
            get { return isLoaded; }
            set { isLoaded = value; }
        }

        private void OnLoadCompleted(object sender, NavigationEventArgs e)
        {
            Loaded = true;
        }

        private void OnResetChatRequested(object sender, RoutedEventArgs e)
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            if (mainWindow != null)
                mainWindow.ResetChatState();
        }
    }
}
