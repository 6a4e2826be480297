/*
 * This is the main window of a VPN client. It holds the connection, OpenVPN, split-tunnel and
 * encryption state in dependency properties, and their change callbacks raise this window's
 * events. The constructor reads the shared AppSettings from the application resources, wires the
 * handlers and builds the tray icon, timers and background workers. Once the window has loaded, it
 * starts the always-on timers and the start-up downloads. Every WebEndpoints reply comes back
 * through WebEndpoints_DataReceived and is routed by URL, and the first server list of a run
 * restores the last server and may auto-connect. Each ConnectionState change then drives the tray
 * icon, button texts, timers and NAT check, in the order the handlers were subscribed.
 */
using miralio.App_Code;
using IniParser;
using IniParser.Model;
using log4net;
using Microsoft.Research.DynamicDataDisplay;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;


namespace ___codefort
{
	public sealed partial class MainWindow : Window, IComponentConnector
	{
		/// <summary>
		/// Maps the stored encryption text to EncryptionValue, ignoring case, and an empty text
		/// maps to Default. Any other text leaves the current value as it is. The text is read from
		/// a new AppSettings instance, not from the Settings field, and the result is written to
		/// the application's main window rather than to this instance.
		/// </summary>
		public void Encryption()
		{
			AppSettings appSettings = new AppSettings();
			MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
			if (string.Compare(appSettings.EncryptionState.ToLower(), "Fast Internet Mode (Encryption disabled)".ToLower()) == 0)
			{
				mainWindow.EncryptionValue = EncryptionValue.Option1;
			}
			else if (string.Compare(appSettings.EncryptionState.ToLower(), "Best of both Worlds Mode (128 bit encryption)".ToLower()) == 0)
			{
				mainWindow.EncryptionValue = EncryptionValue.Option2;
			}
			else if (string.Compare(appSettings.EncryptionState.ToLower(), "High Security Mode (256 bit encryption)".ToLower()) == 0)
			{
				mainWindow.EncryptionValue = EncryptionValue.Option3;
			}
			else if (string.Compare(appSettings.EncryptionState, "") == 0)
			{
				mainWindow.EncryptionValue = EncryptionValue.Default;
			}
		}

		/// <summary>
		/// Display names for the selectable protocols, filled once in the constructor and exposed
		/// read-only through Protocols.
		/// </summary>
		private Dictionary<ProtocolEnum, string> protocols;

		/// <summary>
		/// Attached bool property, false by default, registered in the static constructor.
		/// </summary>
		public static readonly DependencyProperty ShowHideMyControlProperty;

		public static void SetShowHideMyControl(DependencyObject self, bool value)
		{
			self.SetValue(ShowHideMyControlProperty, value);
		}

		public static bool GetShowHideMyControl(DependencyObject self)
		{
			return (bool)self.GetValue(ShowHideMyControlProperty);
		}

		/// <summary>
		/// log4net logger for this type. Version-check and download failures go here, while most
		/// other messages go through miralio.App.Log.
		/// </summary>
		private static readonly ILog log;

		/// <summary>
		/// Created in CreateTrayIcon. Other methods reach the first two context-menu items by index
		/// (0 is Hide/Open, 1 is Connect/Disconnect), so the menu order has to stay as it is built
		/// there.
		/// </summary>
		private System.Windows.Forms.NotifyIcon trayIcon;

		/// <summary>
		/// Handles RAS connections. It is given this window and OnDedicatedConnectResult, which it
		/// calls with the outcome of a connect.
		/// </summary>
		public RasConnectionManager Navigation;

		private LatencyChart latencyChart;

		/// <summary>
		/// One-second tick that animates the tray icon while connecting and updates the duration
		/// and traffic while connected.
		/// </summary>
		private DispatcherTimer connectionTimer;

		/// <summary>
		/// Five-minute tick that refreshes the public IP location.
		/// </summary>
		private DispatcherTimer statusTimer;

		/// <summary>
		/// Thirty-second, one-shot timer that opens the info popup after a connect.
		/// </summary>
		private DispatcherTimer popupTimer;

		private SpeedChart speedChart;

		public AppSettings Settings;

		private RedialTimerState redialState;

		/// <summary>
		/// Reports whether the Internet is reachable and checks for newer client versions, the
		/// latter on versionWorker's thread.
		/// </summary>
		public NetworkMonitor UpdateChecker;

		private DispatcherTimer reconnectTimer;

		/// <summary>
		/// Set once the internet check has seen a working connection and requested the IP location.
		/// Nothing in this file resets it, so that request goes out once per run from the timer.
		/// </summary>
		public bool IsPopupOpen;

		private Stream[] iconStreams;

		/// <summary>
		/// The icon currently shown in the tray; set by LoadIcons and then advanced frame by frame
		/// during the connecting animation.
		/// </summary>
		private System.Drawing.Icon currentIcon;

		/// <summary>
		/// Animation frames, filled by LoadIcons from the seven embedded icons.
		/// </summary>
		private System.Drawing.Icon[] trayIcons;

		/// <summary>
		/// Written on updateWorker's thread and copied into UpdateString only in the completion
		/// handler, which runs on the UI thread.
		/// </summary>
		private string updateText;

		/// <summary>
		/// Written on corporatesWorker's thread, then published to CorporatesString on completion.
		/// </summary>
		private string corporatesText;

		private BackgroundWorker corporatesWorker;

		private BackgroundWorker natWorker;

		/// <summary>
		/// OpenVPN controller; the Exit menu uses it to disconnect when the OpenVPN tunnel is up.
		/// </summary>
		public VpnController Reconnector;

		private BackgroundWorker updateWorker;

		/// <summary>
		/// Copied from Settings when a connection comes up, so that the NAT worker thread reads a
		/// plain field instead of the settings object.
		/// </summary>
		private string Username;

		/// <summary>
		/// Last raw reply of the NAT check. It stays null until a request succeeds, and a failed
		/// request keeps the previous reply.
		/// </summary>
		private string natStatusResponse;

		private BackgroundWorker versionWorker;

		public NetworkInterface[] NetworkInterfaces;

		public int AdapterCount;

		public int AdapterIndex;

		/// <summary>
		/// The adapter whose IPv4 byte counters the connection timer samples; it must be non-null
		/// for the duration and the traffic to update.
		/// </summary>
		public NetworkInterface ActiveAdapter;

		/// <summary>
		/// Reset and refreshed on each change to Connected or Disconnected in UpdateConnectionUi.
		/// </summary>
		public DisconnectService overlayController;

		/// <summary>
		/// All of these are registered in the static constructor. Only ConnectionState,
		/// SplitStatus, EncryptionValue, Enc and OVPNConnectionState have change callbacks that
		/// raise events.
		/// </summary>
		public static readonly DependencyProperty PrimaryTextProperty;

		public static readonly DependencyProperty SecondaryTextProperty;

		public static readonly DependencyProperty DurationProperty;

		public static readonly DependencyProperty TabItemHeaderTextProperty;

		public static readonly DependencyProperty TabSubItemHeaderTextProperty;

		public static readonly DependencyProperty UserProtocolProperty;

		public static readonly DependencyProperty MalwareStatusProperty;

		public static readonly DependencyProperty OpenVpnIpProperty;

		public static readonly DependencyProperty NatStatusProperty;

		public static readonly DependencyProperty NatStateProperty;

		/// <summary>
		/// Enabled and Disabled are kept as opposites only by the IsConnectControlsEnabled setter.
		/// Setting IsConnectControlsDisabled alone does not touch Enabled.
		/// </summary>
		public static readonly DependencyProperty IsConnectControlsEnabledProperty;

		public static readonly DependencyProperty IsConnectControlsDisabledProperty;

		public static readonly DependencyProperty SelectedProtocolProperty;

		public static readonly DependencyProperty SelectedServerProperty;

		public static readonly DependencyProperty ConnectionLogsProperty;

		public static readonly DependencyProperty ConnectionStateProperty;

		public static readonly DependencyProperty StopStateProperty;

		public static readonly DependencyProperty InternetInactivityPopupProperty;

		public static readonly DependencyProperty SplitStatusProperty;

		public static readonly DependencyProperty EncryptionValueProperty;

		public static readonly DependencyProperty EncProperty;

		public static readonly DependencyProperty MinutesProperty;

		public static readonly DependencyProperty CountryCountProperty;

		public static readonly DependencyProperty OpenVpnSleepStateProperty;

		public static readonly DependencyProperty CountryStringProperty;

		public static readonly DependencyProperty UpdateStringProperty;

		public static readonly DependencyProperty CorporatesStringProperty;

		public static readonly DependencyProperty ConnectPressTabIdProperty;

		public static readonly DependencyProperty OvpnConnectionStateProperty;

		/// <summary>
		/// The attached variants store their values on other UI elements, separately from the
		/// window's own properties, and have no change callbacks.
		/// </summary>
		public static readonly DependencyProperty ConnectionStateAttachedProperty;

		public static readonly DependencyProperty EncryptionStateAttachedProperty;

		public static readonly DependencyProperty EncStateAttachedProperty;

		public static readonly DependencyProperty SplitStateAttachedProperty;

		public static readonly DependencyProperty DnsIpProperty;

		public static readonly DependencyProperty ForceEncProperty;

		/// <summary>
		/// Backing delegates of the custom events below. The static property-changed callbacks
		/// invoke them with EventArgs.Empty, so handlers read the new value from the property
		/// itself.
		/// </summary>
		private ConnectionStateChangedHandler connectionStateChanged;

		private SplitStateChangedHandler splitStateChanged;

		private EncryptionStateChangedHandler encryptionStateChanged;

		private EncStateChangedHandler encStateChanged;

		private OVPNConnectionStateChangedHandler ovpnConnectionStateChanged;

		private SelectedServerChangedHandler selectedServerChanged;

		/// <summary>
		/// Blocks tab switching in MainTabs_SelectionChanged; cleared whenever the state becomes
		/// Connected or Disconnected.
		/// </summary>
		public bool IsConnectingPopupShown;

		/// <summary>
		/// Set by the Exit menu so that the Closing handler skips the "still running" balloon.
		/// </summary>
		public bool IsClosingAllowed;

		/// <summary>
		/// Captured from Settings once, at construction; later changes to the setting do not affect
		/// this run's auto-connect.
		/// </summary>
		private bool isAutoConnect;

		/// <summary>
		/// Set in MainWindow_Loaded when auto-connect cannot go ahead; OnServerListReceived then
		/// skips the automatic connect.
		/// </summary>
		public bool IsExitConfirmed;

		/// <summary>
		/// The tab to go back to when a tab change is refused during connecting.
		/// </summary>
		private int previousTabIndex;

		private DateTime lastChecked;

		private bool isBusy;

		/// <summary>
		/// Bit 2 is set by ShowGettingStartedBanner. ResetChatPanel and ResetChatState keep only
		/// bit 1, and turn a result of 0 into 255. For example, 3 becomes 1 and 2 becomes 0, which
		/// is then stored as 255.
		/// </summary>
		private byte stateFlags;

		private string statusMessage;

		private string connectionMessage;

		private bool isShuttingDown;

		private bool isExitDeclined;

		public DateTime LastChecked
		{
			get
			{
				return lastChecked;
			}
			set
			{
				lastChecked = value;
			}
		}

		public bool IsBusy
		{
			get
			{
				return isBusy;
			}
			set
			{
				isBusy = value;
			}
		}

		public DispatcherTimer ConnectionTimer
		{
			get
			{
				return connectionTimer;
			}
			set
			{
				connectionTimer = value;
			}
		}

		public byte StateFlags
		{
			get
			{
				return stateFlags;
			}
			set
			{
				stateFlags = value;
			}
		}

		public string StatusMessage
		{
			get
			{
				return statusMessage;
			}
			set
			{
				statusMessage = value;
			}
		}

		public string ConnectionMessage
		{
			get
			{
				return connectionMessage;
			}
			set
			{
				connectionMessage = value;
			}
		}

		/// <summary>
		/// Read-only from outside; the timer itself is created in CreateTimers.
		/// </summary>
		public DispatcherTimer PopupTimer
		{
			get
			{
				return popupTimer;
			}
		}

		public bool IsShuttingDown
		{
			get
			{
				return isShuttingDown;
			}
			set
			{
				isShuttingDown = value;
			}
		}

		public bool IsExitDeclined
		{
			get
			{
				return isExitDeclined;
			}
			set
			{
				isExitDeclined = value;
			}
		}

		/// <summary>
		/// Navigator and CurrentNavigator both expose the same Navigation field.
		/// </summary>
		public RasConnectionManager Navigator
		{
			get
			{
				return Navigation;
			}
			set
			{
				Navigation = value;
			}
		}

		public Dictionary<ProtocolEnum, string> Protocols
		{
			get
			{
				return protocols;
			}
		}

		public RedialTimerState RedialState
		{
			get
			{
				return redialState;
			}
		}

		public System.Windows.Forms.NotifyIcon TrayIcon
		{
			get
			{
				return trayIcon;
			}
			set
			{
				trayIcon = value;
			}
		}

		public LatencyChart LatencyChart
		{
			get
			{
				return latencyChart;
			}
			set
			{
				latencyChart = value;
			}
		}

		public SpeedChart BandwidthMonitor
		{
			get
			{
				return speedChart;
			}
		}

