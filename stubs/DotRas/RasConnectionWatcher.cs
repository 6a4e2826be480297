// Stand-in for DotRas.RasConnectionWatcher and RasConnectionEventArgs (the Windows RAS
// notification of connections that come up or go down). A watcher whose EnableRaisingEvents is
// true is told of every connection that a dial brings up and of every connection that is hung
// up; its events are raised through its SynchronizingObject when it has one.
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DotRas
{
    public sealed class RasConnectionWatcher : Component
    {
        private static readonly List<RasConnectionWatcher> watchers = new List<RasConnectionWatcher>();
        private ISynchronizeInvoke synchronizingObject;
        private bool enableRaisingEvents;

        public event EventHandler<RasConnectionEventArgs> Connected;

        public event EventHandler<RasConnectionEventArgs> Disconnected;

        public ISynchronizeInvoke SynchronizingObject
        {
            get { return this.synchronizingObject; }
            set { this.synchronizingObject = value; }
        }

        public bool EnableRaisingEvents
        {
            get
            {
                return this.enableRaisingEvents;
            }
            set
            {
                lock (watchers)
                {
                    this.enableRaisingEvents = value;
                    if (value && !watchers.Contains(this))
                    {
                        watchers.Add(this);
                    }
                    if (!value)
                    {
                        watchers.Remove(this);
                    }
                }
            }
        }

        internal static void NotifyConnected(RasConnection connection)
        {
            foreach (RasConnectionWatcher watcher in Snapshot())
            {
                EventRaiser.Raise(watcher.synchronizingObject, watcher.Connected, watcher, new RasConnectionEventArgs(connection));
            }
        }

        internal static void NotifyDisconnected(RasConnection connection)
        {
            foreach (RasConnectionWatcher watcher in Snapshot())
            {
                EventRaiser.Raise(watcher.synchronizingObject, watcher.Disconnected, watcher, new RasConnectionEventArgs(connection));
            }
        }

        private static List<RasConnectionWatcher> Snapshot()
        {
            lock (watchers)
            {
                return new List<RasConnectionWatcher>(watchers);
            }
        }
    }

    public sealed class RasConnectionEventArgs : EventArgs
    {
        private readonly RasConnection connection;

        internal RasConnectionEventArgs(RasConnection connection)
        {
            this.connection = connection;
        }

        public RasConnection Connection
        {
            get { return this.connection; }
        }
    }

    /// <summary>
    /// Raises a component's event on the thread of its SynchronizingObject (asynchronously, as a
    /// Windows notification arrives), or on the calling thread when it has none.
    /// </summary>
    internal static class EventRaiser
    {
        internal static void Raise<T>(ISynchronizeInvoke synchronizingObject, EventHandler<T> handler, object sender, T e) where T : EventArgs
        {
            if (handler == null)
            {
                return;
            }
            if (synchronizingObject != null && synchronizingObject.InvokeRequired)
            {
                synchronizingObject.BeginInvoke(handler, new object[] { sender, e });
                return;
            }
            handler(sender, e);
        }
    }
}
