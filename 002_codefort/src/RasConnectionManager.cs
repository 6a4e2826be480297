using DotRas;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Net.NetworkInformation;
using System.Collections.ObjectModel;
using System.Security.AccessControl;
using miralio.App_Code;
using log4net;
using miralio;
using ___codefort;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Threading;

/// <summary>
/// Holds the dial-up state for one VPN connection and writes service, phonebook and adapter help
/// messages to the chat view.
/// </summary>
public sealed class RasConnectionManager
{
    private MainWindow mainWindow;
    private RasDialer dialer;
    private RasVpnStrategy vpnStrategy;
    private RasPhoneBook phoneBook;
    private RasPhoneBookType phoneBookType;
    private RasHandle connectionHandle;
    private RasEncryptionType encryptionType;
    private RasEntryOptions entryOptions;
    private RasNetworkProtocols networkProtocols;
    private RasLinkStatistics linkStatistics;
    private RasConnectionWatcher connectionWatcher;
    private string entryName;
    private string serverAddress;
    private NetworkCredential credentials;

    public SeriesData Transport = new SeriesData();

    private string statusText;
    private bool isDialing;
    private bool isDisconnecting;

    public ProtocolEnum Protocol = ProtocolEnum.OpenVPN_UDP;
    /// <summary>
    /// Seconds allowed for one connection attempt.
    /// </summary>
    public const int ConnectTimeoutSeconds = 30;
    /// <summary>
    /// Upper bound on retries for one connect request.
    /// </summary>
    public const int MaxRetryCount = 5;

    private string serverName;

    private bool isReconnecting;

    private System.Windows.Threading.DispatcherTimer statusTimer;
    /// <summary>
    /// Candidate ports, indexed together with retryAttempt.
    /// </summary>
    private int[] portNumbers;
    private int retryAttempt;

    /// <summary>
    /// Set while the service check runs so that a second check does not start alongside it.
    /// </summary>
    private bool isServiceCheckRunning = false;
    private System.ComponentModel.BackgroundWorker serviceWorker;
    private string lastError;
    private bool phoneBookAvailable;
    private ReadOnlyCollection<RasDevice> rasDevices;
    private bool devicesAvailable;
    private bool isBusy;
    private System.ComponentModel.BackgroundWorker connectWorker;


    /// <summary>
    /// The enable helpers below and their failEnable twins only post a status line. Each pair reports the attempt
    /// and the failure for one Windows service, and the same false, true arguments are passed every
    /// time.
    /// </summary>
    private void enableRasMan()
    {
        mainWindow.ChatView.ShowMessage("Enabling Remote Access Connection Manger Service", false, true);
    }
    private void failEnableRasMan()
    {
        mainWindow.ChatView.ShowMessage("Unable to enable Remote Access Connection Manger Service.", false, true);
    }
    private void enableRasAuto()
    {
        mainWindow.ChatView.ShowMessage("Enabling Remote Access Auto Connection Manger Service.", false, true);
    }
    private void failEnableRasAuto()
    {
        mainWindow.ChatView.ShowMessage("Unable to enable Remote Access Auto Connection Manger Service.", false, true);
    }
    private void enableTapiSrv()
    {
        mainWindow.ChatView.ShowMessage("Enabling Telephony Service", false, true);
    }
    private void failEnableTapiSrv()
    {
        mainWindow.ChatView.ShowMessage("Unable to enable Telephony Service.", false, true);
    }

    /// <summary>
    /// Start messages mirror the enable messages above, covering the service start step after its
    /// startup mode is set.
    /// </summary>
    private void startRasMan()
    {
        mainWindow.ChatView.ShowMessage("Starting Remote Access Connection Manger Service", false, true);
    }
    private void failStartRasMan()
    {
        mainWindow.ChatView.ShowMessage("Unable to start Remote Access Connection Manger Service.", false, true);
    }
    private void startRasAuto()
    {
        mainWindow.ChatView.ShowMessage("Starting Remote Access Auto Connection Manger Service.", false, true);
    }
    private void failStartRasAuto()
    {
        mainWindow.ChatView.ShowMessage("Unable to start Remote Access Auto Connection Manger Service.", false, true);
    }
    private void startTapiSrv()
    {
        mainWindow.ChatView.ShowMessage("Starting Telephony Service", false, true);
    }
    private void failStartTapiSrv()
    {
        mainWindow.ChatView.ShowMessage("Unable to start Telephony Service.", false, true);
    }

    /// <summary>
    /// Shown when a service could not be enabled, pointing the user to administrator rights.
    /// </summary>
    private void enableFailed()
    {
        mainWindow.ChatView.ShowMessage("Unable to enable service. Please re-start as admin and try again. If problem persists contact our support.", false, true);
    }

    /// <summary>
    /// Reports the outcome of the repair attempt. Both messages end the check with a next step for
    /// the user.
    /// </summary>
    private void repairSucceeded()
    {
        mainWindow.ChatView.ShowMessage("Problem reolved. Please try to connect again.", false, true);
    }
    private void repairFailed()
    {
        mainWindow.ChatView.ShowMessage("Problem not reolved. Use either TCP or UDP protocols to connect, or contact our support to manually resolve the issue.", false, true);
    }

    /// <summary>
    /// Posts phonebook and adapter help through Controller, which must be set before any method
    /// runs.
    /// </summary>
    private sealed class StatusReporter
    {
        public MainWindow Controller;

