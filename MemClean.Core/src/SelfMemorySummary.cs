namespace MemClean.Core;

/// <summary>
/// Private byte counts for tray and optional worker, plus a total and a running flag.
/// </summary>
public sealed record SelfMemorySummary(
    long TrayPrivateBytes,
    long? WorkerPrivateBytes,
    long TotalPrivateBytes,
    bool IsWorkerRunning);
