/*
 * Declares the native memory, process, token and performance-counter calls and the structs they
 * fill, matching the Windows SDK layouts so the same code works in 32-bit and 64-bit processes.
 * Callers pass a struct by ref or out, usually after setting its size field. Handles from
 * OpenProcess and OpenProcessToken go to CloseHandle, and the query from PdhOpenQueryW goes to
 * PdhCloseQuery. Only the imports marked SetLastError leave a code for Marshal.GetLastWin32Error;
 * the NT and PDH calls return their status directly.
 */
using System.Runtime.InteropServices;

namespace MemClean.Windows;

/// <summary>
/// The Win32 and native calls of the monitor and the cleaner, declared as the Windows SDK declares
/// them: pointer-sized fields are nint/nuint and SIZE_T is nuint, so one layout serves 32-bit and
/// 64-bit processes.
/// </summary>
internal static class NativeMethods
{
    public const uint PROCESS_TERMINATE = 0x0001;
    public const uint PROCESS_SET_QUOTA = 0x0100;
    public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    /// <summary>
    /// GetExitCodeProcess reports this value while the process is still running.
    /// </summary>
    public const uint STILL_ACTIVE = 259;
    public const uint TOKEN_QUERY = 0x0008;
    public const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
    /// <summary>
    /// Goes in TOKEN_PRIVILEGES.Attributes to turn the privilege on.
    /// </summary>
    public const uint SE_PRIVILEGE_ENABLED = 0x00000002;
    /// <summary>
    /// Asks PdhGetFormattedCounterValue for the 64-bit integer, read from largeValue.
    /// </summary>
    public const uint PDH_FMT_LARGE = 0x00000400;

    /// <summary>PROCESS_INFORMATION_CLASS value for PROCESS_PROTECTION_LEVEL_INFORMATION.</summary>
    public const int ProcessProtectionLevelInfo = 7;

    /// <summary>SYSTEM_INFORMATION_CLASS value of the memory list commands.</summary>
    public const int SystemMemoryListInformation = 80;

