/*
 * Turns one failed close or trim into a reason plus the Win32 code it came with, and folds many
 * such items into per-reason counts. Classify tests in a fixed order, so a process that is gone
 * counts as Exited even if it also looked protected or was denied access. Aggregate leaves each
 * count null until an item with that reason appears, and tallies codes only for the catch-all
 * bucket.
 */
namespace MemClean.Core;

/// <summary>Sorts a failed close or trim into a <see cref="CleanupFailureReason"/> and tallies them.</summary>
public static class CleanupFailureClassifier
{
    /// <summary>What Windows answers for a process id that no longer exists.</summary>
    public const int ERROR_INVALID_PARAMETER = 87;

    private const int ERROR_ACCESS_DENIED = 5;

    /// <summary>
    /// Error 5 with admin rights becomes AccessDenied and without them NeedsAdmin; error 31,
    /// matching none of the checks, falls to Other.
    /// </summary>
    public static CleanupFailureItem Classify(int win32Error, bool isExited, bool isHandleProtectedOrUnreadable, bool isRunningAsAdmin)
    {
        var reason = isExited || win32Error == ERROR_INVALID_PARAMETER ? CleanupFailureReason.Exited
            : isHandleProtectedOrUnreadable ? CleanupFailureReason.ProtectedSystem
            : win32Error == ERROR_ACCESS_DENIED ? (isRunningAsAdmin ? CleanupFailureReason.AccessDenied : CleanupFailureReason.NeedsAdmin)
            : CleanupFailureReason.Other;
        // The code is kept as given whatever the reason, so an Exited item can still carry 5.
        return new CleanupFailureItem(reason, win32Error);
    }

    /// <summary>Responded counts as Other; a non-zero code of an Other item is tallied in OtherCodes.</summary>
    public static CleanupFailureBreakdown Aggregate(IEnumerable<CleanupFailureItem> items)
    {
        var breakdown = new CleanupFailureBreakdown();
        foreach (var item in items)
        {
            switch (item.Reason)
            {
                case CleanupFailureReason.ProtectedSystem: breakdown.ProtectedSystem = (breakdown.ProtectedSystem ?? 0) + 1; break;
                case CleanupFailureReason.NeedsAdmin: breakdown.NeedsAdmin = (breakdown.NeedsAdmin ?? 0) + 1; break;
                case CleanupFailureReason.AccessDenied: breakdown.AccessDenied = (breakdown.AccessDenied ?? 0) + 1; break;
                case CleanupFailureReason.Exited: breakdown.Exited = (breakdown.Exited ?? 0) + 1; break;
                // Responded, and any reason without its own case, lands here.
                default:
                    breakdown.Other = (breakdown.Other ?? 0) + 1;
                    if (item.Win32ErrorCode != 0)
                    {
                        // Created on first use, so the dictionary stays null when no Other item
                        // has a non-zero code.
                        breakdown.OtherCodes ??= new Dictionary<string, int>(StringComparer.Ordinal);
                        var code = item.Win32ErrorCode.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        breakdown.OtherCodes[code] = breakdown.OtherCodes.GetValueOrDefault(code) + 1;
                    }
                    break;
            }
        }

        return breakdown;
    }
}
