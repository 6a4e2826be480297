#pragma warning disable 1591

namespace ___codefort {
    using miralio;
    using miralio.App_Code;
    using System;
    using System.CodeDom.Compiler;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Markup;
    using System.Windows.Media;
    using System.Xml.Linq;

    public sealed partial class PurposeSelector : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        private System.ComponentModel.ICollectionView purposesView;

        private int encryptionFlag;

        private string lastStatusText;

        public string StatusText;

        private string lastDownloadUrl;

        public string DownloadUrl;

        private System.ComponentModel.BackgroundWorker connectWorker;

        private System.ComponentModel.BackgroundWorker purposeWorker;

        public static readonly System.Windows.DependencyProperty PurposesProperty;

        public static readonly System.Windows.DependencyProperty SelectedPurposeProperty;

        public static readonly System.Windows.DependencyProperty ServersProperty;

        public static readonly System.Windows.DependencyProperty SelectedServerProperty;

        private SelectedServerChangedHandler selectedServerChangedHandler;

        public bool IsBusy;

        static PurposeSelector()
        {
            PurposesProperty = System.Windows.DependencyProperty.Register("Purposes", typeof(System.Collections.ObjectModel.ObservableCollection<miralio.App_Code.Purpose>), typeof(PurposeSelector));
            SelectedPurposeProperty = System.Windows.DependencyProperty.Register("SelectedPurpose", typeof(miralio.App_Code.Purpose), typeof(PurposeSelector));
            ServersProperty = System.Windows.DependencyProperty.Register("Servers", typeof(System.Collections.ObjectModel.ObservableCollection<ServerEntry>), typeof(PurposeSelector));
            SelectedServerProperty = System.Windows.DependencyProperty.Register("SelectedServer", typeof(ServerEntry), typeof(PurposeSelector), new System.Windows.PropertyMetadata(null, new System.Windows.PropertyChangedCallback(OnSelectedServerPropertyChanged)));
        }

        public PurposeSelector()
        {
            Purposes = new System.Collections.ObjectModel.ObservableCollection<miralio.App_Code.Purpose>();
            miralio.App_Code.Purpose placeholder = new miralio.App_Code.Purpose();
            placeholder.Name = "Select Purpose";
            Purposes.Add(placeholder);
            SelectedPurpose = placeholder;
            Servers = new System.Collections.ObjectModel.ObservableCollection<ServerEntry>();
            StatusText = string.Empty;
            DownloadUrl = string.Empty;
            connectWorker = new System.ComponentModel.BackgroundWorker();
            connectWorker.WorkerSupportsCancellation = true;
            connectWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(OnDownloadWork);
            connectWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(OnDownloadCompleted);
            purposeWorker = new System.ComponentModel.BackgroundWorker();
            purposeWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(OnPurposeWork);
            purposeWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(OnPurposeWorkerCompleted);
            SelectedServerChanged += new SelectedServerChangedHandler(OnSelectedServerChanged);
            InitializeComponent();
            purposesView = System.Windows.Data.CollectionViewSource.GetDefaultView(Servers);
            purposesView.Filter = new System.Predicate<object>(FilterServer);
            PurposeRadioList.ItemsSource = purposesView;
            Country.RootGrid = ServerListGrid;
            LoadPurposes();
        }

        private static void OnSelectedServerPropertyChanged(System.Windows.DependencyObject sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            PurposeSelector selector = sender as PurposeSelector;
            ServerEntry server = e.NewValue as ServerEntry;
            if (selector == null || server == null || selector.SelectedServerChanged == null)
                return;
            selector.SelectedServerChanged(selector, new SelectedServerEventArgs(server));
        }

        private System.DateTime lastSelectionTime;
        public System.DateTime LastSelectionTime
        {
            get
            {
                return lastSelectionTime;
            }
            set
            {
                lastSelectionTime = value;
            }
        }

        public System.Collections.ObjectModel.ObservableCollection<miralio.App_Code.Purpose> Purposes
        {
            get
            {
                return ((System.Collections.ObjectModel.ObservableCollection<Purpose>)(this.GetValue(PurposesProperty)));
            }
            set
            {
                this.SetValue(PurposesProperty, value);
            }
        }

