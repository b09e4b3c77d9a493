/*
 * Holds timestamped memory samples; the three-argument constructor derives UsedPercent from total
 * and available bytes via SystemMemorySnapshot.ComputeUsedPercent, and LeakSamplePoint records one
 * private-byte count.
 */
namespace MemClean.Core;

public sealed record MemorySamplePoint(DateTimeOffset Timestamp, long TotalBytes, long AvailableBytes, double UsedPercent)
{
    public MemorySamplePoint(DateTimeOffset timestamp, long totalBytes, long availableBytes)
        : this(timestamp, totalBytes, availableBytes, SystemMemorySnapshot.ComputeUsedPercent(totalBytes, availableBytes))
    {
    }
}

public sealed record LeakSamplePoint(DateTimeOffset Timestamp, long PrivateBytes);
