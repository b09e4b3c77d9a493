/*
 * Immutable record of system-wide memory figures at one timestamp; IsMinuteAverage is left out of
 * JSON serialization.
 */
namespace MemClean.Core;

public sealed record SystemMemorySnapshot(
    DateTimeOffset Timestamp,
    long TotalBytes,
    long AvailableBytes,
    double UsedPercent,
    long? CommitBytes,
    long? CommitLimitBytes,
    long? StandbyBytes,
    long? ModifiedBytes,
    long? FreeZeroBytes,
    long? SystemCacheBytes,
    long KernelPagedBytes = 0,
    long KernelNonPagedBytes = 0,
    [property: System.Text.Json.Serialization.JsonIgnore] bool IsMinuteAverage = false)
{
    /// <summary>
    /// Clamped at zero so available above total never gives negative usage.
    /// </summary>
    public long UsedBytes => Math.Max(0L, TotalBytes - AvailableBytes);

    public static double ComputeUsedPercent(long totalBytes, long availableBytes)
    {
        if (totalBytes <= 0)
        {
            return 0.0;
        }

        // Example: total 100 and available 120 give -20, clamped to 0, so the result is 0%.
        var usedBytes = Math.Clamp((double)(totalBytes - availableBytes), 0d, (double)totalBytes);
        return usedBytes / totalBytes * 100.0;
    }
}
