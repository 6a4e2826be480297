/*
 * Hosts a tab control and guards tab switching. While the main window reports a connection in
 * progress, or shows its connecting popup, a new tab choice is reverted to the last accepted index
 * and a wait message may be shown. Otherwise the new index becomes the accepted one. The busy
 * state is read from the application's main window, so that window must be a MainWindow.
 */
namespace ___codefort
{
    using miralio;
    using miralio.App_Code;
    using System;
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;

    public sealed partial class ServerSelectorPage : UserControl, IComponentConnector
    {
        /// <summary>
        /// Last tab index accepted outside a connection attempt. It starts at 0, so the first tab
        /// is the fallback.
        /// </summary>
        private int selectedTabIndex;

        static ServerSelectorPage()
        {
        }

        public ServerSelectorPage()
        {
            this.selectedTabIndex = 0;
            this.InitializeComponent();
        }

        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        internal Delegate CreateHandlerDelegate(Type delegateType, string handler)
        {
            // Binds a handler method by name on this instance, for event wiring from the markup.
            return Delegate.CreateDelegate(delegateType, this, handler);
        }

        private void RootGrid_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void ServerTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            TabControl tabControl = sender as TabControl;
            bool isBusy = (mainWindow.ConnectionState == miralio.App_Code.ConnectionState.Connecting) || mainWindow.IsConnectingPopupShown;
            if (isBusy)
            {
                // Reverting raises SelectionChanged once more. In that call the index already
                // matches the stored one, so no further change follows.
                tabControl.SelectedIndex = this.selectedTabIndex;
                // The wait message is shown only when KillSwitchView.IsEditing is false.
                if (!mainWindow.KillSwitchView.IsEditing)
                {
                    string sMessage = "Please wait while we connect.";
                    mainWindow.ChatView.ShowMessage(sMessage, true, true);
                }
            }
            else
            {
                // Records the accepted index so that a later change made while busy can be undone
                // to it.
                this.selectedTabIndex = tabControl.SelectedIndex;
            }
        }
    }
}
