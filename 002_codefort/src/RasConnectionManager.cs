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

    public ProtocolEnum Protocol = ProtocolEnum.UDP;
    /// <summary>
    /// Seconds allowed for one connection attempt.
    /// </summary>
    public const int ConnectTimeoutSeconds = 30;
    /// <summary>
    /// Upper bound on retries for one connect request.
    /// </summary>
    public const int RetryCount = 5;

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
    /// The enable and disable helpers below only post a status line. Each pair reports the attempt
    /// and the failure for one Windows service, and the same false, true arguments are passed every
    /// time.
    /// </summary>
    private void enableRasldm()
    {
        mainWindow.ChatView.asp("Enabling Remote Access Connection Manger Service", false, true);
    }
    private void disableRasldm()
    {
        mainWindow.ChatView.asp("Unable to enable Remote Access Connection Manger Service.", false, true);
    }
    private void enableRasautoankm()
    {
        mainWindow.ChatView.asp("Enabling Remote Access Auto Connection Manger Service.", false, true);
    }
    private void disableRasautoankm()
    {
        mainWindow.ChatView.asp("Unable to enable Remote Access Auto Connection Manger Service.", false, true);
    }
    private void enableTapisrv()
    {
        mainWindow.ChatView.asp("Enabling Telephony Service", false, true);
    }
    private void disableTapisrv()
    {
        mainWindow.ChatView.asp("Unable to enable Telephony Service.", false, true);
    }

    /// <summary>
    /// Start messages mirror the enable messages above, covering the service start step after its
    /// startup mode is set.
    /// </summary>
    private void startRasldm()
    {
        mainWindow.ChatView.asp("Starting Remote Access Connection Manger Service", false, true);
    }
    private void failstartRasldm()
    {
        mainWindow.ChatView.asp("Unable to start Remote Access Connection Manger Service.", false, true);
    }
    private void startRasautoankm()
    {
        mainWindow.ChatView.asp("Starting Remote Access Auto Connection Manger Service.", false, true);
    }
    private void failstartRasautoankm()
    {
        mainWindow.ChatView.asp("Unable to start Remote Access Auto Connection Manger Service.", false, true);
    }
    private void startTapisrv()
    {
        mainWindow.ChatView.asp("Starting Telephony Service", false, true);
    }
    private void failstartTapisrv()
    {
        mainWindow.ChatView.asp("Unable to start Telephony Service.", false, true);
    }

    /// <summary>
    /// Shown when a service could not be enabled, pointing the user to administrator rights.
    /// </summary>
    private void failedErr()
    {
        mainWindow.ChatView.asp("Unable to enable service. Please re-start as admin and try again. If problem persists contact our support.", false, true);
    }

    /// <summary>
    /// Reports the outcome of the repair attempt. Both messages end the check with a next step for
    /// the user.
    /// </summary>
    private void suErr()
    {
        mainWindow.ChatView.asp("Problem reolved. Please try to connect again.", false, true);
    }
    private void ufaiErr()
    {
        mainWindow.ChatView.asp("Problem not reolved. Use either TCP or UDP protocols to connect, or contact our support to manually resolve the issue.", false, true);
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
            // Each report returns early without a message when i.akf() is true.
            if (i.akf())
                return;
            Controller.ChatView.asp("Your RAS phonebook seems to be missing. Also your PPP adapters are not installed. Restart the application with administrator right or Try Connecting with UDP or TCP protocols.", false, true);
        }

        public void ReportInaccessiblePhoneBook()
        {
            if (i.akf())
                return;
            Controller.ChatView.asp("Your RAS phonebook seems to be missing or inaccessible. Restart the application with administrator right or Try Connecting with UDP or TCP protocols.", false, true);
        }

        public void ReportUnidentifiedPppAdapters()
        {
            if (i.akf())
                return;
            Controller.ChatView.asp("Your PPP adapters were not identified. Restart the application with administrator right or Try Connecting with UDP or TCP protocols.", false, true);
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
}
