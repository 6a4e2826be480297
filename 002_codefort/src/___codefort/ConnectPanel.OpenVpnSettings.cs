#pragma warning disable 1591

using System;
using System.Net.NetworkInformation;
using System.Windows;
using miralio.App_Code;

namespace ___codefort
{
	/// <summary>
	/// ConnectPanel
	/// </summary>
	public sealed partial class ConnectPanel : global::System.Windows.Controls.UserControl, global::System.Windows.Markup.IComponentConnector
	{
        /// <summary>
        /// Stores the chosen server and protocol, writes the tunnel configuration from the two
        /// comma-separated values in the purpose selector's status text, takes the map markers off input,
        /// then records the tunnel adapter. Any exception, including a status text without a comma,
        /// is logged, and the steps before the failure stay applied.
        /// </summary>
        public void SaveConnectionSettings()
        {
            MainWindow parentWindow = System.Windows.Application.Current.MainWindow as MainWindow;
            ServerEntry selectedServer = SelectedCountry;

            try
            {
                // The text needs at least one comma; with none, statusFields has one element and
                // statusFields[1] throws before the configuration is written.
                string[] statusFields = parentWindow.ConnectionView.ViewModel.StatusText.Split(',');
                string configPath = string.Empty;
                miralio.App_Code.Protocol openVpnProtocol;

                // Protocol value 0 takes its path from the server's OpenVPN_UDP entry, yet 0
                // itself is still what gets stored and passed to WriteVpnConfig.
                if (SelectedProtocol == (int)ProtocolEnum.Automatic)
                {
                    openVpnProtocol = selectedServer.GetProtocol(ProtocolEnum.OpenVPN_UDP);
                    configPath = openVpnProtocol.Path;
                }
                else
                {
                    openVpnProtocol = selectedServer.GetProtocol((ProtocolEnum)SelectedProtocol);
                    configPath = openVpnProtocol.Path;
                }

                // This is set before WriteVpnConfig, so a later failure leaves the main window
                // holding the new protocol with no matching configuration written.
                parentWindow.SelectedProtocol = (ProtocolEnum)SelectedProtocol;
                WriteVpnConfig((ProtocolEnum)SelectedProtocol, statusFields[0], statusFields[1], configPath);

                // IsChecked is a nullable bool, and comparing with true treats the unchecked and
                // indeterminate states alike.
                if (AutoConnectCheckBox.IsChecked == true)
                {
                    // CountryID must convert to an int; if it doesn't, Convert throws and the log,
                    // the markers step and the adapter lookup are skipped.
                    parentWindow.AppSettings.SuccessServerId = Convert.ToInt32(SelectedCountry.CountryID);
                    parentWindow.AppSettings.SuccessServerProtocol = (ProtocolEnum)SelectedProtocol;
                }

                DiagnosticLog.Log(string.Concat((ProtocolEnum)SelectedProtocol, statusFields[0], configPath));
                // The map markers are taken off input after the configuration is written and before
                // the adapter list is read again.
                parentWindow.overlayController.DisableMarkers();

                // The interface list is read fresh on each call so the index stored below matches
                // the array kept on the main window.
                parentWindow.NetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                for (int i = 0; i < parentWindow.NetworkInterfaces.Length; i++)
                {
                    // Both sides are lowercased, so the match ignores case. When several adapters
                    // match, the last one wins. When none match, AdapterCount and ActiveAdapter
                    // keep their old values.
                    if (parentWindow.NetworkInterfaces[i].Description.ToLower() == "TAP-Windows Adapter V9".ToLower())
                    {
                        parentWindow.AdapterCount = i;
                        parentWindow.ActiveAdapter = parentWindow.NetworkInterfaces[parentWindow.AdapterCount];
                    }
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Log(ex.ToString());
            }
        }

        /// <summary>
        /// This uses the given server name for both configuration values instead of the status
        /// text, and it leaves the map markers as they are.
        /// </summary>
        public void SaveServer(string serverName)
        {
            MainWindow parentWindow = System.Windows.Application.Current.MainWindow as MainWindow;
            ServerEntry selectedServer = SelectedCountry;

            try
            {
                string configPath = string.Empty;
                miralio.App_Code.Protocol openVpnProtocol;

                if (SelectedProtocol != (int)ProtocolEnum.Automatic)
                {
                    openVpnProtocol = selectedServer.GetProtocol((ProtocolEnum)SelectedProtocol);
                    configPath = openVpnProtocol.Path;
                }
                else
                {
                    openVpnProtocol = selectedServer.GetProtocol(ProtocolEnum.OpenVPN_UDP);
                    configPath = openVpnProtocol.Path;
                }

                parentWindow.SelectedProtocol = (ProtocolEnum)SelectedProtocol;
                WriteVpnConfig((ProtocolEnum)SelectedProtocol, serverName, serverName, configPath);

                if (AutoConnectCheckBox.IsChecked == true)
                {
                    parentWindow.AppSettings.SuccessServerId = Convert.ToInt32(SelectedCountry.CountryID);
                    parentWindow.AppSettings.SuccessServerProtocol = (ProtocolEnum)SelectedProtocol;
                }

                DiagnosticLog.Log(string.Concat((ProtocolEnum)SelectedProtocol, serverName, configPath));

                parentWindow.NetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                for (int i = 0; i < parentWindow.NetworkInterfaces.Length; i++)
                {
                    if (parentWindow.NetworkInterfaces[i].Description.ToLower() == "TAP-Windows Adapter V9".ToLower())
                    {
                        parentWindow.AdapterCount = i;
                        parentWindow.ActiveAdapter = parentWindow.NetworkInterfaces[parentWindow.AdapterCount];
                    }
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Log(ex.ToString());
            }
        }

        /// <summary>
        /// This matches SaveServer but also takes the map markers off input, and it shows any exception
        /// in a message box instead of logging it.
        /// </summary>
        public void SaveServerWithLogging(string serverName)
        {
            MainWindow parentWindow = System.Windows.Application.Current.MainWindow as MainWindow;
            ServerEntry selectedServer = SelectedCountry;

            try
            {
                string configPath = string.Empty;
                miralio.App_Code.Protocol openVpnProtocol;

                if (SelectedProtocol != (int)ProtocolEnum.Automatic)
                {
                    openVpnProtocol = selectedServer.GetProtocol((ProtocolEnum)SelectedProtocol);
                    configPath = openVpnProtocol.Path;
                }
                else
                {
                    openVpnProtocol = selectedServer.GetProtocol(ProtocolEnum.OpenVPN_UDP);
                    configPath = openVpnProtocol.Path;
                }

                parentWindow.SelectedProtocol = (ProtocolEnum)SelectedProtocol;
                WriteVpnConfig((ProtocolEnum)SelectedProtocol, serverName, serverName, configPath);

                if (AutoConnectCheckBox.IsChecked == true)
                {
                    parentWindow.AppSettings.SuccessServerId = Convert.ToInt32(SelectedCountry.CountryID);
                    parentWindow.AppSettings.SuccessServerProtocol = (ProtocolEnum)SelectedProtocol;
                }

                DiagnosticLog.Log(string.Concat((ProtocolEnum)SelectedProtocol, serverName, configPath));
                parentWindow.overlayController.DisableMarkers();

                parentWindow.NetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                for (int i = 0; i < parentWindow.NetworkInterfaces.Length; i++)
                {
                    if (parentWindow.NetworkInterfaces[i].Description.ToLower() == "TAP-Windows Adapter V9".ToLower())
                    {
                        parentWindow.AdapterCount = i;
                        parentWindow.ActiveAdapter = parentWindow.NetworkInterfaces[parentWindow.AdapterCount];
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// This only runs while a connection is not Disconnected. It uses statusMessage, which must
        /// hold at least one comma, and it leaves the map markers as they are. Failures are logged.
        /// </summary>
        public void RefreshAdapterSettings()
        {
            MainWindow parentWindow = System.Windows.Application.Current.MainWindow as MainWindow;
            ServerEntry selectedServer = SelectedCountry;

            if (parentWindow.ConnectionState != miralio.App_Code.ConnectionState.Disconnected)
            {
                try
                {
                    // protocolList is a field, so the split result stays after the call, even when
                    // a later step throws.
                    protocolList = statusMessage.Split(',');
                    string configPath = string.Empty;
                    miralio.App_Code.Protocol openVpnProtocol;

                    if (SelectedProtocol == (int)ProtocolEnum.Automatic)
                    {
                        openVpnProtocol = selectedServer.GetProtocol(ProtocolEnum.OpenVPN_UDP);
                        configPath = openVpnProtocol.Path;
                    }
                    else
                    {
                        openVpnProtocol = selectedServer.GetProtocol((ProtocolEnum)SelectedProtocol);
                        configPath = openVpnProtocol.Path;
                    }

                    parentWindow.SelectedProtocol = (ProtocolEnum)SelectedProtocol;
                    WriteVpnConfig((ProtocolEnum)SelectedProtocol, protocolList[0], protocolList[1], configPath);

                    if (AutoConnectCheckBox.IsChecked == true)
                    {
                        parentWindow.AppSettings.SuccessServerId = Convert.ToInt32(SelectedCountry.CountryID);
                        parentWindow.AppSettings.SuccessServerProtocol = (ProtocolEnum)SelectedProtocol;
                    }

                    DiagnosticLog.Log(string.Concat((ProtocolEnum)SelectedProtocol, protocolList[0], configPath));

                    parentWindow.NetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                    for (int i = 0; i < parentWindow.NetworkInterfaces.Length; i++)
                    {
                        if (parentWindow.NetworkInterfaces[i].Description.ToLower() == "TAP-Windows Adapter V9".ToLower())
                        {
                            parentWindow.AdapterCount = i;
                            parentWindow.ActiveAdapter = parentWindow.NetworkInterfaces[parentWindow.AdapterCount];
                        }
                    }
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Log(ex.ToString());
                }
            }
        }
	}
}

#pragma warning restore 1591
