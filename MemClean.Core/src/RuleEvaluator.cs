/*
 * Decides whether an auto-clean rule should fire from memory samples and past cleanup records.
 * Evaluate keeps only valid samples not later than now, sorts them, and tests the usage condition
 * through EvaluateConditionOnSortedValid. It then checks the cooldown since the newest cleanup and
 * a rest period after three consecutive weak automatic cleanups. A trigger needs an enabled rule,
 * a met condition and neither block. ShouldTrigger and IsConditionMet reuse the same filtering and
 * condition logic.
 */
namespace MemClean.Core;

public static class RuleEvaluator
{
    /// <summary>
    /// With ForMinutes at zero or below, only the newest sample is tested, and only if it is newer
    /// than this many seconds.
    /// </summary>
    public const int ZeroDurationMaxAgeSeconds = 120;
    /// <summary>
    /// The rest starts when the three newest cleanups are all automatic and each freed less than
    /// 0.5% of total memory; it lasts LowEffectRestMinutes from the newest of the three.
    /// </summary>
    public const int LowEffectConsecutiveAutoCount = 3;
    public const int LowEffectRestMinutes = 60;

    public static bool IsValidSample(MemorySamplePoint sample)
    {
        // Samples failing this check are excluded from every condition and from the total used by
        // the low-effect test.
        return sample.TotalBytes > 0
            && sample.AvailableBytes >= 0
            && sample.AvailableBytes <= sample.TotalBytes;
    }

    public static bool IsSampleAtOrAboveThreshold(MemorySamplePoint sample, int usedPercentAtLeast)
    {
        if (!IsValidSample(sample))
        {
            return false;
        }

        // Int128 keeps the multiplications from overflowing, and comparing used × 100 against
        // percent × total avoids division rounding. For total 16,000 and available 4,000, used ×
        // 100 is 1,200,000; at 75% the requirement is 1,200,000, which passes, while 76% needs
        // 1,216,000 and fails.
        var used = (Int128)(sample.TotalBytes - sample.AvailableBytes);
        var required = (Int128)usedPercentAtLeast * sample.TotalBytes;
        return used * 100 >= required;
    }

    public static bool ShouldTrigger(
        AutoCleanRule rule,
        IReadOnlyList<MemorySamplePoint> samples,
        IReadOnlyList<CleanupRecord> cleanups,
        DateTimeOffset now)
    {
        return Evaluate(rule, samples, cleanups, now).ShouldTrigger;
    }

    public static RuleEvaluationStatus Evaluate(
        AutoCleanRule rule,
        IReadOnlyList<MemorySamplePoint> samples,
        IReadOnlyList<CleanupRecord> cleanups,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(rule);
        ArgumentNullException.ThrowIfNull(samples);
        ArgumentNullException.ThrowIfNull(cleanups);

        // Future samples are ignored, and sorting puts the newest sample last for latestSample and
        // the gap checks.
        var validUpToNow = new List<MemorySamplePoint>(samples.Count);
        for (var i = 0; i < samples.Count; i++)
        {
            var sample = samples[i];
            if (IsValidSample(sample) && sample.Timestamp <= now)
            {
                validUpToNow.Add(sample);
            }
        }

        validUpToNow.Sort((a, b) => a.Timestamp.CompareTo(b.Timestamp));

        var latestSample = validUpToNow.Count > 0 ? validUpToNow[^1] : null;
        var conditionMet = EvaluateConditionOnSortedValid(rule, validUpToNow, now);

        // Cooldown from latest record.
        var isInCooldown = false;
        var cooldownRemainingMinutes = 0;
        if (cleanups.Count > 0)
        {
            // Cleanups need not be sorted; the >= comparison makes a later entry win a timestamp
            // tie.
            var latestRecord = cleanups[0];
            for (var i = 1; i < cleanups.Count; i++)
            {
                if (cleanups[i].Timestamp >= latestRecord.Timestamp)
                {
                    latestRecord = cleanups[i];
                }
            }

            var cooldown = TimeSpan.FromMinutes(rule.CooldownMinutes);
            if (latestRecord.Timestamp > now)
            {
                // Future timestamp blocks until it is in the past by cooldown.
                isInCooldown = true;
                // A record 5 minutes in the future with a 30-minute cooldown gives 35 minutes
                // remaining.
                cooldownRemainingMinutes = ComputeCeilingMinutes(latestRecord.Timestamp - now + cooldown);
            }
            else
            {
                var elapsed = now - latestRecord.Timestamp;
                if (elapsed < cooldown)
                {
                    isInCooldown = true;
                    // With a 30-minute cooldown and 12.5 minutes elapsed, 17.5 minutes remain,
                    // reported as 18.
                    cooldownRemainingMinutes = ComputeCeilingMinutes(cooldown - elapsed);
                }
            }
        }

        // Low-effect check.
        var isInLowEffectRest = false;
        var lowEffectRestRemainingMinutes = 0;
        // A valid sample is required because its TotalBytes is the base of the 0.5% test; without
        // one, no rest applies.
        if (cleanups.Count >= LowEffectConsecutiveAutoCount && latestSample is not null)
        {
            // OrderBy is stable, so tied timestamps keep their input order when the last three are
            // chosen.
            var recent = cleanups.OrderBy(c => c.Timestamp).ToList();
            var last3 = recent.GetRange(recent.Count - LowEffectConsecutiveAutoCount, LowEffectConsecutiveAutoCount);
            var allAuto = last3.All(c => string.Equals(c.Trigger, CleanupTriggers.Auto, StringComparison.OrdinalIgnoreCase));
            // freed × 200 < total means freed < 0.5% of total. With 17,179,869,184 total bytes,
            // freeing 80,000,000 bytes gives 16,000,000,000, which counts as low effect.
            var allBelowHalfPercent = last3.All(c => (Int128)c.FreedBytes * 200 < latestSample.TotalBytes);

            if (allAuto && allBelowHalfPercent)
            {
                var restWindow = TimeSpan.FromMinutes(LowEffectRestMinutes);
                var latestOfLast3 = last3[^1];
                if (latestOfLast3.Timestamp > now)
                {
                    isInLowEffectRest = true;
                    lowEffectRestRemainingMinutes = ComputeCeilingMinutes(latestOfLast3.Timestamp - now + restWindow);
                }
                else
                {
                    var elapsed = now - latestOfLast3.Timestamp;
                    if (elapsed < restWindow)
                    {
                        isInLowEffectRest = true;
                        lowEffectRestRemainingMinutes = ComputeCeilingMinutes(restWindow - elapsed);
                    }
                }
            }
        }

        string? statusText = null;
        // Low-effect rest text wins over cooldown text when both apply, and a disabled rule gets
        // no text.
        if (rule.Enabled)
        {
            if (isInLowEffectRest)
            {
                statusText = UiText.FormatLowEffectRestStatus(lowEffectRestRemainingMinutes);
            }
            else if (isInCooldown)
            {
                statusText = UiText.FormatCooldownRemainingStatus(cooldownRemainingMinutes);
            }
        }

        var shouldTrigger = rule.Enabled && conditionMet && !isInCooldown && !isInLowEffectRest;
        return new RuleEvaluationStatus(
            shouldTrigger,
            conditionMet,
            isInCooldown,
            cooldownRemainingMinutes,
            isInLowEffectRest,
            lowEffectRestRemainingMinutes,
            statusText);
    }

