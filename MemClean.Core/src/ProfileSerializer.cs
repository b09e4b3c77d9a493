/*
 * Builds, writes and reads MemClean profile files. `BuildWindowsProfile` turns system, process and
 * cleanup snapshots into a time-ordered document and marks each process with a leak verdict.
 * `SerializeJson` and the save methods write that document, or a CSV of system samples, as UTF-8
 * without a byte order mark. `TryParseProfile` checks the format marker and version on a raw
 * `JsonDocument`, then deserializes with the same options used for writing. It fills null
 * collections and notes which process samples carried a `pssBytes` key. `DeserializeJson` and
 * `TryLoadProfileFromFile` wrap it for throwing and file-based callers, and the file-name helpers
 * build timestamped names and find a free path.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MemClean.Core;

public static class ProfileSerializer
{
    /// <summary>
    /// `TryParseProfile` requires both values exactly: the format string compared ordinally and the
    /// version as an integer equal to this constant.
    /// </summary>
    public const string ExpectedFormat = "memclean-profile";
    public const int SupportedVersion = 1;

    /// <summary>
    /// One options instance is shared by writing and reading, so the date converter and other
    /// settings match on both sides.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = CreateOptions();

    private static JsonSerializerOptions CreateOptions()
    {
        // With `JsonIgnoreCondition.Never`, null members are written as explicit nulls rather than
        // dropped, for example the Windows `PssBytes` value of null.
        return new JsonSerializerOptions
        {
            WriteIndented = true,
            IndentSize = 2,
            DefaultIgnoreCondition = JsonIgnoreCondition.Never,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Converters =
            {
                new IsoDateTimeOffsetConverter()
            }
        };
    }

    /// <summary>
    /// 상세 파일명에 넣기 전에 앱 키에서 파일명에 쓸 수 없는 문자(및 / \)를 _로 바꿉니다.
    /// 비어 있으면 "unknown"을 돌려줍니다.
    /// </summary>
    public static string SanitizeExeKeyForFileName(string exeKey)
    {
        if (string.IsNullOrWhiteSpace(exeKey))
            return "unknown";

        // On Unix the invalid-name set holds only '/' and the null character, so both slashes are
        // added to keep names the same on every OS.
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        invalid.Add('/');
        invalid.Add('\\');

        var sb = new StringBuilder(exeKey.Length);
        // The key is trimmed before mapping; for example "  a/b " becomes "a_b".
        foreach (var ch in exeKey.Trim())
        {
            sb.Append(invalid.Contains(ch) ? '_' : ch);
        }

        var result = sb.ToString();
        return string.IsNullOrWhiteSpace(result) ? "unknown" : result;
    }

    public static string BuildDefaultFileName(string platform, DateTimeOffset createdAt, string extension = "json")
    {
        // The fixed 24-hour pattern with invariant culture keeps digits unlocalized; `TrimStart`
        // lets both "csv" and ".csv" produce a single dot.
        var ts = createdAt.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        return $"memclean-{platform}-{ts}.{extension.TrimStart('.')}";
    }

    public static string BuildDetailFileName(string targetKey, DateTimeOffset createdAt)
    {
        var ts = createdAt.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        // The target key is sanitized because it can hold characters illegal in file names, while
        // the timestamp pattern cannot.
        var safeKey = SanitizeExeKeyForFileName(targetKey);
        return $"memclean-windows-detail-{safeKey}-{ts}.json";
    }

    /// <summary>
    /// 저장 경로가 이미 있으면 memclean-windows-detail-...-YYYYMMDD-HHmmss-2.json 순으로 충돌을 피합니다
    /// (같은 초에 두 파일이 나오면 경합 시 덮어쓸 수 있어 호출부는 저장 직전에 다시 확정하는 것이 안전합니다).
    /// </summary>
    public static string EnsureNonCollidingFilePath(string desiredFilePath)
    {
        // Resolving to a full path makes the result absolute even when the first candidate is
        // already free.
        var full = Path.GetFullPath(desiredFilePath);
        if (!File.Exists(full))
            return full;

        var dir = Path.GetDirectoryName(full) ?? string.Empty;
        var stem = Path.GetFileNameWithoutExtension(full);
        var ext = Path.GetExtension(full);
        // Numbering starts at 2: if report.json and report-2.json exist, the loop returns
        // report-3.json; it ends only when a free name is found.
        var n = 2;
        while (true)
        {
            var candidate = Path.Combine(dir, $"{stem}-{n}{ext}");
            if (!File.Exists(candidate))
                return candidate;
            n++;
        }
    }

    /// <summary>저장 폴더와 표준 파일명을 합친 뒤 비충돌 전체 경로를 맞춥니다.</summary>
    public static string ResolveNonCollidingFilePath(string directory, string baseFileName)
        => EnsureNonCollidingFilePath(Path.Combine(directory, baseFileName));

    public static MemCleanProfileDocument BuildWindowsProfile(
        string? deviceModel,
        string osDescription,
        long totalBytes,
        DateTimeOffset createdAt,
        int intervalSec,
        IReadOnlyList<SystemMemorySnapshot> systemSamples,
        IReadOnlyList<ProcessGroupSnapshot> processSamples,
        IReadOnlyList<CleanupRecord> cleanups,
        DateTimeOffset bootTime,
        string appVersion = MemCleanProfileDocument.CurrentWindowsAppVersion,
        string mode = "full",
        string? detailTargetKey = null)
    {
        // Detail mode needs both a case-insensitive "detail" mode and a non-blank key; otherwise
        // the document is full and keeps every process sample.
        var isDetail = string.Equals(mode, "detail", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(detailTargetKey);

        var resolvedMode = isDetail ? "detail" : "full";
        // Detail mode keeps only samples whose key equals the target ignoring case; the list may
        // be empty, giving no process entries.
        var processScope = isDetail
            ? processSamples.Where(p => string.Equals(p.Key, detailTargetKey, StringComparison.OrdinalIgnoreCase)).ToList()
            : processSamples;

        // The range spans the earliest and latest system samples; with no samples both ends fall
        // back to `createdAt`.
        var rangeFrom = systemSamples.Count > 0
            ? systemSamples.Min(static s => s.Timestamp)
            : createdAt;
        var rangeTo = systemSamples.Count > 0
            ? systemSamples.Max(static s => s.Timestamp)
            : createdAt;

        return new MemCleanProfileDocument
        {
            Format = ExpectedFormat,
            Version = SupportedVersion,
            Platform = "windows",
            Mode = resolvedMode,
            Target = isDetail ? new ProfileTargetInfo { Key = detailTargetKey! } : null,
            App = new ProfileAppInfo { Name = "MemClean", Version = appVersion },
            Device = new ProfileDeviceInfo
            {
                Model = string.IsNullOrWhiteSpace(deviceModel) ? null : deviceModel,
                Os = osDescription,
                TotalBytes = totalBytes
            },
            CreatedAt = createdAt,
            Range = new ProfileTimeRange { From = rangeFrom, To = rangeTo },
            IntervalSec = intervalSec,
            Samples = systemSamples
                .OrderBy(static s => s.Timestamp)
                .Select(s => new ProfileSampleEntry
                {
                    Timestamp = s.Timestamp,
                    TotalBytes = s.TotalBytes,
                    AvailableBytes = s.AvailableBytes,
                    UsedPercent = CapacityFormatter.TruncateUsagePercent(s.UsedPercent),
                    Extra = new ProfileWindowsSampleExtra
                    {
                        CommitBytes = s.CommitBytes,
                        CommitLimitBytes = s.CommitLimitBytes,
                        StandbyBytes = s.StandbyBytes,
                        ModifiedBytes = s.ModifiedBytes,
                        FreeZeroBytes = s.FreeZeroBytes,
                        SystemCacheBytes = s.SystemCacheBytes
                    }
                })
                .ToList(),
            Processes = processScope
                .GroupBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g =>
                {
                    // `GroupBy` never yields an empty group, so `ordered[^1]` always exists; key
                    // and name come from the newest sample of the group.
                    var ordered = g.OrderBy(static x => x.Timestamp).ToList();
                    var leakPoints = ordered
                        .Select(static x => new LeakSamplePoint(x.Timestamp, x.PrivateBytes))
                        .ToList();
                    // The evaluation time is the later of `createdAt` and the newest sample, so it
                    // never precedes the data; for example, a sample stamped after `createdAt`
                    // moves the evaluation time to that sample.
                    var leakEvaluatedAt = createdAt >= ordered[^1].Timestamp ? createdAt : ordered[^1].Timestamp;
                    // `LeakDetector` receives the private-bytes series, boot time and total
                    // memory; only its `IsSuspect` verdict is stored in the entry.
                    var leakResult = LeakDetector.Evaluate(
                        leakPoints,
                        leakEvaluatedAt,
                        bootTime,
                        totalBytes);
                    return new ProfileProcessEntry
                    {
                        Key = ordered[^1].Key,
                        Name = ordered[^1].Name,
                        LeakSuspect = leakResult.IsSuspect,
                        Samples = ordered.Select(x => new ProfileProcessSampleEntry
                        {
                            Timestamp = x.Timestamp,
                            Count = x.Count,
                            PrivateBytes = x.PrivateBytes,
                            WorkingSetBytes = x.WorkingSetBytes,
                            PssBytes = null,
                            Extra = new ProfileProcessSampleExtra
                            {
                                PageFaults = x.PageFaultCount,
                                Handles = x.HandleCount
                            }
                        }).ToList()
                    };
                })
                .OrderByDescending(p => p.Samples.Count > 0 ? p.Samples[^1].PrivateBytes ?? 0L : 0L)
                .ToList(),
            Cleanups = cleanups
                .OrderBy(static c => c.Timestamp)
                .Select(c => new ProfileCleanupEntry
                {
                    Timestamp = c.Timestamp,
                    Trigger = c.Trigger,
                    Actions = c.Actions.ToList(),
                    BeforeAvailableBytes = c.BeforeAvailableBytes,
                    AfterAvailableBytes = c.AfterAvailableBytes,
                    FreedBytes = c.FreedBytes,
                    AvailableAfter90sBytes = c.AvailableAfter90sBytes,
                    Targets = c.Targets,
                    Failed = c.Failed,
                    Note = c.Note,
                    FailureBreakdown = c.FailureBreakdown,
                    Extra = c.Extra
                })
                .ToList()
        };
    }

    public static string SerializeJson(MemCleanProfileDocument document)
    {
        // A null document throws before serialization.
        ArgumentNullException.ThrowIfNull(document);
        return JsonSerializer.Serialize(document, JsonOptions);
    }

    /// <summary>
    /// MemClean 프로필 JSON 문자열을 파싱합니다. 형식이 맞지 않으면 예외를 던집니다.
    /// UI에서는 예외 대신 실패 메시지가 필요하면 <see cref="TryParseProfile"/>을 사용하세요.
    /// </summary>
    public static MemCleanProfileDocument DeserializeJson(string json)
    {
        // `DeserializeJson` reuses the validation path and turns any failure into
        // `InvalidProfileException`, falling back to a generic code and message when none is set.
        var parsed = TryParseProfile(json);
        if (!parsed.IsSuccess || parsed.Document is null)
        {
            throw new InvalidProfileException(
                parsed.ErrorCode ?? "InvalidProfile",
                parsed.UserErrorMessage ?? UiText.ErrProfileGeneric,
                null);
        }

        return parsed.Document;
    }

    /// <summary>
    /// JSON 문자열을 파싱·검증합니다. 프로필 형식이 아니면 IsSuccess가 false이고 사용자용 메시지를 담습니다.
    /// </summary>
    public static ProfileLoadResult TryParseProfile(string json)
    {
        // Empty or whitespace input is rejected before any parsing.
        if (string.IsNullOrWhiteSpace(json))
        {
            return new ProfileLoadResult(
                false,
                null,
                UiText.ErrProfileEmpty,
                "EmptyContent");
        }

        try
        {
            // The text is parsed as a `JsonDocument` first so the root shape, format and version
            // can be checked without binding to the model; the `using` releases it when the try
            // block ends.
            using var jsonDocument = JsonDocument.Parse(json);
            var root = jsonDocument.RootElement;

            if (root.ValueKind != JsonValueKind.Object)
            {
                return new ProfileLoadResult(
                    false,
                    null,
                    UiText.ErrProfileNotObject,
                    "NotJsonObject");
            }

            // The format must be a string exactly equal to `ExpectedFormat`, case included; a
            // missing or non-string value fails the same way.
            if (!root.TryGetProperty("format", out var formatEl)
                || formatEl.ValueKind != JsonValueKind.String
                || !string.Equals(formatEl.GetString(), ExpectedFormat, StringComparison.Ordinal))
            {
                return new ProfileLoadResult(
                    false,
                    null,
                    $"이 파일은 MemClean 프로필이 아닙니다. 파일 형식이 '{ExpectedFormat}'이 아닙니다.",
                    "UnsupportedFormat");
            }

            // The version must be a JSON number that fits an int and equals `SupportedVersion`; a
            // string "1" or the number 1.5 is rejected.
            if (!root.TryGetProperty("version", out var versionEl)
                || versionEl.ValueKind != JsonValueKind.Number
                || !versionEl.TryGetInt32(out var version)
                || version != SupportedVersion)
            {
                return new ProfileLoadResult(
                    false,
                    null,
                    $"이 파일은 MemClean 프로필이 아닙니다. 지원하지 않는 프로필 버전입니다 (현재 버전 {SupportedVersion}만 지원).",
                    "UnsupportedVersion");
            }

            // A second pass binds the same text to the model with the shared options.
            MemCleanProfileDocument? doc = JsonSerializer.Deserialize<MemCleanProfileDocument>(json, JsonOptions);
            if (doc is null)
            {
                return new ProfileLoadResult(
                    false,
                    null,
                    UiText.ErrProfileNullDoc,
                    "NullDocument");
            }

            // 기본값 보정
            if (string.IsNullOrWhiteSpace(doc.Mode)) doc.Mode = "full";
            // Null sections are replaced with empty objects and lists, so callers can enumerate
            // them without null checks; "samples": null becomes an empty list.
            doc.App ??= new ProfileAppInfo();
            doc.Device ??= new ProfileDeviceInfo();
            doc.Range ??= new ProfileTimeRange();
            doc.Samples ??= new List<ProfileSampleEntry>();
            doc.Processes ??= new List<ProfileProcessEntry>();
            doc.Cleanups ??= new List<ProfileCleanupEntry>();
            foreach (var process in doc.Processes)
            {
                process.Samples ??= new List<ProfileProcessSampleEntry>();
            }

            // pssBytes(null/부재) 원본을 구분하도록, 프로세스 샘플 JSON을 별도로 순회해
            // 속성 존재 여부(HasPssBytesProperty)만 기록합니다.
            if (root.TryGetProperty("processes", out var processesEl)
                && processesEl.ValueKind == JsonValueKind.Array)
            {
                // Raw JSON entries are paired with deserialized entries by position; the index
                // guards stop when the raw array is longer than the bound list.
                var pi = 0;
                foreach (var procEl in processesEl.EnumerateArray())
                {
                    if (pi >= doc.Processes.Count) break;
                    if (procEl.ValueKind == JsonValueKind.Object
                        && procEl.TryGetProperty("samples", out var samplesEl)
                        && samplesEl.ValueKind == JsonValueKind.Array)
                    {
                        var si = 0;
                        var targetSamples = doc.Processes[pi].Samples;
                        foreach (var sampleEl in samplesEl.EnumerateArray())
                        {
                            if (si >= targetSamples.Count) break;
                            if (sampleEl.ValueKind == JsonValueKind.Object)
                            {
                                // `TryGetProperty` succeeds even when the value is null, so
                                // "pssBytes": null counts as present and only a missing key gives
                                // false.
                                targetSamples[si].HasPssBytesProperty =
                                    sampleEl.TryGetProperty("pssBytes", out _);
                            }

                            si++;
                        }
                    }

                    pi++;
                }
            }

            foreach (var cu in doc.Cleanups)
            {
                // Each cleanup's action list is also made non-null.
                cu.Actions ??= new List<string>();
            }

            return new ProfileLoadResult(true, doc, null, null);
        }
        catch (JsonException)
        {
            // A `JsonException` from either the raw parse or the model binding, such as a type
            // mismatch, maps to the invalid-JSON result; other exception types propagate.
            return new ProfileLoadResult(
                false,
                null,
                UiText.ErrProfileInvalidJson,
                "InvalidJson");
        }
    }

    /// <summary>파일 경로에서 읽어 프로필 여부만 확인합니다.</summary>
    public static ProfileLoadResult TryLoadProfileFromFile(string filePath)
    {
        // `File.Exists` also returns false for paths the caller cannot access, which are reported
        // as not found.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return new ProfileLoadResult(
                false,
                null,
                UiText.ErrProfileFileNotFound,
                "FileNotFound");
        }

        try
        {
            // Reading with UTF-8 still honors a byte order mark if the file has one.
            var text = File.ReadAllText(filePath, Encoding.UTF8);
            return TryParseProfile(text);
        }
        catch (Exception)
        {
            // Any read failure, such as a locked file or denied access, becomes a failed result
            // instead of an exception.
            return new ProfileLoadResult(
                false,
                null,
                UiText.ErrProfileReadFailed,
                "FileReadError");
        }
    }

    public static void SaveJsonToFile(MemCleanProfileDocument document, string filePath)
    {
        // The parent folder is created first, which does nothing if it exists; a bare file name
        // has no directory and skips this step.
        var dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var json = SerializeJson(document);
        // `UTF8Encoding(false)` writes no byte order mark, and an existing file at the path is
        // overwritten.
        File.WriteAllText(filePath, json, new UTF8Encoding(false));
    }

    public static string SerializeCsv(IEnumerable<SystemMemorySnapshot> samples)
    {
        ArgumentNullException.ThrowIfNull(samples);
        var sb = new StringBuilder();
        // The header fixes the column order; rows follow sorted by timestamp, whatever the input
        // order.
        sb.AppendLine("t,totalBytes,availableBytes,usedPercent");
        foreach (var s in samples.OrderBy(static x => x.Timestamp))
        {
            var t = s.Timestamp.ToString(IsoDateTimeOffsetConverter.IsoFormat, CultureInfo.InvariantCulture);
            var pct = CapacityFormatter.TruncateUsagePercent(s.UsedPercent);
            // Invariant culture keeps '.' as the decimal separator, so commas only separate
            // columns, and the truncated percent prints with one decimal digit.
            sb.AppendLine(string.Create(CultureInfo.InvariantCulture, $"{t},{s.TotalBytes},{s.AvailableBytes},{pct:0.0}"));
        }

        return sb.ToString();
    }

    public static void SaveCsvToFile(IEnumerable<SystemMemorySnapshot> samples, string filePath)
    {
        var dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var csv = SerializeCsv(samples);
        // As with JSON, the file is written as UTF-8 without a byte order mark, replacing any
        // existing file.
        File.WriteAllText(filePath, csv, new UTF8Encoding(false));
    }
}
