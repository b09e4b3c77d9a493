namespace MemClean.Core;

/// <summary>
/// Classifies why one process could NOT be closed during an automatic cleanup.
/// </summary>
public enum CleanupFailureReason
{
    /// <summary>A protected system process — Windows will never let us close it.</summary>
    ProtectedSystem,
    /// <summary>Access denied because it's an elevated process; closing it needs an admin session.</summary>
    NeedsAdmin,
    /// <summary>Some other access-denied failure.</summary>
    AccessDenied,
    /// <summary>The process had already exited.</summary>
    Exited,
    /// <summary>Anything else.</summary>
    Other,
    /// <summary>It could be opened for termination but did not close; counted as Other.</summary>
    Responded,
}
