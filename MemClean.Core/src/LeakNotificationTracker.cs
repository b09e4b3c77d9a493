/*
 * Lets a leak notice through at most once per 24 hours for each key, ignores case in the key, and
 * remembers when each key last got through.
 */
namespace MemClean.Core;

/// <summary>Lets one leak balloon through per program (case-insensitive key) per 24 hours.</summary>
public sealed class LeakNotificationTracker
{
    public static readonly TimeSpan RenotifyAfter = TimeSpan.FromHours(24);

    private readonly Dictionary<string, DateTimeOffset> _lastNotified = new(StringComparer.OrdinalIgnoreCase);

    public bool TryMarkNotified(string key, DateTimeOffset now)
    {
        // A refused call leaves the stored time unchanged.
        if (_lastNotified.TryGetValue(key, out var last) && now - last < RenotifyAfter)
        {
            return false;
        }

        _lastNotified[key] = now;
        return true;
    }
}
