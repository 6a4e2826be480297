// Stand-in for DotRas.RasDialer, StateChangedEventArgs and DialCompletedEventArgs (a Windows RAS
// dial of a phone-book entry with the user's credentials). The stand-in dials on a thread-pool
// thread: it looks the entry up in the in-memory phone book, fails with the RAS error for a
// missing entry (623), a missing server address (868) or missing credentials (691), otherwise
// reports its steps, brings the connection up (the connection watchers report it) and completes.
// Events are raised through the SynchronizingObject when one is set.
using System;
using System.ComponentModel;
using System.Net;
using System.Threading;

namespace DotRas
{
    public sealed class RasDialer : Component
    {
        private string entryName;
        private string phoneBookPath;
        private NetworkCredential credentials;
        private ISynchronizeInvoke synchronizingObject;
        private volatile bool busy;
        private volatile bool cancelled;

        public event EventHandler<StateChangedEventArgs> StateChanged;

        public event EventHandler<DialCompletedEventArgs> DialCompleted;

        public string EntryName
        {
            get { return this.entryName; }
            set { this.entryName = value; }
        }

        public string PhoneBookPath
        {
            get { return this.phoneBookPath; }
            set { this.phoneBookPath = value; }
        }

        public NetworkCredential Credentials
        {
            get { return this.credentials; }
            set { this.credentials = value; }
        }

        public ISynchronizeInvoke SynchronizingObject
        {
            get { return this.synchronizingObject; }
            set { this.synchronizingObject = value; }
        }

        public bool IsBusy
        {
            get { return this.busy; }
        }

        /// <summary>
        /// Starts the dial and returns the handle the connection will have.
        /// </summary>
        public RasHandle DialAsync()
        {
            if (this.busy)
            {
                throw new InvalidOperationException("A dial is already in progress.");
            }
            this.busy = true;
            this.cancelled = false;
            RasHandle handle = new RasHandle();
            DialRequest request = new DialRequest();
            request.Handle = handle;
            request.EntryName = this.entryName;
            request.PhoneBookPath = this.phoneBookPath;
            request.Credentials = this.credentials;
            ThreadPool.QueueUserWorkItem(new WaitCallback(this.DialProc), request);
            return handle;
        }

        /// <summary>
        /// Cancels a dial that is in progress; it completes as cancelled.
        /// </summary>
        public void DialAsyncCancel()
        {
            this.cancelled = true;
        }

        private void DialProc(object state)
        {
            DialRequest request = (DialRequest)state;
            RasEntry entry = RasPhoneBook.FindEntry(request.PhoneBookPath, request.EntryName);
            if (entry == null)
            {
                this.Fail(request, new RasException(623, "The system could not find the phone book entry for this connection."));
                return;
            }
            // Only these three states are reported and none of them is Connected, whereas a real
            // RAS dial passes through many more states and ends with Connected.
            RasConnectionState[] steps = new RasConnectionState[] { RasConnectionState.ConnectDevice, RasConnectionState.Authenticate, RasConnectionState.Projected };
            for (int i = 0; i < steps.Length; i++)
            {
                if (this.cancelled)
                {
                    this.Complete(new DialCompletedEventArgs(request.Handle, null, true, false));
                    return;
                }
                EventRaiser.Raise(this.synchronizingObject, this.StateChanged, this, new StateChangedEventArgs(steps[i]));
                // Only an empty server address fails here; no name is resolved and no server is
                // reached, unlike a real dial, which fails with 868 when the name does not
                // resolve.
                if (steps[i] == RasConnectionState.ConnectDevice && string.IsNullOrEmpty(entry.PhoneNumber))
                {
                    this.Fail(request, new RasException(868, "The remote connection was not made because the name of the remote access server did not resolve."));
                    return;
                }
                // Any non-empty user name passes and the password is never read, unlike a real
                // dial, where the server checks the credentials and can refuse a wrong password
                // with 691.
                if (steps[i] == RasConnectionState.Authenticate && (request.Credentials == null || string.IsNullOrEmpty(request.Credentials.UserName)))
                {
                    this.Fail(request, new RasException(691, "Access was denied because the username and/or password was invalid on the domain."));
                    return;
                }
            }
            if (this.cancelled)
            {
                this.Complete(new DialCompletedEventArgs(request.Handle, null, true, false));
                return;
            }
            RasConnection connection = new RasConnection(request.Handle, entry, request.PhoneBookPath);
            this.busy = false;
            RasConnection.Register(connection);
            EventRaiser.Raise(this.synchronizingObject, this.DialCompleted, this, new DialCompletedEventArgs(request.Handle, null, false, true));
        }

        private void Fail(DialRequest request, RasException error)
        {
            this.Complete(new DialCompletedEventArgs(request.Handle, error, false, false));
        }

        private void Complete(DialCompletedEventArgs e)
        {
            this.busy = false;
            EventRaiser.Raise(this.synchronizingObject, this.DialCompleted, this, e);
        }

        private sealed class DialRequest
        {
            public RasHandle Handle;
            public string EntryName;
            public string PhoneBookPath;
            public NetworkCredential Credentials;
        }
    }

    public sealed class StateChangedEventArgs : EventArgs
    {
        private readonly RasConnectionState state;

        internal StateChangedEventArgs(RasConnectionState state)
        {
            this.state = state;
        }

        public RasConnectionState State
        {
            get { return this.state; }
        }
    }

    public sealed class DialCompletedEventArgs : EventArgs
    {
        private readonly RasHandle handle;
        private readonly Exception error;
        private readonly bool cancelled;
        private readonly bool connected;

        internal DialCompletedEventArgs(RasHandle handle, Exception error, bool cancelled, bool connected)
        {
            this.handle = handle;
            this.error = error;
            this.cancelled = cancelled;
            this.connected = connected;
        }

        public RasHandle Handle
        {
            get { return this.handle; }
        }

        public Exception Error
        {
            get { return this.error; }
        }

        public bool Cancelled
        {
            get { return this.cancelled; }
        }

        public bool Connected
        {
            get { return this.connected; }
        }
    }
}
