/*
 * Frees physical memory on Windows by closing configured apps and trimming process working sets.
 * With administrator rights it can also flush the modified page list and purge the standby list.
 * ExecuteCleanupDetailedAsync drives a run: it takes one memory snapshot and one process list,
 * hands that list to each requested action and collects classified failures. It then waits three
 * seconds, snapshots memory again and builds a CleanupRecord from the difference. Failure
 * classification separates exited processes from protected ones by probing with a query-only
 * handle. TrimSpecificPids trims chosen pids along a narrower path whose inputs can be replaced.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using MemClean.Core;

namespace MemClean.Windows;

/// <summary>
/// Counts from TrimSpecificPids: Targets are pids that were found in the snapshot and passed the
/// safety policy, and Succeeded plus Failed always equals Targets.
/// </summary>
public sealed record SingleTrimResult(int Targets, int Succeeded, int Failed);
/// <summary>
/// Pairs the record with the moment the actions ended, which is taken before the post-run settle
/// delay rather than when the record is built.
/// </summary>
public sealed record CleanupExecutionOutcome(
    CleanupRecord Record,
    DateTimeOffset ActionsFinishedAt);

public sealed class WindowsMemoryCleaner(WindowsMemoryMonitor monitor)
{
    private readonly WindowsMemoryMonitor _monitor = monitor ?? throw new ArgumentNullException(nameof(monitor));
    /// <summary>
    /// Command codes sent through NtSetSystemInformation with SystemMemoryListInformation; each one
    /// is passed by reference with a four-byte length.
    /// </summary>
    private const int MemoryFlushModifiedList = 3;
    private const int MemoryPurgeStandbyList = 4;
    private const uint ProtectionLevelNone = 0xFFFFFFFE;
    /// <summary>
    /// Last-error value for a privilege adjustment that returned success without actually granting
    /// the privilege.
    /// </summary>
    private const int ErrorNotAllAssigned = 1300;

    public static bool IsRunningAsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Returns null when no window has focus or its owning process id reads as zero, so a zero pid
    /// never counts as a real process.
    /// </summary>
    public static int? GetForegroundProcessId()
    {
        var hwnd = NativeMethods.GetForegroundWindow();
        if (hwnd == 0) return null;
        NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
        return pid > 0 ? (int)pid : null;
    }

    /// <summary>
    /// The override parameters replace the live process snapshot, the foreground lookup and the
    /// trim call, so the filtering and counting can run without touching real processes. Pids
    /// missing from the snapshot or rejected by the safety policy are skipped without counting as
    /// failures.
    /// </summary>
    public SingleTrimResult TrimSpecificPids(
        IEnumerable<int> pids,
        IReadOnlyList<string>? userExcludedExes = null,
        IReadOnlyList<ProcessInstanceMetric>? processSnapshotOverride = null,
        int? foregroundPidOverride = null,
        Func<int, bool>? trimExecutorOverride = null)
    {
        var running = processSnapshotOverride ?? _monitor.CaptureProcessInstances(resolveDescriptions: false);
        var map = new Dictionary<int, ProcessInstanceMetric>(running.Count);
        // If the same Pid appears twice, the later entry overwrites the earlier one, so the map
        // holds one metric per pid.
        foreach (var p in running) map[p.Pid] = p;
        var currentPid = Environment.ProcessId;
        // Resolved once per call, so every pid is checked against the same foreground process.
        var foregroundPid = foregroundPidOverride ?? GetForegroundProcessId();
        Func<int, bool> trimExecutor = trimExecutorOverride ?? TryTrimProcessWorkingSet;

        var targets = 0;
        var success = 0;
        var failed = 0;
        // Duplicates are removed first. Example: pids {10, 10, 20}, where only 10 is running and
        // allowed, give Targets 1, then either Succeeded 1 or Failed 1 depending on the executor.
        foreach (var pid in pids.Distinct())
        {
            if (!map.TryGetValue(pid, out var info)) continue;
            if (!ProcessSafetyPolicy.CanTrimWorkingSet(pid, info.ExeName, currentPid, foregroundPid, userExcludedExes)) continue;
            targets++;
            if (trimExecutor(pid))
            {
                success++;
            }
            else
            {
                failed++;
            }
        }
        return new SingleTrimResult(targets, success, failed);
    }

    /// <summary>
    /// Passing isRunningAsAdmin as false only affects the failure classification, which this
    /// overload discards.
    /// </summary>
    public static bool TryTrimProcessWorkingSet(int pid) => TryTrimProcessWorkingSetDetailed(pid, isRunningAsAdmin: false).success;

    /// <summary>
    /// 프로세스 작업 집합 축소 결과를 Win32 에러 분류까지 포함해 돌려준다.
    /// 진단·실패 사유 안내용 — 성공 여부만 필요하면 위의 bool 버전을 쓴다.
    /// </summary>
    public static (bool success, CleanupFailureItem? failure) TryTrimProcessWorkingSetDetailed(int pid, bool isRunningAsAdmin)
    {
        // 프로세스 작업 집합 축소에 필요한 권한만 먼저 요청한다.
        // PROCESS_QUERY_INFORMATION, PROCESS_VM_READ가 섞인 핸들이 보호 프로세스에서 올바른
        // Win32 에러를 내는 대신 핸들 생성 자체를 막는 경우가 있었다.
        const uint desiredAccess =
            NativeMethods.PROCESS_SET_QUOTA | NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION;
        // The failure branch below returns without a handle to close; the try/finally releases the
        // handle only once this open has succeeded.
        var hProcess = NativeMethods.OpenProcess(desiredAccess, false, pid);
        if (hProcess == 0)
        {
            var openError = Marshal.GetLastWin32Error();
            if (openError == CleanupFailureClassifier.ERROR_INVALID_PARAMETER)
            {
                // 프로세스가 이미 사라졌을 때 나오는 에러이므로 종료된 것으로 분류한다.
                return (false, CleanupFailureClassifier.Classify(openError, true, false, isRunningAsAdmin));
            }
            // Any other open failure needs a separate query-only probe, because without a handle
            // neither the exit code nor the protection level can be read.
            var (isExited, isHandleProtectedOrUnreadable) = ProbeProcessProtectionAndExitState(pid);
            return (false, CleanupFailureClassifier.Classify(openError, isExited, isHandleProtectedOrUnreadable, isRunningAsAdmin));
        }
        try
        {
            // The last error is read immediately after a failed trim, before GetExitCodeProcess
            // and the protection query can overwrite it.
            if (NativeMethods.K32EmptyWorkingSet(hProcess)) return (true, null);
            var error = Marshal.GetLastWin32Error();
            // A process counts as exited only when its exit code was read and is not STILL_ACTIVE;
            // a failed read counts as still running.
            var isExited = NativeMethods.GetExitCodeProcess(hProcess, out var ec) && ec != NativeMethods.STILL_ACTIVE;
            var isHandleProtectedOrUnreadable = IsHandleProtectedOrUnreadable(hProcess);
            return (false, CleanupFailureClassifier.Classify(error, isExited, isHandleProtectedOrUnreadable, isRunningAsAdmin));
        }
        finally
        {
            NativeMethods.CloseHandle(hProcess);
        }
    }

    /// <summary>
    /// 닫기/작업 집합 축소 실패의 원인(이미 종료/보호 프로세스)을 가리기 위한 프로브.
    /// 질의 핸들을 열 때 ERROR_INVALID_PARAMETER(87)이면 프로세스가 이미 없는 것으로 보고 종료로 판정하고,
    /// 다른 에러로 질의 핸들 자체가 막히면 보호 쪽으로 기운다.
    /// 핸들을 얻으면 종료 코드와 보호 등급을 같은 핸들로 확인한다.
    /// </summary>
    private static (bool isExited, bool isHandleProtectedOrUnreadable) ProbeProcessProtectionAndExitState(int pid)
    {
        var probeHandle = NativeMethods.OpenProcess(
            NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (probeHandle == 0)
        {
            var openError = Marshal.GetLastWin32Error();
            // 프로세스가 이미 사라졌으면 종료로 본다.
            if (openError == CleanupFailureClassifier.ERROR_INVALID_PARAMETER)
            {
                return (isExited: true, isHandleProtectedOrUnreadable: false);
            }
            // 그 밖의 이유로 질의 핸들 자체가 막히면 보호 쪽으로 기운다.
            return (isExited: false, isHandleProtectedOrUnreadable: true);
        }
        try
        {
            var didGetExitCode = NativeMethods.GetExitCodeProcess(probeHandle, out var ec);
            var isExited = didGetExitCode && ec != NativeMethods.STILL_ACTIVE;
            var isHandleProtectedOrUnreadable = IsHandleProtectedOrUnreadable(probeHandle);
            return (isExited, isHandleProtectedOrUnreadable);
        }
        finally
        {
            NativeMethods.CloseHandle(probeHandle);
        }
    }

    /// <summary>
    /// 같은 핸들로 PROCESS_PROTECTION_LEVEL_INFORMATION 정보 클래스를 질의해, 보호 등급이
    /// PROTECTION_LEVEL_NONE(미보호)가 아닌지 확인한다. 실패하면(보호 프로세스는 종종 핸들 권한 자체가
    /// 막혀 있다) 보호돼 있다고 본다.
    /// </summary>
    private static bool IsHandleProtectedOrUnreadable(nint hProcess)
    {
        // The size comes from the managed struct layout, so GetProcessInformation receives a
        // length that matches the out parameter.
        var size = (uint)Marshal.SizeOf<NativeMethods.PROCESS_PROTECTION_LEVEL_INFORMATION>();
        var queried = NativeMethods.GetProcessInformation(
            hProcess,
            NativeMethods.ProcessProtectionLevelInfo,
            out var info,
            size);
        if (!queried)
        {
            return true;
        }
        return info.ProtectionLevel != ProtectionLevelNone;
    }

    public async Task<CleanupRecord> ExecuteCleanupAsync(
        string trigger,
        IReadOnlyList<string> requestedActions,
        IReadOnlyList<string>? userExcludedExes,
        IReadOnlyList<AutoCleanTargetApp> autoCleanApps,
        CancellationToken cancellationToken = default)
    {
        // Performs the same run as ExecuteCleanupDetailedAsync and drops the finish timestamp.
        return (await ExecuteCleanupDetailedAsync(
            trigger,
            requestedActions,
            userExcludedExes,
            autoCleanApps,
            cancellationToken)).Record;
    }

    public async Task<CleanupExecutionOutcome> ExecuteCleanupDetailedAsync(
        string trigger,
        IReadOnlyList<string> requestedActions,
        IReadOnlyList<string>? userExcludedExes,
        IReadOnlyList<AutoCleanTargetApp> autoCleanApps,
        CancellationToken cancellationToken = default)
    {
        // The before snapshot is taken ahead of any action, so freedBytes covers the whole run.
        // The process list captured just below is the only one closing and trimming use, so
        // processes started later in the run are not touched.
        var beforeSnap = _monitor.CaptureSystemSnapshot();
        var beforeAvail = beforeSnap.AvailableBytes;
        var totalBytes = beforeSnap.TotalBytes;
        var isAdmin = IsRunningAsAdministrator();
        var currentPid = Environment.ProcessId;
        var fgPid = GetForegroundProcessId();
        var running = _monitor.CaptureProcessInstances(false);
        // fgExe stays null when there is no foreground pid or that pid is absent from the captured
        // list.
        var fgExe = fgPid.HasValue ? running.FirstOrDefault(p => p.Pid == fgPid.Value)?.ExeName : null;

        var totalTargets = 0;
        var failureItems = new List<CleanupFailureItem>();
        var executedActions = new List<string>();
        var notes = new List<string>();

        // Closing runs before trimming, and trimming still iterates the original list; processes
        // closed here that remain in that list are attempted again and, if they fail, go through
        // the failure classification.
        if (requestedActions.Contains(CleanupActionNames.CloseApps, StringComparer.OrdinalIgnoreCase))
        {
            var (closeTargets, closeFailures, usedForceKill) = await CloseSelectedAppsAsync(
                running, autoCleanApps, currentPid, fgPid, fgExe, userExcludedExes, isAdmin, cancellationToken);
            executedActions.Add(CleanupActionNames.CloseApps);
            if (usedForceKill) executedActions.Add(CleanupActionNames.ForceCloseApps);
            totalTargets += closeTargets;
            failureItems.AddRange(closeFailures);
        }

        // Every process the safety policy allows adds one target whether or not its trim succeeds;
        // only failures that come with a classified item are recorded.
        if (requestedActions.Contains(CleanupActionNames.TrimWorkingSets, StringComparer.OrdinalIgnoreCase))
        {
            executedActions.Add(CleanupActionNames.TrimWorkingSets);
            foreach (var proc in running)
            {
                if (ProcessSafetyPolicy.CanTrimWorkingSet(proc.Pid, proc.ExeName, currentPid, fgPid, userExcludedExes))
                {
                    totalTargets++;
                    var (success, failureItem) = TryTrimProcessWorkingSetDetailed(proc.Pid, isAdmin);
                    if (!success && failureItem is not null)
                    {
                        failureItems.Add(failureItem);
                    }
                }
            }
        }

        var doFlush = requestedActions.Contains(CleanupActionNames.FlushModified, StringComparer.OrdinalIgnoreCase);
        var doStandby = requestedActions.Contains(CleanupActionNames.PurgeStandby, StringComparer.OrdinalIgnoreCase);
        string? flushModifiedResult = null;
        string? purgeStandbyResult = null;
        // Both list operations need administrator rights and the profile privilege. Without admin
        // they are skipped with a note and are not listed as executed. If the privilege cannot be
        // enabled, they are listed with the result failed.
        if (doFlush || doStandby)
        {
            if (!isAdmin) notes.Add(UiText.NoteSkippedAdminActions);
            else if (!EnableSingleProcessProfilePrivilege())
            {
                if (doFlush) { executedActions.Add(CleanupActionNames.FlushModified); flushModifiedResult = "failed"; }
                if (doStandby) { executedActions.Add(CleanupActionNames.PurgeStandby); purgeStandbyResult = "failed"; }
                notes.Add(UiText.NotePrivilegeEnableFailed);
            }
            else
            {
                // 수정된 페이지만 디스크에 반영
                if (doFlush)
                {
                    executedActions.Add(CleanupActionNames.FlushModified);
                    var flushCmd = MemoryFlushModifiedList;
                    var flushStatus = NativeMethods.NtSetSystemInformation(
                        NativeMethods.SystemMemoryListInformation,
                        ref flushCmd,
                        sizeof(uint));
                    // Zero is STATUS_SUCCESS; any other NTSTATUS, warnings included, is reported
                    // as failed.
                    flushModifiedResult = flushStatus == 0 ? "ok" : "failed";
                }

                // 재사용 캐시(대기 페이지) 비우기
                if (doStandby)
                {
                    executedActions.Add(CleanupActionNames.PurgeStandby);
                    var purgeCmd = MemoryPurgeStandbyList;
                    var purgeStatus = NativeMethods.NtSetSystemInformation(
                        NativeMethods.SystemMemoryListInformation,
                        ref purgeCmd,
                        sizeof(uint));
                    purgeStandbyResult = purgeStatus == 0 ? "ok" : "failed";
                }
            }
        }

        // When nothing ran, the requested names are recorded instead. For example, a request for
        // only FlushModified without admin rights still records FlushModified, so a non-empty
        // request never yields an empty action list.
        if (executedActions.Count == 0 && requestedActions.Count > 0)
        {
            executedActions.AddRange(requestedActions);
        }

        // 실행이 끝난 시각은 이 대기 전에 잡아 둔다 — 주기 만료의 기준은 종료/닫기부터 다음 실행까지라
        // 대기 시간을 뺀다(대기 뒤에 잡으면 다음 실행이 최소 간격만큼 늦어진다).
        var actionsFinishedAt = DateTimeOffset.Now;
        await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken); // OS 갱신 대기
        var afterSnap = _monitor.CaptureSystemSnapshot();
        var afterAvail = afterSnap.AvailableBytes;
        // This can be negative when other processes consume memory during the run. For example,
        // 2.0 GB available before and 1.9 GB after yields -0.1 GB.
        var freedBytes = afterAvail - beforeAvail;

        var breakdown = CleanupFailureClassifier.Aggregate(failureItems);
        var cleanupExtra = new CleanupExtra
        {
            BeforeStandbyBytes = beforeSnap.StandbyBytes,
            AfterStandbyBytes = afterSnap.StandbyBytes,
            BeforeModifiedBytes = beforeSnap.ModifiedBytes,
            AfterModifiedBytes = afterSnap.ModifiedBytes,
            BeforeFreeZeroBytes = beforeSnap.FreeZeroBytes,
            AfterFreeZeroBytes = afterSnap.FreeZeroBytes,
            BeforeCommitBytes = beforeSnap.CommitBytes,
            AfterCommitBytes = afterSnap.CommitBytes,
            PurgeStandbyResult = purgeStandbyResult,
            FlushModifiedResult = flushModifiedResult
        };
        // The record timestamp is taken after the settle delay, unlike actionsFinishedAt; the last
        // two arguments are left null here.
        var record = new CleanupRecord(
            DateTimeOffset.Now,
            trigger,
            executedActions,
            beforeAvail,
            afterAvail,
            freedBytes,
            totalTargets,
            breakdown.TotalFailed,
            notes.Count > 0 ? string.Join(" ", notes) : null,
            totalBytes,
            breakdown,
            cleanupExtra,
            null,
            null);
        return new CleanupExecutionOutcome(record, actionsFinishedAt);
    }

    // ── 설정된 앱 이름으로 정확한 프로세스 종료 ──────────────────

    private static async Task<(int targets, List<CleanupFailureItem> failures, bool usedForceKill)> CloseSelectedAppsAsync(
        IReadOnlyList<ProcessInstanceMetric> running,
        IReadOnlyList<AutoCleanTargetApp> configuredApps,
        int currentPid,
        int? fgPid,
        string? fgExe,
        IReadOnlyList<string>? userExcludedExes,
        bool isAdmin,
        CancellationToken cancellationToken)
    {
        // With no configured apps there are no targets and no process is touched.
        if (configuredApps.Count == 0) return (0, [], false);

        // Keys are normalized exe stems compared case-insensitively, and empty stems are dropped.
        // When two entries normalize to the same stem, the later one wins and decides ForceKill
        // for that name.
        var appMap = new Dictionary<string, AutoCleanTargetApp>(StringComparer.OrdinalIgnoreCase);
        foreach (var app in configuredApps)
        {
            var norm = ProcessSafetyPolicy.NormalizeExeStem(app.ExeName);
            if (!string.IsNullOrEmpty(norm)) appMap[norm] = app;
        }

        var targets = 0;
        var forceKilled = false;
        var failures = new List<CleanupFailureItem>();

        foreach (var procInfo in running)
        {
            var normExe = ProcessSafetyPolicy.NormalizeExeStem(procInfo.ExeName);
            if (!appMap.TryGetValue(normExe, out var appTarget)) continue;
            if (!ProcessSafetyPolicy.CanCloseProcess(procInfo.Pid, procInfo.ExeName, currentPid, fgPid, fgExe, userExcludedExes)) continue;

            targets++;
            // Closes run one after another, so each target can add up to five seconds of graceful
            // wait plus two more after a kill.
            var (closed, usedForceKill) = await TryCloseSingleProcessDetailedAsync(procInfo.Pid, appTarget.ForceKill, cancellationToken);
            if (usedForceKill) forceKilled = true;
            if (closed) continue;
            // 닫기에 실패한 대상은 질의 핸들 프로브로 종료 여부와 보호 여부를 먼저 확인하고,
            // 아직 살아 있으면 종료 권한으로 열어 원인을 분류한다.
            var (isExited, isHandleProtectedOrUnreadable) = ProbeProcessProtectionAndExitState(procInfo.Pid);
            // A process that has exited counts as a target with no failure item. A still-running
            // process that can be opened for termination is recorded as Responded with code 0. If
            // that open fails, the failure is classified from its error.
            if (!isExited)
            {
                // This handle only tests for terminate permission and is closed at once without
                // being used.
                var openHandle = NativeMethods.OpenProcess(NativeMethods.PROCESS_TERMINATE, false, procInfo.Pid);
                if (openHandle == 0)
                {
                    var openError = Marshal.GetLastWin32Error();
                    failures.Add(CleanupFailureClassifier.Classify(openError, false, isHandleProtectedOrUnreadable, isAdmin));
                }
                else
                {
                    NativeMethods.CloseHandle(openHandle);
                    failures.Add(new CleanupFailureItem(CleanupFailureReason.Responded, 0));
                }
            }
        }
        return (targets, failures, forceKilled);
    }

    public static async Task<bool> TryCloseSingleProcessAsync(int pid, bool allowForceKill, CancellationToken cancellationToken = default)
        => (await TryCloseSingleProcessDetailedAsync(pid, allowForceKill, cancellationToken)).closed;

    private static async Task<(bool closed, bool usedForceKill)> TryCloseSingleProcessDetailedAsync(
        int pid,
        bool allowForceKill,
        CancellationToken cancellationToken)
    {
        try
        {
            // GetProcessById throws when the pid no longer exists. The catch below then reports
            // the process as not closed, and the caller's probe decides whether it had exited.
            using var proc = Process.GetProcessById(pid);
            if (proc.HasExited) return (true, false);

            var closedGracefully = false;
            // CloseMainWindow returns false for a process without a main window, and that case
            // falls through to the force-kill check.
            try { closedGracefully = proc.CloseMainWindow(); } catch { closedGracefully = false; }

            if (closedGracefully)
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The linked source lets either the caller's token or the five-second limit end
                // the wait.
                cts.CancelAfter(TimeSpan.FromSeconds(5));
                try
                {
                    await proc.WaitForExitAsync(cts.Token);
                    return (true, false);
                }
                catch (OperationCanceledException)
                {
                    // Rethrows only when the caller cancelled; a timeout continues to the
                    // force-kill step.
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }

            if (allowForceKill && !proc.HasExited)
            {
                // If Kill throws, the outer catch returns not closed and reports no force kill,
                // even though a kill was attempted.
                proc.Kill();
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                cts.CancelAfter(TimeSpan.FromSeconds(2));
                // A timeout here is swallowed, and HasExited then reports the actual outcome.
                try { await proc.WaitForExitAsync(cts.Token); } catch (OperationCanceledException) { }
                return (proc.HasExited, true);
            }

            return (proc.HasExited, false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return (false, false);
        }
    }

    /// <summary>
    /// Enables the named privilege on this process's own token. It is only attempted after the
    /// administrator check, and a false result marks both memory list actions failed.
    /// </summary>
    private static bool EnableSingleProcessProfilePrivilege()
    {
        if (!NativeMethods.OpenProcessToken(NativeMethods.GetCurrentProcess(), NativeMethods.TOKEN_ADJUST_PRIVILEGES | NativeMethods.TOKEN_QUERY, out var token))
            return false;
        try
        {
            if (!NativeMethods.LookupPrivilegeValueW(null, "SeProfileSingleProcessPrivilege", out var luid))
                return false;
            var tp = new NativeMethods.TOKEN_PRIVILEGES
            {
                PrivilegeCount = 1,
                Luid = luid,
                Attributes = NativeMethods.SE_PRIVILEGE_ENABLED
            };
            // The last error is read right after the call, because AdjustTokenPrivileges can
            // return true while granting nothing and then reports ErrorNotAllAssigned.
            var adjusted = NativeMethods.AdjustTokenPrivileges(token, false, ref tp, 0U, 0, 0);
            var lastErr = Marshal.GetLastWin32Error();
            return adjusted && lastErr != ErrorNotAllAssigned;
        }
        finally
        {
            NativeMethods.CloseHandle(token);
        }
    }

    /// <summary>
    /// Launches a new elevated instance through the shell's runas verb and returns true once it has
    /// started; it neither waits for nor stops the current process. It returns false when the
    /// executable path is unknown or the start throws, for example when the elevation prompt is
    /// declined.
    /// </summary>
    public static bool RestartAsAdministrator(string[] originalArgs)
    {
        var exePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exePath)) return false;
        // Arguments containing a space are wrapped in quotes; for example, ["--mode", "my file"]
        // becomes --mode "my file".
        var args = string.Join(" ", originalArgs.Select(a => a.Contains(' ') ? $"\"{a}\"" : a));
        var psi = new ProcessStartInfo
        {
            FileName = exePath,
            Arguments = args,
            UseShellExecute = true,
            Verb = "runas"
        };
        try
        {
            Process.Start(psi);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
