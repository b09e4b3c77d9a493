namespace MemClean.Core;

/// <summary>
/// The string keys naming each freeing verb.
/// </summary>
public static class CleanupActionNames
{
    /// <summary>Empty every process working set (releases RAM back to the OS).</summary>
    public const string TrimWorkingSets = "trimWorkingSets";

    /// <summary>Drop the standby page list.</summary>
    public const string PurgeStandby = "purgeStandby";

    /// <summary>Write dirty pages to disk.</summary>
    public const string FlushModified = "flushModified";

    /// <summary>Gracefully close the configured apps.</summary>
    public const string CloseApps = "closeApps";

    /// <summary>Kill the configured apps outright.</summary>
    public const string ForceCloseApps = "forceCloseApps";
}
