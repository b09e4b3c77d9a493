/*
 * Turns an on/off startup choice into a command line kept under the fixed key "MemClean" in an
 * IStartupRegistrationStore. The fake store keeps those entries in memory, and Entries lets a
 * caller inspect exactly what was registered.
 */
namespace MemClean.Core;

public sealed class FakeStartupRegistrationStore : IStartupRegistrationStore
{
    /// <summary>
    /// Keys are case-insensitive, so "memclean" and "MemClean" refer to the same entry.
    /// </summary>
    private readonly Dictionary<string, string> _entries = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyDictionary<string, string> Entries => _entries;

    public bool IsRegistered(string appKey) => _entries.ContainsKey(appKey);

    public void Register(string appKey, string commandLine) => _entries[appKey] = commandLine;

    public void Unregister(string appKey) => _entries.Remove(appKey);
}

public sealed class StartupRegistrationService
{
    public const string RegistryValueName = "MemClean";

    private readonly IStartupRegistrationStore _store;

    public StartupRegistrationService(IStartupRegistrationStore store) =>
        _store = store ?? throw new ArgumentNullException(nameof(store));

    public bool IsEnabled() => _store.IsRegistered(RegistryValueName);

    public void SetEnabled(bool enabled, string executablePath, string? customDataDir = null)
    {
        if (!enabled)
        {
            // Disabling removes the entry and ignores the path arguments.
            _store.Unregister(RegistryValueName);
            return;
        }

        // Example: with path C:\Apps\mc.exe and no data dir, this gives "C:\Apps\mc.exe"
        // --minimized. A whitespace-only data dir counts as none, and the quotes keep paths with
        // spaces as single arguments.
        var command = string.IsNullOrWhiteSpace(customDataDir)
            ? $"\"{executablePath}\" --minimized"
            : $"\"{executablePath}\" --data \"{customDataDir}\" --minimized";

        _store.Register(RegistryValueName, command);
    }
}
