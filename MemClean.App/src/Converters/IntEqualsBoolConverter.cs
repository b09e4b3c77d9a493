/*
 * Converts between an int and whether it equals the number in the binding's string
 * ConverterParameter, so each binding tests one value.
 */
using System.Globalization;
using System.Windows.Data;

namespace MemClean.App.Converters;

public sealed class IntEqualsBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Returns false for non-int values, non-string parameters and text that does not parse;
        // value 2 with parameter "2" gives true.
        if (value is int i && parameter is string s && int.TryParse(s, out var requested))
        {
            return i == requested;
        }

        return false;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a true value writes back, returning the parameter's number; false or anything else
        // gives Binding.DoNothing, so the source keeps its value.
        if (value is true && parameter is string s && int.TryParse(s, out var requested))
        {
            return requested;
        }

        return Binding.DoNothing;
    }
}