        public Purpose SelectedPurpose
        {
            get
            {
                return ((Purpose)(this.GetValue(SelectedPurposeProperty)));
            }
            set
            {
                this.SetValue(SelectedPurposeProperty, value);
            }
        }

        public System.Collections.ObjectModel.ObservableCollection<ServerEntry> Servers
        {
            get
            {
                return ((System.Collections.ObjectModel.ObservableCollection<ServerEntry>)(this.GetValue(ServersProperty)));
            }
            set
            {
                this.SetValue(ServersProperty, value);
            }
        }

        public ServerEntry SelectedServer
        {
            get
            {
                return ((ServerEntry)(this.GetValue(SelectedServerProperty)));
            }
            set
            {
                this.SetValue(SelectedServerProperty, value);
            }
        }

        public event SelectedServerChangedHandler SelectedServerChanged;

        public void LoadPurposes()
        {
            if (Purposes.Count > 0)
            {
                Purposes.Clear();
                miralio.App_Code.Purpose placeholder = new miralio.App_Code.Purpose();
                placeholder.Name = "Select Purpose";
                Purposes.Add(placeholder);
                SelectedPurpose = placeholder;
            }
            try
            {
                string purposesPath = "";
                miralio.App_Code.AppSettings settings = System.Windows.Application.Current.Resources["appSettings"] as miralio.App_Code.AppSettings;
                if (settings != null)
                    purposesPath = settings.UserPurposesPath;
                System.Xml.Linq.XDocument document = null;
                System.Xml.XmlReader reader = null;
                try
                {
                    try
                    {
                        reader = System.Xml.XmlReader.Create(purposesPath);
                        document = System.Xml.Linq.XDocument.Load(reader);
                    }
                    catch
                    {
                        if (reader != null)
                            reader.Close();
                        string purposesFolder = System.IO.Path.GetDirectoryName(settings.UserPurposesPath);
                        if (!string.IsNullOrEmpty(purposesFolder))
                            System.IO.Directory.CreateDirectory(purposesFolder);
                        System.IO.File.Copy(settings.DefaultPurposesPath, settings.UserPurposesPath, true);
                        reader = System.Xml.XmlReader.Create(settings.DefaultPurposesPath);
                        document = System.Xml.Linq.XDocument.Load(reader);
                    }
                }
                finally
                {
                    if (reader != null)
                        reader.Close();
                }
                System.Collections.Generic.IEnumerable<System.Xml.Linq.XElement> purposeElements = document.Root.Elements("purposes").Elements("purpose");
                foreach (System.Xml.Linq.XElement element in purposeElements)
                {
                    if (element.Attribute("id") == null || element.Value == null)
                        continue;
                    try
                    {
                        miralio.App_Code.Purpose purpose = new miralio.App_Code.Purpose();
                        purpose.Id = int.Parse(element.Attribute("id").Value);
                        purpose.Name = element.Value;
                        purpose.Priority = int.Parse(element.Attribute("sort").Value);
                        Purposes.Add(purpose);
                    }
                    catch
                    {
                    }
                }
                Purposes = new System.Collections.ObjectModel.ObservableCollection<miralio.App_Code.Purpose>(from element in Purposes
                                                                                                      orderby element.Priority ascending
                                                                                                      select element);
                PurposeComboBox.ItemsSource = Purposes;
            }
            catch (System.Exception ex)
            {
                miralio.App.Log.Info("Exception in LoadPurposes:" + ex.ToString());
            }
            ProtocolComboBox.SelectedIndex = 0;
        }

