using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using ___codefort;

/// <summary>
/// The data of the dashboard's traffic chart: the last MaxPoints measures of the selected chart
/// duration, laid out as an in line and an out line of MaxPoints points each. The newest measure
/// sits at the right end (x = MaxPoints - 1); slots without a measure read 0. The measures are
/// copies, so rescaling them leaves the speed history untouched.
/// </summary>
public sealed partial class LatencyChart
{
    private Collection<SeriesData> measures = new Collection<SeriesData>();
    private ChartPlotter plotter;

    /// <summary>
    /// The newest measure (a copy, replaced on every change so that bindings see it).
    /// </summary>
    public SeriesData ChartData
    {
        get { return (SeriesData)GetValue(ChartDataProperty); }
        set { SetValue(ChartDataProperty, value); }
    }

    /// <summary>
    /// Creates the two point sources and loads the main window's speed history of the given
    /// window, when there is one yet; otherwise the chart starts empty.
    /// </summary>
    public void InitializeMeasures(RefreshInterval interval)
    {
        inSource = new ObservableDataSource<Point>();
        outSource = new ObservableDataSource<Point>();
        inSource.SetXYMapping(MapInPoint);
        outSource.SetXYMapping(MapOutPoint);
        Collection<SeriesData> history = new Collection<SeriesData>();
        MainWindow mainWindow = Application.Current == null ? null : Application.Current.MainWindow as MainWindow;
        if (mainWindow != null && mainWindow.BandwidthMonitor != null)
        {
            history = mainWindow.BandwidthMonitor.HistoryByPeriod[interval];
        }
        ApplyChartSeries(history);
    }

    /// <summary>
    /// Puts the in and out lines on the plotter. The plotter is kept for ResetViewport.
    /// </summary>
    public void Attach(ChartPlotter chartPlotter)
    {
        plotter = chartPlotter;
        plotter.Children.Add(new LineGraph(inSource));
        plotter.Children.Add(new LineGraph(outSource));
        ResetViewport();
    }

    /// <summary>
    /// Shows another chart duration: its history replaces the measures, and the viewport is set
    /// again for the new values.
    /// </summary>
    public void SetData(Collection<SeriesData> data)
    {
        ApplyChartSeries(data);
        ResetViewport();
    }

    /// <summary>
    /// Adds one measure at the right end; the oldest one goes once there are MaxPoints.
    /// </summary>
    public void ApplyChartBounds(SeriesData data)
    {
        measures.Add(Copy(data, 1.0));
        while (measures.Count > MaxPoints)
        {
            measures.RemoveAt(0);
        }
        LayMeasures();
    }

    /// <summary>
    /// Multiplies every measure by the scale, for example after the chart unit changed.
    /// </summary>
    public void ApplyChartScale(double scale)
    {
        for (int i = 0; i < measures.Count; i++)
        {
            measures[i] = Copy(measures[i], scale);
        }
        LayMeasures();
    }

    /// <summary>
    /// Replaces the measures by the last MaxPoints entries of the series.
    /// </summary>
    public void ApplyChartSeries(Collection<SeriesData> series)
    {
        measures.Clear();
        for (int i = series.Count > MaxPoints ? series.Count - MaxPoints : 0; i < series.Count; i++)
        {
            measures.Add(Copy(series[i], 1.0));
        }
        LayMeasures();
    }

    /// <summary>
    /// Sets the plotter's visible area from the chart settings: fitted to the lines when the chart
    /// is autoscaled, otherwise the MaxPoints wide window from 0 up to the user's Bound. Does
    /// nothing before the lines are on a plotter.
    /// </summary>
    public void ResetViewport()
    {
        if (plotter == null)
        {
            return;
        }
        MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
        if (mainWindow == null || mainWindow.AppSettings == null || mainWindow.AppSettings.IsChartAutoscaled)
        {
            plotter.FitToView();
        }
        else
        {
            plotter.Viewport.Visible = new Rect(0d, 0d, MaxPoints, mainWindow.AppSettings.Bound);
        }
    }

    private void LayMeasures()
    {
        inSource.Collection.Clear();
        outSource.Collection.Clear();
        int offset = MaxPoints - measures.Count;
        for (int x = 0; x < MaxPoints; x++)
        {
            SeriesData measure = x < offset ? null : measures[x - offset];
            inSource.Collection.Add(new Point(x, measure == null ? 0d : measure.In));
            outSource.Collection.Add(new Point(x, measure == null ? 0d : measure.Out));
        }
        ChartData = measures.Count == 0 ? new SeriesData() : Copy(measures[measures.Count - 1], 1.0);
    }

    private static SeriesData Copy(SeriesData data, double scale)
    {
        SeriesData copy = new SeriesData();
        copy.In = data.In * scale;
        copy.Out = data.Out * scale;
        return copy;
    }
}
