/*
 * Checks StartupRegistrationService against an in-memory store. Enabling writes a command line
 * with the quoted executable, an optional quoted --data folder and --minimized. Disabling removes
 * the entry.
 */
using MemClean.Core;

namespace MemClean.Tests;

public sealed class StartupRegistrationServiceTests
{
    [Fact]
    public void SetEnabled_RegistersAQuotedMinimizedStart_AndRemovesIt()
    {
        var store = new FakeStartupRegistrationStore();
        var service = new StartupRegistrationService(store);

        service.SetEnabled(true, @"C:\Program Files\MemClean\MemClean.App.exe", @"D:\mem data");
        var withData = store.Entries["memclean"];
        // A whitespace-only data path leaves out --data. The write replaces the same entry that
        // the test first read under the literal name "memclean".
        service.SetEnabled(true, @"C:\MemClean\MemClean.App.exe", " ");
        var plain = store.Entries[StartupRegistrationService.RegistryValueName];

        Assert.Equal("\"C:\\Program Files\\MemClean\\MemClean.App.exe\" --data \"D:\\mem data\" --minimized", withData);
        Assert.Equal("\"C:\\MemClean\\MemClean.App.exe\" --minimized", plain);
        Assert.True(service.IsEnabled());
        service.SetEnabled(false, @"C:\MemClean\MemClean.App.exe");
        Assert.False(service.IsEnabled());
    }
}
