using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml.Linq;
using miralio.App_Code;

/// <summary>
/// Server Groups Collection
/// </summary>
public sealed class ServerGroupCollection : ObservableCollection<ServerGroup>
{
    /// <summary>
    /// Observable, so bound lists update when groups are added or removed.
    /// </summary>
    public ServerGroupCollection()
    {
    }

    /// <summary>
    /// Name of the server whose host (Url) is uniqueName, or an empty string.
    /// </summary>
    public string GetServerNameByHost(string uniqueName)
    {
        ServerEntry server = this.FindByHost(uniqueName);
        return server == null ? String.Empty : server.Name;
    }

    /// <summary>
    /// OpenVPN UDP address of the server whose host (Url) is uniqueName, or an empty string.
    /// </summary>
    public string GetOvpnUdpUrlByHost(string uniqueName)
    {
        ServerEntry server = this.FindByHost(uniqueName);
        return server == null ? String.Empty : server.OvpnUDPUrl;
    }

    /// <summary>
    /// OpenVPN TCP address of the server whose host (Url) is uniqueName, or an empty string.
    /// </summary>
    public string GetOvpnTcpUrlByHost(string uniqueName)
    {
        ServerEntry server = this.FindByHost(uniqueName);
        return server == null ? String.Empty : server.OvpnTCPUrl;
    }

    /// <summary>
    /// Servers of the list (golden-package groups left out) whose CountryID is countryId.
    /// </summary>
    public List<ServerEntry> GetServersByCountry(string countryId)
    {
        List<ServerEntry> servers = new List<ServerEntry>();
        foreach (ServerEntry server in this.GetListServers())
        {
            if (String.Equals(server.CountryID, countryId, StringComparison.OrdinalIgnoreCase))
                servers.Add(server);
        }
        return servers;
    }

    /// <summary>
    /// The servers of GetServersByCountry(countryId) that support the protocol.
    /// </summary>
    public List<ServerEntry> GetServersByCountryAndProtocol(string countryId, ProtocolEnum protocol)
    {
        List<ServerEntry> servers = new List<ServerEntry>();
        foreach (ServerEntry server in this.GetServersByCountry(countryId))
        {
            if (server.SupportsProtocol(protocol))
                servers.Add(server);
        }
        return servers;
    }

    /// <summary>
    /// Every server of the list, in any country, that supports the protocol.
    /// </summary>
    public List<ServerEntry> GetServersByProtocol(ProtocolEnum protocol)
    {
        List<ServerEntry> servers = new List<ServerEntry>();
        foreach (ServerEntry server in this.GetListServers())
        {
            if (server.SupportsProtocol(protocol))
                servers.Add(server);
        }
        return servers;
    }

    /// <summary>
    /// Reads servers.xml into one group per country (groups in alphabetical order of the country,
    /// servers in list order). Text before "&lt;?xml" is skipped. Each &lt;server id&gt; needs id
    /// (a number), host, host_sstp, location/city and location/country, else it is left out, as
    /// PurposeSelector.LoadServers does. Fields:
    ///   Id = id; CountryID = the id of the first server of its location/country, shared by the
    ///   servers of that country; Url = host; SstpUrl = host_sstp;
    ///   Name = city, Country = country, FullName = "city, country"; Sort = country;
    ///   Protocols = protocols/protocol: name (PPTP, L2TP, SSTP, OpenVPN_UDP, OpenVPN_TCP,
    ///     VPN-PROXY; others are left out), status (number) = Port, key = Host for L2TP
    ///     (pre-shared key), port = Path for OpenVPN_UDP/OpenVPN_TCP (the port written into
    ///     config.ovpn; 1194 when not given);
    ///   OvpnUDPUrl / OvpnTCPUrl = host when an OpenVPN_UDP / OpenVPN_TCP protocol is listed;
    ///   IsIvacycert = true when the server's ca attribute is "ca2.crt" (its OpenVPN certificate).
    /// Throws XmlException when the text is not well-formed XML.
    /// </summary>
    public static ServerGroupCollection Parse(string xml)
    {
        int start = xml.IndexOf("<?xml", StringComparison.Ordinal);
        if (start > 0)
            xml = xml.Substring(start);
        XDocument document = XDocument.Parse(xml);

        SortedDictionary<string, ServerGroup> groups = new SortedDictionary<string, ServerGroup>(System.StringComparer.OrdinalIgnoreCase);
        foreach (XElement serverElement in document.Descendants("server"))
        {
            ServerEntry server = ParseServer(serverElement);
            if (server == null)
                continue;

            ServerGroup group;
            if (!groups.TryGetValue(server.Country, out group))
            {
                group = new ServerGroup(server.Country, new ServerEntryCollection());
                groups.Add(server.Country, group);
            }
            else
                server.CountryID = group.Servers[0].CountryID;
            group.Servers.Add(server);
        }

        ServerGroupCollection collection = new ServerGroupCollection();
        foreach (ServerGroup group in groups.Values)
            collection.Add(group);
        return collection;
    }

