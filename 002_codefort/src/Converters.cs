/*
 * Value converters for WPF bindings. Several of them read live state from the application's
 * MainWindow at conversion time, either its ConnectionView server service or its AppSettings, so
 * they fall back to default results until that window exists. Most are one-way:
 * PassThroughConverter returns the value in both directions, and ProtocolEnumConverter's
 * ConvertBack parses an enum name.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using miralio.App_Code;
using ___codefort;

[ValueConversion(typeof(ServerEntry), typeof(Boolean))]
public sealed class DedicatedServerConverter : ConverterExtension, IValueConverter
{
    /// <summary>
    /// Returns true when value, cast to int, is positive and equals the Id of the selected server,
    /// or when value is 0 and parameter is "dedicated". For example, value 7 with a selected Id of
    /// 7 gives true, and value 0 with "dedicated" gives true. A negative value or a missing main
    /// window gives false.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var returnResult = false;

        // A null parameter gives false even when the value matches the selected server.
        if (parameter == null) return returnResult;

        var mainWindow = Application.Current.MainWindow as MainWindow;
        if (mainWindow == null || mainWindow.ConnectionView == null || mainWindow.ConnectionView.ServerService == null) return returnResult;

        var countrySelector = mainWindow.ConnectionView.ServerService;
        if ((int)value > 0 && countrySelector.SelectedServer != null && countrySelector.SelectedServer.Id == (int)value)
        {
            returnResult = true;
        }
        else if ((int)value == 0)
        {
            string groupType = (string)parameter;
            if (groupType == "dedicated")
            {
                returnResult = true;
            }
        }

        return returnResult;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return null;
    }
}

public sealed class PassThroughConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    { return value; }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    { return value; }
}

public sealed class ThroughputConverter : IValueConverter
{
    /// <summary>
    /// Rounds the In or Out member of a SeriesData to 0 decimals, or to 3 when
    /// AppSettings.ChartUnit is "mbps". For example, 1.23456 becomes 1.235 in mbps and 1 otherwise.
    /// Math.Round rounds midpoints to even by default, so 2.5 shows as 2.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        int decimals = 0;
        var mainWindow = Application.Current.MainWindow as MainWindow;
        if (mainWindow != null)
        {
            var settings = mainWindow.AppSettings;
            if (settings != null && settings.ChartUnit == "mbps") decimals = 3;
        }

        // Only the exact text "In" selects In; any other parameter, including null, selects Out.
        if ((string)parameter == "In")
        {
            value = Math.Round(((SeriesData)value).In, decimals);
        }
        else
        {
            value = Math.Round(((SeriesData)value).Out, decimals);
        }
        return value;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new Exception("This method should never be called");
    }
}

public sealed partial class ProtocolEnumConverter : IValueConverter
{
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Enum.Parse here is case-sensitive and throws for text that does not name a ProtocolEnum
        // member.
        return Enum.Parse(typeof(ProtocolEnum), value.ToString());
    }
}

[ValueConversion(typeof(System.Collections.ObjectModel.ReadOnlyObservableCollection<System.Windows.Controls.ValidationError>), typeof(string))]
public sealed class ValidationErrorConverter : ConverterExtension, IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var errors = value as System.Collections.ObjectModel.ReadOnlyObservableCollection<System.Windows.Controls.ValidationError>;
        // Only the first error is shown. With no errors, or with a value of another type, the
        // result is an empty string.
        if (errors != null && errors.Count > 0)
        {
            return errors[0].ErrorContent;
        }
        return "";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

[ValueConversion(typeof(int), typeof(String))]
public sealed class ChartDurationConverter : ConverterExtension, IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The bound value is ignored whenever the main window is a MainWindow; it is returned
        // as-is only otherwise.
        object returnResult = value;
        var mainWindow = Application.Current.MainWindow as MainWindow;
        if (mainWindow != null)
        {
            var durations = mainWindow.AppSettings.ChartDurations;
            var settings = mainWindow.AppSettings;
            // The result comes from ChartDurations, indexed by the current ChartDuration setting.
            returnResult = durations[settings.ChartDuration];
        }

        return returnResult;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

public sealed partial class NotSupportedMultiConverter : ConverterExtension, IMultiValueConverter
{
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
