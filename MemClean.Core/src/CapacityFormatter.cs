using System;
using System.Globalization;

namespace MemClean.Core;

public static class CapacityFormatter
{
    /// <summary>1 byte unit for megabyte display (binary, Windows Explorer convention).</summary>
    public const long BytesPerMb = 1L << 20;

    /// <summary>1 byte unit for gigabyte display (binary, Windows Explorer convention).</summary>
    public const long BytesPerGb = 1L << 30;

    public static string FormatBytes(long bytes)
    {
        bool negative = bytes < 0;
        // -(double)long.MinValue avoids Math.Abs overflow for long inputs; the double cast keeps
        // the magnitude exact.
        double magnitude = bytes == long.MinValue
            ? -(double)bytes
            : Math.Abs((double)bytes);

        // U+2212 minus sign, not ASCII hyphen; FormatBytesSignedDelta relies on this for negative
        // values.
        string prefix = negative ? "−" : string.Empty;

        // Zero returns "0.0 MB" with no sign even when negative is false.
        if (magnitude <= 0)
            return "0.0 MB";

        if (magnitude >= BytesPerGb)
        {
            double gb = magnitude / BytesPerGb;
            return string.Create(CultureInfo.InvariantCulture, $"{prefix}{gb:F1} GB");
        }

        // Values rounding up to 1024.0 MB switch to GB below, e.g. 1023.96 MB shows as "1.0 GB"
        // instead of "1024.0 MB".
        double mb = Math.Round(magnitude / BytesPerMb, 1, MidpointRounding.AwayFromZero);
        if (mb <= 0)
            return "0.0 MB";

        if (mb >= 1024)
        {
            double gb = magnitude / BytesPerGb;
            return string.Create(CultureInfo.InvariantCulture, $"{prefix}{gb:F1} GB");
        }

        return string.Create(CultureInfo.InvariantCulture, $"{prefix}{mb:F1} MB");
    }

    /// <summary>
    /// Same view-model semantics as <see cref="FormatBytes"/>; kept as an alias for older XAML / callers.
    /// </summary>
    public static string FormatBytesDecimalMb(long bytes) => FormatBytes(bytes);

    /// <summary>
    /// Signed delta for Δ cells: "+" when positive, "−" when negative.
    /// </summary>
    public static string FormatBytesSignedDelta(long deltaBytes)
    {
        if (deltaBytes == 0)
            return "0.0 MB";

        string magnitude = FormatBytes(deltaBytes);
        // Tiny values that round to "0.0 MB" get no sign.
        if (magnitude == "0.0 MB")
            return "0.0 MB";

        // FormatBytes already supplies "−" (U+2212) when negative.
        if (deltaBytes > 0)
            return "+" + magnitude;

        return magnitude;
    }

    /// <summary>
    /// Usage % truncated to one decimal for display (floor).
    /// </summary>
    public static double TruncateUsagePercent(double percent)
    {
        if (double.IsNaN(percent) || double.IsInfinity(percent))
            return 0d;

        // Goes through decimal so flooring has no binary error; e.g. 68.99 gives 68.9, not 69.0.
        return (double)(Math.Truncate((decimal)Math.Clamp(percent, 0d, 100d) * 10m) / 10m);
    }

    /// <summary>
    /// Usage % for display: floored to one decimal (e.g. 68.99 → 68.9), clamped 0–100.
    /// </summary>
    public static string FormatUsagePercent(double percent)
    {
        if (double.IsNaN(percent) || double.IsInfinity(percent))
            return "0.0%";

        decimal clamped = Math.Truncate((decimal)Math.Clamp(percent, 0d, 100d) * 10m) / 10m;
        return string.Create(CultureInfo.InvariantCulture, $"{clamped:F1}%");
    }

