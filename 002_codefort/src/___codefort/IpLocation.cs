using System;
using System.Xml;

namespace ___codefort
{
    /// <summary>
    /// The reply of ip_location.php: the public IP address of this computer and where it is.
    /// Read as XML, for example
    /// &lt;location&gt;&lt;ip&gt;203.0.113.7&lt;/ip&gt;&lt;city&gt;Berlin&lt;/city&gt;&lt;country&gt;Germany&lt;/country&gt;&lt;iso_code&gt;DE&lt;/iso_code&gt;&lt;/location&gt;:
    /// the children ip, country, iso_code and (optional) city of the root element, names in any case.
    /// </summary>
    public sealed class IpLocation
    {
        private string ip;

        private string country;

        private string city;

        private string isoCode;

        public string Ip
        {
            get
            {
                return this.ip;
            }
        }

        public string IsoCode
        {
            get
            {
                return this.isoCode;
            }
        }

        /// <summary>
        /// "City, Country", or only the country when no city is given.
        /// </summary>
        public string Location
        {
            get
            {
                if (string.IsNullOrEmpty(this.city))
                {
                    return this.country;
                }
                if (string.IsNullOrEmpty(this.country))
                {
                    return this.city;
                }
                return this.city + ", " + this.country;
            }
        }

        /// <summary>
        /// Reads a reply; gives null when it is not XML or holds no ip element.
        /// </summary>
        public static IpLocation Parse(string reply)
        {
            if (string.IsNullOrEmpty(reply))
            {
                return null;
            }
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            try
            {
                document.LoadXml(reply.Trim());
            }
            catch (XmlException)
            {
                return null;
            }
            XmlElement root = document.DocumentElement;
            IpLocation location = new IpLocation();
            location.ip = ReadChild(root, "ip");
            location.country = ReadChild(root, "country");
            location.city = ReadChild(root, "city");
            location.isoCode = ReadChild(root, "iso_code");
            if (string.IsNullOrEmpty(location.ip))
            {
                return null;
            }
            return location;
        }

        private static string ReadChild(XmlElement root, string name)
        {
            foreach (XmlNode node in root.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Element && string.Equals(node.LocalName, name, StringComparison.OrdinalIgnoreCase))
                {
                    return node.InnerText.Trim();
                }
            }
            return string.Empty;
        }
    }
}
