/*
 * Shows an element only when the bound int equals the number in the string ConverterParameter; the
 * binding is one-way only.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MemClean.App.Converters;

public sealed class IntEqualsVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Non-int values, non-string parameters and unparsable text all collapse the element.
        if (value is int i && parameter is string s && int.TryParse(s, out var requested))
        {
            return i == requested ? Visibility.Visible : Visibility.Collapsed;
        }

        return Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
