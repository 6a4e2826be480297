#pragma warning disable 1591

namespace ___codefort {
    /// <summary>
    /// Dashboard
    /// </summary>
    public sealed partial class ConnectPanel : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {

        public void ConnectToVpn() {
            MainWindow mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
            if (AppState.SmartDnsState != miralio.App_Code.ConnectionState.Disconnected) {
                mainWindow.ChatView.ShowMessage("Disconnect SmartDNS first.", false, true);
                return;
            }
            mainWindow.Enc = miralio.App_Code.Enc.Enable;
            if (mainWindow == null) return;
            if (mainWindow.ConnectionState == miralio.App_Code.ConnectionState.Connected) {
                if (SelectedProtocol == (int)miralio.App_Code.ProtocolEnum.OpenVPN_TCP || SelectedProtocol == (int)miralio.App_Code.ProtocolEnum.OpenVPN_UDP) {
                    mainWindow.IsBusy = true;
                }
                else if (SelectedProtocol != (int)miralio.App_Code.ProtocolEnum.Automatic || mainWindow.Navigation.Protocol != miralio.App_Code.ProtocolEnum.OpenVPN_UDP) {
                    mainWindow.IsBusy = true;
                    mainWindow.CurrentNavigator.Disconnect();
                }
                else {
                    mainWindow.IsBusy = true;
                    mainWindow.Navigation.Protocol = miralio.App_Code.ProtocolEnum.Automatic;
                }
                if (mainWindow.PopupTimer.IsEnabled) mainWindow.PopupTimer.Stop();
                return;
            }
            if (mainWindow.ConnectionState == miralio.App_Code.ConnectionState.Disconnected) {
                mainWindow.ConnectPressTabID = 1;
                mainWindow.Navigation.Protocol = (miralio.App_Code.ProtocolEnum)SelectedProtocol;
                if (!ValidateAndConnect()) return;
                ServerEntry country = SelectedCountry;
                if (mainWindow.ConnectionView.ServerService.IsDedicatedServerSelected) {
                    StartConnection();
                    return;
                }
                if (SelectedProtocol == (int)miralio.App_Code.ProtocolEnum.OpenVPN_UDP) {
                    ServiceUrl = string.Format("{0}country={1}&c={2}&ip={3}&protocol={4}", "https://locations.example/select-location/speed-test.php?app=1&", country.CountryID, mainWindow.AppSettings.ISOCode, mainWindow.AppSettings.ClientIP, 9);
                }
                else if (SelectedProtocol == (int)miralio.App_Code.ProtocolEnum.OpenVPN_TCP) {
                    ServiceUrl = string.Format("{0}country={1}&c={2}&ip={3}&protocol={4}", "https://locations.example/select-location/speed-test.php?app=1&", country.CountryID, mainWindow.AppSettings.ISOCode, mainWindow.AppSettings.ClientIP, 8);
                }
                else {
                    ServiceUrl = string.Format("{0}country={1}&c={2}&ip={3}", "https://locations.example/select-location/speed-test.php?app=1&", country.CountryID, mainWindow.AppSettings.ISOCode, mainWindow.AppSettings.ClientIP);
                }
                statusMessage = "";
                RefreshControls();
                return;
            }
            if (mainWindow.ConnectionState != miralio.App_Code.ConnectionState.Connecting) return;
            if (mainWindow.OVPNConnectionState == miralio.App_Code.OVPNConnectionState.Connecting) {
                if (ConnectWorker.WorkerSupportsCancellation == true) {
                    EnableControls();
                    ConnectWorker.CancelAsync();
                    mainWindow.ChatView.ShowMessage("Cancelled.", false, true);
                }
                mainWindow.IsBusy = true;
            }
            else {
                try {
                    if (ConnectWorker.WorkerSupportsCancellation == true) {
                        EnableControls();
                        ConnectWorker.CancelAsync();
                        mainWindow.ChatView.ShowMessage("Cancelled.", false, true);
                    }
                    if (mainWindow.CurrentNavigator.WatcherWorker.IsBusy) mainWindow.CurrentNavigator.StopWatchers();
                    if (mainWindow.CurrentNavigator.CanReconnect) {
                        mainWindow.CurrentNavigator.CanReconnect = false;
                        mainWindow.ChatView.ShowMessage("Cancelled.", false, true);
                    }
                }
                catch (System.Exception) {
                }
            }
            if (mainWindow.CurrentNavigator.ReconnectTimer.IsEnabled) mainWindow.CurrentNavigator.ReconnectTimer.Stop();
            mainWindow.ConnectionState = miralio.App_Code.ConnectionState.Disconnected;
        }