        public void ReportMissingPhoneBook()
        {
            // Each report returns early without a message when the program runs as administrator: the
            // manager then repairs the RAS services itself and reports that instead.
            if (Controller.IsRunningAsAdmin())
                return;
            Controller.ChatView.ShowMessage("Your RAS phonebook seems to be missing. Also your PPP adapters are not installed. Restart the application with administrator right or Try Connecting with UDP or TCP protocols.", false, true);
        }

        public void ReportInaccessiblePhoneBook()
        {
            if (Controller.IsRunningAsAdmin())
                return;
            Controller.ChatView.ShowMessage("Your RAS phonebook seems to be missing or inaccessible. Restart the application with administrator right or Try Connecting with UDP or TCP protocols.", false, true);
        }

        public void ReportUnidentifiedPppAdapters()
        {
            if (Controller.IsRunningAsAdmin())
                return;
            Controller.ChatView.ShowMessage("Your PPP adapters were not identified. Restart the application with administrator right or Try Connecting with UDP or TCP protocols.", false, true);
        }

        /// <summary>
        /// Leaves the window in Disconnected after a failed check so the user can retry.
        /// </summary>
        public void SetConnectionState()
        {
            Controller.ConnectionState = ConnectionState.Disconnected;
        }
    }

    public delegate void IsConnectedChangedEventHandler(bool newValue);
    /// <summary>
    /// Raised with the new connected value.
    /// </summary>
    private IsConnectedChangedEventHandler IsConnectedChanged;
    private string userName;
    private string password;
    private string location;
    private int reconnectAttempts;

    /// <summary>
    /// Outcome of CreateEntry when the entry is written and may be dialled. It is no RAS error code
    /// and not 0, which tells the callers to stop.
    /// </summary>
    private const int EntryReady = -1;
    /// <summary>
    /// Well-known ports of the tunnel types (PPTP TCP 1723, L2TP UDP 1701, SSTP TCP 443); they are
    /// the port candidates of an entry.
    /// </summary>
    private const int PptpPort = 1723;
    private const int L2tpPort = 1701;
    private const int SstpPort = 443;

    private DispatcherSynchronizer synchronizer;
    private StatusReporter reporter;
    private Thread connectThread;
    private DispatcherTimer connectionTimer;
    private DispatcherTimer reconnectTimer;
    private BackgroundWorker watcherWorker;
    private bool redial;
    private ProtocolEnum dialProtocol;
    private string preSharedKey;
    private int createError;
    private bool pendingWrite;
    private volatile bool waitForRasMan;
    private bool isConnected;
    private int dialSequence;

    /// <summary>
    /// Sets the manager up for mainWindow. The dialer's and the watcher's events are raised on the
    /// window's thread. isConnectedChanged is told, on that thread, each time the link comes up
    /// (true) or ends (false).
    /// </summary>
    public RasConnectionManager(MainWindow mainWindow, IsConnectedChangedEventHandler isConnectedChanged)
    {
        this.mainWindow = mainWindow;
        IsConnectedChanged = isConnectedChanged;
        entryName = App.ProductName;
        serverName = string.Empty;
        synchronizer = new DispatcherSynchronizer(mainWindow.Dispatcher);
        reporter = new StatusReporter();
        reporter.Controller = mainWindow;
        // Only an administrator may write the all-users phone book.
        phoneBookType = mainWindow.IsRunningAsAdmin() ? RasPhoneBookType.AllUsers : RasPhoneBookType.User;
        portNumbers = PortsFor(ProtocolEnum.Automatic);
        if (mainWindow.Settings != null)
        {
            redial = mainWindow.Settings.Redial;
        }

        dialer = new RasDialer();
        dialer.SynchronizingObject = synchronizer;
        dialer.StateChanged += new EventHandler<StateChangedEventArgs>(OnDialerStateChanged);
        dialer.DialCompleted += new EventHandler<DialCompletedEventArgs>(OnDialCompleted);

        connectionWatcher = new RasConnectionWatcher();
        connectionWatcher.SynchronizingObject = synchronizer;
        connectionWatcher.Connected += new EventHandler<RasConnectionEventArgs>(OnWatcherConnected);
        connectionWatcher.Disconnected += new EventHandler<RasConnectionEventArgs>(OnWatcherDisconnected);

        // Not started: each Dial starts a thread of its own.
        connectThread = new Thread(new ParameterizedThreadStart(ConnectProc));
        connectThread.IsBackground = true;

        connectionTimer = new DispatcherTimer(DispatcherPriority.Normal, mainWindow.Dispatcher);
        connectionTimer.Interval = TimeSpan.FromSeconds(ConnectTimeoutSeconds);
        connectionTimer.Tick += new EventHandler(OnConnectionTimerTick);

        reconnectTimer = new DispatcherTimer(DispatcherPriority.Normal, mainWindow.Dispatcher);
        reconnectTimer.Interval = TimeSpan.FromSeconds(ConnectTimeoutSeconds);
        reconnectTimer.Tick += new EventHandler(OnReconnectTimerTick);

        statusTimer = new DispatcherTimer(DispatcherPriority.Normal, mainWindow.Dispatcher);
        statusTimer.Interval = TimeSpan.FromSeconds(1);
        statusTimer.Tick += new EventHandler(OnStatusTimerTick);

        watcherWorker = new BackgroundWorker();
        watcherWorker.WorkerSupportsCancellation = true;
        watcherWorker.DoWork += new DoWorkEventHandler(OnWatcherWorkerDoWork);
        watcherWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(OnWatcherWorkerCompleted);

        serviceWorker = new BackgroundWorker();
        serviceWorker.DoWork += new DoWorkEventHandler(OnServiceWorkerDoWork);
        serviceWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(OnServiceWorkerCompleted);
    }

