using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using miralio.App_Code;

namespace ___codefort
{
    /// <summary>
    /// Keeps the country markers of the purpose map (MainWindow.overlayController): builds them from
    /// the purpose page's server list, filters them by purpose, and takes them off input while a
    /// connection is being made or is up.
    /// </summary>
    public sealed class DisconnectService
    {
        public const int MarkerWidth = 140;
        public const int MarkerHeight = 24;
        public const int MarkerSpacing = 8;

        private readonly List<Country> markers = new List<Country>();

        /// <summary>
        /// Every server of a marker's country; Country.Refresh narrows the marker's own list, so a
        /// new purpose starts again from this one.
        /// </summary>
        private readonly Dictionary<Country, List<ServerEntry>> markerServers = new Dictionary<Country, List<ServerEntry>>();

        /// <summary>
        /// Called once the connection chosen on the map has been handed to the tunnel: the markers
        /// are taken off input until the next connection state change (Refresh).
        /// </summary>
        public void DisableMarkers()
        {
            foreach (Country marker in markers)
                marker.Container.IsEnabled = false;
        }

        /// <summary>
        /// After a disconnect no country stays chosen on the map.
        /// </summary>
        public void Reset()
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            foreach (Country marker in markers)
                marker.Container.RadioOption.IsChecked = false;
            if (mainWindow != null)
                mainWindow.CountryString = string.Empty;
        }

        /// <summary>
        /// Markers can be chosen only while no connection is up.
        /// </summary>
        public void Refresh()
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            if (mainWindow == null)
                return;
            bool idle = mainWindow.ConnectionState == ConnectionState.Disconnected;
            foreach (Country marker in markers)
                marker.Container.IsEnabled = idle;
        }

        /// <summary>
        /// True when a server offers the purpose with do_enc=1, i.e. the purpose is run
        /// encrypted (the purpose page shows the high-security icon).
        /// </summary>
        public bool IsPurposeEncrypted(int purposeId)
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            if (mainWindow == null)
                return false;
            foreach (ServerEntry server in mainWindow.ConnectionView.ViewModel.Servers)
            {
                if (server.Purposes == null)
                    continue;
                foreach (Purpose purpose in server.Purposes)
                {
                    if (purpose.Id == purposeId && purpose.Encryption == 1)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Shows the markers of the countries that have a server for the purpose (all of them for
        /// 0) and hides the others. CountryCount gets the number shown; with a single country left,
        /// CountryString gets its id.
        /// </summary>
        public void ShowMarkersForPurpose(int purposeId)
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            if (mainWindow == null)
                return;
            int shown = 0;
            Country lastShown = null;
            foreach (Country marker in markers)
            {
                marker.Servers = new List<ServerEntry>(markerServers[marker]);
                try
                {
                    marker.Refresh(purposeId);
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Log(ex.ToString());
                }
                if (marker.Servers.Count > 0)
                {
                    shown++;
                    lastShown = marker;
                }
            }
            mainWindow.CountryCount = shown;
            if (shown == 1)
            {
                ServerEntry entry = ServerLookup.FindById<ServerEntry>(mainWindow.ServerList.Countries, lastShown.Servers[0].Id);
                if (entry != null)
                    mainWindow.CountryString = entry.CountryID;
            }
        }

        /// <summary>
        /// Builds the markers again from the purpose page's server list, one per country, in the
        /// order the list gives.
        /// </summary>
        public void RebuildMarkers()
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            if (mainWindow == null || Country.RootGrid == null)
                return;
            foreach (Country marker in markers)
            {
                Country.RootGrid.Children.Remove(marker.Container);
                Country.RootGrid.Children.Remove(marker.Indicator);
            }
            markers.Clear();
            markerServers.Clear();
            int offset = 0;
            foreach (IGrouping<string, ServerEntry> group in mainWindow.ConnectionView.ViewModel.Servers.GroupBy(server => server.Country))
            {
                Country marker = new Country();
                marker.Label = group.Key;
                marker.Servers = group.ToList();
                marker.Scale = 1;
                marker.ItemWidth = MarkerWidth;
                marker.ItemHeight = MarkerHeight;
                marker.Spacing = MarkerSpacing;
                marker.Offset = offset++;
                marker.CreateCountry();
                try
                {
                    marker.BuildToolTip();
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Log(ex.ToString());
                }
                markers.Add(marker);
                markerServers[marker] = new List<ServerEntry>(marker.Servers);
            }
            mainWindow.CountryCount = markers.Count;
            Refresh();
        }
    }
}
