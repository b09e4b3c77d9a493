/*
 * Feeds the leak detector one series of points a minute apart per case and checks which shapes
 * count as a steady rise. It also checks the boot cut-off, how the threshold scales and the
 * 24-hour notice limit.
 */
using MemClean.Core;

namespace MemClean.Tests;

public sealed class LeakDetectorTests
{
    private static readonly DateTimeOffset Now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);
    private static readonly DateTimeOffset LongAgoBoot = Now.AddDays(-1);
    /// <summary>
    /// 8 GB gives 0.005 × 8192 = 40.96 MB, which is under the 50 MB floor, so the threshold is 50.
    /// </summary>
    private const long TotalBytes = 8L << 30;
    private const long Mb = 1 << 20;

    /// <summary>One point a minute for the last 30 minutes (the oldest, exactly 30 minutes old, falls outside).</summary>
    private static List<LeakSamplePoint> Points(Func<int, long> privateMbAtMinute) =>
        Enumerable.Range(0, 31).Select(i => new LeakSamplePoint(Now.AddMinutes(i - 30), privateMbAtMinute(i) * Mb)).ToList();

    [Fact]
    public void SteadyGrowth_IsSuspect()
    {
        var result = LeakDetector.Evaluate(Points(i => 500 + 10 * i), Now, LongAgoBoot, TotalBytes);

        Assert.True(result.IsSuspect);
        // The point exactly 30 minutes old is dropped, leaving minutes 1 to 30; memory grows from
        // 510 to 800 MB, a delta of 290.
        Assert.Equal(30, result.SampleCount);
        Assert.Equal(10, result.SlopeMbPerMinute, 6);
        Assert.Equal(1, result.RSquared, 6);
        Assert.Equal(290, result.DeltaMb, 6);
        Assert.Equal(10, result.RecentSlopeMbPerMinute, 6);
        Assert.Equal(50, result.ThresholdGMb);
    }

    [Theory]
    [InlineData("flat")]
    [InlineData("noisy")]
    [InlineData("plateau")]
    [InlineData("small")]
    public void OtherShapes_AreNotSuspect(string shape)
    {
        // Flat has no variance, so R² is 0. Noisy swings 150 MB each way around the trend, keeping
        // R² near 0.08. Plateau stops rising at minute 20, so the last 10 minutes have slope 0.
        // Small grows only 29 MB, below 50.
        Func<int, long> curve = shape switch
        {
            "flat" => _ => 500,
            "noisy" => i => 500 + 4 * i + (i % 2 == 0 ? 150 : -150),
            "plateau" => i => 500 + 20 * Math.Min(i, 20),
            _ => i => 500 + i,
        };

        var result = LeakDetector.Evaluate(Points(curve), Now, LongAgoBoot, TotalBytes);

        Assert.False(result.IsSuspect);
        if (shape == "flat")
        {
            Assert.Equal(0, result.RSquared);
        }
    }

    [Fact]
    public void PointsFromBeforeTheBoot_AreLeftOut()
    {
        var result = LeakDetector.Evaluate(Points(i => 500 + 10 * i), Now, Now.AddMinutes(-10), TotalBytes);

        Assert.False(result.IsSuspect);
        // A boot 10 minutes ago keeps minutes 20 to 30, which is 11 points, short of the 20
        // needed.
        Assert.Equal(11, result.SampleCount);
    }

    [Fact]
    public void Threshold_GrowsWithInstalledMemory()
    {
        // 64 GB is 65536 MB, and 0.5% of that, 327.68 MB, is above the floor.
        Assert.Equal(0.005 * 64 * 1024, LeakDetector.Evaluate([], Now, LongAgoBoot, 64L << 30).ThresholdGMb, 6);
    }

    [Fact]
    public void NotificationTracker_LetsOneBalloonThroughPerKeyPerDay()
    {
        var tracker = new LeakNotificationTracker();

        Assert.True(tracker.TryMarkNotified("chrome.exe", Now));
        Assert.False(tracker.TryMarkNotified("CHROME.EXE", Now.AddHours(23)));
        Assert.True(tracker.TryMarkNotified("other.exe", Now.AddHours(1)));
        // Exactly 24 hours later passes and resets the clock, so one hour after that is refused
        // again.
        Assert.True(tracker.TryMarkNotified("chrome.exe", Now.AddHours(24)));
        Assert.False(tracker.TryMarkNotified("chrome.exe", Now.AddHours(25)));
    }
}
