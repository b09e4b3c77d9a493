/*
 * Turns recorded profile values into display text. Platform names, cleanup action codes and
 * thermal codes map to `UiText` strings or fixed labels. Unknown non-blank codes are shown as
 * written, and blank ones get a placeholder. `BuildPlatformExtraSummary` reads the extra data of
 * the newest sample and picks fields by the document's platform. The private `TryGet` helpers pull
 * typed values from the JSON dictionary of additional fields and return false on a missing key or
 * wrong kind, so absent or malformed data is left out of the summary rather than failing.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace MemClean.Core;

/// <summary>
/// JSON 프로필의 Windows· 공통 캡처 정보를 사용자 화면에 맞게 표시 문구로 바꿔 줍니다.
/// (통계 계산과 분리한 순수 포맷 헬퍼 — UI·테스트에서 재사용합니다.)
/// </summary>
public static class ProfileDisplayFormatter
{
    /// <summary>캡처 기기 종류를 일상어로.</summary>
    public static string TranslatePlatform(string? platform) => (platform?.Trim().ToLowerInvariant()) switch
    {
        "windows" => "Windows (PC)",
        "android" => UiText.PlatformAndroid,
        "ios" => "iOS",
        _ when !string.IsNullOrWhiteSpace(platform) => platform!.Trim(),
        _ => UiText.UnknownPlatform
    };

    /// <summary>기록된 정리 동작 코드를 사용자에게 보여 줄 문구로.</summary>
    public static string TranslateCleanupAction(string code) => code switch
    {
        CleanupActionNames.TrimWorkingSets => UiText.ActionTrimWorkingSets,
        CleanupActionNames.PurgeStandby => UiText.ActionPurgeStandby,
        CleanupActionNames.FlushModified => UiText.ActionFlushModified,
        CleanupActionNames.CloseApps => UiText.ActionCloseApps,
        CleanupActionNames.ForceCloseApps => UiText.ActionForceCloseApps,
        "killBackground" => UiText.ActionKillBackground,
        "shizukuKill" => UiText.ActionShizukuKill,
        "shizukuForceStop" => UiText.ActionShizukuForceStop,
        "clearOwnCache" => UiText.ActionClearOwnCache,
        _ when !string.IsNullOrWhiteSpace(code) => code,
        _ => "-"
    };

    /// <summary>기록된 발열 상태 코드를 화면에 표시할 문구로 바꿉니다.</summary>
    public static string TranslateThermalState(string? state) => state?.Trim().ToLowerInvariant() switch
    {
        "nominal" => UiText.ThermalNominal,
        "fair" => UiText.ThermalFair,
        "serious" => UiText.ThermalSerious,
        "critical" => UiText.ThermalCritical,
        _ when !string.IsNullOrWhiteSpace(state) => state!,
        _ => "-"
    };

    /// <summary>
    /// 프로필의 마지막 샘플에 담긴 플랫폼별 추가 장치 정보를 한 줄 문구로 만듭니다.
    /// 샘플이나 추가 정보가 없으면 빈 문자열을 돌려줍니다.
    /// </summary>
    public static string BuildPlatformExtraSummary(MemCleanProfileDocument doc)
    {
        // A null document throws; a document with no samples yields an empty string.
        ArgumentNullException.ThrowIfNull(doc);
        if (doc.Samples.Count == 0) return string.Empty;

        // Only the last list entry is read, which is the newest sample when the list is
        // time-ordered, as `BuildWindowsProfile` writes it.
        var last = doc.Samples[^1];
        var extra = last.Extra;
        if (extra == null) return string.Empty;

        // The platform is trimmed and lower-cased so "Windows " matches "windows"; a null platform
        // becomes empty, no case matches, and the result is an empty string.
        var platform = doc.Platform?.Trim().ToLowerInvariant() ?? string.Empty;
        var description = new List<string>();

        switch (platform)
        {
            case "windows":
                // Windows data comes from typed nullable properties, and each part is added only
                // when that property has a value.
                if (extra.CommitBytes is { } commit)
                    description.Add(UiText.ExtraCommit(CapacityFormatter.FormatBytes(commit)));
                if (extra.StandbyBytes is { } standby)
                    description.Add(UiText.ExtraStandby(CapacityFormatter.FormatBytes(standby)));
                break;

            case "android":
                // Android and iOS data live in the loose `AdditionalFields` dictionary instead, so
                // each key is checked for presence and JSON kind before use.
                if (extra.AdditionalFields is { } android)
                {
                    if (TryGetInt64(android, "cachedBytes", out var cached))
                        description.Add(UiText.ExtraCached(CapacityFormatter.FormatBytes(cached)));
                    // Swap total is shown only when positive, so a device reporting 0 swap gets no
                    // swap part.
                    if (TryGetInt64(android, "swapTotalBytes", out var swap) && swap > 0)
                        description.Add(UiText.ExtraSwapTotal(CapacityFormatter.FormatBytes(swap)));
                    // The low-memory flag adds text only when present and true; false and absent
                    // look the same.
                    if (TryGetBool(android, "lowMemory", out var low) && low)
                        description.Add(UiText.ExtraLowMemory);
                }
                break;

            case "ios":
                if (extra.AdditionalFields is { } ios)
                {
                    if (TryGetInt64(ios, "compressedBytes", out var compressed))
                        description.Add(UiText.ExtraCompressed(CapacityFormatter.FormatBytes(compressed)));
                    // The thermal code goes through `TranslateThermalState`, so "serious" becomes
                    // `UiText.ThermalSerious` and an unknown code appears as written.
                    if (TryGetString(ios, "thermalState", out var state) && !string.IsNullOrWhiteSpace(state))
                        description.Add(UiText.ExtraThermal(TranslateThermalState(state)));
                }
                break;
        }

        // Example: Windows with commit and standby both set gives "commit-part · standby-part";
        // with no parts collected the join returns an empty string.
        return string.Join(" · ", description);
    }

    private static bool TryGetInt64(Dictionary<string, JsonElement> dict, string key, out long value)
    {
        // The kind check comes first, so a numeric string such as "123" is rejected; `TryGetInt64`
        // also fails on fractional numbers and values outside the long range.
        if (dict.TryGetValue(key, out var el)
            && el.ValueKind == JsonValueKind.Number
            && el.TryGetInt64(out value))
        {
            return true;
        }

        // The out value must be set on every path; on failure it is 0 and callers ignore it
        // because the method returns false.
        value = default;
        return false;
    }

    private static bool TryGetBool(Dictionary<string, JsonElement> dict, string key, out bool value)
    {
        // `GetBoolean` throws for any other kind, so only True and False kinds are read.
        if (dict.TryGetValue(key, out var el)
            && (el.ValueKind == JsonValueKind.True || el.ValueKind == JsonValueKind.False))
        {
            value = el.GetBoolean();
            return true;
        }

        value = default;
        return false;
    }

    private static bool TryGetString(Dictionary<string, JsonElement> dict, string key, out string? value)
    {
        // A JSON null has kind Null, not String, so it returns false rather than a null string.
        if (dict.TryGetValue(key, out var el) && el.ValueKind == JsonValueKind.String)
        {
            value = el.GetString();
            return true;
        }

        value = null;
        return false;
    }
}
