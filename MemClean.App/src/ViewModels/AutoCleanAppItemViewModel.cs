using CommunityToolkit.Mvvm.ComponentModel;

namespace MemClean.App.ViewModels;

/// <summary>One app of the auto-clean list; changing ForceKill calls back so the settings are saved.</summary>
public sealed partial class AutoCleanAppItemViewModel : ObservableObject
{
    private readonly Action? _onChanged;

    [ObservableProperty]
    private bool forceKill;

    public AutoCleanAppItemViewModel(string exeName, string displayName, bool forceKill, Action onChanged)
    {
        ExeName = exeName;
        DisplayName = displayName;
        ForceKill = forceKill;
        // Set after the initial value, so loading an item does not save the settings.
        _onChanged = onChanged;
    }

    public string ExeName { get; }

    public string DisplayName { get; }

    partial void OnForceKillChanged(bool value) => _onChanged?.Invoke();
}
