namespace MemClean.Core;

/// <summary>Well-known cleanup trigger identifiers.</summary>
public static class CleanupTriggers
{
    /// <summary>User-initiated run.</summary>
    public const string Manual = "manual";
    /// <summary>Scheduled / automatic run.</summary>
    public const string Auto = "auto";
}
