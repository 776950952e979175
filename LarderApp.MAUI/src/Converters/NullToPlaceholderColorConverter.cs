/*
 * Colors a bound value gray when it is null and black otherwise, so an unset field reads as a
 * placeholder.
 */
using System.Globalization;

namespace LarderApp.MAUI.Converters;

public class NullToPlaceholderColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The app's Gray500 and Black resources are used, and the built-in colors apply only when
        // there is no current application or the resource value is null.
        return value is null
            ? Application.Current?.Resources["Gray500"] ?? Colors.Gray
            : Application.Current?.Resources["Black"] ?? Colors.Black;
    }

    public object ConvertBack(object value, Type targetType, object parameter,
        CultureInfo culture) => throw new NotImplementedException();
}
