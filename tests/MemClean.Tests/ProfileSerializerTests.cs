/*
 * Round-trips profile documents through ProfileSerializer. A Windows detail profile is built,
 * saved under a folder that does not exist yet, and loaded back. Every kind of bad input must come
 * back both as an error code and as an InvalidProfileException. Further tests read a hand-written
 * Android profile and check the CSV output of system samples.
 */
using MemClean.Core;

namespace MemClean.Tests;

public sealed class ProfileSerializerTests
{
    /// <summary>
    /// The +9 hour offset lets the assertions check that timestamps and the generated file name
    /// keep this offset's clock time and are not converted to UTC.
    /// </summary>
    private static readonly DateTimeOffset Start = new(2026, 3, 1, 9, 0, 0, TimeSpan.FromHours(9));

    [Fact]
    public void DetailProfile_KeepsItsTarget_AndLoadsBackFromFile()
    {
        // The three samples are one second apart. UsedPercent 75.06 must load back as 75.0, which
        // shows the percent is cut to one decimal rather than rounded (rounding would give 75.1).
        var system = Enumerable.Range(0, 3)
            .Select(i => new SystemMemorySnapshot(Start.AddSeconds(i), 1000, 250, 75.06, 10, 20, 30, 40, 50, 60))
            .ToList();
        // The first two rows differ only in the case of the key, and the test expects them to
        // merge into the single a.exe target with samples 200 and 210. The b.exe row is dropped
        // because it is not the detail target. Only the first row sets the two trailing counters,
        // which is why PageFaults is read from Samples[0].
        var processes = new List<ProcessGroupSnapshot>
        {
            new(Start, "a.exe", "A", 2, 300, 200, 7, 8),
            new(Start.AddSeconds(1), "A.EXE", "A", 2, 310, 210),
            new(Start, "b.exe", "B", 1, 900, 800),
        };
        // Exited = 1 is set in the breakdown so the test can check that the breakdown survives the
        // save and load.
        var cleanup = new CleanupRecord(Start.AddSeconds(1), CleanupTriggers.Manual, ["trimWorkingSets"], 200, 250, 50, 3, 1,
            FailureBreakdown: new CleanupFailureBreakdown { Exited = 1 });

        // The mode is passed in upper case and is expected back as "detail", so it is stored
        // lower-cased.
        var doc = ProfileSerializer.BuildWindowsProfile("PC", "Windows 11 10.0.22631", 1000, Start.AddMinutes(1), 1,
            system, processes, [cleanup], Start.AddHours(-1), mode: "DETAIL", detailTargetKey: "a.exe");
        using var dir = new TempDirectory();
        // Nothing creates "sub" beforehand, so a successful load shows that SaveJsonToFile creates
        // missing folders.
        var path = Path.Combine(dir.Path, "sub", ProfileSerializer.BuildDetailFileName("a.exe", Start));
        ProfileSerializer.SaveJsonToFile(doc, path);
        var loaded = ProfileSerializer.TryLoadProfileFromFile(path);

        Assert.True(loaded.IsSuccess, loaded.UserErrorMessage);
        var back = loaded.Document!;
        Assert.Equal(("detail", "a.exe"), (back.Mode, back.Target.Key));
        var process = Assert.Single(back.Processes);
        Assert.Equal([200L, 210L], process.Samples.Select(s => s.PrivateBytes!.Value));
        Assert.Equal(7, process.Samples[0].Extra!.PageFaults);
        Assert.Equal(75.0, back.Samples[0].UsedPercent);
        // The range runs from the first system sample to the last (0 s to 2 s). It does not use
        // the other timestamps passed to the builder.
        Assert.Equal((Start, Start.AddSeconds(2)), (back.Range.From, back.Range.To));
        Assert.Equal(1, back.Cleanups.Single().FailureBreakdown!.Exited);
        Assert.Equal("memclean-windows-detail-a.exe-20260301-090000.json", Path.GetFileName(path));
    }

