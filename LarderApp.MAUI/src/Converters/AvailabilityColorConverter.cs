/*
 * Binding converter that shows available items in black and anything else, including false, null
 * or a non-bool value, in red; converting back throws.
 */
using System.Globalization;

namespace LarderApp.MAUI.Converters;

public class AvailabilityColorConverter : IValueConverter
{
    public object Convert(
        object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is bool isAvailable && isAvailable
            ? Colors.Black
            : Colors.Red;
    }

    public object ConvertBack(
        object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
