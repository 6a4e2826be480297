using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using miralio.App_Code;
using System.Security.Principal;
using Microsoft.Win32;
using System.Threading;
using System.Xml;
using System.ComponentModel;
using System.Collections;
using System.Windows.Threading;
using ___codefort;

public sealed partial class SettingsPage : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
{
    private static string lastStatus;
    private NetworkMonitor networkMonitor;
    private BackgroundWorker connectivityWorker;
    public static List<SettingsPage.DnsEntry> DnsEntries;
    public static readonly DependencyProperty RouteDeletedProperty;
    public static readonly DependencyProperty IsChangedProperty;
    public static readonly DependencyProperty IsChangedAttachedProperty;
    private BackgroundWorker secondaryWorker;
    private int firstCount;
    private int secondCount;
    private BackgroundWorker internetCheckWorker;
    private BackgroundWorker ipv6Worker;

    public bool RouteDeleted
    {
        get { return (bool)this.GetValue(RouteDeletedProperty); }
        set { this.SetValue(RouteDeletedProperty, value); }
    }

    public bool IsChanged
    {
        get { return (bool)this.GetValue(IsChangedProperty); }
        set { this.SetValue(IsChangedProperty, value); }
    }

    public static void SetIsChanged(System.Windows.UIElement element, bool value)
    {
        element.SetValue(IsChangedAttachedProperty, value);
    }

    public static bool GetIsChanged(System.Windows.UIElement element)
    {
        return (bool)element.GetValue(IsChangedAttachedProperty);
    }

