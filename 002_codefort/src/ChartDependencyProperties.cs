/*
 * Declares two WPF dependency objects. LatencyChart registers a ChartData property of type
 * SeriesData and calls InitializeMeasures with a one-minute interval when it is constructed.
 * ValueRange holds an integer pair registered under the names In and Out.
 */
using System.Windows;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using ___codefort;

public sealed partial class LatencyChart : DependencyObject
{
    public const int MaxPoints = 60;
    public static readonly DependencyProperty ChartDataProperty =
  DependencyProperty.Register(
  "ChartData",
  typeof(SeriesData),
  typeof(LatencyChart)
  );

    /// <summary>
    /// Both sources start as null, and no code in this file assigns them.
    /// </summary>
    private ObservableDataSource<Point> inSource = null;
    private ObservableDataSource<Point> outSource = null;

    public LatencyChart()
    {
        InitializeMeasures(RefreshInterval.OneMinute);
    }
    /// <summary>
    /// Identity mapping: points pass through unchanged for both the in and the out series.
    /// </summary>
    private static Point MapInPoint(Point e)
    {
        return e;
    }
    private static Point MapOutPoint(Point e)
    {
        return e;
    }
}

public sealed partial class ValueRange : DependencyObject
{
    public static readonly DependencyProperty InValueProperty
        = DependencyProperty.Register(
        "In",
        typeof(int),
        typeof(ValueRange)
        );

    public static readonly DependencyProperty OutValueProperty
        = DependencyProperty.Register(
        "Out",
        typeof(int),
        typeof(ValueRange)
        );

    public ValueRange()
    {
    }

    public ValueRange(int in_value, int out_value)
        : this()
    {
        In = in_value;
        Out = out_value;
    }
}
