/*
 * Maps a bound bool to a tab text color: true gives dim gray, while false, null or any non-bool
 * value gives black; converting back throws.
 */
using System.Globalization;

namespace LarderApp.MAUI.Converters;

public class BoolToTabColorConverter : IValueConverter
{
    public object Convert(
        object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is bool b && b ? Colors.DimGray : Colors.Black;
    }

    public object ConvertBack(
        object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