        public void LoadServers(string response)
        {
            MainWindow mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
            encryptionFlag = 0;
            mainWindow.Enc = miralio.App_Code.Enc.Enable;
            try
            {
                if (Servers.Count > 0)
                    Servers.Clear();
                int start = response.IndexOf("<?xml", StringComparison.Ordinal);
                if (start != -1)
                {
                    response = response.Substring(start, response.Length - start);
                    System.Xml.Linq.XDocument document = System.Xml.Linq.XDocument.Parse(response);
                    foreach (System.Xml.Linq.XElement serverElement in document.Descendants("server"))
                    {
                        if (serverElement.Attribute("id") == null
                            || serverElement.Element("host") == null
                            || serverElement.Element("host_sstp") == null
                            || serverElement.Element("protocols") == null
                            || serverElement.Element("purposes") == null
                            || serverElement.Element("location") == null
                            || serverElement.Element("location").Element("city") == null
                            || serverElement.Element("location").Element("country") == null)
                            continue;
                        ServerEntry server = new ServerEntry();
                        server.Id = int.Parse(serverElement.Attribute("id").Value);
                        server.Url = serverElement.Element("host").Value;
                        server.SstpUrl = serverElement.Element("host_sstp").Value;
                        server.Name = serverElement.Element("location").Element("city").Value;
                        server.Country = serverElement.Element("location").Element("country").Value;
                        server.FullName = string.Format("{0}, {1}", server.Name, server.Country);
                        System.Collections.Generic.IEnumerable<XElement> protocolElements = serverElement.Element("protocols").Elements("protocol");
                        server.Protocols = new System.Collections.ObjectModel.Collection<Protocol>();
                        foreach (System.Xml.Linq.XElement protocolElement in protocolElements)
                        {
                            if (protocolElement.Attribute("name") == null || protocolElement.Attribute("status") == null)
                                continue;
                            try
                            {
                                Protocol protocol = new Protocol();
                                if (protocolElement.Attribute("name").Value == "VPN-PROXY")
                                    protocol.Name = miralio.App_Code.ProtocolEnum.VPNPROXY;
                                else
                                    protocol.Name = (miralio.App_Code.ProtocolEnum)Enum.Parse(typeof(miralio.App_Code.ProtocolEnum), protocolElement.Attribute("name").Value);
                                if (protocol.Name == miralio.App_Code.ProtocolEnum.L2TP && protocolElement.Attribute("key") != null && protocolElement.Attribute("key").Value != "")
                                    protocol.Host = protocolElement.Attribute("key").Value;
                                protocol.Port = int.Parse(protocolElement.Attribute("status").Value);
                                server.Protocols.Add(protocol);
                            }
                            catch
                            {
                            }
                        }
                        System.Collections.Generic.IEnumerable<XElement> purposeElements = serverElement.Element("purposes").Elements("purpose");
                        server.Purposes = new System.Collections.ObjectModel.Collection<Purpose>();
                        foreach (System.Xml.Linq.XElement purposeElement in purposeElements)
                        {
                            try
                            {
                                miralio.App_Code.Purpose purpose = new miralio.App_Code.Purpose();
                                purpose.Id = int.Parse(purposeElement.Attribute("id").Value);
                                purpose.Encryption = int.Parse(purposeElement.Attribute("do_enc").Value);
                                server.do_enc = int.Parse(purposeElement.Attribute("do_enc").Value);
                                if (SelectedPurpose.Id == purpose.Id && purpose.Encryption == 1)
                                {
                                    mainWindow.Enc = miralio.App_Code.Enc.Disable;
                                    encryptionFlag = 1;
                                }
                                server.Purposes.Add(purpose);
                            }
                            catch
                            {
                            }
                        }
                        Servers.Add(server);
                        if (mainWindow.Enc == miralio.App_Code.Enc.Enable)
                        {
                            HighSecurityIcon.Visibility = Visibility.Collapsed;
                            StandardSecurityIcon.Visibility = Visibility.Visible;
                        }
                        if (mainWindow.Enc == miralio.App_Code.Enc.Disable)
                        {
                            StandardSecurityIcon.Visibility = Visibility.Collapsed;
                            HighSecurityIcon.Visibility = System.Windows.Visibility.Visible;
                        }
                    }
                }
                else
                {
                    PageHelper.ShowMessage("Sorry, unable to receive server list, try again later or contact our support.", true);
                }
            }
            catch (System.Exception ex)
            {
                PageHelper.ShowMessage(ex.Message, true);
            }
        }

