using System;
using System.Globalization;
using miralio.App_Code;

public sealed partial class ProtocolEnumConverter
{
    /// <summary>
    /// Shows a ProtocolEnum value as its member name, the text that ConvertBack parses again.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Enum.GetName(typeof(ProtocolEnum), value);
    }
}
