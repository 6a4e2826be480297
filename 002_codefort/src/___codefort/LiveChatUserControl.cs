/*
 * A control that hosts the live chat view. Its two load handlers, one for a plain event and one
 * for finished navigation, both set the IsContentLoaded flag. A reset request asks the main window
 * to reset the chat state first and then the chat panel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace ___codefort
{
    public sealed partial class LiveChatUserControl : UserControl
    {
        private bool isLoaded;

        public LiveChatUserControl()
        {
            this.InitializeComponent();
        }

        private void OnContentLoaded(object sender, EventArgs e)
        {
            IsContentLoaded = true;
        }

        public bool IsContentLoaded
        {
            get { return isLoaded; }
            set { isLoaded = value; }
        }

        private void OnLoadCompleted(object sender, NavigationFinishedEventArgs e)
        {
            IsContentLoaded = true;
        }

        private void OnResetChatRequested(object sender, RoutedEventArgs e)
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            if (mainWindow != null)
            {
                mainWindow.ResetChatState();
                mainWindow.ResetChatPanel();
            }
        }
    }
}
