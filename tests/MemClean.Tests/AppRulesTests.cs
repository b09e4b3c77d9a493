/*
 * Checks command-line parsing, the data-folder hash behind the exit event name, and the status,
 * delta and save rules of the view models, using plain objects only.
 */
using MemClean.App;
using MemClean.App.ViewModels;
using MemClean.Core;

namespace MemClean.Tests;

/// <summary>The app's plain rules; nothing here touches WPF or the Windows API.</summary>
public sealed class AppRulesTests
{
    [Fact]
    public void DataDirHash_IsTheSameForOneFolderWrittenTwoWays()
    {
        var dir = Path.Combine(Path.GetTempPath(), "MemClean");

        // Lower case and a trailing separator still give the same hash; a different folder name
        // does not.
        Assert.Equal(TrayHostLoop.ComputeDataDirHash(dir), TrayHostLoop.ComputeDataDirHash(dir.ToLowerInvariant() + Path.DirectorySeparatorChar));
        Assert.NotEqual(TrayHostLoop.ComputeDataDirHash(dir), TrayHostLoop.ComputeDataDirHash(dir + "2"));
        // The exit event name is the hash under the Local\ prefix.
        Assert.Equal($"Local\\MemClean_Exit_{TrayHostLoop.ComputeDataDirHash(dir)}", TrayHostLoop.ExitEventName(dir));
    }

    [Fact]
    public void CommandLine_PicksModesAndValues()
    {
        // An upper-case --DATA is still read. A non-number after --trim-pid and an --export-csv
        // with no value leave their options null, and the later capture flag wins.
        var options = ParsedCliOptions.Parse(
            ["--DATA", "d", "--trim-pid", "x", "--capture-ui-v02", "a", "--capture-ui-v04", "b", "--ui-worker", "--host-pid", "42", "--export-csv"]);

        Assert.Equal(Path.GetFullPath("d"), options.DataDirectory);
        Assert.Null(options.TrimPid);
        Assert.Null(options.ExportCsvPath);
        Assert.Equal(Path.GetFullPath("b"), options.CaptureUiDirectory);
        Assert.Equal("v04-", UiCapture.VersionPrefix(options));
        Assert.Equal((true, 42), (options.IsUiWorker, options.HostPid));
        // No one-shot mode is left, since neither the trim pid nor the export path was set.
        Assert.False(CommandLineModes.HasOneShotMode(options));
        Assert.Equal("", UiCapture.VersionPrefix(ParsedCliOptions.Parse(["--capture-ui", "c"])));
        Assert.True(CommandLineModes.HasOneShotMode(ParsedCliOptions.Parse(["--trim-pid", "7"])));
    }

    /// <summary>
    /// The cases follow badge order: a leak beats exclusion, exclusion beats a skip reason, and a
    /// skip reason beats auto-clean.
    /// </summary>
    [Theory]
    [InlineData(true, true, "dwm", true, UiText.StatusLeakSuspect)]
    [InlineData(false, true, "정리 제외 목록", true, UiText.StatusExcluded)]
    [InlineData(false, false, "dwm", true, "정리 안 함: dwm")]
    [InlineData(false, false, null, true, UiText.StatusAutoCleanTarget)]
    [InlineData(false, false, null, false, UiText.StatusNormal)]
    public void ProcessRowStatus_FollowsTheBadgeOrder(bool leak, bool excluded, string? skipReason, bool autoClean, string expected)
    {
        var row = new ProcessGroupRowViewModel
        {
            IsLeakSuspect = leak,
            IsExcluded = excluded,
            TrimSkipReason = skipReason,
            IsAutoCleanTarget = autoClean,
        };

        Assert.Equal(expected, row.StatusText);
        // A row can be trimmed exactly when it has no skip reason.
        Assert.Equal(skipReason is null, row.CanTrim);
    }

    [Fact]
    public void ProcessRowDelta_SaysCollectingUntilABaselineExists()
    {
        Assert.Equal(UiText.DeltaCollecting, new ProcessGroupRowViewModel().Delta30MinText);
        // 120L << 20 is 120 MB; -(3L << 29) is minus 1.5 GB, printed with a minus sign rather than
        // a hyphen.
        Assert.Equal("+120.0 MB", new ProcessGroupRowViewModel { Delta30MinBytes = 120L << 20 }.Delta30MinText);
        Assert.Equal("−1.5 GB", new ProcessGroupRowViewModel { Delta30MinBytes = -(3L << 29) }.Delta30MinText);
    }

    [Fact]
    public void AutoCleanApp_SavesOnForceKillChangeButNotWhenLoaded()
    {
        var saves = 0;
        var item = new AutoCleanAppItemViewModel("chrome.exe", "Chrome", forceKill: true, () => saves++);

        Assert.Equal(0, saves);
        item.ForceKill = false;
        Assert.Equal(1, saves);
        // Setting the same value again does not save, and the value given to the constructor never
        // did.
        item.ForceKill = false;
        Assert.Equal(1, saves);
    }
}
