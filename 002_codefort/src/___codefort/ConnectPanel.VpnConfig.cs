/*
 * Writes the OpenVPN config for a connect and then starts the tunnel, and builds the speed-test
 * address for the selected country. WriteVpnConfig filters the config file on disk and appends new
 * lines to it. When split mode is on those lines include split-tunnel routes, and a remote line is
 * always added. It then picks the CA file name from the country catalog, and only after that
 * creates a VpnController and connects. StartCountryConnection first requires a disconnected state
 * and a passing ValidateAndConnect, then takes one of three paths: a dedicated server, a
 * speed-test address, or PrepareConnection. These methods share state through the main window's
 * connection fields and this panel's ServiceUrl, statusMessage and Launcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using miralio.App_Code;

namespace ___codefort
{
    /// <summary>
    /// ConnectPanel: the OpenVPN config written for a connect, and the speed-test address.
    /// </summary>
    public sealed partial class ConnectPanel : UserControl, IComponentConnector
    {
        /// <summary>
        /// Rewrites the OpenVPN config in place and then starts the tunnel. The remote line and the
        /// launcher call both follow the same rule: only OpenVPN_TCP uses tcp, every other protocol
        /// value uses udp. Any failure is logged, and nothing is rethrown; a config that could not
        /// be written starts no tunnel.
        /// </summary>
        public void WriteVpnConfig(ProtocolEnum protocol, string server, string host, string port)
        {
            try
            {
                MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
                // The config path is the shared program-data folder, then the product subfolder,
                // then config\config.ovpn.
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), miralio.App.ProductName);
                string path = Path.Combine(folder, "config\\config.ovpn");
                // Connecting is set before any file work, so the failure path below has a state to
                // reset.
                mainWindow.ConnectionState = ConnectionState.Connecting;
                try
                {
                    if (mainWindow.SplitStatus == SplitStatus.Enable)
                    {
                        // ToList reads every line before WriteAllLines runs, because ReadLines
                        // reads lazily and the file cannot be overwritten while it is still being
                        // read. The file is rewritten with only the lines the filter keeps, and
                        // the new lines are appended after them.
                        List<string> keptLines = File.ReadLines(path).Where(ShouldRouteAllTraffic).ToList<string>();
                        File.WriteAllLines(path, keptLines);
                        using (FileStream fileStream = File.Open(path, FileMode.Append, FileAccess.Write))
                        {
                            using (StreamWriter writer = new StreamWriter(fileStream))
                            {
                                // route-nopull makes OpenVPN ignore routes the server pushes. The
                                // default route through the tunnel then gets metric 9999. The
                                // route to the tunnel gateway itself stays on the local gateway,
                                // so tunnel traffic is not sent into the tunnel.
                                writer.WriteLine("route-nopull");
                                writer.WriteLine("route 0.0.0.0 0.0.0.0 vpn_gateway 9999");
                                writer.WriteLine("route vpn_gateway 255.255.255.255 net_gateway");
                                if (protocol != ProtocolEnum.OpenVPN_TCP)
                                {
                                    writer.WriteLine("remote " + host + " " + port + " udp");
                                }
                                else
                                {
                                    writer.WriteLine("remote " + host + " " + port + " tcp");
                                }
                            }
                        }
                    }
                    else
                    {
                        // Without split mode only the remote line is appended, and the kept lines
                        // are chosen by a different predicate from the split branch.
                        List<string> keptLines = File.ReadLines(path).Where(ShouldRouteAllTrafficCopy).ToList<string>();
                        File.WriteAllLines(path, keptLines);
                        using (FileStream fileStream = File.Open(path, FileMode.Append, FileAccess.Write))
                        {
                            using (StreamWriter writer = new StreamWriter(fileStream))
                            {
                                if (protocol != ProtocolEnum.OpenVPN_TCP)
                                {
                                    writer.WriteLine("remote " + host + " " + port + " udp");
                                }
                                else
                                {
                                    writer.WriteLine("remote " + host + " " + port + " tcp");
                                }
                            }
                        }
                    }
                    // The whole file, including the appended lines, is read back so the
                    // certificate name can be swapped across all of it.
                    string config = File.ReadAllText(path);
                    // FileMode.Create truncates the file, so the whole config is held in config
                    // until it is written back.
                    using (FileStream fileStream = File.Open(path, FileMode.Create, FileAccess.Write))
                    {
                        using (StreamWriter streamWriter = new StreamWriter(fileStream))
                        {
                            bool useSecondCertificate = false;
                            // The CA choice comes from the catalog. If any server accepted by
                            // MatchesCountry also passes HasIvacCertificate, ca2.crt is used;
                            // otherwise ca.crt is used. An empty match list keeps ca.crt.
                            List<ServerEntry> countryServers = CountryCatalog.AllServers.Where(MatchesCountry).ToList<ServerEntry>();
                            if (countryServers != null && countryServers.Count > 0)
                            {
                                useSecondCertificate = countryServers.Where(HasIvacCertificate).Count<ServerEntry>() > 0;
                            }
                            if (useSecondCertificate)
                            {
                                // Replacing in both directions keeps the config right across
                                // repeated connects. Here "ca ca.crt" becomes "ca ca2.crt", and
                                // the else branch turns it back. Because "ca2.crt" does not
                                // contain "ca.crt", a second run through this branch leaves the
                                // line unchanged.
                                config = config.Replace("ca.crt", "ca2.crt");
                                streamWriter.Write(config);
                            }
                            else
                            {
                                config = config.Replace("ca2.crt", "ca.crt");
                                streamWriter.Write(config);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Without a written config the tunnel is not started; the window goes back to
                    // its disconnected state.
                    DiagnosticLog.Log(ex.ToString());
                    mainWindow.ChatView.ShowMessage("Unable to write the OpenVPN configuration.", true, true);
                    mainWindow.OVPNConnectionState = OVPNConnectionState.Disconnected;
                    mainWindow.ConnectionState = ConnectionState.Disconnected;
                    mainWindow.EnableGui();
                    return;
                }
                // Each successful write assigns a new VpnController to Launcher, replacing any
                // earlier one.
                this.Launcher = new VpnController();
                if (protocol != ProtocolEnum.OpenVPN_TCP)
                {
                    miralio.App.Log.Info("dashboard ovpnconnect udp");
                    this.Launcher.Connect("config", server, host, "udp", port);
                }
                else
                {
                    miralio.App.Log.Info("dashboard ovpnconnect tcp");
                    this.Launcher.Connect("config", server, host, "tcp", port);
                }
            }
            catch (Exception ex)
            {
                // Errors from the outer block, such as a null main window or a failing Connect,
                // are only logged here, and no connection state is reset.
                DiagnosticLog.Log(ex.ToString());
            }
        }

        public void StartCountryConnection()
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            // Any state other than Disconnected, such as Connecting, makes a repeated call do
            // nothing.
            if (mainWindow.ConnectionState != ConnectionState.Disconnected)
            {
                return;
            }
            if (!this.ValidateAndConnect())
            {
                return;
            }
            ServerEntry selectedCountry = this.SelectedCountry;
            // A dedicated server skips the country address and goes straight to StartConnection.
            if (mainWindow.ConnectionView.ServerService.IsDedicatedServerSelected)
            {
                this.StartConnection();
                return;
            }
            // A null ISOCode and an empty one are both treated as missing.
            bool hasIsoCode = mainWindow.AppSettings.ISOCode != null && mainWindow.AppSettings.ISOCode != "";
            if (hasIsoCode)
            {
                // With CountryID 12 and ISOCode "de", the query ends in country=12&c=de&ip=
                // followed by ClientIP. This path does not set Connecting.
                this.ServiceUrl = string.Format("{0}country={1}&c={2}&ip={3}", new object[]
                {
                    "https://dialer.example/dialer/select-location/Dialer_XMLS/oauth/cedexis-speed.php?miralio_app=1&",
                    selectedCountry.CountryID,
                    mainWindow.AppSettings.ISOCode,
                    mainWindow.AppSettings.ClientIP
                });
                this.statusMessage = "";
                this.RefreshControls();
            }
            else
            {
                // Without a country code no speed-test address is built. The state moves to
                // Connecting before PrepareConnection runs.
                mainWindow.ConnectionState = ConnectionState.Connecting;
                this.PrepareConnection();
            }
        }

        /// <summary>
        /// Same address as in StartCountryConnection plus a protocol parameter fixed at 9. ISOCode is
        /// passed as given, so a null becomes an empty value in the query.
        /// </summary>
        public void BuildSpeedTestUrl()
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            ServerEntry selectedCountry = this.SelectedCountry;
            // Unlike StartCountryConnection, this method does no state check, no validation and no
            // dedicated-server test before building the address.
            this.ServiceUrl = string.Format("{0}country={1}&c={2}&ip={3}&protocol={4}", new object[]
            {
                "https://dialer.example/dialer/select-location/Dialer_XMLS/oauth/cedexis-speed.php?miralio_app=1&",
                selectedCountry.CountryID,
                mainWindow.AppSettings.ISOCode,
                mainWindow.AppSettings.ClientIP,
                9
            });
            // statusMessage is cleared before RefreshControls runs, the same order as the country
            // path above.
            this.statusMessage = "";
            this.RefreshControls();
        }
    }
}
