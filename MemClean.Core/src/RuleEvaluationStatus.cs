/*
 * Outcome of one auto-clean rule evaluation, with the cooldown and low-effect rest states behind
 * it.
 */
namespace MemClean.Core;

public sealed record RuleEvaluationStatus(
    bool ShouldTrigger,
    bool ConditionMet,
    bool IsInCooldown,
    int CooldownRemainingMinutes,
    bool IsInLowEffectRest,
    int LowEffectRestRemainingMinutes,
    string? StatusText);
