/*
 * Backs a WPF connection panel: it holds the protocol, country, DNS and package lists as bindable
 * properties, keeps one tracked extra server entry in the country list, and forwards chart
 * requests to the main window's latency chart data. Each chart method looks up
 * Application.Current.MainWindow as MainWindow on every call and does nothing when that lookup
 * fails. ApplyChartBounds sets this panel's own chart viewport before it hands data on. The
 * country list must exist before the markup is loaded, which the instance constructor ensures.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Xml.Linq;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.Charts;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using Microsoft.Research.DynamicDataDisplay.ViewportRestrictions;

namespace ___codefort
{
    public sealed partial class ConnectPanel : UserControl, IComponentConnector
    {
        /// <summary>
        /// The single entry that AddCountry places in Countries. RemoveCountry and RefreshServers
        /// clear it, so at most one such entry is tracked at a time.
        /// </summary>
        private ServerEntry currentCountry;
        private string ServiceUrl;
        private string statusMessage;
        /// <summary>
        /// The DoWork and RunWorkerCompleted handlers are attached once in the constructor;
        /// cancellation is enabled, so callers may call CancelAsync on it.
        /// </summary>
        public System.ComponentModel.BackgroundWorker ConnectWorker;
        public VpnController Launcher;

        public static readonly DependencyProperty ProtocolsProperty;
        public static readonly DependencyProperty SelectedProtocolProperty;
        public static readonly DependencyProperty CountriesProperty;
        public static readonly DependencyProperty SelectedCountryProperty;
        public static readonly DependencyProperty DnsProperty;
        public static readonly DependencyProperty ServerIdProperty;
        public static readonly DependencyProperty PackagesProperty;
        public static readonly DependencyProperty IconProperty;

        private string[] protocolList;

        private DateTime lastUpdated;

        /// <summary>
        /// None of these registrations pass metadata, so the list properties default to null and
        /// SelectedProtocol and ServerID default to 0. Countries is the only one the constructor
        /// replaces with an empty collection.
        /// </summary>
        static ConnectPanel()
        {
            ProtocolsProperty = DependencyProperty.Register("Protocols", typeof(List<string>), typeof(ConnectPanel));
            SelectedProtocolProperty = DependencyProperty.Register("SelectedProtocol", typeof(int), typeof(ConnectPanel));
            CountriesProperty = DependencyProperty.Register("Countries", typeof(ObservableCollection<ServerEntry>), typeof(ConnectPanel));
            SelectedCountryProperty = DependencyProperty.Register("SelectedCountry", typeof(ServerEntry), typeof(ConnectPanel));
            DnsProperty = DependencyProperty.Register("Dns", typeof(ObservableCollection<string>), typeof(ConnectPanel));
            ServerIdProperty = DependencyProperty.Register("ServerID", typeof(int), typeof(ConnectPanel));
            PackagesProperty = DependencyProperty.Register("Packages", typeof(ObservableCollection<string>), typeof(ConnectPanel));
            IconProperty = DependencyProperty.RegisterAttached("Icon", typeof(string), typeof(ConnectPanel));
        }

        /// <summary>
        /// The country list starts empty; the server list download fills it. The worker looks up
        /// the fastest server in the background and can be cancelled from the Connect button.
        /// </summary>
        public ConnectPanel()
        {
            // Countries is set before InitializeComponent, so bindings in the markup find an empty
            // collection rather than null when they first resolve.
            Countries = new ObservableCollection<ServerEntry>();
            InitializeComponent();
            ConnectWorker = new System.ComponentModel.BackgroundWorker();
            ConnectWorker.WorkerSupportsCancellation = true;
            ConnectWorker.DoWork += OnWorkerDoWork;
            ConnectWorker.RunWorkerCompleted += OnWorkerCompleted;
        }

        /// <summary>
        /// This is a plain field-backed property, not a dependency property, so bindings get no
        /// change notification when it is set.
        /// </summary>
        public DateTime LastUpdated
        {
            get { return lastUpdated; }
            set { lastUpdated = value; }
        }

        public List<string> Protocols
        {
            get { return (List<string>)GetValue(ProtocolsProperty); }
            set { SetValue(ProtocolsProperty, value); }
        }

        public int SelectedProtocol
        {
            get { return (int)GetValue(SelectedProtocolProperty); }
            set { SetValue(SelectedProtocolProperty, value); }
        }

        public ObservableCollection<ServerEntry> Countries
        {
            get { return (ObservableCollection<ServerEntry>)GetValue(CountriesProperty); }
            set { SetValue(CountriesProperty, value); }
        }

        public ServerEntry SelectedCountry
        {
            get { return (ServerEntry)GetValue(SelectedCountryProperty); }
            set { SetValue(SelectedCountryProperty, value); }
        }

        public ObservableCollection<string> Dns
        {
            get { return (ObservableCollection<string>)GetValue(DnsProperty); }
            set { SetValue(DnsProperty, value); }
        }

        public int ServerID
        {
            get { return (int)GetValue(ServerIdProperty); }
            set { SetValue(ServerIdProperty, value); }
        }

        public ObservableCollection<string> Packages
        {
            get { return (ObservableCollection<string>)GetValue(PackagesProperty); }
            set { SetValue(PackagesProperty, value); }
        }

        /// <summary>
        /// Icon is registered as an attached property, so any UIElement can carry a value through
        /// SetIcon and GetIcon, not only ConnectPanel.
        /// </summary>
        public static void SetIcon(UIElement element, string value)
        {
            element.SetValue(IconProperty, value);
        }

        public static string GetIcon(UIElement element)
        {
            return (string)element.GetValue(IconProperty);
        }

        /// <summary>
        /// Drops the tracked entry from the list, then makes sure the dedicated server, when one is
        /// selected, is listed and chosen in ServerBox. Any exception, including a null main
        /// window, is caught and ignored, so a failure leaves the list as far as it got.
        /// </summary>
        public void RefreshServers()
        {
            try
            {
                // An entry with a null or empty FullName stays in the list and stays tracked.
                if (currentCountry != null && !string.IsNullOrEmpty(currentCountry.FullName))
                {
                    RemoveCountry(currentCountry);
                }
                MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
                if (mainWindow.ConnectionView.ServerService.IsDedicatedServerSelected)
                {
                    // The server is added and selected only when Contains finds no equal entry; if
                    // it is already listed, the current ServerBox selection is kept.
                    if (!Countries.Contains(mainWindow.ConnectionView.ServerService.DedicatedServer))
                    {
                        Countries.Add(mainWindow.ConnectionView.ServerService.DedicatedServer);
                        ServerBox.SelectedItem = mainWindow.ConnectionView.ServerService.DedicatedServer;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Like the chart methods below, this forwards to the main window's chart data (LatencyChart). It
        /// does nothing when no main window is found.
        /// </summary>
        public void ResetViewport()
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            if (mainWindow != null)
            {
                mainWindow.LatencyChart.ResetViewport();
            }
        }

        /// <summary>
        /// Sets the chart's visible range from the user's settings, then hands the data on to the
        /// chart data (LatencyChart).
        /// </summary>
        public void ApplyChartBounds(SeriesData data)
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            if (mainWindow == null)
            {
                return;
            }
            // With autoscaling the chart fits its data; otherwise the y range comes from the
            // settings.
            if (mainWindow.AppSettings.IsChartAutoscaled)
            {
                chart.FitToView();
            }
            else
            {
                Viewport2D viewport = chart.Viewport;
                // Rect takes x, y, width and height, so a Bound of 100 shows x from 0 to 60 and y
                // from 0 to 100.
                viewport.Visible = new Rect(0d, 0d, 60d, mainWindow.AppSettings.Bound);
            }
            mainWindow.LatencyChart.ApplyChartBounds(data);
        }

        public void ApplyChartScale(double scale)
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            if (mainWindow != null)
            {
                mainWindow.LatencyChart.ApplyChartScale(scale);
            }
        }

        public void ApplyChartSeries(Collection<SeriesData> series)
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            if (mainWindow != null)
            {
                mainWindow.LatencyChart.ApplyChartSeries(series);
            }
        }

        /// <summary>
        /// Puts the chart data's in and out lines on the chart; the dashboard calls this
        /// when the chart is loaded without them.
        /// </summary>
        public void InitializeChart()
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            if (mainWindow != null && mainWindow.LatencyChart != null)
            {
                mainWindow.LatencyChart.Attach(chart);
            }
        }

        /// <summary>
        /// Shows the speed history of the selected chart duration again, for example after the
        /// chart settings were saved. Nothing happens while no speed history exists.
        /// </summary>
        public void ShowChartHistory()
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            Collection<SeriesData> series;
            // ChartDuration is cast to RefreshInterval and used as the key into HistoryByPeriod; a
            // duration with no stored series, or a missing monitor, shows nothing new.
            if (mainWindow != null && mainWindow.BandwidthMonitor != null
                && mainWindow.BandwidthMonitor.HistoryByPeriod.TryGetValue((RefreshInterval)mainWindow.AppSettings.ChartDuration, out series))
            {
                ApplyChartSeries(series);
            }
        }

        /// <summary>
        /// Setting Sort happens on every call, including when the entry is already tracked.
        /// </summary>
        public void AddCountry(ServerEntry country)
        {
            var existing = Countries.Where(MatchesCountryUrl).FirstOrDefault();
            country.Sort = "ZZZ";
            // A country that is not the tracked one replaces it in the list; adding the tracked
            // one again leaves the list as it is.
            if (currentCountry != country)
            {
                // When nothing is tracked yet, currentCountry is null and Remove finds no match,
                // so the call only adds.
                Countries.Remove(currentCountry);
                Countries.Add(country);
            }
            currentCountry = country;
        }

        /// <summary>
        /// The tracking is cleared even if the entry passed in is not the tracked one or is not in
        /// the list; ObservableCollection.Remove then returns false and changes nothing.
        /// </summary>
        public void RemoveCountry(ServerEntry country)
        {
            currentCountry = null;
            Countries.Remove(country);
        }
    }
}