    public static bool IsConditionMet(AutoCleanRule rule, IReadOnlyList<MemorySamplePoint> samples, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(rule);
        ArgumentNullException.ThrowIfNull(samples);

        // Same filtering and sort as Evaluate, built with LINQ.
        var validUpToNow = samples
            .Where(s => IsValidSample(s) && s.Timestamp <= now)
            .OrderBy(s => s.Timestamp)
            .ToList();

        return EvaluateConditionOnSortedValid(rule, validUpToNow, now);
    }

    private static bool EvaluateConditionOnSortedValid(AutoCleanRule rule, List<MemorySamplePoint> validUpToNow, DateTimeOffset now)
    {
        // Zero-duration rules use only the newest sample, which must be strictly newer than now
        // minus 120 seconds.
        if (rule.ForMinutes <= 0)
        {
            if (validUpToNow.Count == 0)
            {
                return false;
            }

            var latest = validUpToNow[^1];
            var cutoff = now - TimeSpan.FromSeconds(ZeroDurationMaxAgeSeconds);
            if (latest.Timestamp <= cutoff)
            {
                return false;
            }

            return IsSampleAtOrAboveThreshold(latest, rule.UsedPercentAtLeast);
        }

        var window = TimeSpan.FromMinutes(rule.ForMinutes);
        // The window is (now − ForMinutes, now]: a sample exactly at the start is excluded, and
        // any sample in the window below the threshold fails the rule at once.
        var windowStart = now - window;
        var validInClosedWindow = new List<MemorySamplePoint>(validUpToNow.Count);

        for (var i = 0; i < validUpToNow.Count; i++)
        {
            var s = validUpToNow[i];
            if (s.Timestamp <= windowStart || s.Timestamp > now)
            {
                continue;
            }

            if (!IsSampleAtOrAboveThreshold(s, rule.UsedPercentAtLeast))
            {
                return false;
            }

            validInClosedWindow.Add(s);
        }

        if (validInClosedWindow.Count == 0)
        {
            return false;
        }

        // Every gap, from window start to first sample, between samples, and from last sample to
        // now, must be at most one fifth of the window. For a 10-minute window the largest allowed
        // gap is 2 minutes, so a 2 min 1 s gap fails.
        var windowTicks = (Int128)window.Ticks;

        // First gap: window start to first sample.
        if ((Int128)(validInClosedWindow[0].Timestamp - windowStart).Ticks * 5 > windowTicks)
        {
            return false;
        }

        // Between consecutive samples.
        for (var i = 1; i < validInClosedWindow.Count; i++)
        {
            if ((Int128)(validInClosedWindow[i].Timestamp - validInClosedWindow[i - 1].Timestamp).Ticks * 5 > windowTicks)
            {
                return false;
            }
        }

        // Last sample to now gap.
        if ((Int128)(now - validInClosedWindow[^1].Timestamp).Ticks * 5 > windowTicks)
        {
            return false;
        }

        return true;
    }

    private static int ComputeCeilingMinutes(TimeSpan remaining)
    {
        // Any positive remainder rounds up to whole minutes, so 10 seconds reports 1; zero or
        // negative reports 0.
        if (remaining <= TimeSpan.Zero) return 0;
        return Math.Max(1, (int)Math.Ceiling(remaining.TotalSeconds / 60.0));
    }
}