    public void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Button button = sender as Button;
            bool redialChanged = false;
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            AppSettings settings = this.DataContext as AppSettings;
            if (settings != null)
            {
                if (RedialCheckBox.IsChecked.Value != settings.Redial)
                {
                    redialChanged = true;
                }
                settings.Redial = RedialCheckBox.IsChecked.Value;
                settings.AutoConnect = AutoConnectCheckBox.IsChecked.Value;
                settings.LaunchOnStartup = LaunchOnStartupCheckBox.IsChecked.Value;
                settings.ChartUnit = (string)ChartUnitComboBox.SelectedValue;
                settings.EncryptionState = (string)EncryptionComboBox.SelectedValue;
                settings.Dns = DnsCheckBox.IsChecked.Value;
                settings.WindowsFirewall = WindowsFirewallCheckBox.IsChecked.Value;
                settings.IPv6Protection = Ipv6ProtectionCheckBox.IsChecked.Value;
                if (!settings.InternetCheck && InternetCheckBox.IsChecked.Value)
                {
                    mainWindow.TrayIcon.BalloonTipText = "You've secured yourself to limits! Click here to understand how it works...";
                    mainWindow.TrayIcon.ShowBalloonTip(2000);
                }
                if (!settings.InternetCheck && RouteDeleted)
                {
                    AddRoute(mainWindow);
                    mainWindow.TrayIcon.BalloonTipText = "Your Internet connectivity has been restored.";
                    mainWindow.TrayIcon.ShowBalloonTip(2000);
                }
                settings.InternetCheck = InternetCheckBox.IsChecked.Value;
                settings.RedialInternetCheck = RedialInternetCheckBox.IsChecked.Value;
                settings.StopInternetCheck = StopInternetCheckBox.IsChecked.Value;
                settings.IsChartAutoscaled = ChartAutoscaleCheckBox.IsChecked.Value;
                settings.Bound = Convert.ToInt32(BoundTextBox.Text);
                mainWindow.ServerList.ShowChartHistory();
                mainWindow.ServerList.ResetViewport();
                settings.ChartDuration = (int)ChartDurationComboBox.SelectedValue;
                settings.Save();
                mainWindow.ChatView.ShowMessage("Settings saved.", false, true);
            }
            if (redialChanged && mainWindow != null)
            {
                mainWindow.CurrentNavigator.Redial = settings.Redial;
            }
            if (settings.LaunchOnStartup)
            {
                new NetworkHelper().EnableLaunchOnStartup();
            }
            else
            {
                new NetworkHelper().DisableLaunchOnStartup();
            }
            button.IsEnabled = false;
        }
        catch (Exception ex)
        {
            PageHelper.ShowMessage(ex.Message, true);
            miralio.App.Log.Info("SaveSetting ButtonClick" + ex.ToString());
        }
    }

    private void RedialCheckBox_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            AppSettings settings = this.DataContext as AppSettings;
            CheckBox checkBox = sender as CheckBox;
            if (InternetCheckBox.IsChecked == true)
            {
                SaveButton.IsEnabled = !MatchesSavedSettings();
                return;
            }
            if (settings == null)
            {
                return;
            }
            if (checkBox.IsChecked != settings.Redial)
            {
                SaveButton.IsEnabled = true;
            }
            else if (MatchesSavedSettings())
            {
                SaveButton.IsEnabled = false;
            }
            if (SaveButton.IsEnabled)
            {
                SaveButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
        }
        catch (Exception ex)
        {
            miralio.App.Log.Info("UpperRedial CheckBox" + ex.ToString());
        }
    }

    public bool IsAdmin()
    {
        try
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (Exception ex)
        {
            miralio.App.Log.Info("Check User is Admin or Not:" + ex.ToString());
            return false;
        }
    }

    private void DnsCheckBox_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            CheckBox checkBox = sender as CheckBox;
            networkMonitor = new NetworkMonitor();
            networkMonitor.Refresh();
            if (!networkMonitor.IsInternetAvailable)
            {
                if (checkBox.IsChecked == false)
                {
                    checkBox.IsChecked = new System.Nullable<bool>(true);
                }
                else if (checkBox.IsChecked == true)
                {
                    checkBox.IsChecked = new System.Nullable<bool>(false);
                }
                PageHelper.ShowMessage("Couldn't find an active Internet connection, please restore it before changing DNS settings.", false);
                DiagnosticLog.Log("Couldn't find an active Internet connection, please restore it before changing DNS settings.");
                return;
            }
            string dnsIp = mainWindow.DnsIP;
            AppSettings settings = this.DataContext as AppSettings;
            if (!IsAdmin())
            {
                if (checkBox.IsChecked == false)
                {
                    checkBox.IsChecked = new System.Nullable<bool>(true);
                }
                else if (checkBox.IsChecked == true)
                {
                    checkBox.IsChecked = new System.Nullable<bool>(false);
                }
                DiagnosticLog.Log("To use this feature please start this program with ");
                mainWindow.HelpPanel.ShowNotification("To use this feature please start this program with ", false, true);
                return;
            }
            if (settings == null)
            {
                return;
            }
            if (checkBox.IsChecked != settings.Dns)
            {
                if (checkBox.IsChecked == true)
                {
                    DnsEntries = GetAllDns();
                    SaveDnsWithoutWin();
                    string arguments = "/FLUSHDNS ";
                    Process process = new Process();
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process.StartInfo.FileName = "IPCONFIG";
                    process.StartInfo.Arguments = arguments;
                    process.Start();
                    process.Close();
                    SetAllDns(dnsIp);
                }
                else if (checkBox.IsChecked == false)
                {
                    string revertDns = ReadSetting("RevertDns", "value");
                    List<DnsEntry> entries = new List<DnsEntry>();
                    string[] items = revertDns.Split(new string[] { "<<<" }, StringSplitOptions.None);
                    for (int i = 0; i < items.Length; i++)
                    {
                        string item = items[i];
                        if (item != string.Empty)
                        {
                            string[] dnsAndRest = item.Split(new string[] { "===" }, StringSplitOptions.None);
                            string[] nameAndPath = dnsAndRest[1].Split(new string[] { "---" }, StringSplitOptions.None);
                            entries.Add(new DnsEntry(dnsAndRest[0], nameAndPath[0], nameAndPath[1]));
                        }
                    }
                    DnsEntries = entries;
                    string arguments = "/FLUSHDNS ";
                    Process process = new Process();
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process.StartInfo.FileName = "IPCONFIG";
                    process.StartInfo.Arguments = arguments;
                    process.Start();
                    process.Close();
                    RevertAllDns();
                }
                SaveButton.IsEnabled = true;
            }
            else if (MatchesSavedSettings())
            {
                SaveButton.IsEnabled = false;
            }
            if (SaveButton.IsEnabled)
            {
                SaveButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
        }
        catch (Exception ex)
        {
            miralio.App.Log.Info("Exception in SecureDNS CheckBox Event:" + ex.ToString());
        }
    }

    public void RevertAllDnsNow()
    {
        RevertAllDns();
    }

    public bool CompareDns()
    {
        MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
        DnsEntries = GetAllDns();
        int result = 1;
        try
        {
            foreach (DnsEntry entry in DnsEntries)
            {
                result = string.Compare(mainWindow.DnsIP, entry.NameServer);
                if (result != 0)
                    break;
            }
        }
        catch (Exception ex)
        {
            miralio.App.Log.Info("Exception occured in CompareDns" + ex.ToString());
        }
        return result == 0;
    }

    public bool ChangeDns()
    {
        try
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            if (!IsAdmin())
            {
                mainWindow.ChatView.ShowMessage("DNS has changed since you last connected. To secure DNS, restart with admin rights and then press Connect.", false, true);
                return false;
            }
            string dnsIp = mainWindow.DnsIP;
            DnsEntries = GetAllDns();
            string arguments = "/FLUSHDNS ";
            Process process = new Process();
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.FileName = "IPCONFIG";
            process.StartInfo.Arguments = arguments;
            process.Start();
            process.Close();
            SetAllDns(dnsIp);
            return true;
        }
        catch (Exception ex)
        {
            miralio.App.Log.Info("Exception in ChangeDns:" + ex.ToString());
        }
        return true;
    }

    public static void SaveDnsWithoutWin()
    {
        try
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            string revertDns = "";
            foreach (DnsEntry entry in DnsEntries)
            {
                revertDns = string.Concat(new string[] { revertDns, entry.NameServer, "===", entry.Name, "---", entry.RegistryPath, "<<<" });
            }
            mainWindow.AppSettings.RevertDns = revertDns;
        }
        catch (Exception ex)
        {
            miralio.App.Log.Info("Exceptio in Save Dns without Win " + ex.ToString());
        }
    }

    public static void SaveDns(MainWindow mainWindow)
    {
        try
        {
            string revertDns = "";
            foreach (DnsEntry entry in DnsEntries)
            {
                revertDns = string.Concat(new string[] { revertDns, entry.NameServer, "===", entry.Name, "---", entry.RegistryPath, "<<<" });
            }
            mainWindow.AppSettings.RevertDns = revertDns;
        }
        catch (Exception ex)
        {
            miralio.App.Log.Info("Exception in SaveDNS: " + ex.ToString());
        }
    }

    public static List<DnsEntry> GetAllDns()
    {
        List<DnsEntry> entries = new List<DnsEntry>();
        try
        {
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
            for (int i = 0; i < interfaces.Length; i++)
            {
                NetworkInterface networkInterface = interfaces[i];
                if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet || networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                {
                    try
                    {
                        string path = "SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces\\" + networkInterface.Id;
                        RegistryKey key = Registry.LocalMachine.OpenSubKey(path, true);
                        string nameServer = "NameServer";
                        string dhcpGateway = "DhcpDefaultGateway";
                        string[] gateways = (string[])key.GetValue(dhcpGateway);
                        if (gateways != null)
                        {
                            string dns = (string)key.GetValue(nameServer);
                            entries.Add(new DnsEntry(dns, networkInterface.Name, path));
                        }
                        key.Close();
                    }
                    catch (Exception ex)
                    {
                        miralio.App.Log.Info("Exception has occurred in GetAllDns" + ex.ToString());
                        miralio.App.Log.Info("Ex : GetAllDNS : " + ex.ToString());
                    }
                }
            }
            DnsEntry current = GetDns();
            bool exists = false;
            foreach (DnsEntry entry in entries)
            {
                if (current != null && entry.Name == current.Name)
                {
                    exists = true;
                }
            }
            if (!(exists || current == null))
            {
                entries.Add(current);
            }
        }
        catch (Exception ex)
        {
            miralio.App.Log.Info("Ex : GetAllDNS :" + ex.ToString());
            miralio.App.Log.Info("Ex : GetAllDNS : " + ex.ToString());
            return null;
        }
        return entries;
    }

    public static DnsEntry GetDns()
    {
        try
        {
            UdpClient udpClient = new UdpClient("8.8.8.8", 1);
            IPEndPoint endPoint = (IPEndPoint)udpClient.Client.LocalEndPoint;
            udpClient.Close();
            IPAddress localAddress = endPoint.Address;
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
            for (int i = 0; i < interfaces.Length; i++)
            {
                NetworkInterface networkInterface = interfaces[i];
                IPInterfaceProperties properties = networkInterface.GetIPProperties();
                foreach (UnicastIPAddressInformation addressInfo in properties.UnicastAddresses)
                {
                    string[] parts = addressInfo.Address.ToString().Split(new char[] { ' ' });
                    for (int j = 0; j < parts.Length; j++)
                    {
                        string part = parts[j];
                        if (part.Trim() != "" && localAddress.ToString() == part)
                        {
                            string path = "SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces\\" + networkInterface.Id;
                            string nameServer = "NameServer";
                            RegistryKey key = Registry.LocalMachine.OpenSubKey(path, true);
                            if (key.ValueCount > 0)
                            {
                                string[] valueNames = key.GetValueNames();
                                for (int k = 0; k < valueNames.Length; k++)
                                {
                                    string valueName = valueNames[k];
                                    if (string.Equals(valueName.ToLower(), nameServer.ToLower()))
                                    {
                                        string dns = (string)key.GetValue("NameServer");
                                        key.Close();
                                        return new DnsEntry(dns, networkInterface.Name, path);
                                    }
                                }
                            }
                            key.Close();
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            miralio.App.Log.Info("Exception in GetDNS " + ex.ToString());
            miralio.App.Log.Info("Ex : GetDNS : " + ex.ToString());
        }
        return null;
    }

    public static void SetAllDns(string dns)
    {
        try
        {
            foreach (DnsEntry entry in DnsEntries)
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(entry.RegistryPath, true);
                key.SetValue("NameServer", dns);
                key.Close();
            }
            foreach (DnsEntry entry in DnsEntries)
            {
                SetSecureDns(entry.Name, dns);
            }
        }
        catch (Exception ex)
        {
            miralio.App.Log.Info("Exception in SetAllDNS :" + ex.ToString());
            miralio.App.Log.Info("Ex : SetAllDNS : " + ex.ToString());
        }
    }

    public static void SetSecureDns(string name, string dns)
    {
        try
        {
            string interfaceName = name == null ? null : name.Replace("\"", string.Empty);
            Process process = new Process();
            string arguments = "interface ip set dns name=\"" + interfaceName + "\" dhcp";
            ProcessStartInfo startInfo = new ProcessStartInfo("netsh", arguments);
            process.StartInfo = startInfo;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.Start();
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                miralio.App.Log.Info("Unable to reset dns for interface " + name);
            }
            string[] servers = dns.Split(new char[] { ',' });
            for (int i = 0; i < servers.Length; i++)
            {
                string server = servers[i];
                IPAddress serverAddress;
                if (!IPAddress.TryParse(server.Trim(), out serverAddress))
                {
                    continue;
                }
                process = new Process();
                arguments = "interface ip add dns name=\"" + interfaceName + "\" " + serverAddress.ToString();
                startInfo = new ProcessStartInfo("netsh", arguments);
                process.StartInfo = startInfo;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.Start();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    miralio.App.Log.Info("Unable to set dns for interface " + name);
                }
            }
        }
        catch (Exception ex)
        {
            miralio.App.Log.Info("Exception in setSecureDNS:" + ex.ToString());
            miralio.App.Log.Info("Exception in setSecureDNS: " + ex.ToString());
        }
    }

    public static void RevertAllDns()
    {
        try
        {
            foreach (DnsEntry entry in DnsEntries)
            {
                DiagnosticLog.Log(entry.RegistryPath + entry.Name + entry.NameServer);
                RegistryKey key = Registry.LocalMachine.OpenSubKey(entry.RegistryPath, true);
                key.SetValue("NameServer", entry.NameServer);
                key.Close();
            }
        }
        catch (Exception ex)
        {
            miralio.App.Log.Info("Exception in RevertAllDNS " + ex.ToString());
            miralio.App.Log.Info("Ex : RevertAllDNS : " + ex.ToString());
        }
    }

    private static string ReadSetting(string nodeName, string attributeName)
    {
        string folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), miralio.App.ProductName);
        string value = "";
        XmlDocument document = new XmlDocument();
        document.XmlResolver = null;
        document.Load(System.IO.Path.Combine(folder, "settings.xml"));
        XmlNode root = document.DocumentElement;
        XmlNode node = root.SelectSingleNode(nodeName);
        if (node != null)
        {
            value = node.Attributes[attributeName].Value;
        }
        return value;
    }

    private void AutoConnectCheckBox_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            AppSettings settings = this.DataContext as AppSettings;
            CheckBox checkBox = sender as CheckBox;
            if (settings == null)
            {
                return;
            }
            if (checkBox.IsChecked == true && string.IsNullOrEmpty(settings.Username))
            {
                AutoConnectCheckBox.IsChecked = new System.Nullable<bool>(false);
                MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
                if (mainWindow != null)
                {
                    mainWindow.ChatView.ShowMessage("Please save username/password and then try to enable this feature.", true, true);
                }
                return;
            }
            if (checkBox.IsChecked != settings.AutoConnect)
            {
                SaveButton.IsEnabled = true;
            }
            else if (MatchesSavedSettings())
            {
                SaveButton.IsEnabled = false;
            }
            if (SaveButton.IsEnabled)
            {
                SaveButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
        }
        catch (Exception ex)
        {
            miralio.App.Log.Info("Exception in AutoConnectCheckBox " + ex.ToString());
        }
    }

    private void LaunchOnStartupCheckBox_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            AppSettings settings = this.DataContext as AppSettings;
            if (settings == null)
            {
                return;
            }
            CheckBox checkBox = sender as CheckBox;
            if (checkBox.IsChecked != settings.LaunchOnStartup)
            {
                SaveButton.IsEnabled = true;
            }
            else if (MatchesSavedSettings())
            {
                SaveButton.IsEnabled = false;
            }
            if (SaveButton.IsEnabled)
            {
                SaveButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
        }
        catch (Exception ex)
        {
            miralio.App.Log.Info("Exception in Launchup " + ex.ToString());
        }
    }

    private void ChartUnitComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            AppSettings settings = this.DataContext as AppSettings;
            if (settings == null)
            {
                return;
            }
            ComboBox comboBox = sender as ComboBox;
            if (comboBox.SelectedValue == null)
            {
                return;
            }
            if ((string)comboBox.SelectedValue != settings.ChartUnit)
            {
                SaveButton.IsEnabled = true;
            }
            else if (MatchesSavedSettings())
            {
                SaveButton.IsEnabled = false;
            }
            if (SaveButton.IsEnabled)
            {
                SaveButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
        }
        catch (Exception ex)
        {
            miralio.App.Log.Info("Exception in ChartUnitComboBox:" + ex.ToString());
        }
    }

    private void EncryptionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            AppSettings settings = this.DataContext as AppSettings;
            if (settings == null)
            {
                return;
            }
            ComboBox comboBox = sender as ComboBox;
            if (comboBox.SelectedValue == null)
            {
                return;
            }
            if ((string)comboBox.SelectedValue != settings.EncryptionState)
            {
                if (comboBox.SelectedIndex == 1)
                {
                    mainWindow.EncryptionValue = EncryptionValue.Option2;
                    mainWindow.ConnectionView.ViewModel.HighSecurityIcon.Visibility = System.Windows.Visibility.Collapsed;
                    mainWindow.ConnectionView.ViewModel.StandardSecurityIcon.Visibility = System.Windows.Visibility.Visible;
                }
                else if (comboBox.SelectedIndex == 2)
                {
                    mainWindow.EncryptionValue = EncryptionValue.Option3;
                    mainWindow.ConnectionView.ViewModel.HighSecurityIcon.Visibility = System.Windows.Visibility.Visible;
                    mainWindow.ConnectionView.ViewModel.StandardSecurityIcon.Visibility = System.Windows.Visibility.Collapsed;
                }
                else if (comboBox.SelectedIndex == 0)
                {
                    mainWindow.EncryptionValue = EncryptionValue.Option1;
                    mainWindow.ConnectionView.ViewModel.HighSecurityIcon.Visibility = System.Windows.Visibility.Visible;
                    mainWindow.ConnectionView.ViewModel.StandardSecurityIcon.Visibility = System.Windows.Visibility.Collapsed;
                }
                SaveButton.IsEnabled = true;
            }
            else if (MatchesSavedSettings())
            {
                SaveButton.IsEnabled = false;
            }
            if (SaveButton.IsEnabled)
            {
                SaveButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
        }
        catch (Exception ex)
        {
            miralio.App.Log.Info("Exception in EncryptionComboBox:" + ex.ToString());
        }
    }

    private void ChartAutoscaleCheckBox_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            CheckBox checkBox = sender as CheckBox;
            if (checkBox.IsChecked == true)
            {
                BoundTextBox.IsEnabled = false;
                BoundTextBlock.Opacity = 0.5;
                BoundLabel.Opacity = 0.5;
            }
            else
            {
                BoundTextBox.IsEnabled = true;
                BoundTextBlock.Opacity = 1d;
                BoundLabel.Opacity = 1d;
            }
            AppSettings settings = this.DataContext as AppSettings;
            if (settings == null)
            {
                return;
            }
            if (checkBox.IsChecked != settings.IsChartAutoscaled)
            {
                SaveButton.IsEnabled = true;
            }
            else if (MatchesSavedSettings())
            {
                SaveButton.IsEnabled = false;
            }
        }
        catch (Exception ex)
        {
            miralio.App.Log.Info("Exception in IsChartAutoscaledCheckBox:" + ex.ToString());
        }
    }

    private void ChartDurationComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            AppSettings settings = this.DataContext as AppSettings;
            if (settings == null)
            {
                return;
            }
            ComboBox comboBox = sender as ComboBox;
            if (comboBox.SelectedValue == null)
            {
                return;
            }
            if ((int)comboBox.SelectedValue != settings.ChartDuration)
            {
                SaveButton.IsEnabled = true;
            }
            else if (MatchesSavedSettings())
            {
                SaveButton.IsEnabled = false;
            }
            if (SaveButton.IsEnabled)
            {
                SaveButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
        }
        catch (Exception ex)
        {
            miralio.App.Log.Info("Exception in ChartDurationComboBox:" + ex.ToString());
        }
    }

    private void WindowsFirewallCheckBox_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            CheckBox checkBox = sender as CheckBox;
            AppSettings settings = this.DataContext as AppSettings;
            if (!IsAdmin())
            {
                if (checkBox.IsChecked == false)
                {
                    checkBox.IsChecked = new System.Nullable<bool>(true);
                }
                else if (checkBox.IsChecked == true)
                {
                    checkBox.IsChecked = new System.Nullable<bool>(false);
                }
                mainWindow.HelpPanel.ShowNotification("To use this feature please start this program with ", false, true);
                return;
            }
            if (settings == null)
            {
                return;
            }
            if (checkBox.IsChecked != settings.WindowsFirewall)
            {
                if (checkBox.IsChecked == true)
                {
                    try
                    {
                        string stateArguments = "advfirewall set publicprofile state on";
                        Process stateProcess = new Process();
                        stateProcess.StartInfo.CreateNoWindow = true;
                        stateProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        stateProcess.StartInfo.FileName = "netsh";
                        stateProcess.StartInfo.Arguments = stateArguments;
                        stateProcess.Start();
                        stateProcess.Close();
                        string policyArguments = "advfirewall set publicprofile firewallpolicy blockinboundalways,allowoutbound";
                        Process policyProcess = new Process();
                        policyProcess.StartInfo.CreateNoWindow = true;
                        policyProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        policyProcess.StartInfo.FileName = "netsh";
                        policyProcess.StartInfo.Arguments = policyArguments;
                        policyProcess.Start();
                        policyProcess.Close();
                    }
                    catch (Exception ex)
                    {
                        miralio.App.Log.Info("An unhandled exception has occurred " + ex.ToString());
                    }
                }
                else if (checkBox.IsChecked == false)
                {
                    try
                    {
                        string stateArguments = "advfirewall set publicprofile state on";
                        Process stateProcess = new Process();
                        stateProcess.StartInfo.CreateNoWindow = true;
                        stateProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        stateProcess.StartInfo.FileName = "netsh";
                        stateProcess.StartInfo.Arguments = stateArguments;
                        stateProcess.Start();
                        stateProcess.Close();
                        string policyArguments = "advfirewall set publicprofile firewallpolicy blockinbound,allowoutbound";
                        Process policyProcess = new Process();
                        policyProcess.StartInfo.CreateNoWindow = true;
                        policyProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        policyProcess.StartInfo.FileName = "netsh";
                        policyProcess.StartInfo.Arguments = policyArguments;
                        policyProcess.Start();
                        policyProcess.Close();
                    }
                    catch (Exception ex)
                    {
                        miralio.App.Log.Info("An unhandled exception has occurred " + ex.ToString());
                    }
                }
                SaveButton.IsEnabled = true;
            }
            else if (MatchesSavedSettings())
            {
                SaveButton.IsEnabled = false;
            }
            if (SaveButton.IsEnabled)
            {
                SaveButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
        }
        catch (Exception ex)
        {
            miralio.App.Log.Info("Exception in FirewallCheckBox Click: " + ex.ToString());
        }
    }

    private void RedialInternetCheckBox_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            CheckBox checkBox = sender as CheckBox;
            AppSettings settings = this.DataContext as AppSettings;
            if (!IsAdmin())
            {
                if (checkBox.IsChecked == false)
                {
                    checkBox.IsChecked = new System.Nullable<bool>(true);
                }
                else if (checkBox.IsChecked == true)
                {
                    checkBox.IsChecked = new System.Nullable<bool>(false);
                }
                mainWindow.HelpPanel.ShowNotification("To use this feature please start this program with ", false, true);
                return;
            }
            if (settings == null)
            {
                return;
            }
            if (checkBox.IsChecked != settings.RedialInternetCheck)
            {
                if (checkBox.IsChecked == true)
                {
                    settings.RedialInternetCheck = true;
                    RedialCheckBox.IsChecked = new System.Nullable<bool>(true);
                }
                else if (checkBox.IsChecked == false)
                {
                    settings.RedialInternetCheck = false;
                    RedialCheckBox.IsChecked = new System.Nullable<bool>(false);
                }
                SaveButton.IsEnabled = true;
            }
            else if (MatchesSavedSettings())
            {
                SaveButton.IsEnabled = false;
            }
            if (SaveButton.IsEnabled)
            {
                SaveButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
        }
        catch (Exception ex)
        {
            miralio.App.Log.Info("Exception in Second Redial " + ex.ToString());
        }
    }

    private void StopInternetCheckBox_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            CheckBox checkBox = sender as CheckBox;
            AppSettings settings = this.DataContext as AppSettings;
            if (!IsAdmin())
            {
                if (checkBox.IsChecked == false)
                {
                    checkBox.IsChecked = new System.Nullable<bool>(true);
                }
                else if (checkBox.IsChecked == true)
                {
                    checkBox.IsChecked = new System.Nullable<bool>(false);
                }
                mainWindow.HelpPanel.ShowNotification("To use this feature please start this program with ", false, true);
                return;
            }
            if (!InternetCheckBox.IsChecked.Value)
            {
                checkBox.IsChecked = new System.Nullable<bool>(false);
                PageHelper.ShowMessage("Couldn't find an active Internet connection, please restore it before changing IKS settings.", false);
                DiagnosticLog.Log("Couldn't find an active Internet connection, please restore it before changing IKS settings.");
                return;
            }
            if (settings == null)
            {
                return;
            }
            if (checkBox.IsChecked != settings.StopInternetCheck)
            {
                SaveButton.IsEnabled = true;
            }
            else if (MatchesSavedSettings())
            {
                SaveButton.IsEnabled = false;
            }
            if (SaveButton.IsEnabled)
            {
                SaveButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
        }
        catch (Exception ex)
        {
            miralio.App.Log.Info("Exception in StopInternetCheckBox click" + ex.ToString());
        }
    }

    private void InternetCheckBox_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            CheckBox checkBox = sender as CheckBox;
            checkBox.IsEnabled = false;
            HideRouteIndicators();
            MainWindow.SetShowHideMyControl(mainWindow.LogoImage, true);
            mainWindow.OverlayGrid.Visibility = System.Windows.Visibility.Visible;
            if (IsAdmin())
            {
                internetCheckWorker.RunWorkerAsync(checkBox.IsChecked.Value);
            }
            else
            {
                checkBox.IsChecked = !checkBox.IsChecked;
                mainWindow.HelpPanel.ShowNotification("To use this feature please start this program with ", false, true);
                checkBox.IsEnabled = true;
                if (checkBox.IsChecked == true)
                {
                    ShowRouteIndicators();
                }
                else
                {
                    HideRouteIndicators();
                }
                MainWindow.SetShowHideMyControl(mainWindow.LogoImage, false);
                mainWindow.OverlayGrid.Visibility = System.Windows.Visibility.Collapsed;
            }
        }
        catch (Exception ex)
        {
            miralio.App.Log.Info("Exception in InternetCheckBox_click" + ex.ToString());
        }
    }

    public void RouteDelete()
    {
        try
        {
            if (RedialInternetCheckBox.IsChecked == false)
            {
                if (!connectivityWorker.IsBusy)
                {
                    connectivityWorker.RunWorkerAsync();
                }
                RouteDeleted = true;
                HideRouteIndicators();
            }
            else
            {
                string tcpRule = "advfirewall firewall add rule name =\"" + miralio.App.ProductName + "-Rule1\" dir=out action=block profile=any remoteport=0-1722,1724-65535 protocol=tcp enable=yes";
                Process tcpProcess = new Process();
                tcpProcess.StartInfo.CreateNoWindow = true;
                tcpProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                tcpProcess.StartInfo.FileName = "netsh";
                tcpProcess.StartInfo.Arguments = tcpRule;
                tcpProcess.Start();
                tcpProcess.WaitForExit();
                tcpProcess.Close();
                string udpRule = "advfirewall firewall add rule name =\"" + miralio.App.ProductName + "-Rule2\" dir=out action=block profile=any remoteport=0-499,501-1700,1702-4499,4501-65535 protocol=udp enable=yes";
                Process udpProcess = new Process();
                udpProcess.StartInfo.CreateNoWindow = true;
                udpProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                udpProcess.StartInfo.FileName = "netsh";
                udpProcess.StartInfo.Arguments = udpRule;
                udpProcess.Start();
                udpProcess.WaitForExit();
                udpProcess.Close();
                RouteDeleted = true;
                HideRouteIndicators();
            }
        }
        catch (Exception ex)
        {
            miralio.App.Log.Info("Exception in RouteDelete " + ex.ToString());
        }
    }

    public void AddRoute(MainWindow mainWindow)
    {
        try
        {
            if (RedialInternetCheckBox.IsChecked == false)
            {
                if (connectivityWorker.WorkerSupportsCancellation)
                {
                    connectivityWorker.CancelAsync();
                }
                try
                {
                    string arguments = "ADD 0.0.0.0 MASK 0.0.0.0 ";
                    IPAddress gateway;
                    if (IPAddress.TryParse(mainWindow.AppSettings.DefaultGateway, out gateway))
                    {
                        arguments = arguments + gateway.ToString();
                        arguments = arguments + " METRIC 1";
                        Process routeProcess = new Process();
                        routeProcess.StartInfo.CreateNoWindow = true;
                        routeProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        routeProcess.StartInfo.FileName = "ROUTE";
                        routeProcess.StartInfo.Arguments = arguments;
                        routeProcess.Start();
                        routeProcess.WaitForExit();
                        routeProcess.Close();
                    }
                }
                catch
                {
                }
            }
            else
            {
                string tcpRule = "advfirewall firewall delete rule name =\"" + miralio.App.ProductName + "-Rule1\"";
                Process tcpProcess = new Process();
                tcpProcess.StartInfo.CreateNoWindow = true;
                tcpProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                tcpProcess.StartInfo.FileName = "netsh";
                tcpProcess.StartInfo.Arguments = tcpRule;
                tcpProcess.Start();
                tcpProcess.WaitForExit();
                tcpProcess.Close();
                string udpRule = "advfirewall firewall delete rule name =\"" + miralio.App.ProductName + "-Rule2\"";
                Process udpProcess = new Process();
                udpProcess.StartInfo.CreateNoWindow = true;
                udpProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                udpProcess.StartInfo.FileName = "netsh";
                udpProcess.StartInfo.Arguments = udpRule;
                udpProcess.Start();
                udpProcess.WaitForExit();
                udpProcess.Close();
                mainWindow.CurrentNavigator.CancelRedial();
            }
            RouteDeleted = false;
        }
        catch (Exception ex)
        {
            miralio.App.Log.Info("Exception in AddRoute:" + ex.ToString());
        }
    }

    public void ShowRouteIndicators()
    {
        LeftLine.Visibility = System.Windows.Visibility.Visible;
        TopLine.Visibility = System.Windows.Visibility.Visible;
        RightLine.Visibility = System.Windows.Visibility.Visible;
        RedialInternetCheckBox.Visibility = System.Windows.Visibility.Visible;
        StopInternetCheckBox.Visibility = System.Windows.Visibility.Visible;
        StatusIcon.Visibility = System.Windows.Visibility.Visible;
        WarningIcon.Visibility = System.Windows.Visibility.Visible;
    }

    public void HideRouteIndicators()
    {
        LeftLine.Visibility = System.Windows.Visibility.Collapsed;
        TopLine.Visibility = System.Windows.Visibility.Collapsed;
        RightLine.Visibility = System.Windows.Visibility.Collapsed;
        RedialInternetCheckBox.Visibility = System.Windows.Visibility.Collapsed;
        StopInternetCheckBox.Visibility = System.Windows.Visibility.Collapsed;
        StatusIcon.Visibility = System.Windows.Visibility.Collapsed;
        WarningIcon.Visibility = System.Windows.Visibility.Collapsed;
    }

    private void DisabledOption_MouseDown(object sender, MouseButtonEventArgs e)
    {
        MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
        mainWindow.ChatView.ShowMessage("Disconnect Vpn First", false, true);
    }

    private void Ipv6ProtectionCheckBox_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            CheckBox checkBox = sender as CheckBox;
            checkBox.IsEnabled = false;
            MainWindow.SetShowHideMyControl(mainWindow.LogoImage, true);
            mainWindow.OverlayGrid.Visibility = System.Windows.Visibility.Visible;
            if (!IsAdmin())
            {
                checkBox.IsChecked = new System.Nullable<bool>(!checkBox.IsChecked.Value);
                mainWindow.HelpPanel.ShowNotification("To use this feature please start this program with ", false, true);
            }
            else
            {
                ipv6Worker.RunWorkerAsync(checkBox.IsChecked.Value);
            }
            if (!ipv6Worker.IsBusy)
            {
                checkBox.IsEnabled = true;
                MainWindow.SetShowHideMyControl(mainWindow.LogoImage, false);
                mainWindow.OverlayGrid.Visibility = System.Windows.Visibility.Collapsed;
            }
        }
        catch (Exception ex)
        {
            miralio.App.Log.Info("Exception in IPv6Leak_Click: " + ex.ToString());
        }
    }

    private void EnableDnsCheckBox()
    {
        DnsCheckBox.IsEnabled = true;
        MainWindow.SetShowHideMyControl(((MainWindow)Application.Current.MainWindow).LogoImage, false);
        ((MainWindow)Application.Current.MainWindow).OverlayGrid.Visibility = System.Windows.Visibility.Collapsed;
    }

    private static IEnumerable<GatewayIPAddressInformation> GetGatewayAddresses(NetworkInterface networkInterface)
    {
        return networkInterface.GetIPProperties().GatewayAddresses;
    }

    private static NicsPropsPair<NetworkInterface, GatewayIPAddressInformation> CreateGatewayPair(NetworkInterface networkInterface, GatewayIPAddressInformation gateway)
    {
        return new NicsPropsPair<NetworkInterface, GatewayIPAddressInformation>(networkInterface, gateway);
    }

    private static bool IsInterfaceUp(NicsPropsPair<NetworkInterface, GatewayIPAddressInformation> pair)
    {
        return pair.Nics.OperationalStatus == OperationalStatus.Up;
    }

    private static string GetGatewayAddress(NicsPropsPair<NetworkInterface, GatewayIPAddressInformation> pair)
    {
        return pair.Props.Address.ToString();
    }

    private static void ShowIksNoConnectionMessage()
    {
        PageHelper.ShowMessage("Couldn't find an active Internet connection, please restore it before changing IKS settings.", false);
        DiagnosticLog.Log("Couldn't find an active Internet connection, please restore it before changing IKS settings.");
    }

    private static void ShowOverlay()
    {
        MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
        MainWindow.SetShowHideMyControl(mainWindow.LogoImage, true);
        mainWindow.OverlayGrid.Visibility = System.Windows.Visibility.Visible;
    }

    private void EnableIpv6CheckBox()
    {
        SaveButton.IsEnabled = true;
        if (MatchesSavedSettings())
        {
            SaveButton.IsEnabled = false;
        }
        Ipv6ProtectionCheckBox.IsEnabled = true;
        SaveButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        MainWindow.SetShowHideMyControl(((MainWindow)Application.Current.MainWindow).LogoImage, false);
        ((MainWindow)Application.Current.MainWindow).OverlayGrid.Visibility = System.Windows.Visibility.Collapsed;
    }

		public sealed partial class DnsEntry
        {
			private string dns;
			
			private string name;
			
			private string registryPath;
			
			public DnsEntry(string dns, string name, string registryPath)
			{
				NameServer = dns;
				Name = name;
				RegistryPath = registryPath;
			}
		}
		
		
		private sealed class MainWindowLoader
        {
			public MainWindow MainWindow;
			
			public System.Threading.ManualResetEvent Loaded;
			
			public MainWindowLoader()
			{
			}
			
			public void LoadMainWindow()
			{
				MainWindow = Application.Current.MainWindow as MainWindow;
				Loaded.Set();
			}
		}
		
		
		private sealed class MainWindowHolder
        {
			public MainWindow MainWindow;


			public MainWindowHolder()
			{}
		}
		
		private sealed class GatewayResolver
        {
			public SettingsPage.MainWindowHolder Holder;
			
			public System.Collections.Generic.IEnumerable<string> Gateways;
			
			public GatewayResolver()
			{}
			
			public void ResolveDefaultGateway()
			{
				Holder.MainWindow.Settings.DefaultGateway = Gateways.First<string>();
			}
		}
		
		
		private sealed class ConnectionUpdater
        {
			public bool redialEnabled;
			
			public bool internetCheckEnabled;
			
			public MainWindow MainWindow;
			
			public System.Threading.ManualResetEvent Completed;
			public SettingsPage Owner;

			public ConnectionUpdater()
			{}
			
			public void LoadMainWindow()
			{
				MainWindow = Application.Current.MainWindow as MainWindow;
				Completed.Set();
			}
			
			public void ApplyRedialSettings()
			{
				Owner.RedialInternetCheckBox.IsChecked = new System.Nullable<bool>(true);
				Owner.StopInternetCheckBox.IsChecked = new System.Nullable<bool>(true);
				Owner.RedialCheckBox.IsChecked = new System.Nullable<bool>(true);
				MainWindow.Navigator.Redial = true;
			}
			
			public void ShowSecureLimitsMessage()
			{
				MainWindow.ChatView.ShowMessage("You've secured yourself to limits! Click here to understand how it works...", false, true);
			}
			
			public void DisableInternetCheckSettings()
			{
				Owner.StopInternetCheckBox.IsChecked = new System.Nullable<bool>(false);
				Owner.InternetCheckBox.IsChecked = new System.Nullable<bool>(false);
				MainWindow.Settings.InternetCheck = false;
				MainWindow.Settings.StopInternetCheck = false;
				Owner.RouteDeleted = false;
			}
			
			public void ShowConnectivityRestored()
			{
				MainWindow.ChatView.ShowMessage("Your Internet connectivity has been restored.", false, true);
			}
			
			public void CollapseInternetPanel()
			{
				if (redialEnabled)
				{
					Owner.ShowRouteIndicators();
				}
				else
				{
					Owner.HideRouteIndicators();
				}
				Owner.InternetCheckBox.IsEnabled = true;
				if (!redialEnabled || internetCheckEnabled)
				{
					Owner.SaveButton.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
				}
				MainWindow.SetShowHideMyControl(MainWindow.LogoImage, false);
				MainWindow.OverlayGrid.Visibility = System.Windows.Visibility.Collapsed;
			}
		}
		
		
		private sealed class StopCheckRestorer
        {
			public SettingsPage.ConnectionUpdater Owner;
			
			public bool WasRouteDeleted;
			
			public StopCheckRestorer()
			{}
			
			public void ClearStopInternetCheck()
			{
				SettingsPage page = Owner.Owner;
				this.WasRouteDeleted = page.RouteDeleted;
				Owner.Completed.Set();
				Owner.Owner.StopInternetCheckBox.IsChecked = new System.Nullable<bool>(false);
				Owner.MainWindow.Settings.StopInternetCheck = false;
				Owner.MainWindow.Settings.InternetCheck = false;
			}
		}
		
		
		private sealed class MainWindowContext
        {
			
			public MainWindow MainWindow;
			public MainWindowContext()
			{}
			
			public void RefreshState()
			{
				MainWindow.Navigator.CancelRedial();
			}
		}
		
		private sealed class GatewayCaptureContext
        {
			
			public SettingsPage.MainWindowContext Source;
			public string Gateway;
			public System.Threading.ManualResetEvent Completed;

			public GatewayCaptureContext()
			{}
			
			public void CaptureGateway()
			{
				Gateway = Source.MainWindow.Settings.DefaultGateway;
				Completed.Set();
			}
		}
		
		private sealed class DefaultGatewayHolder
        {
			
			public MainWindow MainWindow;
			public string Default;
			public System.Threading.ManualResetEvent Completed;

			public DefaultGatewayHolder()
			{}
			
			public void LoadMainWindow()
			{
				MainWindow = Application.Current.MainWindow as MainWindow;
				Completed.Set();
			}
			
			public void CaptureDefaultGateway()
			{
				Default = MainWindow.Settings.DefaultGateway;
				Completed.Set();
			}
		}
}