		public AppSettings AppSettings
		{
			get
			{
				return Settings;
			}
		}

		public RasConnectionManager CurrentNavigator
		{
			get
			{
				return Navigation;
			}
		}

		private string ip;

		private string location;

		/// <summary>
		/// The public IP and its location; the status line (CountryText) shows them whenever they change.
		/// </summary>
		public string Ip
		{
			get
			{
				return ip;
			}
			set
			{
				ip = value;
				ShowIpLocation();
			}
		}

		public string Location
		{
			get
			{
				return location;
			}
			set
			{
				location = value;
				ShowIpLocation();
			}
		}

		/// <summary>
		/// CountryText is a XAML field and is null until InitializeComponent has run, hence the
		/// check. The text is "location (ip)". A part that is still unset prints as empty, so an IP
		/// alone gives " (ip)".
		/// </summary>
		private void ShowIpLocation()
		{
			if (CountryText != null)
			{
				CountryText.Text = string.Format("{0} ({1})", location, ip);
			}
		}

		/// <summary>
		/// Starts as "-- N/A --" and gets hh:mm:ss from the connection timer only while OpenVPN is
		/// connected.
		/// </summary>
		public string Duration
		{
			get
			{
				return (string)GetValue(DurationProperty);
			}
			set
			{
				SetValue(DurationProperty, value);
			}
		}

		/// <summary>
		/// The lower-case CLR names match the names registered for these properties, which XAML
		/// bindings look up, so they have to change together.
		/// </summary>
		public string tabItemHeadertext
		{
			get
			{
				return (string)GetValue(TabItemHeaderTextProperty);
			}
			set
			{
				SetValue(TabItemHeaderTextProperty, value);
			}
		}

		public string tabSubItemHeadertext
		{
			get
			{
				return (string)GetValue(TabSubItemHeaderTextProperty);
			}
			set
			{
				SetValue(TabSubItemHeaderTextProperty, value);
			}
		}

		public string UserProtocol
		{
			get
			{
				return (string)GetValue(UserProtocolProperty);
			}
			set
			{
				SetValue(UserProtocolProperty, value);
			}
		}

		public string MalwareStatus
		{
			get
			{
				return (string)GetValue(MalwareStatusProperty);
			}
			set
			{
				SetValue(MalwareStatusProperty, value);
			}
		}

		public string OpenVPNIP
		{
			get
			{
				return (string)GetValue(OpenVpnIpProperty);
			}
			set
			{
				SetValue(OpenVpnIpProperty, value);
			}
		}

		public string NATStatus
		{
			get
			{
				return (string)GetValue(NatStatusProperty);
			}
			set
			{
				SetValue(NatStatusProperty, value);
			}
		}

		/// <summary>
		/// True when the NAT check replied "1" or a boolean true; see NatWorker_RunWorkerCompleted.
		/// </summary>
		public bool NATState
		{
			get
			{
				return (bool)GetValue(NatStateProperty);
			}
			set
			{
				SetValue(NatStateProperty, value);
			}
		}

		/// <summary>
		/// Newest entry first, because AddConnectionLog inserts at index 0.
		/// </summary>
		public ObservableCollection<string> ConnectionLogs
		{
			get
			{
				return (ObservableCollection<string>)GetValue(ConnectionLogsProperty);
			}
			set
			{
				SetValue(ConnectionLogsProperty, value);
			}
		}

		/// <summary>
		/// Setting this runs OnConnectionStatePropertyChanged and so the ConnectionStateChanged
		/// handlers. WPF calls the callback only when the value really changes, so setting the same
		/// state again reruns nothing.
		/// </summary>
		public ConnectionState ConnectionState
		{
			get
			{
				return (ConnectionState)GetValue(ConnectionStateProperty);
			}
			set
			{
				SetValue(ConnectionStateProperty, value);
			}
		}

		public bool StopState
		{
			get
			{
				return (bool)GetValue(StopStateProperty);
			}
			set
			{
				SetValue(StopStateProperty, value);
			}
		}

		public bool InternetInactivityPOPUP
		{
			get
			{
				return (bool)GetValue(InternetInactivityPopupProperty);
			}
			set
			{
				SetValue(InternetInactivityPopupProperty, value);
			}
		}

		public SplitStatus SplitStatus
		{
			get
			{
				return (SplitStatus)GetValue(SplitStatusProperty);
			}
			set
			{
				SetValue(SplitStatusProperty, value);
			}
		}

		public EncryptionValue EncryptionValue
		{
			get
			{
				return (EncryptionValue)GetValue(EncryptionValueProperty);
			}
			set
			{
				SetValue(EncryptionValueProperty, value);
			}
		}

		public Enc Enc
		{
			get
			{
				return (Enc)GetValue(EncProperty);
			}
			set
			{
				SetValue(EncProperty, value);
			}
		}

		public int Minutes
		{
			get
			{
				return (int)GetValue(MinutesProperty);
			}
			set
			{
				SetValue(MinutesProperty, value);
			}
		}

		public int CountryCount
		{
			get
			{
				return (int)GetValue(CountryCountProperty);
			}
			set
			{
				SetValue(CountryCountProperty, value);
			}
		}

		public int OpenVPNSleepState
		{
			get
			{
				return (int)GetValue(OpenVpnSleepStateProperty);
			}
			set
			{
				SetValue(OpenVpnSleepStateProperty, value);
			}
		}

		public string CountryString
		{
			get
			{
				return (string)GetValue(CountryStringProperty);
			}
			set
			{
				SetValue(CountryStringProperty, value);
			}
		}

		public string UpdateString
		{
			get
			{
				return (string)GetValue(UpdateStringProperty);
			}
			set
			{
				SetValue(UpdateStringProperty, value);
			}
		}

		public string CorporatesString
		{
			get
			{
				return (string)GetValue(CorporatesStringProperty);
			}
			set
			{
				SetValue(CorporatesStringProperty, value);
			}
		}

		public int ConnectPressTabID
		{
			get
			{
				return (int)GetValue(ConnectPressTabIdProperty);
			}
			set
			{
				SetValue(ConnectPressTabIdProperty, value);
			}
		}

		public OVPNConnectionState OVPNConnectionState
		{
			get
			{
				return (OVPNConnectionState)GetValue(OvpnConnectionStateProperty);
			}
			set
			{
				SetValue(OvpnConnectionStateProperty, value);
			}
		}

		public string DnsIP
		{
			get
			{
				return (string)GetValue(DnsIpProperty);
			}
			set
			{
				SetValue(DnsIpProperty, value);
			}
		}

		public string Force_ENC
		{
			get
			{
				return (string)GetValue(ForceEncProperty);
			}
			set
			{
				SetValue(ForceEncProperty, value);
			}
		}

		/// <summary>
		/// Writes both properties so bindings on either one stay opposite. Bindings that write
		/// through the dependency property bypass this setter and update only Enabled.
		/// </summary>
		public bool IsConnectControlsEnabled
		{
			get
			{
				return (bool)GetValue(IsConnectControlsEnabledProperty);
			}
			set
			{
				SetValue(IsConnectControlsEnabledProperty, value);
				SetValue(IsConnectControlsDisabledProperty, !value);
			}
		}

		public bool IsConnectControlsDisabled
		{
			get
			{
				return (bool)GetValue(IsConnectControlsDisabledProperty);
			}
			set
			{
				SetValue(IsConnectControlsDisabledProperty, value);
			}
		}

		public ProtocolEnum SelectedProtocol
		{
			get
			{
				return (ProtocolEnum)GetValue(SelectedProtocolProperty);
			}
			set
			{
				SetValue(SelectedProtocolProperty, value);
			}
		}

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

		public event ConnectionStateChangedHandler ConnectionStateChanged
		{
			add
			{
				connectionStateChanged += value;
			}
			remove
			{
				connectionStateChanged -= value;
			}
		}

		public event SplitStateChangedHandler SplitStateChanged
		{
			add
			{
				splitStateChanged += value;
			}
			remove
			{
				splitStateChanged -= value;
			}
		}

		public event EncryptionStateChangedHandler EncryptionStateChanged
		{
			add
			{
				encryptionStateChanged += value;
			}
			remove
			{
				encryptionStateChanged -= value;
			}
		}

		public event EncStateChangedHandler EncStateChanged
		{
			add
			{
				encStateChanged += value;
			}
			remove
			{
				encStateChanged -= value;
			}
		}

		public event OVPNConnectionStateChangedHandler OvpnConnectionStateChanged
		{
			add
			{
				ovpnConnectionStateChanged += value;
			}
			remove
			{
				ovpnConnectionStateChanged -= value;
			}
		}

		/// <summary>
		/// Casts the sender to MainWindow and copies the delegate to a local before invoking it. If
		/// the sender is not a MainWindow, or nobody is subscribed, nothing happens.
		/// </summary>
		private static void OnConnectionStatePropertyChanged(DependencyObject e, DependencyPropertyChangedEventArgs m)
		{
			MainWindow mainWindow;
			ConnectionStateChangedHandler connectionStateChangedHandler;
			if (((mainWindow = (e as MainWindow)) != null) && ((connectionStateChangedHandler = mainWindow.connectionStateChanged) != null))
			{
				connectionStateChangedHandler.Invoke(mainWindow, EventArgs.Empty);
			}
		}

