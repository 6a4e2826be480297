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
      new FrameworkPropertyMetadata(false)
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
        new FrameworkPropertyMetadata(true)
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
        new FrameworkPropertyMetadata("ZZZ")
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

    public override string ToString()
    {
        return this.FullName;
    }
}
