/*
 * An immutable row for one app or program of an opened profile: every value is set once through
 * init. The display texts default to empty strings, and LatestPrivateBytes keeps the raw byte
 * count beside them.
 */
namespace MemClean.App.ViewModels;

/// <summary>One app or program of an opened (read-only) profile, as display text.</summary>
public sealed class OpenedProfileProcessRowViewModel
{
    public string Name { get; init; } = string.Empty;

    public string Key { get; init; } = string.Empty;

    public string CountText { get; init; } = string.Empty;

    public string PrivateBytesText { get; init; } = string.Empty;

    public string PeakPrivateBytesText { get; init; } = string.Empty;

    public string WorkingSetText { get; init; } = string.Empty;

    public string SampleCountText { get; init; } = string.Empty;

    public string StatusText { get; init; } = string.Empty;

    public long LatestPrivateBytes { get; init; }
}
