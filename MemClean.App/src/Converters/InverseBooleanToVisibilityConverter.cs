/*
 * Maps true to Collapsed and everything else, including false, null and non-bool values, to
 * Visible; the binding is one-way only.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MemClean.App.Converters;

public sealed class InverseBooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is bool visible && visible ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
