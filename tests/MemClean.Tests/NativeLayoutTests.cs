using System.Runtime.InteropServices;
using MemClean.Windows;

namespace MemClean.Tests;

/// <summary>
/// The native calls cannot run here, so the struct layouts they fill are checked against the
/// sizes and offsets that the Windows SDK declarations give in a 64-bit process (natural
/// alignment: SIZE_T, pointers and HANDLEs 8 bytes, ULONG 4, USHORT 2).
/// </summary>
public sealed class NativeLayoutTests
{
    private static int Offset<T>(string field) => (int)Marshal.OffsetOf<T>(field);

    [Fact]
    public void StructsMatchTheWindowsSdkIn64BitProcesses()
    {
        Assert.Equal(8, IntPtr.Size);

        // sysinfoapi.h MEMORYSTATUSEX: two DWORDs, then seven DWORDLONGs.
        Assert.Equal(64, Marshal.SizeOf<NativeMethods.MEMORYSTATUSEX>());
        Assert.Equal(8, Offset<NativeMethods.MEMORYSTATUSEX>("ullTotalPhys"));
        Assert.Equal(16, Offset<NativeMethods.MEMORYSTATUSEX>("ullAvailPhys"));

        // psapi.h PERFORMANCE_INFORMATION: DWORD cb, ten SIZE_T (from offset 8), three DWORDs; 104 with padding.
        Assert.Equal(104, Marshal.SizeOf<NativeMethods.PERFORMANCE_INFORMATION>());
        Assert.Equal(8, Offset<NativeMethods.PERFORMANCE_INFORMATION>("CommitTotal"));
        Assert.Equal(16, Offset<NativeMethods.PERFORMANCE_INFORMATION>("CommitLimit"));
        Assert.Equal(48, Offset<NativeMethods.PERFORMANCE_INFORMATION>("SystemCache"));
        Assert.Equal(64, Offset<NativeMethods.PERFORMANCE_INFORMATION>("KernelPaged"));
        Assert.Equal(72, Offset<NativeMethods.PERFORMANCE_INFORMATION>("KernelNonpaged"));
        Assert.Equal(80, Offset<NativeMethods.PERFORMANCE_INFORMATION>("PageSize"));

        // psapi.h PROCESS_MEMORY_COUNTERS_EX: DWORD cb, DWORD PageFaultCount, nine SIZE_T.
        Assert.Equal(80, Marshal.SizeOf<NativeMethods.PROCESS_MEMORY_COUNTERS_EX>());
        Assert.Equal(4, Offset<NativeMethods.PROCESS_MEMORY_COUNTERS_EX>("PageFaultCount"));
        Assert.Equal(16, Offset<NativeMethods.PROCESS_MEMORY_COUNTERS_EX>("WorkingSetSize"));
        Assert.Equal(72, Offset<NativeMethods.PROCESS_MEMORY_COUNTERS_EX>("PrivateUsage"));

        // winternl.h SYSTEM_PROCESS_INFORMATION: two ULONGs, BYTE Reserved1[48], UNICODE_STRING
        // ImageName at 56 (USHORT, USHORT, PWSTR at +8), KPRIORITY, HANDLE UniqueProcessId at 80, ...
        Assert.Equal(256, Marshal.SizeOf<NativeMethods.SYSTEM_PROCESS_INFORMATION>());
        Assert.Equal(0, Offset<NativeMethods.SYSTEM_PROCESS_INFORMATION>("NextEntryOffset"));
        Assert.Equal(56, Offset<NativeMethods.SYSTEM_PROCESS_INFORMATION>("ImageName"));
        Assert.Equal(8, Offset<NativeMethods.UNICODE_STRING>("Buffer"));
        Assert.Equal(80, Offset<NativeMethods.SYSTEM_PROCESS_INFORMATION>("UniqueProcessId"));
        Assert.Equal(96, Offset<NativeMethods.SYSTEM_PROCESS_INFORMATION>("HandleCount"));
        Assert.Equal(100, Offset<NativeMethods.SYSTEM_PROCESS_INFORMATION>("SessionId"));
        Assert.Equal(128, Offset<NativeMethods.SYSTEM_PROCESS_INFORMATION>("PageFaultCount"));
        Assert.Equal(144, Offset<NativeMethods.SYSTEM_PROCESS_INFORMATION>("WorkingSetSize"));
        Assert.Equal(200, Offset<NativeMethods.SYSTEM_PROCESS_INFORMATION>("PrivatePageCount"));

        // pdh.h PDH_FMT_COUNTERVALUE: DWORD CStatus, then the 8-byte union.
        Assert.Equal(16, Marshal.SizeOf<NativeMethods.PDH_FMT_COUNTERVALUE>());
        Assert.Equal(0, Offset<NativeMethods.PDH_FMT_COUNTERVALUE>("CStatus"));
        Assert.Equal(8, Offset<NativeMethods.PDH_FMT_COUNTERVALUE>("largeValue"));

        // winnt.h TOKEN_PRIVILEGES with one LUID_AND_ATTRIBUTES.
        Assert.Equal(16, Marshal.SizeOf<NativeMethods.TOKEN_PRIVILEGES>());
    }
}
