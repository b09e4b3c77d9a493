/*
 * Works out MemClean's own private memory use and turns it into display text. Summarize clamps the
 * tray figure at zero, counts the worker only when a positive value is given, and records whether
 * it did. The format methods convert byte counts to one-decimal megabytes and hand the pieces to
 * UiText helpers that build the tray tooltip and the two dashboard strings.
 */
using System.Globalization;

namespace MemClean.Core;

/// <summary>Computes MemClean's own memory footprint (tray + optional WorkerService).</summary>
public static class SelfMemoryCalculator
{
    public static SelfMemorySummary Summarize(long trayPrivateBytes, long? workerPrivateBytes = null)
    {
        var trayBytes = Math.Max(0, trayPrivateBytes);
        // A worker value that is zero, negative or null counts as no worker, so the summary stores
        // null for it and the total is the tray figure alone.
        var hasWorker = workerPrivateBytes.HasValue && workerPrivateBytes.Value > 0;
        var workerBytes = hasWorker ? workerPrivateBytes!.Value : 0;
        var totalBytes = trayBytes + workerBytes;
        return new SelfMemorySummary(trayBytes, hasWorker ? workerBytes : null, totalBytes, hasWorker);
    }

    public static string FormatMegabytesOneDecimal(long bytes)
    {
        // Example: 1,572,864 bytes / 1,048,576 = 1.5, giving "1.5 MB", and negative input becomes
        // "0.0 MB". Invariant culture keeps the decimal point a dot whatever the user's locale is.
        var mbDecimal = Math.Round(Math.Max(0, bytes) / 1_048_576.0, 1, MidpointRounding.AwayFromZero);
        return $"{mbDecimal.ToString("F1", CultureInfo.InvariantCulture)} MB";
    }

    public static string FormatTrayTooltip(double usedPercent, long availableBytes, SelfMemorySummary selfMemory)
    {
        ArgumentNullException.ThrowIfNull(selfMemory);
        var percent = CapacityFormatter.FormatUsagePercent(usedPercent);
        var available = CapacityFormatter.FormatBytes(availableBytes);
        var self = FormatMegabytesOneDecimal(selfMemory.TotalPrivateBytes);
        return UiText.FormatTrayTooltip(percent, available, self);
    }

    public static string FormatDashboardLine(SelfMemorySummary selfMemory)
    {
        ArgumentNullException.ThrowIfNull(selfMemory);
        var tray = FormatMegabytesOneDecimal(selfMemory.TrayPrivateBytes);
        // A missing worker is shown as "0.0 MB" rather than being left out.
        var worker = FormatMegabytesOneDecimal(selfMemory.WorkerPrivateBytes ?? 0);
        return UiText.FormatSelfMemoryDashboardLine(tray, worker);
    }

    public static string FormatDashboardDetail(SelfMemorySummary selfMemory)
    {
        ArgumentNullException.ThrowIfNull(selfMemory);
        var total = FormatMegabytesOneDecimal(selfMemory.TotalPrivateBytes);
        return UiText.FormatSelfMemoryDashboardDetail(total);
    }
}
