/*
 * Checks which process ids and names trimming and closing leave alone, and the order of the
 * reasons given for a group.
 */
using MemClean.Core;

namespace MemClean.Tests;

public sealed class ProcessSafetyPolicyTests
{
    private const int Self = 1000;
    private const int Foreground = 2000;
    private static readonly string[] Excluded = ["Chrome"];

    /// <summary>
    /// Pid 4, this process, the foreground one, dwm, an empty name and an excluded name are all
    /// refused; "Chrome" in the list matches chrome.EXE without regard to case or extension.
    /// </summary>
    [Theory]
    [InlineData(4, "notepad.exe", false)]
    [InlineData(Self, "notepad.exe", false)]
    [InlineData(Foreground, "notepad.exe", false)]
    [InlineData(300, "dwm.exe", false)]
    [InlineData(300, "", false)]
    [InlineData(300, "chrome.EXE", false)]
    [InlineData(300, "svchost.exe", true)]
    [InlineData(300, "notepad.exe", true)]
    public void CanTrimWorkingSet(int pid, string exe, bool expected)
    {
        Assert.Equal(expected, ProcessSafetyPolicy.CanTrimWorkingSet(pid, exe, Self, Foreground, Excluded));
        // A skip reason exists exactly when trimming is refused.
        Assert.Equal(expected, ProcessSafetyPolicy.GetTrimSkipReason(pid, exe, Self, Foreground, Excluded) is null);
    }

    [Theory]
    [InlineData(300, "svchost.exe", false)]
    [InlineData(300, "MemClean.App.exe", false)]
    [InlineData(300, "code.exe", false)]
    [InlineData(300, "chrome.exe", false)]
    [InlineData(300, "notepad.exe", true)]
    public void CanCloseProcess_SparesSystemForegroundNamesAndExclusions(int pid, string exe, bool expected)
    {
        // svchost.exe may be trimmed but not closed, and code.exe matches the Code.exe argument
        // despite the difference in case.
        Assert.Equal(expected, ProcessSafetyPolicy.CanCloseProcess(pid, exe, Self, Foreground, "Code.exe", Excluded));
    }

    [Fact]
    public void GroupSkipReason_PutsTheExclusionListBeforeTheForegroundApp()
    {
        Assert.Equal("정리 제외 목록", ProcessSafetyPolicy.GetGroupTrimSkipReason("chrome.exe", [Foreground], Self, Foreground, Excluded));
        Assert.Equal("지금 앞에 있는 앱", ProcessSafetyPolicy.GetGroupTrimSkipReason("code.exe", [Foreground], Self, Foreground, Excluded));
        // A group with any member other than the foreground process gets no skip reason.
        Assert.Null(ProcessSafetyPolicy.GetGroupTrimSkipReason("code.exe", [Foreground, 3000], Self, Foreground, Excluded));
        // The key is lower case with .exe added.
        Assert.Equal("parallelswindowsservice.exe", ProcessSafetyPolicy.NormalizeExeKey("ParallelsWindowsService"));
    }
}