        private void OnPasswordChanged(object sender, System.Windows.RoutedEventArgs args) {
            System.Windows.Controls.PasswordBox passwordBox = sender as System.Windows.Controls.PasswordBox;
            MainWindow mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
            if (mainWindow == null) return;
            if (mainWindow.AppSettings.Password != passwordBox.Password) {
                mainWindow.AppSettings.ShouldSaveCredentials = false;
                mainWindow.AppSettings.Password = passwordBox.Password;
            }
            if (!string.IsNullOrEmpty(mainWindow.ServerList.PasswordInput.Password)) return;
            mainWindow.ServerList.PasswordInput.Tag = "Password";
            mainWindow.ServerList.PasswordInput.InvalidateArrange();
            mainWindow.ServerList.PasswordInput.InvalidateVisual();
        }

        private void OnPageSizeChanged(object sender, System.Windows.SizeChangedEventArgs args) {
            try {
                MainWindow mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
                if (mainWindow == null) return;
                if (!string.IsNullOrEmpty(mainWindow.AppSettings.Password)) return;
                mainWindow.ServerList.PasswordInput.Tag = "Password";
                mainWindow.ServerList.PasswordInput.Password = " ";
                mainWindow.ServerList.PasswordInput.Password = "";
            }
            catch {
            }
        }

        private void OnDisconnectClick(object sender, System.Windows.Input.MouseButtonEventArgs args) {
            MainWindow mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
            if (mainWindow == null) return;
            if (mainWindow.ConnectionState == miralio.App_Code.ConnectionState.Connected) {
                mainWindow.ChatView.ShowMessage("Disconnect VPN first.", false, true);
            }
        }

        private void OnChartLoaded(object sender, System.Windows.RoutedEventArgs args) {
            MainWindow mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
            if (mainWindow == null) return;
            Microsoft.Research.DynamicDataDisplay.LineGraph lineGraph = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OfType<Microsoft.Research.DynamicDataDisplay.LineGraph>((System.Collections.IEnumerable)chart.Children));
            if (lineGraph == null) InitializeChart();
            if (mainWindow.ConnectionView.ServerService.IsDedicatedServerSelected && mainWindow.ConnectionView.ServerService.DedicatedServer.Id != -1) {
                mainWindow.ConnectionView.ServerService.LoadDedicatedServer();
            }
        }

        private void OnMouseClickNoop(object sender, System.Windows.Input.MouseButtonEventArgs args) {
        }

        private void OnAutoConnectClick(object sender, System.Windows.RoutedEventArgs args) {
            if (!AutoConnectCheckBox.IsChecked.Value || (!string.IsNullOrEmpty(UsernameInput.Text) && !string.IsNullOrEmpty(PasswordInput.Password))) {
                ((miralio.App)System.Windows.Application.Current).SetUsername(UsernameInput.Text);
                return;
            }
            PageHelper.ShowMessage("User/Pass fields must not be empty.", true);
            AutoConnectCheckBox.IsChecked = false;
        }

        private void OnUnusedTick(object sender, System.EventArgs args) {
        }

        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        internal System.Delegate CreateEventDelegate(System.Type delegateType, string handler) {
            return System.Delegate.CreateDelegate(delegateType, this, handler);
        }

        private static System.Xml.Linq.XElement ForwardElementA(System.Xml.Linq.XElement element) {
            return element;
        }

        private static System.Xml.Linq.XElement ForwardElementB(System.Xml.Linq.XElement element) {
            return element;
        }

        private static System.Xml.Linq.XElement ForwardElementC(System.Xml.Linq.XElement element) {
            return element;
        }

        private static System.Xml.Linq.XElement ForwardElementD(System.Xml.Linq.XElement element) {
            return element;
        }

        private static System.Xml.Linq.XElement ForwardElementE(System.Xml.Linq.XElement element) {
            return element;
        }

        private static string FormatTickLabel(Microsoft.Research.DynamicDataDisplay.Charts.Axes.LabelTickInfo<int> value) {
            return "";
        }

        private static bool MatchesCountryUrl(ServerEntry server) {
            return server.Country == server.Url;
        }

        private static bool ShouldRouteAllTraffic(string data) {
            bool result = false;
            if (data != "route 0.0.0.0 0.0.0.0 vpn_gateway 9999" && data != "route vpn_gateway 255.255.255.255 net_gateway" && data != "route-nopull")
                result = !System.Text.RegularExpressions.Regex.IsMatch(data, "remote");
            return result;
        }

        private static bool ShouldRouteAllTrafficCopy(string data) {
            bool result = false;
            if (data != "route 0.0.0.0 0.0.0.0 vpn_gateway 9999" && data != "route vpn_gateway 255.255.255.255 net_gateway" && data != "route-nopull")
                result = !System.Text.RegularExpressions.Regex.IsMatch(data, "remote");
            return result;
        }
    }
}

#pragma warning restore 1591
