using System.Windows;

/// <summary>
/// One point of the traffic chart: the incoming and outgoing amounts of a sample or of a window,
/// in the chart's unit. In and Out are registered without metadata, so both read 0 until set.
/// Like any DependencyObject, an instance is read and written on the thread that created it.
/// </summary>
public sealed class SeriesData : DependencyObject
{
    public static readonly DependencyProperty InProperty
        = DependencyProperty.Register(
        "In",
        typeof(double),
        typeof(SeriesData)
        );

    public static readonly DependencyProperty OutProperty
        = DependencyProperty.Register(
        "Out",
        typeof(double),
        typeof(SeriesData)
        );

    public double In
    {
        get { return (double)GetValue(InProperty); }
        set { SetValue(InProperty, value); }
    }

    public double Out
    {
        get { return (double)GetValue(OutProperty); }
        set { SetValue(OutProperty, value); }
    }
}
