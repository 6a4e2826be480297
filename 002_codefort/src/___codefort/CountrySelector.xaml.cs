/*
 * Shows servers grouped by country, filters the groups and their servers by a chosen protocol, and
 * tracks which listed server, random entry or typed dedicated URL is picked, then starts, cancels
 * or ends VPN connections through the main window. LoadServerList parses the XML, puts a
 * random-server group in front, stores the groups in ServersByCountry and rebuilds the main
 * window's dashboard list. Group-level filtering is attached by ResetServers; server-level
 * filtering is attached by CountryUpdate each time the item containers are generated. Protocol
 * controls set ProtocolFilter, and radio buttons set SelectedServer and the two selection flags;
 * both properties raise events that the control handles itself to keep the dashboard in step.
 * Connect and BeginConnect read those flags, SelectedServer, DedicatedServer and
 * DedicatedServerSharedKey to choose a server, create or update the dial entry, dial and record
 * the server that was used.
 */
using miralio.App_Code;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace ___codefort
{
    /// <summary>
    /// Interaction logic for CountrySelector.xaml
    /// </summary>
    public sealed partial class CountrySelector : UserControl
    {
        #region Declaration

        #region Events

        /// <summary>
        /// Raised from OnPropertyChanged with the new value whenever ProtocolFilter changes; the
        /// constructor attaches OnProtocolFilterChanged to it.
        /// </summary>
        public event ProtocolFilterChangedHandler ProtocolFilterChanged;
        /// <summary>
        /// Raised from OnPropertyChanged whenever SelectedServer changes; a new value that is not a
        /// ServerEntry arrives as null.
        /// </summary>
        public event SelectedServerChangedHandler SelectedServerChanged;

        #endregion

        #region Dependency Properties

        /// <summary>
        /// Set by LoadServerList to the parsed groups with the random-server group at index 0;
        /// every lookup helper below (GetServersByProtocol, GetServersByCountry, the URL getters)
        /// queries this collection and fails with a NullReferenceException before a list has
        /// loaded.
        /// </summary>
        public static readonly DependencyProperty ServersByCountryProperty = DependencyProperty.Register("ServersByCountry", typeof(ServerGroupCollection), typeof(CountrySelector));
        /// <summary>
        /// Registered without metadata, so it starts at the enum's zero value until a protocol
        /// control sets it; FilterServerGroup, FilterCountry and both connect paths read it.
        /// </summary>
        public static readonly DependencyProperty ProtocolFilterProperty = DependencyProperty.Register("ProtocolFilter", typeof(ProtocolEnum), typeof(CountrySelector));
        /// <summary>
        /// Holds the DataContext of the checked server radio button, or a blank entry while the
        /// dedicated radio button is checked.
        /// </summary>
        public static readonly DependencyProperty SelectedServerProperty = DependencyProperty.Register("SelectedServer", typeof(ServerEntry), typeof(CountrySelector));
        /// <summary>
        /// Cleared on every protocol change and flipped by the group expander handlers once all
        /// other groups share one expanded state.
        /// </summary>
        public static readonly DependencyProperty IsMainExpanderExpandedProperty = DependencyProperty.Register("IsMainExpanderExpanded", typeof(Boolean), typeof(CountrySelector));
        /// <summary>
        /// The entry for a typed dedicated URL; Connect and ApplyDedicatedUrl mark it with Id 0,
        /// and changing its URL reaches DedicatedUrlChanged through the UrlChanged subscription
        /// made when it is created.
        /// </summary>
        public static readonly DependencyProperty DedicatedServerProperty = DependencyProperty.Register("DedicatedServer", typeof(ServerEntry), typeof(CountrySelector));
        /// <summary>
        /// A non-empty key makes ApplyDedicatedUrl give the dedicated entry an L2TP protocol
        /// carrying the key; an empty one gives PPTP.
        /// </summary>
        public static readonly DependencyProperty DedicatedServerSharedKeyProperty = DependencyProperty.Register("DedicatedServerSharedKey", typeof(String), typeof(CountrySelector));

        #endregion

        #region Others

        /// <summary>
        /// Starts false, so connect presses show "Please select server." until a radio button is
        /// checked or a server with a positive Id is selected.
        /// </summary>
        private Boolean _isServerSelectionActive = false;
        /// <summary>
        /// True after the dedicated radio button or a non-empty dedicated URL is applied; false
        /// again after a listed server is picked.
        /// </summary>
        private Boolean _isDedicatedServerSelected = false;
        /// <summary>
        /// When true, the next CountryUpdate with generated containers resets the shared-key boxes
        /// to the main window's protocol and clears the flag.
        /// </summary>
        private Boolean _isLayoutPending = false;

        #endregion

        #region Variable

        /// <summary>
        /// Seeded from the hash of a fresh Guid rather than the clock; the connect paths use it to
        /// draw one server from the protocol's list, rand.Next(n) giving an index from 0 to n-1.
        /// </summary>
        Random rand = new Random(Guid.NewGuid().GetHashCode());

        #endregion

        #endregion

        #region Class

        /// <summary>
        /// Carries the new ProtocolFilter value of one change as a readonly field.
        /// </summary>
        public sealed class ProtocolFilterChangedEventArgs : EventArgs
        {
            public readonly ProtocolEnum ProtocolFilter;
            public ProtocolFilterChangedEventArgs(ProtocolEnum protocolFilter)
            {
                ProtocolFilter = protocolFilter;
            }
        }

        public delegate void ProtocolFilterChangedHandler(object sender, ProtocolFilterChangedEventArgs e);

        /// <summary>
        /// Carries the new SelectedServer of one change, which can be null.
        /// </summary>
        public sealed class SelectedServerChangedEventArgs : EventArgs
        {
            public readonly ServerEntry SelectedServer;
            public SelectedServerChangedEventArgs(ServerEntry selectedServer)
            {
                this.SelectedServer = selectedServer;
            }
        }

        public delegate void SelectedServerChangedHandler(object sender, SelectedServerChangedEventArgs e);

        #endregion

        #region Properties

        /// <summary>
        /// Plain field wrapper; setting it raises no event and does not touch the UI.
        /// </summary>
        public Boolean IsServerSelectionActive
        {
            get
            {
                return _isServerSelectionActive;
            }
            set
            {
                _isServerSelectionActive = value;
            }
        }

        public Boolean IsDedicatedServerSelected
        {
            get
            {
                return _isDedicatedServerSelected;
            }
            set
            {
                _isDedicatedServerSelected = value;
            }
        }

        /// <summary>
        /// Plain field wrapper, read and cleared by CountryUpdate.
        /// </summary>
        public Boolean IsLayoutPending
        {
            get
            {
                return _isLayoutPending;
            }
            set
            {
                _isLayoutPending = value;
            }
        }

        public ServerGroupCollection ServersByCountry
        {
            get
            {
                return (ServerGroupCollection)GetValue(ServersByCountryProperty);
            }
            set
            {
                SetValue(ServersByCountryProperty, value);
            }
        }

        /// <summary>
        /// Writes go through the property system, so OnPropertyChanged runs and
        /// ProtocolFilterChanged fires when the stored value changes.
        /// </summary>
        public ProtocolEnum ProtocolFilter
        {
            get
            {
                return (ProtocolEnum)GetValue(ProtocolFilterProperty);
            }
            set
            {
                SetValue(ProtocolFilterProperty, value);
            }
        }

        /// <summary>
        /// Writing here raises SelectedServerChanged through OnPropertyChanged, which runs
        /// OnSelectedServerChanged and updates the dashboard selection.
        /// </summary>
        public ServerEntry SelectedServer
        {
            get
            {
                return (ServerEntry)GetValue(SelectedServerProperty);
            }
            set
            {
                SetValue(SelectedServerProperty, value);
            }
        }

        public Boolean IsMainExpanderExpanded
        {
            get
            {
                return (Boolean)GetValue(IsMainExpanderExpandedProperty);
            }
            set
            {
                SetValue(IsMainExpanderExpandedProperty, value);
            }
        }

        /// <summary>
        /// Only replacing the whole entry passes through this setter; editing the entry's own
        /// fields raises none of this control's events.
        /// </summary>
        public ServerEntry DedicatedServer
        {
            get
            {
                return (ServerEntry)GetValue(DedicatedServerProperty);
            }
            set
            {
                SetValue(DedicatedServerProperty, value);
            }
        }

        public String DedicatedServerSharedKey
        {
            get
            {
                return (String)GetValue(DedicatedServerSharedKeyProperty);
            }
            set
            {
                SetValue(DedicatedServerSharedKeyProperty, value);
            }
        }

        #endregion

        #region Constructor

        public CountrySelector()
        {
            // Must run before the subscriptions below, because serversItemsControl is only
            // assigned while the markup loads.
            InitializeComponent();

            // The control listens to its own events: a newly generated server list gets its
            // filters again, and a server picked here is selected on the dashboard too.
            serversItemsControl.ItemContainerGenerator.StatusChanged += new EventHandler(CountryUpdate);
            ProtocolFilterChanged += new ProtocolFilterChangedHandler(OnProtocolFilterChanged);
            SelectedServerChanged += new SelectedServerChangedHandler(OnSelectedServerChanged);
        }

        #endregion

        #region Public Functions

        /// <summary>
        /// Replaces the dedicated entry with a blank one wired to DedicatedUrlChanged, then
        /// unchecks the dedicated radio button in every generated group container so that no stale
        /// dedicated choice stays checked.
        /// </summary>
        public void ResetDedicatedServer()
        {
            DedicatedServer = new ServerEntry();
            DedicatedServer.UrlChanged += new ServerEntry.UrlChangedHandler(DedicatedUrlChanged);
            // This is for not displaying previously selected item even it is hidden.
            if (serversItemsControl.ItemContainerGenerator.Status == GeneratorStatus.ContainersGenerated)
            {
                // Containers exist only once the generator reports ContainersGenerated; before
                // that the entry is replaced but no radio button is touched.
                for (int i = 0; i < serversItemsControl.Items.Count; i++)
                {
                    ContentPresenter presenter = serversItemsControl.ItemContainerGenerator.ContainerFromIndex(i) as ContentPresenter;
                    if (presenter != null)
                    {
                        // Choosing and applying the template on the presenter makes its named
                        // parts exist, so FindName can reach them; each presenter needs a
                        // ContentTemplateSelector, and containers whose template has no such part
                        // return null and are skipped.
                        presenter.ContentTemplate = presenter.ContentTemplateSelector.SelectTemplate(serversItemsControl.Items[i], serversItemsControl);
                        presenter.ApplyTemplate();
                        RadioButton rdButton = (RadioButton)presenter.ContentTemplate.FindName("DedicatedServerRadioButton", presenter);
                        if (rdButton != null)
                            rdButton.IsChecked = false;//Resets the RadioButton state
                    }
                }
            }
        }

        /// <summary>
        /// Builds a new dedicated entry from the given values and unchecks the dedicated radio
        /// buttons the same way ResetDedicatedServer does; ApplyDedicatedUrl calls it with id 0 and
        /// the typed URL as both name and URL.
        /// </summary>
        public void SetDedicatedServer(int id, string fullname, string url, Collection<Protocol> protocols)
        {
            DedicatedServer = new ServerEntry();
            DedicatedServer.Id = id;
            DedicatedServer.FullName = fullname;
            DedicatedServer.Url = url;
            // Url and SstpUrl get the same value so the SSTP and Automatic branches of the connect
            // paths dial the typed host as well.
            DedicatedServer.SstpUrl = url;
            DedicatedServer.Protocols = protocols;
            // The handler is attached only after Url is set, so the assignment above cannot reach
            // DedicatedUrlChanged through this subscription and loop back into ApplyDedicatedUrl.
            DedicatedServer.UrlChanged += new ServerEntry.UrlChangedHandler(DedicatedUrlChanged);
            // This is for not displaying previously selected item even it is hidden.
            if (serversItemsControl.ItemContainerGenerator.Status == GeneratorStatus.ContainersGenerated)
            {
                for (int i = 0; i < serversItemsControl.Items.Count; i++)
                {
                    ContentPresenter presenter = serversItemsControl.ItemContainerGenerator.ContainerFromIndex(i) as ContentPresenter;
                    if (presenter != null)
                    {
                        presenter.ContentTemplate = presenter.ContentTemplateSelector.SelectTemplate(serversItemsControl.Items[i], serversItemsControl);
                        presenter.ApplyTemplate();
                        RadioButton rdButton = (RadioButton)presenter.ContentTemplate.FindName("DedicatedServerRadioButton", presenter);
                        if (rdButton != null)
                            rdButton.IsChecked = false;//Resets the RadioButton state
                    }
                }
            }
        }

        /// <summary>
        /// Shows or hides the shared-key text box in each generated group container; hiding also
        /// empties its text. Protocol changes call it with true for L2TP and Automatic and with
        /// false for PPTP and SSTP.
        /// </summary>
        public void UpdateSharedKeyVisibility(Boolean isVisible)
        {
            if (serversItemsControl.ItemContainerGenerator.Status != GeneratorStatus.ContainersGenerated)
                return;

            for (int i = 0; i < serversItemsControl.Items.Count; i++)
            {
                ContentPresenter presenter = serversItemsControl.ItemContainerGenerator.ContainerFromIndex(i) as ContentPresenter;
                if (presenter != null)
                {
                    presenter.ContentTemplate = presenter.ContentTemplateSelector.SelectTemplate(serversItemsControl.Items[i], serversItemsControl);
                    presenter.ApplyTemplate();

                    TextBox dhtextBox = (TextBox)presenter.ContentTemplate.FindName("DedicatedHostSharedKeyTextBox", presenter);
                    if (dhtextBox != null)
                    {
                        if (isVisible)
                        {
                            dhtextBox.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            dhtextBox.Visibility = Visibility.Collapsed;
                            // An emptied box keeps a key typed for L2TP from lingering once a
                            // protocol without a key is chosen.
                            dhtextBox.Text = "";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same walk as UpdateSharedKeyVisibility(true), but it only ever shows the boxes and
        /// leaves their text alone.
        /// </summary>
        public void ShowSharedKeyTextBoxes()
        {
            if (serversItemsControl.ItemContainerGenerator.Status != GeneratorStatus.ContainersGenerated)
                return;

            for (int i = 0; i < serversItemsControl.Items.Count; i++)
            {
                ContentPresenter presenter = serversItemsControl.ItemContainerGenerator.ContainerFromIndex(i) as ContentPresenter;
                if (presenter != null)
                {
                    presenter.ContentTemplate = presenter.ContentTemplateSelector.SelectTemplate(serversItemsControl.Items[i], serversItemsControl);
                    presenter.ApplyTemplate();

                    TextBox dhtextBox = (TextBox)presenter.ContentTemplate.FindName("DedicatedHostSharedKeyTextBox", presenter);
                    if (dhtextBox != null)
                        dhtextBox.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Feeds the text of each group's host-name box to ApplyDedicatedUrl so the dedicated entry
        /// matches what is typed; with several boxes each call runs in turn and the last one wins.
        /// An empty box removes the dedicated entry from the dashboard list.
        /// </summary>
        public void RefreshHostNameTextBoxes()
        {
            if (serversItemsControl.ItemContainerGenerator.Status != GeneratorStatus.ContainersGenerated)
                return;

            for (int i = 0; i < serversItemsControl.Items.Count; i++)
            {
                ContentPresenter presenter = serversItemsControl.ItemContainerGenerator.ContainerFromIndex(i) as ContentPresenter;
                if (presenter != null)
                {
                    presenter.ContentTemplate = presenter.ContentTemplateSelector.SelectTemplate(serversItemsControl.Items[i], serversItemsControl);
                    presenter.ApplyTemplate();

                    TextBox dhtextBox = (TextBox)presenter.ContentTemplate.FindName("DedicatedHostNameTextBox", presenter);
                    if (dhtextBox != null)
                        ApplyDedicatedUrl(dhtextBox.Text);
                }
            }
        }

        /// <summary>
        /// Takes a downloaded servers.xml (ServerGroupCollection.Parse): the groups by country, with
        /// a golden-package group first holding "Connect to a random server" (Id 9999) and the
        /// dedicated server, go to ServersByCountry; every server goes to CountryCatalog.AllServers; the
        /// dashboard list (MainWindow.ServerList.Countries) gets, in this order, the placeholder
        /// "Select Purpose or Country" (Id -1), the random-server entry, one entry per purpose of the
        /// Personalized Selection tab, then the servers. Entries of an earlier list are replaced;
        /// the placeholder, the purpose entries and a dedicated server stay. A list that cannot be
        /// read leaves everything as it was, tells the user and returns false.
        /// </summary>
        public Boolean LoadServerList(String xml)
        {
            ServerGroupCollection groups;
            try
            {
                groups = ServerGroupCollection.Parse(xml);
            }
            catch (Exception ex)
            {
                miralio.App.Log.Info("Server list not loaded: " + ex.Message);
                PageHelper.ShowMessage("Sorry, unable to receive server list, try again later or contact our support.", true);
                return false;
            }

            // Flattens the groups in their order; this list feeds the random entry's protocols,
            // CountryCatalog.AllServers and the tail of the dashboard list.
            List<ServerEntry> servers = new List<ServerEntry>();
            foreach (ServerGroup group in groups)
                servers.AddRange(group.Servers);

            // The random-server entry offers every protocol some server of the list offers.
            ServerEntry randomServer = new ServerEntry();
            // GetSelectedCountryServers, GetServersForProtocol and both connect paths test for
            // this Id to draw from all servers of the protocol.
            randomServer.Id = 9999;
            // Stored as SuccessServerId, a negative id brings back Countries[1], this entry
            // (MainWindow.ApplyDefaultSelection); 0 stands for the dedicated server there.
            randomServer.CountryID = "-1";
            // FilterCountry matches this exact Name, together with a null Country, to let the
            // entry pass every protocol filter.
            randomServer.Name = "Connect to a random server";
            randomServer.FullName = "Connect to a random server";
            // Sort strings in use are "0" for the placeholder, "1" here and "2" plus three digits
            // for purposes, which compare in that order as text.
            randomServer.Sort = "1";
            randomServer.Protocols = new Collection<Protocol>();
            // For example, with server A offering PPTP and server B offering PPTP and L2TP, the
            // entry gets what A.GetProtocol returns for PPTP and what B.GetProtocol returns for
            // L2TP; protocols no server offers are left out.
            foreach (ProtocolEnum name in Enum.GetValues(typeof(ProtocolEnum)))
            {
                if (name == ProtocolEnum.Automatic || name == ProtocolEnum.None)
                    continue;
                ServerEntry server = servers.FirstOrDefault(s => s.SupportsProtocol(name));
                if (server != null)
                    randomServer.Protocols.Add(server.GetProtocol(name));
            }

            ServerEntryCollection goldenServers = new ServerEntryCollection();
            goldenServers.Add(randomServer);
            // Inserted into the parsed collection itself, so ServersByCountry and its lookup
            // methods see this group at index 0 as well.
            groups.Insert(0, new ServerGroup("Golden Package", goldenServers, true));

            ServersByCountry = groups;
            CountryCatalog.AllServers = servers;
            // Runs after the assignment because it attaches FilterServerGroup to the default view
            // of whatever serversItemsControl shows at that moment.
            ResetServers();
            // A blank entry is made only when none exists, so a dedicated entry already in place
            // survives a reload.
            if (DedicatedServer == null)
                ResetDedicatedServer();

            // Without a main window or its ServerList only this control's data changes, and the
            // load still counts as a success.
            MainWindow mw = Application.Current.MainWindow as MainWindow;
            if (mw == null || mw.ServerList == null)
                return true;

            if (mw.ServerList.Countries == null)
                mw.ServerList.Countries = new ObservableCollection<ServerEntry>();
            ObservableCollection<ServerEntry> countries = mw.ServerList.Countries;
            ServerEntry selected = mw.ServerList.SelectedCountry;

            // Entries of an earlier list (they all carry a CountryID) are dropped.
            for (int i = countries.Count - 1; i >= 0; i--)
            {
                // Walking backwards keeps RemoveAt from shifting entries not yet visited; the old
                // random entry carries CountryID "-1", so it is dropped here and the insert at
                // index 1 below does not duplicate it.
                if (countries[i].CountryID != null)
                    countries.RemoveAt(i);
            }

            // The placeholder is recognised by its FullName text, so repeated loads keep a single
            // one at index 0.
            if (countries.Count == 0 || countries[0].FullName != "Select Purpose or Country")
            {
                ServerEntry placeholder = new ServerEntry();
                placeholder.Name = "Select Purpose or Country";
                placeholder.FullName = "Select Purpose or Country";
                placeholder.Sort = "0";
                countries.Insert(0, placeholder);
            }
            // The random entry always lands at index 1, directly after the placeholder.
            countries.Insert(1, randomServer);

            if (mw.ConnectionView != null && mw.ConnectionView.ViewModel != null && mw.ConnectionView.ViewModel.Purposes != null)
            {
                // PurposeSort is the purpose's index in the purpose combo box of that tab.
                int index = 0;
                // The index advances for every purpose, skipped ones too; with purpose Ids 0, 5
                // and 7, Id 0 is skipped, 5 gets index 1 and Sort "2001", and 7 gets index 2 and
                // Sort "2002".
                foreach (Purpose purpose in mw.ConnectionView.ViewModel.Purposes)
                {
                    // Ids of 0 or less are left out, and a purpose already on the list is not
                    // added twice.
                    if (purpose.Id > 0 && ServerLookup.FindByPurposeId<ServerEntry>(countries, purpose.Id) == null)
                    {
                        ServerEntry purposeEntry = new ServerEntry(purpose.Name, String.Empty, "ZZZ", true, true, purpose.Name, purpose.Id, false, String.Empty, index);
                        purposeEntry.FullName = purpose.Name;
                        // D3 pads the index to three digits, so index 4 gives "2004".
                        purposeEntry.Sort = "2" + index.ToString("D3");
                        countries.Add(purposeEntry);
                    }
                    index++;
                }
            }

            // Servers follow the purpose entries in the order of their groups.
            foreach (ServerEntry server in servers)
                countries.Add(server);

            // A selection from the earlier list moves to the entry of the same Id.
            if (selected != null && !countries.Contains(selected))
            {
                // The earlier selected object was removed above; if FindById finds no entry with
                // that Id, SelectedCountry keeps pointing at the removed object.
                ServerEntry match = ServerLookup.FindById<ServerEntry>(countries, selected.Id);
                if (match != null)
                    mw.ServerList.SelectedCountry = match;
            }
            return true;
        }

        /// <summary>
        /// Puts the dedicated server back on the dashboard list and selects it there, as typing its
        /// URL does.
        /// </summary>
        public void LoadDedicatedServer()
        {
            // Nothing to restore without a stored URL.
            if (DedicatedServer == null || String.IsNullOrEmpty(DedicatedServer.Url))
                return;

            // Passing the stored URL instead of null lets ApplyDedicatedUrl create the Id-0
            // dashboard entry when none exists; with null it would return early in that case.
            ApplyDedicatedUrl(DedicatedServer.Url);
        }

        /// <summary>
        /// Delegates to ServersByCountry, so a server list must have loaded first.
        /// </summary>
        public String GetCountryServerName(String uniqueName)
        {
            String serverName = String.Empty;
            serverName = ServersByCountry.GetServerNameByHost(uniqueName);

            return serverName;
        }

        /// <summary>
        /// id is compared as the integer value of ProtocolEnum: OpenVPN_UDP and Automatic give the
        /// UDP URL, OpenVPN_TCP gives the TCP URL, and any other value gives an empty string.
        /// </summary>
        public String GetCountryServerUrl(String uniqueName, Int32 id)
        {
            String url = String.Empty;

            if ((int)ProtocolEnum.OpenVPN_UDP == id || (int)ProtocolEnum.Automatic == id)
            {
                return ServersByCountry.GetOvpnUdpUrlByHost(uniqueName);
            }
            else if ((int)ProtocolEnum.OpenVPN_TCP == id)
            {
                return ServersByCountry.GetOvpnTcpUrlByHost(uniqueName);
            }

            return url;
        }

        /// <summary>
        /// Reads the dashboard's selected entry and protocol rather than this control's
        /// SelectedServer, so the dashboard must have a selection.
        /// </summary>
        public List<ServerEntry> GetSelectedCountryServers()
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            // The random-server entry (Id 9999) stands for every server of the protocol.
            if (mainWindow.ServerList.SelectedCountry.Id == 9999)
                return ServersByCountry.GetServersByProtocol((ProtocolEnum)mainWindow.ServerList.SelectedProtocol);
            return ServersByCountry.GetServersByCountry(mainWindow.ServerList.SelectedCountry.CountryID);
        }

        /// <summary>
        /// Like GetSelectedCountryServers, but takes the protocol as a parameter and, for a
        /// country, narrows by both country and protocol.
        /// </summary>
        public List<ServerEntry> GetServersForProtocol(ProtocolEnum protocol)
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            if (mainWindow.ServerList.SelectedCountry.Id == 9999)
                return ServersByCountry.GetServersByProtocol(protocol);
            return ServersByCountry.GetServersByCountryAndProtocol(mainWindow.ServerList.SelectedCountry.CountryID, protocol);
        }

        public void Connect()
        {
            MainWindow mw = Application.Current.MainWindow as MainWindow;
            // Every step below goes through the main window, so without one there is nothing to
            // do.
            if (mw == null) return;

            // Pressing the button while connected does not dial. The window is marked busy,
            // Disconnect is called, and the popup timer is stopped.
            if (mw.ConnectionState == ConnectionState.Connected)
            {
                mw.IsBusy = true;
                mw.CurrentNavigator.Disconnect();
                if (mw.PopupTimer.IsEnabled)
                    mw.PopupTimer.Stop();
                return;
            }

            // Of the other states only Connecting is cancelled; any remaining state makes the
            // press do nothing.
            if (mw.ConnectionState != ConnectionState.Disconnected)
            {
                if (mw.ConnectionState == ConnectionState.Connecting)
                {
                    // The cancel path stops WatcherWorker if it is busy, clears the CanReconnect
                    // flag with a single "Cancelled." notice, stops ReconnectTimer, and then
                    // forces the state to Disconnected.
                    if (mw.CurrentNavigator.WatcherWorker.IsBusy)
                        mw.CurrentNavigator.StopWatchers();

                    if (mw.CurrentNavigator.CanReconnect)
                    {
                        mw.CurrentNavigator.CanReconnect = false;
                        mw.ChatView.ShowMessage("Cancelled.", false, true);
                    }

                    if (mw.CurrentNavigator.ReconnectTimer.IsEnabled) mw.CurrentNavigator.ReconnectTimer.Stop();
                    mw.ConnectionState = ConnectionState.Disconnected;
                }
                return;
            }

            // Set before validation, so it is recorded even when ValidateAndConnect stops the
            // flow.
            mw.ConnectPressTabID = 3;
            // Disconnect reads Navigation.Protocol to treat Automatic as OpenVPN UDP, so it gets
            // the filter before any check can return.
            mw.Navigation.Protocol = ProtocolFilter;
            if (!mw.ServerList.ValidateAndConnect()) return;

            // The checks run in this order and only the first failing one shows its message.
            if (!IsServerSelectionActive) { PageHelper.ShowMessage("Please select server.", false); return; }
            if (DedicatedServer == null && IsDedicatedServerSelected) { PageHelper.ShowMessage("Please enter a dedicated server url.", false); return; }
            if (IsDedicatedServerSelected && String.IsNullOrEmpty(DedicatedServer.Url)) { PageHelper.ShowMessage("Please enter a dedicated server url.", false); return; }
            // L2TP and Automatic need a preshared key for a dedicated host; other protocols
            // connect to it without one.
            if (IsDedicatedServerSelected && (ProtocolFilter == ProtocolEnum.L2TP || ProtocolFilter == ProtocolEnum.Automatic) && String.IsNullOrEmpty(DedicatedServerSharedKey))
            {
                PageHelper.ShowMessage("Please select a preshared key.", false);
                return;
            }

            ServerEntry curServer = null;
            // The random entry draws uniformly from all servers of the filter, for example
            // rand.Next(4) picks index 0 to 3 out of four servers.
            if (SelectedServer != null && SelectedServer.Id == 9999)
            {
                List<ServerEntry> servers = ServersByCountry.GetServersByProtocol(ProtocolFilter);
                curServer = servers[rand.Next(servers.Count)];
            }
            else if (DedicatedServer != null && IsDedicatedServerSelected)
            {
                // RefreshHostNameTextBoxes runs ApplyDedicatedUrl, which may swap DedicatedServer
                // for the dashboard's Id-0 entry, so the reads below see the refreshed object.
                RefreshHostNameTextBoxes();
                if (String.IsNullOrEmpty(DedicatedServer.Url))
                {
                    curServer = SelectedServer;
                }
                else
                {
                    DedicatedServer.FullName = DedicatedServer.Url;
                    // Id 0 is what later makes this press store the dedicated URL and key in the
                    // settings.
                    DedicatedServer.Id = 0;
                    curServer = DedicatedServer;
                }
            }
            else
            {
                curServer = SelectedServer;
            }

            // Keeps an entry in place for the DedicatedServer.Url reads in the dial branches
            // below.
            if (DedicatedServer == null) ResetDedicatedServer();

            // Only the Host of this object is used later, as the key passed to CreateEntry; for a
            // dedicated entry built by ApplyDedicatedUrl with key "k", GetProtocol(L2TP) yields
            // the protocol whose Host is "k".
            Protocol protocol = new Protocol();
            if ((ProtocolFilter == ProtocolEnum.L2TP || ProtocolFilter == ProtocolEnum.Automatic) && curServer != null)
            {
                Protocol l2tpProtocol = curServer.GetProtocol(ProtocolEnum.L2TP);
                if (l2tpProtocol != null || String.IsNullOrEmpty(DedicatedServerSharedKey))
                    protocol = l2tpProtocol;
                else
                    protocol.Host = DedicatedServerSharedKey;
            }

            // Falls back to the selected server when no branch above produced one.
            if (curServer == null) curServer = SelectedServer;

            if (String.IsNullOrEmpty(curServer.Url)) { PageHelper.ShowMessage("Please select server.", false); return; }

            try
            {
                // ToLower on both sides makes the containment test case-insensitive; any exception
                // here, such as from a null Force_ENC, is dropped and the dial goes on without an
                // encryption change.
                if (mw.Force_ENC.ToLower().Contains(curServer.Url.ToLower()))
                    mw.EncryptionValue = EncryptionValue.Option2;
                else
                    mw.Encryption();
            }
            catch
            {
            }

            int result;
            // The dial result comes from GetUpdateError when EntryExists(ProductName) is true and
            // from GetCreateError otherwise. The first branch also calls IsEntryOutdated before
            // setting up the dial.
            if (mw.CurrentNavigator.EntryExists(miralio.App.ProductName))
            {
                mw.CurrentNavigator.IsEntryOutdated();
                // In this branch a dedicated URL is used only while the dedicated server is
                // selected; Automatic dials SstpUrl, SSTP dials SstpUrl and every other protocol
                // dials Url.
                if (!String.IsNullOrEmpty(DedicatedServer.Url) && IsDedicatedServerSelected)
                    mw.CurrentNavigator.CreateEntry(ProtocolFilter, DedicatedServer.Url, mw.AppSettings.Username, mw.AppSettings.Password, protocol.Host);
                else if (ProtocolFilter == ProtocolEnum.Automatic)
                    mw.CurrentNavigator.CreateEntry(ProtocolFilter, curServer.SstpUrl, mw.AppSettings.Username, mw.AppSettings.Password, protocol.Host);
                else
                    mw.CurrentNavigator.CreateEntry(ProtocolFilter, ProtocolFilter == ProtocolEnum.SSTP ? curServer.SstpUrl : curServer.Url, mw.AppSettings.Username, mw.AppSettings.Password, protocol.Host);
                result = mw.CurrentNavigator.GetUpdateError();
            }
            else
            {
                // Here a non-empty dedicated URL is dialled whether or not
                // IsDedicatedServerSelected is set; the other branches match the update path.
                if (!String.IsNullOrEmpty(DedicatedServer.Url))
                    mw.CurrentNavigator.CreateEntry(ProtocolFilter, DedicatedServer.Url, mw.AppSettings.Username, mw.AppSettings.Password, protocol.Host);
                else if (ProtocolFilter == ProtocolEnum.Automatic)
                    mw.CurrentNavigator.CreateEntry(ProtocolFilter, curServer.SstpUrl, mw.AppSettings.Username, mw.AppSettings.Password, protocol.Host);
                else
                    mw.CurrentNavigator.CreateEntry(ProtocolFilter, ProtocolFilter == ProtocolEnum.SSTP ? curServer.SstpUrl : curServer.Url, mw.AppSettings.Username, mw.AppSettings.Password, protocol.Host);
                result = mw.CurrentNavigator.GetCreateError();
            }

            // A result of 711 goes on to Dial only if EnsureRasServiceRunning returns true, 720
            // shows a message and stops, 0 stops silently, and any other value falls through to
            // Dial.
            if (result == 711)
            {
                if (!mw.ServerList.EnsureRasServiceRunning()) return;
            }
            else if (result == 720)
            {
                mw.WebProtectionView.Show("Connection failed with Error 720.", false, true);
                return;
            }
            else if (result == 0)
            {
                return;
            }

            // State changes follow Dial: the retry count is reset, the window moves to Connecting
            // and the used server is remembered for the next start.
            mw.CurrentNavigator.Dial();
            mw.CurrentNavigator.RetryCount = 0;
            mw.ConnectionState = ConnectionState.Connecting;
            // Convert.ToInt32 turns a null CountryID into 0 and throws FormatException on text
            // that is not a number; for a random pick the drawn server's CountryID is stored, not
            // the random entry's.
            mw.AppSettings.SuccessServerId = Convert.ToInt32(curServer.CountryID);
            mw.AppSettings.SuccessServerProtocol = ProtocolFilter;
            // Only the dedicated entry carries Id 0 after the selection above, so only a dedicated
            // dial stores its URL and key.
            if (curServer.Id == 0)
            {
                mw.AppSettings.DedicatedServer = curServer.Url;
                mw.AppSettings.DedicatedSharedKey = DedicatedServerSharedKey;
            }
        }

        /// <summary>
        /// The connect flow with DNS and credential checks in front. The dial result always comes
        /// from GetUpdateError here, while Connect uses GetCreateError when EntryExists(ProductName)
        /// is false.
        /// </summary>
        public void BeginConnect()
        {
            MainWindow mw = Application.Current.MainWindow as MainWindow;
            if (mw == null) return;

            // With the DNS setting on and CompareDns false, the press only calls ChangeDns and
            // returns.
            if (mw.AppSettings.Dns && !mw.ProtectionView.CompareDns())
            {
                mw.ProtectionView.ChangeDns();
                return;
            }

            // These checks come before the connected test below, so missing credentials block a
            // disconnect through this path too.
            if (String.IsNullOrEmpty(mw.AppSettings.Username) || String.IsNullOrEmpty(mw.AppSettings.Password))
            {
                PageHelper.ShowMessage("Please enter username/password on Dashboard.", false);
                return;
            }

            // Trim(' ') removes spaces only, not tabs or line breaks, and the trimmed values are
            // written back to the settings.
            mw.AppSettings.Username = mw.AppSettings.Username.Trim(' ');
            mw.AppSettings.Password = mw.AppSettings.Password.Trim(' ');

            // Same disconnect and cancel handling as Connect; unlike Connect, this path runs no
            // ValidateAndConnect, sets no Navigation.Protocol or ConnectPressTabID and makes no
            // encryption choice.
            if (mw.ConnectionState == ConnectionState.Connected)
            {
                mw.IsBusy = true;
                mw.CurrentNavigator.Disconnect();
                if (mw.PopupTimer.IsEnabled)
                    mw.PopupTimer.Stop();
                return;
            }

            if (mw.ConnectionState != ConnectionState.Disconnected)
            {
                if (mw.ConnectionState == ConnectionState.Connecting)
                {
                    if (mw.CurrentNavigator.WatcherWorker.IsBusy)
                        mw.CurrentNavigator.StopWatchers();

                    if (mw.CurrentNavigator.CanReconnect)
                    {
                        mw.CurrentNavigator.CanReconnect = false;
                        mw.ChatView.ShowMessage("Cancelled.", false, true);
                    }

                    if (mw.CurrentNavigator.ReconnectTimer.IsEnabled) mw.CurrentNavigator.ReconnectTimer.Stop();
                    mw.ConnectionState = ConnectionState.Disconnected;
                }
                return;
            }

            // The entry that holds the typed dedicated URL is kept for the checks and the dial
            // below; only a missing one is created.
            if (DedicatedServer == null) ResetDedicatedServer();

            // Same ordered checks as Connect, run after the dedicated entry has been ensured.
            if (!IsServerSelectionActive) { PageHelper.ShowMessage("Please select server.", false); return; }
            if (DedicatedServer == null && IsDedicatedServerSelected) { PageHelper.ShowMessage("Please enter a dedicated server url.", false); return; }
            if (IsDedicatedServerSelected && String.IsNullOrEmpty(DedicatedServer.Url)) { PageHelper.ShowMessage("Please enter a dedicated server url.", false); return; }
            if (IsDedicatedServerSelected && (ProtocolFilter == ProtocolEnum.L2TP || ProtocolFilter == ProtocolEnum.Automatic) && String.IsNullOrEmpty(DedicatedServerSharedKey))
            {
                PageHelper.ShowMessage("Please select a preshared key.", false);
                return;
            }

            ServerEntry curServer = null;
            // Server choice is the same as in Connect: a random draw for the random entry, the
            // refreshed dedicated entry with Id 0, or the selected server.
            if (SelectedServer != null && SelectedServer.Id == 9999)
            {
                List<ServerEntry> servers = ServersByCountry.GetServersByProtocol(ProtocolFilter);
                curServer = servers[rand.Next(servers.Count)];
            }
            else if (DedicatedServer != null && IsDedicatedServerSelected)
            {
                RefreshHostNameTextBoxes();
                if (String.IsNullOrEmpty(DedicatedServer.Url))
                {
                    curServer = SelectedServer;
                }
                else
                {
                    DedicatedServer.FullName = DedicatedServer.Url;
                    DedicatedServer.Id = 0;
                    curServer = DedicatedServer;
                }
            }
            else
            {
                curServer = SelectedServer;
            }

            if (DedicatedServer == null) ResetDedicatedServer();

            // The URL is checked before the key handling here, while Connect checks it after.
            if (String.IsNullOrEmpty(curServer.Url)) { PageHelper.ShowMessage("Please select server.", false); return; }

            Protocol protocol = new Protocol();
            // Only L2TP takes the key path here; Automatic keeps the default Protocol, whereas
            // Connect applies the key to Automatic as well.
            if (ProtocolFilter == ProtocolEnum.L2TP && curServer != null)
            {
                Protocol l2tpProtocol = curServer.GetProtocol(ProtocolEnum.L2TP);
                if (l2tpProtocol != null || String.IsNullOrEmpty(DedicatedServerSharedKey))
                    protocol = l2tpProtocol;
                else
                    protocol.Host = DedicatedServerSharedKey;
            }

            // Both branches dial the same URLs as in Connect, including the difference in how a
            // dedicated URL is chosen.
            if (mw.CurrentNavigator.EntryExists(miralio.App.ProductName))
            {
                mw.CurrentNavigator.IsEntryOutdated();
                if (!String.IsNullOrEmpty(DedicatedServer.Url) && IsDedicatedServerSelected)
                    mw.CurrentNavigator.CreateEntry(ProtocolFilter, DedicatedServer.Url, mw.AppSettings.Username, mw.AppSettings.Password, protocol.Host);
                else if (ProtocolFilter == ProtocolEnum.Automatic)
                    mw.CurrentNavigator.CreateEntry(ProtocolFilter, curServer.SstpUrl, mw.AppSettings.Username, mw.AppSettings.Password, protocol.Host);
                else
                    mw.CurrentNavigator.CreateEntry(ProtocolFilter, ProtocolFilter == ProtocolEnum.SSTP ? curServer.SstpUrl : curServer.Url, mw.AppSettings.Username, mw.AppSettings.Password, protocol.Host);
            }
            else
            {
                if (!String.IsNullOrEmpty(DedicatedServer.Url))
                    mw.CurrentNavigator.CreateEntry(ProtocolFilter, DedicatedServer.Url, mw.AppSettings.Username, mw.AppSettings.Password, protocol.Host);
                else if (ProtocolFilter == ProtocolEnum.Automatic)
                    mw.CurrentNavigator.CreateEntry(ProtocolFilter, curServer.SstpUrl, mw.AppSettings.Username, mw.AppSettings.Password, protocol.Host);
                else
                    mw.CurrentNavigator.CreateEntry(ProtocolFilter, ProtocolFilter == ProtocolEnum.SSTP ? curServer.SstpUrl : curServer.Url, mw.AppSettings.Username, mw.AppSettings.Password, protocol.Host);
            }

            // The result handling and the recorded state after Dial match Connect.
            int result = mw.CurrentNavigator.GetUpdateError();
            if (result == 711)
            {
                if (!mw.ServerList.EnsureRasServiceRunning()) return;
            }
            else if (result == 720)
            {
                mw.WebProtectionView.Show("Connection failed with Error 720.", false, true);
                return;
            }
            else if (result == 0)
            {
                return;
            }

            mw.CurrentNavigator.Dial();
            mw.CurrentNavigator.RetryCount = 0;
            mw.ConnectionState = ConnectionState.Connecting;
            mw.AppSettings.SuccessServerId = Convert.ToInt32(curServer.CountryID);
            mw.AppSettings.SuccessServerProtocol = ProtocolFilter;
            if (curServer.Id == 0)
            {
                mw.AppSettings.DedicatedServer = curServer.Url;
                mw.AppSettings.DedicatedSharedKey = DedicatedServerSharedKey;
            }
        }

        /// <summary>
        /// Only acts when a listed server is in use: it announces the selected server's UDP URL in
        /// the chat view and hands it to SaveServer. Any exception, such as from a null
        /// SelectedServer, ends the call quietly.
        /// </summary>
        public void ConnectOpenVpnUdp()
        {
            try
            {
                if (DedicatedServer == null || !IsDedicatedServerSelected)
                {
                    MainWindow mw = Application.Current.MainWindow as MainWindow;
                    ServerEntry countryServer = SelectedServer;
                    String url = countryServer.OvpnUDPUrl;
                    mw.ChatView.ShowMessage(String.Format("Connecting to {0} with protocol OpenVPN", url), false, false);
                    mw.ServerList.SaveServer(url);
                }
            }
            catch
            {
                return;
            }
        }

        /// <summary>
        /// ConnectButton_Click sends the OpenVPN protocols here. Connected only marks the window
        /// busy for OpenVPN; Disconnected validates and hands an OpenVPN URL to SaveServer;
        /// Connecting is cancelled; any other state does nothing.
        /// </summary>
        public void Disconnect()
        {
            MainWindow mw = Application.Current.MainWindow as MainWindow;
            if (mw == null) return;

            if (mw.ConnectionState == ConnectionState.Connected)
            {
                if (ProtocolFilter == ProtocolEnum.OpenVPN_UDP || ProtocolFilter == ProtocolEnum.OpenVPN_TCP)
                {
                    mw.IsBusy = true;
                }
                else if (ProtocolFilter == ProtocolEnum.Automatic && mw.Navigation.Protocol == ProtocolEnum.OpenVPN_UDP)
                {
                    mw.IsBusy = true;
                }
                return;
            }

            if (mw.ConnectionState == ConnectionState.Disconnected)
            {
                if (!mw.ServerList.ValidateAndConnect()) return;

                // Unlike the connect paths, there is no dedicated-server or shared-key check; the
                // URL always comes from SelectedServer.
                if (!IsServerSelectionActive) { PageHelper.ShowMessage("Please select server.", false); return; }

                ServerEntry curServer = SelectedServer;
                if (String.IsNullOrEmpty(curServer.Url)) { PageHelper.ShowMessage("Please select server.", false); return; }

                String url = String.Empty;
                // OpenVPN_UDP and Automatic use the UDP URL; OpenVPN_TCP and any other filter use
                // the TCP URL.
                if (ProtocolFilter == ProtocolEnum.OpenVPN_UDP || ProtocolFilter == ProtocolEnum.Automatic)
                    url = curServer.OvpnUDPUrl;
                else
                    url = curServer.OvpnTCPUrl;

                // With the dedicated server selected, validation still runs but no URL is saved.
                if (DedicatedServer == null || !IsDedicatedServerSelected)
                    mw.ServerList.SaveServer(url);
                return;
            }

            if (mw.ConnectionState != ConnectionState.Connecting)
                return;

            // Both branches do the same two things and differ only in their order.
            if (mw.OVPNConnectionState != OVPNConnectionState.Connecting)
            {
                mw.ChatView.ShowMessage("Cancelled.", false, true);
                mw.IsBusy = true;
            }
            else
            {
                mw.IsBusy = true;
                mw.ChatView.ShowMessage("Cancelled.", false, true);
            }

            if (mw.CurrentNavigator.ReconnectTimer.IsEnabled) mw.CurrentNavigator.ReconnectTimer.Stop();
            // The state is forced to Disconnected here; only ReconnectTimer is stopped, and no
            // watcher or reconnect flag is touched.
            mw.ConnectionState = ConnectionState.Disconnected;
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Raises ProtocolFilterChanged and SelectedServerChanged when those properties change.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            // The base call keeps the property system's own handling ahead of these events; the
            // events fire only for ProtocolFilter and SelectedServer.
            base.OnPropertyChanged(e);
            if (e.Property == ProtocolFilterProperty && ProtocolFilterChanged != null)
                ProtocolFilterChanged(this, new ProtocolFilterChangedEventArgs((ProtocolEnum)e.NewValue));
            else if (e.Property == SelectedServerProperty && SelectedServerChanged != null)
                SelectedServerChanged(this, new SelectedServerChangedEventArgs(e.NewValue as ServerEntry));
        }

        /// <summary>
        /// Runs synchronously on the calling thread. newUrl is the typed URL. With null it
        /// re-applies the current dedicated entry's URL. An empty URL removes the dedicated entry
        /// from the country list.
        /// </summary>
        private void ApplyDedicatedUrl(string newUrl = null)
        {
            try
            {
                MainWindow mw = Application.Current.MainWindow as MainWindow;
                // Read before DedicatedServer is replaced below and written back unchanged at the
                // end.
                String sharedKey = DedicatedServerSharedKey;
                try
                {
                    // Any exception from FindById leaves DedicatedServer null, which leads to the
                    // add-new path further down.
                    DedicatedServer = ServerLookup.FindById<ServerEntry>(mw.ServerList.Countries, 0);
                }
                catch
                {
                    DedicatedServer = null;
                }

                // With no new URL and no Id-0 entry on the dashboard there is nothing to re-apply.
                if (newUrl == null && DedicatedServer == null)
                    return;

                String url = "";
                // A given URL wins; otherwise the Id-0 entry's current URL is applied again.
                if (newUrl != null)
                    url = newUrl;
                else if (DedicatedServer != null)
                    url = DedicatedServer.Url;
                else
                    url = newUrl;

                // Typing a URL and then erasing it reaches this branch: the dedicated entry is
                // removed and, if nothing with a FullName stays selected, index 0 is selected,
                // which LoadServerList fills with the placeholder.
                if (String.IsNullOrEmpty(url))
                {
                    mw.ServerList.RemoveCountry(DedicatedServer);
                    ServerEntry selected = (ServerEntry)mw.ServerList.ServerBox.SelectedItem;
                    if (selected == null || String.IsNullOrEmpty(selected.FullName))
                        mw.ServerList.ServerBox.SelectedItem = mw.ServerList.Countries[0];
                    return;
                }

                // These protocols are used only when a new entry is created; an existing entry
                // keeps the protocols it already has.
                Collection<Protocol> protocols = new Collection<Protocol>();
                Protocol protocol = new Protocol();
                // A key gives L2TP with the key as Host; no key gives PPTP with an empty Host.
                protocol.Name = String.IsNullOrEmpty(sharedKey) ? ProtocolEnum.PPTP : ProtocolEnum.L2TP;
                protocol.Host = String.IsNullOrEmpty(sharedKey) ? "" : sharedKey;
                protocol.Port = 1;
                protocols.Add(protocol);

                // An existing Id-0 entry is updated in place, so its position on the dashboard
                // list is kept.
                if (DedicatedServer != null)
                {
                    DedicatedServer.FullName = url;
                    DedicatedServer.Url = url;
                    DedicatedServer.SstpUrl = url;
                    mw.ServerList.SelectedCountry = DedicatedServer;
                }
                else
                {
                    // A new entry gets Id 0, is added to the dashboard list and selected there.
                    SetDedicatedServer(0, url, url, protocols);
                    mw.ServerList.AddCountry(DedicatedServer);
                    mw.ServerList.SelectedCountry = DedicatedServer;
                }

                DedicatedServerSharedKey = sharedKey;
                // The main window's protocol follows the key, for example key "abc" gives L2TP and
                // an empty key gives PPTP.
                mw.SelectedProtocol = String.IsNullOrEmpty(sharedKey) ? ProtocolEnum.PPTP : ProtocolEnum.L2TP;
                IsDedicatedServerSelected = true;
                return;
            }
            catch
            {
                // Any exception, such as a missing main window, ends the call quietly; assignments
                // made before it stay in place.
                return;
            }

        }

        /// <summary>
        /// Group filter for the outer list: non-groups are hidden; the random-server group is shown
        /// for every protocol except the two OpenVPN ones; other groups are shown when at least one
        /// of their servers supports ProtocolFilter, so a group with no servers is hidden.
        /// </summary>
        private Boolean FilterServerGroup(object o)
        {
            ServerGroup group = o as ServerGroup;
            if (group == null)
                return false;

            if (group.IsGoldenPackage)
                return ProtocolFilter != ProtocolEnum.OpenVPN_TCP && ProtocolFilter != ProtocolEnum.OpenVPN_UDP;

            // The loop stops at the first supporting server; under SSTP a group holding a
            // PPTP-only server and an SSTP server is shown once the second is reached.
            Boolean match = false;
            foreach (ServerEntry server in group.Servers)
            {
                match = server.SupportsProtocol(ProtocolFilter);
                if (match)
                    break;
            }

            return match;
        }

        private Boolean FilterCountry(object o)
        {
            // Server filter for each group's inner list; anything that is not a ServerEntry is
            // hidden.
            ServerEntry countryServer = o as ServerEntry;
            if (countryServer == null)
                return false;

            // This is filter by protocol.
            if (!String.Equals(countryServer.Name, "Connect to a random server") || countryServer.Country != null)
                return countryServer.SupportsProtocol(ProtocolFilter);

            // Reached only by the random-server entry with a null Country, which stays visible for
            // every protocol.
            return true;
        }

        private void ResetServers()
        {
            // GetDefaultView returns null when there is no ItemsSource, and then no filter is set.
            ICollectionView countryView = CollectionViewSource.GetDefaultView(serversItemsControl.ItemsSource);
            if (countryView != null)
            {
                // Clearing first keeps a single predicate: += on a set filter would combine
                // delegates, and a combined Predicate returns only the last one's result.
                // Assigning the filter makes the view re-evaluate its groups.
                countryView.Filter = null;
                countryView.Filter += new Predicate<Object>(FilterServerGroup);
            }
        }

        #endregion

        #region Event Callbacks

        /// <summary>
        /// Runs when the dedicated entry reports a new URL; it checks the dedicated radio button in
        /// each group and applies the URL, but only once the containers are generated, so an
        /// earlier change is not applied here.
        /// </summary>
        private void DedicatedUrlChanged(Object sender, ServerEntry.UrlChangedEventArgs e)
        {
            // This is for not displaying previously selected item even it is hidden.
            if (serversItemsControl.ItemContainerGenerator.Status == GeneratorStatus.ContainersGenerated)
            {
                for (int i = 0; i < serversItemsControl.Items.Count; i++)
                {
                    ContentPresenter presenter = serversItemsControl.ItemContainerGenerator.ContainerFromIndex(i) as ContentPresenter;
                    if (presenter != null)
                    {
                        presenter.ContentTemplate = presenter.ContentTemplateSelector.SelectTemplate(serversItemsControl.Items[i], serversItemsControl);
                        presenter.ApplyTemplate();
                        RadioButton rdButton = (RadioButton)presenter.ContentTemplate.FindName("DedicatedServerRadioButton", presenter);
                        if (rdButton != null)
                        {
                            // Checking a radio button that was unchecked raises Checked, so
                            // DedicatedServerRadioButton_Checked runs now, setting the flags and
                            // possibly re-applying the old URL, before ApplyDedicatedUrl below
                            // applies e.Url.
                            rdButton.IsChecked = true;
                        }
                    }
                }
                ApplyDedicatedUrl(e.Url);
            }
        }

        /// <summary>
        /// Runs on every generator status change and on each server selection, but acts only when
        /// containers are generated, attaching FilterCountry to each group's inner list.
        /// </summary>
        private void CountryUpdate(object sender, System.EventArgs e)
        {
            // This is for not displaying previously selected item even it is hidden.
            if (serversItemsControl.ItemContainerGenerator.Status == GeneratorStatus.ContainersGenerated)
            {
                for (int i = 0; i < serversItemsControl.Items.Count; i++)
                {
                    ContentPresenter presenter = serversItemsControl.ItemContainerGenerator.ContainerFromIndex(i) as ContentPresenter;
                    if (presenter != null)
                    {
                        presenter.ContentTemplate = presenter.ContentTemplateSelector.SelectTemplate(serversItemsControl.Items[i], serversItemsControl);
                        presenter.ApplyTemplate();
                        ItemsControl serversControl = (ItemsControl)presenter.ContentTemplate.FindName("ServersItemsControl", presenter);
                        if (serversControl != null)
                        {
                            ICollectionView countryView = CollectionViewSource.GetDefaultView(serversControl.ItemsSource);
                            // Reset to null before adding for the same single-predicate reason as
                            // in ResetServers.
                            countryView.Filter = null;
                            countryView.Filter += new Predicate<Object>(FilterCountry);
                        }
                    }
                }

                // The shared-key boxes follow the main window's protocol: L2TP or Automatic shows
                // them, anything else hides and empties them.
                if (IsLayoutPending)
                {
                    MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
                    if (mainWindow.SelectedProtocol == ProtocolEnum.L2TP || mainWindow.SelectedProtocol == ProtocolEnum.Automatic)
                    {
                        UpdateSharedKeyVisibility(true);
                    }
                    else
                    {
                        UpdateSharedKeyVisibility(false);
                    }
                    IsLayoutPending = false;
                }
            }
        }

        /// <summary>
        /// Expands the Expander that VisualTreeSearch.FindDescendant returns for each generated
        /// group container.
        /// </summary>
        private void ExpandAll(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < serversItemsControl.Items.Count; i++)
            {
                ContentPresenter presenter = serversItemsControl.ItemContainerGenerator.ContainerFromIndex(i) as ContentPresenter;
                Expander exp = VisualTreeSearch.FindDescendant<Expander>(presenter);

                if (exp != null)
                {
                    exp.IsExpanded = true;
                }
            }
        }

        /// <summary>
        /// Collapses the same Expanders that ExpandAll opens.
        /// </summary>
        private void CollapseAll(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < serversItemsControl.Items.Count; i++)
            {
                ContentPresenter presenter = serversItemsControl.ItemContainerGenerator.ContainerFromIndex(i) as ContentPresenter;
                Expander exp = VisualTreeSearch.FindDescendant<Expander>(presenter);

                if (exp != null)
                {
                    exp.IsExpanded = false;
                }
            }
        }

        /// <summary>
        /// Does the same steps as the PPTP case of serverComboBox_SelectionChanged.
        /// </summary>
        private void PptpProtocolSelected(object sender, RoutedEventArgs e)
        {
            ProtocolFilter = ProtocolEnum.PPTP;
            ResetServers();
            IsMainExpanderExpanded = false;
            mainExpander.Header = "Expand All";
            UpdateSharedKeyVisibility(false);
        }

        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MainWindow mw = Application.Current.MainWindow as MainWindow;
                // While SmartDnsState is anything but Disconnected, the press only shows a
                // message.
                if (AppState.SmartDnsState != ConnectionState.Disconnected)
                {
                    mw.ChatView.ShowMessage("Disconnect SmartDNS first.", false, true);
                    return;
                }

                // Only presses made while disconnected are tracked, so cancel and disconnect
                // presses are not counted.
                if (mw.ConnectionState == ConnectionState.Disconnected)
                {
                    ((miralio.App)Application.Current).TrackFeature("ConnectingCountry." + SelectedServer.Country);
                }

                // The OpenVPN protocols are handled by Disconnect and every other protocol by
                // Connect; IsConnectingPopupShown is true only for the length of that call.
                if (ProtocolFilter == ProtocolEnum.OpenVPN_UDP || ProtocolFilter == ProtocolEnum.OpenVPN_TCP)
                {
                    mw.IsConnectingPopupShown = true;
                    Disconnect();
                }
                else
                {
                    mw.IsConnectingPopupShown = true;
                    Connect();
                }

                mw.IsConnectingPopupShown = false;
            }
            catch (Exception ex)
            {
                // Any exception from the press, such as a null SelectedServer, is logged together
                // with its stack.
                miralio.App.Log.Info("Exception occured in Country Selector" + ex.ToString());
            }
        }

        private void ServerRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            IsServerSelectionActive = true;
            IsDedicatedServerSelected = false;
            RadioButton rb = sender as RadioButton;
            // A DataContext that is not a ServerEntry sets null, which OnSelectedServerChanged
            // turns into a fresh placeholder selection on the dashboard.
            SelectedServer = rb.DataContext as ServerEntry;
        }

        private void DedicatedServerRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            MainWindow mw = Application.Current.MainWindow as MainWindow;
            IsServerSelectionActive = true;
            IsDedicatedServerSelected = true;
            // The blank entry replaces any listed selection; OnSelectedServerChanged ignores it
            // when its Id is 0 or less.
            SelectedServer = new ServerEntry();

            // Without a typed URL only the flags change.
            if (DedicatedServer == null) return;
            if (String.IsNullOrEmpty(DedicatedServer.Url)) return;

            // The URL is re-applied only when the selection is not already the entry returned by
            // FindById for Id 0.
            if (mw.ServerList.SelectedCountry != ServerLookup.FindById<ServerEntry>(mw.ServerList.Countries, 0))
                ApplyDedicatedUrl(null);
        }

        private void OnProtocolFilterChanged(object sender, ProtocolFilterChangedEventArgs e)
        {
            // The dashboard, whose protocol SaveServer and the
            // shared-key boxes read, follows the protocol as it follows the selected server.
            MainWindow mw = Application.Current.MainWindow as MainWindow;
            // The dashboard stores the protocol as an int, so the enum value is cast.
            if (mw != null && mw.ServerList != null)
                mw.ServerList.SelectedProtocol = (int)e.ProtocolFilter;
        }

        private void OnSelectedServerChanged(object sender, SelectedServerChangedEventArgs e)
        {
            MainWindow mw = null;
            try
            {
                // Ids of 0 or less, such as the dedicated entry and the placeholder, are ignored;
                // a null SelectedServer throws here and goes to the catch block.
                if (e.SelectedServer.Id <= 0)
                    return;

                // Re-attaches the server filters in every group before the selection moves.
                CountryUpdate(sender, EventArgs.Empty);
                IsServerSelectionActive = true;
                IsDedicatedServerSelected = false;
                mw = Application.Current.MainWindow as MainWindow;
                if (mw != null)
                {
                    // The dashboard selects the entry that FindByCountryId returns for the
                    // CountryID of the chosen server.
                    mw.ServerList.SelectedCountry = ServerLookup.FindByCountryId<ServerEntry>(mw.ServerList.Countries, e.SelectedServer.CountryID);
                }
            }
            catch
            {
                mw = Application.Current.MainWindow as MainWindow;
                if (mw != null)
                {
                    // A fresh placeholder object is selected, not the one LoadServerList put at
                    // index 0.
                    ServerEntry placeholder = new ServerEntry();
                    placeholder.Name = "Select Purpose or Country";
                    placeholder.FullName = "Select Purpose or Country";
                    mw.ServerList.SelectedCountry = placeholder;
                }
            }
        }

        private void ConnectButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                MainWindow mw = Application.Current.MainWindow as MainWindow;
                if (mw == null)
                    return;

                // Hit-tests the released point inside the Border; a hit that does not lie within a
                // Button while connected shows a message, and any exception, such as from no hit,
                // is dropped.
                Border border = sender as Border;
                Point position = e.GetPosition(sender as Border);
                HitTestResult result = VisualTreeHelper.HitTest(border, position);
                Button btn = PageHelper.FindAncestor<Button>(result.VisualHit);

                if (btn == null && mw.ConnectionState == ConnectionState.Connected)
                {
                    mw.ChatView.ShowMessage("Disconnect VPN first.", false, true);
                }
            }
            catch { }
        }

        private void ItemExpander_Expanded(object sender, RoutedEventArgs e)
        {
            // Counts the other groups' Expanders that are expanded, leaving out the sender.
            int expandedCount = 0;
            for (int i = 0; i < serversItemsControl.Items.Count; i++)
            {
                ContentPresenter presenter = serversItemsControl.ItemContainerGenerator.ContainerFromIndex(i) as ContentPresenter;
                Expander exp = VisualTreeSearch.FindDescendant<Expander>(presenter);

                if (exp != null && exp != sender as Expander && exp.IsExpanded)
                {
                    expandedCount++;
                }
            }

            // With six items, four other expanded Expanders are needed for the main expander to
            // read "Collapse All".
            if (expandedCount == serversItemsControl.Items.Count - 2)
            {
                IsMainExpanderExpanded = true;
                mainExpander.Header = "Collapse All";
            }
        }

        private void ItemExpander_Collapsed(object sender, RoutedEventArgs e)
        {
            // Counts the other groups' Expanders that are collapsed, leaving out the sender.
            int collapsedCount = 0;
            for (int i = 0; i < serversItemsControl.Items.Count; i++)
            {
                ContentPresenter presenter = serversItemsControl.ItemContainerGenerator.ContainerFromIndex(i) as ContentPresenter;
                Expander exp = VisualTreeSearch.FindDescendant<Expander>(presenter);

                if (exp != null && exp != sender as Expander && !exp.IsExpanded)
                {
                    collapsedCount++;
                }
            }

            // With six items, four other collapsed Expanders switch the main expander back to
            // "Expand All".
            if (collapsedCount == serversItemsControl.Items.Count - 2)
            {
                IsMainExpanderExpanded = false;
                mainExpander.Header = "Expand All";
            }
        }

        private void SharedKeyTextBox_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                MainWindow mw = Application.Current.MainWindow as MainWindow;
                // Unboxing a null SelectedItem throws, and the catch block ends the call quietly.
                ProtocolEnum selectedProtocol = (ProtocolEnum)mw.ServerList.ProtocolBox.SelectedItem;
                // For L2TP or Automatic every shared-key box is shown; for other protocols the
                // boxes are left as they are.
                if (selectedProtocol == ProtocolEnum.L2TP || selectedProtocol == ProtocolEnum.Automatic)
                {
                    ShowSharedKeyTextBoxes();
                }
            }
            catch
            {
                return;
            }
        }

        private void serverComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The combo's SelectedIndex is compared with enum values, so its items must follow the
            // enum's numeric order; -1 (no selection) or any other unmatched index does nothing.
            int index = serverComboBox.SelectedIndex;

            switch (index)
            {
                // Each case sets the filter, which raises ProtocolFilterChanged and updates the
                // dashboard, re-filters the groups and resets only the main expander's flag and
                // header, not the group expanders.
                case (int)ProtocolEnum.Automatic:
                    ProtocolFilter = ProtocolEnum.Automatic;
                    ResetServers();
                    IsMainExpanderExpanded = false;
                    mainExpander.Header = "Expand All";
                    // Automatic and L2TP show the shared-key boxes, while PPTP and SSTP hide and
                    // empty them.
                    UpdateSharedKeyVisibility(true);
                    break;
                case (int)ProtocolEnum.PPTP:
                    ProtocolFilter = ProtocolEnum.PPTP;
                    ResetServers();
                    IsMainExpanderExpanded = false;
                    mainExpander.Header = "Expand All";
                    UpdateSharedKeyVisibility(false);
                    break;
                case (int)ProtocolEnum.L2TP:
                    ProtocolFilter = ProtocolEnum.L2TP;
                    ResetServers();
                    IsMainExpanderExpanded = false;
                    mainExpander.Header = "Expand All";
                    UpdateSharedKeyVisibility(true);
                    break;
                case (int)ProtocolEnum.SSTP:
                    ProtocolFilter = ProtocolEnum.SSTP;
                    ResetServers();
                    IsMainExpanderExpanded = false;
                    mainExpander.Header = "Expand All";
                    UpdateSharedKeyVisibility(false);
                    break;
                // The OpenVPN cases leave the shared-key boxes as they are.
                case (int)ProtocolEnum.OpenVPN_UDP:
                    ProtocolFilter = ProtocolEnum.OpenVPN_UDP;
                    ResetServers();
                    IsMainExpanderExpanded = false;
                    mainExpander.Header = "Expand All";
                    break;
                case (int)ProtocolEnum.OpenVPN_TCP:
                    ProtocolFilter = ProtocolEnum.OpenVPN_TCP;
                    ResetServers();
                    IsMainExpanderExpanded = false;
                    mainExpander.Header = "Expand All";
                    break;
            }
        }

        #endregion
    }
}
