/*
 * Samples Windows memory state and per-process memory use. The constructor opens one PDH query
 * with five memory-list counters, and CaptureSystemSnapshot combines GlobalMemoryStatusEx,
 * K32GetPerformanceInfo and that query into a SystemMemorySnapshot. When the query is unavailable,
 * the PDH-derived fields are left null. Process listing first tries a single
 * NtQuerySystemInformation pass over all processes and falls back to enumerating
 * System.Diagnostics.Process; both routes share a PID-to-path cache and a path-to-description
 * cache. CaptureProcessGroups merges the instance list by normalized executable key, and Dispose
 * closes the PDH query under the same lock that sampling uses.
 */
using MemClean.Core;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace MemClean.Windows;

public sealed class WindowsMemoryMonitor : IDisposable
{
    /// <summary>
    /// The query handle and its counter handles are set by InitializePdh and read or cleared only
    /// while _pdhLock is held, so Dispose cannot close the query in the middle of a collection.
    /// </summary>
    private nint _pdhQuery;
    private nint _cntStandbyReserve;
    private nint _cntStandbyNormal;
    private nint _cntStandbyCore;
    private nint _cntModified;
    private nint _cntFreeZero;
    /// <summary>
    /// Set only when the query opened and all five counters were added. When false,
    /// CaptureSystemSnapshot skips PDH entirely.
    /// </summary>
    private bool _pdhReady;
    private readonly object _pdhLock = new();

    /// <summary>
    /// Stores each PID's path together with the image name it was resolved for, so a reused PID
    /// with a different image gets a fresh lookup. A null path is stored too, so an unopenable
    /// process is not reopened on every sample.
    /// </summary>
    private readonly ConcurrentDictionary<int, (string exeName, string? path)> _pidPathCache = new();
    /// <summary>
    /// Keyed by full path without regard to case, so paths differing only in letter case share one
    /// version-info read.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _pathDescriptionCache = new(StringComparer.OrdinalIgnoreCase);

    public WindowsMemoryMonitor()
    {
        InitializePdh();
    }

    private void InitializePdh()
    {
        lock (_pdhLock)
        {
            // A nonzero status and a zero handle both mean there is no query; construction still
            // succeeds, and snapshots carry no PDH values.
            if (NativeMethods.PdhOpenQueryW(null, 0, out _pdhQuery) != 0 || _pdhQuery == 0)
            {
                _pdhReady = false;
                return;
            }

            // English counter paths are used so the names resolve regardless of the system display
            // language.
            uint r1 = NativeMethods.PdhAddEnglishCounterW(_pdhQuery, @"\Memory\Standby Cache Reserve Bytes", 0, out _cntStandbyReserve);
            uint r2 = NativeMethods.PdhAddEnglishCounterW(_pdhQuery, @"\Memory\Standby Cache Normal Priority Bytes", 0, out _cntStandbyNormal);
            uint r3 = NativeMethods.PdhAddEnglishCounterW(_pdhQuery, @"\Memory\Standby Cache Core Bytes", 0, out _cntStandbyCore);
            uint r4 = NativeMethods.PdhAddEnglishCounterW(_pdhQuery, @"\Memory\Modified Page List Bytes", 0, out _cntModified);
            uint r5 = NativeMethods.PdhAddEnglishCounterW(_pdhQuery, @"\Memory\Free & Zero Page List Bytes", 0, out _cntFreeZero);

            // Readiness needs every add to succeed; if even one counter fails, none of the five is
            // read.
            _pdhReady = r1 == 0 && r2 == 0 && r3 == 0 && r4 == 0 && r5 == 0;
        }
    }

    public SystemMemorySnapshot CaptureSystemSnapshot()
    {
        var ts = DateTimeOffset.Now;
        // dwLength must hold the structure size before the call. Failure throws here because total
        // and available memory are required fields.
        var mex = new NativeMethods.MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<NativeMethods.MEMORYSTATUSEX>() };
        if (!NativeMethods.GlobalMemoryStatusEx(ref mex))
        {
            throw new InvalidOperationException($"GlobalMemoryStatusEx failed: {Marshal.GetLastWin32Error()}");
        }

