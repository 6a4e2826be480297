/*
 * Holds the application's settings in memory. It gives every setting a default and then overlays
 * whatever settings.xml supplies. Save writes the stored settings back to the file; ClientIP and
 * ISOCode are kept only in memory. The constructor must set every field before Load runs, because
 * each reader falls back on the field's current value. So a setting that is absent or cannot be
 * parsed keeps its default, while the others still load. The notifying setters raise
 * PropertyChanged only on a real change. ChartUnit and ChartDuration also raise SpeedUnitChanged
 * and RefreshIntervalChanged. The folder of the settings path also fixes where the connection log
 * and the user's purposes list are kept.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Xml;
using ___codefort;
using log4net;

namespace miralio.App_Code
{
    /// <summary>
    /// The user's settings. Kept in %ProgramData%\Miralio\settings.xml: one element per setting
    /// under the root element, its value in a "value" attribute (the form SettingsPage.ReadSetting
    /// reads back). The connection log is kept beside it in connection.log.
    /// </summary>
    public sealed class AppSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Joined to the data folder by DefaultPath; the file name is also the root of every path
        /// this instance derives.
        /// </summary>
        public const string SettingsFileName = "settings.xml";

        /// <summary>
        /// Combined with the folder of settingsPath, not with DataFolder, so an instance built on
        /// another path logs beside its own settings file.
        /// </summary>
        public const string ConnectionLogFileName = "connection.log";

        private static readonly ILog logger = LogManager.GetLogger(typeof(AppSettings));

        /// <summary>
        /// Fixed at construction; Load, Save, AppendLog and the derived paths all read it, so none
        /// of them can be pointed elsewhere afterwards.
        /// </summary>
        private readonly string settingsPath;

        /// <summary>
        /// Maps a chart duration (a RefreshInterval value cast to int) to its display text. It is
        /// filled once in the constructor and handed out by reference through ChartDurations, so a
        /// caller that edits it changes it for every user of this instance.
        /// </summary>
        private readonly Dictionary<int, string> chartDurations;

        private string username;
        private string password;
        private bool shouldSaveCredentials;
        private string encryptionState;
        private bool redial;
        private bool autoConnect;
        private bool launchOnStartup;
        private string chartUnit;
        private int chartDuration;
        private bool isChartAutoscaled;
        private int bound;
        private bool dns;
        private bool windowsFirewall;
        private bool ipv6Protection;
        private bool internetCheck;
        private bool redialInternetCheck;
        private bool stopInternetCheck;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised after PropertyChanged, and only when ChartDuration really changes; it carries the
        /// new value.
        /// </summary>
        public event EventHandler<IntervalChangedEventArgs> RefreshIntervalChanged;

        /// <summary>
        /// Raised after PropertyChanged, and only when ChartUnit really changes; it carries the
        /// unit exactly as assigned.
        /// </summary>
        public event EventHandler<SpeedUnitChangedEventArgs> SpeedUnitChanged;

        /// <summary>
        /// Loads the settings of %ProgramData%\Miralio\settings.xml.
        /// </summary>
        public AppSettings() : this(DefaultPath)
        {
        }

        /// <summary>
        /// Loads the settings of the given file; a missing, unreadable or malformed file gives the
        /// defaults.
        /// </summary>
        public AppSettings(string path)
        {
            this.settingsPath = path;
            // The keys are the int values of the RefreshInterval members. Dictionary.Add throws if
            // two of them are equal, so these five members must keep distinct values.
            this.chartDurations = new Dictionary<int, string>();
            this.chartDurations.Add((int)RefreshInterval.OneMinute, "1 minute");
            this.chartDurations.Add((int)RefreshInterval.TenMinutes, "10 minutes");
            this.chartDurations.Add((int)RefreshInterval.ThirtyMinutes, "30 minutes");
            this.chartDurations.Add((int)RefreshInterval.OneHour, "1 hour");
            this.chartDurations.Add((int)RefreshInterval.FiveHours, "5 hours");
            // ClientIP and ISOCode are neither written by Save nor read by Load, so they start
            // empty on every run until something assigns them.
            this.ClientIP = "";
            this.ISOCode = "";
            this.username = "";
            this.password = "";
            this.shouldSaveCredentials = false;
            this.SuccessServerId = 0;
            this.SuccessServerProtocol = ProtocolEnum.Automatic;
            this.DedicatedServer = "";
            this.DedicatedSharedKey = "";
            this.encryptionState = "";
            this.redial = false;
            this.autoConnect = false;
            this.launchOnStartup = false;
            this.chartUnit = "kbps";
            // OneMinute is one of the keys added above, so a fresh instance points at a listed
            // duration. Load accepts any integer for ChartDuration, so a value read from the file
            // need not be a key of ChartDurations.
            this.chartDuration = (int)RefreshInterval.OneMinute;
            this.isChartAutoscaled = true;
            this.bound = 100;
            this.dns = false;
            this.windowsFirewall = false;
            this.ipv6Protection = false;
            this.internetCheck = false;
            this.redialInternetCheck = false;
            this.stopInternetCheck = false;
            this.DefaultGateway = "";
            this.RevertDns = "";
            // Unlike the other string settings, this one has a non-empty default. It survives only
            // when the DnsIP element or its value attribute is missing from the file.
            this.DnsIP = "8.8.8.8";
            this.MalwareActive = false;
            this.MalwareState = false;
            this.OpenVPNVersion = "";
            // Must stay last. Each Read call returns the field's current value when the file lacks
            // the setting, so moving any default below this line would leave that setting without
            // its default.
            this.Load();
        }

        public static string DataFolder
        {
            get
            {
                // The folder name is appended as is, with no separator inserted. The result is a
                // proper subfolder only if DataFolderName starts with a path separator.
                return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + miralio.App.DataFolderName;
            }
        }

        public static string DefaultPath
        {
            get
            {
                return Path.Combine(DataFolder, SettingsFileName);
            }
        }

        public string ConnectionLogPath
        {
            get
            {
                // Derived from settingsPath rather than stored, so it always follows the folder
                // the settings are loaded from.
                return Path.Combine(Path.GetDirectoryName(this.settingsPath), ConnectionLogFileName);
            }
        }

        /// <summary>
        /// The text shown for each chart duration (the RefreshInterval values, in seconds).
        /// </summary>
        public Dictionary<int, string> ChartDurations
        {
            get
            {
                // Returns the same dictionary on every call, not a copy.
                return this.chartDurations;
            }
        }

        /// <summary>
        /// The public IP address of this computer, as the ip_location service gave it.
        /// </summary>
        public string ClientIP { get; set; }

        /// <summary>
        /// The ISO country code of the public IP address, as the ip_location service gave it.
        /// </summary>
        public string ISOCode { get; set; }

        /// <summary>
        /// The purposes list kept in the data folder.
        /// </summary>
        public string UserPurposesPath
        {
            get
            {
                return Path.Combine(Path.GetDirectoryName(this.settingsPath), "purposes.xml");
            }
        }

        /// <summary>
        /// The purposes list shipped in the install folder, used when UserPurposesPath cannot be read.
        /// </summary>
        public string DefaultPurposesPath
        {
            get
            {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "purposes.xml");
            }
        }

        /// <summary>
        /// The install folder, which holds iso_3166-1_list_en.xml.
        /// </summary>
        public string InstallFolder
        {
            get
            {
                return AppDomain.CurrentDomain.BaseDirectory;
            }
        }

        public string Username
        {
            get
            {
                return this.username;
            }
            set
            {
                // String == compares by value, so assigning the current text returns here without
                // notifying; null equals only null. The notifying setters below all follow this
                // same pattern.
                if (this.username == value)
                {
                    return;
                }
                this.username = value;
                this.OnPropertyChanged("Username");
            }
        }

        public string Password
        {
            get
            {
                return this.password;
            }
            set
            {
                if (this.password == value)
                {
                    return;
                }
                this.password = value;
                this.OnPropertyChanged("Password");
            }
        }

        public bool ShouldSaveCredentials
        {
            get
            {
                return this.shouldSaveCredentials;
            }
            set
            {
                if (this.shouldSaveCredentials == value)
                {
                    return;
                }
                this.shouldSaveCredentials = value;
                this.OnPropertyChanged("ShouldSaveCredentials");
            }
        }

        /// <summary>
        /// This and the other auto-properties raise no PropertyChanged, so a binding to them does
        /// not refresh when they are assigned.
        /// </summary>
        public int SuccessServerId { get; set; }

        public ProtocolEnum SuccessServerProtocol { get; set; }

        public string DedicatedServer { get; set; }

        public string DedicatedSharedKey { get; set; }

        public string EncryptionState
        {
            get
            {
                return this.encryptionState;
            }
            set
            {
                if (this.encryptionState == value)
                {
                    return;
                }
                this.encryptionState = value;
                this.OnPropertyChanged("EncryptionState");
            }
        }

        public bool Redial
        {
            get
            {
                return this.redial;
            }
            set
            {
                if (this.redial == value)
                {
                    return;
                }
                this.redial = value;
                this.OnPropertyChanged("Redial");
            }
        }

        public bool AutoConnect
        {
            get
            {
                return this.autoConnect;
            }
            set
            {
                if (this.autoConnect == value)
                {
                    return;
                }
                this.autoConnect = value;
                this.OnPropertyChanged("AutoConnect");
            }
        }

        public bool LaunchOnStartup
        {
            get
            {
                return this.launchOnStartup;
            }
            set
            {
                if (this.launchOnStartup == value)
                {
                    return;
                }
                this.launchOnStartup = value;
                this.OnPropertyChanged("LaunchOnStartup");
            }
        }

        public string ChartUnit
        {
            get
            {
                return this.chartUnit;
            }
            set
            {
                if (this.chartUnit == value)
                {
                    return;
                }
                this.chartUnit = value;
                this.OnPropertyChanged("ChartUnit");
                // Runs after the PropertyChanged above. The setter passes on any string, so
                // listeners get whatever was assigned, not only kbps or mbps.
                this.OnSpeedUnitChanged(value);
            }
        }

        public int ChartDuration
        {
            get
            {
                return this.chartDuration;
            }
            set
            {
                if (this.chartDuration == value)
                {
                    return;
                }
                this.chartDuration = value;
                this.OnPropertyChanged("ChartDuration");
                // Runs after the PropertyChanged above, with the new value. Listeners receive it
                // even when it is not a key of ChartDurations.
                this.OnRefreshIntervalChanged(value);
            }
        }

        public bool IsChartAutoscaled
        {
            get
            {
                return this.isChartAutoscaled;
            }
            set
            {
                if (this.isChartAutoscaled == value)
                {
                    return;
                }
                this.isChartAutoscaled = value;
                this.OnPropertyChanged("IsChartAutoscaled");
            }
        }

        public int Bound
        {
            get
            {
                return this.bound;
            }
            set
            {
                if (this.bound == value)
                {
                    return;
                }
                this.bound = value;
                this.OnPropertyChanged("Bound");
            }
        }

        public bool Dns
        {
            get
            {
                return this.dns;
            }
            set
            {
                if (this.dns == value)
                {
                    return;
                }
                this.dns = value;
                this.OnPropertyChanged("Dns");
            }
        }

        public bool WindowsFirewall
        {
            get
            {
                return this.windowsFirewall;
            }
            set
            {
                if (this.windowsFirewall == value)
                {
                    return;
                }
                this.windowsFirewall = value;
                this.OnPropertyChanged("WindowsFirewall");
            }
        }

        public bool IPv6Protection
        {
            get
            {
                return this.ipv6Protection;
            }
            set
            {
                if (this.ipv6Protection == value)
                {
                    return;
                }
                this.ipv6Protection = value;
                this.OnPropertyChanged("IPv6Protection");
            }
        }

        public bool InternetCheck
        {
            get
            {
                return this.internetCheck;
            }
            set
            {
                if (this.internetCheck == value)
                {
                    return;
                }
                this.internetCheck = value;
                this.OnPropertyChanged("InternetCheck");
            }
        }

        public bool RedialInternetCheck
        {
            get
            {
                return this.redialInternetCheck;
            }
            set
            {
                if (this.redialInternetCheck == value)
                {
                    return;
                }
                this.redialInternetCheck = value;
                this.OnPropertyChanged("RedialInternetCheck");
            }
        }

        public bool StopInternetCheck
        {
            get
            {
                return this.stopInternetCheck;
            }
            set
            {
                if (this.stopInternetCheck == value)
                {
                    return;
                }
                this.stopInternetCheck = value;
                this.OnPropertyChanged("StopInternetCheck");
            }
        }

        public string DefaultGateway { get; set; }

        public string RevertDns { get; set; }

        public string DnsIP { get; set; }

        public bool MalwareActive { get; set; }

        public bool MalwareState { get; set; }

        public string OpenVPNVersion { get; set; }

        /// <summary>
        /// Adds a line to the connection log (connection.log beside settings.xml).
        /// </summary>
        public void AppendLog(string log)
        {
            try
            {
                // AppendAllText creates a missing file but not a missing folder, so the folder is
                // created first. CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(this.settingsPath));
                // The newline is added here, so the text passed in should not end with one. Each
                // call adds exactly one line.
                File.AppendAllText(this.ConnectionLogPath, log + Environment.NewLine);
            }
            catch (IOException ex)
            {
                // Only I/O and access failures are caught, and they are only logged. The caller
                // gets no sign that the line was lost.
                logger.Error("Unable to write the connection log", ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                logger.Error("Unable to write the connection log", ex);
            }
        }

        public void Save()
        {
            // The whole document is built in memory first, so the file is written in one call at
            // the end.
            XmlDocument document = new XmlDocument();
            // The declaration states UTF-8, the encoding the document is written in by Save to a
            // path.
            document.AppendChild(document.CreateXmlDeclaration("1.0", "utf-8", null));
            XmlElement root = document.CreateElement("settings");
            document.AppendChild(root);
            // WriteValue writes null as an empty value attribute. A null setting therefore loads
            // back as "" rather than null.
            WriteValue(document, root, "Username", this.username);
            WriteValue(document, root, "Password", this.password);
            // The invariant culture gives "True" or "False", which bool.TryParse in ReadBool reads
            // back.
            WriteValue(document, root, "ShouldSaveCredentials", Convert.ToString(this.shouldSaveCredentials, CultureInfo.InvariantCulture));
            // An invariant integer has no group separators, which keeps it parseable by ReadInt.
            // For example, 1200 is written as "1200", not "1,200".
            WriteValue(document, root, "SuccessServerId", Convert.ToString(this.SuccessServerId, CultureInfo.InvariantCulture));
            // An enum's ToString gives the member name, which ReadProtocol parses back. A value
            // that matches no member prints as its number, and IsDefined then rejects it on load,
            // so the default comes back.
            WriteValue(document, root, "SuccessServerProtocol", this.SuccessServerProtocol.ToString());
            WriteValue(document, root, "DedicatedServer", this.DedicatedServer);
            WriteValue(document, root, "DedicatedSharedKey", this.DedicatedSharedKey);
            WriteValue(document, root, "EncryptionState", this.encryptionState);
            WriteValue(document, root, "Redial", Convert.ToString(this.redial, CultureInfo.InvariantCulture));
            WriteValue(document, root, "AutoConnect", Convert.ToString(this.autoConnect, CultureInfo.InvariantCulture));
            WriteValue(document, root, "LaunchOnStartup", Convert.ToString(this.launchOnStartup, CultureInfo.InvariantCulture));
            WriteValue(document, root, "ChartUnit", this.chartUnit);
            WriteValue(document, root, "ChartDuration", Convert.ToString(this.chartDuration, CultureInfo.InvariantCulture));
            WriteValue(document, root, "IsChartAutoscaled", Convert.ToString(this.isChartAutoscaled, CultureInfo.InvariantCulture));
            WriteValue(document, root, "Bound", Convert.ToString(this.bound, CultureInfo.InvariantCulture));
            WriteValue(document, root, "Dns", Convert.ToString(this.dns, CultureInfo.InvariantCulture));
            WriteValue(document, root, "WindowsFirewall", Convert.ToString(this.windowsFirewall, CultureInfo.InvariantCulture));
            WriteValue(document, root, "IPv6Protection", Convert.ToString(this.ipv6Protection, CultureInfo.InvariantCulture));
            WriteValue(document, root, "InternetCheck", Convert.ToString(this.internetCheck, CultureInfo.InvariantCulture));
            WriteValue(document, root, "RedialInternetCheck", Convert.ToString(this.redialInternetCheck, CultureInfo.InvariantCulture));
            WriteValue(document, root, "StopInternetCheck", Convert.ToString(this.stopInternetCheck, CultureInfo.InvariantCulture));
            WriteValue(document, root, "DefaultGateway", this.DefaultGateway);
            WriteValue(document, root, "RevertDns", this.RevertDns);
            WriteValue(document, root, "DnsIP", this.DnsIP);
            WriteValue(document, root, "MalwareActive", Convert.ToString(this.MalwareActive, CultureInfo.InvariantCulture));
            WriteValue(document, root, "MalwareState", Convert.ToString(this.MalwareState, CultureInfo.InvariantCulture));
            WriteValue(document, root, "OpenVPNVersion", this.OpenVPNVersion);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(this.settingsPath));
                // Replaces any existing file as a whole. Element order on disk follows the
                // WriteValue calls above.
                document.Save(this.settingsPath);
            }
            catch (IOException ex)
            {
                // A failed save is logged and not thrown. The values in memory stay as they are,
                // and the caller is not told.
                logger.Error("Unable to save the settings to " + this.settingsPath, ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                logger.Error("Unable to save the settings to " + this.settingsPath, ex);
            }
        }

        private void Load()
        {
            XmlElement root;
            try
            {
                // With no file, every setting keeps the default the constructor gave it.
                if (!File.Exists(this.settingsPath))
                {
                    return;
                }
                XmlDocument document = new XmlDocument();
                // With no resolver, any external DTD or entity that the file references is not
                // fetched while loading.
                document.XmlResolver = null;
                document.Load(this.settingsPath);
                root = document.DocumentElement;
            }
            catch (Exception)
            {
                // Any failure to read or parse the file, such as malformed XML, discards the whole
                // file, so every setting keeps its default. Nothing is logged here.
                return;
            }
            if (root == null)
            {
                return;
            }
            // Fields are assigned directly, bypassing the setters, so loading raises neither
            // PropertyChanged nor the chart events.
            this.username = ReadString(root, "Username", this.username);
            this.password = ReadString(root, "Password", this.password);
            this.shouldSaveCredentials = ReadBool(root, "ShouldSaveCredentials", this.shouldSaveCredentials);
            this.SuccessServerId = ReadInt(root, "SuccessServerId", this.SuccessServerId);
            this.SuccessServerProtocol = ReadProtocol(root, "SuccessServerProtocol", this.SuccessServerProtocol);
            this.DedicatedServer = ReadString(root, "DedicatedServer", this.DedicatedServer);
            this.DedicatedSharedKey = ReadString(root, "DedicatedSharedKey", this.DedicatedSharedKey);
            this.encryptionState = ReadString(root, "EncryptionState", this.encryptionState);
            this.redial = ReadBool(root, "Redial", this.redial);
            this.autoConnect = ReadBool(root, "AutoConnect", this.autoConnect);
            this.launchOnStartup = ReadBool(root, "LaunchOnStartup", this.launchOnStartup);
            this.chartUnit = ReadString(root, "ChartUnit", this.chartUnit);
            // A non-numeric or overflowing value keeps the current default. Any integer that
            // parses is taken, whether or not it is a key of ChartDurations.
            this.chartDuration = ReadInt(root, "ChartDuration", this.chartDuration);
            this.isChartAutoscaled = ReadBool(root, "IsChartAutoscaled", this.isChartAutoscaled);
            this.bound = ReadInt(root, "Bound", this.bound);
            this.dns = ReadBool(root, "Dns", this.dns);
            this.windowsFirewall = ReadBool(root, "WindowsFirewall", this.windowsFirewall);
            this.ipv6Protection = ReadBool(root, "IPv6Protection", this.ipv6Protection);
            this.internetCheck = ReadBool(root, "InternetCheck", this.internetCheck);
            this.redialInternetCheck = ReadBool(root, "RedialInternetCheck", this.redialInternetCheck);
            this.stopInternetCheck = ReadBool(root, "StopInternetCheck", this.stopInternetCheck);
            this.DefaultGateway = ReadString(root, "DefaultGateway", this.DefaultGateway);
            this.RevertDns = ReadString(root, "RevertDns", this.RevertDns);
            this.DnsIP = ReadString(root, "DnsIP", this.DnsIP);
            this.MalwareActive = ReadBool(root, "MalwareActive", this.MalwareActive);
            this.MalwareState = ReadBool(root, "MalwareState", this.MalwareState);
            this.OpenVPNVersion = ReadString(root, "OpenVPNVersion", this.OpenVPNVersion);
        }

        private static string ReadValue(XmlElement root, string name)
        {
            // The indexer returns the first child element with this name, so a later duplicate
            // element is ignored.
            XmlElement element = root[name];
            // Null means missing, and callers turn it into their default. An attribute that is
            // present but empty returns "", which ReadString keeps but the bool, int and enum
            // readers reject.
            if (element == null || !element.HasAttribute("value"))
            {
                return null;
            }
            return element.GetAttribute("value");
        }

        private static string ReadString(XmlElement root, string name, string defaultValue)
        {
            string value = ReadValue(root, name);
            // Only null falls back. An empty string from the file replaces the default.
            return value ?? defaultValue;
        }

        private static bool ReadBool(XmlElement root, string name, bool defaultValue)
        {
            bool result;
            // bool.TryParse ignores case and surrounding whitespace, and fails on null. For
            // example, "true" or " False " parse, while "yes", "1" or a missing value give
            // defaultValue.
            if (bool.TryParse(ReadValue(root, name), out result))
            {
                return result;
            }
            return defaultValue;
        }

        private static int ReadInt(XmlElement root, string name, int defaultValue)
        {
            int result;
            // NumberStyles.Integer allows surrounding whitespace and a leading sign, but no group
            // separators or decimals. For example, " -5 " gives -5, while "1,000", "2.5" or
            // "99999999999" (over Int32.MaxValue) give defaultValue.
            if (int.TryParse(ReadValue(root, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
            {
                return result;
            }
            return defaultValue;
        }

        private static ProtocolEnum ReadProtocol(XmlElement root, string name, ProtocolEnum defaultValue)
        {
            ProtocolEnum result;
            string value = ReadValue(root, name);
            // The parse is case-sensitive and also accepts digits and comma lists. IsDefined then
            // keeps only a result equal to a named member. For example, "7" with no member of
            // value 7 gives defaultValue.
            if (value != null && Enum.TryParse<ProtocolEnum>(value, out result) && Enum.IsDefined(typeof(ProtocolEnum), result))
            {
                return result;
            }
            return defaultValue;
        }

        private static void WriteValue(XmlDocument document, XmlElement root, string name, string value)
        {
            XmlElement element = document.CreateElement(name);
            // A null value is written as an empty attribute, so every element Save writes carries
            // a value attribute.
            element.SetAttribute("value", value ?? "");
            root.AppendChild(element);
        }

        private void OnPropertyChanged(string propertyName)
        {
            // The handler is copied to a local first, so a handler removed on another thread
            // between the null check and the call cannot leave a null delegate.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                // Handlers run synchronously on the thread that assigned the property, before the
                // setter returns.
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void OnRefreshIntervalChanged(int interval)
        {
            EventHandler<IntervalChangedEventArgs> handler = this.RefreshIntervalChanged;
            if (handler != null)
            {
                handler(this, new IntervalChangedEventArgs(interval));
            }
        }

        private void OnSpeedUnitChanged(string unit)
        {
            // Same local-copy pattern as OnPropertyChanged. The event args carry the unit exactly
            // as assigned.
            EventHandler<SpeedUnitChangedEventArgs> handler = this.SpeedUnitChanged;
            if (handler != null)
            {
                handler(this, new SpeedUnitChangedEventArgs(unit));
            }
        }

        public sealed class IntervalChangedEventArgs : EventArgs
        {
            private readonly int interval;

            public IntervalChangedEventArgs(int interval)
            {
                this.interval = interval;
            }

            /// <summary>
            /// The new chart duration in seconds (a RefreshInterval value).
            /// </summary>
            public int Interval
            {
                get
                {
                    return this.interval;
                }
            }
        }

        public sealed class SpeedUnitChangedEventArgs : EventArgs
        {
            private readonly string unit;

            public SpeedUnitChangedEventArgs(string unit)
            {
                this.unit = unit;
            }

            /// <summary>
            /// The new chart unit, "kbps" or "mbps".
            /// </summary>
            public string Unit
            {
                get
                {
                    return this.unit;
                }
            }
        }
    }
}
