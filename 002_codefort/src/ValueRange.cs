/*
 * Wraps the InValueProperty and OutValueProperty dependency values as the integer In and Out
 * properties.
 */
using System.Windows;

public sealed partial class ValueRange
{
    public int In
    {
        get { return (int)GetValue(InValueProperty); }
        set { SetValue(InValueProperty, value); }
    }

    public int Out
    {
        get { return (int)GetValue(OutValueProperty); }
        set { SetValue(OutValueProperty, value); }
    }
}
