using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using miralio.App_Code;

namespace ___codefort
{
    public sealed partial class VpnController : DependencyObject
    {
        /// <summary>
        /// The Windows service that runs openvpn.exe for every .ovpn file of its config folder
        /// (installed by the OpenVPN installation program).
        /// </summary>
        private const string ServiceName = "OpenVPNService";

        private string configName;
        private volatile bool pingStatus;
        private bool statusBound;
        private RedialTimerState redialState;
        /// <summary>
        /// The running session; null once it has ended, so work queued for an ended session is
        /// skipped.
        /// </summary>
        private ConnectionContext session;

        static VpnController()
        {
            ConnectionStatusProperty = DependencyProperty.Register("ConnectionStatus", typeof(ConnectionState), typeof(VpnController), new PropertyMetadata(ConnectionState.Disconnected, new PropertyChangedCallback(OnConnectionStatusChanged)));
        }

        public VpnController()
        {
            redialTimer = new DispatcherTimer();
            redialTimer.Interval = TimeSpan.FromSeconds(RedialDelaySeconds);
            redialTimer.Tick += new EventHandler(OnRedialTimerTick);
        }

        /// <summary>
        /// False once the tunnel has dropped after it was up (OpenVPN restarting on a ping
        /// timeout, a reset link, or OpenVPN ending). Set true on every start and on Connected.
        /// </summary>
        public bool PingStatus
        {
            get
            {
                return pingStatus;
            }
            set
            {
                pingStatus = value;
            }
        }

        /// <summary>
        /// Starts the OpenVPN connection that WriteVpnConfig has written to
        /// config\&lt;config&gt;.ovpn, which holds host, proto and port already. This controller
        /// becomes the window's Reconnector; a new
        /// connection is not busy (IsBusy is the cancel the workers watch for) and clears an
        /// earlier cancel of redialing.
        /// </summary>
        public void Connect(string config, string server, string host, string proto, string port)
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            VpnController.serverName = server;
            configName = config;
            mainWindow.Reconnector = this;
            mainWindow.IsBusy = false;
            redialState = mainWindow.RedialState;
            redialState.SetCancelled(false);

            if (!statusBound)
            {
                // ConnectionStatus follows the window's ConnectionState, so a cancel while a
                // redial is pending reaches this controller.
                Binding binding = new Binding();
                binding.Source = mainWindow;
                binding.Path = new PropertyPath(MainWindow.ConnectionStateProperty);
                BindingOperations.SetBinding(this, ConnectionStatusProperty, binding);
                statusBound = true;
            }

            Start();
        }

        /// <summary>
        /// The user's disconnect (IsBusy is set by the caller): sends SIGHUP and SIGTERM through
        /// the running session, stops a pending redial and resets the connection, which stops the
        /// service. Runs on the window's thread and returns once the service is told to stop.
        /// </summary>
        public void Disconnect()
        {
            ConnectionContext context = session;
            if (context != null)
            {
                if (context.Connection == null)
                    context.LoadProtocolName();
                ConnectionWorkflow workflow = new ConnectionWorkflow();
                workflow.Context = context;
                workflow.DoneEvent = new ManualResetEvent(false);
                workflow.HandleConnectionLost();
                session = null;
                context.Management.Close();
            }

            if (redialTimer.IsEnabled)
                redialTimer.Stop();
            ResetConnection();
        }

        /// <summary>
        /// Writes the management port, starts the service, opens the management session and
        /// starts both workers. Used by Connect and by the redial timer.
        /// </summary>
        private void Start()
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            miralio.App.Log.Info("openvpn connect " + VpnController.serverName);
            redialState.Track(VpnController.serverName, redialTimer);
            mainWindow.OVPNConnectionState = OVPNConnectionState.Connecting;
            PingStatus = true;

