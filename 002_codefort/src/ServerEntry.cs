using System;
using System.Windows;
using miralio.App_Code;

public sealed partial class ServerEntry : DependencyObject
{
    #region DependencyProperties
    public static readonly DependencyProperty IsIvacycertProperty =
      DependencyProperty.Register(
      "IsIvacycert",
      typeof(bool),
      typeof(ServerEntry),
      new PropertyMetadata(false)
      );

    /// <summary>
    /// IsVirtual defaults to true here and in the constructor, so an entry counts as virtual unless
    /// told otherwise.
    /// </summary>
    public static readonly DependencyProperty IsVirtualProperty =
        DependencyProperty.Register(
        "IsVirtual",
        typeof(bool),
        typeof(ServerEntry),
        new PropertyMetadata(true)
        );

    public static readonly DependencyProperty PurposeProperty =
        DependencyProperty.Register(
        "Purpose",
        typeof(string),
        typeof(ServerEntry)
        );

    public static readonly DependencyProperty PurposeIDProperty =
        DependencyProperty.Register(
        "PurposeID",
        typeof(int),
        typeof(ServerEntry)
        );

    public static readonly DependencyProperty PurposeSortProperty =
      DependencyProperty.Register(
      "PurposeSort",
      typeof(int),
      typeof(ServerEntry)
      );

    public static readonly DependencyProperty IsVirtualTextProperty =
      DependencyProperty.Register(
      "IsVirtualText",
      typeof(string),
      typeof(ServerEntry)
      );

    /// <summary>
    /// "ZZZ" is the flag used when none is set, for example after the parameterless constructor.
    /// </summary>
    public static readonly DependencyProperty FlagProperty =
        DependencyProperty.Register(
        "Flag",
        typeof(string),
        typeof(ServerEntry),
        new PropertyMetadata("ZZZ")
        );

    // Using a DependencyProperty as the backing store for IsBorderEnabled.  This enables animation, styling, binding, etc...
    public static readonly DependencyProperty IsBorderEnabledProperty =
        DependencyProperty.Register(
        "IsBorderEnabled",
        typeof(bool),
        typeof(ServerEntry)
        );

    // Using a DependencyProperty as the backing store for IsWideEnable.  This enables animation, styling, binding, etc...
    public static readonly DependencyProperty IsWideEnableProperty =
        DependencyProperty.Register(
        "IsWideEnable",
        typeof(bool),
        typeof(ServerEntry)
        );

    public static readonly DependencyProperty NameProperty =
        DependencyProperty.Register(
        "Name",
        typeof(string),
        typeof(ServerEntry)
        );

    public static readonly DependencyProperty ServerCountProperty =
        DependencyProperty.Register(
        "ServerCount",
        typeof(string),
        typeof(ServerEntry)
        );

    public static readonly DependencyProperty FullNameProperty =
        DependencyProperty.Register(
        "FullName",
        typeof(string),
        typeof(ServerEntry)
        );

    public static readonly DependencyProperty ProtocolsProperty =
        DependencyProperty.Register(
        "Protocols",
        typeof(System.Collections.ObjectModel.Collection<Protocol>),
        typeof(ServerEntry)
        );

    public static readonly DependencyProperty PurposesProperty =
        DependencyProperty.Register(
        "Purposes",
        typeof(System.Collections.ObjectModel.Collection<Purpose>),
        typeof(ServerEntry)
        );

    public static readonly DependencyProperty CountryProperty =
        DependencyProperty.Register(
        "Country",
        typeof(string),
        typeof(ServerEntry)
        );

    public static readonly DependencyProperty CityProperty =
        DependencyProperty.Register(
        "City",
        typeof(string),
        typeof(ServerEntry)
        );

    public static readonly DependencyProperty LocationProperty =
        DependencyProperty.Register(
        "Location",
        typeof(string),
        typeof(ServerEntry)
        );

    public static readonly DependencyProperty ProtocolProperty =
        DependencyProperty.Register(
        "Protocol",
        typeof(ProtocolEnum),
        typeof(ServerEntry)
        );

    public static readonly DependencyProperty GroupProperty =
        DependencyProperty.Register(
        "Group",
        typeof(string),
        typeof(ServerEntry)
        );

    /// <summary>
    /// ServerId reads 0 until set.
    /// </summary>
    public static readonly DependencyProperty ServerIdProperty =
        DependencyProperty.Register(
        "ServerId",
        typeof(int),
        typeof(ServerEntry)
        );

