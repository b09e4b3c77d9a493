/*
 * Saves AppSettings as indented UTF-8 JSON in settings.json under a data directory and reads it
 * back. Load falls back to defaults when the file is missing or cannot be read or parsed. It also
 * fills null nested collections, so callers can use them without null checks.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace MemClean.Core;

public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        IndentSize = 2,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public string SettingsPath { get; }

    public SettingsStore(string dataDirectory)
    {
        Directory.CreateDirectory(dataDirectory);
        // The path is made absolute once, so a later change of working directory does not move the
        // file.
        SettingsPath = Path.Combine(Path.GetFullPath(dataDirectory), "settings.json");
    }

    public AppSettings Load()
    {
        if (!File.Exists(SettingsPath))
        {
            return new AppSettings();
        }

        try
        {
            var json = File.ReadAllText(SettingsPath, System.Text.Encoding.UTF8);
            var settings = JsonSerializer.Deserialize<AppSettings>(json, Options) ?? new AppSettings();
            settings.Rule ??= new AutoCleanRule();
            // A rule saved without actions falls back to a single working-set trim.
            settings.Rule.Actions ??= [CleanupActionNames.TrimWorkingSets];
            settings.ExcludedExes ??= [];
            settings.AutoCleanApps ??= [];
            return settings;
        }
        catch
        {
            // Any read or parse error gives fresh defaults instead of throwing, and the next Save
            // then overwrites the bad file.
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var parent = Path.GetDirectoryName(SettingsPath);

        if (!string.IsNullOrEmpty(parent))
        {
            Directory.CreateDirectory(parent);
        }

        var json = JsonSerializer.Serialize(settings, Options);
        // UTF8Encoding(false) writes the file without a byte-order mark.
        File.WriteAllText(SettingsPath, json, new System.Text.UTF8Encoding(false));
    }
}
