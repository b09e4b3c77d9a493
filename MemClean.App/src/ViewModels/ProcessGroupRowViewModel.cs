/*
 * An immutable row for one executable's instances: the totals, flags and PIDs are set once through
 * init. The grid texts are computed from them on every read, using CapacityFormatter for sizes and
 * UiText for labels. In StatusText the first matching flag wins, checked in this order: leak
 * suspect, excluded, skip reason, auto-clean target, normal.
 */
using MemClean.Core;

namespace MemClean.App.ViewModels;

/// <summary>One program (all instances of one executable) in the processes grid.</summary>
public sealed class ProcessGroupRowViewModel
{
    public string Key { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public int Count { get; init; }

    public long WorkingSetBytes { get; init; }

    public long PrivateBytes { get; init; }

    /// <summary>Null while the 30-minute baseline is still being collected.</summary>
    public long? Delta30MinBytes { get; init; }

    public bool IsLeakSuspect { get; init; }

    public bool IsExcluded { get; init; }

    public bool IsAutoCleanTarget { get; init; }

    public bool IsProtectedFromClose { get; init; }

    public string? TrimSkipReason { get; init; }

    public string? SampleExecutablePath { get; init; }

    /// <summary>
    /// Defaults to an empty list, never null, when no PIDs are given.
    /// </summary>
    public IReadOnlyList<int> Pids { get; init; } = [];

    /// <summary>
    /// Any non-null skip reason blocks a trim, even one with no text.
    /// </summary>
    public bool CanTrim => TrimSkipReason is null;

    public string WorkingSetText => CapacityFormatter.FormatBytes(WorkingSetBytes);

    public string PrivateBytesText => CapacityFormatter.FormatBytes(PrivateBytes);

    /// <summary>
    /// With a baseline the delta is shown with its sign; without one, the collecting text is shown.
    /// </summary>
    public string Delta30MinText => Delta30MinBytes is { } delta
        ? CapacityFormatter.FormatBytesSignedDelta(delta)
        : UiText.DeltaCollecting;

    /// <summary>The strings StatusBadgeBackgroundConverter and its foreground twin match.</summary>
    public string StatusText =>
        IsLeakSuspect ? UiText.StatusLeakSuspect
        : IsExcluded ? UiText.StatusExcluded
        : TrimSkipReason is not null ? UiText.FormatDoNotCleanReason(TrimSkipReason)
        : IsAutoCleanTarget ? UiText.StatusAutoCleanTarget
        : UiText.StatusNormal;
}
