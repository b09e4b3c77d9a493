/*
 * Keeps per-user autostart entries as named string values under the current user's Run key.
 * Registering creates the key when it is absent. When the key is missing, lookups report false and
 * removal returns early.
 */
using Microsoft.Win32;
using MemClean.Core;

namespace MemClean.Windows;

public sealed class RegistryStartupRegistrationStore : IStartupRegistrationStore
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public bool IsRegistered(string appKey)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
        // A value stored under this name that is not a string casts to null here and counts as not
        // registered.
        var value = key?.GetValue(appKey) as string;
        return value is not null && !string.IsNullOrWhiteSpace(value);
    }

    public void Register(string appKey, string commandLine)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true)
                        ?? Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
        key.SetValue(appKey, commandLine, RegistryValueKind.String);
    }

    public void Unregister(string appKey)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        if (key is null) return;
        key.DeleteValue(appKey, throwOnMissingValue: false);
    }
}
