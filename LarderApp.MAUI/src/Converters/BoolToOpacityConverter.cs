/*
 * Maps a bound bool to opacity: true gives full opacity 1.0, while false, null or any non-bool
 * value dims to 0.35; one-way only.
 */
using System.Globalization;

namespace LarderApp.MAUI.Converters;

public class BoolToOpacityConverter : IValueConverter
{
    public object Convert(
        object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is bool b && b ? 1.0 : 0.35;
    }

    public object ConvertBack(
        object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
