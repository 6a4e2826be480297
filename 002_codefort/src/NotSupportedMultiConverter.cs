using System;
using System.Globalization;

public sealed partial class NotSupportedMultiConverter
{
    /// <summary>
    /// Joins the bound values into one text: with a format string as parameter the values fill its
    /// placeholders ({0}, {1}, ...), otherwise they are separated by spaces.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        string format = parameter as string;
        if (!string.IsNullOrEmpty(format))
        {
            return string.Format(culture, format, values);
        }
        return string.Join(" ", values);
    }
}
