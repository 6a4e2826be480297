// Stand-in for DotRas.RasEntry, RasEntryOptions and RasNetworkProtocols (a connection entry of a
// Windows RAS phone book: server address, VPN strategy, device, encryption, options and the
// pre-shared key stored with it).
using System;

namespace DotRas
{
    public sealed class RasEntry
    {
        private readonly string name;
        private readonly RasEntryOptions options = new RasEntryOptions();
        private readonly RasNetworkProtocols networkProtocols = new RasNetworkProtocols();
        private string phoneNumber;
        private RasVpnStrategy vpnStrategy;
        private RasDevice device;
        private RasEncryptionType encryptionType;
        private string preSharedKey;
        private RasEntryCollection owner;

        private RasEntry(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Makes a VPN entry that is not yet in a phone book; adding it to a phone book's Entries
        /// stores it.
        /// </summary>
        public static RasEntry CreateVpnEntry(string name, string phoneNumber, RasVpnStrategy strategy, RasDevice device)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("An entry needs a name.", "name");
            }
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            RasEntry entry = new RasEntry(name);
            entry.phoneNumber = phoneNumber;
            entry.vpnStrategy = strategy;
            entry.device = device;
            return entry;
        }

        public string Name
        {
            get { return this.name; }
        }

        public string PhoneNumber
        {
            get { return this.phoneNumber; }
            set { this.phoneNumber = value; }
        }

        public RasVpnStrategy VpnStrategy
        {
            get { return this.vpnStrategy; }
            set { this.vpnStrategy = value; }
        }

        public RasDevice Device
        {
            get { return this.device; }
            set { this.device = value; }
        }

        public RasEncryptionType EncryptionType
        {
            get { return this.encryptionType; }
            set { this.encryptionType = value; }
        }

        public RasEntryOptions Options
        {
            get { return this.options; }
        }

        public RasNetworkProtocols NetworkProtocols
        {
            get { return this.networkProtocols; }
        }

        internal string PreSharedKey
        {
            get { return this.preSharedKey; }
        }

        internal RasEntryCollection Owner
        {
            get { return this.owner; }
            set { this.owner = value; }
        }

        /// <summary>
        /// Writes the changed entry back to its phone book.
        /// </summary>
        public bool Update()
        {
            // Nothing is written here: the in-memory phone book holds this very object, so its
            // changes are already seen there, whereas DotRas writes the entry to the phone book
            // file.
            this.EnsureStored();
            if (this.device == null)
            {
                throw new RasException(13, "The entry has no device.");
            }
            return true;
        }

        /// <summary>
        /// Stores the pre-shared key with the entry; the entry must be in a phone book.
        /// </summary>
        public bool UpdateCredentials(RasPreSharedKey key, string value)
        {
            this.EnsureStored();
            // The key argument is ignored and only one key is kept per entry, unlike DotRas, where
            // the key kind chooses which pre-shared key is set.
            this.preSharedKey = value;
            return true;
        }

        private void EnsureStored()
        {
            if (this.owner == null)
            {
                throw new InvalidOperationException("The entry is not in a phone book.");
            }
        }
    }

    public sealed class RasEntryOptions
    {
        private bool remoteDefaultGateway;
        private bool requireEncryptedPassword;
        private bool requireMSChap2;
        private bool usePreSharedKey;

        public bool RemoteDefaultGateway
        {
            get { return this.remoteDefaultGateway; }
            set { this.remoteDefaultGateway = value; }
        }

        public bool RequireEncryptedPassword
        {
            get { return this.requireEncryptedPassword; }
            set { this.requireEncryptedPassword = value; }
        }

        public bool RequireMSChap2
        {
            get { return this.requireMSChap2; }
            set { this.requireMSChap2 = value; }
        }

        public bool UsePreSharedKey
        {
            get { return this.usePreSharedKey; }
            set { this.usePreSharedKey = value; }
        }
    }

    public sealed class RasNetworkProtocols
    {
        private bool ip;

        public bool IP
        {
            get { return this.ip; }
            set { this.ip = value; }
        }
    }
}
