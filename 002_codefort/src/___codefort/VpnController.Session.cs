/*
 * Drives an OpenVPN connection's lifecycle against the main window. Small holder classes carry a
 * connection's context, a state line or a flag to handler methods that update the window, and some
 * handlers set a ManualResetEvent when they finish so a waiting thread can go on.
 * ConnectionWorkflow turns comma-separated state lines into the window's tunnel IP and connection
 * states. On a lost link it ends OpenVPN through the management session, applies the kill switch
 * at once or defers it through cutPending, and then either schedules a redial on redialTimer or
 * gives up. ResetConnection is the teardown that carries out a deferred cut and returns the window
 * to idle, and RedialTimerState records a user's cancel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using miralio.App_Code;

namespace ___codefort
{
    public sealed partial class VpnController : DependencyObject
    {
        public const int RedialDelaySeconds = 30;
        public const int MaxRetries = 5;

        /// <summary>
        /// Static, so it is shared by every VpnController; the connection-lost messages in
        /// ConnectionWorkflow insert it.
        /// </summary>
        private static string serverName;
        /// <summary>
        /// Counts redials scheduled in a row: HandleConnectionLost raises it by one for each redial
        /// and sets it back to 0 when it has reached 4.
        /// </summary>
        private int redialAttempts;
        /// <summary>
        /// Set when the tunnel dropped under the kill switch while a redial is to bring it back.
        /// </summary>
        private bool cutPending;
        /// <summary>
        /// HandleConnectionLost restarts this timer for each scheduled redial; RedialTimerState
        /// only checks IsEnabled to tell whether a redial is pending.
        /// </summary>
        private DispatcherTimer redialTimer;
        /// <summary>
        /// ResetConnection stops and disposes it only if it exists and is not yet disposed.
        /// </summary>
        private System.Windows.Forms.WebBrowser browser;
        public static readonly DependencyProperty ConnectionStatusProperty;
        /// <summary>
        /// Both workers are only asked to cancel by HandleConnectionLost; ResetConnection cancels
        /// and then disposes them.
        /// </summary>
        private BackgroundWorker monitorWorker;
        private BackgroundWorker connectionWorker;
        /// <summary>
        /// Stopped as the last step of ResetConnection's second phase.
        /// </summary>
        private ServiceController serviceController;

        /// <summary>
        /// Makes a kill-switch cut that a redial left pending, tears down the browser, both
        /// background workers and the service, then puts the main window back to its idle,
        /// disconnected display. Each of the three phases (browser, workers and service, window)
        /// swallows its own exceptions so a failure in one never skips the others.
        /// </summary>
        private void ResetConnection()
        {
            // This first step sits outside the try blocks, so the window must be a MainWindow
            // here, since a null value would throw before any teardown runs.
            MainWindow window = Application.Current.MainWindow as MainWindow;
            if (cutPending && window.Settings.InternetCheck && !window.ProtectionView.RouteDeleted)
                window.ProtectionView.RouteDelete();
            // Cleared whether or not a cut was made, so a later reset cannot repeat it.
            cutPending = false;

            try
            {
                // Stop and Dispose run only while the browser is not yet disposed.
                if (browser != null && false.Equals(browser.IsDisposed))
                {
                    // Stop halts any page still loading before the control is released.
                    browser.Stop();
                    browser.Dispose();
                }
            }
            catch
            {
            }

            try
            {
                // Cancellation is only requested; the workers are disposed right after, without
                // waiting for them to finish.
                connectionWorker.CancelAsync();
                monitorWorker.CancelAsync();
                connectionWorker.Dispose();
                monitorWorker.Dispose();

                // If anything above throws, the catch below skips stopping the service, but not
                // the window reset that follows.
                serviceController.Stop();
            }
            catch
            {
            }

            try
            {
                // The window is looked up again here, so this phase does not depend on the earlier
                // lookup.
                MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
                // The three text fields show the placeholder until a new connection fills them,
                // while UserProtocol is emptied instead.
                mainWindow.Ip = "-- N/A --";
                mainWindow.Location = "-- N/A --";
                mainWindow.Duration = "-- N/A --";
                mainWindow.UserProtocol = "";
                mainWindow.ConnectionState = ConnectionState.Disconnected;
                mainWindow.OVPNConnectionState = OVPNConnectionState.Disconnected;
                // Clearing IsBusy matters to HandleConnectionLost, which treats a busy window as a
                // user-initiated disconnect.
                mainWindow.IsBusy = false;
                mainWindow.EnableGui();
            }
            catch
            {
            }
        }

        public sealed partial class ManagementSession
        {
            private NetworkStream netStream;
            private StringBuilder sBuilder = new StringBuilder();
            private LinkedList<string> list = new LinkedList<string>();

            public ManagementSession(NetworkStream netStream)
            {
                this.netStream = netStream;
                // With this one-second read timeout, a read on the management stream fails with an
                // IOException after 1000 ms instead of blocking.
                this.netStream.ReadTimeout = 1000;
            }
        }

        /// <summary>
        /// Runs an update check on the main window's UpdateChecker and stores the outcome as the
        /// text "true" or "false" in Value.
        /// </summary>
        private sealed class FlagTextHolder
        {
            public string Value;

            public void SetFlagText()
            {
                MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
                // UpdateAvailable is read right after CheckForUpdates returns.
                mainWindow.UpdateChecker.CheckForUpdates();
                if (mainWindow.UpdateChecker.UpdateAvailable)
                    Value = "true";
                else
                    Value = "false";
            }
        }

        /// <summary>
        /// Carries what a connection run shares with its callbacks: the selected protocol's name,
        /// the management session, the main window, the owning controller and an event to signal.
        /// </summary>
        private sealed class ConnectionContext
        {
            public string ProtocolName;
            public ManagementSession Management;
            public MainWindow Connection;
            public ManualResetEvent DoneEvent;
            public VpnController Owner;

            public void LoadProtocolName()
            {
                // Connection is set here, so this must run before any other method of this class
                // uses it, and DoneEvent is set last, so a waiting thread reads ProtocolName only
                // once it is filled.
                Connection = Application.Current.MainWindow as MainWindow;
                ProtocolName = Connection.SelectedProtocol.ToString();
                DoneEvent.Set();
            }

            /// <summary>
            /// Each failure handler sets IsBusy to true before both states go to Disconnected, so
            /// if HandleConnectionLost runs afterwards it takes the user-initiated branch. The four
            /// handlers differ only in their message, and the two TLS ones show the same text.
            /// </summary>
            public void HandleTlsHandshakeFailed()
            {
                Connection.IsBusy = true;
                Connection.ConnectionState = ConnectionState.Disconnected;
                Connection.ChatView.ShowMessage(string.Format("TLS handshake failed"), true, true);
                Connection.OVPNConnectionState = OVPNConnectionState.Disconnected;
            }

            public void HandleTlsHandshakeError()
            {
                Connection.IsBusy = true;
                Connection.ConnectionState = ConnectionState.Disconnected;
                Connection.ChatView.ShowMessage(string.Format("TLS handshake failed"), true, true);
                Connection.OVPNConnectionState = OVPNConnectionState.Disconnected;
            }

            public void HandleRemoteUnreachable()
            {
                Connection.IsBusy = true;
                Connection.ConnectionState = ConnectionState.Disconnected;
                Connection.ChatView.ShowMessage(string.Format("Unable to connect to remote server "), true, true);
                Connection.OVPNConnectionState = OVPNConnectionState.Disconnected;
            }

            public void HandleAuthenticationFailure()
            {
                Connection.IsBusy = true;
                Connection.ConnectionState = ConnectionState.Disconnected;
                Connection.ChatView.ShowMessage(string.Format("Authentication Failed."), true, true);
                Connection.OVPNConnectionState = OVPNConnectionState.Disconnected;
            }

            /// <summary>
            /// Only ShowAuthenticating moves the window to Connecting; the two status messages
            /// below leave the state as it is.
            /// </summary>
            public void ShowAuthenticating()
            {
                Connection.ConnectionState = ConnectionState.Connecting;
                Connection.ChatView.ShowMessage(string.Format("Authenticating ..."), false, false);
            }

            public void ShowFetchingConfig()
            {
                Connection.ChatView.ShowMessage(string.Format("Getting configuration files ..."), false, true);
            }

            public void ShowAddingRoutes()
            {
                Connection.ChatView.ShowMessage(string.Format("Adding Routes ..."), false, true);
            }
        }

        /// <summary>
        /// Reads the window's OpenVPNSleepState for another thread: SleepState is filled before
        /// DoneEvent is set, so the waiting side sees the value.
        /// </summary>
        private sealed class SleepStateHolder
        {
            public ConnectionContext Context;
            public int SleepState;
            public ManualResetEvent DoneEvent;

            public void ReadSleepState()
            {
                SleepState = Context.Connection.OpenVPNSleepState;
                DoneEvent.Set();
            }
        }

        /// <summary>
        /// Handlers that work on IpAddress, a comma-separated state line, plus the connection-lost
        /// path that uses the context, the owner's workers and the redial timer.
        /// </summary>
        private sealed class ConnectionWorkflow
        {
            public SleepStateHolder SleepHolder;
            public ConnectionContext Context;
            public string IpAddress;
            public ManualResetEvent DoneEvent;

            public void AssignIpAddress()
            {
                string[] parts = IpAddress.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                Context.Connection.ChatView.ShowMessage(string.Format("Assigning ip address..."), false, false);
                Context.Connection.OpenVPNIP = parts[2].Trim();
                // The OpenVPN state goes to Connecting here, ahead of SetConnected.
                Context.Connection.OVPNConnectionState = OVPNConnectionState.Connecting;
            }

            /// <summary>
            /// Expects a CONNECTED state line (time, CONNECTED, result, tunnel IP, ...) and uses the
            /// fourth field as the tunnel IP. The OpenVPN state is set before the connection state,
            /// so the window sees an OpenVPN link when it reacts to Connected. SleepState 1 marks
            /// the tunnel as up, which is when the connection worker starts to watch PingStatus.
            /// </summary>
            public void SetConnected()
            {
                string[] parts = IpAddress.Split(new string[] { "," }, StringSplitOptions.None);
                Context.Connection.OpenVPNIP = parts[3].Trim();
                Context.Connection.UserProtocol = Context.ProtocolName;
                Context.Connection.OpenVPNSleepState = 1;
                Context.Connection.OVPNConnectionState = OVPNConnectionState.Connected;
                Context.Connection.ConnectionState = ConnectionState.Connected;
                // Settings are saved on each successful connect.
                Context.Connection.Settings.Save();
                // With cutPending cleared, a later ResetConnection will not cut the Internet for a
                // drop that the redial has now recovered from.
                Context.Owner.cutPending = false;
                // After a redial under the kill switch the block is lifted now that the tunnel is back.
                if (Context.Connection.Settings.InternetCheck && Context.Connection.Settings.RedialInternetCheck && Context.Connection.ProtectionView.RouteDeleted)
                    Context.Connection.ProtectionView.AddRoute(Context.Connection);
            }

            /// <summary>
            /// A busy window is taken as a user-initiated disconnect, and a false PingStatus as a
            /// dropped link, which may trigger the kill switch and then either a redial or a final
            /// Disconnected state. If neither holds, the method only sets DoneEvent.
            /// </summary>
            public void HandleConnectionLost()
            {
                bool userInitiated = false;

                if (Context.Connection.IsBusy)
                {
                    miralio.App.Log.Info("openvpn UserInitiatedDisconnect");
                    Context.Connection.DisableGui();
                    userInitiated = true;
                    // The sleep state goes back to 0, the mark that the tunnel is not up, before
                    // SIGHUP and then SIGTERM go out through the management session and both
                    // workers are asked to cancel.
                    Context.Connection.OpenVPNSleepState = 0;
                    Context.Management.SendCommand("signal SIGHUP");
                    Context.Management.SendCommand("signal SIGTERM");
                    Context.Owner.connectionWorker.CancelAsync();
                    Context.Owner.monitorWorker.CancelAsync();
                }

                // A user-initiated disconnect still enters this block when PingStatus is false,
                // but it skips the kill-switch step and goes straight to the redial choice.
                if (!Context.Owner.PingStatus)
                {
                    if (!userInitiated)
                    {
                        miralio.App.Log.Info("openvpn PingStatus");
                        Context.Connection.DisableGui();
                        Context.Connection.OpenVPNSleepState = 0;
                        Context.Management.SendCommand("signal SIGHUP");
                        Context.Management.SendCommand("signal SIGTERM");
                        Context.Owner.connectionWorker.CancelAsync();
                        Context.Owner.monitorWorker.CancelAsync();
                        // The kill switch cuts the Internet off, as on a dropped RAS link; while OpenVPN
                        // redials, once the redial has ended without the tunnel (ResetConnection),
                        // as the cut would block OpenVPN's own ports.
                        if (Context.Connection.Settings.InternetCheck)
                        {
                            // With redial on, the cut is only flagged, and SetConnected clears the
                            // flag if the redial brings the tunnel back; with redial off, the
                            // route is deleted at once.
                            if (Context.Connection.Settings.Redial)
                                Context.Owner.cutPending = true;
                            else
                                Context.Connection.ProtectionView.RouteDelete();
                            // The balloon text depends on RedialInternetCheck alone, and either
                            // text is shown for 2000 ms.
                            if (Context.Connection.Settings.RedialInternetCheck)
                                Context.Connection.TrayIcon.BalloonTipText = "All your Internet activity has been stopped to protect your data, as per your settings preference we are trying to auto-reconnect. If you do not wish to wait please cancel reconnect and un-check \"Activate Internet Kill Switch\" under \"Settings\" tab.";
                            else
                                Context.Connection.TrayIcon.BalloonTipText = "All your Internet activity has been stopped to protect your data. To resume Internet, close down all sensitive applications such as Browsers, File downloads etc and uncheck \"Activate Internet Kill Switch\" under \"Settings\" tab. Click here to do so.";
                            Context.Connection.TrayIcon.ShowBalloonTip(2000);
                        }
                    }

                    if (Context.Connection.Settings.Redial)
                    {
                        Context.Connection.OVPNConnectionState = OVPNConnectionState.Connecting;
                        Context.Connection.ConnectionState = ConnectionState.Connecting;

                        // Both protocol branches show the same message.
                        if (Context.Connection.SelectedProtocol == ProtocolEnum.OpenVPN_UDP)
                        {
                            Context.Connection.ChatView.ShowMessageWithDetail(string.Format("Connection lost to {0}", VpnController.serverName), true, true, "Redialing automatically in 30 seconds....");
                        }
                        else
                        {
                            Context.Connection.ChatView.ShowMessageWithDetail(string.Format("Connection lost to {0}", VpnController.serverName), true, true, "Redialing automatically in 30 seconds....");
                        }

                        // The test comes before the increment, so counts 0 to 3 schedule a redial
                        // and raise the count to 1 to 4. A fifth loss in a row, with the count at
                        // 4, gives up, resets it to 0 and marks both states Disconnected.
                        if (Context.Owner.redialAttempts >= 4)
                        {
                            Context.Connection.ChatView.ShowMessage("Connection attempt timed out!", true, true);
                            Context.Owner.redialAttempts = 0;
                            Context.Connection.OVPNConnectionState = OVPNConnectionState.Disconnected;
                            Context.Connection.ConnectionState = ConnectionState.Disconnected;
                        }
                        else
                        {
                            Context.Owner.redialAttempts = Context.Owner.redialAttempts + 1;
                            // Stopping an enabled timer before Start makes the interval count from
                            // this loss.
                            if (Context.Owner.redialTimer.IsEnabled)
                                Context.Owner.redialTimer.Stop();
                            Context.Owner.redialTimer.Start();
                        }
                    }
                    else
                    {
                        // Without redial the loss is final: a message, a tray balloon only when
                        // the kill switch did not already show one, and both states set to
                        // Disconnected.
                        if (Context.Connection.SelectedProtocol == ProtocolEnum.OpenVPN_UDP)
                        {
                            Context.Connection.ChatView.ShowMessage(string.Format("Connection lost to {0}. Consider reconnecting.", VpnController.serverName), true, true);
                        }
                        else
                        {
                            Context.Connection.ChatView.ShowMessage(string.Format("Connection lost to {0}. Consider reconnecting.", VpnController.serverName), true, true);
                        }

                        // The balloon tip is shown for 2000 ms, unless the kill switch's balloon is up.
                        if (!Context.Connection.Settings.InternetCheck)
                        {
                            Context.Connection.TrayIcon.BalloonTipText = "Your connection to " + miralio.App.ProductName + " has lost. Consider reconnecting.";
                            Context.Connection.TrayIcon.ShowBalloonTip(2000);
                        }
                        Context.Connection.OVPNConnectionState = OVPNConnectionState.Disconnected;
                        Context.Connection.ConnectionState = ConnectionState.Disconnected;
                    }
                }

                // DoneEvent is set on every path, so a thread waiting for this handler is released
                // whichever branch ran.
                DoneEvent.Set();
            }
        }
    }

    /// <summary>
    /// Holds the user's choice to cancel redialing, together with the server name and timer
    /// recorded by Track, which SetCancelled uses to report the cancel.
    /// </summary>
    public sealed class RedialTimerState
    {
        private string serverName;
        private string protocolName;
        private int attempts;
        private DispatcherTimer timer;
        private bool cancelled;

        /// <summary>
        /// True once the user has cancelled redialing; the redial timer then brings nothing back.
        /// </summary>
        public bool IsCancelled
        {
            get
            {
                return cancelled;
            }
        }

        /// <summary>
        /// Remembers the server and the redial timer that SetCancelled stops. Called on every start.
        /// </summary>
        public void Track(string serverName, DispatcherTimer timer)
        {
            this.serverName = serverName;
            this.timer = timer;
        }

        /// <summary>
        /// A new connection clears the flag. Cancelling while a redial is pending sets the window
        /// to Disconnected; the VpnController follows that state, stops its redial timer and resets
        /// the connection.
        /// </summary>
        public void SetCancelled(bool cancelled)
        {
            this.cancelled = cancelled;
            // Returns early when the flag is being cleared, when Track has not supplied a timer,
            // or when no redial is waiting because the timer is not running; only a cancel during
            // a pending redial changes the window.
            if (!cancelled || timer == null || !timer.IsEnabled)
                return;

            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            mainWindow.ChatView.ShowMessage(string.Format("Redialing {0} cancelled.", serverName), false, true);
            // The OpenVPN state goes to Disconnected before the connection state, the same order
            // as the other handlers use.
            mainWindow.OVPNConnectionState = OVPNConnectionState.Disconnected;
            mainWindow.ConnectionState = ConnectionState.Disconnected;
        }
    }
}
