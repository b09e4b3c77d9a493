/*
 * Exercises SqliteHistoryStore against a fresh database file per test. The file is opened with a
 * +9 hour offset in the constructor and disposed before its folder is deleted. Tests write system
 * samples, process groups and cleanup records, then read them back. Retention is checked as well:
 * old raw samples are averaged per minute and expired rows are deleted.
 */
using MemClean.Core;

namespace MemClean.Tests;

public sealed class SqliteHistoryStoreTests : IDisposable
{
    private static readonly TimeSpan Offset = TimeSpan.FromHours(9);
    private static readonly DateTimeOffset Now = new(2026, 3, 1, 10, 0, 30, Offset);
    private readonly TempDirectory _dir = new();
    private readonly SqliteHistoryStore _store;

    /// <summary>
    /// Samples that are read back are expected to carry this offset, as the first test asserts.
    /// </summary>
    public SqliteHistoryStoreTests() => _store = new SqliteHistoryStore(Path.Combine(_dir.Path, "data.db"), Offset);

    /// <summary>
    /// The store is disposed first because its database file lives inside the folder that the
    /// second call deletes.
    /// </summary>
    public void Dispose()
    {
        _store.Dispose();
        _dir.Dispose();
    }

    /// <summary>
    /// Total is 16 GiB and every other field is a fixed size. The percent comes from
    /// ComputeUsedPercent, so each sample agrees with its own byte counts.
    /// </summary>
    private static SystemMemorySnapshot Sample(DateTimeOffset at, long available) =>
        new(at, 16L << 30, available, SystemMemorySnapshot.ComputeUsedPercent(16L << 30, available),
            5L << 30, 20L << 30, 3L << 30, 100L << 20, 1L << 30, 2L << 30, 300L << 20, 200L << 20);

    [Fact]
    public void SystemSample_ReadsBackEveryField()
    {
        // Setting CommitLimitBytes to null checks that a null column reads back as null rather
        // than zero, under full record equality.
        var sample = Sample(Now, 4L << 30) with { CommitLimitBytes = null };
        _store.InsertSystemSample(sample);

        var read = Assert.Single(_store.GetSystemSamples(Now.AddMinutes(-1), Now));

        Assert.Equal(sample, read);
        Assert.Equal(Offset, read.Timestamp.Offset);
    }

    [Fact]
    public void ProcessGroups_KeepsTheFiftyLargestInTheMinuteBucket()
    {
        // App i has i MiB of private bytes, so keeping the 50 largest leaves apps 11 to 60, with a
        // minimum of 11 MiB.
        var groups = Enumerable.Range(1, 60)
            .Select(i => new ProcessGroupSnapshot(Now, $"app{i}.exe", $"App {i}", 1, i << 20, (long)i << 20, 10, null))
            .ToList();

        _store.InsertProcessGroupsTop50(Now, groups);
        var read = _store.GetProcessSamples(Now.AddHours(-1), Now);

        Assert.Equal(50, read.Count);
        Assert.Equal(11L << 20, read.Min(g => g.PrivateBytes));
        // Now is 30 seconds past the minute, and every row is expected to carry the start of that
        // minute.
        Assert.All(read, g => Assert.Equal(new DateTimeOffset(2026, 3, 1, 10, 0, 0, Offset), g.Timestamp));
        Assert.All(read, g => Assert.Null(g.HandleCount));
    }

    [Fact]
    public void Cleanup_ReadsBackBreakdownAndExtra_AndTakesThe90SecondValueLater()
    {
        var breakdown = new CleanupFailureBreakdown { NeedsAdmin = 2, Other = 3, OtherCodes = new() { ["31"] = 2 } };
        var extra = new CleanupExtra { BeforeStandbyBytes = 1000, AfterStandbyBytes = 10, PurgeStandbyResult = "ok" };
        // This older cleanup is there so that limit: 1 has to return the newer record.
        _store.InsertCleanup(new CleanupRecord(Now.AddMinutes(-5), CleanupTriggers.Auto, ["trimWorkingSets"], 1, 2, 1, 4, 0));
        var id = _store.InsertCleanup(new CleanupRecord(
            Now, CleanupTriggers.Manual, ["trimWorkingSets", "purgeStandby"], 4L << 30, 5L << 30, 1L << 30,
            40, 5, "note", 16L << 30, breakdown, extra));

        // A reading taken 3 s after the actions is not the 90 s value; one at 90 s is.
        Assert.Null(CleanupAfter90sEvaluator.ResolveAvailableAfter90s(Now, Now.AddSeconds(3), 5L << 30));
        // The 6 GiB reading at 90 s is stored in its own field. The 5 GiB taken right after the
        // actions stays as AvailableAfter.
        _store.UpdateCleanupAfter90s(id, CleanupAfter90sEvaluator.ResolveAvailableAfter90s(Now, Now.AddSeconds(90), 6L << 30));
        var latest = Assert.Single(_store.GetCleanups(limit: 1));

        Assert.Equal(id, latest.Id);
        Assert.Equal(["trimWorkingSets", "purgeStandby"], latest.Actions);
        Assert.Equal((5, 2, 3), (latest.Failed, latest.FailureBreakdown!.NeedsAdmin, latest.FailureBreakdown.Other));
        // ProtectedSystem is never set, so it must read back as null rather than 0.
        Assert.Null(latest.FailureBreakdown.ProtectedSystem);
        Assert.Equal(2, latest.FailureBreakdown.OtherCodes!["31"]);
        Assert.Equal("ok", latest.Extra!.PurgeStandbyResult);
        Assert.Equal(1000, latest.Extra.BeforeStandbyBytes);
        Assert.Equal(6L << 30, latest.AvailableAfter90sBytes);
        Assert.Equal(2, _store.GetCleanups().Count);
    }

    [Fact]
    public void Retention_FoldsOldRawSamplesIntoMinuteAverages_AndDropsExpiredRows()
    {
        // This sample is 30 hours old. Its two raw rows, at 0 s and 20 s into the same minute,
        // fold into one average: (100 + 201) / 2 = 150.5, which reads back as 150.
        var oldMinute = Now.AddHours(-30);
        _store.InsertSystemSample(Sample(oldMinute.AddSeconds(-oldMinute.Second), 100));
        _store.InsertSystemSample(Sample(oldMinute.AddSeconds(-oldMinute.Second + 20), 201));
        // The 31-day-old sample and the 91-day-old cleanup are expected to be deleted. The
        // one-hour-old sample stays raw as the second row.
        _store.InsertSystemSample(Sample(Now.AddDays(-31), 50));
        _store.InsertSystemSample(Sample(Now.AddHours(-1), 70));
        _store.InsertCleanup(new CleanupRecord(Now.AddDays(-91), CleanupTriggers.Manual, [], 1, 1, 0, 0, 0));

        _store.ApplyRetention(Now);
        var rows = _store.GetSystemSamples(Now.AddDays(-40), Now);

        Assert.Equal(2, rows.Count);
        Assert.True(rows[0].IsMinuteAverage);
        Assert.Equal(150, rows[0].AvailableBytes);
        Assert.Equal(RetentionPolicy.FloorToMinuteUnixMs(oldMinute), rows[0].Timestamp.ToUnixTimeMilliseconds());
        Assert.False(rows[1].IsMinuteAverage);
        Assert.Empty(_store.GetCleanups());
    }
}
