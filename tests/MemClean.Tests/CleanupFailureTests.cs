/*
 * Checks the order of Classify's tests, how Aggregate counts and serializes, and how the failure
 * summary orders error codes.
 */
using System.Text.Json;
using MemClean.Core;

namespace MemClean.Tests;

public sealed class CleanupFailureTests
{
    /// <summary>
    /// Exit wins even over protection, and error 5 splits on admin rights.
    /// </summary>
    [Theory]
    [InlineData(87, false, false, false, CleanupFailureReason.Exited)]
    [InlineData(5, true, true, false, CleanupFailureReason.Exited)]
    [InlineData(5, false, true, false, CleanupFailureReason.ProtectedSystem)]
    [InlineData(5, false, false, false, CleanupFailureReason.NeedsAdmin)]
    [InlineData(5, false, false, true, CleanupFailureReason.AccessDenied)]
    [InlineData(31, false, false, true, CleanupFailureReason.Other)]
    public void Classify_SortsByExitThenProtectionThenAccess(int error, bool exited, bool isProtected, bool admin, CleanupFailureReason expected)
    {
        var item = CleanupFailureClassifier.Classify(error, exited, isProtected, admin);

        Assert.Equal(new CleanupFailureItem(expected, error), item);
    }

    [Fact]
    public void Aggregate_CountsRespondedAsOther_AndTalliesNonZeroCodes()
    {
        // Other ends at 4: the three Other items plus Responded, whose code 0 is not tallied.
        var breakdown = CleanupFailureClassifier.Aggregate(
        [
            new(CleanupFailureReason.NeedsAdmin, 5),
            new(CleanupFailureReason.Other, 1450),
            new(CleanupFailureReason.Other, 31),
            new(CleanupFailureReason.Other, 31),
            new(CleanupFailureReason.Responded, 0),
            new(CleanupFailureReason.Exited, 87),
        ]);

        Assert.Equal(6, breakdown.TotalFailed);
        Assert.Equal((1, 4, 1), (breakdown.NeedsAdmin, breakdown.Other, breakdown.Exited));
        Assert.Null(breakdown.ProtectedSystem);
        Assert.Null(breakdown.AccessDenied);
        // Null counts are left out, and codes come out in numeric order, 31 before 1450.
        Assert.Equal(
            """{"needsAdmin":1,"exited":1,"other":4,"otherCodes":{"31":2,"1450":1}}""",
            JsonSerializer.Serialize(breakdown));
        // With no items the Other count stays null.
        Assert.Null(CleanupFailureClassifier.Aggregate([]).Other);
    }

    [Fact]
    public void FailedCountText_ListsCodesByCountThenNumber_AndTheUnnumberedRest()
    {
        var breakdown = new CleanupFailureBreakdown
        {
            ProtectedSystem = 1,
            Other = 7,
            OtherCodes = new() { ["1450"] = 1, ["x"] = 1, ["31"] = 1, ["5"] = 2 },
        };

        // Other is 7 but the codes account for only 5, so 2 are listed without a number.
        var text = UiText.FormatFailedCountWithBreakdown(8, breakdown);

        // Codes go by count and then by number: 5, with 2, comes first, then 31 and 1450, and x
        // last.
        Assert.Equal(
            $"정리 못 한 것 8개 ({UiText.FailReasonProtectedSystem} 1 · {UiText.FailReasonOther}(오류 5) 2 · " +
            $"{UiText.FailReasonOther}(오류 31) 1 · {UiText.FailReasonOther}(오류 1450) 1 · {UiText.FailReasonOther}(오류 x) 1 · " +
            $"{UiText.FailReasonOther} 2)",
            text);
        // A code that is not a number sorts last.
        Assert.Equal(long.MaxValue, CleanupFailureBreakdownJsonConverter.ParseCodeSortKey("x"));
    }
}
