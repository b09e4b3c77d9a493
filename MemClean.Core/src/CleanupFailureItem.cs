/*
 * Records why one cleanup step failed, with an optional Win32 error code.
 */
namespace MemClean.Core;

public sealed record CleanupFailureItem(
    CleanupFailureReason Reason,
    int Win32ErrorCode = 0);