            connectionWorker = new BackgroundWorker();
            connectionWorker.WorkerSupportsCancellation = true;
            connectionWorker.DoWork += new DoWorkEventHandler(OnConnectionWorkerDoWork);
            connectionWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(OnConnectionWorkerCompleted);
            monitorWorker = new BackgroundWorker();
            monitorWorker.WorkerSupportsCancellation = true;
            monitorWorker.DoWork += new DoWorkEventHandler(OnMonitorWorkerDoWork);
            monitorWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(OnMonitorWorkerCompleted);

            try
            {
                int managementPort = WriteManagementPort();
                StartService();
                ManagementSession management = OpenManagementSession(managementPort);

                ConnectionContext context = new ConnectionContext();
                context.Owner = this;
                context.Management = management;
                context.DoneEvent = new ManualResetEvent(false);
                session = context;

                // Real-time state and log lines are what the monitor reads; OpenVPN waits in its
                // hold state until the monitor releases it.
                management.SendCommand("state on");
                management.SendCommand("log on");
                monitorWorker.RunWorkerAsync(context);
                connectionWorker.RunWorkerAsync(context);
            }
            catch (Exception ex)
            {
                miralio.App.Log.Info("openvpn start failed " + ex.ToString());
                session = null;
                mainWindow.ChatView.ShowMessage("Unable to start the OpenVPN service.", true, true);
                ResetConnection();
            }
        }

        /// <summary>
        /// Points the config's management line at a free local port (BuildPortRange's first),
        /// before the service reads the file. A config without the line gets it appended.
        /// </summary>
        private int WriteManagementPort()
        {
            int port = MainWindow.BuildPortRange()[0];
            if (port == 0)
                throw new InvalidOperationException("No free port for the OpenVPN management interface.");

            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), miralio.App.ProductName);
            string path = Path.Combine(folder, "config\\" + configName + ".ovpn");
            string managementLine = "management 127.0.0.1 " + port;
            List<string> lines = new List<string>();
            bool written = false;
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.Trim().StartsWith("management "))
                {
                    if (!written)
                        lines.Add(managementLine);
                    written = true;
                    continue;
                }
                lines.Add(line);
            }
            if (!written)
                lines.Add(managementLine);
            File.WriteAllLines(path, lines);
            return port;
        }

        /// <summary>
        /// A service left running by an earlier session is stopped first, so OpenVPN starts
        /// again with the config just written.
        /// </summary>
        private void StartService()
        {
            if (serviceController == null)
                serviceController = new ServiceController(ServiceName);

            serviceController.Refresh();
            if (serviceController.Status != ServiceControllerStatus.Stopped)
            {
                if (serviceController.Status == ServiceControllerStatus.Running)
                    serviceController.Stop();
                serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
            serviceController.Start();
        }

        /// <summary>
        /// OpenVPN opens its management port shortly after the service starts, so refused
        /// connects are retried for up to five seconds.
        /// </summary>
        private static ManagementSession OpenManagementSession(int port)
        {
            int attempt = 0;
            while (true)
            {
                TcpClient client = new TcpClient();
                try
                {
                    client.Connect(IPAddress.Loopback, port);
                    return new ManagementSession(client.GetStream());
                }
                catch (SocketException)
                {
                    client.Close();
                    attempt = attempt + 1;
                    if (attempt >= 20)
                        throw;
                    Thread.Sleep(250);
                }
            }
        }

        /// <summary>
        /// Runs action on the window's thread while context is still the running session and
        /// waits for doneEvent. A skipped or failed action sets doneEvent itself, so the worker is
        /// never left waiting.
        /// </summary>
        private void InvokeAndWait(ConnectionContext context, Action action, ManualResetEvent doneEvent)
        {
            base.Dispatcher.BeginInvoke(new Action(delegate
            {
                try
                {
                    if (session == context)
                        action();
                }
                catch (Exception ex)
                {
                    miralio.App.Log.Info("openvpn " + ex.ToString());
                }
                finally
                {
                    doneEvent.Set();
                }
            }));
            doneEvent.WaitOne();
        }

        /// <summary>
        /// Queues a monitor action on the window's thread; it is dropped once the session has
        /// ended or the monitor was cancelled (the user's disconnect is already under way).
        /// </summary>
        private void Post(BackgroundWorker worker, ConnectionContext context, Action action)
        {
            base.Dispatcher.BeginInvoke(new Action(delegate
            {
                try
                {
                    if (session == context && !worker.CancellationPending)
                        action();
                }
                catch (Exception ex)
                {
                    miralio.App.Log.Info("openvpn " + ex.ToString());
                }
            }));
        }

        /// <summary>
        /// Watches the session once the protocol name is loaded: a busy window (the user's
        /// disconnect, or a failure the monitor reported) or, while the tunnel is up, a lost
        /// ping hands over to HandleConnectionLost, after which the worker ends.
        /// </summary>
        private void OnConnectionWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            ConnectionContext context = e.Argument as ConnectionContext;
            context.DoneEvent.WaitOne();
            if (context.Connection == null)
                return;

            while (!worker.CancellationPending)
            {
                SleepStateHolder sleepHolder = new SleepStateHolder();
                sleepHolder.Context = context;
                sleepHolder.DoneEvent = new ManualResetEvent(false);
                InvokeAndWait(context, new Action(sleepHolder.ReadSleepState), sleepHolder.DoneEvent);

                if (context.Connection.IsBusy || (sleepHolder.SleepState == 1 && !PingStatus))
                {
                    ConnectionWorkflow workflow = new ConnectionWorkflow();
                    workflow.Context = context;
                    workflow.SleepHolder = sleepHolder;
                    workflow.DoneEvent = new ManualResetEvent(false);
                    InvokeAndWait(context, new Action(workflow.HandleConnectionLost), workflow.DoneEvent);
                    return;
                }

                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Ends the session of the current worker. While a redial is pending the service is left
        /// running (the redial restarts it) and the window keeps the connecting state that
        /// HandleConnectionLost set; otherwise the connection is reset.
        /// </summary>
        private void OnConnectionWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
                miralio.App.Log.Info("openvpn connection worker " + e.Error.ToString());
            if (sender != connectionWorker || session == null)
                return;

            ConnectionContext context = session;
            session = null;
            context.Management.Close();
            if (redialTimer.IsEnabled)
                return;
            ResetConnection();
        }

        private void OnMonitorWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
                miralio.App.Log.Info("openvpn monitor worker " + e.Error.ToString());
        }

        /// <summary>
        /// Reads the management lines and turns them into what the window shows. The first
        /// failure reported ends the reporting (OpenVPN often logs one failure in several lines);
        /// after Connected, the tunnel going down clears PingStatus.
        /// </summary>
        private void OnMonitorWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            ConnectionContext context = e.Argument as ConnectionContext;
            InvokeAndWait(context, new Action(context.LoadProtocolName), context.DoneEvent);
            bool connected = false;
            bool failed = false;

            while (!worker.CancellationPending)
            {
                string line = context.Management.ReadLine();
                if (line == null)
                {
                    if (!context.Management.IsClosed)
                        continue;

                    // OpenVPN closed the management link, so it has exited.
                    if (!failed && !worker.CancellationPending)
                    {
                        if (connected)
                            PingStatus = false;
                        else
                            Post(worker, context, new Action(context.HandleRemoteUnreachable));
                    }
                    return;
                }

                miralio.App.Log.Info("openvpn " + line);
                if (worker.CancellationPending)
                    return;

                if (line.StartsWith(">HOLD:"))
                {
                    context.Management.SendCommand("hold release");
                    continue;
                }
                if (failed)
                    continue;

                string state = GetState(line);
                if (line.IndexOf("AUTH_FAILED") >= 0 || line.StartsWith(">PASSWORD:Verification Failed") || (state == "EXITING" && line.IndexOf("auth-failure") >= 0))
                {
                    failed = true;
                    Post(worker, context, new Action(context.HandleAuthenticationFailure));
                }
                else if (line.IndexOf("TLS handshake failed") >= 0)
                {
                    failed = true;
                    Post(worker, context, new Action(context.HandleTlsHandshakeFailed));
                }
                else if (line.IndexOf("TLS key negotiation failed") >= 0 || (state == "RECONNECTING" && line.IndexOf("tls-error") >= 0))
                {
                    failed = true;
                    Post(worker, context, new Action(context.HandleTlsHandshakeError));
                }
                else if (!connected && IsRemoteUnreachable(line))
                {
                    failed = true;
                    Post(worker, context, new Action(context.HandleRemoteUnreachable));
                }
                else if (state == "AUTH")
                {
                    Post(worker, context, new Action(context.ShowAuthenticating));
                }
                else if (state == "GET_CONFIG")
                {
                    Post(worker, context, new Action(context.ShowFetchingConfig));
                }
                else if (state == "ASSIGN_IP")
                {
                    ConnectionWorkflow workflow = new ConnectionWorkflow();
                    workflow.Context = context;
                    workflow.IpAddress = line;
                    Post(worker, context, new Action(workflow.AssignIpAddress));
                }
                else if (state == "ADD_ROUTES")
                {
                    Post(worker, context, new Action(context.ShowAddingRoutes));
                }
                else if (state == "CONNECTED")
                {
                    connected = true;
                    PingStatus = true;
                    ConnectionWorkflow workflow = new ConnectionWorkflow();
                    workflow.Context = context;
                    workflow.IpAddress = line;
                    Post(worker, context, new Action(workflow.SetConnected));
                }
                else if (state == "RECONNECTING" || state == "EXITING")
                {
                    // OpenVPN restarts on a ping timeout (ping-restart) or a reset link, and
                    // exits when it is ended; once the tunnel was up, either means it is lost.
                    if (connected)
                        PingStatus = false;
                }
            }
        }

        /// <summary>
        /// The state name of a ">STATE:time,NAME,..." line; empty for any other line.
        /// </summary>
        private static string GetState(string line)
        {
            if (!line.StartsWith(">STATE:"))
                return string.Empty;
            string[] fields = line.Split(',');
            if (fields.Length < 2)
                return string.Empty;
            return fields[1];
        }

        /// <summary>
        /// OpenVPN's log lines for a server it cannot reach: the name does not resolve, no route
        /// leads to it, or the TCP connect fails.
        /// </summary>
        private static bool IsRemoteUnreachable(string line)
        {
            return line.IndexOf("Cannot resolve host address") >= 0
                || line.IndexOf("Network is unreachable") >= 0
                || line.IndexOf("No Route to Host") >= 0
                || (line.IndexOf("connect to") >= 0 && line.IndexOf("failed") >= 0);
        }

        /// <summary>
        /// Brings the lost connection back, unless the user cancelled redialing or disconnected
        /// meanwhile; then the connection is reset instead.
        /// </summary>
        private void OnRedialTimerTick(object sender, EventArgs e)
        {
            redialTimer.Stop();
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            if (redialState.IsCancelled || mainWindow.IsBusy)
            {
                miralio.App.Log.Info("openvpn redial skipped");
                redialAttempts = 0;
                ResetConnection();
                return;
            }

            miralio.App.Log.Info("openvpn redial " + redialAttempts);
            Start();
        }

        /// <summary>
        /// The window going to Disconnected while a redial is pending is the user's cancel (the
        /// connect button or the tray's cancel-redial item): the redial is stopped and the
        /// connection reset.
        /// </summary>
        private static void OnConnectionStatusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            VpnController controller = d as VpnController;
            if (controller == null || (ConnectionState)e.NewValue != ConnectionState.Disconnected || !controller.redialTimer.IsEnabled)
                return;

            miralio.App.Log.Info("openvpn redial stopped");
            controller.redialTimer.Stop();
            controller.redialAttempts = 0;
            controller.ResetConnection();
        }
    }
}
