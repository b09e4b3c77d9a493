/*
 * Negates a bool in both binding directions.
 */
using System.Globalization;
using System.Windows.Data;

namespace MemClean.App.Converters;

public sealed class InverseBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null or non-bool value converts to true here, while ConvertBack turns the same input
        // into false.
        return value is bool b
            ? !b
            : true;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is bool b
            ? !b
            : false;
    }
}