    /// <summary>
    /// Redials made since the link was last up; the callers start it at 0 with each dial they make.
    /// The redial stops at MaxRetryCount.
    /// </summary>
    public int RetryCount
    {
        get
        {
            return reconnectAttempts;
        }
        set
        {
            reconnectAttempts = value;
        }
    }

    /// <summary>
    /// Redial automatically when the link drops (the Redial setting).
    /// </summary>
    public bool Redial
    {
        get
        {
            return redial;
        }
        set
        {
            redial = value;
        }
    }

    /// <summary>
    /// The protocol the navigation uses, the same value as Protocol.
    /// </summary>
    public ProtocolEnum SelectedProtocol
    {
        get
        {
            return Protocol;
        }
        set
        {
            Protocol = value;
        }
    }

    /// <summary>
    /// True while an attempt runs: from Dial until the link is up or the dial has failed, and while
    /// an automatic redial is pending. Cleared by the window when the user cancels, which stops
    /// the attempt (StopConnecting).
    /// </summary>
    public bool IsConnecting
    {
        get
        {
            return isDialing || isReconnecting;
        }
        set
        {
            if (!value)
            {
                StopConnecting();
            }
        }
    }

    /// <summary>
    /// The same as IsConnecting, under the name the window's other cancel path uses.
    /// </summary>
    public bool CanReconnect
    {
        get
        {
            return IsConnecting;
        }
        set
        {
            IsConnecting = value;
        }
    }

    /// <summary>
    /// The thread that prepares and starts the latest dial.
    /// </summary>
    public Thread ConnectThread
    {
        get
        {
            return connectThread;
        }
    }

    /// <summary>
    /// Runs while a dial is in progress and gives the attempt up after ConnectTimeoutSeconds.
    /// </summary>
    public DispatcherTimer ConnectionTimer
    {
        get
        {
            return connectionTimer;
        }
    }

    /// <summary>
    /// Busy while a pending redial waits for a network to be up again.
    /// </summary>
    public BackgroundWorker WatcherWorker
    {
        get
        {
            return watcherWorker;
        }
    }

    /// <summary>
    /// Fires the pending redial ConnectTimeoutSeconds after the network is up.
    /// </summary>
    public DispatcherTimer ReconnectTimer
    {
        get
        {
            return reconnectTimer;
        }
    }

    /// <summary>
    /// True when the phone book holds an entry called name. A phone book that cannot be opened holds
    /// none; CreateEntry then reports why.
    /// </summary>
    public bool EntryExists(string name)
    {
        try
        {
            OpenPhoneBook();
            return phoneBook.Entries.Contains(name);
        }
        catch (Exception)
        {
            phoneBookAvailable = false;
            return false;
        }
    }

    /// <summary>
    /// True when the phone book no longer holds the entry that EntryExists found; CreateEntry then
    /// writes it afresh instead of updating it.
    /// </summary>
    public bool IsEntryOutdated()
    {
        return !EntryExists(entryName);
    }

    /// <summary>
    /// Writes the phone-book entry App.ProductName for protocol to server with the user's
    /// credentials; psk is the L2TP pre-shared key (PPTP and SSTP need none). The callers read the
    /// outcome with GetCreateError after EntryExists said no and with GetUpdateError otherwise;
    /// both give the outcome of this call, as the write may fail (711) before it knows the entry.
    /// </summary>
    public void CreateEntry(ProtocolEnum protocol, string server, string user, string pass, string psk)
    {
        dialProtocol = protocol;
        serverAddress = server;
        serverName = server;
        userName = user;
        password = pass;
        preSharedKey = psk;
        credentials = new NetworkCredential(userName, password);
        portNumbers = PortsFor(protocol);
        retryAttempt = 0;
        vpnStrategy = StrategyFor(protocol);
        encryptionType = EncryptionFor(mainWindow.EncryptionValue, protocol);
        bool existing;
        createError = WriteEntry(out existing);
    }

    /// <summary>
    /// Outcome of the last CreateEntry. -1: the entry is written and may be
    /// dialled. 711: the Remote Access Connection Manager (RasMan) is not running; once the caller
    /// has started it, Dial writes the entry and dials. 720: no VPN device (PPP adapter) of the
    /// protocol is installed, the help is shown. 0: the phone book could not be written; the user
    /// has been told why and the window is Disconnected, so the caller stops.
    /// </summary>
    public int GetCreateError()
    {
        return createError;
    }

    /// <summary>
    /// The same outcome as GetCreateError, read by the callers that found the entry in place.
    /// </summary>
    public int GetUpdateError()
    {
        return createError;
    }

    /// <summary>
    /// Names the server behind the entry as the server list calls it; the connection messages show
    /// this name instead of the bare host.
    /// </summary>
    public void SetEntryName(string name)
    {
        serverName = name;
    }

