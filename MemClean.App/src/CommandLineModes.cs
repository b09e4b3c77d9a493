/*
 * Runs the console-only modes of a command line and turns their outcomes into one exit code. App
 * asks HasOneShotMode first and, when it is true, shuts down with the value Run returns instead of
 * starting any window. Run attaches to the parent console, then wraps each requested mode in
 * RunStep, which turns a thrown exception into a printed message and a false result. Probe prints
 * a memory snapshot and the process groups. TrimPid and CleanWorkingSets load the settings of the
 * data folder and drive the cleaner. Export builds a view model that keeps no background samples
 * and writes the profile files.
 */
using System.IO;
using System.Runtime.InteropServices;
using MemClean.App.ViewModels;
using MemClean.Core;
using MemClean.Windows;

namespace MemClean.App;

/// <summary>
/// The one-shot modes (<c>--probe</c>, <c>--trim-pid</c>, <c>--clean-working-sets</c>,
/// <c>--export-json</c>, <c>--export-csv</c>): run in that order, write to the console the program
/// was started from, and give the exit code (0 when every given mode succeeded, else 1).
/// </summary>
internal static class CommandLineModes
{
    /// <summary>
    /// The ATTACH_PARENT_PROCESS value of the Win32 AttachConsole call: attach to the console of
    /// the process that started this one.
    /// </summary>
    private const int AttachParentProcess = -1;

    /// <summary>
    /// Any one of these five switches is enough to make App skip the capture, worker and tray
    /// modes.
    /// </summary>
    public static bool HasOneShotMode(ParsedCliOptions options) =>
        options.IsProbe
        || options.TrimPid.HasValue
        || options.CleanWorkingSetsOnce
        || options.ExportJsonPath is not null
        || options.ExportCsvPath is not null;

    public static int Run(ParsedCliOptions options, string[] args)
    {
        // Attaching comes before any step, so that every Console write below reaches the starting
        // terminal.
        AttachParentConsole();
        var succeeded = true;
        if (options.IsProbe)
        {
            // The compound &= on bool does not short-circuit, so RunStep still runs when an
            // earlier mode has already failed.
            succeeded &= RunStep(Probe);
        }
        if (options.TrimPid is { } pid)
        {
            succeeded &= RunStep(() => TrimPid(options, pid));
        }
        if (options.CleanWorkingSetsOnce)
        {
            succeeded &= RunStep(() => CleanWorkingSets(options));
        }
        // JSON and CSV share one step and one view model, so an exception while writing either one
        // fails both.
        if (options.ExportJsonPath is not null || options.ExportCsvPath is not null)
        {
            succeeded &= RunStep(() => Export(options, args));
        }

        // Example: the probe succeeds but the trim returns false, so succeeded ends false and the
        // exit code is 1.
        return succeeded ? 0 : 1;
    }

    /// <summary>A WinExe has no console of its own; this writes to the one that started it.</summary>
    public static void AttachParentConsole() => AttachConsole(AttachParentProcess);

    /// <summary>
    /// Run does not check the returned bool, so it goes on the same way whether or not a console
    /// was attached.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int dwProcessId);

    /// <summary>A mode that throws counts as failed; the modes after it still run.</summary>
    private static bool RunStep(Func<bool> step)
    {
        try
        {
            return step();
        }
        catch (Exception ex)
        {
            // Only the message goes to standard error, not the stack trace.
            Console.Error.WriteLine(ex.Message);
            return false;
        }
    }

