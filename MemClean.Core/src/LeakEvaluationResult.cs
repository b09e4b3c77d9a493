/*
 * Immutable record holding one leak evaluation's verdict, sample count, slope and delta figures;
 * the last two fields default to zero.
 */
namespace MemClean.Core;

public sealed record LeakEvaluationResult(
    bool IsSuspect,
    int SampleCount,
    double SlopeMbPerMinute,
    double RSquared,
    double DeltaMb,
    long DeltaBytes,
    double RecentSlopeMbPerMinute = 0,
    double ThresholdGMb = 0);