    private static ServerEntry ParseServer(XElement serverElement)
    {
        XAttribute idAttribute = serverElement.Attribute("id");
        XElement hostElement = serverElement.Element("host");
        XElement sstpElement = serverElement.Element("host_sstp");
        XElement locationElement = serverElement.Element("location");
        if (idAttribute == null || hostElement == null || sstpElement == null || locationElement == null)
            return null;

        XElement cityElement = locationElement.Element("city");
        XElement countryElement = locationElement.Element("country");
        int id;
        if (cityElement == null || countryElement == null || !int.TryParse(idAttribute.Value.Trim(), out id))
            return null;

        string host = hostElement.Value.Trim();
        string country = countryElement.Value.Trim();
        if (host.Length == 0 || country.Length == 0)
            return null;

        ServerEntry server = new ServerEntry();
        server.Id = id;
        server.CountryID = id.ToString();
        server.Url = host;
        server.SstpUrl = sstpElement.Value.Trim();
        server.Name = cityElement.Value.Trim();
        server.Country = country;
        server.FullName = String.Format("{0}, {1}", server.Name, server.Country);
        server.Sort = country;

        XAttribute caAttribute = serverElement.Attribute("ca");
        server.IsIvacycert = caAttribute != null && String.Equals(caAttribute.Value.Trim(), "ca2.crt", StringComparison.OrdinalIgnoreCase);

        server.Protocols = new Collection<Protocol>();
        XElement protocolsElement = serverElement.Element("protocols");
        if (protocolsElement != null)
        {
            foreach (XElement protocolElement in protocolsElement.Elements("protocol"))
            {
                Protocol protocol = ParseProtocol(protocolElement);
                if (protocol == null)
                    continue;
                server.Protocols.Add(protocol);
                if (protocol.Name == ProtocolEnum.OpenVPN_UDP)
                    server.OvpnUDPUrl = host;
                else if (protocol.Name == ProtocolEnum.OpenVPN_TCP)
                    server.OvpnTCPUrl = host;
            }
        }

        return server;
    }

    private static Protocol ParseProtocol(XElement protocolElement)
    {
        XAttribute nameAttribute = protocolElement.Attribute("name");
        XAttribute statusAttribute = protocolElement.Attribute("status");
        int status;
        if (nameAttribute == null || statusAttribute == null || !int.TryParse(statusAttribute.Value.Trim(), out status))
            return null;

        string name = nameAttribute.Value.Trim();
        ProtocolEnum protocolName;
        if (name == "VPN-PROXY")
            protocolName = ProtocolEnum.VPNPROXY;
        else if (!Enum.TryParse<ProtocolEnum>(name, false, out protocolName) || !Enum.IsDefined(typeof(ProtocolEnum), protocolName) || protocolName == ProtocolEnum.None)
            return null;

        Protocol protocol = new Protocol();
        protocol.Name = protocolName;
        protocol.Port = status;

        XAttribute keyAttribute = protocolElement.Attribute("key");
        if (protocolName == ProtocolEnum.L2TP && keyAttribute != null && keyAttribute.Value != "")
            protocol.Host = keyAttribute.Value;

        if (protocolName == ProtocolEnum.OpenVPN_UDP || protocolName == ProtocolEnum.OpenVPN_TCP)
        {
            XAttribute portAttribute = protocolElement.Attribute("port");
            protocol.Path = (portAttribute != null && portAttribute.Value.Trim() != "") ? portAttribute.Value.Trim() : "1194";
        }

        return protocol;
    }

    private ServerEntry FindByHost(string uniqueName)
    {
        foreach (ServerEntry server in this.GetListServers())
        {
            if (String.Equals(server.Url, uniqueName, StringComparison.OrdinalIgnoreCase))
                return server;
        }
        return null;
    }

    /// <summary>
    /// The servers of the country groups; the golden-package group holds the dedicated and
    /// random-server choices, which are not servers of the list.
    /// </summary>
    private IEnumerable<ServerEntry> GetListServers()
    {
        foreach (ServerGroup group in this)
        {
            if (group == null || group.IsGoldenPackage || group.Servers == null)
                continue;
            foreach (ServerEntry server in group.Servers)
            {
                if (server != null)
                    yield return server;
            }
        }
    }
}
