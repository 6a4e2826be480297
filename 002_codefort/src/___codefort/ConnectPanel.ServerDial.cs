/*
 * Builds a VPN dial-up entry for the panel's chosen server and protocol and dials it, or, for
 * OpenVPN, picks a random server and writes its configuration. StartConnection and
 * PrepareConnection follow the same path: check the preshared key, create or update the named
 * entry on the main window's CurrentNavigator, read the matching error code, then Dial, reset
 * RetryCount and mark the window Connecting. PrepareConnection also picks a random server of the
 * selected country unless a dedicated server is chosen, and sets the encryption mode first.
 * ChooseServer writes the OpenVPN config and records the matching network adapter. All three share
 * state through the MainWindow instance.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using miralio.App_Code;

namespace ___codefort
{
public sealed partial class ConnectPanel : UserControl, IComponentConnector
{
    /// <summary>
    /// Dials the panel's own SelectedCountry, with no random choice. It returns without dialling
    /// when a dedicated server has no preshared key, when the error code is 720 or 0, or when
    /// EnsureRasServiceRunning fails after code 711.
    /// </summary>
    public void StartConnection()
    {
        MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
        ServerEntry selectedCountry = this.SelectedCountry;
        if (mainWindow.ConnectionView.ServerService.IsDedicatedServerSelected)
            mainWindow.ConnectionView.ServerService.RefreshHostNameTextBoxes();
        miralio.App_Code.Protocol protocol = new miralio.App_Code.Protocol();
        // Automatic and L2TP both take the dedicated preshared key, which reaches CreateEntry
        // through protocol.Host. Other protocols leave Host at the Protocol default.
        if (SelectedProtocol == (int)ProtocolEnum.Automatic || SelectedProtocol == (int)ProtocolEnum.L2TP)
        {
            protocol.Host = mainWindow.ConnectionView.ServerService.DedicatedServerSharedKey;
            if (mainWindow.ConnectionView.ServerService.IsDedicatedServerSelected && string.IsNullOrEmpty(mainWindow.ConnectionView.ServerService.DedicatedServerSharedKey))
            {
                PageHelper.ShowMessage("Please select a preshared key.", false);
                return;
            }
        }
        // Whether the entry already existed decides which error getter is read after CreateEntry:
        // GetUpdateError for an existing entry, GetCreateError for a new one.
        bool hasEntry = mainWindow.CurrentNavigator.EntryExists(miralio.App.ProductName);
        if (hasEntry)
            mainWindow.CurrentNavigator.IsEntryOutdated();
        // Only SSTP dials SstpUrl here. Automatic and every other protocol dial Url.
        string serverUrl = SelectedProtocol == (int)ProtocolEnum.SSTP ? selectedCountry.SstpUrl : selectedCountry.Url;
        mainWindow.CurrentNavigator.CreateEntry((ProtocolEnum)SelectedProtocol, serverUrl, this.UsernameInput.Text, this.PasswordInput.Password, protocol.Host);
        int errorCode = hasEntry ? mainWindow.CurrentNavigator.GetUpdateError() : mainWindow.CurrentNavigator.GetCreateError();
        // Code 711 calls EnsureRasServiceRunning and dials only if that returns true. Code 720
        // shows a message and code 0 returns silently. Any other code falls through to Dial.
        if (errorCode == 711)
        {
            if (!this.EnsureRasServiceRunning())
                return;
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
        mainWindow.CurrentNavigator.Dial();
        mainWindow.CurrentNavigator.RetryCount = 0;
        mainWindow.ConnectionState = miralio.App_Code.ConnectionState.Connecting;
        // With auto-connect checked, the server id and protocol are stored in AppSettings. When it
        // is unchecked, they are reset to 0 and Automatic.
        if (this.AutoConnectCheckBox.IsChecked == true)
        {
            mainWindow.AppSettings.SuccessServerId = Convert.ToInt32(selectedCountry.CountryID);
            mainWindow.AppSettings.SuccessServerProtocol = (ProtocolEnum)SelectedProtocol;
        }
        else
        {
            mainWindow.AppSettings.SuccessServerId = 0;
            mainWindow.AppSettings.SuccessServerProtocol = ProtocolEnum.Automatic;
        }
    }

    /// <summary>
    /// Works like StartConnection, but it does nothing while the window is Disconnected. For a
    /// non-dedicated server, it dials a random server of the selected country.
    /// </summary>
    public void PrepareConnection()
    {
        MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
        if (mainWindow.ConnectionState == miralio.App_Code.ConnectionState.Disconnected)
            return;
        ServerEntry selectedCountry = this.SelectedCountry;
        if (mainWindow.ConnectionView.ServerService.IsDedicatedServerSelected)
            mainWindow.ConnectionView.ServerService.RefreshHostNameTextBoxes();
        if (!mainWindow.ConnectionView.ServerService.IsDedicatedServerSelected)
        {
            List<ServerEntry> targetServers = mainWindow.ConnectionView.ServerService.GetSelectedCountryServers();
            // The count is never negative. With no server of the country in the list the panel's
            // own selection is dialled, as in StartConnection.
            int serverCount = targetServers.Count > 0 ? targetServers.Count : 0;
            // Random.Next(n) returns 0 to n-1, and Next(0) returns 0. For example, three servers
            // give an index of 0, 1 or 2.
            int index = new Random().Next(serverCount);
            if (serverCount > 0)
                selectedCountry = targetServers[index];
        }
        miralio.App_Code.Protocol protocol = new miralio.App_Code.Protocol();
        // Only L2TP is handled here, whereas StartConnection also covers Automatic. The server's
        // own L2TP protocol entry is used when present; otherwise the dedicated shared key is
        // used, and it is required for a dedicated server.
        if (SelectedProtocol == (int)ProtocolEnum.L2TP)
        {
            miralio.App_Code.Protocol serverProtocol = selectedCountry.GetProtocol(ProtocolEnum.L2TP);
            if (serverProtocol != null)
            {
                protocol = serverProtocol;
            }
            else
            {
                protocol.Host = mainWindow.ConnectionView.ServerService.DedicatedServerSharedKey;
                if (mainWindow.ConnectionView.ServerService.IsDedicatedServerSelected && string.IsNullOrEmpty(mainWindow.ConnectionView.ServerService.DedicatedServerSharedKey))
                {
                    PageHelper.ShowMessage("Please select a preshared key.", false);
                    return;
                }
            }
        }
        try
        {
            // Force_ENC is compared to the server Url without regard to case. A match sets
            // Option2; otherwise Encryption() sets the mode. Any exception here, such as from a
            // null string, is swallowed and dialling continues.
            if (!string.Equals(mainWindow.Force_ENC.ToLower(), selectedCountry.Url.ToLower()))
                mainWindow.Encryption();
            else
                mainWindow.EncryptionValue = EncryptionValue.Option2;
        }
        catch
        {
        }
        // With an existing entry, both SSTP and Automatic dial SstpUrl. For a new entry only SSTP
        // does, and Automatic dials Url.
        string dialUrl = (SelectedProtocol != (int)ProtocolEnum.SSTP && SelectedProtocol != (int)ProtocolEnum.Automatic) ? selectedCountry.Url : selectedCountry.SstpUrl;
        int errorCode;
        if (mainWindow.CurrentNavigator.EntryExists(miralio.App.ProductName))
        {
            mainWindow.CurrentNavigator.IsEntryOutdated();
            mainWindow.CurrentNavigator.CreateEntry((ProtocolEnum)SelectedProtocol, dialUrl, this.UsernameInput.Text, this.PasswordInput.Password, protocol.Host);
            errorCode = mainWindow.CurrentNavigator.GetUpdateError();
        }
        else
        {
            string serverUrl = SelectedProtocol == (int)ProtocolEnum.SSTP ? selectedCountry.SstpUrl : selectedCountry.Url;
            mainWindow.CurrentNavigator.CreateEntry((ProtocolEnum)SelectedProtocol, serverUrl, this.UsernameInput.Text, this.PasswordInput.Password, protocol.Host);
            errorCode = mainWindow.CurrentNavigator.GetCreateError();
        }
        // Uses the same error-code handling as StartConnection.
        if (errorCode == 711)
        {
            if (!this.EnsureRasServiceRunning())
                return;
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
        mainWindow.CurrentNavigator.Dial();
        mainWindow.CurrentNavigator.RetryCount = 0;
        mainWindow.ConnectionState = miralio.App_Code.ConnectionState.Connecting;
        if (this.AutoConnectCheckBox.IsChecked == true)
        {
            mainWindow.AppSettings.SuccessServerId = Convert.ToInt32(selectedCountry.CountryID);
            mainWindow.AppSettings.SuccessServerProtocol = (ProtocolEnum)SelectedProtocol;
        }
        else
        {
            mainWindow.AppSettings.SuccessServerId = 0;
            mainWindow.AppSettings.SuccessServerProtocol = ProtocolEnum.Automatic;
        }
    }

    /// <summary>
    /// Picks a random server for the OpenVPN protocol, writes its configuration through
    /// WriteVpnConfig and finds the adapter to use. While the window is Disconnected only the log
    /// call runs, and every exception ends up in DiagnosticLog.
    /// </summary>
    public void ChooseServer()
    {
        MainWindow mainWindow;
        try
        {
            mainWindow = Application.Current.MainWindow as MainWindow;
            if (mainWindow.ConnectionState != miralio.App_Code.ConnectionState.Disconnected)
            {
                ServerEntry selectedCountry = this.SelectedCountry;
                string configPath = string.Empty;
                // When navigation already uses OpenVPN UDP and the panel is on Automatic, the
                // server is drawn from the UDP list; otherwise it comes from the list for the
                // panel's protocol. An empty list gives index 0, so the indexing throws and the
                // catch logs it.
                if (mainWindow.Navigation.Protocol == ProtocolEnum.OpenVPN_UDP && SelectedProtocol == (int)ProtocolEnum.Automatic)
                {
                    List<ServerEntry> udpServers = mainWindow.ConnectionView.ServerService.GetServersForProtocol(ProtocolEnum.OpenVPN_UDP);
                    int serverCount = udpServers.Count > 0 ? udpServers.Count : 0;
                    int index = new Random().Next(serverCount);
                    selectedCountry = udpServers[index];
                    configPath = selectedCountry.GetProtocol(mainWindow.Navigation.Protocol).Path;
                    // mainWindow.SelectedProtocol receives the panel's value, which is Automatic
                    // in this branch, while the config path comes from the navigation protocol.
                    mainWindow.SelectedProtocol = (ProtocolEnum)SelectedProtocol;
                    this.WriteVpnConfig((ProtocolEnum)SelectedProtocol, selectedCountry.OvpnUDPUrl, selectedCountry.OvpnUDPUrl, configPath);
                }
                else
                {
                    List<ServerEntry> servers = mainWindow.ConnectionView.ServerService.GetServersForProtocol((ProtocolEnum)SelectedProtocol);
                    int serverCount = servers.Count > 0 ? servers.Count : 0;
                    int index = new Random().Next(serverCount);
                    selectedCountry = servers[index];
                    configPath = selectedCountry.GetProtocol((ProtocolEnum)SelectedProtocol).Path;
                    mainWindow.SelectedProtocol = (ProtocolEnum)SelectedProtocol;
                    // UDP uses OvpnUDPUrl; every other protocol, TCP included, uses OvpnTCPUrl.
                    string ovpnUrl = SelectedProtocol == (int)ProtocolEnum.OpenVPN_UDP ? selectedCountry.OvpnUDPUrl : selectedCountry.OvpnTCPUrl;
                    this.WriteVpnConfig((ProtocolEnum)SelectedProtocol, ovpnUrl, ovpnUrl, configPath);
                }
                if (this.AutoConnectCheckBox.IsChecked == true)
                {
                    // The saved id comes from the panel's SelectedCountry, not from the randomly
                    // drawn server. When auto-connect is unchecked, AppSettings is left untouched.
                    mainWindow.AppSettings.SuccessServerId = Convert.ToInt32(this.SelectedCountry.CountryID);
                    mainWindow.AppSettings.SuccessServerProtocol = (ProtocolEnum)SelectedProtocol;
                }
                mainWindow.NetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                // The description is matched case-insensitively. If several adapters match, the
                // last one's index and interface are kept.
                for (int i = 0; i < mainWindow.NetworkInterfaces.Length; i++)
                {
                    string description = mainWindow.NetworkInterfaces[i].Description.ToLower();
                    if (string.Equals(description, "TAP-Windows Adapter V9".ToLower()))
                    {
                        mainWindow.AdapterCount = i;
                        mainWindow.ActiveAdapter = mainWindow.NetworkInterfaces[mainWindow.AdapterCount];
                    }
                }
            }
            // Runs in both state branches. A null ActiveAdapter throws here, and the catch logs
            // the exception instead.
            DiagnosticLog.Log(mainWindow.ActiveAdapter.ToString());
        }
        catch (Exception ex)
        {
            DiagnosticLog.Log(ex.ToString());
        }
    }
}
}
