/*
 * Pins rule helpers from the platform layer with fixed inputs: memory pressure levels, cleanup of
 * model and CPU names, the timing of the heavy-app tracker, and recognition of the standard temp
 * folder.
 */
using Crumbs.Platform;

namespace Crumbs.Tests;

public class PlatformRulesTests
{
    [Fact]
    public void PressureRisesWithMemoryLoadOrCommit()
    {
        // Raising the first argument to 85 gives 2, and raising the second to 95 of 100 gives 4. A
        // zero third argument still yields 1 and does not fail.
        Assert.Equal(1, LiveSampler.Pressure(50, 10, 100));
        Assert.Equal(2, LiveSampler.Pressure(85, 10, 100));
        Assert.Equal(4, LiveSampler.Pressure(50, 95, 100));
        Assert.Equal(1, LiveSampler.Pressure(50, 10, 0));
    }

    [Fact]
    public void ModelIsComposedFromTheUsefulFirmwareStrings()
    {
        // Placeholder strings are skipped in favour of the next useful pair, and a parenthesised
        // board code is dropped. With no usable name, the result is PC.
        Assert.Equal("Lenovo ThinkPad X1", SystemInfo.ComposeModel("LENOVO", "20XW", null, "ThinkPad X1", null, null));
        Assert.Equal("MSI MAG B550", SystemInfo.ComposeModel("To be filled by O.E.M.", "System Product Name", null, null, "Micro-Star International Co., Ltd.", "MAG B550 (MS-7C56)"));
        Assert.Equal("Dell XPS 13", SystemInfo.ComposeModel("Dell Inc.", "XPS 13", null, null, null, null));
        Assert.Equal("PC", SystemInfo.ComposeModel(null, "Default string", null, null, null, null));
        Assert.Equal("Intel Core i7-9700K CPU @ 3.60GHz", SystemInfo.PrettyCpu("Intel(R) Core(TM) i7-9700K CPU @ 3.60GHz "));
    }

    [Fact]
    public void HeavyAppsReportsAHangAfterTwoLooksAndBusyAfterTen()
    {
        var heavy = new HeavyApps();
        var reports = new List<(int Look, HeavyApps.Finding What)>();
        for (int look = 1; look <= 12; look++)
        {
            var totals = new Dictionary<string, (TimeSpan cpu, bool hung)> { ["app"] = (TimeSpan.FromMinutes(look), true) };
            // Cumulative CPU grows by a minute per look, and the app is hung throughout. Hung is
            // reported at the second look and busy at the eleventh, each only once.
            reports.AddRange(heavy.Update(totals, 1).Select(f => (look, f.what)));
        }
        Assert.Equal([(2, HeavyApps.Finding.Hung), (11, HeavyApps.Finding.Busy)], reports);
    }

    [Fact]
    public void StandardTempIsTheProfilesTempOrANumberedSessionUnderIt()
    {
        const string local = @"C:\Users\a\AppData\Local", profile = @"C:\Users\a";
        Assert.True(Folders.IsStandardTemp(@"C:\Users\a\AppData\Local\Temp\", local, profile));
        // A purely numbered folder under Temp counts as a session; a named one does not.
        Assert.True(Folders.IsStandardTemp(@"C:\Users\a\AppData\Local\Temp\2", local, profile));
        Assert.False(Folders.IsStandardTemp(@"C:\Users\a\AppData\Local\Temp\abc", local, profile));
        Assert.False(Folders.IsStandardTemp(@"D:\Temp", local, profile));
    }
}
