/*
 * Applies time-based retention to stored memory history. CompactSystemSamples drops system samples
 * older than the minute-average window and keeps recent raw samples and existing minute averages
 * as they are. It groups older raw samples by UTC minute and turns each group into one averaged
 * snapshot through AverageBucket and the null-aware Average helper. PruneCleanups trims cleanup
 * records to their own window. All methods are stateless and return new sorted lists.
 */
namespace MemClean.Core;

public static class RetentionPolicy
{
    public static readonly TimeSpan RawSampleRetention = TimeSpan.FromHours(24);
    public static readonly TimeSpan MinuteAverageRetention = TimeSpan.FromDays(30);
    public static readonly TimeSpan ProcessSampleRetention = TimeSpan.FromDays(7);
    public static readonly TimeSpan CleanupRetention = TimeSpan.FromDays(90);

    /// <summary>
    /// Integer division drops the sub-minute milliseconds, e.g. 1,000,059,999 ms becomes 16,667 ×
    /// 60,000 = 1,000,020,000 ms.
    /// </summary>
    public static long FloorToMinuteUnixMs(DateTimeOffset timestamp)
        => timestamp.ToUnixTimeMilliseconds() / 60_000L * 60_000L;

    /// <summary>
    /// Keeps raw samples from the minute 24 hours ago onward, folds older raw samples into one
    /// average per minute, and drops anything older than 30 days. The result is sorted by timestamp.
    /// </summary>
    public static IReadOnlyList<SystemMemorySnapshot> CompactSystemSamples(IEnumerable<SystemMemorySnapshot> samples, DateTimeOffset now, TimeSpan offset)
    {
        // Flooring makes the whole minute containing now minus 24h stay raw, so no partial minute
        // is averaged. With now at 12:34:50, the cutoff is 12:34:00 the previous day, and a sample
        // at 12:34:10 that day is kept raw.
        var rawCutoff = DateTimeOffset.FromUnixTimeMilliseconds(FloorToMinuteUnixMs(now - RawSampleRetention));
        // Not floored; only samples strictly older than exactly 30 days are dropped.
        var minuteCutoff = now - MinuteAverageRetention;
        var output = new List<SystemMemorySnapshot>();
        var oldMinuteRaw = new Dictionary<long, List<SystemMemorySnapshot>>();

        foreach (var sample in samples)
        {
            if (sample.Timestamp < minuteCutoff)
            {
                continue;
            }

            // Samples already marked as minute averages pass through unchanged, so compacting the
            // same data again does not average them a second time.
            if (sample.Timestamp >= rawCutoff || sample.IsMinuteAverage)
            {
                output.Add(sample);
                continue;
            }

            var bucket = FloorToMinuteUnixMs(sample.Timestamp);
            if (!oldMinuteRaw.TryGetValue(bucket, out var list))
            {
                list = [];
                oldMinuteRaw[bucket] = list;
            }
            list.Add(sample);
        }

        // A minute that already has an average is not rebuilt, and the old raw samples falling in
        // that minute are discarded.
        var existingBuckets = output.Where(x => x.IsMinuteAverage).Select(x => FloorToMinuteUnixMs(x.Timestamp)).ToHashSet();
        foreach (var (bucket, group) in oldMinuteRaw)
        {
            if (!existingBuckets.Contains(bucket))
            {
                output.Add(AverageBucket(bucket, group, offset));
            }
        }

        // Sorting is needed because pass-through samples come first and new averages follow in
        // dictionary order.
        return output.OrderBy(x => x.Timestamp).ToList();
    }

    /// <summary>
    /// The group must not be empty, since Enumerable.Average throws on an empty sequence;
    /// CompactSystemSamples only passes groups holding at least one sample. The timestamp is the
    /// bucket start shifted to the given offset, and nullable fields go through Average, so missing
    /// values are skipped rather than counted as zero.
    /// </summary>
    public static SystemMemorySnapshot AverageBucket(long bucketUnixMs, IReadOnlyList<SystemMemorySnapshot> group, TimeSpan offset)
    {
        var timestamp = DateTimeOffset.FromUnixTimeMilliseconds(bucketUnixMs).ToOffset(offset);
        var total = (long)Math.Round(group.Average(x => x.TotalBytes));
        var available = (long)Math.Round(group.Average(x => x.AvailableBytes));
        var used = group.Average(x => x.UsedPercent);

        return new SystemMemorySnapshot(
            timestamp,
            total,
            available,
            used,
            Average(group, x => x.CommitBytes),
            Average(group, x => x.CommitLimitBytes),
            Average(group, x => x.StandbyBytes),
            Average(group, x => x.ModifiedBytes),
            Average(group, x => x.FreeZeroBytes),
            Average(group, x => x.SystemCacheBytes),
            (long)Math.Round(group.Average(x => x.KernelPagedBytes)),
            (long)Math.Round(group.Average(x => x.KernelNonPagedBytes)),
            IsMinuteAverage: true);
    }

    public static IReadOnlyList<CleanupRecord> PruneCleanups(IEnumerable<CleanupRecord> cleanups, DateTimeOffset now)
    {
        var cutoff = now - CleanupRetention;
        // Records exactly at the cutoff are kept.
        return cleanups.Where(c => c.Timestamp >= cutoff).OrderBy(c => c.Timestamp).ToList();
    }

    /// <summary>
    /// Averages only the non-null values and returns null when every value is null. Math.Round uses
    /// round-half-to-even, so 3, null, 4 gives 7 / 2 = 3.5, which rounds to 4, while 2 and 3 give
    /// 2.5, which rounds to 2.
    /// </summary>
    internal static long? Average(IReadOnlyList<SystemMemorySnapshot> items, Func<SystemMemorySnapshot, long?> selector)
    {
        long sum = 0;
        var count = 0;
        for (int i = 0; i < items.Count; i++)
        {
            var value = selector(items[i]);
            if (value is not null)
            {
                sum += value.Value;
                count++;
            }
        }

        if (count == 0)
        {
            return null;
        }

        return (long)Math.Round((double)sum / count);
    }
}
