namespace MemClean.Core;

/// <summary>
/// The "steadily rising for 30 minutes" check: a least-squares line of private MB over minutes
/// through the last 30 minutes of one program's points.
/// </summary>
public static class LeakDetector
{
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(30);
    public static readonly TimeSpan MinimumSpan = TimeSpan.FromMinutes(25);
    public static readonly TimeSpan RecentWindow = TimeSpan.FromMinutes(10);
    public const int MinimumSamples = 20;
    public const double MinimumRSquared = 0.9;
    public const double MinimumThresholdMb = 50;
    public const double ThresholdFractionOfTotal = 0.005;

    private const double BytesPerMb = 1_048_576.0;

    /// <summary>When the OS started: now less the time since boot.</summary>
    public static DateTimeOffset GetCurrentBootTime(DateTimeOffset now)
        => now - TimeSpan.FromMilliseconds(Environment.TickCount64);

    public static LeakEvaluationResult Evaluate(IReadOnlyList<LeakSamplePoint> samples, DateTimeOffset now, DateTimeOffset bootTime, long totalBytes)
    {
        var windowStart = now - Window;
        // Points from before this boot belong to another run of the program and are left out.
        var points = samples
            .Where(p => p.Timestamp > windowStart && p.Timestamp <= now && p.Timestamp >= bootTime)
            .OrderBy(p => p.Timestamp)
            .ToList();

        var thresholdMb = Math.Max(MinimumThresholdMb, totalBytes * ThresholdFractionOfTotal / BytesPerMb);
        if (points.Count == 0)
        {
            return new LeakEvaluationResult(false, 0, 0, 0, 0, 0, 0, thresholdMb);
        }

        var (slope, rSquared) = FitLine(points);
        var deltaBytes = points[^1].PrivateBytes - points[0].PrivateBytes;
        var deltaMb = deltaBytes / BytesPerMb;
        var recentStart = points[^1].Timestamp - RecentWindow;
        var (recentSlope, _) = FitLine(points.Where(p => p.Timestamp >= recentStart).ToList());

        var isSuspect = points.Count >= MinimumSamples
            && points[^1].Timestamp - points[0].Timestamp >= MinimumSpan
            && slope > 0
            && rSquared >= MinimumRSquared
            && deltaMb >= thresholdMb
            && recentSlope > 0;

        return new LeakEvaluationResult(isSuspect, points.Count, slope, rSquared, deltaMb, deltaBytes, recentSlope, thresholdMb);
    }

    /// <summary>Slope in MB per minute and R²; both 0 when x or y does not vary.</summary>
    private static (double slope, double rSquared) FitLine(IReadOnlyList<LeakSamplePoint> points)
    {
        if (points.Count < 2)
        {
            return (0, 0);
        }

        var origin = points[0].Timestamp;
        var xs = points.Select(p => (p.Timestamp - origin).TotalMinutes).ToList();
        var ys = points.Select(p => p.PrivateBytes / BytesPerMb).ToList();
        var meanX = xs.Average();
        var meanY = ys.Average();
        double sxx = 0, sxy = 0, syy = 0;
        for (var i = 0; i < xs.Count; i++)
        {
            sxx += (xs[i] - meanX) * (xs[i] - meanX);
            sxy += (xs[i] - meanX) * (ys[i] - meanY);
            syy += (ys[i] - meanY) * (ys[i] - meanY);
        }

        if (sxx <= 0)
        {
            return (0, 0);
        }

        var slope = sxy / sxx;
        var rSquared = syy <= 0 ? 0 : sxy * sxy / (sxx * syy);
        return (slope, rSquared);
    }
}