		private static void OnSplitStatePropertyChanged(DependencyObject e, DependencyPropertyChangedEventArgs m)
		{
			MainWindow mainWindow;
			SplitStateChangedHandler splitStateChangedHandler;
			if (((mainWindow = (e as MainWindow)) != null) && ((splitStateChangedHandler = mainWindow.splitStateChanged) != null))
			{
				splitStateChangedHandler.Invoke(mainWindow, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Attached setters and getters store the state on any UIElement; this window's own
		/// properties are unaffected.
		/// </summary>
		public static void SetConnectionStateAttached(UIElement element, ConnectionState value)
		{
			element.SetValue(ConnectionStateAttachedProperty, value);
		}

		private static void OnEncryptionStatePropertyChanged(DependencyObject e, DependencyPropertyChangedEventArgs m)
		{
			MainWindow mainWindow;
			EncryptionStateChangedHandler encryptionStateChangedHandler;
			if (((mainWindow = (e as MainWindow)) != null) && ((encryptionStateChangedHandler = mainWindow.encryptionStateChanged) != null))
			{
				encryptionStateChangedHandler.Invoke(mainWindow, EventArgs.Empty);
			}
		}

		public static ConnectionState GetConnectionStateAttached(UIElement element)
		{
			return (ConnectionState)element.GetValue(ConnectionStateAttachedProperty);
		}

		private static void OnEncStatePropertyChanged(DependencyObject e, DependencyPropertyChangedEventArgs m)
		{
			MainWindow mainWindow;
			EncStateChangedHandler encStateChangedHandler;
			if (((mainWindow = (e as MainWindow)) != null) && ((encStateChangedHandler = mainWindow.encStateChanged) != null))
			{
				encStateChangedHandler.Invoke(mainWindow, EventArgs.Empty);
			}
		}

		public static void SetSplitStateAttached(UIElement element, SplitStatus value)
		{
			element.SetValue(SplitStateAttachedProperty, value);
		}

		public static SplitStatus GetSplitStateAttached(UIElement element)
		{
			return (SplitStatus)element.GetValue(SplitStateAttachedProperty);
		}

		public event SelectedServerChangedHandler SelectedServerChanged
		{
			add
			{
				selectedServerChanged += value;
			}
			remove
			{
				selectedServerChanged -= value;
			}
		}

		public static void SetEncryptionStateAttached(UIElement element, EncryptionValue value)
		{
			element.SetValue(EncryptionStateAttachedProperty, value);
		}

		private static void OnOvpnConnectionStatePropertyChanged(DependencyObject e, DependencyPropertyChangedEventArgs m)
		{
			MainWindow mainWindow;
			OVPNConnectionStateChangedHandler oVPNConnectionStateChangedHandler;
			if (((mainWindow = (e as MainWindow)) != null) && ((oVPNConnectionStateChangedHandler = mainWindow.ovpnConnectionStateChanged) != null))
			{
				oVPNConnectionStateChangedHandler.Invoke(mainWindow, EventArgs.Empty);
			}
		}

		public static EncryptionValue GetEncryptionStateAttached(UIElement element)
		{
			return (EncryptionValue)element.GetValue(EncryptionStateAttachedProperty);
		}

		public static void SetEncStateAttached(UIElement element, Enc value)
		{
			element.SetValue(EncStateAttachedProperty, value);
		}

		public static Enc GetEncStateAttached(UIElement element)
		{
			return (Enc)element.GetValue(EncStateAttachedProperty);
		}

		/// <summary>
		/// Carries the newly chosen server to SelectedServerChanged handlers.
		/// </summary>
		public sealed class SelectedServerEventArgs : EventArgs
		{
			public readonly ServerEntry SelectedServer;

			public SelectedServerEventArgs(ServerEntry selectedServer)
			{
				SelectedServer = selectedServer;
			}
		}

		public delegate void ConnectionStateChangedHandler(object sender, EventArgs e);

		public delegate void SplitStateChangedHandler(object sender, EventArgs e);

		public delegate void EncryptionStateChangedHandler(object sender, EventArgs e);

		public delegate void EncStateChangedHandler(object sender, EventArgs e);

		public delegate void OVPNConnectionStateChangedHandler(object sender, EventArgs e);

		public delegate void SelectedServerChangedHandler(object sender, SelectedServerEventArgs e);

		/// <summary>
		/// Restores the server and protocol of the last successful connection. A positive
		/// SuccessServerId is looked up; if found, its saved protocol is used when the server
		/// supports it, otherwise the server's default. If not found, Countries[1] is chosen with
		/// protocol None. A negative id picks Countries[1] with Automatic. An id of 0 picks
		/// Countries[0] with Automatic, unless a dedicated server is configured.
		/// </summary>
		public void ApplyDefaultSelection()
		{
			// Cleared first so that a branch choosing no protocol leaves None and the ServerList
			// update at the end is skipped.
			SelectedProtocol = ProtocolEnum.None;
			if (Settings.SuccessServerId > 0)
			{
				ServerEntry server = ServerLookup.FindById<ServerEntry>(ServerList.Countries, Settings.SuccessServerId);
				if (server != null)
				{
					SelectedServer = server;
					if (server.SupportsProtocol(Settings.SuccessServerProtocol))
					{
						SelectedProtocol = Settings.SuccessServerProtocol;
					}
					else
					{
						SelectedProtocol = SelectedServer.GetDefaultProtocol();
					}
				}
				else if (ServerList.Countries.Count > 1)
				{
					// With protocol None this server appears in SelectedServer only; the check at
					// the end keeps ServerList unchanged.
					SelectedServer = ServerList.Countries[1];
					SelectedProtocol = ProtocolEnum.None;
				}
			}
			else if (Settings.SuccessServerId != 0)
			{
				if (ServerList.Countries.Count > 1)
				{
					SelectedServer = ServerList.Countries[1];
					SelectedProtocol = ProtocolEnum.Automatic;
				}
			}
			else if (string.IsNullOrEmpty(Settings.DedicatedServer))
			{
				SelectedServer = ServerList.Countries[0];
				SelectedProtocol = ProtocolEnum.Automatic;
			}
			else
			{
				// A dedicated server gets one protocol entry: L2TP with the shared key in Host
				// when a key exists, otherwise None with an empty host, always on port 1. It is
				// registered with id 0, using the server string as both name and URL.
				Collection<Protocol> protocolList = new Collection<Protocol>();
				Protocol protocol = new Protocol();
				protocol.Name = !string.IsNullOrEmpty(Settings.DedicatedSharedKey) ? ProtocolEnum.L2TP : ProtocolEnum.None;
				protocol.Host = string.IsNullOrEmpty(Settings.DedicatedSharedKey) ? "" : Settings.DedicatedSharedKey;
				protocol.Port = 1;
				protocolList.Add(protocol);
				ConnectionView.ServerService.SetDedicatedServer(0, Settings.DedicatedServer, Settings.DedicatedServer, protocolList);
				ConnectionView.ServerService.DedicatedServerSharedKey = Settings.DedicatedSharedKey;
				ServerList.AddCountry(ConnectionView.ServerService.DedicatedServer);
				SelectedServer = ConnectionView.ServerService.DedicatedServer;
				// SSTP and Automatic are kept as saved. Any other protocol becomes L2TP when there
				// is a shared key, otherwise PPTP.
				if (Settings.SuccessServerProtocol == ProtocolEnum.SSTP)
				{
					SelectedProtocol = ProtocolEnum.SSTP;
				}
				else if (Settings.SuccessServerProtocol == ProtocolEnum.Automatic)
				{
					SelectedProtocol = ProtocolEnum.Automatic;
				}
				else
				{
					SelectedProtocol = (!string.IsNullOrEmpty(Settings.DedicatedSharedKey)) ? ProtocolEnum.L2TP : ProtocolEnum.PPTP;
				}
			}
			// Only a complete choice (a server and a protocol other than None) is pushed to the
			// ServerList control.
			if (SelectedServer != null && SelectedProtocol != ProtocolEnum.None)
			{
				ServerList.SelectedCountry = SelectedServer;
				ServerList.SelectedProtocol = (int)SelectedProtocol;
			}
		}

		/// <summary>
		/// Switches to the first tab and shows the local Getting Started page in a new browser
		/// control each time it is called, then sets bit 2 of StateFlags.
		/// </summary>
		public void ShowGettingStartedBanner()
		{
			MainTabs.SelectedIndex = 0;
			// CodeBase is a file URI. GetDirectoryName turns it into "file:\" followed by the
			// folder, and Substring(6) strips that prefix to leave a plain path.
			string appFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase).Substring(6);
			string bannerPath = Path.Combine(appFolder, "Banners\\GettingStarted\\index.html");
			LiveChatHost.ChatEngine = new ExtendedWebBrowser();
			LiveChatHost.ChatEngine.Name = "LiveChatWebBrowser";
			LiveChatHost.ChatEngine.ScriptErrorsSuppressed = true;
			LiveChatHost.ChatEngine.Navigate(bannerPath);
			LiveChatHost.FormsHost.Child = LiveChatHost.ChatEngine;
			LiveChatHost.Visibility = Visibility.Visible;
			this.StateFlags |= 2;
		}

		/// <summary>
		/// Hides the chat host, clears its flag bits and blanks the browser. If any step throws,
		/// for example when no browser has been created, the host is set to Hidden, which keeps its
		/// layout space, instead of Collapsed.
		/// </summary>
		public void ResetChatPanel()
		{
			try
			{
				if (LiveChatHost != null)
				{
					LiveChatHost.Visibility = Visibility.Collapsed;
				}
				this.StateFlags = (byte)(this.StateFlags & 1);
				if (this.StateFlags == 0)
				{
					this.StateFlags = 255;
				}
				LiveChatHost.ChatEngine.Navigate("about:blank");
			}
			catch
			{
				LiveChatHost.Visibility = Visibility.Hidden;
			}
		}

		/// <summary>
		/// Clears the flag bits the same way as ResetChatPanel, then ends the chats in both chat
		/// panels of the application's main window.
		/// </summary>
		public void ResetChatState()
		{
			MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
			this.StateFlags = (byte)(this.StateFlags & 1);
			if (this.StateFlags == 0)
			{
				this.StateFlags = 255;
			}
			mainWindow.ChatHost.PackageDetails.EndChat();
			mainWindow.Support.EndChat();
		}

		/// <summary>
		/// Inserts into the bound collection, so it must run on the UI thread. The same line is
		/// also appended to the persistent log through AppSettings.AppendLog.
		/// </summary>
		public void AddConnectionLog(string log)
		{
			ConnectionLogs.Insert(0, log);
			AppSettings.AppendLog(log);
		}

		private void OnGettingStartedClick(object sender, RoutedEventArgs e)
		{
			ShowGettingStartedBanner();
		}

		/// <summary>
		/// Passes the index of the tab being left to the feedback page before switching to tab 7.
		/// </summary>
		private void FeedbackButton_Click(object sender, RoutedEventArgs e)
		{
			MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
			if (mainWindow == null)
			{
				return;
			}
			FeedbackPage feedbackPage = mainWindow.MainTabs.FindName("myFeedback") as FeedbackPage;
			if (feedbackPage != null)
			{
				feedbackPage.SetLoadingState(mainWindow.MainTabs.SelectedIndex);
			}
			mainWindow.MainTabs.SelectedIndex = 7;
		}

		/// <summary>
		/// Same pattern as the feedback button, for the support view on tab 6.
		/// </summary>
		private void SupportButton_Click(object sender, RoutedEventArgs e)
		{
			MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
			if (mainWindow == null)
			{
				return;
			}
			PackageDetailsView supportView = mainWindow.MainTabs.FindName("Support") as PackageDetailsView;
			if (supportView != null)
			{
				supportView.SetLoadingState(mainWindow.MainTabs.SelectedIndex);
			}
			mainWindow.MainTabs.SelectedIndex = 6;
		}

		/// <summary>
		/// Accepts either file paths or Icon objects. The kind is taken from icons[0], so the array
		/// must not be empty and must not mix kinds. The first frame becomes the current icon.
		/// </summary>
		public void LoadIcons(object[] icons)
		{
			Type type = icons[0].GetType();
			if (type.Name == "String")
			{
				trayIcons = new System.Drawing.Icon[icons.Length];
				for (int i = 0; i < icons.Length; i++)
				{
					trayIcons[i] = new System.Drawing.Icon(icons[i].ToString());
				}
			}
			if (type.Name == "Icon")
			{
				trayIcons = new System.Drawing.Icon[icons.Length];
				for (int j = 0; j < icons.Length; j++)
				{
					trayIcons[j] = (System.Drawing.Icon)icons[j];
				}
			}
			if (icons.Length > 0)
			{
				currentIcon = trayIcons[0];
			}
		}

		/// <summary>
		/// Loads the seven animation frames from pack URIs inside this assembly, in order, so frame
		/// i comes from the icon numbered i+1.
		/// </summary>
		public void LoadIconResources()
		{
			object[] icons = new object[7]
			{
				new System.Drawing.Icon(Application.GetResourceStream(new Uri(string.Format("pack://application:,,,/{0};component/resources/icons/sh1.ico", Assembly.GetExecutingAssembly().GetName().Name), UriKind.RelativeOrAbsolute)).Stream),
				new System.Drawing.Icon(Application.GetResourceStream(new Uri(string.Format("pack://application:,,,/{0};component/resources/icons/sh2.ico", Assembly.GetExecutingAssembly().GetName().Name), UriKind.RelativeOrAbsolute)).Stream),
				new System.Drawing.Icon(Application.GetResourceStream(new Uri(string.Format("pack://application:,,,/{0};component/resources/icons/sh3.ico", Assembly.GetExecutingAssembly().GetName().Name), UriKind.RelativeOrAbsolute)).Stream),
				new System.Drawing.Icon(Application.GetResourceStream(new Uri(string.Format("pack://application:,,,/{0};component/resources/icons/sh4.ico", Assembly.GetExecutingAssembly().GetName().Name), UriKind.RelativeOrAbsolute)).Stream),
				new System.Drawing.Icon(Application.GetResourceStream(new Uri(string.Format("pack://application:,,,/{0};component/resources/icons/sh5.ico", Assembly.GetExecutingAssembly().GetName().Name), UriKind.RelativeOrAbsolute)).Stream),
				new System.Drawing.Icon(Application.GetResourceStream(new Uri(string.Format("pack://application:,,,/{0};component/resources/icons/sh6.ico", Assembly.GetExecutingAssembly().GetName().Name), UriKind.RelativeOrAbsolute)).Stream),
				new System.Drawing.Icon(Application.GetResourceStream(new Uri(string.Format("pack://application:,,,/{0};component/resources/icons/sh7.ico", Assembly.GetExecutingAssembly().GetName().Name), UriKind.RelativeOrAbsolute)).Stream)
			};
			LoadIcons(icons);
		}

		/// <summary>
		/// Shows one fixed icon for each of Connected, Connecting and Disconnected; other states,
		/// such as Disconnecting, keep the current icon. The icon is hidden during the swap and
		/// shown again afterwards, and errors are swallowed. While connecting, the timer animation
		/// soon replaces the icon set here.
		/// </summary>
		public void UpdateTrayIcon()
		{
			Stream stream;
			if (ConnectionState == ConnectionState.Connected)
			{
				try
				{
					trayIcon.Visible = false;
					stream = Application.GetResourceStream(new Uri(string.Format("pack://application:,,,/{0};component/Resources/Miralio_icons/w-Connected.ico", Assembly.GetExecutingAssembly().GetName().Name), UriKind.RelativeOrAbsolute)).Stream;
					trayIcon.Icon = null;
					trayIcon.Icon = new System.Drawing.Icon(stream);
					trayIcon.Visible = true;
					RefreshTrayMenu();
				}
				catch (Exception)
				{
				}
				return;
			}
			if (ConnectionState == ConnectionState.Connecting)
			{
				try
				{
					trayIcon.Visible = false;
					stream = Application.GetResourceStream(new Uri(string.Format("pack://application:,,,/{0};component/resources/Miralio_icons/w-Connecting.ico", Assembly.GetExecutingAssembly().GetName().Name), UriKind.RelativeOrAbsolute)).Stream;
					trayIcon.Icon = null;
					trayIcon.Icon = new System.Drawing.Icon(stream);
					trayIcon.Visible = true;
					RefreshTrayMenu();
				}
				catch (Exception)
				{
				}
				return;
			}
			if (ConnectionState == ConnectionState.Disconnected)
			{
				try
				{
					trayIcon.Visible = false;
					stream = Application.GetResourceStream(new Uri(string.Format("pack://application:,,,/{0};component/resources/Miralio_icons/w-Disconnected.ico", Assembly.GetExecutingAssembly().GetName().Name), UriKind.RelativeOrAbsolute)).Stream;
					trayIcon.Icon = null;
					trayIcon.Icon = new System.Drawing.Icon(stream);
					trayIcon.Visible = true;
					RefreshTrayMenu();
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Re-enables the server lists, the split-tunnel view and the connect controls.
		/// </summary>
		public void EnableGui()
		{
			miralio.App.Log.Info("Enabling GUI");
			ConnectionView.ServerService.IsEnabled = true;
			ConnectionView.ViewModel.IsEnabled = true;
			KillSwitchView.IsEnabled = true;
			ServerList.IsEnabled = true;
			IsConnectControlsEnabled = true;
		}

		/// <summary>
		/// Locks the lists and controls and sets the state to Disconnecting. That raises
		/// ConnectionStateChanged, whose handlers leave the tray icon alone in this state, and both
		/// connect buttons then read "Please Wait".
		/// </summary>
		public void DisableGui()
		{
			try
			{
				miralio.App.Log.Info("Disabling GUI");
				ConnectionView.ServerService.IsEnabled = false;
				ConnectionView.ViewModel.LoadingGrid.IsEnabled = true;
				KillSwitchView.IsEnabled = false;
				ServerList.IsEnabled = false;
				IsConnectControlsEnabled = false;
				ConnectionState = ConnectionState.Disconnecting;
				ConnectionView.ServerService.connectButton.Content = "Please Wait";
				ConnectionView.ViewModel.ConnectButton.Content = "Please Wait";
			}
			catch (Exception ex)
			{
				miralio.App.Log.Info("Exception in GUIDisable" + ex.ToString());
			}
		}

		/// <summary>
		/// Brings the status text, button captions, chat panels, overlay and tray menu in line with
		/// ConnectionState. Only Disconnected, Connecting and Connected change anything.
		/// </summary>
		public void UpdateConnectionUi()
		{
			BrushConverter brushConverter;
			MainWindow mainWindow;
			if (ConnectionState == ConnectionState.Disconnected)
			{
				StatusText.Text = "Disconnected";
				brushConverter = new BrushConverter();
				// The ARGB string sets a dark red for Disconnected; the Connected branch uses a
				// green in the same way.
				StatusText.Foreground = (Brush)brushConverter.ConvertFrom("#FF9b0101");
				ConnectButton.Content = "Connect";
				IsConnectControlsEnabled = true;
				ConnectionView.ServerService.connectButton.Content = "Connect Now";
				ConnectionView.ViewModel.ConnectButton.Content = "Connect Now";
				mainWindow = Application.Current.MainWindow as MainWindow;
				mainWindow.overlayController.Reset();
				// An open chat in either panel is ended, and the user is told to start it again.
				if (ChatHost.PackageDetails.ChatBorder.Visibility == Visibility.Visible || Support.ChatBorder.Visibility == Visibility.Visible)
				{
					ResetChatState();
					mainWindow.ChatView.ShowNotification("Chat has been disconnected as you connected to VPN. Problem isn't solve? Start chat again.", false, true);
				}
				overlayController.Refresh();
				if (TrayIcon.ContextMenu == null)
				{
					return;
				}
				// The second tray-menu item is the Connect/Disconnect entry built in
				// CreateTrayIcon.
				TrayIcon.ContextMenu.MenuItems[1].Text = "Connect";
				return;
			}
			if (ConnectionState == ConnectionState.Connecting)
			{
				// Web protection is shown as active only when it is both available (MalwareActive)
				// and turned on (MalwareState).
				if (Settings.MalwareActive && Settings.MalwareState)
				{
					WebProtection.Invoke(WebProtection.ShowActive);
				}
				ConnectButton.Content = "Cancel";
				ConnectionView.ServerService.connectButton.Content = "Cancel";
				ConnectionView.ViewModel.ConnectButton.Content = "Cancel";
				return;
			}
			if (ConnectionState != ConnectionState.Connected)
			{
				return;
			}
			StatusText.Text = "Connected";
			brushConverter = new BrushConverter();
			StatusText.Foreground = (Brush)brushConverter.ConvertFrom("#FF87C82A");
			ConnectButton.Content = "Disconnect";
			IsConnectControlsEnabled = false;
			ConnectionView.ServerService.connectButton.Content = "Disconnect";
			ConnectionView.ViewModel.ConnectButton.Content = "Disconnect";
			mainWindow = Application.Current.MainWindow as MainWindow;
			overlayController.Refresh();
			if (ChatHost.PackageDetails.ChatBorder.Visibility == Visibility.Visible || Support.ChatBorder.Visibility == Visibility.Visible)
			{
				ResetChatState();
				mainWindow.ChatView.ShowNotification("Chat has been disconnected as you connected to VPN. Problem isn't solve? Start chat again.", false, true);
			}
			// Split tunneling is applied here only for non-OpenVPN connections, and only when it
			// is enabled.
			if (OVPNConnectionState != OVPNConnectionState.Connected && mainWindow.SplitStatus == SplitStatus.Enable)
			{
				KillSwitchView.ApplySplitTunnel();
			}
			if (TrayIcon.ContextMenu != null)
			{
				TrayIcon.ContextMenu.MenuItems[1].Text = "Disconnect";
			}
			// The chart shows 60 units on the x axis. The y range is Settings.Bound when
			// autoscaling is off, and a fixed 100 when it is on.
			if (!Settings.IsChartAutoscaled)
			{
				ServerList.chart.Viewport.Visible = new Rect(0.0, 0.0, 60.0, Settings.Bound);
			}
			else
			{
				ServerList.chart.Viewport.Visible = new Rect(0.0, 0.0, 60.0, 100.0);
			}
			// The balloon is shown only while minimized, where the window itself would not show
			// the change.
			if (WindowState == WindowState.Minimized)
			{
				TrayIcon.BalloonTipText = string.Concat("You are now connected to ", miralio.App.ProductName, ".");
				TrayIcon.ShowBalloonTip(1000);
			}
		}

		/// <summary>
		/// Shows exactly one of the connect and disconnect buttons; errors from missing controls
		/// are ignored.
		/// </summary>
		private void UpdateConnectButtons(ConnectionState state)
		{
			try
			{
				if (state == ConnectionState.Connected)
				{
					ServerList.ConnectButton.Visibility = Visibility.Collapsed;
					ServerList.disconnectButton.Visibility = Visibility.Visible;
				}
				else
				{
					ServerList.ConnectButton.Visibility = Visibility.Visible;
					ServerList.disconnectButton.Visibility = Visibility.Collapsed;
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Subscribed before OnConnectionStateTimers, so it runs first on each change. It updates
		/// the tray icon, then the window.
		/// </summary>
		private void MainWindow_ConnectionStateChanged(object sender, EventArgs e)
		{
			UpdateTrayIcon();
			UpdateConnectionUi();
			// Kill switch: on a disconnect with the internet check and the stop option on, routes
			// are deleted once (RouteDeleted guards this) and StopState is set. This is skipped
			// during an Exit-driven shutdown.
			if (ConnectionState == ConnectionState.Disconnected && Settings.InternetCheck && Settings.StopInternetCheck && !ProtectionView.RouteDeleted && !IsShuttingDown)
			{
				ProtectionView.RouteDelete();
				StopState = true;
			}
			if (ConnectionState == ConnectionState.Disconnected || ConnectionState == ConnectionState.Connected)
			{
				IsConnectingPopupShown = false;
			}
			UpdateConnectButtons(ConnectionState);
		}

		public void PlaceholderUpdate()
		{
		}

		/// <summary>
		/// Refreshes web protection to its active look; failures are ignored.
		/// </summary>
		public void ShowConnectingState()
		{
			try
			{
				WebProtection.Invoke(WebProtection.ShowActive);
				WebProtection.Invoke(WebProtection.RefreshTray);
				WebProtection.Invoke(WebProtection.ShowState);
			}
			catch
			{
			}
		}

		/// <summary>
		/// The idle counterpart: state, then inactive, then the tray, with failures ignored.
		/// </summary>
		private static void ShowIdleState()
		{
			try
			{
				WebProtection.Invoke(WebProtection.ShowState);
				WebProtection.Invoke(WebProtection.ShowInactive);
				WebProtection.Invoke(WebProtection.RefreshTray);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Looks for two adjacent free ports, starting at even numbers from 8080 to 8700. For
		/// example, if 8080 is taken and 8082 is free but 8083 is not, the search goes on at 8084.
		/// Without a match, ports[0] holds the last free even port found (or 0 if none) and
		/// ports[1] stays 0, so callers must check ports[1].
		/// </summary>
		public static int[] BuildPortRange()
		{
			int[] ports = new int[2];
			for (int port = 8080; port <= 8700; port += 2)
			{
				if (!IsPortFree(port))
				{
					continue;
				}
				ports[0] = port;
				if (IsPortFree(port + 1))
				{
					ports[1] = port + 1;
					return ports;
				}
			}
			return ports;
		}

		/// <summary>
		/// Blocking download decoded as UTF-8; any failure yields an empty string rather than an
		/// exception. Only call it off the UI thread, as the workers do.
		/// </summary>
		public static string DownloadString(string url)
		{
			string result;
			try
			{
				WebClient webClient = new WebClient();
				byte[] bytes = webClient.DownloadData(url);
				result = new UTF8Encoding().GetString(bytes);
			}
			catch
			{
				result = string.Empty;
			}
			return result;
		}

		/// <summary>
		/// The raw download goes through PageHelper.DecodeResponse before it is stored.
		/// </summary>
		private void CorporatesWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			corporatesText = DownloadString("about:blank/allowed_user.txt");
			corporatesText = PageHelper.DecodeResponse(corporatesText);
		}

		private void CorporatesWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// Because DownloadString swallows network errors, e.Error can come only from
			// DecodeResponse. On error the previous CorporatesString is kept.
			if (e.Error == null)
			{
				CorporatesString = corporatesText;
			}
		}

		/// <summary>
		/// Runs on natWorker's thread two seconds after the connect. It sends the username together
		/// with the MD5 of the username and a fixed suffix. Any failure is swallowed and
		/// natStatusResponse keeps its old value.
		/// </summary>
		private void NatWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			try
			{
				Thread.Sleep(2000);
				string hashInput = Username + "NAT_FIREWALL_SALT_PLACEHOLDER";
				string userHash = string.Empty;
				MD5 md5 = MD5.Create();
				try
				{
					userHash = GetMd5Hash(md5, hashInput);
				}
				finally
				{
					if (md5 != null)
					{
						md5.Dispose();
					}
				}
				string action = "server_check_nat_firewall_status";
				WebRequest httpWebRequest = WebRequest.Create("https://dialer-api.example/nat_firewall/nat_firewall_all.php");
				httpWebRequest.Method = "POST";
				string postData = string.Format("&action={0}&var1={1}&var2={2}", action, userHash, Username);
				// Encoding.ASCII turns any non-ASCII character in the username into '?'.
				byte[] bytes = Encoding.ASCII.GetBytes(postData);
				httpWebRequest.ContentType = "application/x-www-form-urlencoded";
				httpWebRequest.ContentLength = bytes.Length;
				Stream stream = httpWebRequest.GetRequestStream();
				stream.Write(bytes, 0, bytes.Length);
				stream.Close();
				WebResponse response = httpWebRequest.GetResponse();
				stream = response.GetResponseStream();
				StreamReader streamReader = new StreamReader(stream);
				natStatusResponse = streamReader.ReadToEnd();
				streamReader.Close();
				stream.Close();
				response.Close();
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Requests cancellation only when the application's main window is a MainWindow; natWorker
		/// supports cancellation, so this does not throw.
		/// </summary>
		public void ReleaseNatWorker()
		{
			MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
			if (mainWindow != null)
			{
				natWorker.CancelAsync();
			}
		}

		/// <summary>
		/// On error, UpdateString keeps its previous value.
		/// </summary>
		private void UpdateWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (e.Error == null)
			{
				UpdateString = updateText;
			}
		}

		public void ReleaseCorporatesWorker()
		{
			MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
			if (mainWindow != null)
			{
				corporatesWorker.CancelAsync();
			}
		}

		/// <summary>
		/// Finds which balloon was clicked by comparing its whole text, lower-cased, with known
		/// messages. Changing the wording where one of these balloons is raised requires changing
		/// it here too. Both kill-switch messages open the Settings tab (index 3), and the RasMan
		/// message shows the admin notice.
		/// </summary>
		private void TrayIcon_BalloonTipClicked(object sender, EventArgs e)
		{
			System.Windows.Forms.NotifyIcon notifyIcon = sender as System.Windows.Forms.NotifyIcon;
			if (notifyIcon == null)
			{
				return;
			}
			try
			{
				string text = notifyIcon.BalloonTipText;
				text = text.Trim();
				UpdateString = UpdateString.Trim();
				if (string.IsNullOrEmpty(text))
				{
					return;
				}
				if (string.Compare(text.ToLower(), "All your Internet activity has been stopped to protect your data. To resume Internet, close down all sensitive applications such as Browsers, File downloads etc and uncheck \"Activate Internet Kill Switch\" under \"Settings\" tab. Click here to do so.".ToLower()) == 0)
				{
					MainTabs.SelectedIndex = 3;
				}
				if (string.Compare(text.ToLower(), "All your Internet activity has been stopped to protect your data, as per your settings preference we are trying to auto-reconnect. If you do not wish to wait please cancel reconnect and un-check \"Activate Internet Kill Switch\" under \"Settings\" tab.".ToLower()) == 0)
				{
					MainTabs.SelectedIndex = 3;
				}
				if (string.Compare(text.ToLower(), "One of the required services (RasMan service) is not running, VPN will not work. Click here to fix it.".ToLower()) == 0)
				{
					ShowAdminNotice();
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Shows the admin notice only when the process is not elevated.
		/// </summary>
		private void ShowAdminNotice()
		{
			if (ProtectionView.IsAdmin())
			{
				return;
			}
			ChatView.Visibility = Visibility.Collapsed;
			HelpPanel.ShowNotification("To use this feature please start this program with ", false, true);
		}

		/// <summary>
		/// Restores the window from the tray and sets the first menu item to Hide to match.
		/// </summary>
		private void TrayIcon_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			TrayIcon.ContextMenu.MenuItems[0].Text = "Hide";
			Show();
			WindowState = WindowState.Normal;
			this.Visibility = Visibility.Visible;
			Activate();
			ShowInTaskbar = true;
		}

		/// <summary>
		/// Called by RasConnectionManager with the outcome of a connect. Setting ConnectionState
		/// runs all change handlers synchronously before the lines below. On success, a selected
		/// dedicated server's URL and key are persisted, the settings are saved, the IP location is
		/// fetched again, the chart is fitted and the dedicated server is added to the list.
		/// </summary>
		private void OnDedicatedConnectResult(bool UserProtocolValue)
		{
			if (!UserProtocolValue)
			{
				ConnectionState = ConnectionState.Disconnected;
				return;
			}
			ConnectionState = ConnectionState.Connected;
			IsBusy = false;
			if (ConnectionView.ServerService.IsDedicatedServerSelected)
			{
				ServerEntry dedicatedServer = ConnectionView.ServerService.DedicatedServer;
				if (dedicatedServer != null)
				{
					AppSettings.DedicatedServer = ConnectionView.ServerService.DedicatedServer.Url;
					AppSettings.DedicatedSharedKey = ConnectionView.ServerService.DedicatedServerSharedKey;
				}
			}
			Settings.Save();
			WebEndpoints.Fetch("http://dialer.example/dialer/select-location/Dialer_XMLS/ip_location.php");
			ServerList.chart.FitToView();
			if (ConnectionView.ServerService.IsDedicatedServerSelected)
			{
				ServerList.AddCountry(ConnectionView.ServerService.DedicatedServer);
			}
		}

		/// <summary>
		/// Every five minutes, the IP location is fetched again, but only while no status message
		/// is set.
		/// </summary>
		private void OnStatusTimerTick(object sender, EventArgs e)
		{
			if (string.IsNullOrEmpty(StatusMessage))
			{
				try
				{
					WebEndpoints.Fetch("http://dialer.example/dialer/select-location/Dialer_XMLS/ip_location.php");
				}
				catch
				{
				}
			}
		}

		private void Settings_RefreshIntervalChanged(object sender, AppSettings.IntervalChangedEventArgs e)
		{
			// Shows the speed history stored for the new interval. The int is cast to
			// RefreshInterval, and an interval with no history entry throws KeyNotFoundException.
			latencyChart.SetData(speedChart.HistoryByPeriod[(RefreshInterval)e.Interval]);
		}

		/// <summary>
		/// "kbps" scales by 1000 and any other unit by 0.001. For example, a current speed of 2.5
		/// becomes 2500 with kbps, and 2500 becomes 2.5 the other way. Results are rounded to three
		/// decimals.
		/// </summary>
		private void Settings_SpeedUnitChanged(object sender, AppSettings.SpeedUnitChangedEventArgs e)
		{
			double scale = 0.0;
			if (e.Unit == "kbps")
			{
				scale = 1000.0;
			}
			else
			{
				scale = 0.001;
			}
			ServerList.ApplyChartScale(scale);
			speedChart.SetScale(scale);
			speedChart.CurrentSpeed.In = Math.Round(speedChart.CurrentSpeed.In * scale, 3);
			speedChart.CurrentSpeed.Out = Math.Round(speedChart.CurrentSpeed.Out * scale, 3);
		}

		public void NoOpHandlerOne()
		{
		}

		public void NoOpHandlerTwo()
		{
		}

		public void NoOpHandlerThree()
		{
		}

		public void NoOpHandlerFour()
		{
		}

		/// <summary>
		/// When not connected, it shuts down at once. When connected, it asks first: "No" sets
		/// IsExitDeclined, and "Yes" sets IsShuttingDown so the kill-switch route deletion is
		/// skipped, then disconnects through the OpenVPN controller or RAS. It then saves the
		/// split-tunnel apps, stops the popup timer and shuts down.
		/// </summary>
		private void ExitMenuItem_Click(object sender, EventArgs e)
		{
			IsClosingAllowed = true;
			if (ConnectionState != ConnectionState.Connected)
			{
				try
				{
					Application.Current.Shutdown();
				}
				catch
				{
				}
				return;
			}
			MessageBoxResult result = MessageBox.Show("Closing this app will also disconnect your VPN connection. Do you want to proceed?", Assembly.GetExecutingAssembly().GetName().CodeBase, MessageBoxButton.YesNo, MessageBoxImage.Question);
			if (result != MessageBoxResult.Yes)
			{
				IsExitDeclined = true;
				return;
			}
			IsShuttingDown = true;
			if (OVPNConnectionState == OVPNConnectionState.Connected)
			{
				IsBusy = true;
				Reconnector.Disconnect();
			}
			else
			{
				IsBusy = true;
				Navigation.Disconnect();
			}
			KillSwitchView.SaveApplications();
			if (popupTimer.IsEnabled)
			{
				popupTimer.Stop();
			}
			NoOpHandlerThree();
			Application.Current.Shutdown();
		}

		/// <summary>
		/// Rewrites the split-tunnel status and action texts for the current SplitStatus. Each
		/// branch assigns the value the property already holds, so the status itself stays the
		/// same; only the texts are refreshed.
		/// </summary>
		private void SplitTunnelToggle_Click(object sender, EventArgs e)
		{
			if (SplitStatus == SplitStatus.Disable)
			{
				SplitStatus = SplitStatus.Disable;
				KillSwitchView.StatusText.Inlines.Clear();
				KillSwitchView.StatusText.Inlines.Add(new Run("Disabled"));
				KillSwitchView.ActionText.Inlines.Clear();
				KillSwitchView.ActionText.Text = "[Click button to Enable]";
			}
			if (SplitStatus == SplitStatus.Enable)
			{
				SplitStatus = SplitStatus.Enable;
				KillSwitchView.StatusText.Inlines.Clear();
				KillSwitchView.StatusText.Inlines.Add(new Run("Enabled"));
				KillSwitchView.ActionText.Inlines.Clear();
				KillSwitchView.ActionText.Text = "[Click button to Disable]";
			}
		}

		private void AboutMenuItem_Click(object sender, EventArgs e)
		{
			AboutUsWindow aboutUsWindow = new AboutUsWindow();
			aboutUsWindow.Show();
		}

		private void OnTrayMenuPopup(object sender, EventArgs e)
		{
			RefreshTrayMenu();
		}

		/// <summary>
		/// Marks the redial as cancelled before telling RAS to stop redialing.
		/// </summary>
		private void CancelRedialMenuItem_Click(object sender, EventArgs e)
		{
			redialState.SetCancelled(true);
			Navigation.CancelRedial();
		}

		private void SettingsMenuItem_Click(object sender, EventArgs e)
		{
			SettingsTab.IsSelected = true;
			TrayIcon.ContextMenu.MenuItems[0].Text = "Hide";
			ShowInTaskbar = true;
			Show();
			WindowState = WindowState.Normal;
			this.Visibility = Visibility.Visible;
			Activate();
		}

		/// <summary>
		/// When connected, it calls ConnectToVpn directly. Otherwise it calls ConnectToVpn only if
		/// validation passes and the state is Connected or Disconnected. When validation fails and
		/// the window is minimized, one balloon names the first missing item, checked in the order
		/// country, user name, password. A failure while the window is visible ends without a
		/// message.
		/// </summary>
		private void ConnectMenuItem_Click(object sender, EventArgs e)
		{
			if (ConnectionState == ConnectionState.Connected)
			{
				ServerList.ConnectToVpn();
				return;
			}
			if (ServerList.ValidateAndConnect())
			{
				if (ConnectionState == ConnectionState.Connected)
				{
					ServerList.ConnectToVpn();
					return;
				}
				if (ConnectionState == ConnectionState.Disconnected)
				{
					ServerList.ConnectToVpn();
				}
				return;
			}
			if (WindowState != WindowState.Minimized)
			{
				return;
			}
			if (ServerList.SelectedCountry.Name == "Select Purpose or Country")
			{
				TrayIcon.BalloonTipText = "Connection failed. Please select Country from dashboard.";
				TrayIcon.ShowBalloonTip(1000);
				return;
			}
			if (ServerList.UsernameInput.Text == null || ServerList.UsernameInput.Text == "")
			{
				TrayIcon.BalloonTipText = "Connection failed. Please enter user name on dashboard.";
				TrayIcon.ShowBalloonTip(1000);
				return;
			}
			if (ServerList.PasswordInput.Password == null || ServerList.PasswordInput.Password == "")
			{
				TrayIcon.BalloonTipText = "Connection failed. Please enter password on dashboard.";
				TrayIcon.ShowBalloonTip(1000);
			}
		}

		/// <summary>
		/// The first menu item's text decides the direction: "Hide" sends the window to the tray,
		/// anything else brings it back.
		/// </summary>
		private void ShowHideMenuItem_Click(object sender, EventArgs e)
		{
			if (TrayIcon.ContextMenu.MenuItems[0].Text == "Hide")
			{
				TrayIcon.ContextMenu.MenuItems[0].Text = "Open";
				ShowInTaskbar = false;
				Hide();
				WindowState = WindowState.Minimized;
				this.Visibility = Visibility.Collapsed;
				return;
			}
			TrayIcon.ContextMenu.MenuItems[0].Text = "Hide";
			ShowInTaskbar = true;
			Show();
			WindowState = WindowState.Normal;
			this.Visibility = Visibility.Visible;
			Activate();
		}

		private void ConnectButton_Click(object sender, RoutedEventArgs e)
		{
			ServerList.ConnectToVpn();
		}

		/// <summary>
		/// Returns the WMI captions of every network adapter configuration that has IP enabled; the
		/// enumerator is disposed even on error.
		/// </summary>
		public static ArrayList GetNetworkAdapters()
		{
			ArrayList arrayList = new ArrayList();
			ManagementClass managementClass = new ManagementClass("Win32_NetworkAdapterConfiguration");
			ManagementObjectCollection managementObjectCollection = managementClass.GetInstances();
			ManagementObjectCollection.ManagementObjectEnumerator managementObjectEnumerator = managementObjectCollection.GetEnumerator();
			try
			{
				while (managementObjectEnumerator.MoveNext())
				{
					ManagementObject managementObject = (ManagementObject)managementObjectEnumerator.Current;
					if ((bool)managementObject["ipEnabled"])
					{
						arrayList.Add(managementObject["Caption"]);
					}
				}
			}
			finally
			{
				if (managementObjectEnumerator != null)
				{
					managementObjectEnumerator.Dispose();
				}
			}
			return arrayList;
		}

		/// <summary>
		/// The close is always cancelled (e.Cancel) and the window goes to the tray instead. The
		/// balloon names web protection when protection is on and no VPN is connected. Otherwise it
		/// says the app is still running, unless Exit allowed closing.
		/// </summary>
		private void MainWindow_Closing(object sender, CancelEventArgs e)
		{
			if (TrayIcon != null)
			{
				TrayIcon.ContextMenu.MenuItems[0].Text = "Open";
			}
			ShowInTaskbar = false;
			Hide();
			WindowState = WindowState.Minimized;
			this.Visibility = Visibility.Collapsed;
			try
			{
				// This is false only when protection is available, turned on, and the VPN is
				// Disconnected.
				bool stillRunning = !Settings.MalwareActive || !Settings.MalwareState || ConnectionState != ConnectionState.Disconnected;
				if (stillRunning)
				{
					if (!IsClosingAllowed)
					{
						TrayIcon.BalloonTipText = miralio.App.ProductName + " is still running...";
						TrayIcon.ShowBalloonTip(1000);
					}
				}
				else
				{
					TrayIcon.BalloonTipText = miralio.App.ProductName + " Web Protection is still protecting you ...";
					TrayIcon.ShowBalloonTip(1000);
				}
			}
			catch
			{
			}
			ServerList.InfoPopup.IsOpen = false;
			KillSwitchView.SaveApplications();
			e.Cancel = true;
		}

		/// <summary>
		/// Opens the support page in the default browser through the shell.
		/// </summary>
		private void SupportMenuItem_Click(object sender, EventArgs e)
		{
			string fileName = "http://www.vendor.example/support/";
			Process.Start(new ProcessStartInfo(fileName));
		}

		/// <summary>
		/// Any failure reading the current identity counts as not an administrator.
		/// </summary>
		public bool IsRunningAsAdmin()
		{
			bool result;
			try
			{
				WindowsIdentity windowsIdentity = WindowsIdentity.GetCurrent();
				result = new WindowsPrincipal(windowsIdentity).IsInRole(WindowsBuiltInRole.Administrator);
			}
			catch
			{
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Needs administrator rights. It picks the TAP driver folder by OS bitness, and by whether
		/// Windows is older than 6.2 (nd5) or not (nd6). For example, 64-bit Windows 6.1 uses
		/// amd64_nd5. The 64-bit nd6 folder runs addtap.bat and the others run install_tap.bat. The
		/// UI thread waits until the batch exits.
		/// </summary>
		private void ReinstallTapMenuItem_Click(object sender, EventArgs e)
		{
			MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
			try
			{
				if (!IsRunningAsAdmin())
				{
					mainWindow.HelpPanel.ShowNotification("To use this feature please start this program with ", false, true);
					return;
				}
				// Same file-URI to path conversion as in ShowGettingStartedBanner.
				string appFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase).Substring(6);
				string workingDirectory;
				string batchFile;
				Process process;
				if (!Environment.Is64BitOperatingSystem)
				{
					Version version = Environment.OSVersion.Version;
					if (version.Major < 6 || (version.Major == 6 && Environment.OSVersion.Version.Minor < 2))
					{
						try
						{
							workingDirectory = Path.Combine(appFolder, "driver", "i386_nd5");
							batchFile = Path.Combine(appFolder, "driver\\i386_nd5\\install_tap.bat");
							miralio.App.Log.Info(batchFile);
							process = new Process();
							process.StartInfo.UseShellExecute = true;
							process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
							process.StartInfo.FileName = batchFile;
							process.StartInfo.WorkingDirectory = workingDirectory;
							process.Start();
							process.WaitForExit();
						}
						catch (Exception ex)
						{
							miralio.App.Log.Info("Exception occurs In TapReinstall " + ex.ToString());
						}
					}
					else
					{
						try
						{
							workingDirectory = Path.Combine(appFolder, "driver", "i386_nd6");
							batchFile = Path.Combine(appFolder, "driver\\i386_nd6\\install_tap.bat");
							miralio.App.Log.Info(batchFile);
							process = new Process();
							process.StartInfo.UseShellExecute = true;
							process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
							process.StartInfo.FileName = batchFile;
							process.StartInfo.WorkingDirectory = workingDirectory;
							process.Start();
							process.WaitForExit();
						}
						catch (Exception ex)
						{
							miralio.App.Log.Info("Exception occurs In TapReinstall " + ex.ToString());
						}
					}
					return;
				}
				if (Environment.OSVersion.Version.Major < 6 || (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor < 2))
				{
					try
					{
						workingDirectory = Path.Combine(appFolder, "driver", "amd64_nd5");
						batchFile = Path.Combine(appFolder, "driver\\amd64_nd5\\install_tap.bat");
						miralio.App.Log.Info(batchFile);
						process = new Process();
						process.StartInfo.UseShellExecute = true;
						process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
						process.StartInfo.FileName = batchFile;
						process.StartInfo.WorkingDirectory = workingDirectory;
						process.Start();
						process.WaitForExit();
					}
					catch (Exception ex)
					{
						miralio.App.Log.Info("Exception occurs In TapReinstall " + ex.ToString());
					}
				}
				else
				{
					try
					{
						workingDirectory = Path.Combine(appFolder, "driver", "amd64_nd6");
						batchFile = Path.Combine(appFolder, "driver\\amd64_nd6\\addtap.bat");
						miralio.App.Log.Info(batchFile);
						process = new Process();
						process.StartInfo.UseShellExecute = true;
						process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
						process.StartInfo.FileName = batchFile;
						process.StartInfo.WorkingDirectory = workingDirectory;
						process.Start();
						process.WaitForExit();
					}
					catch (Exception ex)
					{
						miralio.App.Log.Info("Exception occurs In TapReinstall " + ex.ToString());
					}
				}
			}
			catch (Exception ex)
			{
				miralio.App.Log.Error("Unexpected error", ex);
				PageHelper.ShowMessage(ex.Message, true);
			}
		}

		/// <summary>
		/// Opens the hyperlink's absolute URI with the shell.
		/// </summary>
		private void Hyperlink_Click(object sender, RoutedEventArgs e)
		{
			Hyperlink hyperlink = sender as Hyperlink;
			string url = hyperlink.NavigateUri.AbsoluteUri;
			Process.Start(new ProcessStartInfo(url));
		}

		private void HelpLink_Click(object sender, RoutedEventArgs e)
		{
			string fileName = "http://www.vendor.example/support/";
			Process.Start(new ProcessStartInfo(fileName));
		}

		private void MainWindow_StateChanged(object sender, EventArgs e)
		{
		}

		private void ProtectionMenuItem_Click(object sender, EventArgs e)
		{
			WebProtection.Invoke(WebProtection.Toggle);
		}

		/// <summary>
		/// Runs every ten seconds. The no-Internet balloon is shown once per outage:
		/// InternetInactivityPOPUP is set when it is shown and cleared as soon as the Internet is
		/// back.
		/// </summary>
		private void InternetCheckTimer_Tick(object sender, EventArgs e)
		{
			UpdateChecker.Refresh();
			if (!UpdateChecker.IsInternetAvailable)
			{
				if (InternetInactivityPOPUP)
				{
					return;
				}
				trayIcon.BalloonTipText = "Couldn't find an active Internet connection, please restore it before connecting to VPN.";
				trayIcon.BalloonTipTitle = Title;
				trayIcon.ShowBalloonTip(1000);
				InternetInactivityPOPUP = true;
				return;
			}
			if (!IsPopupOpen)
			{
				WebEndpoints.Fetch("http://dialer.example/dialer/select-location/Dialer_XMLS/ip_location.php");
				IsPopupOpen = true;
			}
			InternetInactivityPOPUP = false;
		}

		/// <summary>
		/// Honors the startMinimized application property. It moves a one-off credentials file from
		/// AppData into the dashboard, then checks whether auto-connect can go ahead.
		/// </summary>
		private void MainWindow_Loaded(object sender, RoutedEventArgs e)
		{
			MainWindow mainWindow = sender as MainWindow;
			if (Application.Current.Properties["startMinimized"] != null && (bool)Application.Current.Properties["startMinimized"])
			{
				ShowInTaskbar = false;
				Hide();
				WindowState = WindowState.Minimized;
				Visibility = Visibility.Collapsed;
			}
			string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			string settingsFolder = Path.Combine(folderPath, "Miralio");
			string iniPath = Path.Combine(settingsFolder, "Monitor.ini");
			// The login and password are read from the ini file's auth section. A parse failure
			// leaves them empty, but the file is still deleted and auto-connect is still ticked.
			// The folder delete fails silently if other files remain.
			if (File.Exists(iniPath))
			{
				string login = string.Empty;
				string password = string.Empty;
				try
				{
					FileIniDataParser parser = new FileIniDataParser();
					IniData iniData = parser.ReadFile(iniPath);
					login = iniData["auth"]["login"];
					password = iniData["auth"]["password"];
				}
				catch
				{
					login = string.Empty;
					password = string.Empty;
				}
				try
				{
					File.Delete(iniPath);
					Directory.Delete(settingsFolder);
				}
				catch
				{
				}
				mainWindow.ServerList.UsernameInput.Text = login;
				mainWindow.ServerList.PasswordInput.Password = password;
				mainWindow.ServerList.AutoConnectCheckBox.IsChecked = true;
			}
			// True when auto-connect is off, or when its box is checked and both the user name and
			// the password are non-empty. False marks IsExitConfirmed, which stops
			// OnServerListReceived from connecting, and preselects index 1 and index 2 in the
			// purpose and server boxes.
			bool canAutoConnect = !isAutoConnect || (ProtectionView.AutoConnectCheckBox.IsChecked.Value && !string.IsNullOrEmpty(ServerList.UsernameInput.Text) && !string.IsNullOrEmpty(ServerList.PasswordInput.Password));
			if (!canAutoConnect)
			{
				IsExitConfirmed = true;
				ConnectionView.ViewModel.PurposeComboBox.SelectedIndex = 1;
				ServerList.ServerBox.SelectedIndex = 2;
			}
		}

		/// <summary>
		/// While connecting, or while the connecting popup is shown, it reverts to previousTabIndex
		/// and explains why. The message differs when the split-tunnel list is being edited. Tabs 0
		/// to 3 set the header texts, and other tabs keep the last ones.
		/// </summary>
		private void MainTabs_SelectionChanged(object sender, SelectionChangedEventArgs ev)
		{
			if (ParentWindow.ConnectionState == ConnectionState.Connecting || IsConnectingPopupShown)
			{
				MainTabs.SelectedIndex = previousTabIndex;
				if (KillSwitchView.IsEditing)
				{
					ParentWindow.ChatView.ShowNotification(string.Format("Please click on cancle then click on tab", new object[0]), true, true);
					return;
				}
				ParentWindow.ChatView.ShowNotification(string.Format("Please wait while we connect.", new object[0]), true, true);
				return;
			}
			if (MainTabs.SelectedIndex == 0)
			{
				tabItemHeadertext = "Dashboard";
				tabSubItemHeadertext = "S y s t e m  a t  a  g l a n c e".ToUpper();
			}
			else if (MainTabs.SelectedIndex == 1)
			{
				tabItemHeadertext = "Personalized Selection";
				tabSubItemHeadertext = "Y o u r  c h o i c e  o f  P u r p o s e  o r  C i t y".ToUpper();
			}
			else if (MainTabs.SelectedIndex == 2)
			{
				tabItemHeadertext = "Split Tunneling";
				tabSubItemHeadertext = "C h o o s e  A p p l i c a t i o n s  o n  V P N".ToUpper();
			}
			else if (MainTabs.SelectedIndex == 3)
			{
				tabItemHeadertext = "Settings";
				tabSubItemHeadertext = "G e n e r a l  S y s t e m  S e t t i n g s".ToUpper();
			}
			// Recorded after every accepted change, so the next refused change knows where to go
			// back to.
			previousTabIndex = MainTabs.SelectedIndex;
		}

		/// <summary>
		/// Kept so that RefreshTrayMenu can enable or check these items without looking them up by
		/// index.
		/// </summary>
		private System.Windows.Forms.MenuItem cancelRedialMenuItem;

		private System.Windows.Forms.MenuItem webProtectionMenuItem;

		private System.Windows.Forms.MenuItem splitTunnelMenuItem;

		private DispatcherTimer internetCheckTimer;

		/// <summary>
		/// Start of the RAS-level connection, the base for Minutes.
		/// </summary>
		private DateTime connectedAt;

		/// <summary>
		/// True right after OpenVPN connects; the first traffic reading then only goes to
		/// ApplyUnitScale and is not recorded.
		/// </summary>
		private bool isFirstSample;

		/// <summary>
		/// Index of the next animation frame, reset each time Connecting starts.
		/// </summary>
		private int iconFrame;

		/// <summary>
		/// Makes sure ApplyDefaultSelection runs for the first accepted server list of a run only.
		/// </summary>
		private bool isDefaultSelectionApplied;

		/// <summary>
		/// Start of the OpenVPN tunnel, the base for Duration.
		/// </summary>
		private DateTime ovpnConnectedAt;

		/// <summary>
		/// Lets a Disconnected be logged only when it directly follows Connected.
		/// </summary>
		private OVPNConnectionState previousOvpnConnectionState;

		/// <summary>
		/// Registers every dependency property with its default. ConnectionState, SplitStatus,
		/// EncryptionValue, Enc and OVPNConnectionState get callbacks that raise this window's
		/// events. The registered names must match the CLR property names for XAML bindings.
		/// </summary>
		static MainWindow()
		{
			log = LogManager.GetLogger(typeof(MainWindow));
			ShowHideMyControlProperty = DependencyProperty.RegisterAttached("ShowHideMyControl", typeof(bool), typeof(MainWindow), new PropertyMetadata(false));
			PrimaryTextProperty = DependencyProperty.Register("PrimaryText", typeof(string), typeof(MainWindow), new PropertyMetadata(string.Empty));
			SecondaryTextProperty = DependencyProperty.Register("SecondaryText", typeof(string), typeof(MainWindow), new PropertyMetadata(string.Empty));
			DurationProperty = DependencyProperty.Register("Duration", typeof(string), typeof(MainWindow), new PropertyMetadata("-- N/A --"));
			TabItemHeaderTextProperty = DependencyProperty.Register("tabItemHeadertext", typeof(string), typeof(MainWindow), new PropertyMetadata("Dashboard"));
			TabSubItemHeaderTextProperty = DependencyProperty.Register("tabSubItemHeadertext", typeof(string), typeof(MainWindow), new PropertyMetadata("S y s t e m  a t  a  g l a n c e".ToUpper()));
			UserProtocolProperty = DependencyProperty.Register("UserProtocol", typeof(string), typeof(MainWindow), new PropertyMetadata(string.Empty));
			MalwareStatusProperty = DependencyProperty.Register("MalwareStatus", typeof(string), typeof(MainWindow), new PropertyMetadata(string.Empty));
			OpenVpnIpProperty = DependencyProperty.Register("OpenVPNIP", typeof(string), typeof(MainWindow), new PropertyMetadata(string.Empty));
			NatStatusProperty = DependencyProperty.Register("NATStatus", typeof(string), typeof(MainWindow), new PropertyMetadata(string.Empty));
			NatStateProperty = DependencyProperty.Register("NATState", typeof(bool), typeof(MainWindow), new PropertyMetadata(false));
			IsConnectControlsEnabledProperty = DependencyProperty.Register("IsConnectControlsEnabled", typeof(bool), typeof(MainWindow), new PropertyMetadata(true));
			IsConnectControlsDisabledProperty = DependencyProperty.Register("IsConnectControlsDisabled", typeof(bool), typeof(MainWindow), new PropertyMetadata(false));
			SelectedProtocolProperty = DependencyProperty.Register("SelectedProtocol", typeof(ProtocolEnum), typeof(MainWindow), new PropertyMetadata(ProtocolEnum.None));
			SelectedServerProperty = DependencyProperty.Register("SelectedServer", typeof(ServerEntry), typeof(MainWindow), new PropertyMetadata(null));
			ConnectionLogsProperty = DependencyProperty.Register("ConnectionLogs", typeof(ObservableCollection<string>), typeof(MainWindow), new PropertyMetadata(null));
			ConnectionStateProperty = DependencyProperty.Register("ConnectionState", typeof(ConnectionState), typeof(MainWindow), new PropertyMetadata(ConnectionState.Disconnected, OnConnectionStatePropertyChanged));
			StopStateProperty = DependencyProperty.Register("StopState", typeof(bool), typeof(MainWindow), new PropertyMetadata(false));
			InternetInactivityPopupProperty = DependencyProperty.Register("InternetInactivityPOPUP", typeof(bool), typeof(MainWindow), new PropertyMetadata(false));
			SplitStatusProperty = DependencyProperty.Register("SplitStatus", typeof(SplitStatus), typeof(MainWindow), new PropertyMetadata(SplitStatus.Disable, OnSplitStatePropertyChanged));
			EncryptionValueProperty = DependencyProperty.Register("EncryptionValue", typeof(EncryptionValue), typeof(MainWindow), new PropertyMetadata(EncryptionValue.Default, OnEncryptionStatePropertyChanged));
			EncProperty = DependencyProperty.Register("Enc", typeof(Enc), typeof(MainWindow), new PropertyMetadata(Enc.Enable, OnEncStatePropertyChanged));
			MinutesProperty = DependencyProperty.Register("Minutes", typeof(int), typeof(MainWindow), new PropertyMetadata(0));
			CountryCountProperty = DependencyProperty.Register("CountryCount", typeof(int), typeof(MainWindow), new PropertyMetadata(0));
			OpenVpnSleepStateProperty = DependencyProperty.Register("OpenVPNSleepState", typeof(int), typeof(MainWindow), new PropertyMetadata(0));
			CountryStringProperty = DependencyProperty.Register("CountryString", typeof(string), typeof(MainWindow), new PropertyMetadata(string.Empty));
			UpdateStringProperty = DependencyProperty.Register("UpdateString", typeof(string), typeof(MainWindow), new PropertyMetadata(string.Empty));
			CorporatesStringProperty = DependencyProperty.Register("CorporatesString", typeof(string), typeof(MainWindow), new PropertyMetadata(string.Empty));
			ConnectPressTabIdProperty = DependencyProperty.Register("ConnectPressTabID", typeof(int), typeof(MainWindow), new PropertyMetadata(0));
			OvpnConnectionStateProperty = DependencyProperty.Register("OVPNConnectionState", typeof(OVPNConnectionState), typeof(MainWindow), new PropertyMetadata(OVPNConnectionState.Disconnected, OnOvpnConnectionStatePropertyChanged));
			ConnectionStateAttachedProperty = DependencyProperty.RegisterAttached("ConnectionStateAttached", typeof(ConnectionState), typeof(MainWindow), new PropertyMetadata(ConnectionState.Disconnected));
			EncryptionStateAttachedProperty = DependencyProperty.RegisterAttached("EncryptionStateAttached", typeof(EncryptionValue), typeof(MainWindow), new PropertyMetadata(EncryptionValue.Default));
			EncStateAttachedProperty = DependencyProperty.RegisterAttached("EncStateAttached", typeof(Enc), typeof(MainWindow), new PropertyMetadata(Enc.Enable));
			SplitStateAttachedProperty = DependencyProperty.RegisterAttached("SplitStateAttached", typeof(SplitStatus), typeof(MainWindow), new PropertyMetadata(SplitStatus.Disable));
			DnsIpProperty = DependencyProperty.Register("DnsIP", typeof(string), typeof(MainWindow), new PropertyMetadata(string.Empty));
			ForceEncProperty = DependencyProperty.Register("Force_ENC", typeof(string), typeof(MainWindow), new PropertyMetadata(string.Empty));
		}

		/// <summary>
		/// Settings must already be present in the application resources under "appSettings", or
		/// the cast yields null and the next line throws. The helpers are created before
		/// InitializeComponent. The state handlers are subscribed after it, so a ConnectionState
		/// set while the XAML loads does not reach them.
		/// </summary>
		public MainWindow()
		{
			Settings = (AppSettings)Application.Current.Resources["appSettings"];
			isAutoConnect = Settings.AutoConnect;
			DnsIP = Settings.DnsIP;
			protocols = new Dictionary<ProtocolEnum, string>();
			// Dictionary.Add throws on a duplicate key, so each protocol may appear only once.
			protocols.Add(ProtocolEnum.Automatic, "Automatic");
			protocols.Add(ProtocolEnum.PPTP, "PPTP");
			protocols.Add(ProtocolEnum.L2TP, "L2TP");
			protocols.Add(ProtocolEnum.SSTP, "SSTP");
			protocols.Add(ProtocolEnum.OpenVPN_UDP, "OpenVPN UDP");
			protocols.Add(ProtocolEnum.OpenVPN_TCP, "OpenVPN TCP");
			ConnectionLogs = new ObservableCollection<string>();
			Navigation = new RasConnectionManager(this, OnDedicatedConnectResult);
			UpdateChecker = new NetworkMonitor();
			overlayController = new DisconnectService();
			Reconnector = new VpnController();
			redialState = new RedialTimerState();
			speedChart = new SpeedChart();
			latencyChart = new LatencyChart();
			InitializeComponent();
			ProtectionView.DataContext = Settings;
			// Subscription order is call order: the UI update runs before the timer handling.
			ConnectionStateChanged += MainWindow_ConnectionStateChanged;
			ConnectionStateChanged += OnConnectionStateTimers;
			OvpnConnectionStateChanged += OnOvpnConnectionStateChanged;
			Settings.RefreshIntervalChanged += Settings_RefreshIntervalChanged;
			Settings.SpeedUnitChanged += Settings_SpeedUnitChanged;
			WebEndpoints.DataReceived += WebEndpoints_DataReceived;
			// Must come before CreateTrayIcon, which shows currentIcon, the first frame loaded
			// here.
			LoadIconResources();
			CreateTrayIcon();
			CreateTimers();
			CreateWorkers();
			Loaded += OnWindowLoadedStartServices;
		}

		/// <summary>
		/// Builds the tray menu in a fixed order, where items 0 and 1 are reached by index
		/// elsewhere. After the icon is shown, UpdateTrayIcon replaces the first frame with the
		/// icon for the current state, which is Disconnected at start-up.
		/// </summary>
		private void CreateTrayIcon()
		{
			System.Windows.Forms.ContextMenu contextMenu = new System.Windows.Forms.ContextMenu();
			contextMenu.MenuItems.Add("Hide", ShowHideMenuItem_Click);
			contextMenu.MenuItems.Add("Connect", ConnectMenuItem_Click);
			contextMenu.MenuItems.Add("-");
			contextMenu.MenuItems.Add("About", AboutMenuItem_Click);
			contextMenu.MenuItems.Add("Settings", SettingsMenuItem_Click);
			contextMenu.MenuItems.Add("Support", SupportMenuItem_Click);
			contextMenu.MenuItems.Add("-");
			cancelRedialMenuItem = contextMenu.MenuItems.Add("Cancel Redial", CancelRedialMenuItem_Click);
			contextMenu.MenuItems.Add("Reinstall OpenVPN", ReinstallTapMenuItem_Click);
			webProtectionMenuItem = contextMenu.MenuItems.Add("Web Protection", ProtectionMenuItem_Click);
			splitTunnelMenuItem = contextMenu.MenuItems.Add("Split Tunneling", SplitTunnelToggle_Click);
			contextMenu.MenuItems.Add("-");
			contextMenu.MenuItems.Add("Exit", ExitMenuItem_Click);
			// The menu is brought up to date each time it opens.
			contextMenu.Popup += OnTrayMenuPopup;
			trayIcon = new System.Windows.Forms.NotifyIcon();
			trayIcon.Text = miralio.App.ProductName;
			trayIcon.BalloonTipTitle = miralio.App.ProductName;
			trayIcon.Icon = currentIcon;
			trayIcon.ContextMenu = contextMenu;
			trayIcon.BalloonTipClicked += TrayIcon_BalloonTipClicked;
			trayIcon.MouseDoubleClick += TrayIcon_MouseDoubleClick;
			trayIcon.Visible = true;
			UpdateTrayIcon();
		}

		/// <summary>
		/// Brings the tray menu in line with the window and the connection: Open/Hide, Connect/Disconnect,
		/// and the enabled or checked state of Cancel Redial, Web Protection and Split Tunneling.
		/// </summary>
		public void RefreshTrayMenu()
		{
			if (trayIcon == null || trayIcon.ContextMenu == null)
			{
				return;
			}
			trayIcon.ContextMenu.MenuItems[0].Text = IsVisible ? "Hide" : "Open";
			trayIcon.ContextMenu.MenuItems[1].Text = ConnectionState == ConnectionState.Connected ? "Disconnect" : "Connect";
			// Connect/Disconnect is greyed out only while disconnecting.
			trayIcon.ContextMenu.MenuItems[1].Enabled = ConnectionState != ConnectionState.Disconnecting;
			cancelRedialMenuItem.Enabled = Settings.Redial && ConnectionState != ConnectionState.Connected;
			webProtectionMenuItem.Enabled = Settings.MalwareActive;
			webProtectionMenuItem.Checked = Settings.MalwareActive && Settings.MalwareState;
			splitTunnelMenuItem.Checked = SplitStatus == SplitStatus.Enable;
			string text = miralio.App.ProductName + " - " + ConnectionState.ToString();
			// NotifyIcon.Text accepts at most 63 characters here, so longer text is cut to that
			// length.
			trayIcon.Text = text.Length > 63 ? text.Substring(0, 63) : text;
		}

		/// <summary>
		/// No timer is started here. The status and internet timers start in
		/// OnWindowLoadedStartServices, and the connection and popup timers in
		/// OnConnectionStateTimers.
		/// </summary>
		private void CreateTimers()
		{
			connectionTimer = new DispatcherTimer();
			connectionTimer.Interval = TimeSpan.FromSeconds(1.0);
			connectionTimer.Tick += OnConnectionTimerTick;
			statusTimer = new DispatcherTimer();
			statusTimer.Interval = TimeSpan.FromMinutes(5.0);
			statusTimer.Tick += OnStatusTimerTick;
			popupTimer = new DispatcherTimer();
			popupTimer.Interval = TimeSpan.FromSeconds(30.0);
			popupTimer.Tick += OnPopupTimerTick;
			internetCheckTimer = new DispatcherTimer();
			internetCheckTimer.Interval = TimeSpan.FromSeconds(10.0);
			internetCheckTimer.Tick += InternetCheckTimer_Tick;
		}

		/// <summary>
		/// Only the corporates and NAT workers support cancellation; CancelAsync on the other two
		/// would throw InvalidOperationException.
		/// </summary>
		private void CreateWorkers()
		{
			corporatesWorker = new BackgroundWorker();
			corporatesWorker.WorkerSupportsCancellation = true;
			corporatesWorker.DoWork += CorporatesWorker_DoWork;
			corporatesWorker.RunWorkerCompleted += CorporatesWorker_RunWorkerCompleted;
			natWorker = new BackgroundWorker();
			natWorker.WorkerSupportsCancellation = true;
			natWorker.DoWork += NatWorker_DoWork;
			natWorker.RunWorkerCompleted += NatWorker_RunWorkerCompleted;
			updateWorker = new BackgroundWorker();
			updateWorker.DoWork += UpdateWorker_DoWork;
			updateWorker.RunWorkerCompleted += UpdateWorker_RunWorkerCompleted;
			versionWorker = new BackgroundWorker();
			versionWorker.DoWork += VersionWorker_DoWork;
			versionWorker.RunWorkerCompleted += VersionWorker_RunWorkerCompleted;
		}

		/// <summary>
		/// Runs after MainWindow_Loaded: starts the timers that run all the time, the start-up
		/// downloads (server list, OpenVPN version) and the background checks.
		/// </summary>
		private void OnWindowLoadedStartServices(object sender, RoutedEventArgs e)
		{
			// Unsubscribes first, so a later Loaded event does not start the timers and workers a
			// second time.
			Loaded -= OnWindowLoadedStartServices;
			statusTimer.Start();
			internetCheckTimer.Start();
			// The replies to these fetches arrive in WebEndpoints_DataReceived.
			WebEndpoints.Fetch(WebEndpoints.ServerListUrl);
			WebEndpoints.Fetch(WebEndpoints.OpenVpnVersionUrl);
			// Each worker is started exactly once here, since RunWorkerAsync throws while a worker
			// is busy.
			corporatesWorker.RunWorkerAsync();
			updateWorker.RunWorkerAsync();
			versionWorker.RunWorkerAsync();
			WebProtection.Invoke(WebProtection.ShowState);
		}

		/// <summary>
		/// Starts and stops what runs with a connection: the connection timer (tray animation while
		/// connecting; for OpenVPN the duration and the traffic samples while connected, which
		/// RasConnectionManager does itself for RAS), the info popup timer and the NAT check.
		/// </summary>
		private void OnConnectionStateTimers(object sender, EventArgs e)
		{
			// Disconnecting changes nothing here; the connection timer notices the state on its
			// next tick and stops itself.
			ConnectionState state = ConnectionState;
			if (state == ConnectionState.Connecting)
			{
				iconFrame = 0;
				if (!connectionTimer.IsEnabled)
				{
					connectionTimer.Start();
				}
			}
			else if (state == ConnectionState.Connected)
			{
				// A new connect resets the minute count and restarts the popup timer. The NAT
				// check is queued only if the previous one has finished.
				connectedAt = DateTime.Now;
				Minutes = 0;
				if (!connectionTimer.IsEnabled)
				{
					connectionTimer.Start();
				}
				popupTimer.Start();
				Username = Settings.Username;
				if (!natWorker.IsBusy)
				{
					natWorker.RunWorkerAsync();
				}
			}
			else if (state == ConnectionState.Disconnected)
			{
				connectionTimer.Stop();
				popupTimer.Stop();
			}
		}

		/// <summary>
		/// The OpenVPN tunnel's own start and end: the duration and the speed chart measure from
		/// here, and both go into the connection log (RasConnectionManager logs RAS links).
		/// </summary>
		private void OnOvpnConnectionStateChanged(object sender, EventArgs e)
		{
			if (OVPNConnectionState == OVPNConnectionState.Connected)
			{
				ovpnConnectedAt = DateTime.Now;
				isFirstSample = true;
				Duration = "00:00:00";
				AddConnectionLog(string.Format("{0} Connected to {1} ({2})", ovpnConnectedAt, SelectedServer != null ? SelectedServer.Name : string.Empty, UserProtocol));
			}
			else if (OVPNConnectionState == OVPNConnectionState.Disconnected && previousOvpnConnectionState == OVPNConnectionState.Connected)
			{
				AddConnectionLog(string.Format("{0} Disconnected", DateTime.Now));
			}
			previousOvpnConnectionState = OVPNConnectionState;
		}

		/// <summary>
		/// While connecting, it cycles the tray frames; with seven frames, iconFrame 9 shows frame
		/// 2. In any other state besides Connected, the timer stops itself. While connected, it
		/// updates Minutes, and for OpenVPN with a known adapter also Duration and the traffic
		/// chart.
		/// </summary>
		private void OnConnectionTimerTick(object sender, EventArgs e)
		{
			if (ConnectionState == ConnectionState.Connecting)
			{
				if (trayIcons != null && trayIcons.Length > 0)
				{
					currentIcon = trayIcons[iconFrame % trayIcons.Length];
					trayIcon.Icon = currentIcon;
					iconFrame++;
				}
				return;
			}
			if (ConnectionState != ConnectionState.Connected)
			{
				connectionTimer.Stop();
				return;
			}
			// Whole minutes since the connect; for example, 125 seconds gives 2.
			Minutes = (int)(DateTime.Now - connectedAt).TotalMinutes;
			if (OVPNConnectionState != OVPNConnectionState.Connected || ActiveAdapter == null)
			{
				return;
			}
			TimeSpan elapsed = DateTime.Now - ovpnConnectedAt;
			// TotalHours is used, so hours go past 24: 26 h 5 min 3 s shows as "26:05:03".
			Duration = string.Format("{0:00}:{1:00}:{2:00}", (int)elapsed.TotalHours, elapsed.Minutes, elapsed.Seconds);
			IPv4InterfaceStatistics statistics = ActiveAdapter.GetIPv4Statistics();
			SeriesData sample = new SeriesData();
			// These are running totals since the adapter started. SpeedChart receives the totals
			// and works out speeds itself.
			sample.In = statistics.BytesReceived;
			sample.Out = statistics.BytesSent;
			if (isFirstSample)
			{
				speedChart.ApplyUnitScale(sample);
				isFirstSample = false;
				return;
			}
			speedChart.RecordSample(sample);
			// The chart bounds are changed only when the chart reports a change.
			if (speedChart.IsDirty)
			{
				ServerList.ApplyChartBounds(speedChart.CurrentSpeed);
			}
		}

		private void OnPopupTimerTick(object sender, EventArgs e)
		{
			// Stopped first, so the popup is considered at most once per connect. It opens only
			// when connected, visible and on the dashboard tab.
			popupTimer.Stop();
			if (ConnectionState == ConnectionState.Connected && IsVisible && MainTabs.SelectedIndex == 0)
			{
				ServerList.InfoPopup.IsOpen = true;
			}
		}

		/// <summary>
		/// Only a reply from a completed request is used. The raw text goes to NATStatus, and
		/// NATState is true for "1" or any text bool.TryParse reads as true, such as "True". Both
		/// "0" and "yes" give false.
		/// </summary>
		private void NatWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (e.Error != null || e.Cancelled || natStatusResponse == null)
			{
				return;
			}
			string status = natStatusResponse.Trim();
			bool enabled;
			NATStatus = status;
			NATState = status == "1" || (bool.TryParse(status, out enabled) && enabled);
		}

		private void UpdateWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			// An empty string on failure, since DownloadString swallows errors.
			updateText = DownloadString(WebEndpoints.UpdateTextUrl);
		}

		private void VersionWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			// Runs on the worker thread; only the completion handler, on the UI thread, opens a
			// window.
			UpdateChecker.CheckForUpdates();
		}

		/// <summary>
		/// Offers a newer client version: the window's Download runs the updater (Updater.exe in
		/// the install folder), which installs it.
		/// </summary>
		private void VersionWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// Errors are logged and not shown. Nothing is shown when no update is available.
			if (e.Error != null)
			{
				log.Error("Version check failed", e.Error);
				return;
			}
			if (!UpdateChecker.UpdateAvailable)
			{
				return;
			}
			string updaterPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater.exe");
			UpdateAvailableWindow updateAvailableWindow = new UpdateAvailableWindow(UpdateChecker.LatestVersion, updaterPath);
			updateAvailableWindow.Show();
		}

		/// <summary>
		/// All WebEndpoints.Fetch replies arrive here and are told apart by the requested URL.
		/// </summary>
		private void WebEndpoints_DataReceived(object sender, WebEndpoints.DownloadCompletedEventArgs e)
		{
			// Replies can arrive on other threads, so the handler reposts itself to the UI thread
			// and returns.
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new Action<object, WebEndpoints.DownloadCompletedEventArgs>(WebEndpoints_DataReceived), sender, e);
				return;
			}
			// A failed reply, or one without a URL, is dropped. It is logged only when it carries
			// an error.
			if (!e.IsSuccess || string.IsNullOrEmpty(e.RequestedUrl))
			{
				if (e.Error != null)
				{
					log.Info("Download of " + e.RequestedUrl + " failed: " + e.Error.Message);
				}
				return;
			}
			// Routing uses the lower-cased URL, and the first match wins. URLs that match none of
			// the three patterns are ignored. An exception from any route is logged and not
			// rethrown.
			string url = e.RequestedUrl.ToLower();
			try
			{
				if (url.Contains("ip_location"))
				{
					OnIpLocationReceived(e.Result);
				}
				else if (url.EndsWith("servers.xml"))
				{
					OnServerListReceived(e.Result);
				}
				else if (url.Contains("openvpn-version"))
				{
					ServerVersionChecker serverVersionChecker = new ServerVersionChecker();
					serverVersionChecker.DownloadResult = e;
					serverVersionChecker.Window = this;
					serverVersionChecker.CheckServerVersion();
				}
			}
			catch (Exception ex)
			{
				miralio.App.Log.Info("Exception in download reply of " + e.RequestedUrl + " " + ex.ToString());
			}
		}

		/// <summary>
		/// An unparsable reply is ignored. Ip and Location each refresh the status line, so it
		/// briefly shows the old location with the new IP. ClientIP and ISOCode are stored on
		/// Settings but not saved here.
		/// </summary>
		private void OnIpLocationReceived(string reply)
		{
			IpLocation ipLocation = IpLocation.Parse(reply);
			if (ipLocation == null)
			{
				return;
			}
			Ip = ipLocation.Ip;
			Location = ipLocation.Location;
			Settings.ClientIP = ipLocation.Ip;
			Settings.ISOCode = ipLocation.IsoCode;
		}

		/// <summary>
		/// Fills the server lists of the purpose page and the server tab; the first list of a run
		/// then restores the last server and protocol (and connects when auto-connect is on, a
		/// server was restored and the credentials are there).
		/// </summary>
		private void OnServerListReceived(string xml)
		{
			// The purpose page is always refilled. A list the server tab rejects stops everything
			// after it, as does a second list of the run or a list that arrives while a connection
			// is not Disconnected.
			ConnectionView.ViewModel.LoadServerList(xml);
			if (!ConnectionView.ServerService.LoadServerList(xml))
			{
				return;
			}
			if (isDefaultSelectionApplied || ConnectionState != ConnectionState.Disconnected)
			{
				return;
			}
			isDefaultSelectionApplied = true;
			ApplyDefaultSelection();
			// Auto-connect also needs a restored server other than the first list entry and a
			// protocol other than None.
			if (isAutoConnect && !IsExitConfirmed && SelectedServer != null && SelectedServer != ServerList.Countries[0] && SelectedProtocol != ProtocolEnum.None)
			{
				ServerList.ConnectToVpn();
			}
		}

		/// <summary>
		/// Checks TCP listeners and the local ports of active TCP connections only; UDP use is not
		/// checked.
		/// </summary>
		public static bool IsPortFree(int port)
		{
			IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
			foreach (IPEndPoint endPoint in properties.GetActiveTcpListeners())
			{
				if (endPoint.Port == port)
				{
					return false;
				}
			}
			foreach (TcpConnectionInformation connection in properties.GetActiveTcpConnections())
			{
				if (connection.LocalEndPoint.Port == port)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// The MD5 of the UTF-8 bytes of input, as 32 lowercase hex digits.
		/// </summary>
		public static string GetMd5Hash(MD5 md5, string input)
		{
			byte[] data = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
			StringBuilder builder = new StringBuilder();
			for (int i = 0; i < data.Length; i++)
			{
				// Each byte becomes two lowercase hex digits, so 0x0A is written as "0a".
				builder.Append(data[i].ToString("x2"));
			}
			return builder.ToString();
		}

		/// <summary>
		/// Takes and returns object so it can serve as a dispatcher callback.
		/// </summary>
		private object GetPrimaryText(object state)
		{
			return GetValue(PrimaryTextProperty);
		}

		private object GetSecondaryText(object state)
		{
			return GetValue(SecondaryTextProperty);
		}

		/// <summary>
		/// With no stored version, the next ServerVersionChecker run just records the version it
		/// reads.
		/// </summary>
		private void ResetOpenVpnVersion()
		{
			Settings.OpenVPNVersion = "";
		}

		/// <summary>
		/// Holds the window and the text so that SetValue can run from a callback that receives
		/// only an object state; SecondaryTextBinder does the same for the secondary text.
		/// </summary>
		private sealed class PrimaryTextBinder
		{
			public MainWindow Window;

			public string Text;

			public void SetPrimaryText(object state)
			{
				Window.SetValue(MainWindow.PrimaryTextProperty, Text);
			}
		}

		private sealed class SecondaryTextBinder
		{
			public MainWindow Window;

			public string Text;

			public void SetSecondaryText(object state)
			{
				Window.SetValue(MainWindow.SecondaryTextProperty, Text);
			}
		}

		private sealed class ProtectionNotifier
		{
			public string BlockedItem;

			public string BlockedUrl;

			/// <summary>
			/// Shows the balloon only for URLs starting with lower-case "https"; the check is
			/// case-sensitive, so "HTTPS" is skipped.
			/// </summary>
			public void NotifyProtectionBlocked()
			{
				if (!BlockedUrl.StartsWith("https"))
				{
					return;
				}
				MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
				mainWindow.TrayIcon.BalloonTipText = string.Concat("Your ", miralio.App.ProductName, " Web Protection Addon has just blocked ", BlockedItem);
				mainWindow.TrayIcon.ShowBalloonTip(1000);
			}
		}

		private sealed class ServerVersionChecker
		{
			public WebEndpoints.DownloadCompletedEventArgs DownloadResult;

			public MainWindow Window;

			/// <summary>
			/// When no version is stored, or none could be read from the reply, the read value is
			/// stored, even if empty, and the method stops. Otherwise both strings are compared as
			/// System.Version, which throws on non-numeric text. Parts compare as numbers, so 2.4.9
			/// is less than 2.4.10.
			/// </summary>
			public void CheckServerVersion()
			{
				string version = string.Empty;
				version = PageHelper.ExtractVersion(DownloadResult.Result.ToString());
				if (string.IsNullOrEmpty(Window.Settings.OpenVPNVersion) || string.IsNullOrEmpty(version))
				{
					Window.Settings.OpenVPNVersion = version;
					return;
				}
				Version currentVersion = new Version(Window.Settings.OpenVPNVersion);
				Version latestVersion = new Version(version);
				// A newer version triggers a fresh server-list fetch, whose reply reaches
				// OnServerListReceived. The stored version is not updated here.
				if (currentVersion < latestVersion)
				{
					try
					{
						WebEndpoints.Fetch("https://s3.amazonaws.com/miralio-apps/windows/servers.xml");
					}
					catch
					{
					}
				}
			}
		}
	}
}
