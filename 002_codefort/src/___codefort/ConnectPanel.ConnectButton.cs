/*
 * Handles the connect button as a toggle that acts on the main window's connection state. When
 * connected, it switches protocol or disconnects through the current navigator. When connecting,
 * it cancels the worker and navigator and forces the state to Disconnected. When disconnected, it
 * validates input, records the chosen country, and then either starts a dedicated-server
 * connection or builds ServiceUrl and refreshes the controls. A second handler keeps the stored
 * username in step with the text box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using miralio.App_Code;

namespace ___codefort
{
    public sealed partial class ConnectPanel : UserControl, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// Any state other than Connected, Connecting or Disconnected returns without action.
        /// </summary>
        private void ConnectButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;

            // Empty credentials stop the click before the info popup is closed or the SmartDNS
            // state is checked.
            if (string.IsNullOrEmpty(UsernameInput.Text) || PasswordInput.Password == null || PasswordInput.Password == "")
            {
                mainWindow.ChatView.ShowMessage("Please Enter Username and password ", false, true);
                return;
            }

            InfoPopup.IsOpen = false;

            // A non-disconnected SmartDNS state blocks every path, including disconnecting and
            // cancelling.
            if (AppState.SmartDnsState != ConnectionState.Disconnected)
            {
                mainWindow.ChatView.ShowMessage("Disconnect SmartDNS first.", false, true);
                return;
            }

            mainWindow.Enc = Enc.Disable;
            if (mainWindow == null)
                return;

            if (mainWindow.ConnectionState == ConnectionState.Connected)
            {
                // OpenVPN TCP or UDP only sets IsBusy. Automatic while navigation uses UDP
                // switches navigation to Automatic instead of disconnecting. Any other protocol
                // calls Disconnect on the current navigator.
                if (SelectedProtocol != (int)ProtocolEnum.OpenVPN_TCP && SelectedProtocol != (int)ProtocolEnum.OpenVPN_UDP)
                {
                    if (SelectedProtocol == (int)ProtocolEnum.Automatic && mainWindow.Navigation.Protocol == ProtocolEnum.OpenVPN_UDP)
                    {
                        mainWindow.IsBusy = true;
                        mainWindow.Navigation.Protocol = ProtocolEnum.Automatic;
                    }
                    else
                    {
                        mainWindow.IsBusy = true;
                        mainWindow.CurrentNavigator.Disconnect();
                    }
                }
                else
                {
                    mainWindow.IsBusy = true;
                }

                // Every Connected branch stops the popup timer if it is running and ends the click
                // here.
                if (mainWindow.PopupTimer.IsEnabled)
                    mainWindow.PopupTimer.Stop();
                return;
            }

            if (mainWindow.ConnectionState != ConnectionState.Disconnected)
            {
                if (mainWindow.ConnectionState != ConnectionState.Connecting)
                    return;

                // While OpenVPN is connecting, only the background worker is cancelled; the
                // navigator thread is left alone in this branch.
                if (mainWindow.OVPNConnectionState == OVPNConnectionState.Connecting)
                {
                    if (ConnectWorker.IsBusy)
                    {
                        EnableControls();
                        ConnectWorker.CancelAsync();
                    }
                    mainWindow.IsBusy = true;
                    mainWindow.ChatView.ShowMessage("Cancelled.", false, true);
                }
                else
                {
                    // Exceptions are swallowed so that a failed cancel step still lets the timer
                    // stop and the state reset below run.
                    try
                    {
                        if (ConnectWorker.IsBusy)
                        {
                            EnableControls();
                            ConnectWorker.CancelAsync();
                            mainWindow.ChatView.ShowMessage("Cancelled.", false, true);
                        }

                        if (mainWindow.CurrentNavigator.ConnectThread.IsAlive)
                            mainWindow.CurrentNavigator.StopConnecting();

                        if (mainWindow.CurrentNavigator.IsConnecting)
                        {
                            mainWindow.CurrentNavigator.IsConnecting = false;
                            mainWindow.ChatView.ShowMessage("Cancelled.", false, true);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // Both cancel branches stop the connection timer and set the state to
                // Disconnected, so the next click takes the new-connection path.
                if (mainWindow.CurrentNavigator.ConnectionTimer.IsEnabled)
                    mainWindow.CurrentNavigator.ConnectionTimer.Stop();

                mainWindow.ConnectionState = ConnectionState.Disconnected;
                return;
            }

            if (string.IsNullOrEmpty(UsernameInput.Text) || string.IsNullOrEmpty(PasswordInput.ToString()))
            {
                mainWindow.ChatView.ShowMessage("Please Enter Your Username and Password ", false, false);
                return;
            }

            // The tab ID and protocol are set before ValidateAndConnect, so they stay set even
            // when it returns false and the click stops.
            mainWindow.ConnectPressTabID = 1;
            mainWindow.Navigation.Protocol = (ProtocolEnum)SelectedProtocol;

            if (!ValidateAndConnect())
                return;

            // The tracked name is "ConnectingCountry." plus the country, e.g. a country of
            // "Canada" gives "ConnectingCountry.Canada".
            ServerEntry country = SelectedCountry;
            ((miralio.App)Application.Current).TrackFeature("ConnectingCountry." + country.Country);

            // With a dedicated server selected the connection starts at once, and ServiceUrl
            // keeps its previous value.
            if (mainWindow.ConnectionView.ServerService.IsDedicatedServerSelected)
            {
                StartConnection();
                return;
            }

            // The protocol parameter is 9 for OpenVPN UDP and 8 for OpenVPN TCP; other protocols
            // leave it out. For example, CountryID 12 with ISO code "US" over UDP ends in
            // "country=12&c=US&ip=<ClientIP>&protocol=9".
            if (SelectedProtocol == (int)ProtocolEnum.OpenVPN_UDP)
            {
                ServiceUrl = string.Format("{0}country={1}&c={2}&ip={3}&protocol={4}",
                    "https://dialer.example/dialer/select-location/Dialer_XMLS/oauth/cedexis-speed.php?miralio_app=1&",
                    country.CountryID, mainWindow.AppSettings.ISOCode, mainWindow.AppSettings.ClientIP, 9);
            }
            else if (SelectedProtocol == (int)ProtocolEnum.OpenVPN_TCP)
            {
                ServiceUrl = string.Format("{0}country={1}&c={2}&ip={3}&protocol={4}",
                    "https://dialer.example/dialer/select-location/Dialer_XMLS/oauth/cedexis-speed.php?miralio_app=1&",
                    country.CountryID, mainWindow.AppSettings.ISOCode, mainWindow.AppSettings.ClientIP, 8);
            }
            else
            {
                ServiceUrl = string.Format("{0}country={1}&c={2}&ip={3}",
                    "https://dialer.example/dialer/select-location/Dialer_XMLS/oauth/cedexis-speed.php?miralio_app=1&",
                    country.CountryID, mainWindow.AppSettings.ISOCode, mainWindow.AppSettings.ClientIP);
            }
            // This branch does not call StartConnection; it only sets ServiceUrl, clears
            // statusMessage and refreshes the controls.
            statusMessage = "";
            RefreshControls();
        }

        /// <summary>
        /// A changed username turns off ShouldSaveCredentials, stores the new text and closes the
        /// info popup. Text equal to the stored username changes nothing.
        /// </summary>
        private void UsernameTextChanged(object sender, TextChangedEventArgs e)
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            // Sender is taken to be a TextBox; a null main window ends the handler before the box
            // is read.
            var box = sender as TextBox;
            if (mainWindow == null)
                return;

            if (mainWindow.AppSettings.Username != box.Text)
            {
                mainWindow.AppSettings.ShouldSaveCredentials = false;
                mainWindow.AppSettings.Username = box.Text;
                InfoPopup.IsOpen = false;
            }
        }
    }
}