    /// <summary>
    /// Dials the entry that CreateEntry wrote. ConnectThread prepares the dial (it waits for RasMan
    /// when RasMan was not running at CreateEntry) and starts it on the window's thread; progress
    /// and outcome come from the dialer's and the watcher's events.
    /// </summary>
    public void Dial()
    {
        isDialing = true;
        isDisconnecting = false;
        dialSequence = dialSequence + 1;
        connectThread = new Thread(new ParameterizedThreadStart(ConnectProc));
        connectThread.IsBackground = true;
        connectThread.Start(dialSequence);
    }

    /// <summary>
    /// Stops the attempt: the dial that ConnectThread prepares or that is running, its timeout
    /// timer and a pending redial. The caller then leaves the window Disconnected.
    /// </summary>
    public void StopConnecting()
    {
        dialSequence = dialSequence + 1;
        isDialing = false;
        isReconnecting = false;
        connectionTimer.Stop();
        reconnectTimer.Stop();
        if (watcherWorker.IsBusy)
        {
            watcherWorker.CancelAsync();
        }
        if (dialer.IsBusy)
        {
            dialer.DialAsyncCancel();
        }
    }

    /// <summary>
    /// Hangs the connection up and leaves the window Disconnected. With no link up it only stops
    /// the attempt, and the window keeps its state, so that the caller can dial another server.
    /// </summary>
    public void Disconnect()
    {
        bool linkUp = isConnected;
        isDisconnecting = true;
        StopConnecting();
        try
        {
            RasConnection connection = null;
            if (connectionHandle != null)
            {
                connection = RasConnection.GetActiveConnectionByHandle(connectionHandle);
            }
            if (connection == null && phoneBook != null)
            {
                connection = RasConnection.GetActiveConnectionByName(entryName, phoneBook.Path);
            }
            if (connection != null)
            {
                connection.HangUp();
            }
        }
        catch (RasException ex)
        {
            App.Log.Info("RAS hang-up failed: " + ex.Message);
        }
        if (linkUp)
        {
            statusText = string.Format("Disconnected from {0}", serverName);
            mainWindow.ChatView.ShowMessage(statusText, false, true);
            mainWindow.AddConnectionLog(DateTime.Now.ToString() + " " + statusText);
            SetDisconnected();
        }
        isDisconnecting = false;
    }

    /// <summary>
    /// Stops the attempt (StopConnecting), and the connection watcher when no link is up, when the
    /// user cancels while connecting.
    /// </summary>
    public void StopWatchers()
    {
        StopConnecting();
        if (!isConnected)
        {
            connectionWatcher.EnableRaisingEvents = false;
        }
    }

    /// <summary>
    /// Ends a pending automatic redial. The settings call it when the kill switch's block is lifted,
    /// so that the user has the plain Internet back instead of a redial still waiting.
    /// </summary>
    public void CancelRedial()
    {
        bool pending = isReconnecting || reconnectTimer.IsEnabled || watcherWorker.IsBusy;
        reconnectTimer.Stop();
        if (watcherWorker.IsBusy)
        {
            watcherWorker.CancelAsync();
        }
        isReconnecting = false;
        RetryCount = 0;
        retryAttempt = 0;
        if (pending && !isDialing && !isConnected)
        {
            SetDisconnected();
        }
    }

    /// <summary>
    /// Checks the services that Windows RAS needs: the Remote Access Connection Manager (RasMan),
    /// the Remote Access Auto Connection Manager (RasAuto) and the Telephony service (TapiSrv).
    /// Returns true when none of them is disabled, so RasMan can be started. Otherwise it returns
    /// false and, when the program runs as administrator, starts the repair in the background: each
    /// disabled service is set to start on demand and the services are started, the chat view shows
    /// each step and ends with "Problem reolved" or "Problem not reolved".
    /// </summary>
    public bool RepairRasServices()
    {
        bool disabled = false;
        string[] names = new string[] { "RasMan", "RasAuto", "TapiSrv" };
        foreach (string name in names)
        {
            if (IsServiceDisabled(name))
            {
                disabled = true;
            }
        }
        if (!disabled)
        {
            return true;
        }
        if (mainWindow.IsRunningAsAdmin())
        {
            StartServiceRepair();
        }
        return false;
    }

    private void OpenPhoneBook()
    {
        if (phoneBook != null)
        {
            phoneBook.Dispose();
        }
        phoneBookAvailable = false;
        phoneBook = new RasPhoneBook();
        phoneBook.Open(RasPhoneBook.GetPhoneBookPath(phoneBookType));
        phoneBookAvailable = true;
    }

