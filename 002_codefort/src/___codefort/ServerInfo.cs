/*
 * Keeps a host, user name and password as private fields.
 */
using System.Management;
using System.Xml.XPath;

namespace ___codefort
{
    public sealed class ServerInfo
    {
        private string _Host;

        private string _Password;

        private string _Username;
    }

}