    /// <summary>
    /// The cases are a whitespace-only file, a top-level array, a wrong format name, version 2, a
    /// samples object where an array belongs, JSON cut off partway, and a breakdown count written
    /// as a string. Each of these maps to one fixed code.
    /// </summary>
    [Theory]
    [InlineData("  ", "EmptyContent")]
    [InlineData("[1]", "NotJsonObject")]
    [InlineData("""{"format":"other","version":1}""", "UnsupportedFormat")]
    [InlineData("""{"format":"memclean-profile","version":2}""", "UnsupportedVersion")]
    [InlineData("""{"format":"memclean-profile","version":1,"samples":{}}""", "InvalidJson")]
    [InlineData("""{"format":"memclean-profile",""", "InvalidJson")]
    [InlineData("""{"format":"memclean-profile","version":1,"cleanups":[{"failureBreakdown":{"other":"2"}}]}""", "InvalidJson")]
    public void TryParseProfile_NamesEachKindOfBadFile(string json, string errorCode)
    {
        var result = ProfileSerializer.TryParseProfile(json);

        Assert.False(result.IsSuccess);
        Assert.Equal(errorCode, result.ErrorCode);
        // The throwing entry point must reject the same inputs.
        Assert.Throws<InvalidProfileException>(() => ProfileSerializer.DeserializeJson(json));
    }

    [Fact]
    public void TryLoadProfileFromFile_MissingFile_IsFileNotFound()
    {
        Assert.Equal("FileNotFound", ProfileSerializer.TryLoadProfileFromFile(Path.Combine(Path.GetTempPath(), "no-such-profile.json")).ErrorCode);
    }

    [Fact]
    public void AndroidProfile_UsesPssWhenItsKeyIsPresent_AndSkipsUnknownBreakdownNames()
    {
        // The first sample has pssBytes present but null, and the second has no pssBytes key. The
        // expected results (null, then 7) show that the presence of the key, not its value,
        // decides whether PSS is used on Android.
        const string json = """
            {"format":"memclean-profile","version":1,"platform":"android","processes":[
              {"key":"com.a","samples":[{"t":"2026-03-01T09:00:00+09:00","count":1,"privateBytes":5,"pssBytes":null},
                                        {"t":"2026-03-01T09:00:02+09:00","count":1,"privateBytes":7}]}],
             "cleanups":[{"t":"2026-03-01T09:00:01+09:00","failureBreakdown":{"other":2,"shizukuDenied":4,"otherCodes":{"13":2}}}]}
            """;

        var doc = ProfileSerializer.DeserializeJson(json);
        var samples = doc.Processes[0].Samples;

        Assert.Null(samples[0].ResolvePrimaryMemoryBytes(doc.Platform));
        Assert.Equal(7, samples[1].ResolvePrimaryMemoryBytes(doc.Platform));
        var breakdown = doc.Cleanups[0].FailureBreakdown!;
        // TotalFailed is 2, so the 4 under the unknown name is not counted.
        Assert.Equal((2, 2), (breakdown.TotalFailed, breakdown.OtherCodes!["13"]));
    }

    [Fact]
    public void SerializeCsv_WritesSortedRowsWithTruncatedPercent()
    {
        // The samples are passed newest first to show that SerializeCsv sorts them by time. 90.99
        // must print as 90.9 (cut, not rounded), and 50 must print as 50.0.
        var later = new SystemMemorySnapshot(Start.AddSeconds(2), 1000, 100, 90.99, null, null, null, null, null, null);
        var earlier = new SystemMemorySnapshot(Start, 1000, 500, 50, null, null, null, null, null, null);

        var csv = ProfileSerializer.SerializeCsv([later, earlier]);

        Assert.Equal(
            "t,totalBytes,availableBytes,usedPercent" + Environment.NewLine +
            "2026-03-01T09:00:00+09:00,1000,500,50.0" + Environment.NewLine +
            "2026-03-01T09:00:02+09:00,1000,100,90.9" + Environment.NewLine,
            csv);
    }
}
