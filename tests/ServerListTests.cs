/*
 * Parses one fixed server-list document through ServerGroupCollection.Parse and checks the country
 * groups, the fields of each server, the lookups by country and protocol, and the availability
 * rules. Each test parses its own copy, so no state passes between tests. The third test first
 * rewrites every enabled status to disabled. The document starts with text before the XML
 * declaration, and the parse is still expected to succeed.
 */
using System.Linq;
using miralio.App_Code;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The server list (servers.xml, fetched at start-up and when a newer list version is published)
    /// read into the country groups, and the lookups by country and protocol from which a server of
    /// the country is picked at random when the fastest-server service gives none.
    /// </summary>
    public sealed class ServerListTests
    {
        /// <summary>
        /// The four servers each cover a case: Paris has an L2TP key, a UDP port, a disabled SSTP
        /// entry and a purpose; Berlin and Hamburg share Germany with different protocols; Rome has
        /// only host_sstp, with no host or protocols.
        /// </summary>
        private const string ServersXml = "garbage before the document\n<?xml version=\"1.0\"?>\n<servers>"
            + "<server id=\"7\" ca=\"ca2.crt\"><host>fr1.vpn.test</host><host_sstp>sstp-fr1.vpn.test</host_sstp>"
            + "<location><city>Paris</city><country>France</country></location>"
            + "<protocols><protocol name=\"PPTP\" status=\"1\"/><protocol name=\"L2TP\" status=\"1\" key=\"secret\"/>"
            + "<protocol name=\"OpenVPN_UDP\" status=\"1\" port=\"1195\"/><protocol name=\"SSTP\" status=\"0\"/></protocols>"
            + "<purposes><purpose id=\"2\" do_enc=\"1\"/></purposes></server>"
            + "<server id=\"9\"><host>de1.vpn.test</host><host_sstp>sstp-de1.vpn.test</host_sstp>"
            + "<location><city>Berlin</city><country>Germany</country></location>"
            + "<protocols><protocol name=\"OpenVPN_TCP\" status=\"1\"/><protocol name=\"VPN-PROXY\" status=\"1\"/></protocols>"
            + "<purposes/></server>"
            + "<server id=\"12\"><host>de2.vpn.test</host><host_sstp>sstp-de2.vpn.test</host_sstp>"
            + "<location><city>Hamburg</city><country>Germany</country></location>"
            + "<protocols><protocol name=\"PPTP\" status=\"1\"/></protocols><purposes/></server>"
            + "<server id=\"11\"><host_sstp>nohost.vpn.test</host_sstp><location><city>Rome</city><country>Italy</country></location></server>"
            + "</servers>";

        [Fact]
        public void ServersAreGroupedByCountryWithTheirProtocols()
        {
            ServerGroupCollection groups = ServerGroupCollection.Parse(ServersXml);

            // Italy forms no group, because its only server lacks a host element. France precedes
            // Germany both in the document and alphabetically, so this check cannot tell which
            // order Parse keeps.
            Assert.Equal(new[] { "France", "Germany" }, groups.Select(g => g.GroupName).ToArray());
            ServerEntry paris = groups[0].Servers.Single();
            Assert.Equal(7, paris.Id);
            Assert.Equal("fr1.vpn.test", paris.Url);
            Assert.Equal("sstp-fr1.vpn.test", paris.SstpUrl);
            // FullName joins the city and the country with a comma and a space.
            Assert.Equal("Paris, France", paris.FullName);
            // The key attribute of the L2TP protocol comes back through Host, and the port
            // attribute of OpenVPN_UDP comes back through Path.
            Assert.Equal("secret", paris.GetProtocol(ProtocolEnum.L2TP).Host);
            Assert.Equal("1195", paris.GetProtocol(ProtocolEnum.OpenVPN_UDP).Path);
            // OvpnUDPUrl is the plain host because OpenVPN_UDP is listed. OvpnTCPUrl is null
            // because no OpenVPN_TCP element exists for this server.
            Assert.Equal("fr1.vpn.test", paris.OvpnUDPUrl);
            Assert.Null(paris.OvpnTCPUrl);
            Assert.True(paris.IsIvacycert);
            // SSTP is listed with status 0, so it counts as unsupported. Automatic is reported as
            // supported even though no protocol element names it.
            Assert.False(paris.SupportsProtocol(ProtocolEnum.SSTP));
            Assert.True(paris.SupportsProtocol(ProtocolEnum.Automatic));
        }

        [Fact]
        public void LookupsFindServersByCountryAndProtocol()
        {
            ServerGroupCollection groups = ServerGroupCollection.Parse(ServersXml);
            // Within a group, servers keep document order: Berlin (id 9) comes before Hamburg (id
            // 12).
            ServerEntry berlin = groups[1].Servers[0];
            ServerEntry hamburg = groups[1].Servers[1];

            // The servers of a country share the id of its first server, which SuccessServerId keeps.
            Assert.Equal("9", hamburg.CountryID);
            // CountryID is a string ("9"), while Id is an int.
            Assert.Equal(new[] { berlin, hamburg }, groups.GetServersByCountry(berlin.CountryID));
            // Only Hamburg lists PPTP. Berlin lists only OpenVPN_TCP and VPN-PROXY, so each
            // protocol filter returns a single server.
            Assert.Equal(new[] { hamburg }, groups.GetServersByCountryAndProtocol(berlin.CountryID, ProtocolEnum.PPTP));
            Assert.Equal(new[] { berlin }, groups.GetServersByCountryAndProtocol(berlin.CountryID, ProtocolEnum.OpenVPN_TCP));
            // GetServersByProtocol searches across every group: only server 7 enables OpenVPN_UDP,
            // and only server 9 enables OpenVPN_TCP.
            Assert.Equal(new[] { 7 }, groups.GetServersByProtocol(ProtocolEnum.OpenVPN_UDP).Select(s => s.Id).ToArray());
            Assert.Equal(new[] { 9 }, groups.GetServersByProtocol(ProtocolEnum.OpenVPN_TCP).Select(s => s.Id).ToArray());
        }

        [Fact]
        public void AServerWithoutUsableProtocolIsUnavailable()
        {
            // After the replace, every protocol of every server has status 0.
            ServerGroupCollection groups = ServerGroupCollection.Parse(ServersXml.Replace("status=\"1\"", "status=\"0\""));

            ServerEntry berlin = groups[1].Servers[0];
            // With no enabled protocol, Berlin is unavailable and its default protocol is None.
            Assert.False(berlin.IsAvailable());
            Assert.Equal(ProtocolEnum.None, berlin.GetDefaultProtocol());
            // The same server parsed unmodified, with OpenVPN_TCP and VPN-PROXY both enabled,
            // defaults to OpenVPN_TCP.
            Assert.Equal(ProtocolEnum.OpenVPN_TCP, ServerGroupCollection.Parse(ServersXml)[1].Servers[0].GetDefaultProtocol());
        }
    }
}
