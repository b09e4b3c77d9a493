/*
 * Two one-way converters pick frozen background and foreground brushes for a status string, using
 * the same case order so each status gets a matching pair. A status equal to one of three UiText
 * values, or starting with UiText.DoNotCleanPrefix, gets its own brush. Any other value, including
 * null or a non-string, gets the normal brush.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using MemClean.Core;

namespace MemClean.App.Converters;

public sealed class StatusBadgeBackgroundConverter : IValueConverter
{
    private static readonly Brush LeakBg = Freeze(new SolidColorBrush(Color.FromRgb(0xFE, 0xE2, 0xE2)));
    private static readonly Brush ExcludedBg = Freeze(new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0)));
    private static readonly Brush AutoTargetBg = Freeze(new SolidColorBrush(Color.FromRgb(0xCC, 0xFB, 0xF1)));
    private static readonly Brush NormalBg = Freeze(new SolidColorBrush(Color.FromRgb(0xF1, 0xF5, 0xF9)));

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Cases are tried from top to bottom, so the exact excluded status and any string starting
        // with UiText.DoNotCleanPrefix share ExcludedBg. The constant patterns require those
        // UiText members to be compile-time constants.
        return value switch
        {
            UiText.StatusLeakSuspect => LeakBg,
            UiText.StatusExcluded => ExcludedBg,
            string s when s.StartsWith(UiText.DoNotCleanPrefix, StringComparison.Ordinal) => ExcludedBg,
            UiText.StatusAutoCleanTarget => AutoTargetBg,
            _ => NormalBg,
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;

    /// <summary>
    /// Freezing lets the static brushes be shared by every use of the converter without change
    /// tracking.
    /// </summary>
    private static Brush Freeze(SolidColorBrush b)
    {
        b.Freeze();
        return b;
    }
}

public sealed class StatusBadgeForegroundConverter : IValueConverter
{
    private static readonly Brush LeakFg = Freeze(new SolidColorBrush(Color.FromRgb(0xB9, 0x1C, 0x1C)));
    private static readonly Brush ExcludedFg = Freeze(new SolidColorBrush(Color.FromRgb(0x47, 0x55, 0x69)));
    private static readonly Brush AutoTargetFg = Freeze(new SolidColorBrush(Color.FromRgb(0x0F, 0x76, 0x6E)));
    private static readonly Brush NormalFg = Freeze(new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B)));

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Uses the same case order as the background converter, so a status added to one switch
        // needs the matching case in the other.
        return value switch
        {
            UiText.StatusLeakSuspect => LeakFg,
            UiText.StatusExcluded => ExcludedFg,
            string s when s.StartsWith(UiText.DoNotCleanPrefix, StringComparison.Ordinal) => ExcludedFg,
            UiText.StatusAutoCleanTarget => AutoTargetFg,
            _ => NormalFg,
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;

    private static Brush Freeze(SolidColorBrush b)
    {
        b.Freeze();
        return b;
    }
}
