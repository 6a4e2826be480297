// Stand-in for DotRas.RasConnection and RasLinkStatistics (an active Windows RAS connection: its
// handle and entry, hanging it up, and the byte counters and duration of its link).
// The stand-in keeps the active connections in memory. A connection's counters are those of the
// machine's network interfaces since the connection came up; hanging up ends the connection and
// tells the connection watchers.
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace DotRas
{
    public sealed class RasConnection
    {
        /// <summary>
        /// Only connections registered in this process are known to this stub, unlike DotRas, which
        /// asks Windows for the active RAS connections.
        /// </summary>
        private static readonly List<RasConnection> active = new List<RasConnection>();
        private readonly RasHandle handle;
        private readonly string entryName;
        private readonly string phoneBookPath;
        private readonly DateTime connectedAt;
        private readonly long receivedAtStart;
        private readonly long transmittedAtStart;

        internal RasConnection(RasHandle handle, RasEntry entry, string phoneBookPath)
        {
            this.handle = handle;
            this.entryName = entry.Name;
            this.phoneBookPath = phoneBookPath;
            this.connectedAt = DateTime.Now;
            ReadCounters(out this.receivedAtStart, out this.transmittedAtStart);
        }

        public RasHandle Handle
        {
            get { return this.handle; }
        }

        public string EntryName
        {
            get { return this.entryName; }
        }

        public static RasConnection GetActiveConnectionByHandle(RasHandle handle)
        {
            lock (active)
            {
                foreach (RasConnection connection in active)
                {
                    if (connection.handle == handle)
                    {
                        return connection;
                    }
                }
            }
            return null;
        }

        public static RasConnection GetActiveConnectionByName(string entryName, string phoneBookPath)
        {
            lock (active)
            {
                foreach (RasConnection connection in active)
                {
                    if (string.Equals(connection.entryName, entryName, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(connection.phoneBookPath, phoneBookPath, StringComparison.OrdinalIgnoreCase))
                    {
                        return connection;
                    }
                }
            }
            return null;
        }

        public RasLinkStatistics GetConnectionStatistics()
        {
            lock (active)
            {
                if (!active.Contains(this))
                {
                    throw new RasException(6, "The handle is invalid.");
                }
            }
            long received;
            long transmitted;
            ReadCounters(out received, out transmitted);
            return new RasLinkStatistics(
                Math.Max(0L, received - this.receivedAtStart),
                Math.Max(0L, transmitted - this.transmittedAtStart),
                DateTime.Now - this.connectedAt);
        }

        /// <summary>
        /// Ends the connection; the connection watchers report it as disconnected.
        /// </summary>
        public void HangUp()
        {
            lock (active)
            {
                if (!active.Remove(this))
                {
                    return;
                }
            }
            RasConnectionWatcher.NotifyDisconnected(this);
        }

        internal static void Register(RasConnection connection)
        {
            lock (active)
            {
                active.Add(connection);
            }
            RasConnectionWatcher.NotifyConnected(connection);
        }

        /// <summary>
        /// This stub sums the IPv4 counters of every non-loopback interface that is up, so its
        /// statistics count all of the machine's traffic. DotRas, by contrast, reports the counters
        /// of the connection's own link.
        /// </summary>
        private static void ReadCounters(out long received, out long transmitted)
        {
            received = 0L;
            transmitted = 0L;
            try
            {
                foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback
                        || networkInterface.OperationalStatus != OperationalStatus.Up)
                    {
                        continue;
                    }
                    IPv4InterfaceStatistics statistics = networkInterface.GetIPv4Statistics();
                    received += statistics.BytesReceived;
                    transmitted += statistics.BytesSent;
                }
            }
            catch (NetworkInformationException)
            {
            }
            catch (PlatformNotSupportedException)
            {
            }
        }
    }

    public sealed class RasLinkStatistics
    {
        private readonly long bytesReceived;
        private readonly long bytesTransmitted;
        private readonly TimeSpan connectionDuration;

        internal RasLinkStatistics(long bytesReceived, long bytesTransmitted, TimeSpan connectionDuration)
        {
            this.bytesReceived = bytesReceived;
            this.bytesTransmitted = bytesTransmitted;
            this.connectionDuration = connectionDuration;
        }

        public long BytesReceived
        {
            get { return this.bytesReceived; }
        }

        public long BytesTransmitted
        {
            get { return this.bytesTransmitted; }
        }

        public TimeSpan ConnectionDuration
        {
            get { return this.connectionDuration; }
        }
    }
}
