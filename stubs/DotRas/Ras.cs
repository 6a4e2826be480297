// Stand-in for the enumerations of DotRas (the .NET wrapper of the Windows Remote Access API, an
// OS subsystem): only the values that the client's RasConnectionManager uses.
namespace DotRas
{
    /// <summary>Stands in for the VPN strategy of a phone-book entry (which tunnel type is tried).</summary>
    public enum RasVpnStrategy
    {
        Default,
        PptpOnly,
        PptpFirst,
        L2tpOnly,
        L2tpFirst,
        SstpOnly,
        SstpFirst
    }

    /// <summary>Stands in for the choice of the per-user or the all-users phone book.</summary>
    public enum RasPhoneBookType
    {
        User,
        AllUsers
    }

    /// <summary>Stands in for the data encryption an entry asks for.</summary>
    public enum RasEncryptionType
    {
        None,
        Require,
        RequireMax,
        Optional
    }

    /// <summary>Stands in for the kind of a RAS device (the WAN miniports are VPN devices).</summary>
    public enum RasDeviceType
    {
        Vpn
    }

    /// <summary>Stands in for the owner of a pre-shared key stored with an entry.</summary>
    public enum RasPreSharedKey
    {
        Client
    }

    /// <summary>Stands in for the steps that a dial reports while it runs.</summary>
    public enum RasConnectionState
    {
        ConnectDevice,
        Authenticate,
        Projected
    }
}
