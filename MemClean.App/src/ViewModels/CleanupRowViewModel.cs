namespace MemClean.App.ViewModels;

/// <summary>One cleanup in the history table or an opened profile's table, as display text.</summary>
public sealed class CleanupRowViewModel
{
    public string TimeText { get; init; } = string.Empty;

    public string TriggerText { get; init; } = string.Empty;

    public string ActionsText { get; init; } = string.Empty;

    public string BeforeAfterText { get; init; } = string.Empty;

    public string FreedText { get; init; } = string.Empty;

    public string FreedTooltip { get; init; } = string.Empty;

    public string TargetsFailedText { get; init; } = string.Empty;

    public string TargetsFailedTooltip { get; init; } = string.Empty;
}
