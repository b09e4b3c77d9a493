/*
 * Holds the outcome of one cleanup run as an immutable record: when it ran, its trigger and action
 * names, available memory before and after, freed bytes, and target and failure counts, with
 * optional totals, a failure breakdown, extra counters and a 90-second reading. CleanupExtra
 * carries optional before and after byte counts for standby, modified, free-zero and commit
 * memory, plus two result strings. Its init-only setters let it be filled once, in an initializer
 * or by deserialization, and not changed afterwards.
 */
using System.Text.Json.Serialization;

namespace MemClean.Core;

public sealed class CleanupExtra
{
    [JsonPropertyName("beforeStandbyBytes")]
    public long?    BeforeStandbyBytes {get; init;}

    [JsonPropertyName("afterStandbyBytes")]
    public long?    AfterStandbyBytes {get; init;}

    [JsonPropertyName("beforeModifiedBytes")]
    public long?    BeforeModifiedBytes {get; init;}

    [JsonPropertyName("afterModifiedBytes")]
    public long?    AfterModifiedBytes {get; init;}

    [JsonPropertyName("beforeFreeZeroBytes")]
    public long?    BeforeFreeZeroBytes {get; init;}

    [JsonPropertyName("afterFreeZeroBytes")]
    public long?    AfterFreeZeroBytes {get; init;}

    [JsonPropertyName("beforeCommitBytes")]
    public long?    BeforeCommitBytes {get; init;}

    [JsonPropertyName("afterCommitBytes")]
    public long?    AfterCommitBytes {get; init;}

    [JsonPropertyName("purgeStandbyResult")]
    public string?  PurgeStandbyResult {get; init;}

    [JsonPropertyName("flushModifiedResult")]
    public string?  FlushModifiedResult {get; init;}
}

/// <summary>
/// Only the last six parameters have defaults, so positional callers may drop a trailing run of
/// them; the nullable ones default to null and TotalBytes to 0.
/// </summary>
public sealed record CleanupRecord(
    DateTimeOffset                          Timestamp,
    string                                  Trigger,
    IReadOnlyList<string>                   Actions,
    long                                    BeforeAvailableBytes,
    long                                    AfterAvailableBytes,
    long                                    FreedBytes,
    int                                     Targets,
    int                                     Failed,
    string?                                 Note                    = null,
    long                                    TotalBytes             = 0,
    CleanupFailureBreakdown?                FailureBreakdown       = null,
    CleanupExtra?                           Extra                  = null,
    long?                                   AvailableAfter90sBytes = null,
    long?                                   Id                     = null)
{
}
