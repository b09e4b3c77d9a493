/*
 * Declares the JSON settings model, with AppSettings as the root: it holds the first-run,
 * tray-hint and startup flags, the target apps, the excluded executable names and a single
 * AutoCleanRule. Each property is bound to a fixed camelCase key through JsonPropertyName, so
 * renaming a C# property leaves the stored format unchanged.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MemClean.Core;

public sealed class AutoCleanTargetApp
{
    [JsonPropertyName("exeName")]
    public string ExeName { get; set; } = string.Empty;

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("forceKill")]
    public bool ForceKill { get; set; }
}

public sealed class AutoCleanRule
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    /// <summary>
    /// Threshold in whole percent points. Accepted as JSON number; floats truncate toward zero.
    /// </summary>
    [JsonConverter(typeof(TruncatingIntJsonConverter))]
    [JsonPropertyName("usedPercentAtLeast")]
    public int UsedPercentAtLeast { get; set; } = 85;

    [JsonPropertyName("forMinutes")]
    public int ForMinutes { get; set; } = 2;

    [JsonPropertyName("cooldownMinutes")]
    public int CooldownMinutes { get; set; } = 10;

    /// <summary>
    /// Property initializers run before deserialization fills in values, so a document that omits a
    /// key keeps these defaults: a rule with only "enabled" set still gets 85, 2, 10 and one trim
    /// action.
    /// </summary>
    [JsonPropertyName("actions")]
    public List<string> Actions { get; set; } = [CleanupActionNames.TrimWorkingSets];
}

public sealed class AppSettings
{
    [JsonPropertyName("firstRunCompleted")]
    public bool FirstRunCompleted { get; set; }

    [JsonPropertyName("autoCleanApps")]
    public List<AutoCleanTargetApp> AutoCleanApps { get; set; } = new();

    [JsonPropertyName("rule")]
    public AutoCleanRule Rule { get; set; } = new();

    [JsonPropertyName("excludedExes")]
    public List<string> ExcludedExes { get; set; } = [];

    [JsonPropertyName("trayMinimizeHintShown")]
    public bool TrayMinimizeHintShown { get; set; }

    [JsonPropertyName("runAtWindowsStartup")]
    public bool RunAtWindowsStartup { get; set; }
}