        private void OnServerSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            MainWindow mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
            if (mainWindow == null)
            {
                return;
            }
            // The dashboard panel dials, checks and stores with its own protocol, so it follows the
            // protocol the user picks here (same index order: Automatic, PPTP, L2TP, SSTP, OpenVPN
            // UDP/TCP). The default set while the window is built is left to the saved settings.
            if (!IsLoaded || mainWindow.ServerList == null || ProtocolComboBox.SelectedIndex < 0)
                return;
            mainWindow.ServerList.SelectedProtocol = ProtocolComboBox.SelectedIndex;
        }

        private void OnSelectedServerChanged(object sender, SelectedServerEventArgs e)
        {
            for (int index = 0; index < PurposeRadioList.Items.Count; ++index)
            {
                ContentPresenter presenter = (PurposeRadioList.ItemContainerGenerator.ContainerFromIndex(index) as ContentPresenter);
                System.Windows.Controls.RadioButton radioButton = VisualTreeSearch.FindDescendant<System.Windows.Controls.RadioButton>(presenter);
                if (radioButton == null)
                    continue;
                ServerEntry server = radioButton.DataContext as ServerEntry;
                if (server.Id == SelectedServer.Id)
                {
                    radioButton.IsChecked = true;
                    return;
                }
            }
        }

        public static string DownloadPage(string url)
        {
            try
            {
                if (string.IsNullOrEmpty(url))
                {
                    System.Threading.Thread.Sleep(1000);
                    return string.Empty;
                }
                byte[] data = new System.Net.WebClient().DownloadData(url);
                return System.Text.Encoding.UTF8.GetString(data);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Takes the servers.xml reply that the main window received; purposeWorker hands it on to
        /// LoadServers.
        /// </summary>
        public void LoadServerList(string xml)
        {
            if (!purposeWorker.IsBusy)
                purposeWorker.RunWorkerAsync(xml);
        }

        private void OnPurposeWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            e.Result = e.Argument;
        }

        private void OnPurposeWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                LoadServers(e.Result as string);
                MainWindow mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
                if (mainWindow != null && mainWindow.overlayController != null)
                {
                    mainWindow.overlayController.RebuildMarkers();
                    mainWindow.overlayController.ShowMarkersForPurpose(SelectedPurpose == null ? 0 : SelectedPurpose.Id);
                }
                PurposeComboBox.Style = (this.FindResource("GreenComboBoxStyle") as Style);
            }
        }

        private void OnDownloadWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            StatusText = DownloadPage(DownloadUrl);
            StatusText = PageHelper.DecodeResponse(StatusText);
            if (StatusText == "")
                StatusText = "Error";
        }

        private void OnDownloadCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            MainWindow mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
            try
            {
                if (e.Error != null)
                {
                    IsBusy = false;
                }
                else if (!e.Cancelled && !IsBusy)
                {
                    mainWindow.IsConnectingPopupShown = true;
                    FastestConnect();
                }
                else
                {
                    IsBusy = false;
                }
            }
            catch (System.Exception ex)
            {
                miralio.App.Log.Info("Exception in bw_Runworker:" + ex.ToString());
            }
        }

        public void FastestConnect()
        {
            try
            {
                MainWindow mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
                if (mainWindow == null)
                    return;
                if (string.Compare(StatusText.ToLower(), "Error".ToLower()) == 0)
                {
                    mainWindow.ConnectionView.ServerService.IsEnabled = true;
                    mainWindow.ConnectionView.ViewModel.IsEnabled = true;
                    mainWindow.ServerList.ConnectButton.IsEnabled = true;
                    mainWindow.KillSwitchView.PrimaryButton.IsEnabled = true;
                    mainWindow.KillSwitchView.SecondaryButton.IsEnabled = true;
                    mainWindow.KillSwitchView.OptionsButton.IsEnabled = true;
                    mainWindow.ConnectButton.IsEnabled = true;
                    ConnectionGrid.Visibility = Visibility.Collapsed;
                    MainWindow.SetShowHideMyControl(ConnectingImage, false);
                    ConnectButton.Visibility = Visibility.Visible;
                    LoadingGrid.Visibility = Visibility.Collapsed;
                    StatusTextBlock.Visibility = Visibility.Collapsed;
                    WebEndpoints.ShowStatusPage("https://service.example/dialer/select-location/Dialer_XMLS/widgets/flash_loader/loader.php", SortMode.ByName);
                    int protocolIndex = ProtocolComboBox.SelectedIndex;
                    if ((int)ProtocolEnum.OpenVPN_UDP == protocolIndex || (int)ProtocolEnum.OpenVPN_TCP == protocolIndex || mainWindow.Navigation.Protocol == ProtocolEnum.OpenVPN_UDP)
                    {
                        mainWindow.IsBusy = true;
                        mainWindow.ServerList.ChooseServer();
                    }
                    else
                    {
                        mainWindow.IsBusy = true;
                        mainWindow.CurrentNavigator.Disconnect();
                        mainWindow.ServerList.PrepareConnection();
                    }
                }
                else if (StatusText != "")
                {
                    mainWindow.ConnectionView.ServerService.IsEnabled = true;
                    mainWindow.ConnectionView.ViewModel.IsEnabled = true;
                    mainWindow.ServerList.ConnectButton.IsEnabled = true;
                    mainWindow.KillSwitchView.PrimaryButton.IsEnabled = true;
                    mainWindow.KillSwitchView.SecondaryButton.IsEnabled = true;
                    mainWindow.KillSwitchView.OptionsButton.IsEnabled = true;
                    mainWindow.ConnectButton.IsEnabled = true;
                    ConnectionGrid.Visibility = Visibility.Collapsed;
                    LoadingGrid.Visibility = Visibility.Collapsed;
                    MainWindow.SetShowHideMyControl(ConnectingImage, false);
                    StatusTextBlock.Visibility = Visibility.Collapsed;
                    ConnectButton.Visibility = Visibility.Visible;
                    WebEndpoints.ShowStatusPage("https://service.example/dialer/select-location/Dialer_XMLS/widgets/flash_loader/loader.php", SortMode.ByName);
                    int protocolIndex = ProtocolComboBox.SelectedIndex;
                    if ((int)ProtocolEnum.OpenVPN_UDP != protocolIndex && (int)ProtocolEnum.OpenVPN_TCP != protocolIndex && mainWindow.Navigation.Protocol != ProtocolEnum.OpenVPN_UDP)
                    {
                        mainWindow.IsConnectingPopupShown = false;
                        ConnectToFastestServer();
                    }
                    else
                    {
                        mainWindow.ServerList.SaveConnectionSettings();
                    }
                }
                else if (!connectWorker.IsBusy)
                {
                    mainWindow.IsConnectControlsEnabled = false;
                    mainWindow.ConnectionView.ServerService.IsEnabled = false;
                    mainWindow.ConnectionView.ViewModel.IsEnabled = true;
                    mainWindow.ConnectionView.ViewModel.LoadingGrid.IsEnabled = true;
                    mainWindow.ServerList.ConnectButton.IsEnabled = false;
                    mainWindow.KillSwitchView.PrimaryButton.IsEnabled = false;
                    mainWindow.KillSwitchView.SecondaryButton.IsEnabled = false;
                    mainWindow.ConnectButton.IsEnabled = false;
                    mainWindow.KillSwitchView.OptionsButton.IsEnabled = false;
                    ConnectionGrid.Visibility = Visibility.Visible;
                    LoadingGrid.Visibility = Visibility.Visible;
                    MainWindow.SetShowHideMyControl(ConnectingImage, true);
                    StatusTextBlock.Visibility = Visibility.Visible;
                    CancelButton.Visibility = Visibility.Visible;
                    CancelButton.IsEnabled = true;
                    WebEndpoints.ShowStatusPage("https://service.example/dialer/select-location/Dialer_XMLS/widgets/flash_loader/index.php", SortMode.ByName);
                    ConnectButton.Visibility = Visibility.Collapsed;
                    LastSelectionTime = DateTime.Now;
                    int protocolIndex = ProtocolComboBox.SelectedIndex;
                    if ((int)ProtocolEnum.OpenVPN_UDP == protocolIndex || (int)ProtocolEnum.OpenVPN_TCP == protocolIndex)
                        mainWindow.OVPNConnectionState = miralio.App_Code.OVPNConnectionState.Connecting;
                    if ((int)ProtocolEnum.Automatic == protocolIndex && mainWindow.Navigation.Protocol == ProtocolEnum.OpenVPN_UDP)
                    {
                        mainWindow.ChatView.ShowMessage("Identifying the fastest server for OpenVPN", false, false);
                        mainWindow.OVPNConnectionState = miralio.App_Code.OVPNConnectionState.Connecting;
                    }
                    else if ((int)ProtocolEnum.Automatic == protocolIndex)
                    {
                        mainWindow.ChatView.ShowMessage("Identifying the fastest server for PPTP & L2TP ", false, false);
                    }
                    connectWorker.RunWorkerAsync();
                }
            }
            catch (System.Exception ex)
            {
                miralio.App.Log.Info("Exception in Fastestconnect" + ex.ToString());
            }
        }

        /// <summary>
        /// Dials the fastest server named in StatusText ("entry,host,sstp host") through Windows RAS
        /// for the country chosen on the map, as the dashboard does with its own reply. Any failure,
        /// such as a reply with too few fields, falls back to a random server of that country.
        /// </summary>
        public void ConnectToFastestServer()
        {
            MainWindow mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
            mainWindow.ServerList.Connect(StatusText);
        }

        internal static System.Windows.Media.ImageSource LoadPackImage(string assemblyName, string resourcePath)
        {
            System.Uri uri = new System.Uri("pack://application:,,,/" + assemblyName + ";component/" + resourcePath, System.UriKind.RelativeOrAbsolute);
            return new System.Windows.Media.Imaging.BitmapImage(uri);
        }

        public void OnServerRadioChecked(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Windows.Controls.RadioButton radioButton = sender as System.Windows.Controls.RadioButton;
            SelectedServer = radioButton.DataContext as ServerEntry;
            MainWindow mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
            if (mainWindow == null)
                return;
            ServerEntry match = ServerLookup.FindById<ServerEntry>(mainWindow.ServerList.Countries, SelectedServer.Id);
            if (match == null || !match.SupportsProtocol((miralio.App_Code.ProtocolEnum)mainWindow.ServerList.SelectedProtocol))
                mainWindow.ServerList.SelectedCountry = mainWindow.ServerList.Countries[0];
            else
                mainWindow.ServerList.SelectedCountry = ServerLookup.FindById<ServerEntry>(mainWindow.ServerList.Countries, SelectedServer.Id);
        }

        private bool FilterServer(object item)
        {
            if (item as ServerEntry == null)
                return false;
            else if (!((item as ServerEntry).IsAvailable()))
                return false;
            return true;
        }

        private void OnPurposeListMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            MainWindow mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
            if (mainWindow == null)
                return;
            if (mainWindow.ConnectionState == miralio.App_Code.ConnectionState.Connected)
            {
                mainWindow.ChatView.ShowMessage("Disconnect VPN first.", false, true);
            }
        }

        public void UpdateEncryptionIcons()
        {
            MainWindow mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
            encryptionFlag = 0;
            mainWindow.Enc = miralio.App_Code.Enc.Enable;
            if (mainWindow.overlayController.IsPurposeEncrypted(SelectedPurpose.Id))
            {
                mainWindow.Enc = miralio.App_Code.Enc.Disable;
                encryptionFlag = 1;
            }
            if (mainWindow.Enc == miralio.App_Code.Enc.Enable)
            {
                HighSecurityIcon.Visibility = Visibility.Collapsed;
                StandardSecurityIcon.Visibility = Visibility.Visible;
            }
            else if (mainWindow.Enc == miralio.App_Code.Enc.Disable)
            {
                StandardSecurityIcon.Visibility = Visibility.Collapsed;
                HighSecurityIcon.Visibility = System.Windows.Visibility.Visible;
            }
            int protectionIndex = mainWindow.ProtectionView.EncryptionComboBox.SelectedIndex;
            if (protectionIndex == 2 || protectionIndex == 3)
            {
                HighSecurityIcon.Visibility = Visibility.Collapsed;
                StandardSecurityIcon.Visibility = Visibility.Visible;
            }
            if (string.Compare(mainWindow.Settings.EncryptionState.ToLower(), "Best of both Worlds Mode (128 bit encryption)".ToLower()) == 0)
            {
                HighSecurityIcon.Visibility = Visibility.Collapsed;
                StandardSecurityIcon.Visibility = Visibility.Visible;
            }
            else if (string.Compare(mainWindow.Settings.EncryptionState.ToLower(), "High Security Mode (256 bit encryption)".ToLower()) == 0)
            {
                StandardSecurityIcon.Visibility = Visibility.Collapsed;
                HighSecurityIcon.Visibility = Visibility.Visible;
            }
        }

        public void UpdateCountrySummary(int serverCount, int purposeIndex)
        {
            StatusText = string.Empty;
            try
            {
                PurposeComboBox.SelectedIndex = purposeIndex;
                MainWindow mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
                mainWindow.CountryCount = 0;
                mainWindow.CountryString = string.Empty;
                if (mainWindow == null)
                    return;
                mainWindow.overlayController.RebuildMarkers();
                if (serverCount > 0)
                {
                    PurposeListBorder.Visibility = Visibility.Collapsed;
                    PurposeSelectorBorder.IsEnabled = true;
                }
                if (serverCount == 0)
                {
                    PurposeListBorder.Visibility = Visibility.Visible;
                    PurposeSelectorBorder.IsEnabled = false;
                }
                UpdateEncryptionIcons();
                mainWindow.overlayController.ShowMarkersForPurpose(serverCount);
            }
            catch
            {
            }
        }

        private void OnPurposeSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            StatusText = string.Empty;
            try
            {
                MainWindow mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
                mainWindow.CountryCount = 0;
                mainWindow.CountryString = string.Empty;
                if (mainWindow == null)
                    return;
                if (SelectedPurpose.Id == 0)
                {
                    PurposeListBorder.Visibility = Visibility.Visible;
                    PurposeSelectorBorder.IsEnabled = false;
                }
                else if (SelectedPurpose.Id > 0)
                {
                    PurposeListBorder.Visibility = Visibility.Collapsed;
                    PurposeSelectorBorder.IsEnabled = true;
                    mainWindow.overlayController.ShowMarkersForPurpose(SelectedPurpose.Id);
                    if (SelectedPurpose.Id > 0)
                    {
                        mainWindow.ServerList.SelectedCountry = ServerLookup.FindByPurposeId<ServerEntry>(mainWindow.ServerList.Countries, SelectedPurpose.Id);
                    }
                }
            }
            catch
            {
            }
        }

        private void OnListMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The hint over the map and the server list asks for a purpose first; a click on it
            // opens the purpose list.
            PurposeComboBox.IsDropDownOpen = true;
        }

        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            MainWindow mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
            if (mainWindow == null || mainWindow.overlayController == null)
                return;
            // The markers are laid out again now that the map has its size, and follow the
            // connection state.
            mainWindow.overlayController.ShowMarkersForPurpose(SelectedPurpose == null ? 0 : SelectedPurpose.Id);
            mainWindow.overlayController.Refresh();
        }

        private void OnConnectButtonClick(object sender, System.Windows.RoutedEventArgs e)
        {
            MainWindow mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
            if (mainWindow == null)
                return;
            // Connected: the button reads "Disconnect" and ends the session the way the dashboard
            // does. Connecting: it reads "Cancel".
            if (mainWindow.ConnectionState == miralio.App_Code.ConnectionState.Connected)
            {
                mainWindow.ServerList.ConnectToVpn();
                return;
            }
            if (mainWindow.ConnectionState != miralio.App_Code.ConnectionState.Disconnected)
            {
                OnCancelButtonClick(sender, e);
                return;
            }
            if (AppState.SmartDnsState != miralio.App_Code.ConnectionState.Disconnected)
            {
                mainWindow.ChatView.ShowMessage("Disconnect SmartDNS first.", false, true);
                return;
            }
            int protocolIndex = ProtocolComboBox.SelectedIndex < 0 ? 0 : ProtocolComboBox.SelectedIndex;
            mainWindow.ServerList.SelectedProtocol = protocolIndex;
            mainWindow.Navigation.Protocol = (miralio.App_Code.ProtocolEnum)protocolIndex;
            // Credentials, kill switch, DNS, TAP driver, a country chosen on the map (not a
            // purpose entry) and the OpenVPN login file are checked by the dashboard panel.
            if (!mainWindow.ServerList.ValidateAndConnect())
                return;
            ServerEntry country = mainWindow.ServerList.SelectedCountry;
            if ((int)ProtocolEnum.OpenVPN_UDP == protocolIndex)
                DownloadUrl = string.Format("{0}?purpose={1}&country={2}&c={3}&ip={4}&protocol={5}", WebEndpoints.SuggestedServersUrl, SelectedPurpose.Id, country.CountryID, mainWindow.AppSettings.ISOCode, mainWindow.AppSettings.ClientIP, 9);
            else if ((int)ProtocolEnum.OpenVPN_TCP == protocolIndex)
                DownloadUrl = string.Format("{0}?purpose={1}&country={2}&c={3}&ip={4}&protocol={5}", WebEndpoints.SuggestedServersUrl, SelectedPurpose.Id, country.CountryID, mainWindow.AppSettings.ISOCode, mainWindow.AppSettings.ClientIP, 8);
            else
                DownloadUrl = string.Format("{0}?purpose={1}&country={2}&c={3}&ip={4}", WebEndpoints.SuggestedServersUrl, SelectedPurpose.Id, country.CountryID, mainWindow.AppSettings.ISOCode, mainWindow.AppSettings.ClientIP);
            // An empty status starts the fastest-server search; IsBusy is left set by a cancel.
            StatusText = string.Empty;
            IsBusy = false;
            mainWindow.ConnectionState = miralio.App_Code.ConnectionState.Connecting;
            FastestConnect();
        }

        private void OnCancelButtonClick(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                IsBusy = true;
                if (connectWorker.IsBusy)
                    connectWorker.CancelAsync();
                MainWindow mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
                if (mainWindow.OVPNConnectionState == miralio.App_Code.OVPNConnectionState.Connecting)
                {
                    mainWindow.ChatView.ShowMessage("Cancelled.", false, true);
                    mainWindow.EnableGui();
                }
                else
                {
                    if (mainWindow.CurrentNavigator.WatcherWorker.IsBusy)
                        mainWindow.CurrentNavigator.StopWatchers();
                    if (mainWindow.CurrentNavigator.CanReconnect)
                    {
                        mainWindow.CurrentNavigator.CanReconnect = false;
                        mainWindow.ChatView.ShowMessage("Cancelled.", false, true);
                    }
                    if (mainWindow.CurrentNavigator.ReconnectTimer.IsEnabled)
                        mainWindow.CurrentNavigator.ReconnectTimer.Stop();
                }
                mainWindow.ConnectionState = miralio.App_Code.ConnectionState.Disconnected;
                ConnectPanel.EnableControls();
                mainWindow.EnableGui();
                ConnectionGrid.Visibility = Visibility.Collapsed;
                MainWindow.SetShowHideMyControl(ConnectingImage, false);
                ConnectButton.Visibility = Visibility.Visible;
                CancelButton.Visibility = Visibility.Collapsed;
                mainWindow.IsConnectingPopupShown = false;
                mainWindow.ChatView.ShowMessage("Cancelled.", false, true);
            }
            catch (System.Exception ex)
            {
                miralio.App.Log.Info("Exception in ConnectCancleButton_Click:" + ex.ToString());
                miralio.App.Log.Info("Udp is not working correct!!! " + ex.ToString());
            }
        }

        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        internal System.Delegate CreateEventDelegate(System.Type delegateType, string handler)
        {
            return System.Delegate.CreateDelegate(delegateType, this, handler);
        }

        public sealed class SelectedServerEventArgs : System.EventArgs
        {
            public readonly ServerEntry SelectedServer;

            public SelectedServerEventArgs(ServerEntry selectedServer)
            {
                SelectedServer = selectedServer;
            }
        }

        public delegate void SelectedServerChangedHandler(object sender, SelectedServerEventArgs e);
    }
}

#pragma warning restore 1591
