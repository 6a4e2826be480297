/*
 * Runs the checks that gate a connect attempt, and keeps the server list's filter and sort in step
 * with the protocol choice. ValidateAndConnect works through the main window's state in a fixed
 * order: it restores a route after a stop, then checks the kill switch and DNS, the OpenVPN
 * adapter, the country or purpose selection and the credentials, which it writes to a login file
 * before the dedicated-server checks. A failed check shows a message and returns false at once, so
 * later steps, including the credential write, run only after every earlier check has passed.
 * OnServerFilterChanged reapplies the filter and sort and passes the selected protocol to the
 * server service.
 */
namespace ___codefort
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Net.NetworkInformation;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;

    using miralio.App_Code;

    /// <summary>
    /// ConnectPanel (pages/dashboard.xaml): the checks made before a connect, and the server filter.
    /// </summary>
    public sealed partial class ConnectPanel : UserControl
    {
        #region Public methods

        /// <summary>
        /// Checks the selection, the credentials and the settings before connecting.
        /// </summary>
        /// <returns>
        /// True when the connection may go ahead.
        /// </returns>
        public bool ValidateAndConnect()
        {
            var mainWindow = Application.Current.MainWindow as MainWindow;

            // When a previous stop left StopState set, the route is added back and the flag
            // cleared first, so the kill-switch test below sees the restored route.
            if (mainWindow.StopState)
            {
                mainWindow.ProtectionView.AddRoute(mainWindow);
                mainWindow.StopState = false;
            }

            // With the kill switch on and the route still deleted, the connect is refused until
            // the user turns the switch off.
            if (mainWindow.Settings.InternetCheck && mainWindow.ProtectionView.RouteDeleted)
            {
                PageHelper.ShowMessage(
                    "Please first re-enable your Internet by unchecking \"Activate Internet Kill Switch\" from the Settings tab",
                    false);

                return false;
            }

            if (mainWindow == null)
            {
                return true;
            }

            // DNS is changed only when running as administrator, DNS handling is enabled and the
            // current DNS differs; a failed change stops the connect.
            if (mainWindow.ProtectionView.IsAdmin() && mainWindow.AppSettings.Dns && !mainWindow.ProtectionView.CompareDns())
            {
                if (!mainWindow.ProtectionView.ChangeDns())
                {
                    return false;
                }
            }

            // The kill switch needs administrator rights, so without them the connect is refused
            // here even though the DNS step above was skipped.
            if (mainWindow.Settings.InternetCheck && !mainWindow.ProtectionView.IsAdmin())
            {
                PageHelper.ShowMessage(
                    "You have activated \"Internet Kill Switch\",to use this feature,start program with Admin rights then press connect",
                    false);

                return false;
            }

            // Only the two OpenVPN protocols and Automatic need the virtual adapter; other
            // protocols skip this search.
            if (mainWindow.ServerList.SelectedProtocol == (int)ProtocolEnum.OpenVPN_UDP || mainWindow.ServerList.SelectedProtocol == (int)ProtocolEnum.OpenVPN_TCP
                || mainWindow.ServerList.SelectedProtocol == (int)ProtocolEnum.Automatic)
            {
                // Any exception while listing adapters is swallowed, and the checks go on as if an
                // adapter had been found.
                try
                {
                    int nbr;
                    bool availableNetworkCard = false;
                    string networkInterfaceName = "TAP-Windows Adapter V9";

                    mainWindow.NetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                    // The loop does not stop at the first match, so the last matching adapter
                    // wins; matches at positions 2 and 5 leave AdapterCount at 5 and ActiveAdapter
                    // on that entry.
                    for (nbr = 0; nbr < mainWindow.NetworkInterfaces.Length; nbr++)
                    {
                        // Matching ignores case and works by substring, so a description with text
                        // after the adapter name, such as a "#2" suffix, still matches.
                        if (mainWindow.NetworkInterfaces[nbr].Description.ToLower().Contains(networkInterfaceName.ToLower()))
                        {
                            mainWindow.AdapterCount = nbr;
                            mainWindow.ActiveAdapter = mainWindow.NetworkInterfaces[mainWindow.AdapterCount];
                            availableNetworkCard = true;
                        }
                    }

                    if (!availableNetworkCard)
                    {
                        PageHelper.ShowMessage("Please install TAP Driver to use OpenVPN. Right click on the task bar icon and click 'Reinstall OpenVPN' to quicky install the driver.", false);
                        return false;
                    }
                }
                catch
                {
                }
            }

            // The placeholder entry counts as no selection.
            if (SelectedCountry.FullName == "Select Purpose or Country")
            {
                PageHelper.ShowMessage("Please Select Purpose or Country.", false);
                return false;
            }

            // A purpose entry is not a location, so the view switches to the map tab with that
            // purpose's summary, and the connect stops so the user can pick a server there.
            if (!string.IsNullOrEmpty(SelectedCountry.Purpose))
            {
                mainWindow.MainTabs.SelectedIndex = 1;
                mainWindow.ConnectionView.ServerTabs.SelectedIndex = 0;
                mainWindow.ConnectionView.ViewModel.UpdateCountrySummary(SelectedCountry.PurposeID, SelectedCountry.PurposeSort);
                PageHelper.ShowMessage("Please make selection on map, then press Connect.", false);
                return false;
            }

            if (UsernameInput.Text == null || UsernameInput.Text == string.Empty)
            {
                mainWindow.ChatView.ShowNotification("Please Enter Username and password ", false, true);
                return false;
            }

            // Only spaces are trimmed, not tabs or newlines, and the trimmed value is written back
            // so that what is saved matches what is shown.
            UsernameInput.Text = UsernameInput.Text.Trim(new[] { ' ' });

            if (PasswordInput.Password == null || PasswordInput.Password == string.Empty)
            {
                mainWindow.ChatView.ShowNotification("Please Enter Username and password ", false, true);
                return false;
            }

            // The empty check runs before trimming, so a password made only of spaces passes it
            // and becomes empty here.
            PasswordInput.Password = PasswordInput.Password.Trim(new[] { ' ' });

            string loginFilePath;
            StreamWriter writer;
            try
            {
                var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string appFolder = commonAppData + miralio.App.DataFolderName;
                // DataFolderName is joined without a separator, so the path depends on that value
                // carrying its own backslashes.
                loginFilePath = appFolder + "config\\login.conf";

                if (!string.IsNullOrEmpty(loginFilePath))
                {
                    var identity = WindowsIdentity.GetCurrent();
                    var principal = new WindowsPrincipal(identity);
                    // Only an administrator run recreates the file empty and adds the allow rule;
                    // other runs write into whatever file and permissions already exist.
                    if (principal.IsInRole(WindowsBuiltInRole.Administrator))
                    {
                        File.WriteAllText(loginFilePath, "");
                        FileSecurity security = File.GetAccessControl(loginFilePath);

                        // Write access goes to the signed-in user alone, who may run the program
                        // again without administrator rights.
                        SecurityIdentifier userSid = identity.User;
                        // The rule is added to the ACL read from the file, so existing entries are
                        // kept.
                        security.AddAccessRule(new FileSystemAccessRule(userSid, FileSystemRights.Write, AccessControlType.Allow));
                        File.SetAccessControl(loginFilePath, security);
                    }
                }

                string credentials = UsernameInput.Text + Environment.NewLine + PasswordInput.Password;
                // Passing false overwrites the file, which then holds the username line and the
                // password line, followed by a trailing newline.
                writer = new StreamWriter(loginFilePath, false);
                try
                {
                    writer.WriteLine(credentials);
                }
                finally
                {
                    if (writer != null) writer.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Any failure in building the path or writing the file, such as a missing folder
                // or denied access, shows the full exception text and blocks the connect.
                PageHelper.ShowMessage(ex.ToString(), false);
                return false;
            }

            if (mainWindow.ConnectionView.ServerService.IsDedicatedServerSelected)
            {
                // The protocol is read from the protocol box here, not from the server list's
                // SelectedProtocol that the adapter check used.
                if ((ProtocolEnum)ProtocolBox.SelectedValue == ProtocolEnum.OpenVPN_TCP
                    || (ProtocolEnum)ProtocolBox.SelectedValue == ProtocolEnum.OpenVPN_UDP)
                {
                    PageHelper.ShowMessage(
                        "OpenVPN UDP and TCP are not supported with the Dedicated IP plan. Please select a different protocol.",
                        false);
                    return false;
                }
            }

            try
            {
                // An exception while reading the dedicated server is only written to the console,
                // and validation then succeeds.
                if (mainWindow.ConnectionView.ServerService.IsDedicatedServerSelected
                    && string.IsNullOrEmpty(mainWindow.ConnectionView.ServerService.DedicatedServer.Url))
                {
                    PageHelper.ShowMessage("Please enter a dedicated server url.", false);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }

            return true;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Refreshes the server list filter and the protocol filter.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The event arguments.
        /// </param>
        private void OnServerFilterChanged(object sender, SelectionChangedEventArgs e)
        {
            ICollectionView view;

            view = CollectionViewSource.GetDefaultView(ServerBox.ItemsSource);

            if (view != null)
            {
                // Clearing Filter first stops the += from chaining IsSelectionValid a second time
                // on each change.
                view.Filter = null;
                view.Filter += IsSelectionValid;
                // Items are ordered by Sort, with Name breaking ties; these descriptions are added
                // on each call without clearing earlier ones.
                view.SortDescriptions.Add(new SortDescription("Sort", ListSortDirection.Ascending));
                view.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
            }
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            // The protocol filter is passed on only when the main window, its connection view and
            // the server service all exist.
            if (mainWindow != null && mainWindow.ConnectionView != null && mainWindow.ConnectionView.ServerService != null)
                mainWindow.ConnectionView.ServerService.ProtocolFilter = (ProtocolEnum)ProtocolBox.SelectedValue;
        }
        #endregion
    }
}
