/*
 * Shows a bound unit-of-measure value as its short label from UoMDisplay.Abbreviate; any other
 * value is shown with ToString, and null becomes an empty string.
 */
using System.Globalization;
using LarderApp.Core.Models;

namespace LarderApp.MAUI.Converters;

public class UoMAbbreviationConverter : IValueConverter
{
    public object Convert(
        object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is UoM unit
            ? UoMDisplay.Abbreviate(unit)
            : value?.ToString() ?? string.Empty;
    }

    public object ConvertBack(
        object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