    private static bool Probe()
    {
        using var monitor = new WindowsMemoryMonitor();
        var snap = monitor.CaptureSystemSnapshot();
        Console.WriteLine($"{UiText.GaugeSubLabel} {CapacityFormatter.FormatUsagePercent(snap.UsedPercent)}");
        Console.WriteLine($"{UiText.CardUsedAndTotalTitle} {CapacityFormatter.FormatBytes(snap.UsedBytes)} / {CapacityFormatter.FormatBytes(snap.TotalBytes)}");
        Console.WriteLine(UiText.FormatAvailableMemory(CapacityFormatter.FormatBytes(snap.AvailableBytes)));
        // Commit, standby, modified, free/zero and cache figures are nullable in the snapshot, so
        // FormatOptional prints the unavailable text in place of a missing one.
        Console.WriteLine($"{UiText.CardCommitChargeLabel} {FormatOptional(snap.CommitBytes)} / {UiText.CardCommitLimitLabel} {FormatOptional(snap.CommitLimitBytes)}");
        Console.WriteLine($"{UiText.CardStandbyTitle} {FormatOptional(snap.StandbyBytes)}");
        Console.WriteLine(UiText.FormatModifiedMemory(FormatOptional(snap.ModifiedBytes)));
        Console.WriteLine(UiText.FormatFreeZeroMemory(FormatOptional(snap.FreeZeroBytes)));
        Console.WriteLine(UiText.FormatSystemCacheValue(FormatOptional(snap.SystemCacheBytes)));
        // Paged and non-paged kernel pools are added together and shown as one figure.
        Console.WriteLine(UiText.FormatKernelValue(CapacityFormatter.FormatBytes(snap.KernelPagedBytes + snap.KernelNonPagedBytes)));
        Console.WriteLine();

        // The groups come largest private memory first.
        foreach (var group in monitor.CaptureProcessGroups(snap.Timestamp))
        {
            Console.WriteLine(
                $"{group.Name} ({group.Key}) · {UiText.FormatCount(group.Count)} · " +
                $"{UiText.ColPrivateMemory} {CapacityFormatter.FormatBytes(group.PrivateBytes)} · " +
                $"{UiText.ColWorkingSet} {CapacityFormatter.FormatBytes(group.WorkingSetBytes)}");
        }

        // Probe fails only by throwing.
        return true;
    }

    private static string FormatOptional(long? bytes) => bytes is { } value ? CapacityFormatter.FormatBytes(value) : UiText.UnavailableValue;

    private static bool TrimPid(ParsedCliOptions options, int pid)
    {
        var settings = new SettingsStore(options.DataDirectory).Load();
        using var monitor = new WindowsMemoryMonitor();
        var running = monitor.CaptureProcessInstances(resolveDescriptions: false);
        // Example: pid 4242 is not in the list, so the name printed is the text "4242".
        var name = running.FirstOrDefault(p => p.Pid == pid)?.ExeName ?? pid.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The same running list is handed to the cleaner, so the name lookup and the trim work
        // from one snapshot; the excluded executables come from the saved settings.
        var result = new WindowsMemoryCleaner(monitor).TrimSpecificPids([pid], settings.ExcludedExes, running);
        Console.WriteLine(UiText.FormatSingleTrimDone(name, result.Targets, result.Failed));
        // Not running, refused by the safety policy, or a failed trim all leave Succeeded at 0.
        return result.Succeeded > 0;
    }

    private static bool CleanWorkingSets(ParsedCliOptions options)
    {
        var settings = new SettingsStore(options.DataDirectory).Load();
        using var monitor = new WindowsMemoryMonitor();
        var cleaner = new WindowsMemoryCleaner(monitor);
        // Off the UI thread, so the cleaner's awaits do not wait for this blocked dispatcher.
        var record = Task.Run(() => cleaner.ExecuteCleanupAsync(
            CleanupTriggers.Manual,
            [CleanupActionNames.TrimWorkingSets],
            settings.ExcludedExes,
            settings.AutoCleanApps)).GetAwaiter().GetResult();

        // The record goes into data.db in the data folder, and the store is disposed right after
        // the insert.
        using (var historyStore = new SqliteHistoryStore(Path.Combine(options.DataDirectory, "data.db")))
        {
            historyStore.InsertCleanup(record);
        }

        var moved = MainViewModel.FormatCleanupMovedSummary(record, record.TotalBytes);
        Console.WriteLine(UiText.FormatStatusCleanupCompleted(moved, record.Targets, record.Failed, record.FailureBreakdown));
        // Failed targets still return true; only an exception makes this mode fail.
        return true;
    }

    private static bool Export(ParsedCliOptions options, string[] args)
    {
        // persistBackgroundSamples is false, so this short-lived view model does not keep the
        // samples it collects in the background.
        using var viewModel = App.CreateViewModel(options, args, persistBackgroundSamples: false);
        // A null path is passed on as it is, so only the formats that were given are written; the
        // last argument is a 24-hour span.
        viewModel.ExportProfileFiles(options.ExportJsonPath, options.ExportCsvPath, TimeSpan.FromHours(24));
        if (options.ExportJsonPath is not null)
        {
            Console.WriteLine(UiText.FormatStatusJsonExported(options.ExportJsonPath));
        }
        if (options.ExportCsvPath is not null)
        {
            Console.WriteLine(UiText.FormatStatusCsvExported(options.ExportCsvPath));
        }

        return true;
    }
}
