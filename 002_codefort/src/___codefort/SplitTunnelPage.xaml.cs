/*
 * Keeps a list of program paths the user picks to send through the VPN, and enforces it by
 * rewriting Windows routes with ROUTE commands. The rows live in an ObservableCollection bound to
 * ApplicationList: LoadApplications fills it from the list file, editing adds running programs
 * unticked, and SaveApplications writes back only the ticked paths. ApplySplitTunnel records the
 * VPN's address and interface index under routeLock, demotes the VPN default route and starts a
 * three-second timer. Each tick hands the chosen paths to a thread-pool worker that maps those
 * programs' TCP connections to host routes, and refreshRunning keeps one worker at a time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using miralio.App_Code;

namespace ___codefort
{
    /// <summary>
    /// Split tunneling: the applications chosen here use the VPN, everything else leaves through
    /// the local gateway. The list is kept in a plain file (one program path a line) under
    /// %ProgramData%. On a RAS connection the VPN's default route is moved behind the local one
    /// and each remote address that a chosen application talks to gets a host route through the
    /// VPN; OpenVPN connections get the same default-route split from the written config.
    /// </summary>
    public sealed partial class SplitTunnelPage : UserControl
    {
        /// <summary>
        /// Registered as a dependency property so XAML can bind to edit mode; it defaults to false
        /// and only this class sets it, through the private setter.
        /// </summary>
        public static readonly DependencyProperty IsEditingProperty = DependencyProperty.Register("IsEditing", typeof(bool), typeof(SplitTunnelPage), new PropertyMetadata(false));

        /// <summary>
        /// Rows shown in ApplicationList; a ticked row (IsSelected) is a chosen application. Every
        /// add in this class goes through FindApplication first, so no path appears twice, compared
        /// ignoring case.
        /// </summary>
        private ObservableCollection<SplitTunnelPage.ApplicationEntry> applications;

        /// <summary>
        /// Remote addresses that already got a host route in the current tunnel. Guarded by
        /// routeLock: the worker adds to it, and ApplySplitTunnel and a tick that finds the link
        /// gone clear it. It keeps the same ROUTE ADD from running on every tick.
        /// </summary>
        private List<string> routedAddresses;

        /// <summary>
        /// Guards routedAddresses, tunnelActive, vpnAddress and vpnInterfaceIndex, which both the
        /// window's thread and the thread-pool refresh use.
        /// </summary>
        private readonly object routeLock = new object();

        /// <summary>
        /// A DispatcherTimer, so its ticks run on the window's thread; ApplySplitTunnel starts it
        /// and a tick stops it once no PPP interface is up.
        /// </summary>
        private DispatcherTimer routeTimer;

        /// <summary>
        /// True from ApplySplitTunnel until a tick finds the VPN interface gone; a running worker
        /// stops adding routes as soon as it reads false.
        /// </summary>
        private bool tunnelActive;

        /// <summary>
        /// The VPN interface's IPv4 address, used as the gateway in every ROUTE command.
        /// </summary>
        private string vpnAddress;

        /// <summary>
        /// IPv4 interface index of the VPN, passed to ROUTE as IF so the routes are bound to that
        /// interface.
        /// </summary>
        private int vpnInterfaceIndex;

        /// <summary>
        /// 0 when no refresh worker runs, 1 while one does; changed only through Interlocked so a
        /// tick and a finishing worker cannot both win.
        /// </summary>
        private int refreshRunning;

        public SplitTunnelPage()
        {
            // The timer is created and wired here but not started; only ApplySplitTunnel starts
            // it.
            this.InitializeComponent();
            this.applications = new ObservableCollection<SplitTunnelPage.ApplicationEntry>();
            this.routedAddresses = new List<string>();
            this.routeTimer = new DispatcherTimer();
            this.routeTimer.Interval = TimeSpan.FromSeconds(3.0);
            this.routeTimer.Tick += new EventHandler(this.RouteTimer_Tick);
            this.ApplicationList.ItemsSource = this.applications;
            // Fills the list from the file with every entry ticked, before the button text is set
            // for the non-editing state.
            this.LoadApplications();
            this.ShowEditState();
        }

        /// <summary>
        /// True while the user edits the list of applications (between Edit and Save/Cancel).
        /// </summary>
        public bool IsEditing
        {
            get { return (bool)this.GetValue(IsEditingProperty); }
            private set { this.SetValue(IsEditingProperty, value); }
        }

        private static string ApplicationsFile
        {
            // Joined by plain concatenation: no separator is added between the common data folder,
            // DataFolderName and the file name.
            get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + miralio.App.DataFolderName + "splittunnel.txt"; }
        }

        /// <summary>
        /// Writes the chosen applications to the list file.
        /// </summary>
        public void SaveApplications()
        {
            try
            {
                // Only ticked entries are written, one path per line; any error is only logged and
                // the user sees no message.
                string file = ApplicationsFile;
                // CreateDirectory does nothing when the folder exists, so the first save also
                // creates the data folder.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
                File.WriteAllLines(file, this.ChosenPaths().ToArray());
            }
            catch (Exception ex)
            {
                miralio.App.Log.Info("Exception in SaveApplications: " + ex.ToString());
            }
        }

        /// <summary>
        /// Applies split tunneling to the RAS connection that has just come up: the VPN's default
        /// route is put behind the local default route (metric 9999) and the chosen applications'
        /// remote addresses are routed through the VPN, refreshed while the connection lasts.
        /// Without a chosen application all traffic stays on the VPN.
        /// </summary>
        public void ApplySplitTunnel()
        {
            try
            {
                // Counts the ticked rows as they are now, not the saved file, so ticks not yet
                // saved count too.
                if (this.ChosenPaths().Count == 0)
                {
                    return;
                }
                // The first PPP interface that is up is taken as the VPN; with several up, the
                // order GetAllNetworkInterfaces returns decides.
                NetworkInterface vpn = FindVpnInterface();
                if (vpn == null)
                {
                    miralio.App.Log.Info("ApplySplitTunnel: no VPN interface is up.");
                    return;
                }
                string address = GetIpv4Address(vpn);
                if (address == null)
                {
                    miralio.App.Log.Info("ApplySplitTunnel: the VPN interface has no IPv4 address.");
                    return;
                }
                lock (this.routeLock)
                {
                    this.vpnAddress = address;
                    this.vpnInterfaceIndex = vpn.GetIPProperties().GetIPv4Properties().Index;
                    this.routedAddresses.Clear();
                    this.tunnelActive = true;
                }
                SettingsPage.RunHidden("ROUTE", "DELETE 0.0.0.0 MASK 0.0.0.0 " + this.vpnAddress);
                SettingsPage.RunHidden("ROUTE", "ADD 0.0.0.0 MASK 0.0.0.0 " + this.vpnAddress + " METRIC 9999 IF " + this.vpnInterfaceIndex);
                // Ticks come every three seconds; one is run at once so connections already open
                // get their routes without waiting.
                this.routeTimer.Start();
                this.RouteTimer_Tick(this.routeTimer, EventArgs.Empty);
                miralio.App.Log.Info("Split tunneling applied.");
            }
            catch (Exception ex)
            {
                // Only logged; route changes made before the failure stay as they are.
                miralio.App.Log.Info("Exception in ApplySplitTunnel: " + ex.ToString());
            }
        }

        private void RouteTimer_Tick(object sender, EventArgs e)
        {
            // When no PPP interface is up any more the timer stops and the state resets, so a
            // later ApplySplitTunnel starts clean.
            if (FindVpnInterface() == null)
            {
                // The link is gone and Windows dropped its routes with it.
                this.routeTimer.Stop();
                lock (this.routeLock)
                {
                    this.tunnelActive = false;
                    this.routedAddresses.Clear();
                }
                return;
            }
            // Sets refreshRunning from 0 to 1 only when no worker runs; while the previous scan is
            // still going this tick is skipped, not queued.
            if (Interlocked.CompareExchange(ref this.refreshRunning, 1, 0) != 0)
            {
                return;
            }
            // ChosenPaths is read here on the window's thread and passed as a new list, so the
            // worker never touches the ObservableCollection.
            ThreadPool.QueueUserWorkItem(new WaitCallback(this.RefreshApplicationRoutes), this.ChosenPaths());
        }

        private void RefreshApplicationRoutes(object state)
        {
            try
            {
                // The address scan walks processes and waits for netstat, so it runs before any
                // lock; only the routing step for each address holds routeLock.
                foreach (string address in GetApplicationAddresses((List<string>)state))
                {
                    lock (this.routeLock)
                    {
                        // The link may have dropped while netstat ran; then the loop ends and no
                        // more routes are added.
                        if (!this.tunnelActive)
                        {
                            break;
                        }
                        // Each address is routed once per tunnel; later ticks that find it again
                        // skip it.
                        if (this.routedAddresses.Contains(address))
                        {
                            continue;
                        }
                        SettingsPage.RunHidden("ROUTE", "ADD " + address + " MASK 255.255.255.255 " + this.vpnAddress + " METRIC 1 IF " + this.vpnInterfaceIndex);
                        // Recorded once the command has run; its result is not read here.
                        this.routedAddresses.Add(address);
                    }
                }
            }
            catch (Exception ex)
            {
                miralio.App.Log.Info("Exception in split tunnel route refresh: " + ex.ToString());
            }
            finally
            {
                // Reset in finally, so even a failed scan lets the next tick start a new worker.
                Interlocked.Exchange(ref this.refreshRunning, 0);
            }
        }

        private void SplitTunnelPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Each load shows the enable state kept on the main window; when the main window is
            // not a MainWindow the status text stays as it was.
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            if (mainWindow != null)
            {
                this.ShowSplitStatus(mainWindow.SplitStatus);
            }
        }

        /// <summary>
        /// Edit / Save: editing offers the running applications next to the chosen ones; saving
        /// keeps the ticked ones.
        /// </summary>
        private void PrimaryButton_Click(object sender, RoutedEventArgs e)
        {
            if (!this.IsEditing)
            {
                // Entering edit mode adds the running windowed programs, unticked, below the
                // chosen ones so the user can tick them.
                this.IsEditing = true;
                this.AddRunningApplications();
            }
            else
            {
                // Saving writes the ticked paths first, then drops the unticked rows, so the list
                // again holds only chosen applications.
                this.SaveApplications();
                this.IsEditing = false;
                this.RemoveUnchosen();
            }
            this.ShowEditState();
        }

        /// <summary>
        /// Add application: picks a program file and ticks it in the list.
        /// </summary>
        private void SecondaryButton_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Title = "Choose an application to use the VPN";
            dialog.Filter = "Applications (*.exe)|*.exe";
            // Only an existing .exe file can be picked; a cancelled dialog changes nothing.
            dialog.CheckFileExists = true;
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            // Picking a file while not editing switches to edit mode first, so the tick belongs to
            // an edit that Save keeps and Cancel throws away.
            if (!this.IsEditing)
            {
                this.IsEditing = true;
                this.AddRunningApplications();
            }
            // A program already listed, compared ignoring case, is ticked where it stands; a new
            // one goes to the top.
            SplitTunnelPage.ApplicationEntry entry = this.FindApplication(dialog.FileName);
            if (entry == null)
            {
                entry = new SplitTunnelPage.ApplicationEntry(dialog.FileName);
                this.applications.Insert(0, entry);
            }
            entry.IsSelected = true;
            this.ShowEditState();
        }

        /// <summary>
        /// Enable / Disable split tunneling.
        /// </summary>
        private void OptionsButton_Click(object sender, RoutedEventArgs e)
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            if (mainWindow == null)
            {
                return;
            }
            // The setting is held in MainWindow.SplitStatus; this page only flips it and redraws
            // the status text.
            mainWindow.SplitStatus = mainWindow.SplitStatus == SplitStatus.Enable ? SplitStatus.Disable : SplitStatus.Enable;
            this.ShowSplitStatus(mainWindow.SplitStatus);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Rereading the file throws away every tick, untick and picked program since the last
            // save.
            this.IsEditing = false;
            this.LoadApplications();
            this.ShowEditState();
        }

        private void ShowSplitStatus(SplitStatus status)
        {
            // Both text blocks are cleared first, so repeated calls do not stack runs.
            this.StatusText.Inlines.Clear();
            this.ActionText.Inlines.Clear();
            if (status == SplitStatus.Enable)
            {
                this.StatusText.Inlines.Add(new Run("Enabled"));
                this.ActionText.Text = "[Click button to Disable]";
                this.OptionsButton.Content = "Disable";
            }
            else
            {
                this.StatusText.Inlines.Add(new Run("Disabled"));
                this.ActionText.Text = "[Click button to Enable]";
                this.OptionsButton.Content = "Enable";
            }
        }

        private void ShowEditState()
        {
            this.PrimaryButton.Content = this.IsEditing ? "Save" : "Edit list";
        }

        private void LoadApplications()
        {
            // Cleared before reading, so a missing or unreadable file leaves the list empty.
            this.applications.Clear();
            try
            {
                string file = ApplicationsFile;
                if (!File.Exists(file))
                {
                    return;
                }
                foreach (string line in File.ReadAllLines(file))
                {
                    // Blank lines and paths already read, compared ignoring case, are skipped;
                    // e.g. lines C:\App\a.exe and c:\app\A.EXE give one entry.
                    string path = line.Trim();
                    if (path.Length == 0 || this.FindApplication(path) != null)
                    {
                        continue;
                    }
                    SplitTunnelPage.ApplicationEntry entry = new SplitTunnelPage.ApplicationEntry(path);
                    // Every path in the file counts as chosen, since only ticked paths are saved.
                    entry.IsSelected = true;
                    this.applications.Add(entry);
                }
            }
            catch (Exception ex)
            {
                miralio.App.Log.Info("Exception in LoadApplications: " + ex.ToString());
            }
        }

        /// <summary>
        /// Offers every running program that has a window, unticked, after the chosen ones.
        /// </summary>
        private void AddRunningApplications()
        {
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    // A process without a main window is skipped, so only programs that show a
                    // window are offered.
                    if (process.MainWindowHandle == IntPtr.Zero)
                    {
                        continue;
                    }
                    string path = process.MainModule.FileName;
                    // A path already in the list, ticked or not, is not offered again.
                    if (this.FindApplication(path) == null)
                    {
                        this.applications.Add(new SplitTunnelPage.ApplicationEntry(path));
                    }
                }
                catch (Exception)
                {
                    // Programs of other users and system processes cannot be read.
                }
                finally
                {
                    // Each Process from GetProcesses is disposed, also when reading it failed.
                    process.Dispose();
                }
            }
        }

        private void RemoveUnchosen()
        {
            // ToList copies the unticked rows first, because removing from the collection while
            // enumerating it would throw.
            foreach (SplitTunnelPage.ApplicationEntry entry in this.applications.Where(IsUnchosen).ToList())
            {
                this.applications.Remove(entry);
            }
        }

        private static bool IsUnchosen(SplitTunnelPage.ApplicationEntry entry)
        {
            return !entry.IsSelected;
        }

        private SplitTunnelPage.ApplicationEntry FindApplication(string path)
        {
            foreach (SplitTunnelPage.ApplicationEntry entry in this.applications)
            {
                // Paths compare ignoring case, as Windows file names do.
                if (string.Equals(entry.Path, path, StringComparison.OrdinalIgnoreCase))
                {
                    return entry;
                }
            }
            return null;
        }

        private List<string> ChosenPaths()
        {
            // A new list on each call, so a caller such as the refresh worker owns its copy.
            List<string> paths = new List<string>();
            foreach (SplitTunnelPage.ApplicationEntry entry in this.applications)
            {
                if (entry.IsSelected)
                {
                    paths.Add(entry.Path);
                }
            }
            return paths;
        }

        /// <summary>
        /// The RAS (PPP) interface of the VPN connection, or null when none is up.
        /// </summary>
        private static NetworkInterface FindVpnInterface()
        {
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only a PPP interface that is up counts; the first match is returned.
                if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ppp && networkInterface.OperationalStatus == OperationalStatus.Up)
                {
                    return networkInterface;
                }
            }
            return null;
        }

        private static string GetIpv4Address(NetworkInterface networkInterface)
        {
            foreach (UnicastIPAddressInformation addressInfo in networkInterface.GetIPProperties().UnicastAddresses)
            {
                // The first IPv4 unicast address wins; IPv6 addresses are passed over, and an
                // interface without IPv4 gives null.
                if (addressInfo.Address.AddressFamily == AddressFamily.InterNetwork)
                {
                    return addressInfo.Address.ToString();
                }
            }
            return null;
        }

        /// <summary>
        /// The public IPv4 addresses that the running processes of the given programs have TCP
        /// connections with, read from "netstat -ano -p TCP".
        /// </summary>
        private static List<string> GetApplicationAddresses(List<string> paths)
        {
            List<string> addresses = new List<string>();
            HashSet<int> processIds = new HashSet<int>();
            // First pass collects the IDs of running processes whose program path is a chosen
            // path, ignoring case; processes that cannot be read are skipped.
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    string path = process.MainModule.FileName;
                    if (paths.Any(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)))
                    {
                        processIds.Add(process.Id);
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    process.Dispose();
                }
            }
            // No matching process means nothing to route, so netstat is not started.
            if (processIds.Count == 0)
            {
                return addresses;
            }
            Process netstat = new Process();
            netstat.StartInfo.FileName = "netstat";
            netstat.StartInfo.Arguments = "-ano -p TCP";
            netstat.StartInfo.UseShellExecute = false;
            netstat.StartInfo.RedirectStandardOutput = true;
            netstat.StartInfo.CreateNoWindow = true;
            netstat.Start();
            // All output is read before WaitForExit, so netstat cannot block on a full output pipe
            // while this thread waits for it to end.
            string output = netstat.StandardOutput.ReadToEnd();
            netstat.WaitForExit();
            netstat.Close();
            foreach (string line in output.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                int processId;
                // Rows that are not TCP, have fewer than five fields or belong to another process
                // are skipped, which also drops netstat's header lines.
                if (parts.Length < 5 || !string.Equals(parts[0], "TCP", StringComparison.OrdinalIgnoreCase) || !int.TryParse(parts[4], out processId) || !processIds.Contains(processId))
                {
                    continue;
                }
                int portStart = parts[2].LastIndexOf(':');
                IPAddress remote;
                if (portStart <= 0 || !IPAddress.TryParse(parts[2].Substring(0, portStart), out remote) || !IsPublicAddress(remote))
                {
                    continue;
                }
                // Each address is listed once, even when several connections lead to it.
                if (!addresses.Contains(remote.ToString()))
                {
                    addresses.Add(remote.ToString());
                }
            }
            return addresses;
        }

        private static bool IsPublicAddress(IPAddress address)
        {
            // Only IPv4 can count as public here; any other family gives false.
            if (address.AddressFamily != AddressFamily.InterNetwork)
            {
                return false;
            }
            byte[] bytes = address.GetAddressBytes();
            return !(bytes[0] == 0 || bytes[0] == 10 || bytes[0] == 127 || bytes[0] >= 224
                || (bytes[0] == 169 && bytes[1] == 254)
                || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
                || (bytes[0] == 192 && bytes[1] == 168));
        }

        /// <summary>
        /// One application of the list: its program path, shown name and shell icon, and whether
        /// it is chosen to use the VPN.
        /// </summary>
        public sealed class ApplicationEntry : System.ComponentModel.INotifyPropertyChanged
        {
            private bool isSelected;

            public ApplicationEntry(string path)
            {
                this.Path = path;
                // The shown name starts as the file name without extension and becomes the file's
                // version description when it has one.
                this.Name = System.IO.Path.GetFileNameWithoutExtension(path);
                // When the file cannot be read, the entry keeps the plain name and no icon but is
                // still made, so a saved path of a removed program still appears.
                try
                {
                    FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(path);
                    if (!string.IsNullOrEmpty(versionInfo.FileDescription))
                    {
                        this.Name = versionInfo.FileDescription;
                    }
                    this.Icon = ShellNative.GetSmallIcon(path);
                }
                catch (Exception)
                {
                }
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            public string Path { get; private set; }

            public string Name { get; private set; }

            public ImageSource Icon { get; private set; }

            public bool IsSelected
            {
                get { return this.isSelected; }
                set
                {
                    // PropertyChanged is raised on every set, even with the same value, so
                    // bindings see ticks made from code, as in the Add application handler.
                    this.isSelected = value;
                    if (this.PropertyChanged != null)
                    {
                        this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("IsSelected"));
                    }
                }
            }
        }
    }
}