    /// <summary>
    /// Tray 뱃지 숫자(0–99). 내부 사용률은 소수 한 자리 소수점(<see cref="FormatUsagePercent"/>)을 유지한다.
    /// </summary>
    public static int ComputeTrayBadgeNumber(double percent)
    {
        if (double.IsNaN(percent) || double.IsInfinity(percent) || percent <= 0d)
            return 0;

        int v = (int)Math.Truncate((decimal)Math.Clamp(percent, 0d, 100d));
        // 100% shows as 99 so the badge stays two digits.
        return Math.Clamp(v, 0, 99);
    }

    /// <summary>
    /// Culture-invariant 숫자 문자열만(두 자리 자리맞춤·GDI 2셀과 맞춤). <see cref="ComputeTrayBadgeNumber"/> 참고.
    /// </summary>
    public static string FormatTrayBadgeText(double percent)
        => ComputeTrayBadgeNumber(percent).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A change smaller than 0.5% of total RAM counts as essentially unchanged.
    /// </summary>
    public static bool IsNegligibleMemoryChange(long freedBytes, long totalBytes)
    {
        // With no known total, only an exact zero counts as negligible.
        if (totalBytes <= 0)
            return freedBytes == 0;

        // Int128: freedBytes can be long.MinValue; Math.Abs would overflow.
        ulong magnitude = (ulong)Int128.Abs((Int128)freedBytes);
        // magnitude*200 < total means under 0.5%; e.g. total 16 GiB gives a threshold of about 82
        // MiB. Int128 keeps the product from overflowing.
        return (Int128)magnitude * 200 < (Int128)totalBytes;
    }

    public static string FormatAfter90sSuffix(long beforeAvailableBytes, long? availableAfter90sBytes, long totalBytes)
    {
        if (availableAfter90sBytes == null)
            return string.Empty;

        // Positive delta means more memory became available after 90 seconds.
        long delta = availableAfter90sBytes.Value - beforeAvailableBytes;
        if (IsNegligibleMemoryChange(delta, totalBytes))
            return UiText.After90sUnchangedSuffix;

        if (delta > 0)
            return UiText.FormatAfter90sIncreasedSuffix(FormatBytes(delta));

        return UiText.FormatAfter90sDecreasedSuffix(FormatBytes(delta));
    }

    public static string FormatCleanupSummary(
        long freedBytes,
        long totalBytes,
        double beforeUsedPercent,
        double afterUsedPercent,
        long? purgedBeforeStandbyBytes = null,
        long beforeAvailableBytes = 0,
        long? availableAfter90sBytes = null)
    {
        string beforePct = FormatUsagePercent(beforeUsedPercent);
        string afterPct = FormatUsagePercent(afterUsedPercent);

        string summary;
        if (IsNegligibleMemoryChange(freedBytes, totalBytes))
        {
            summary = UiText.FormatCleanupUnchangedSummary(beforePct, afterPct);
        }
        else if (freedBytes > 0)
        {
            summary = UiText.FormatCleanupIncreasedSummary(FormatBytes(freedBytes), beforePct, afterPct);
        }
        else
        {
            // freedBytes is negative when Available decreased.
            summary = UiText.FormatCleanupDecreasedSummary(FormatBytes(freedBytes), beforePct, afterPct);
        }

        // The standby purge suffix is appended whatever the freed amount was.
        if (purgedBeforeStandbyBytes is long purged)
            summary += UiText.FormatPurgeStandbySuffix(FormatBytes(purged));

        if (availableAfter90sBytes != null)
            summary += FormatAfter90sSuffix(beforeAvailableBytes, availableAfter90sBytes, totalBytes);

        return summary;
    }

    public static string FormatCleanupDeltaCell(long freedBytes, long totalBytes)
    {
        if (IsNegligibleMemoryChange(freedBytes, totalBytes))
            return UiText.CleanupDeltaUnchangedCell;

        if (freedBytes > 0)
            return "+" + FormatBytes(freedBytes);

        return FormatBytes(freedBytes);
    }
}