    public static readonly DependencyProperty IsSelectedProperty =
        DependencyProperty.Register(
        "IsSelected",
        typeof(bool),
        typeof(ServerEntry)
        );
    #endregion
    #region public events
    // Declaration
    public delegate void UrlChangedHandler(object sender, UrlChangedEventArgs e);

    // Custom event argument to be passed to client
    public sealed class UrlChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The URL is fixed at construction.
        /// </summary>
        public readonly string Url;
        public UrlChangedEventArgs(string url) { Url = url; }
    }
    #endregion
    private UrlChangedHandler handler;

    /// <summary>
    /// These fields are separate from the Protocols and Purposes dependency properties and are not
    /// set by the constructors.
    /// </summary>
    System.Collections.ObjectModel.Collection<Protocol> protocol;
    System.Collections.ObjectModel.Collection<Purpose> purpose;

    public ServerEntry() { }

    /// <summary>
    /// This constructor does not set FullName, Country, Protocols or ServerId. ToString returns
    /// FullName, so it gives null for entries built only this way.
    /// </summary>
    public ServerEntry(string name, string servers, string flag,
                    bool isBorderEnabled = true, bool isWideEnable = true,
                    string purpose = "", int purposeid = 0, bool isvirtual = true, string isvirtualtext = "", int purposesort = 0, bool isivacycert = false)
    {
        this.Name = name;
        this.Flag = flag;
        this.IsBorderEnabled = isBorderEnabled;
        // The server count is kept as display text, not as a number.
        this.ServerCount = servers;
        this.IsWideEnable = isWideEnable;
        this.Purpose = purpose;
        this.PurposeID = purposeid;
        this.IsVirtual = isvirtual;
        this.IsIvacycert = isivacycert;
        this.IsVirtualText = isvirtualtext;

        this.PurposeSort = purposesort;
    }

    #region Url event
    /// <summary>
    /// Raised by the Url setter when the URL changes; the handlers are kept in the handler field.
    /// </summary>
    public event UrlChangedHandler UrlChanged
    {
        add { this.handler += value; }
        remove { this.handler -= value; }
    }
    #endregion
    #region Properties
    public string Name
    {
        get { return (string)GetValue(NameProperty); }
        set { SetValue(NameProperty, value); }
    }

    public string FullName
    {
        get { return (string)GetValue(FullNameProperty); }
        set { SetValue(FullNameProperty, value); }
    }

    public string Country
    {
        get { return (string)GetValue(CountryProperty); }
        set { SetValue(CountryProperty, value); }
    }

    public string Flag
    {
        get { return (string)GetValue(FlagProperty); }
        set { SetValue(FlagProperty, value); }
    }

    public string ServerCount
    {
        get { return (string)GetValue(ServerCountProperty); }
        set { SetValue(ServerCountProperty, value); }
    }

    public bool IsBorderEnabled
    {
        get { return (bool)GetValue(IsBorderEnabledProperty); }
        set { SetValue(IsBorderEnabledProperty, value); }
    }

    public bool IsWideEnable
    {
        get { return (bool)GetValue(IsWideEnableProperty); }
        set { SetValue(IsWideEnableProperty, value); }
    }

    public bool IsVirtual
    {
        get { return (bool)GetValue(IsVirtualProperty); }
        set { SetValue(IsVirtualProperty, value); }
    }

    public string IsVirtualText
    {
        get { return (string)GetValue(IsVirtualTextProperty); }
        set { SetValue(IsVirtualTextProperty, value); }
    }

    public bool IsIvacycert
    {
        get { return (bool)GetValue(IsIvacycertProperty); }
        set { SetValue(IsIvacycertProperty, value); }
    }

    public string Purpose
    {
        get { return (string)GetValue(PurposeProperty); }
        set { SetValue(PurposeProperty, value); }
    }

    public int PurposeID
    {
        get { return (int)GetValue(PurposeIDProperty); }
        set { SetValue(PurposeIDProperty, value); }
    }

    public int PurposeSort
    {
        get { return (int)GetValue(PurposeSortProperty); }
        set { SetValue(PurposeSortProperty, value); }
    }

    public System.Collections.ObjectModel.Collection<Protocol> Protocols
    {
        get { return (System.Collections.ObjectModel.Collection<Protocol>)GetValue(ProtocolsProperty); }
        set { SetValue(ProtocolsProperty, value); }
    }

    public System.Collections.ObjectModel.Collection<Purpose> Purposes
    {
        get { return (System.Collections.ObjectModel.Collection<Purpose>)GetValue(PurposesProperty); }
        set { SetValue(PurposesProperty, value); }
    }

    /// <summary>
    /// -1 until set, so a new empty entry is told apart from the dedicated server (0) and the
    /// random-server entry (9999). Server-list entries carry the id of their &lt;server&gt;.
    /// </summary>
    public int Id
    {
        get { return this.id; }
        set { this.id = value; }
    }

    /// <summary>
    /// The id the web services know the location by (the country= parameter); for server-list
    /// entries it is the same number as Id, kept as text.
    /// </summary>
    public string CountryID
    {
        get { return this.countryId; }
        set { this.countryId = value; }
    }

    /// <summary>
    /// Host dialled for PPTP and L2TP. Setting a different value raises UrlChanged with the new URL.
    /// </summary>
    public string Url
    {
        get { return this.url; }
        set
        {
            if (this.url == value)
                return;
            this.url = value;
            if (this.handler != null)
                this.handler(this, new UrlChangedEventArgs(value));
        }
    }

    public string SstpUrl
    {
        get { return this.sstpUrl; }
        set { this.sstpUrl = value; }
    }

    public string OvpnUDPUrl
    {
        get { return this.ovpnUdpUrl; }
        set { this.ovpnUdpUrl = value; }
    }

    public string OvpnTCPUrl
    {
        get { return this.ovpnTcpUrl; }
        set { this.ovpnTcpUrl = value; }
    }

    /// <summary>
    /// First key of the country list's sort order (then Name).
    /// </summary>
    public string Sort
    {
        get { return this.sort; }
        set { this.sort = value; }
    }

    public int do_enc
    {
        get { return this.doEnc; }
        set { this.doEnc = value; }
    }
    #endregion

    private int id = -1;
    private string countryId;
    private string url;
    private string sstpUrl;
    private string ovpnUdpUrl;
    private string ovpnTcpUrl;
    private string sort;
    private int doEnc;

    /// <summary>
    /// The entry of Protocols with the given name, or null. Automatic is a choice of the client, not
    /// a protocol a server lists: unless the server names it, it stands for the first usable
    /// (status not 0) PPTP, L2TP or SSTP entry, in the order listed.
    /// </summary>
    public Protocol GetProtocol(ProtocolEnum name)
    {
        if (this.Protocols == null)
            return null;

        foreach (Protocol protocol in this.Protocols)
        {
            if (protocol != null && protocol.Name == name)
                return protocol;
        }

        if (name != ProtocolEnum.Automatic)
            return null;

        foreach (Protocol protocol in this.Protocols)
        {
            if (protocol == null || protocol.Port == 0)
                continue;
            if (protocol.Name == ProtocolEnum.PPTP || protocol.Name == ProtocolEnum.L2TP || protocol.Name == ProtocolEnum.SSTP)
                return protocol;
        }
        return null;
    }

    /// <summary>
    /// The status the list gives a protocol is kept in Port; 0 marks it as unusable on this server.
    /// </summary>
    public bool SupportsProtocol(ProtocolEnum name)
    {
        Protocol protocol = this.GetProtocol(name);
        return protocol != null && protocol.Port != 0;
    }

    /// <summary>
    /// True when at least one listed protocol is usable.
    /// </summary>
    public bool IsAvailable()
    {
        if (this.Protocols == null)
            return false;

        foreach (Protocol protocol in this.Protocols)
        {
            if (protocol != null && protocol.Port != 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Automatic when the server has a usable RAS protocol, otherwise the first usable protocol
    /// listed, otherwise None.
    /// </summary>
    public ProtocolEnum GetDefaultProtocol()
    {
        if (this.SupportsProtocol(ProtocolEnum.Automatic))
            return ProtocolEnum.Automatic;

        if (this.Protocols != null)
        {
            foreach (Protocol protocol in this.Protocols)
            {
                if (protocol != null && protocol.Port != 0)
                    return protocol.Name;
            }
        }
        return ProtocolEnum.None;
    }

    public override string ToString()
    {
        return this.FullName;
    }
}
