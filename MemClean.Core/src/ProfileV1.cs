/*
 * Defines the JSON shape of a version-1 profile: a document with format, version, platform, app
 * and device info, a target, a time range, whole-system samples, per-process sample series and
 * cleanup records. JsonPropertyName attributes fix the short wire names, such as "t" for
 * timestamps. The extra blocks keep unknown fields in AdditionalFields through JsonExtensionData,
 * so those fields survive a read followed by a write. ResolvePrimaryMemoryBytes picks the memory
 * figure per platform using HasPssBytesProperty, which is JsonIgnore'd, so deserialization alone
 * leaves it false.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MemClean.Core;

public sealed class MemCleanProfileDocument
{
    public const string CurrentWindowsAppVersion = "0.6.0";

    /// <summary>
    /// Defaults to ProfileSerializer.ExpectedFormat, so a newly built document already carries the
    /// expected format marker.
    /// </summary>
    [JsonPropertyName("format")]
    public string Format { get; set; } = ProfileSerializer.ExpectedFormat;

    [JsonPropertyName("version")]
    public int Version { get; set; } = 1;

    [JsonPropertyName("platform")]
    public string Platform { get; set; } = "windows";

    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "full";

    [JsonPropertyName("app")]
    public ProfileAppInfo App { get; set; } = new();

    [JsonPropertyName("device")]
    public ProfileDeviceInfo Device { get; set; } = new();

    /// <summary>
    /// Unlike the other nested objects, Target starts as null. A document built with new, or JSON
    /// without "target", leaves it null despite its non-nullable type.
    /// </summary>
    [JsonPropertyName("target")]
    public ProfileTargetInfo Target { get; set; } = null!;

    [JsonPropertyName("range")]
    public ProfileTimeRange Range { get; set; } = new();

    /// <summary>
    /// There is no initializer, so a missing "createdAt" leaves default(DateTimeOffset), which is
    /// year 1 with a zero offset.
    /// </summary>
    [JsonPropertyName("createdAt")]
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>
    /// Property initializers run before deserialization, so a file without "intervalSec" reads as
    /// 2. The same applies to the other defaults in this document.
    /// </summary>
    [JsonPropertyName("intervalSec")]
    public int IntervalSec { get; set; } = 2;

    [JsonPropertyName("samples")]
    public List<ProfileSampleEntry> Samples { get; set; } = new();

    [JsonPropertyName("processes")]
    public List<ProfileProcessEntry> Processes { get; set; } = new();

    [JsonPropertyName("cleanups")]
    public List<ProfileCleanupEntry> Cleanups { get; set; } = new();
}

public sealed class ProfileTargetInfo
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = string.Empty;
}

public sealed class ProfileAppInfo
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "MemClean";

    [JsonPropertyName("version")]
    public string Version { get; set; } = "0.1.0";
}

public sealed class ProfileDeviceInfo
{
    [JsonPropertyName("os")]
    public string Os { get; set; } = string.Empty;

    [JsonPropertyName("model")]
    public string? Model { get; set; }

    [JsonPropertyName("totalBytes")]
    public long TotalBytes { get; set; }
}

public sealed class ProfileTimeRange
{
    [JsonPropertyName("from")]
    public DateTimeOffset From { get; set; }

    [JsonPropertyName("to")]
    public DateTimeOffset To { get; set; }
}

public sealed class ProfileSampleEntry
{
    [JsonPropertyName("t")]
    public DateTimeOffset Timestamp { get; set; }

    [JsonPropertyName("totalBytes")]
    public long TotalBytes { get; set; }

    [JsonPropertyName("availableBytes")]
    public long AvailableBytes { get; set; }

    [JsonPropertyName("usedPercent")]
    public double UsedPercent { get; set; }

    [JsonPropertyName("extra")]
    public ProfileWindowsSampleExtra Extra { get; set; } = new();
}

public sealed class ProfileWindowsSampleExtra
{
    [JsonPropertyName("commitBytes")]
    public long? CommitBytes { get; set; }

    [JsonPropertyName("commitLimitBytes")]
    public long? CommitLimitBytes { get; set; }

    [JsonPropertyName("standbyBytes")]
    public long? StandbyBytes { get; set; }

    [JsonPropertyName("modifiedBytes")]
    public long? ModifiedBytes { get; set; }

    [JsonPropertyName("freeZeroBytes")]
    public long? FreeZeroBytes { get; set; }

    [JsonPropertyName("systemCacheBytes")]
    public long? SystemCacheBytes { get; set; }

    /// <summary>
    /// JSON properties that match none of the named ones are collected here; when there are none,
    /// the dictionary stays null.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalFields { get; set; }
}

public sealed class ProfileProcessEntry
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("leakSuspect")]
    public bool LeakSuspect { get; set; }

    [JsonPropertyName("samples")]
    public List<ProfileProcessSampleEntry> Samples { get; set; } = new();
}

public sealed class ProfileProcessSampleExtra
{
    [JsonPropertyName("pageFaults")]
    public long? PageFaults { get; set; }

    [JsonPropertyName("handles")]
    public long? Handles { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalFields { get; set; }
}

public sealed class ProfileProcessSampleEntry
{
    [JsonPropertyName("t")]
    public DateTimeOffset Timestamp { get; set; }

    [JsonPropertyName("count")]
    public int Count { get; set; }

    /// <summary>
    /// The memory figures are nullable, so a sample that omits one keeps null rather than zero.
    /// </summary>
    [JsonPropertyName("privateBytes")]
    public long? PrivateBytes { get; set; }

    [JsonPropertyName("workingSetBytes")]
    public long? WorkingSetBytes { get; set; }

    [JsonPropertyName("pssBytes")]
    public long? PssBytes { get; set; }

    /// <summary>
    /// Nullable here, unlike the always-created Extra on system samples.
    /// </summary>
    [JsonPropertyName("extra")]
    public ProfileProcessSampleExtra? Extra { get; set; }

    /// <summary>
    /// This flag is not written to or read from JSON, so it stays false unless code sets it after
    /// deserialization.
    /// </summary>
    [JsonIgnore]
    public bool HasPssBytesProperty { get; set; }

    /// <summary>
    /// The platform is trimmed and compared case-insensitively, so " Android " matches. On android
    /// with the flag set it returns PssBytes even when that value is null, and with the flag unset
    /// it returns PrivateBytes. On other platforms it returns PrivateBytes, falling back to
    /// PssBytes only when PrivateBytes is null.
    /// </summary>
    public long? ResolvePrimaryMemoryBytes(string? platform)
    {
        if (string.Equals(platform?.Trim(), "android", StringComparison.OrdinalIgnoreCase))
        {
            return HasPssBytesProperty ? PssBytes : PrivateBytes;
        }

        return PrivateBytes ?? PssBytes;
    }
}

public sealed class ProfileCleanupEntry
{
    [JsonPropertyName("t")]
    public DateTimeOffset Timestamp { get; set; }

    /// <summary>
    /// A cleanup record without "trigger" reads as CleanupTriggers.Manual.
    /// </summary>
    [JsonPropertyName("trigger")]
    public string Trigger { get; set; } = CleanupTriggers.Manual;

    [JsonPropertyName("actions")]
    public List<string> Actions { get; set; } = new();

    [JsonPropertyName("beforeAvailableBytes")]
    public long BeforeAvailableBytes { get; set; }

    [JsonPropertyName("afterAvailableBytes")]
    public long AfterAvailableBytes { get; set; }

    [JsonPropertyName("freedBytes")]
    public long FreedBytes { get; set; }

    [JsonPropertyName("availableAfter90sBytes")]
    public long? AvailableAfter90sBytes { get; set; }

    [JsonPropertyName("targets")]
    public int Targets { get; set; }

    [JsonPropertyName("failed")]
    public int Failed { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }

    /// <summary>
    /// Both the failure breakdown and the extra block are optional and stay null when absent from
    /// the JSON.
    /// </summary>
    [JsonPropertyName("failureBreakdown")]
    public CleanupFailureBreakdown? FailureBreakdown { get; set; }

    [JsonPropertyName("extra")]
    public CleanupExtra? Extra { get; set; }
}