        var total = (long)mex.ullTotalPhys;
        var avail = (long)mex.ullAvailPhys;
        var usedPct = SystemMemorySnapshot.ComputeUsedPercent(total, avail);

        long? commitCharge = null, commitLimit = null, systemCache = null;
        long kernelPaged = 0, kernelNonpaged = 0;

        var perf = new NativeMethods.PERFORMANCE_INFORMATION { cb = (uint)Marshal.SizeOf<NativeMethods.PERFORMANCE_INFORMATION>() };
        // These values are page counts turned into bytes, e.g. CommitTotal 2,000,000 × PageSize
        // 4096 = 8,192,000,000. If the call fails or PageSize is 0, commit and cache stay null and
        // kernel pools stay 0.
        if (NativeMethods.K32GetPerformanceInfo(ref perf, perf.cb))
        {
            var pageSize = (long)perf.PageSize;
            if (pageSize > 0)
            {
                commitCharge = (long)perf.CommitTotal * pageSize;
                commitLimit = (long)perf.CommitLimit * pageSize;
                systemCache = (long)perf.SystemCache * pageSize;
                kernelPaged = (long)perf.KernelPaged * pageSize;
                kernelNonpaged = (long)perf.KernelNonpaged * pageSize;
            }
        }

        long? standby = null, modified = null, freeZero = null;
        lock (_pdhLock)
        {
            // One collection refreshes all five counters, so the readings below come from the same
            // sample.
            if (_pdhReady && _pdhQuery != 0 && NativeMethods.PdhCollectQueryData(_pdhQuery) == 0)
            {
                var reserve = ReadCounterLarge(_cntStandbyReserve);
                var normal = ReadCounterLarge(_cntStandbyNormal);
                var core = ReadCounterLarge(_cntStandbyCore);
                // Standby is the sum of three priority bands, e.g. 1 GB + 2 GB + 0.5 GB = 3.5 GB.
                // If any band is unreadable, the total stays null rather than being understated.
                if (reserve.HasValue && normal.HasValue && core.HasValue)
                    standby = reserve.Value + normal.Value + core.Value;

                modified = ReadCounterLarge(_cntModified);
                freeZero = ReadCounterLarge(_cntFreeZero);
            }
        }