    /// <summary>
    /// Writes the entry from the stored dial settings, with the device of the current port
    /// candidate. existing tells whether the entry was there before. Returns EntryReady, 711, 720
    /// or 0 as GetCreateError describes; the help for 720 and 0 is shown here.
    /// </summary>
    private int WriteEntry(out bool existing)
    {
        existing = false;
        pendingWrite = false;
        try
        {
            rasDevices = RasDevice.GetDevices();
            RasDevice device = FindDevice(portNumbers[retryAttempt]);
            devicesAvailable = device != null;
            try
            {
                OpenPhoneBook();
                existing = phoneBook.Entries.Contains(entryName);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            if (!phoneBookAvailable || !devicesAvailable)
            {
                ReportSetupProblem();
                return devicesAvailable ? 0 : 720;
            }
            RasEntry entry;
            if (phoneBook.Entries.Contains(entryName))
            {
                entry = phoneBook.Entries[entryName];
                entry.PhoneNumber = serverAddress;
                entry.VpnStrategy = vpnStrategy;
                entry.Device = device;
                ApplyEntrySettings(entry);
                entry.Update();
            }
            else
            {
                entry = RasEntry.CreateVpnEntry(entryName, serverAddress, vpnStrategy, device);
                ApplyEntrySettings(entry);
                phoneBook.Entries.Add(entry);
            }
            if (UsesPreSharedKey())
            {
                entry.UpdateCredentials(RasPreSharedKey.Client, preSharedKey);
            }
            return EntryReady;
        }
        catch (UnauthorizedAccessException)
        {
            phoneBookAvailable = false;
            ReportSetupProblem();
            return 0;
        }
        catch (RasException ex)
        {
            lastError = ex.Message;
            if (ex.ErrorCode == 711)
            {
                // RasMan is not running: the caller starts it, and Dial writes the entry then.
                pendingWrite = true;
                waitForRasMan = true;
                return 711;
            }
            mainWindow.ChatView.ShowMessage(string.Format("Connection failed with Error {0}. {1}", ex.ErrorCode, ex.Message), true, true);
            reporter.SetConnectionState();
            return 0;
        }
    }

    private void ApplyEntrySettings(RasEntry entry)
    {
        entry.EncryptionType = encryptionType;
        entryOptions = entry.Options;
        entryOptions.RemoteDefaultGateway = true;
        entryOptions.RequireEncryptedPassword = true;
        entryOptions.RequireMSChap2 = true;
        entryOptions.UsePreSharedKey = UsesPreSharedKey();
        networkProtocols = entry.NetworkProtocols;
        networkProtocols.IP = true;
    }

    private bool UsesPreSharedKey()
    {
        return (dialProtocol == ProtocolEnum.L2TP || dialProtocol == ProtocolEnum.Automatic) && !string.IsNullOrEmpty(preSharedKey);
    }

    /// <summary>
    /// Shows the help for a phone book that cannot be written or a missing VPN device, repairs the
    /// RAS services when running as administrator, and leaves the window Disconnected.
    /// </summary>
    private void ReportSetupProblem()
    {
        if (!phoneBookAvailable && !devicesAvailable)
        {
            reporter.ReportMissingPhoneBook();
        }
        else if (!phoneBookAvailable)
        {
            reporter.ReportInaccessiblePhoneBook();
        }
        else
        {
            reporter.ReportUnidentifiedPppAdapters();
        }
        if (mainWindow.IsRunningAsAdmin())
        {
            StartServiceRepair();
        }
        reporter.SetConnectionState();
    }

    private RasDevice FindDevice(int port)
    {
        string tunnel = port == L2tpPort ? "(L2TP)" : (port == SstpPort ? "(SSTP)" : "(PPTP)");
        foreach (RasDevice device in rasDevices)
        {
            if (device.DeviceType == RasDeviceType.Vpn && device.Name.ToUpperInvariant().Contains(tunnel))
            {
                return device;
            }
        }
        return null;
    }

    private static int[] PortsFor(ProtocolEnum protocol)
    {
        switch (protocol)
        {
            case ProtocolEnum.PPTP:
                return new int[] { PptpPort };
            case ProtocolEnum.L2TP:
                return new int[] { L2tpPort };
            case ProtocolEnum.SSTP:
                return new int[] { SstpPort };
            default:
                return new int[] { PptpPort, L2tpPort, SstpPort };
        }
    }

    private static RasVpnStrategy StrategyFor(ProtocolEnum protocol)
    {
        switch (protocol)
        {
            case ProtocolEnum.PPTP:
                return RasVpnStrategy.PptpOnly;
            case ProtocolEnum.L2TP:
                return RasVpnStrategy.L2tpOnly;
            case ProtocolEnum.SSTP:
                return RasVpnStrategy.SstpOnly;
            default:
                // Automatic: Windows tries the tunnel types in its own order.
                return RasVpnStrategy.Default;
        }
    }

    /// <summary>
    /// The strategy of an Automatic redial: the tunnel type of the port candidate first, the others
    /// after it.
    /// </summary>
    private static RasVpnStrategy StrategyForPort(int port)
    {
        if (port == L2tpPort)
        {
            return RasVpnStrategy.L2tpFirst;
        }
        if (port == SstpPort)
        {
            return RasVpnStrategy.SstpFirst;
        }
        return RasVpnStrategy.PptpFirst;
    }

    /// <summary>
    /// The entry's encryption from the encryption mode of the settings. SSTP always runs inside
    /// TLS, so with encryption disabled it only stops asking for more.
    /// </summary>
    private static RasEncryptionType EncryptionFor(EncryptionValue value, ProtocolEnum protocol)
    {
        switch (value)
        {
            case EncryptionValue.Option1:
                return protocol == ProtocolEnum.SSTP ? RasEncryptionType.Optional : RasEncryptionType.None;
            case EncryptionValue.Option2:
                return RasEncryptionType.Require;
            case EncryptionValue.Option3:
                return RasEncryptionType.RequireMax;
            default:
                return RasEncryptionType.Optional;
        }
    }

    /// <summary>
    /// Runs on ConnectThread. After a 711 the caller has just started RasMan; the dial waits until
    /// it runs. The dial itself starts on the window's thread.
    /// </summary>
    private void ConnectProc(object sequence)
    {
        if (waitForRasMan)
        {
            try
            {
                using (ServiceController service = new ServiceController("RasMan"))
                {
                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(ConnectTimeoutSeconds));
                }
            }
            catch (System.ServiceProcess.TimeoutException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }
        synchronizer.BeginInvoke(new Action<int>(StartDial), new object[] { (int)sequence });
    }

    private void StartDial(int sequence)
    {
        // A later Dial, StopConnecting, Disconnect or a cancel in the window makes this start void.
        if (sequence != dialSequence || !isDialing || isDisconnecting)
        {
            return;
        }
        waitForRasMan = false;
        if (pendingWrite)
        {
            bool existing;
            int code = WriteEntry(out existing);
            if (code == 711)
            {
                OnDialFailed(string.Format("Connection failed with Error {0}. {1}", code, lastError));
                return;
            }
            if (code != EntryReady)
            {
                // The help has been shown and the window is Disconnected.
                isDialing = false;
                isReconnecting = false;
                return;
            }
        }
        dialer.EntryName = entryName;
        dialer.PhoneBookPath = phoneBook.Path;
        dialer.Credentials = credentials;
        connectionWatcher.EnableRaisingEvents = true;
        statusText = string.Format("Connecting to {0} ...", serverName);
        mainWindow.ChatView.ShowMessage(statusText, false, false);
        try
        {
            connectionHandle = dialer.DialAsync();
            connectionTimer.Start();
        }
        catch (RasException ex)
        {
            OnDialFailed(FormatError(ex));
        }
        catch (InvalidOperationException ex)
        {
            OnDialFailed(FormatError(ex));
        }
    }

    private void OnDialerStateChanged(object sender, StateChangedEventArgs e)
    {
        if (!isDialing)
        {
            return;
        }
        switch (e.State)
        {
            case RasConnectionState.ConnectDevice:
                statusText = string.Format("Connecting to {0} ...", serverName);
                break;
            case RasConnectionState.Authenticate:
                statusText = "Authenticating ...";
                break;
            case RasConnectionState.Projected:
                statusText = "Registering your computer on the network ...";
                break;
            default:
                return;
        }
        mainWindow.ChatView.ShowMessage(statusText, false, false);
    }

    private void OnDialCompleted(object sender, DialCompletedEventArgs e)
    {
        connectionTimer.Stop();
        if (e.Connected)
        {
            // The watcher reports the link as well; whichever comes first brings it up.
            OnConnectionUp(RasConnection.GetActiveConnectionByHandle(e.Handle));
            return;
        }
        // A dial cancelled by the user or given up by the attempt timer has been dealt with.
        if (e.Cancelled || !isDialing)
        {
            return;
        }
        OnDialFailed(FormatError(e.Error));
    }

    private void OnConnectionTimerTick(object sender, EventArgs e)
    {
        connectionTimer.Stop();
        if (!isDialing)
        {
            return;
        }
        isDialing = false;
        if (dialer.IsBusy)
        {
            dialer.DialAsyncCancel();
        }
        OnDialFailed("Connection attempt timed out!");
    }

    private string FormatError(Exception error)
    {
        RasException rasError = error as RasException;
        if (rasError != null)
        {
            lastError = rasError.Message;
            return string.Format("Connection failed with Error {0}. {1}", rasError.ErrorCode, rasError.Message);
        }
        lastError = error != null ? error.Message : string.Empty;
        return string.Format("Connection failed. {0}", lastError);
    }

    /// <summary>
    /// A dial that did not connect: a pending redial goes on (up to MaxRetryCount), Automatic goes
    /// on with OpenVPN, anything else ends Disconnected with the error.
    /// </summary>
    private void OnDialFailed(string message)
    {
        isDialing = false;
        connectionTimer.Stop();
        // After a cancel in the window the failure is no news.
        if (mainWindow.ConnectionState != ConnectionState.Connecting)
        {
            return;
        }
        mainWindow.AddConnectionLog(DateTime.Now.ToString() + " " + message);
        if (isReconnecting)
        {
            ContinueRedial(message);
            return;
        }
        // Automatic goes on with OpenVPN over UDP when Windows RAS could not connect: with the
        // navigation protocol set to OpenVPN_UDP the dashboard's server choice takes an OpenVPN UDP
        // server of the country.
        if (dialProtocol == ProtocolEnum.Automatic && Protocol == ProtocolEnum.Automatic && mainWindow.ServerList.SelectedProtocol == (int)ProtocolEnum.Automatic)
        {
            mainWindow.ChatView.ShowMessage(message, true, false);
            Protocol = ProtocolEnum.OpenVPN_UDP;
            mainWindow.ServerList.ChooseServer();
            return;
        }
        mainWindow.ChatView.ShowMessage(message, true, true);
        SetDisconnected();
    }

    private void OnWatcherConnected(object sender, RasConnectionEventArgs e)
    {
        OnConnectionUp(e.Connection);
    }

    private void OnConnectionUp(RasConnection connection)
    {
        if (connection == null || isConnected || !string.Equals(connection.EntryName, entryName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        // The attempt was cancelled while the link came up: the link is not wanted.
        if (!isDialing || mainWindow.ConnectionState != ConnectionState.Connecting)
        {
            connection.HangUp();
            return;
        }
        isDialing = false;
        isConnected = true;
        isReconnecting = false;
        RetryCount = 0;
        connectionTimer.Stop();
        connectionHandle = connection.Handle;
        linkStatistics = connection.GetConnectionStatistics();
        Transport.In = linkStatistics.BytesReceived;
        Transport.Out = linkStatistics.BytesTransmitted;
        // The chart measures from the counters at connect time.
        mainWindow.BandwidthMonitor.ApplyUnitScale(CopyOf(Transport));
        mainWindow.UserProtocol = dialProtocol.ToString();
        mainWindow.Duration = linkStatistics.ConnectionDuration.ToString("hh\\:mm\\:ss");
        statusText = string.Format("Connected to {0}", serverName);
        mainWindow.ChatView.ShowMessage(statusText, false, true);
        mainWindow.AddConnectionLog(DateTime.Now.ToString() + " " + statusText);
        mainWindow.ConnectionState = ConnectionState.Connected;
        statusTimer.Start();
        // After a redial under the kill switch the block is lifted now that the tunnel is back.
        if (mainWindow.Settings.InternetCheck && mainWindow.Settings.RedialInternetCheck && mainWindow.ProtectionView.RouteDeleted)
        {
            mainWindow.ProtectionView.AddRoute(mainWindow);
        }
        if (IsConnectedChanged != null)
        {
            IsConnectedChanged(true);
        }
    }

    private void OnWatcherDisconnected(object sender, RasConnectionEventArgs e)
    {
        // Only a link that was up and was not hung up by Disconnect has dropped.
        if (e.Connection == null || !isConnected || isDisconnecting || !string.Equals(e.Connection.EntryName, entryName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        OnLinkDropped();
    }

    private void OnLinkDropped()
    {
        isConnected = false;
        connectionHandle = null;
        statusTimer.Stop();
        string message = string.Format("Connection lost to {0}", serverName);
        mainWindow.AddConnectionLog(DateTime.Now.ToString() + " " + message);
        if (mainWindow.Settings.InternetCheck)
        {
            // The kill switch cuts the Internet off: until the redial brings the tunnel back, or
            // until the user lifts it.
            mainWindow.ProtectionView.RouteDelete();
            if (mainWindow.Settings.RedialInternetCheck)
            {
                mainWindow.TrayIcon.BalloonTipText = "All your Internet activity has been stopped to protect your data, as per your settings preference we are trying to auto-reconnect. If you do not wish to wait please cancel reconnect and un-check \"Activate Internet Kill Switch\" under \"Settings\" tab.";
            }
            else
            {
                mainWindow.TrayIcon.BalloonTipText = "All your Internet activity has been stopped to protect your data. To resume Internet, close down all sensitive applications such as Browsers, File downloads etc and uncheck \"Activate Internet Kill Switch\" under \"Settings\" tab. Click here to do so.";
            }
            mainWindow.TrayIcon.ShowBalloonTip(2000);
        }
        if (Redial)
        {
            ContinueRedial(message);
            return;
        }
        mainWindow.ChatView.ShowMessage(string.Format("Connection lost to {0}. Consider reconnecting.", serverName), true, true);
        if (!mainWindow.Settings.InternetCheck)
        {
            mainWindow.TrayIcon.BalloonTipText = "Your connection to " + App.ProductName + " has lost. Consider reconnecting.";
            mainWindow.TrayIcon.ShowBalloonTip(2000);
        }
        SetDisconnected();
    }

    /// <summary>
    /// Schedules the next redial: it waits for a network (WatcherWorker), then ConnectTimeoutSeconds
    /// (ReconnectTimer), and takes the next port candidate. After MaxRetryCount redials it stops.
    /// </summary>
    private void ContinueRedial(string reason)
    {
        if (RetryCount >= MaxRetryCount)
        {
            isReconnecting = false;
            RetryCount = 0;
            mainWindow.ChatView.ShowMessage("Connection attempt timed out!", true, true);
            SetDisconnected();
            return;
        }
        mainWindow.ChatView.ShowMessageWithDetail(reason, true, true, string.Format("Redialing automatically in {0} seconds....", ConnectTimeoutSeconds));
        isReconnecting = true;
        RetryCount = RetryCount + 1;
        retryAttempt = (retryAttempt + 1) % portNumbers.Length;
        mainWindow.ConnectionState = ConnectionState.Connecting;
        if (!watcherWorker.IsBusy)
        {
            watcherWorker.RunWorkerAsync();
        }
    }

    private void OnWatcherWorkerDoWork(object sender, DoWorkEventArgs e)
    {
        // A redial is pointless while no network is up.
        while (!watcherWorker.CancellationPending && !NetworkInterface.GetIsNetworkAvailable())
        {
            Thread.Sleep(1000);
        }
        if (watcherWorker.CancellationPending)
        {
            e.Cancel = true;
        }
    }

    private void OnWatcherWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
        if (e.Cancelled || e.Error != null || !isReconnecting)
        {
            return;
        }
        reconnectTimer.Stop();
        reconnectTimer.Start();
    }

    private void OnReconnectTimerTick(object sender, EventArgs e)
    {
        reconnectTimer.Stop();
        if (!isReconnecting || mainWindow.ConnectionState != ConnectionState.Connecting)
        {
            isReconnecting = false;
            return;
        }
        // For Automatic the port candidate settles the tunnel type tried first; the entry is
        // rewritten with it before the dial.
        if (dialProtocol == ProtocolEnum.Automatic)
        {
            vpnStrategy = StrategyForPort(portNumbers[retryAttempt]);
        }
        pendingWrite = true;
        mainWindow.ChatView.ShowMessage(string.Format("Redialing {0} (attempt {1} of {2}) ...", serverName, RetryCount, MaxRetryCount), false, false);
        Dial();
    }

    /// <summary>
    /// Once a second while connected: the duration, and the link's byte counters for the speed
    /// chart.
    /// </summary>
    private void OnStatusTimerTick(object sender, EventArgs e)
    {
        if (connectionHandle == null)
        {
            return;
        }
        try
        {
            RasConnection connection = RasConnection.GetActiveConnectionByHandle(connectionHandle);
            if (connection == null)
            {
                return;
            }
            linkStatistics = connection.GetConnectionStatistics();
            mainWindow.Duration = linkStatistics.ConnectionDuration.ToString("hh\\:mm\\:ss");
            Transport.In = linkStatistics.BytesReceived;
            Transport.Out = linkStatistics.BytesTransmitted;
            SpeedChart speedChart = mainWindow.BandwidthMonitor;
            speedChart.RecordSample(CopyOf(Transport));
            if (speedChart.IsDirty)
            {
                mainWindow.ServerList.ApplyChartBounds(speedChart.CurrentSpeed);
            }
        }
        catch (RasException ex)
        {
            App.Log.Info("RAS link statistics failed: " + ex.Message);
        }
    }

    private static SeriesData CopyOf(SeriesData source)
    {
        SeriesData copy = new SeriesData();
        copy.In = source.In;
        copy.Out = source.Out;
        return copy;
    }

    /// <summary>
    /// Leaves the window Disconnected, with the link's fields reset.
    /// </summary>
    private void SetDisconnected()
    {
        isDialing = false;
        isConnected = false;
        isReconnecting = false;
        connectionHandle = null;
        statusTimer.Stop();
        connectionTimer.Stop();
        reconnectTimer.Stop();
        mainWindow.Ip = "-- N/A --";
        mainWindow.Location = "-- N/A --";
        mainWindow.Duration = "-- N/A --";
        mainWindow.UserProtocol = "";
        mainWindow.ConnectionState = ConnectionState.Disconnected;
        mainWindow.IsBusy = false;
        mainWindow.EnableGui();
        if (IsConnectedChanged != null)
        {
            IsConnectedChanged(false);
        }
    }

    private static bool IsServiceDisabled(string name)
    {
        try
        {
            using (ServiceController service = new ServiceController(name))
            {
                return service.StartType == ServiceStartMode.Disabled;
            }
        }
        catch (InvalidOperationException)
        {
            // Not installed: nothing to enable.
            return false;
        }
    }

    private void StartServiceRepair()
    {
        // One repair at a time.
        if (isServiceCheckRunning || serviceWorker.IsBusy)
        {
            return;
        }
        isServiceCheckRunning = true;
        serviceWorker.RunWorkerAsync();
    }

    private void OnServiceWorkerDoWork(object sender, DoWorkEventArgs e)
    {
        bool enabled = EnableService("RasMan", enableRasMan, failEnableRasMan);
        enabled = EnableService("RasAuto", enableRasAuto, failEnableRasAuto) && enabled;
        enabled = EnableService("TapiSrv", enableTapiSrv, failEnableTapiSrv) && enabled;
        // Telephony first: RasMan depends on it. Dialling needs RasMan only, so a RasAuto that does
        // not start is reported but does not fail the repair.
        bool started = StartService("TapiSrv", startTapiSrv, failStartTapiSrv);
        started = StartService("RasMan", startRasMan, failStartRasMan) && started;
        StartService("RasAuto", startRasAuto, failStartRasAuto);
        e.Result = enabled && started;
    }

    private void OnServiceWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
        isServiceCheckRunning = false;
        if (e.Error == null && (bool)e.Result)
        {
            repairSucceeded();
        }
        else
        {
            repairFailed();
        }
    }

    /// <summary>
    /// Sets a disabled service to start on demand with "sc config", as the program runs netsh and
    /// route. Runs on serviceWorker.
    /// </summary>
    private bool EnableService(string name, Action announce, Action fail)
    {
        if (!IsServiceDisabled(name))
        {
            return true;
        }
        Report(announce);
        try
        {
            Process process = new Process();
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.FileName = "sc";
            process.StartInfo.Arguments = "config " + name + " start= demand";
            process.Start();
            process.WaitForExit();
            int exitCode = process.ExitCode;
            process.Close();
            if (exitCode == 0)
            {
                return true;
            }
            // 5 is "access denied": only an elevated program may change a service.
            Report(exitCode == 5 ? new Action(enableFailed) : fail);
        }
        catch (Win32Exception)
        {
            Report(fail);
        }
        return false;
    }

    /// <summary>
    /// Starts a service that is not running and waits for it. Runs on serviceWorker.
    /// </summary>
    private bool StartService(string name, Action announce, Action fail)
    {
        try
        {
            using (ServiceController service = new ServiceController(name))
            {
                if (service.Status == ServiceControllerStatus.Running)
                {
                    return true;
                }
                Report(announce);
                if (service.Status == ServiceControllerStatus.Stopped)
                {
                    service.Start();
                }
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(ConnectTimeoutSeconds));
                return true;
            }
        }
        catch (InvalidOperationException)
        {
        }
        catch (System.ServiceProcess.TimeoutException)
        {
        }
        Report(fail);
        return false;
    }

    /// <summary>
    /// Shows a step of the repair in the chat view, on the window's thread.
    /// </summary>
    private void Report(Action message)
    {
        synchronizer.Invoke(message, new object[0]);
    }
}
