/*
 * Describes a protocol endpoint: a ProtocolEnum name together with a port, a host and a path. Each
 * is a read-write property over its own field, with no checks. An unset Port therefore reads 0,
 * and an unset Host or Path reads null.
 */
namespace miralio.App_Code
{
    public sealed class Protocol
    {
        private ProtocolEnum name;
        private int port;
        private string host;
        private string path;

        public ProtocolEnum Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }

        public int Port
        {
            get
            {
                return this.port;
            }
            set
            {
                this.port = value;
            }
        }

        public string Host
        {
            get
            {
                return this.host;
            }
            set
            {
                this.host = value;
            }
        }

        public string Path
        {
            get
            {
                return this.path;
            }
            set
            {
                this.path = value;
            }
        }
    }
}