        return new SystemMemorySnapshot(
            ts,
            total,
            avail,
            usedPct,
            commitCharge,
            commitLimit,
            standby,
            modified,
            freeZero,
            systemCache,
            kernelPaged,
            kernelNonpaged,
            false);
    }

    /// <summary>
    /// Returns null for a zero handle, a failed format call or a nonzero CStatus, so callers see a
    /// missing reading rather than a false zero.
    /// </summary>
    private static long? ReadCounterLarge(nint counter)
    {
        if (counter == 0) return null;
        if (NativeMethods.PdhGetFormattedCounterValue(counter, NativeMethods.PDH_FMT_LARGE, out _, out var val) != 0 || val.CStatus != 0)
            return null;
        return val.largeValue;
    }

    /// <summary>
    /// Lists processes with metrics. Uses NtQuerySystemInformation (Task Manager style) with exact
    /// per-process WorkingSetSize when possible; falls back to System.Diagnostics.Process.
    /// </summary>
    public IReadOnlyList<ProcessInstanceMetric> CaptureProcessInstances(bool resolveDescriptions = true)
    {
        if (TryCaptureViaNtQuery(resolveDescriptions, out var native))
            return native;
        return CaptureViaFallback(resolveDescriptions);
    }

    /// <summary>
    /// PID 0 is dropped, instances are grouped by normalized exe key without regard to case, and
    /// empty keys are discarded. Page-fault and handle counts are widened to long before summing.
    /// Groups are ordered by private bytes, largest first.
    /// </summary>
    public IReadOnlyList<ProcessGroupSnapshot> CaptureProcessGroups(DateTimeOffset? timestamp = null, bool resolveDescriptions = true)
    {
        var ts = timestamp ?? DateTimeOffset.Now;
        return CaptureProcessInstances(resolveDescriptions)
            .Where(p => p.Pid != 0)
            .GroupBy(p => ProcessSafetyPolicy.NormalizeExeKey(p.ExeName), StringComparer.OrdinalIgnoreCase)
            .Where(g => !string.IsNullOrEmpty(g.Key))
            .Select(g =>
            {
                // Prefers a name that is not blank and differs from the key (typically a file
                // description); otherwise it takes the first instance's name.
                var displayName = g.Select(x => x.DisplayName).FirstOrDefault(d => !string.IsNullOrWhiteSpace(d)
                                                                                   && !string.Equals(d, g.Key, StringComparison.OrdinalIgnoreCase))
                                  ?? g.First().DisplayName;
                var path = g.Select(x => x.ExecutablePath).FirstOrDefault(p => !string.IsNullOrEmpty(p));
                return new ProcessGroupSnapshot(
                    ts,
                    g.Key,
                    displayName,
                    g.Count(),
                    g.Sum(x => x.WorkingSetBytes),
                    g.Sum(x => x.PrivateBytes),
                    g.Sum(x => (long)x.PageFaultCount),
                    g.Sum(x => (long)x.HandleCount),
                    path,
                    g.Select(x => x.Pid).ToList());
            })
            .OrderByDescending(g => g.PrivateBytes)
            .ToList();
    }

    private unsafe bool TryCaptureViaNtQuery(bool resolveDescriptions, out List<ProcessInstanceMetric> results)
    {
        results = new List<ProcessInstanceMetric>();
        const int SystemProcessInformation = 5;
        const uint STATUS_INFO_LENGTH_MISMATCH = 0xC0000004;

        // Starts at 512 KiB. On a length mismatch the buffer is replaced by the larger of double
        // its size or the reported length plus 64 KiB, e.g. max(1,048,576, 700,000 + 65,536) =
        // 1,048,576, because the list can grow between calls.
        uint bufferSize = 512 * 1024;
        var buffer = Marshal.AllocHGlobal((int)bufferSize);
        try
        {
            int status;
            while (true)
            {
                status = NativeMethods.NtQuerySystemInformation(SystemProcessInformation, buffer, bufferSize, out var returnLength);
                if (status != unchecked((int)STATUS_INFO_LENGTH_MISMATCH))
                    break;

                // The old buffer is freed before reallocation, and the finally block frees
                // whichever buffer is current.
                Marshal.FreeHGlobal(buffer);
                bufferSize = Math.Max(bufferSize * 2, returnLength + 65536u);
                buffer = Marshal.AllocHGlobal((int)bufferSize);
            }

            // Any other failure status returns false, which sends CaptureProcessInstances to the
            // Process-based fallback.
            if (status != 0)
                return false;

            var seenPids = new HashSet<int>();
            var current = (byte*)buffer;
            // Entries are chained by NextEntryOffset, a byte offset from the current entry; an
            // offset of 0 marks the last entry.
            while (true)
            {
                var entry = (NativeMethods.SYSTEM_PROCESS_INFORMATION*)current;
                // UniqueProcessId is pointer-sized, so it is narrowed through long to int.
                var pid = (int)(long)entry->UniqueProcessId;
                seenPids.Add(pid);

                string image;
                // PIDs 0 and 4 get fixed names. Other names come from a counted string whose
                // Length is in bytes, hence /2 for characters. An empty name becomes pid_N.
                if (pid == 0)
                {
                    image = "Idle";
                }
                else if (pid == 4)
                {
                    image = "System";
                }
                else if (entry->ImageName.Buffer != 0 && entry->ImageName.Length > 0)
                {
                    image = Marshal.PtrToStringUni(entry->ImageName.Buffer, entry->ImageName.Length / 2);
                }
                else
                {
                    image = $"pid_{pid}";
                }

                string? exePath = null;
                var displayName = image;
                // Paths and descriptions are resolved only above PID 4, so Idle and System keep a
                // null path.
                if (pid > 4)
                {
                    exePath = ResolveProcessPathCached(pid, image);
                    if (resolveDescriptions && !string.IsNullOrEmpty(exePath))
                        displayName = ResolveDisplayNameCached(exePath, image);
                }
                else if (pid == 4)
                {
                    displayName = "System";
                }

                results.Add(new ProcessInstanceMetric(
                    pid,
                    image,
                    displayName,
                    (long)entry->WorkingSetSize,
                    (long)entry->PrivatePageCount,
                    entry->PageFaultCount,
                    entry->HandleCount,
                    exePath,
                    (int)entry->SessionId));

                if (entry->NextEntryOffset == 0)
                    break;

                current += entry->NextEntryOffset;
            }

            // Prune stale PID path cache entries
            if (_pidPathCache.Count > seenPids.Count + 128)
            {
                // ConcurrentDictionary.Keys returns a snapshot, so removing entries inside this
                // loop is allowed.
                foreach (var pid in _pidPathCache.Keys)
                {
                    if (!seenPids.Contains(pid))
                        _pidPathCache.TryRemove(pid, out _);
                }
            }

            return true;
        }
        finally
        {
            if (buffer != 0)
                Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// The fallback route reads memory counters with limited-query access and leaves them at 0 when
    /// the process cannot be opened. HandleCount is always 0 here, and any exception for one
    /// process skips only that process. Each Process object is disposed after use.
    /// </summary>
    private List<ProcessInstanceMetric> CaptureViaFallback(bool resolveDescriptions)
    {
        var results = new List<ProcessInstanceMetric>();
        uint cb = (uint)Marshal.SizeOf<NativeMethods.PROCESS_MEMORY_COUNTERS_EX>();

        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    int pid = process.Id;
                    if (pid == 0)
                        continue;

                    // ProcessName lacks the extension, so ".exe" is appended to keep names
                    // comparable with the native route for caching and grouping.
                    string exeName = process.ProcessName + ".exe";
                    long ws = 0, priv = 0;
                    uint faults = 0;
                    string? exePath = ResolveProcessPathCached(pid, exeName);

                    var hProcess = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
                    if (hProcess != 0)
                    {
                        try
                        {
                            if (NativeMethods.K32GetProcessMemoryInfo(hProcess, out var pmc, cb))
                            {
                                ws = (long)pmc.WorkingSetSize;
                                priv = (long)pmc.PrivateUsage;
                                faults = pmc.PageFaultCount;
                            }
                        }
                        finally
                        {
                            NativeMethods.CloseHandle(hProcess);
                        }
                    }

                    var displayName = resolveDescriptions && !string.IsNullOrEmpty(exePath)
                        ? ResolveDisplayNameCached(exePath, exeName)
                        : exeName;

                    // Session 1 is assumed when SessionId cannot be read, which keeps the process
                    // in the list.
                    int sessionId = 1;
                    try { sessionId = process.SessionId; } catch { }

                    results.Add(new ProcessInstanceMetric(
                        pid,
                        exeName,
                        displayName,
                        ws,
                        priv,
                        faults,
                        0,
                        exePath,
                        sessionId));
                }
                catch
                {
                }
            }
        }

        return results;
    }

    /// <summary>
    /// A cache hit counts only when the stored image name matches. Otherwise the path is queried
    /// and cached, even when the query fails and the path is null.
    /// </summary>
    private string? ResolveProcessPathCached(int pid, string exeName)
    {
        if (_pidPathCache.TryGetValue(pid, out var cached)
            && string.Equals(cached.exeName, exeName, StringComparison.OrdinalIgnoreCase))
        {
            return cached.path;
        }

        string? path = null;
        var hProcess = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (hProcess != 0)
        {
            try
            {
                var buffer = new char[1024];
                uint size = (uint)buffer.Length;
                // size goes in as the buffer capacity in characters and comes back as the number
                // of characters written.
                if (NativeMethods.QueryFullProcessImageNameW(hProcess, 0, buffer, ref size) && size > 0)
                    path = new string(buffer, 0, (int)size);
            }
            finally
            {
                NativeMethods.CloseHandle(hProcess);
            }
        }

        _pidPathCache[pid] = (exeName, path);
        return path;
    }

    /// <summary>
    /// Uses the file's version FileDescription, trimmed. It keeps the exe name when the file is
    /// missing, the description is blank or reading throws, and caches the fallback as well.
    /// </summary>
    private string ResolveDisplayNameCached(string executablePath, string fallbackExeName)
    {
        if (_pathDescriptionCache.TryGetValue(executablePath, out var cached))
            return cached;

        var displayName = fallbackExeName;
        try
        {
            if (File.Exists(executablePath))
            {
                var info = FileVersionInfo.GetVersionInfo(executablePath);
                if (!string.IsNullOrWhiteSpace(info.FileDescription))
                    displayName = info.FileDescription.Trim();
            }
        }
        catch
        {
            // keep exe name
        }

        _pathDescriptionCache[executablePath] = displayName;
        return displayName;
    }

    /// <summary>Manufacturer + product name, and OS with build number.</summary>
    public static (string? device, string os) GetDeviceAndOsInfo()
    {
        // Joins manufacturer and product from the BIOS registry key. If both are absent, device
        // stays null; if reading throws, the machine name is used instead.
        string? device = null;
        try
        {
            using var bios = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
            var manufacturer = bios?.GetValue("SystemManufacturer") as string;
            var product = bios?.GetValue("SystemProductName") as string;
            var combined = $"{manufacturer} {product}".Trim();
            if (!string.IsNullOrWhiteSpace(combined))
                device = combined;
        }
        catch
        {
            device = Environment.MachineName;
        }

        var os = RuntimeInformation.OSDescription;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var product = key?.GetValue("ProductName") as string;
            // CurrentBuildNumber is preferred, with CurrentBuild used only when the first is not a
            // string.
            var build = key?.GetValue("CurrentBuildNumber") as string
                        ?? key?.GetValue("CurrentBuild") as string;
            if (!string.IsNullOrWhiteSpace(product) && !string.IsNullOrWhiteSpace(build))
            {
                // A product name that says Windows 10 on build 22000 or later is rewritten, e.g.
                // "Windows 10 Pro" at build 22631 becomes "Windows 11 Pro 10.0.22631".
                if (int.TryParse(build, out int buildInt) && buildInt >= 22000
                    && product.Contains("Windows 10", StringComparison.OrdinalIgnoreCase))
                {
                    product = product.Replace("Windows 10", "Windows 11", StringComparison.OrdinalIgnoreCase);
                }

                os = $"{product} 10.0.{build}";
            }
        }
        catch
        {
            // keep OSDescription fallback
        }

        return (device, os);
    }

    /// <summary>Private commit in bytes (Task Manager "Memory" column) of a process; 0 when unavailable.</summary>
    public static long GetProcessPrivateBytes(int pid)
    {
        // Non-positive PIDs return 0 without any native call.
        if (pid <= 0) return 0;

        uint cb = (uint)Marshal.SizeOf<NativeMethods.PROCESS_MEMORY_COUNTERS_EX>();
        // The current process uses the pseudo-handle, which needs neither OpenProcess nor
        // CloseHandle.
        if (pid == Environment.ProcessId)
        {
            return NativeMethods.K32GetProcessMemoryInfo(NativeMethods.GetCurrentProcess(), out var pmc, cb)
                ? (long)pmc.PrivateUsage
                : 0;
        }

        var hProcess = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (hProcess == 0) return 0;
        try
        {
            return NativeMethods.K32GetProcessMemoryInfo(hProcess, out var pmc, cb) ? (long)pmc.PrivateUsage : 0;
        }
        finally
        {
            NativeMethods.CloseHandle(hProcess);
        }
    }

    /// <summary>
    /// A second call does nothing. After disposal, snapshots still work, but the PDH fields come
    /// back null.
    /// </summary>
    public void Dispose()
    {
        lock (_pdhLock)
        {
            if (_pdhQuery != 0)
            {
                NativeMethods.PdhCloseQuery(_pdhQuery);
                _pdhQuery = 0;
                _pdhReady = false;
            }
        }
    }
}
