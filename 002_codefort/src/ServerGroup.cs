/*
 * A bindable server group made of a name, a country, a ServerEntryCollection and an
 * IsGoldenPackage flag. ServerTemplateSelector reads that flag to pick the group's template.
 * Values live in WPF dependency properties, so bindings see changes made through the wrappers.
 */
using System.Windows;

/// <summary>
/// Server Group Item
/// </summary>
public sealed partial class ServerGroup : DependencyObject
{
    private ServerEntryCollection servers;

    public static readonly DependencyProperty GroupNameProperty =
      DependencyProperty.Register(
      "GroupName",
      typeof(string),
      typeof(ServerGroup)
      );

    public static readonly DependencyProperty ServersProperty =
      DependencyProperty.Register(
      "Servers",
      typeof(ServerEntryCollection),
      typeof(ServerGroup)
      );

    public static readonly DependencyProperty CountryProperty =
      DependencyProperty.Register(
      "Country",
      typeof(string),
      typeof(ServerGroup)
      );

    /// <summary>
    /// Defaults to false, so groups built without the flag get the standard template.
    /// </summary>
    public static readonly DependencyProperty IsGoldenPackageProperty =
      DependencyProperty.Register(
      "IsGoldenPackage",
      typeof(bool),
      typeof(ServerGroup),
      new PropertyMetadata(false)
      );

    /// <summary>
    /// Registered without a default, so it reads null until something sets it.
    /// </summary>
    public static readonly DependencyProperty SelectedServerProperty =
      DependencyProperty.Register(
      "SelectedServer",
      typeof(ServerEntry),
      typeof(ServerGroup)
      );

    public string GroupName
    {
        get { return (string)GetValue(GroupNameProperty); }
        set { SetValue(GroupNameProperty, value); }
    }

    public ServerEntryCollection Servers
    {
        get { return (ServerEntryCollection)GetValue(ServersProperty); }
        set { SetValue(ServersProperty, value); }
    }

    public string Country
    {
        get { return (string)GetValue(CountryProperty); }
        set { SetValue(CountryProperty, value); }
    }

    public bool IsGoldenPackage
    {
        get { return (bool)GetValue(IsGoldenPackageProperty); }
        set { SetValue(IsGoldenPackageProperty, value); }
    }

    public ServerGroup()
    {
    }

    /// <summary>
    /// Country is always set to the fixed text "ZZZ", the same value ServerEntry's Flag defaults
    /// to. The parameterless constructor leaves every property at its default instead.
    /// </summary>
    public ServerGroup(string groupName, ServerEntryCollection servers, bool isGoldenPackage = false)
    {
        this.Country = "ZZZ";
        this.GroupName = groupName;
        // The collection is stored by reference, so servers added to it later appear in this
        // group.
        this.Servers = servers;
        this.IsGoldenPackage = isGoldenPackage;
    }
}
