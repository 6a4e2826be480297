/*
 * Handles the server drop-down on the connect panel and picks server addresses. The selection
 * handler first acts on purpose entries by redirecting the selection or switching main-window
 * tabs. For a server that differs from the dedicated one, it rebuilds the CountrySelector's
 * dedicated-server entry from its current URL and shared key, then from saved settings. When the
 * picked entry is that dedicated server, it checks its radio button in the server list.
 * IsSelectionValid judges an entry against SelectedProtocol, and the two URL methods pick a random
 * matching server and return the address for the chosen protocol.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using System.Collections.ObjectModel;

namespace ___codefort
{
    using global::miralio.App_Code;

    /// <summary>
    /// ConnectPanel: the protocol filter and the server picked for the OpenVPN config.
    /// </summary>
    public sealed partial class ConnectPanel : System.Windows.Controls.UserControl
    {


        private void OnServerBoxSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {

            // A cleared selection (index -1) is marked handled and ignored, so the steps below
            // only see a real pick.
            if (!(sender is System.Windows.Controls.ComboBox)) { return; }
            System.Windows.Controls.ComboBox comboBox = sender as System.Windows.Controls.ComboBox;
            int selectedIndex = comboBox.SelectedIndex;
            if (selectedIndex == -1)
            {
                e.Handled = true;
                return;
            }
            MainWindow mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
            try
            {
                // Entries with PurposeID 88 or 89 are replaced by the entry at index 1 of
                // Countries. The surrounding catch swallows any exception here, so the server
                // handling below still runs.
                if (SelectedCountry.PurposeID == 88 || SelectedCountry.PurposeID == 89)
                {
                    ServerBox.SelectedItem = Countries[1];
                }
                else if (!string.IsNullOrEmpty(SelectedCountry.Purpose))
                {
                    // For other purpose entries, tab 1 is opened only when both username and
                    // password are filled in. If exit was confirmed, the flag is cleared and tab 0
                    // is shown instead.
                    mainWindow.CountryCount = 0;
                    if (!mainWindow.IsExitConfirmed)
                    {
                        if (!string.IsNullOrWhiteSpace(UsernameInput.Text) && !string.IsNullOrWhiteSpace(PasswordInput.Password))
                        {
                            mainWindow.MainTabs.SelectedIndex = 1;
                        }
                        else
                        {
                            mainWindow.ChatView.ShowMessage("Please Enter Your Username and Password ", false, false);
                        }
                    }
                    else
                    {
                        mainWindow.IsExitConfirmed = false;
                        mainWindow.MainTabs.SelectedIndex = 0;
                    }
                    mainWindow.ConnectionView.ServerTabs.SelectedIndex = 0;
                    mainWindow.ConnectionView.ViewModel.UpdateCountrySummary(SelectedCountry.PurposeID, SelectedCountry.PurposeSort);
                }
            }
            catch { }

            // With nothing added to the selection there is no entry to apply.
            if (e.AddedItems.Count <= 0)
            {
                return;
            }
            ServerEntry selected = e.AddedItems[0] as ServerEntry;
            if (mainWindow == null || mainWindow.ConnectionView == null || mainWindow.ConnectionView.ServerService == null)
            {
                return;
            }
            CountrySelector service = mainWindow.ConnectionView.ServerService;
            // DedicatedServer is recreated first, because its Url is read just below.
            if (service.DedicatedServer == null)
            {
                service.ResetDedicatedServer();
            }

            // An empty dedicated URL never counts as the same server, so in that case the
            // dedicated state is always rebuilt.
            bool sameServer = !string.IsNullOrEmpty(service.DedicatedServer.Url) && selected.Url == service.DedicatedServer.Url;
            if (!sameServer)
            {
                mainWindow.ConnectionView.ViewModel.SelectedServer = selected;
                if (!string.IsNullOrEmpty(service.DedicatedServer.Url))
                {
                    string sharedKey = service.DedicatedServerSharedKey;
                    Collection<miralio.App_Code.Protocol> protocols = new Collection<miralio.App_Code.Protocol>();
                    miralio.App_Code.Protocol protocol = new miralio.App_Code.Protocol();
                    // With no shared key the rebuilt entry uses PPTP and an empty host. With a key
                    // it uses L2TP and the key is carried in Host. Either way the port is 1.
                    protocol.Name = string.IsNullOrEmpty(sharedKey) ? ProtocolEnum.PPTP : ProtocolEnum.L2TP;
                    protocol.Host = string.IsNullOrEmpty(sharedKey) ? "" : sharedKey;
                    protocol.Port = 1;
                    protocols.Add(protocol);
                    string url = service.DedicatedServer.Url;
                    service.SetDedicatedServer(0, url, url, protocols);
                }
                else
                {
                    service.ResetDedicatedServer();
                }
                // Saved settings are applied after the rebuild, so a stored dedicated URL and key
                // override the values just set.
                if (!string.IsNullOrEmpty(mainWindow.Settings.DedicatedServer))
                {
                    service.DedicatedServer.Url = mainWindow.Settings.DedicatedServer;
                    if (!string.IsNullOrEmpty(mainWindow.Settings.DedicatedSharedKey))
                    {
                        service.DedicatedServerSharedKey = mainWindow.Settings.DedicatedSharedKey;
                    }
                }
                // The flag is set back to true only at the end, once the dedicated radio button
                // has been checked.
                service.IsDedicatedServerSelected = false;
            }

            System.Windows.Controls.ItemsControl items = service.serversItemsControl;
            // The radio update only happens when the picked entry is the dedicated server itself,
            // and never for the entry with Id 9999.
            if (selected.Url != service.DedicatedServer.Url || selected.Id == 9999)
            {
                return;
            }
            for (int i = 0; i < items.Items.Count; i++)
            {
                // Items whose container has not been generated yet give null and are skipped.
                ContentPresenter presenter = items.ItemContainerGenerator.ContainerFromIndex(i) as ContentPresenter;
                if (presenter == null)
                {
                    continue;
                }
                DataTemplateSelector selector = presenter.ContentTemplateSelector;
                // The template is selected again and applied so that FindName can locate the radio
                // button inside it.
                presenter.ContentTemplate = selector.SelectTemplate(items.Items[i], items);
                presenter.ApplyTemplate();
                RadioButton radio = (RadioButton)presenter.ContentTemplate.FindName("DedicatedServerRadioButton", presenter);
                if (radio != null)
                {
                    radio.IsChecked = true;
                }
            }
            service.IsDedicatedServerSelected = true;
        }



        /// <summary>
        /// The checks run in order, and the first one that matches decides the result.
        /// </summary>
        private Boolean IsSelectionValid(object item)
        {
            if (item == null) return false;
            ServerEntry server = item as ServerEntry;
            if (server == null) return false;

            // The placeholder entry, purpose entries and entries with Id 0 always pass. Only real
            // servers are checked against the protocol.
            if (server.FullName == "Select Purpose or Country")
            {
                return true;
            }
            if (!string.IsNullOrEmpty(server.Purpose))
            {
                return true;
            }
            if (server.Id == 0)
            {
                return true;
            }

            miralio.App_Code.Protocol protocol = server.GetProtocol((miralio.App_Code.ProtocolEnum)SelectedProtocol);
            if (protocol == null)
            {
                return false;
            }
            // SSTP passes only with port 1 and a non-empty SstpUrl. Any other protocol passes when
            // its port is non-zero.
            if (protocol.Name == miralio.App_Code.ProtocolEnum.SSTP && protocol.Port == 1 && !string.IsNullOrEmpty(server.SstpUrl))
            {
                return true;
            }
            if (protocol.Name == miralio.App_Code.ProtocolEnum.SSTP)
            {
                return false;
            }
            return protocol.Port != 0;
        }

        public string GetConfigUrl()
        {
            string url = string.Empty;
            MainWindow mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
            List<ServerEntry> servers = mainWindow.ConnectionView.ServerService.GetSelectedCountryServers();
            int serverCount = servers.Count > 0 ? servers.Count : 0;
            // Random.Next(0) returns 0, so drawing the index before the empty check cannot throw.
            // With 3 servers the index is 0, 1 or 2.
            int index = new Random().Next(serverCount);
            // A country without servers has no address to give.
            if (serverCount == 0) return url;
            ServerEntry server = servers[index];
            // UDP wins if either this panel or the navigation selects it. TCP is taken only from
            // this panel's protocol, and any other protocol uses the plain Url.
            if (SelectedProtocol == (int)ProtocolEnum.OpenVPN_UDP || mainWindow.Navigation.SelectedProtocol == ProtocolEnum.OpenVPN_UDP) { url = server.OvpnUDPUrl; }
            else if (SelectedProtocol == (int)ProtocolEnum.OpenVPN_TCP) { url = server.OvpnTCPUrl; }
            else { url = server.Url; }
            return url;
        }

        public string PickRandomServerUrl()
        {
            string url = string.Empty;
            MainWindow mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
            List<ServerEntry> candidates = new List<ServerEntry>();
            foreach (ServerEntry candidate in Countries)
            {
                // Entries with a null CountryID are skipped before ToLower is called. The country
                // is then matched case-insensitively against the main window's CountryString.
                if (candidate.CountryID == null) continue;
                if (!mainWindow.CountryString.ToLower().Equals(candidate.CountryID.ToLower())) continue;
                // The placeholder, Id 9999, unavailable servers and servers lacking
                // SelectedProtocol are all left out of the draw.
                if (candidate.Name == "Select Purpose or Country") continue;
                if (candidate.Id == 9999) continue;
                if (!candidate.IsAvailable()) continue;
                if (!candidate.SupportsProtocol((miralio.App_Code.ProtocolEnum)SelectedProtocol)) continue;
                candidates.Add(candidate);
            }

            int count = candidates.Count > 0 ? candidates.Count : 0;
            // Each call makes a new Random, and an empty candidate list yields an empty string.
            int index = new Random().Next(count);
            // With no server left to pick there is no address to give.
            if (count == 0) return url;
            ServerEntry server = candidates[index];
            if (SelectedProtocol == (int)ProtocolEnum.OpenVPN_UDP || mainWindow.Navigation.SelectedProtocol == ProtocolEnum.OpenVPN_UDP) { url = server.OvpnUDPUrl; }
            else if (SelectedProtocol == (int)ProtocolEnum.OpenVPN_TCP) { url = server.OvpnTCPUrl; }
            else { url = server.Url; }
            return url;
        }
    }
}
