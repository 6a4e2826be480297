using System.Collections.Generic;

namespace ___codefort
{
    /// <summary>
    /// Every server of the last server list loaded (CountrySelector.LoadServerList), flat; read
    /// when an OpenVPN config is written, to pick the certificate of the chosen location.
    /// </summary>
    public static class CountryCatalog
    {
        public static IEnumerable<ServerEntry> AllServers = new List<ServerEntry>();
    }
}
