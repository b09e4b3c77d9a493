namespace MemClean.Core;

/// <summary>
/// Resolves "available after ~90s" metrics without faking values.
/// </summary>
public static class CleanupAfter90sEvaluator
{
    /// <summary>Target wall-clock wait after cleanup actions finish before we claim a %90 measurement.</summary>
    public static readonly TimeSpan TargetDelay = TimeSpan.FromSeconds(90);

    /// <summary>UI sampling can be delayed (scheduler / uptime). Extra elapsed time beyond target we still accept.</summary>
    public static readonly TimeSpan MaxAllowedLateSlack = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Upper bound of the accepted window: 90 s target plus 15 s slack, so readings up to 105 s
    /// after finish still count.
    /// </summary>
    public static readonly TimeSpan MaxElapsedFromFinish = TargetDelay + MaxAllowedLateSlack;

    /// <summary>
    /// Returns a measured value only when <paramref name="measuredAt"/> falls inside the acceptable window.
    /// Otherwise returns null (callers show an honest "not measured" summary).
    /// </summary>
    public static long? ResolveAvailableAfter90s(
        DateTimeOffset actionsFinishedAt,
        DateTimeOffset measuredAt,
        long measuredAvailableBytes)
    {
        // A reading taken before the 90 s target (or before the actions finished) is rejected
        // along with late ones.
        var elapsed = measuredAt - actionsFinishedAt;
        // Both ends are inclusive: exactly 90 s or exactly 105 s after finish is accepted.
        if (elapsed < TargetDelay || elapsed > MaxElapsedFromFinish) {
            return null;
        }

        // The byte count is passed through unchanged; this method only decides whether it may be
        // reported.
        return measuredAvailableBytes;
    }
}
