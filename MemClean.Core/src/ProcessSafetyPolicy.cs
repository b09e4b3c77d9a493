/*
 * Decides which processes background memory cleanup may trim or close, and builds the short reason
 * text shown when a process is skipped. Every check reduces names to an extension-less stem
 * through NormalizeExeStem and compares them case-insensitively, so "DWM.EXE", "dwm" and a full
 * path to dwm.exe all match the same entry. CanTrimWorkingSet and CanCloseProcess answer yes or
 * no, while GetTrimSkipReason and GetGroupTrimSkipReason return UiText strings for a single
 * process or a name group. The built-in sets are fixed, and the user exclusion list is passed in
 * on each call.
 */
namespace MemClean.Core;

/// <summary>
/// 백그라운드 메모리 정리(비우기·조용히 끄기) 안전 정책.
/// 윈도우 핵심 프로세스, 앱 자신, 사용자가 등록한 제외 목록은 항상 건너뜁니다.
/// 제외 목록은 UI 설정과 연결할 수 있도록 파라미터로 주입합니다.
/// </summary>
public static class ProcessSafetyPolicy
{
    /// <summary>자동 정리 대상에서 항상 제외하는 프로세스 이름(확장자 포함·제외)</summary>
    private static readonly HashSet<string> NeverCloseStems = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Idle", "Registry", "smss", "csrss", "wininit", "winlogon",
        "services", "lsass", "svchost", "fontdrvhost", "dwm", "explorer", "sihost",
        "ctfmon", "audiodg", "MsMpEng", "NisSrv", "SecurityHealthService",
        "MemCompression", "MemClean", "MemClean.App"
    };

    /// <summary>작업 집합(비우기) 대상에서도 제외하는 프로세스</summary>
    private static readonly HashSet<string> NeverTrimStems = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Idle", "Registry", "dwm", "audiodg", "MemCompression", "MemClean", "MemClean.App"
    };

    /// <summary>표시·설정 키 정규화(확장자 제거).</summary>
    public static string NormalizeExeStem(string? exeOrName)
    {
        // A blank name gives an empty stem, which IsNeverCloseProcess and CanTrimWorkingSet both
        // treat as protected.
        if (string.IsNullOrWhiteSpace(exeOrName))
        {
            return string.Empty;
        }

        // Directories are dropped, so "C:\Apps\Foo.exe" becomes "Foo". Only a trailing ".exe" is
        // removed, so "foo.dll" keeps its extension.
        var fileName = Path.GetFileName(exeOrName.Trim());
        if (fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return fileName[..^4];
        }

        return fileName;
    }

    /// <summary>
    /// WMI/클라우드 등에서 확장자가 없는 이름만 있으면
    /// "parallelswindowsservice.exe"처럼 표준 키(.exe, 소문자)로 맞춥니다.
    /// </summary>
    public static string NormalizeExeKey(string? exeOrName)
    {
        if (string.IsNullOrWhiteSpace(exeOrName))
        {
            return string.Empty;
        }

        // Examples: "Chrome" becomes "chrome.exe" and "C:\x\Chrome.EXE" becomes "chrome.exe",
        // while a bare "System" is returned unchanged with its case kept.
        var fileName = Path.GetFileName(exeOrName.Trim());
        var stem = NormalizeExeStem(fileName);
        // 기존 스키마 호환(DB에 system/idle만 저장된 경우)은 .exe를 붙이지 않습니다.
        if (NeverCloseStems.Contains(stem) && !fileName.Contains('.'))
        {
            return fileName;
        }

        if (!fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            // Any name that does not end in ".exe" is lowercased and gets ".exe" appended.
            return fileName.ToLowerInvariant() + ".exe";
        }

        return fileName.ToLowerInvariant();
    }

    /// <summary>
    /// A null or blank name counts as never-close, so an unnamed process is never closed.
    /// </summary>
    public static bool IsNeverCloseProcess(string? exeName)
    {
        var stem = NormalizeExeStem(exeName);
        return string.IsNullOrEmpty(stem) || NeverCloseStems.Contains(stem);
    }

    /// <summary>
    /// Each list entry is normalized before comparing, so the list may mix "foo", "Foo.exe" and
    /// full paths. A null list or a blank name means not excluded.
    /// </summary>
    public static bool IsExcludedByUser(string? exeName, IEnumerable<string>? userExcludedExes)
    {
        if (userExcludedExes is null || string.IsNullOrWhiteSpace(exeName))
        {
            return false;
        }

        var stem = NormalizeExeStem(exeName);
        foreach (var ex in userExcludedExes)
        {
            if (string.Equals(NormalizeExeStem(ex), stem, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public static bool CanTrimWorkingSet(
        int pid,
        string? exeName,
        int currentAppPid,
        int? foregroundPid,
        IEnumerable<string>? userExcludedExes)
    {
        // Pids 0 and 4 are the Windows Idle and System processes, so anything at or below 4 is
        // refused, as is this app's own pid.
        if (pid <= 4 || pid == currentAppPid)
        {
            return false;
        }

        if (foregroundPid.HasValue && pid == foregroundPid.Value)
        {
            return false;
        }

        // NeverTrimStems is smaller than NeverCloseStems, so processes such as explorer or svchost
        // may be trimmed even though they are never closed.
        var stem = NormalizeExeStem(exeName);
        if (string.IsNullOrEmpty(stem) || NeverTrimStems.Contains(stem))
        {
            return false;
        }

        if (IsExcludedByUser(exeName, userExcludedExes))
        {
            return false;
        }

        return true;
    }

    /// <summary>홈에서 이름 탭으로 들어갔을 때 바로 보이는 간단 문장 (건너뛴 경우만)</summary>
    public static string? GetTrimSkipReason(
        int pid,
        string? exeName,
        int currentAppPid,
        int? foregroundPid,
        IEnumerable<string>? userExcludedExes)
    {
        // The order of checks decides which reason wins. For example, this app running in the
        // foreground reports SkipReasonSelf, not the foreground reason.
        var stem = NormalizeExeStem(exeName);
        if (pid == currentAppPid
            || string.Equals(stem, "MemClean", StringComparison.OrdinalIgnoreCase)
            || string.Equals(stem, "MemClean.App", StringComparison.OrdinalIgnoreCase))
        {
            return UiText.SkipReasonSelf;
        }

        // These branches mirror the NeverTrimStems entries one by one. A stem added to that set
        // without a branch here is refused by CanTrimWorkingSet but gets a null reason.
        if (pid <= 4 || string.IsNullOrEmpty(stem)
            || string.Equals(stem, "System", StringComparison.OrdinalIgnoreCase)
            || string.Equals(stem, "Idle", StringComparison.OrdinalIgnoreCase)
            || string.Equals(stem, "Registry", StringComparison.OrdinalIgnoreCase))
        {
            return UiText.SkipReasonWindowsKernel;
        }

        if (string.Equals(stem, "dwm", StringComparison.OrdinalIgnoreCase))
        {
            return UiText.SkipReasonDwm;
        }

        if (string.Equals(stem, "audiodg", StringComparison.OrdinalIgnoreCase))
        {
            return UiText.SkipReasonAudiodg;
        }

        if (string.Equals(stem, "MemCompression", StringComparison.OrdinalIgnoreCase))
        {
            return UiText.SkipReasonMemCompression;
        }

        // For a single process the foreground check comes before the user exclusion list, while
        // the group version checks them in the reverse order.
        if (foregroundPid.HasValue && pid == foregroundPid.Value)
        {
            return UiText.SkipReasonForegroundApp;
        }

        if (IsExcludedByUser(exeName, userExcludedExes))
        {
            return UiText.SkipReasonExcludedList;
        }

        return null;
    }

    /// <summary>이름별로 모아 보여줄 때 한 번에 건너뛰는 이유</summary>
    public static string? GetGroupTrimSkipReason(
        string exeKeyOrName,
        IReadOnlyList<int> pids,
        int currentAppPid,
        int? foregroundPid,
        IEnumerable<string>? userExcludedExes)
    {
        // Name checks apply to the whole group, but pid checks require every pid to match. An
        // empty pid list never matches them, and pids [4, 1200] are not reported as kernel.
        var stem = NormalizeExeStem(exeKeyOrName);
        if (string.Equals(stem, "MemClean", StringComparison.OrdinalIgnoreCase)
            || string.Equals(stem, "MemClean.App", StringComparison.OrdinalIgnoreCase)
            || pids.Count > 0 && pids.All(p => p == currentAppPid))
        {
            return UiText.SkipReasonSelf;
        }

        if (string.IsNullOrEmpty(stem)
            || string.Equals(stem, "System", StringComparison.OrdinalIgnoreCase)
            || string.Equals(stem, "Idle", StringComparison.OrdinalIgnoreCase)
            || string.Equals(stem, "Registry", StringComparison.OrdinalIgnoreCase)
            || pids.Count > 0 && pids.All(p => p <= 4))
        {
            return UiText.SkipReasonWindowsKernel;
        }

        if (string.Equals(stem, "dwm", StringComparison.OrdinalIgnoreCase))
        {
            return UiText.SkipReasonDwm;
        }

        if (string.Equals(stem, "audiodg", StringComparison.OrdinalIgnoreCase))
        {
            return UiText.SkipReasonAudiodg;
        }

        if (string.Equals(stem, "MemCompression", StringComparison.OrdinalIgnoreCase))
        {
            return UiText.SkipReasonMemCompression;
        }

        if (IsExcludedByUser(exeKeyOrName, userExcludedExes))
        {
            return UiText.SkipReasonExcludedList;
        }

        // Only a group whose every pid is the foreground pid gets this reason. A group where just
        // one instance is in front returns null.
        if (foregroundPid.HasValue && pids.Count > 0 && pids.All(p => p == foregroundPid.Value))
        {
            return UiText.SkipReasonForegroundApp;
        }

        return null;
    }

    public static bool CanCloseProcess(
        int pid,
        string? exeName,
        int currentAppPid,
        int? foregroundPid,
        string? foregroundExeName,
        IEnumerable<string>? userExcludedExes)
    {
        if (pid <= 4 || pid == currentAppPid)
        {
            return false;
        }

        if (foregroundPid.HasValue && pid == foregroundPid.Value)
        {
            return false;
        }

        // Matching by stem also protects the other instances of the foreground app. When chrome is
        // in front, no chrome process is closed, whatever its pid.
        if (!string.IsNullOrWhiteSpace(foregroundExeName)
            && string.Equals(NormalizeExeStem(exeName), NormalizeExeStem(foregroundExeName), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // This uses the larger NeverCloseStems set and also refuses a null or blank name.
        if (IsNeverCloseProcess(exeName))
        {
            return false;
        }

        if (IsExcludedByUser(exeName, userExcludedExes))
        {
            return false;
        }

        return true;
    }
}