    [StructLayout(LayoutKind.Sequential)]
    public struct MEMORYSTATUSEX
    {
        /// <summary>
        /// Must be set to the struct's size before GlobalMemoryStatusEx is called, or the call
        /// fails.
        /// </summary>
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PERFORMANCE_INFORMATION
    {
        public uint cb;
        /// <summary>
        /// This count and the others up to KernelNonpaged are in pages; multiply by PageSize to get
        /// bytes.
        /// </summary>
        public nuint CommitTotal;
        public nuint CommitLimit;
        public nuint CommitPeak;
        public nuint PhysicalTotal;
        public nuint PhysicalAvailable;
        public nuint SystemCache;
        public nuint KernelTotal;
        public nuint KernelPaged;
        public nuint KernelNonpaged;
        public nuint PageSize;
        /// <summary>
        /// The three trailing counts are 32-bit, so on 64-bit the struct ends with padding.
        /// </summary>
        public uint HandleCount;
        public uint ProcessCount;
        public uint ThreadCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PROCESS_MEMORY_COUNTERS_EX
    {
        public uint cb;
        public uint PageFaultCount;
        public nuint PeakWorkingSetSize;
        public nuint WorkingSetSize;
        public nuint QuotaPeakPagedPoolUsage;
        public nuint QuotaPagedPoolUsage;
        public nuint QuotaPeakNonPagedPoolUsage;
        public nuint QuotaNonPagedPoolUsage;
        public nuint PagefileUsage;
        public nuint PeakPagefileUsage;
        /// <summary>
        /// The process's private commit in bytes, the field that makes this the EX form.
        /// </summary>
        public nuint PrivateUsage;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PROCESS_PROTECTION_LEVEL_INFORMATION
    {
        public uint ProtectionLevel;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct UNICODE_STRING
    {
        /// <summary>
        /// Length and MaximumLength count bytes, not chars, and the text need not end with a null.
        /// </summary>
        public ushort Length;
        public ushort MaximumLength;
        public nint Buffer;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SYSTEM_PROCESS_INFORMATION
    {
        /// <summary>
        /// Entries sit back to back in one buffer; add this offset to reach the next entry, and
        /// zero marks the last.
        /// </summary>
        public uint NextEntryOffset;
        public uint NumberOfThreads;
        /// <summary>
        /// These six fields fill the 48 bytes that winternl.h calls Reserved1, which puts ImageName
        /// at offset 56 in a 64-bit process.
        /// </summary>
        public long WorkingSetPrivateSize;
        public uint HardFaultCount;
        public uint NumberOfThreadsHighWatermark;
        public ulong CycleTime;
        public long CreateTime;
        public long UserTime;
        public long KernelTime;
        public UNICODE_STRING ImageName;
        public int BasePriority;
        /// <summary>
        /// Pointer-sized, as in the SDK, though it carries a process id.
        /// </summary>
        public nint UniqueProcessId;
        public nint InheritedFromUniqueProcessId;
        public uint HandleCount;
        public uint SessionId;
        public nuint UniqueProcessKey;
        public nuint PeakVirtualSize;
        public nuint VirtualSize;
        public uint PageFaultCount;
        public nuint PeakWorkingSetSize;
        public nuint WorkingSetSize;
        public nuint QuotaPeakPagedPoolUsage;
        public nuint QuotaPagedPoolUsage;
        public nuint QuotaPeakNonPagedPoolUsage;
        public nuint QuotaNonPagedPoolUsage;
        public nuint PagefileUsage;
        public nuint PeakPagefileUsage;
        public nuint PrivatePageCount;
        public long ReadOperationCount;
        public long WriteOperationCount;
        public long OtherOperationCount;
        public long ReadTransferCount;
        public long WriteTransferCount;
        public long OtherTransferCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct LUID
    {
        public uint LowPart;
        public int HighPart;
    }

    /// <summary>TOKEN_PRIVILEGES with its one LUID_AND_ATTRIBUTES entry laid out inline.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TOKEN_PRIVILEGES
    {
        /// <summary>
        /// Set this to 1, since only one entry is laid out.
        /// </summary>
        public uint PrivilegeCount;
        public LUID Luid;
        public uint Attributes;
    }

    /// <summary>PDH_FMT_COUNTERVALUE: CStatus, then the value union (8-byte aligned).</summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct PDH_FMT_COUNTERVALUE
    {
        /// <summary>
        /// Check this before reading the union.
        /// </summary>
        [FieldOffset(0)] public uint CStatus;
        /// <summary>
        /// The three members overlap at offset 8; which one is valid depends on the format passed,
        /// such as PDH_FMT_LARGE for largeValue.
        /// </summary>
        [FieldOffset(8)] public int longValue;
        [FieldOffset(8)] public double doubleValue;
        [FieldOffset(8)] public long largeValue;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

    [DllImport("kernel32.dll")]
    public static extern bool K32GetPerformanceInfo(ref PERFORMANCE_INFORMATION pPerformanceInformation, uint cb);

    [DllImport("kernel32.dll")]
    public static extern bool K32GetProcessMemoryInfo(nint hProcess, out PROCESS_MEMORY_COUNTERS_EX ppsmemCounters, uint cb);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool K32EmptyWorkingSet(nint hProcess);

    /// <summary>
    /// Returns 0 on failure; a returned handle must go to CloseHandle.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

    [DllImport("kernel32.dll")]
    public static extern bool CloseHandle(nint hObject);

    /// <summary>
    /// Returns a pseudo-handle that needs no CloseHandle.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll")]
    public static extern bool GetExitCodeProcess(nint hProcess, out uint lpExitCode);

    [DllImport("kernel32.dll")]
    public static extern bool GetProcessInformation(nint hProcess, int processInformationClass, out PROCESS_PROTECTION_LEVEL_INFORMATION processInformation, uint processInformationSize);

    /// <summary>
    /// lpdwSize goes in as the buffer length in chars and comes back as the number of chars
    /// written, not counting the null.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern bool QueryFullProcessImageNameW(nint hProcess, uint dwFlags, [Out] char[] lpExeName, ref uint lpdwSize);

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    /// <summary>
    /// Returns an NTSTATUS, 0 on success, rather than a BOOL.
    /// </summary>
    [DllImport("ntdll.dll")]
    public static extern int NtQuerySystemInformation(int systemInformationClass, nint systemInformation, uint systemInformationLength, out uint returnLength);

    /// <summary>
    /// The int passed by ref is the command given with SystemMemoryListInformation.
    /// </summary>
    [DllImport("ntdll.dll")]
    public static extern int NtSetSystemInformation(int systemInformationClass, ref int systemInformation, int systemInformationLength);

    [DllImport("advapi32.dll")]
    public static extern bool OpenProcessToken(nint processHandle, uint desiredAccess, out nint tokenHandle);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    public static extern bool LookupPrivilegeValueW(string? lpSystemName, string lpName, out LUID lpLuid);

    /// <summary>
    /// Can return true without granting the privilege; the last error then tells whether all were
    /// assigned, which is why SetLastError is set.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool AdjustTokenPrivileges(nint tokenHandle, bool disableAllPrivileges, ref TOKEN_PRIVILEGES newState, uint bufferLength, nint previousState, nint returnLength);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    public static extern uint PdhOpenQueryW(string? szDataSource, nuint dwUserData, out nint phQuery);

    /// <summary>
    /// Takes counter paths in English whatever the display language.
    /// </summary>
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    public static extern uint PdhAddEnglishCounterW(nint hQuery, string szFullCounterPath, nuint dwUserData, out nint phCounter);

    /// <summary>
    /// Rate counters need two collections before a formatted value is valid.
    /// </summary>
    [DllImport("pdh.dll")]
    public static extern uint PdhCollectQueryData(nint hQuery);

    [DllImport("pdh.dll")]
    public static extern uint PdhGetFormattedCounterValue(nint hCounter, uint dwFormat, out uint lpdwType, out PDH_FMT_COUNTERVALUE pValue);

    /// <summary>
    /// Also frees the counters added to the query.
    /// </summary>
    [DllImport("pdh.dll")]
    public static extern uint PdhCloseQuery(nint hQuery);
}
