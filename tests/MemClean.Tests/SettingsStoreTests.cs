/*
 * Checks how SettingsStore.Load handles a hand-edited settings file: it repairs some fields and
 * falls back to defaults when the file cannot be used.
 */
using MemClean.Core;

namespace MemClean.Tests;

public sealed class SettingsStoreTests
{
    [Fact]
    public void Load_TruncatesAFractionalThreshold_AndFillsMissingActions()
    {
        using var dir = new TempDirectory();
        var store = new SettingsStore(dir.Path);
        // 85.9 must load as 85, truncated rather than rounded to 86. A null action list must
        // become the default trim action, and saving then writes the integer back.
        File.WriteAllText(store.SettingsPath, """{"rule":{"enabled":true,"usedPercentAtLeast":85.9,"forMinutes":3,"actions":null}}""");

        var settings = store.Load();

        Assert.True(settings.Rule.Enabled);
        Assert.Equal(85, settings.Rule.UsedPercentAtLeast);
        Assert.Equal(["trimWorkingSets"], settings.Rule.Actions);
        store.Save(settings);
        Assert.Contains("\"usedPercentAtLeast\": 85,", File.ReadAllText(store.SettingsPath));
    }

    /// <summary>
    /// A threshold given as a string, one far past the int range, and JSON cut off partway each
    /// make Load return the full defaults. Those are: disabled, 85%, 2 minutes, a 10-minute
    /// cooldown and the trim action.
    /// </summary>
    [Theory]
    [InlineData("""{"rule":{"enabled":true,"usedPercentAtLeast":"85"}}""")]
    [InlineData("""{"rule":{"enabled":true,"usedPercentAtLeast":3e12}}""")]
    [InlineData("""{"rule":{"enabled":tr""")]
    public void Load_FallsBackToDefaults_OnABrokenFile(string json)
    {
        using var dir = new TempDirectory();
        var store = new SettingsStore(dir.Path);
        File.WriteAllText(store.SettingsPath, json);

        var settings = store.Load();

        Assert.False(settings.Rule.Enabled);
        Assert.Equal(85, settings.Rule.UsedPercentAtLeast);
        Assert.Equal(2, settings.Rule.ForMinutes);
        Assert.Equal(10, settings.Rule.CooldownMinutes);
        Assert.Equal(["trimWorkingSets"], settings.Rule.Actions);
    }
}
