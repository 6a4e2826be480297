/*
 * Code behind of the settings page. It compares the page's controls with the saved AppSettings and
 * runs three background workers that change the network. The internet-check worker runs each UI
 * step on the dispatcher. After a BeginInvoke step it waits on a ManualResetEvent; an Invoke step
 * blocks on its own. It then either resolves IPv4 gateways and applies the redial settings, or
 * restores a deleted default route. The connectivity worker deletes the default route again and
 * again until it is cancelled. The IPv6 worker replaces a firewall block rule. External commands
 * go through RunHidden, which blocks until the command exits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using miralio.App_Code;
using ___codefort;

public sealed partial class SettingsPage
{
    static SettingsPage()
    {
        // All three flags start as false; the attached one can also be set on other elements.
        RouteDeletedProperty = DependencyProperty.Register("RouteDeleted", typeof(bool), typeof(SettingsPage), new PropertyMetadata(false));
        IsChangedProperty = DependencyProperty.Register("IsChanged", typeof(bool), typeof(SettingsPage), new PropertyMetadata(false));
        IsChangedAttachedProperty = DependencyProperty.RegisterAttached("IsChangedAttached", typeof(bool), typeof(SettingsPage), new PropertyMetadata(false));
    }

    public SettingsPage()
    {
        this.InitializeComponent();
        internetCheckWorker = new BackgroundWorker();
        internetCheckWorker.DoWork += new DoWorkEventHandler(InternetCheckWorker_DoWork);
        internetCheckWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(InternetCheckWorker_RunWorkerCompleted);
        connectivityWorker = new BackgroundWorker();
        // Only this worker supports cancellation; its loop polls CancellationPending to know when
        // to stop deleting the route.
        connectivityWorker.WorkerSupportsCancellation = true;
        connectivityWorker.DoWork += new DoWorkEventHandler(ConnectivityWorker_DoWork);
        ipv6Worker = new BackgroundWorker();
        ipv6Worker.DoWork += new DoWorkEventHandler(Ipv6Worker_DoWork);
        ipv6Worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Ipv6Worker_RunWorkerCompleted);
    }

    /// <summary>
    /// True when every option on the page still holds the value saved in the settings, so there
    /// is nothing to save.
    /// </summary>
    public bool MatchesSavedSettings()
    {
        AppSettings settings = this.DataContext as AppSettings;
        if (settings == null)
        {
            // Without AppSettings as DataContext there is nothing to compare against, so the page
            // counts as unchanged.
            return true;
        }
        // IsChecked is a bool?, so a box in the null state never equals a saved bool. The bound is
        // compared as text, so "05" typed against a saved 5 counts as changed.
        return RedialCheckBox.IsChecked == settings.Redial
            && AutoConnectCheckBox.IsChecked == settings.AutoConnect
            && LaunchOnStartupCheckBox.IsChecked == settings.LaunchOnStartup
            && object.Equals(ChartUnitComboBox.SelectedValue, settings.ChartUnit)
            && object.Equals(EncryptionComboBox.SelectedValue, settings.EncryptionState)
            && DnsCheckBox.IsChecked == settings.Dns
            && WindowsFirewallCheckBox.IsChecked == settings.WindowsFirewall
            && Ipv6ProtectionCheckBox.IsChecked == settings.IPv6Protection
            && InternetCheckBox.IsChecked == settings.InternetCheck
            && RedialInternetCheckBox.IsChecked == settings.RedialInternetCheck
            && StopInternetCheckBox.IsChecked == settings.StopInternetCheck
            && ChartAutoscaleCheckBox.IsChecked == settings.IsChartAutoscaled
            && BoundTextBox.Text == settings.Bound.ToString()
            && object.Equals(ChartDurationComboBox.SelectedValue, settings.ChartDuration);
    }

    /// <summary>
    /// True when the services that Windows RAS needs (RasMan and the ones it depends on) can be
    /// started. Otherwise the RAS service repair starts (as administrator) and false tells the
    /// caller to stop and let the user connect again once the repair reports back.
    /// </summary>
    public bool CheckRasService()
    {
        try
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            // Any exception, including one from a missing main window, is logged and ends as false
            // below.
            return mainWindow.CurrentNavigator.RepairRasServices();
        }
        catch (Exception ex)
        {
            miralio.App.Log.Info("Exception in CheckRasService: " + ex.ToString());
        }
        return false;
    }

    private void InternetCheckWorker_DoWork(object sender, DoWorkEventArgs e)
    {
        SettingsPage.ConnectionUpdater updater = new SettingsPage.ConnectionUpdater();
        updater.Owner = this;
        updater.redialEnabled = (bool)e.Argument;
        updater.Completed = new ManualResetEvent(false);
        // Result is set before the try, so RunWorkerCompleted still gets the updater when a later
        // step throws.
        e.Result = updater;
        try
        {
            this.Dispatcher.BeginInvoke(new Action(updater.LoadMainWindow));
            // WaitOne returns only once Completed is set, so updater.MainWindow is read only after
            // the UI-thread step has run.
            updater.Completed.WaitOne();
            if (updater.redialEnabled)
            {
                SettingsPage.MainWindowHolder holder = new SettingsPage.MainWindowHolder();
                holder.MainWindow = updater.MainWindow;
                SettingsPage.GatewayResolver resolver = new SettingsPage.GatewayResolver();
                resolver.Holder = holder;
                // Each interface becomes (interface, gateway) pairs, which are filtered by
                // IsInterfaceUp and reduced to address text. IsIpv4Gateway then keeps only real
                // IPv4 gateways, so an IPv6-only or gateway-less machine takes the else branch.
                resolver.Gateways = NetworkInterface.GetAllNetworkInterfaces().SelectMany(GetGatewayAddresses, CreateGatewayPair).Where(IsInterfaceUp).Select(GetGatewayAddress).Where(IsIpv4Gateway).ToList();
                if (resolver.Gateways.Any())
                {
                    // Invoke blocks until each step has run on the UI thread, so resolving the
                    // gateway, applying redial and showing the message happen in this order.
                    this.Dispatcher.Invoke(new Action(resolver.ResolveDefaultGateway));
                    this.Dispatcher.Invoke(new Action(updater.ApplyRedialSettings));
                    this.Dispatcher.Invoke(new Action(updater.ShowSecureLimitsMessage));
                    updater.internetCheckEnabled = true;
                }
                else
                {
                    this.Dispatcher.Invoke(new Action(ShowIksNoConnectionMessage));
                    this.Dispatcher.Invoke(new Action(updater.DisableInternetCheckSettings));
                    updater.redialEnabled = false;
                }
            }
            else
            {
                SettingsPage.StopCheckRestorer restorer = new SettingsPage.StopCheckRestorer();
                restorer.Owner = updater;
                // The event is still set from the first wait; without Reset the next WaitOne would
                // return before ClearStopInternetCheck has run.
                updater.Completed.Reset();
                this.Dispatcher.BeginInvoke(new Action(restorer.ClearStopInternetCheck));
                updater.Completed.WaitOne();
                if (restorer.WasRouteDeleted)
                {
                    // Route restoration runs only when the clear step reported a deleted route;
                    // the internet-check settings are disabled in both cases.
                    this.Dispatcher.Invoke(new Action<MainWindow>(AddRoute), updater.MainWindow);
                    this.Dispatcher.Invoke(new Action(updater.ShowConnectivityRestored));
                }
                this.Dispatcher.Invoke(new Action(updater.DisableInternetCheckSettings));
            }
        }
        catch (Exception ex)
        {
            miralio.App.Log.Info("Exception in internetCheckWorker: " + ex.ToString());
        }
    }

    private void InternetCheckWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
        try
        {
            SettingsPage.ConnectionUpdater updater = e.Result as SettingsPage.ConnectionUpdater;
            // An exception thrown by DoWork makes reading Result throw, and the catch logs it.
            updater.CollapseInternetPanel();
        }
        catch (Exception ex)
        {
            miralio.App.Log.Info("Exception in internetCheckWorker completed: " + ex.ToString());
        }
    }

    /// <summary>
    /// Kill switch without redial: keeps the default route through the saved gateway deleted
    /// until AddRoute cancels the worker (Windows adds it back, for example on a DHCP renewal).
    /// </summary>
    private void ConnectivityWorker_DoWork(object sender, DoWorkEventArgs e)
    {
        BackgroundWorker worker = sender as BackgroundWorker;
        try
        {
            SettingsPage.DefaultGatewayHolder holder = new SettingsPage.DefaultGatewayHolder();
            holder.Completed = new ManualResetEvent(false);
            this.Dispatcher.BeginInvoke(new Action(holder.LoadMainWindow));
            holder.Completed.WaitOne();
            holder.Completed.Reset();
            this.Dispatcher.BeginInvoke(new Action(holder.CaptureDefaultGateway));
            holder.Completed.WaitOne();
            IPAddress gateway;
            // The gateway comes from the UI thread through the holder. Text that is not an address
            // ends the worker before any route is deleted, and e.Cancel stays false.
            if (!IPAddress.TryParse(holder.Default, out gateway))
            {
                miralio.App.Log.Info("RouteDelete: no default gateway saved.");
                return;
            }
            while (!worker.CancellationPending)
            {
                // The route is deleted on every pass, so a route that Windows adds back stays away
                // for at most about 2 seconds.
                RunHidden("ROUTE", "DELETE 0.0.0.0 MASK 0.0.0.0 " + gateway.ToString());
                if (worker.CancellationPending)
                {
                    // AddRoute may have added the route while this delete ran.
                    RunHidden("ROUTE", "ADD 0.0.0.0 MASK 0.0.0.0 " + gateway.ToString() + " METRIC 1");
                    break;
                }
                // The 2 s pause is 20 sleeps of 100 ms, each checking cancellation, so a cancel is
                // noticed within about 100 ms.
                for (int i = 0; i < 20 && !worker.CancellationPending; i++)
                {
                    Thread.Sleep(100);
                }
            }
            // Reached only after a cancellation, so RunWorkerCompleted would see Cancelled as
            // true.
            e.Cancel = true;
        }
        catch (Exception ex)
        {
            miralio.App.Log.Info("Exception in connectivityWorker: " + ex.ToString());
        }
    }

    /// <summary>
    /// IPv6 leak protection: blocks outgoing IPv6 traffic to public addresses with a firewall rule
    /// named after the product; off removes the rule.
    /// </summary>
    private void Ipv6Worker_DoWork(object sender, DoWorkEventArgs e)
    {
        // The argument must be a bool: true adds the block and false only removes it.
        bool protect = (bool)e.Argument;
        string ruleName = miralio.App.ProductName + "-IPv6";
        try
        {
            // Deleting first keeps at most one rule with this name, however often protection is
            // switched on. Deleting a rule that does not exist is harmless because RunHidden
            // ignores the exit code.
            RunHidden("netsh", "advfirewall firewall delete rule name=\"" + ruleName + "\"");
            if (protect)
            {
                // 2000::/3 is the IPv6 global unicast range, so link-local and other local IPv6
                // traffic still passes.
                RunHidden("netsh", "advfirewall firewall add rule name=\"" + ruleName + "\" dir=out action=block profile=any remoteip=2000::/3 enable=yes");
            }
        }
        catch (Exception ex)
        {
            miralio.App.Log.Info("Exception in ipv6Worker: " + ex.ToString());
        }
    }

    private void Ipv6Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
        // Runs whether or not netsh succeeded, because DoWork catches its own exceptions.
        EnableIpv6CheckBox();
    }

    private static bool IsIpv4Gateway(string address)
    {
        IPAddress gateway;
        return IPAddress.TryParse(address, out gateway) && gateway.AddressFamily == AddressFamily.InterNetwork && !gateway.Equals(IPAddress.Any);
    }

    internal static void RunHidden(string fileName, string arguments)
    {
        Process process = new Process();
        process.StartInfo.CreateNoWindow = true;
        process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
        process.StartInfo.FileName = fileName;
        process.StartInfo.Arguments = arguments;
        // Start throws when the program cannot be found. The exception reaches the calling worker,
        // whose catch logs it.
        process.Start();
        // This blocks the calling thread until the command ends. The exit code is never read, so a
        // failed command looks the same as a successful one.
        process.WaitForExit();
        process.Close();
    }

    public sealed partial class DnsEntry
    {
        public string NameServer
        {
            get { return this.dns; }
            set { this.dns = value; }
        }

        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        public string RegistryPath
        {
            get { return this.registryPath; }
            set { this.registryPath = value; }
        }
    }
}
