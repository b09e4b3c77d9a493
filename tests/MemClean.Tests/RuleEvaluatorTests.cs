/*
 * Checks RuleEvaluator's decision to run an automatic cleanup. It covers three parts: the
 * used-percent condition over a trailing window, a cooldown after the last cleanup, and a rest
 * after auto cleanups that freed nothing. Each sample has 100 total and 10 available, which is 90%
 * used against the rule's 80% threshold.
 */
using MemClean.Core;

namespace MemClean.Tests;

public sealed class RuleEvaluatorTests
{
    private static readonly DateTimeOffset Now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The condition needs at least 80% used for ten minutes, and the cooldown is also ten minutes.
    /// </summary>
    private static readonly AutoCleanRule Rule = new()
    {
        Enabled = true,
        UsedPercentAtLeast = 80,
        ForMinutes = 10,
        CooldownMinutes = 10,
        Actions = ["trimWorkingSets"],
    };

    /// <summary>One sample a minute through the last ten minutes, at 90% used.</summary>
    private static List<MemorySamplePoint> HighSamples() =>
        Enumerable.Range(0, 10).Select(i => new MemorySamplePoint(Now.AddMinutes(-9.5 + i), 100, 10)).ToList();

    /// <summary>
    /// Freed defaults to 0, so by default each record is a cleanup that freed nothing. The after
    /// value is the before value plus freed.
    /// </summary>
    private static CleanupRecord Cleanup(DateTimeOffset at, string trigger = CleanupTriggers.Auto, long freed = 0) =>
        new(at, trigger, ["trimWorkingSets"], 10, 10 + freed, freed, 1, 0);

    [Fact]
    public void Triggers_WhenTheWholeWindowStaysAboveTheThreshold()
    {
        var status = RuleEvaluator.Evaluate(Rule, HighSamples(), [], Now);

        Assert.True(status.ShouldTrigger);
        Assert.Null(status.StatusText);
    }

    [Fact]
    public void DoesNotTrigger_WhenOneSampleDipsOrAGapExceedsAFifthOfTheWindow()
    {
        var dipped = HighSamples();
        dipped[4] = new MemorySamplePoint(dipped[4].Timestamp, 100, 30);
        // Dropping the samples at -6.5, -5.5 and -4.5 minutes leaves a gap from -7.5 to -3.5
        // minutes. That is four minutes, more than the two-minute fifth of the ten-minute window.
        var gapped = HighSamples().Where(s => s.Timestamp < Now.AddMinutes(-7) || s.Timestamp > Now.AddMinutes(-4)).ToList();

        Assert.False(RuleEvaluator.IsConditionMet(Rule, dipped, Now));
        Assert.False(RuleEvaluator.IsConditionMet(Rule, gapped, Now));
        // Evaluated three minutes later, the newest sample is 3.5 minutes old. This again leaves
        // an uncovered stretch over two minutes.
        Assert.False(RuleEvaluator.IsConditionMet(Rule, HighSamples(), Now.AddMinutes(3)));
    }

    [Fact]
    public void Cooldown_HoldsTheRuleBack_AndSaysHowLong()
    {
        // The last cleanup was 4.5 minutes ago, leaving 5.5 minutes of cooldown. The expected 6
        // shows the remaining minutes are rounded up.
        var status = RuleEvaluator.Evaluate(Rule, HighSamples(), [Cleanup(Now.AddMinutes(-4).AddSeconds(-30))], Now);

        Assert.True(status.ConditionMet);
        Assert.False(status.ShouldTrigger);
        Assert.Equal(6, status.CooldownRemainingMinutes);
        Assert.Equal(UiText.FormatCooldownRemainingStatus(6), status.StatusText);
    }

    [Fact]
    public void LowEffectRest_FollowsThreeWeakAutoCleanups_ButNotAManualOne()
    {
        // Three auto cleanups that each freed nothing, the newest 20 minutes ago, put the rule at
        // rest. The rest status reports 40 minutes left.
        List<CleanupRecord> weak = [Cleanup(Now.AddMinutes(-60)), Cleanup(Now.AddMinutes(-40)), Cleanup(Now.AddMinutes(-20))];
        // Changing only the newest record, either to a manual cleanup or to one that freed a
        // single byte, is enough to end the rest.
        List<CleanupRecord> withManual = [weak[0], weak[1], Cleanup(Now.AddMinutes(-20), CleanupTriggers.Manual)];
        List<CleanupRecord> oneWorked = [weak[0], weak[1], Cleanup(Now.AddMinutes(-20), freed: 1)];

        var resting = RuleEvaluator.Evaluate(Rule, HighSamples(), weak, Now);

        Assert.True(resting.IsInLowEffectRest);
        Assert.False(resting.ShouldTrigger);
        Assert.Equal(UiText.FormatLowEffectRestStatus(40), resting.StatusText);
        Assert.True(RuleEvaluator.ShouldTrigger(Rule, HighSamples(), withManual, Now));
        Assert.True(RuleEvaluator.ShouldTrigger(Rule, HighSamples(), oneWorked, Now));
    }
}
