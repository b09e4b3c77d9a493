/*
 * Immutable record of a set of processes at one moment, with count, byte sizes, optional counters
 * and pids.
 */
namespace MemClean.Core;

public sealed record ProcessGroupSnapshot(
    DateTimeOffset Timestamp,
    string Key,
    string Name,
    int Count,
    long WorkingSetBytes,
    long PrivateBytes,
    long? PageFaultCount = null,
    long? HandleCount = null,
    string? SampleExecutablePath = null,
    IReadOnlyList<int>? Pids = null);
