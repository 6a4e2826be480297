/*
 * Runs one connect attempt for this panel in two passes that share the statusMessage field. When
 * statusMessage is empty, RefreshControls disables the controls and starts ConnectWorker. The
 * worker downloads and decodes ServiceUrl into statusMessage, and its completion handler calls
 * RefreshControls again. That second pass re-enables the controls. For "Error" it falls back to
 * ChooseServer or PrepareConnection. For any other reply it calls Connect, which builds or updates
 * the dial-up entry and dials, or RefreshAdapterSettings for OpenVPN. Connect depends on
 * EnsureRasServiceRunning when entry creation reports code 711.
 */
using miralio;
using miralio.App_Code;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.ServiceProcess;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ___codefort
{
public sealed partial class ConnectPanel : UserControl
{
    public void Connect()
    {
        // Passes the reply the worker last stored in statusMessage.
        Connect(statusMessage);
    }

    public void Connect(string reply)
    {
        MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
        ServerEntry country = SelectedCountry;
        // Only a Disconnected state stops the attempt; RefreshControls sets Connecting before the
        // worker runs, so the normal path continues.
        if (mainWindow.ConnectionState == ConnectionState.Disconnected)
        {
            return;
        }
        try
        {
            // reply is the decoded worker response (this panel's statusMessage, or the purpose
            // page's StatusText), split on commas. Index 0 is matched against Force_ENC and used
            // as the entry name, index 1 or 2 is the server address, so a reply with fewer fields
            // throws and ends in PrepareConnection.
            string[] replyFields = reply.Split(new char[] { ',' });
            // Any exception from choosing encryption, such as a null Force_ENC, is swallowed here,
            // and the connect carries on with the current encryption value.
            try
            {
                // Case-insensitive substring test: with Force_ENC "ab,cd" and a reply starting
                // "cd", Option2 is forced; with "ef", Encryption() decides instead.
                if (!mainWindow.Force_ENC.ToLower().Contains(replyFields[0].ToLower()))
                {
                    mainWindow.Encryption();
                }
                else
                {
                    mainWindow.EncryptionValue = EncryptionValue.Option2;
                }
            }
            catch
            {
            }

            // For protocols other than L2TP and Automatic this default Protocol is kept, and its
            // Host is what CreateEntry receives as its last argument.
            Protocol protocol = new Protocol();
            if (SelectedProtocol == (int)ProtocolEnum.L2TP || SelectedProtocol == (int)ProtocolEnum.Automatic)
            {
                Protocol serverProtocol = country.GetProtocol(ProtocolEnum.L2TP);
                if (serverProtocol != null)
                {
                    protocol = serverProtocol;
                }
                else
                {
                    // Without a server L2TP protocol, the dedicated server shared key goes into
                    // Host. An empty key with a dedicated server selected then stops the attempt.
                    protocol.Host = mainWindow.ConnectionView.ServerService.DedicatedServerSharedKey;
                    if (mainWindow.ConnectionView.ServerService.IsDedicatedServerSelected
                        && string.IsNullOrEmpty(mainWindow.ConnectionView.ServerService.DedicatedServerSharedKey))
                    {
                        PageHelper.ShowMessage("Please select a preshared key.", false);
                        return;
                    }
                }
            }

            int errorCode;
            // The entry is looked up by App.ProductName. A new entry reports through
            // GetCreateError, an existing one through GetUpdateError.
            if (!mainWindow.CurrentNavigator.EntryExists(App.ProductName))
            {
                // SSTP takes the address from field 2, other protocols from field 1.
                mainWindow.CurrentNavigator.CreateEntry(
                    (ProtocolEnum)SelectedProtocol,
                    SelectedProtocol == (int)ProtocolEnum.SSTP ? replyFields[2] : replyFields[1],
                    UsernameInput.Text,
                    PasswordInput.Password,
                    protocol.Host
                    );
                errorCode = mainWindow.CurrentNavigator.GetCreateError();
            }
            else
            {
                // Its return value is not used; the entry is rewritten below in both branches.
                mainWindow.CurrentNavigator.IsEntryOutdated();
                if (SelectedProtocol != (int)ProtocolEnum.Automatic)
                {
                    mainWindow.CurrentNavigator.CreateEntry(
                        (ProtocolEnum)SelectedProtocol,
                        SelectedProtocol == (int)ProtocolEnum.SSTP ? replyFields[2] : replyFields[1],
                        UsernameInput.Text,
                        PasswordInput.Password,
                        protocol.Host
                        );
                }
                else
                {
                    // In the update path Automatic always uses field 2, unlike the create path,
                    // which uses field 1 for it.
                    mainWindow.CurrentNavigator.CreateEntry(
                        (ProtocolEnum)SelectedProtocol,
                        replyFields[2],
                        UsernameInput.Text,
                        PasswordInput.Password,
                        protocol.Host
                        );
                }
                errorCode = mainWindow.CurrentNavigator.GetUpdateError();
            }

            // Code 720 shows a message and stops. Code 0 ends the method without dialing. Code 711
            // dials only if RasMan is confirmed, and any other code goes straight on to dialing.
            if (errorCode == 711)
            {
                if (!EnsureRasServiceRunning())
                {
                    return;
                }
            }
            else if (errorCode == 720)
            {
                mainWindow.WebProtectionView.Show("Connection failed with Error 720.", false, true);
                return;
            }
            else if (errorCode == 0)
            {
                return;
            }

            // The entry is renamed to the first reply field before dialing, the same field matched
            // against Force_ENC.
            mainWindow.CurrentNavigator.SetEntryName(replyFields[0]);
            mainWindow.CurrentNavigator.Dial();
            // RetryCount is reset only after Dial has been started.
            mainWindow.CurrentNavigator.RetryCount = 0;
            mainWindow.ConnectionState = ConnectionState.Connecting;
            // With auto-connect checked, the server and protocol are saved for later; otherwise
            // the saved values are cleared to 0 and Automatic.
            if (AutoConnectCheckBox.IsChecked == true)
            {
                // A CountryID that is not numeric throws here after Dial has already run, and
                // control goes to PrepareConnection.
                mainWindow.AppSettings.SuccessServerId = Convert.ToInt32(country.CountryID);
                mainWindow.AppSettings.SuccessServerProtocol = (ProtocolEnum)SelectedProtocol;
            }
            else
            {
                mainWindow.AppSettings.SuccessServerId = 0;
                mainWindow.AppSettings.SuccessServerProtocol = ProtocolEnum.Automatic;
            }
        }
        catch
        {
            // Any failure in the attempt ends here, including a reply with too few comma fields or
            // a null window or server.
            PrepareConnection();
        }
    }

    public bool EnsureRasServiceRunning()
    {
        MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
        // When CheckRasService fails, no start is tried; the user is notified and false is
        // returned.
        if (!mainWindow.ProtectionView.CheckRasService())
        {
            mainWindow.ConnectionState = ConnectionState.Disconnected;
            mainWindow.ChatView.ShowNotification(string.Format("RasMan service is not running on your Windows, please start that first."), false, false, "");
            mainWindow.TrayIcon.BalloonTipText = "One of the required services (RasMan service) is not running, VPN will not work. Click here to fix it.";
            mainWindow.TrayIcon.ShowBalloonTip(2000);
            return false;
        }

        bool running = true;
        try
        {
            ServiceController rasMan = new ServiceController("RasMan");

            // Only a Stopped service is started, and the start is not waited on. Running or
            // pending states return true unchanged.
            if (rasMan.Status == ServiceControllerStatus.Stopped)
            {
                rasMan.Start();
                mainWindow.TrayIcon.BalloonTipText = "RRAS service was started successfully. You may now use " + App.ProductName + ".";
                mainWindow.TrayIcon.ShowBalloonTip(2000);
            }
        }
        catch (Exception)
        {
            mainWindow.ConnectionState = ConnectionState.Disconnected;
            mainWindow.ChatView.ShowNotification(string.Format("There seems to be some issue with your Operating System, the RRAS service could not start."), false, false, "");
            mainWindow.TrayIcon.BalloonTipText = "There seems to be some issue with your Operating System, the RRAS service could not start. Please consult our support.";
            mainWindow.TrayIcon.ShowBalloonTip(2000);
            running = false;
        }
        return running;
    }

    public void RefreshControls()
    {
        MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
        ServerEntry country = SelectedCountry;
        if (mainWindow == null)
        {
            return;
        }

        // Compared case-insensitively against the "Error" value the worker stores when the decoded
        // reply is empty.
        if (string.Compare(statusMessage.ToLower(), "Error".ToLower()) == 0)
        {
            mainWindow.ConnectionView.ServerService.IsEnabled = true;
            mainWindow.ConnectionView.ViewModel.IsEnabled = true;
            mainWindow.ServerList.ConnectButton.IsEnabled = true;
            mainWindow.KillSwitchView.PrimaryButton.IsEnabled = true;
            mainWindow.KillSwitchView.SecondaryButton.IsEnabled = true;
            mainWindow.KillSwitchView.OptionsButton.IsEnabled = true;
            mainWindow.ConnectButton.IsEnabled = true;
            // OpenVPN selections, or navigation set to OpenVPN UDP, retry through ChooseServer;
            // every other protocol goes back through PrepareConnection.
            if (SelectedProtocol == (int)ProtocolEnum.OpenVPN_UDP || SelectedProtocol == (int)ProtocolEnum.OpenVPN_TCP || mainWindow.Navigation.Protocol == ProtocolEnum.OpenVPN_UDP)
            {
                ChooseServer();
            }
            else
            {
                PrepareConnection();
            }
            return;
        }

        if (statusMessage != "")
        {
            mainWindow.ConnectionView.ServerService.IsEnabled = true;
            mainWindow.ConnectionView.ViewModel.IsEnabled = true;
            mainWindow.ServerList.ConnectButton.IsEnabled = true;
            mainWindow.KillSwitchView.PrimaryButton.IsEnabled = true;
            mainWindow.KillSwitchView.SecondaryButton.IsEnabled = true;
            mainWindow.KillSwitchView.OptionsButton.IsEnabled = true;
            mainWindow.ConnectButton.IsEnabled = true;
            // This test is the exact inverse of the one in the error branch, so OpenVPN replies go
            // to RefreshAdapterSettings instead of Connect.
            if ((int)ProtocolEnum.OpenVPN_UDP != SelectedProtocol && (int)ProtocolEnum.OpenVPN_TCP != SelectedProtocol && mainWindow.Navigation.Protocol != ProtocolEnum.OpenVPN_UDP)
            {
                Connect();
            }
            else
            {
                RefreshAdapterSettings();
            }
            return;
        }

        // An empty statusMessage starts a new server lookup: state goes to Connecting and controls
        // are disabled until the worker finishes.
        mainWindow.IsConnectControlsEnabled = false;
        mainWindow.ConnectionState = ConnectionState.Connecting;
        if (SelectedProtocol == (int)ProtocolEnum.OpenVPN_UDP || SelectedProtocol == (int)ProtocolEnum.OpenVPN_TCP)
        {
            mainWindow.OVPNConnectionState = OVPNConnectionState.Connecting;
        }

        if (SelectedProtocol == (int)ProtocolEnum.Automatic && mainWindow.Navigation.Protocol == ProtocolEnum.OpenVPN_UDP)
        {
            mainWindow.ChatView.ShowStatus("Identifying the fastest server in " + country.Country + " for OpenVPN ", false, false);
            mainWindow.OVPNConnectionState = OVPNConnectionState.Connecting;
        }
        else if (SelectedProtocol != (int)ProtocolEnum.Automatic)
        {
            mainWindow.ChatView.ShowStatus("Identifying the fastest server in " + country.Country, false, false);
        }
        else
        {
            mainWindow.ChatView.ShowStatus("Identifying the fastest server in " + country.Country + " for PPTP & L2TP ", false, false);
        }

        mainWindow.ConnectionView.ServerService.IsEnabled = false;
        mainWindow.ConnectionView.ViewModel.LoadingGrid.IsEnabled = true;
        mainWindow.KillSwitchView.PrimaryButton.IsEnabled = false;
        mainWindow.KillSwitchView.SecondaryButton.IsEnabled = false;
        mainWindow.KillSwitchView.OptionsButton.IsEnabled = false;
        // If a worker is already running, no second one starts; the controls stay disabled until
        // the running one completes.
        if (ConnectWorker.IsBusy)
        {
            return;
        }
        ConnectWorker.RunWorkerAsync();
    }

    /// <summary>
    /// Returns an empty string on any download failure. The bytes are always decoded as UTF-8,
    /// whatever charset the response declares.
    /// </summary>
    public static string DownloadString(string url)
    {
        string ret;
        try
        {
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                var data = client.DownloadData(url);
                ret = client.Encoding.GetString(data);
            }
        }
        catch
        {
            ret = string.Empty;
        }
        return ret;
    }

    /// <summary>
    /// Enables the same controls that both reply branches of RefreshControls enable.
    /// </summary>
    public static void EnableControls()
    {
        MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
        mainWindow.ConnectionView.ServerService.IsEnabled = true;
        mainWindow.ConnectionView.ViewModel.IsEnabled = true;
        mainWindow.ServerList.ConnectButton.IsEnabled = true;
        mainWindow.KillSwitchView.PrimaryButton.IsEnabled = true;
        mainWindow.KillSwitchView.SecondaryButton.IsEnabled = true;
        mainWindow.KillSwitchView.OptionsButton.IsEnabled = true;
        mainWindow.ConnectButton.IsEnabled = true;
    }

    /// <summary>
    /// Runs on the worker thread and writes statusMessage, which RefreshControls reads on
    /// completion. An empty decoded reply becomes "Error", so it is never left empty.
    /// </summary>
    private void OnWorkerDoWork(object sender, DoWorkEventArgs e)
    {
        statusMessage = DownloadString(ServiceUrl);
        statusMessage = PageHelper.DecodeResponse(statusMessage);
        if (statusMessage == "")
        {
            statusMessage = "Error";
        }
    }

    private void OnWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
        // If DoWork threw, RefreshControls is not called and the controls disabled before the
        // lookup stay disabled.
        if (e.Error == null)
        {
            RefreshControls();
        }
    }

    private void OnHyperlinkClick(object sender, RoutedEventArgs e)
    {
        // The popup is closed before the link's address is handed to the shell to open.
        InfoPopup.IsOpen = false;
        Hyperlink link = sender as Hyperlink;
        string url = link.NavigateUri.ToString();
        Process.Start(new ProcessStartInfo(url));
    }
}
}
