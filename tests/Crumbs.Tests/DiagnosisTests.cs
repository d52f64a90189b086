/*
 * Checks the findings Diagnosis.Findings draws from a ScanResult and a live memory-pressure level:
 * their titles, order, severity, subtitles, fixes and score penalties. Each test starts from
 * Scan(), a quiet machine, changes one area and asserts on the list that comes back. Find passes
 * the pressure level through LiveStats, and Titles keeps just the titles.
 */
using Crumbs.Core;

namespace Crumbs.Tests;

public class DiagnosisTests
{
    const long GB = 1L << 30;

    /// <summary>
    /// 16UL &lt;&lt; 30 is 16 GB of memory; with 8 cores and 250 GB of 500 free, the first test
    /// shows this machine yields no findings.
    /// </summary>
    static ScanResult Scan() =>
        new() { Snapshot = { RamBytes = 16UL << 30, Cores = 8, DiskTotal = 500 * GB, DiskFree = 250 * GB } };

    static List<Finding> Find(ScanResult r, int pressure = 0) =>
        Diagnosis.Findings(r, new LiveStats { PressureLevel = pressure });

    static List<string> Titles(ScanResult r, int pressure = 0) => Find(r, pressure).Select(f => f.Title).ToList();

    /// <summary>
    /// A category selected by default with one item of the given size, which is the junk counted as
    /// clearable.
    /// </summary>
    static CleanupCategory Junk(long bytes) => new() { SelectedByDefault = true, Items = [new() { Bytes = bytes }] };

    [Fact]
    public void AHealthyScanSaysNothingAndProblemsComeWorstFirst()
    {
        Assert.Empty(Find(Scan()));

        var r = Scan();
        r.Cleanup = [Junk(GB)];
        r.Snapshot.DiskFree = 40 * GB;
        r.CrashCount = 2;
        var f = Find(r);
        // Findings are ordered worst first. The two crashes are critical, 40 GB free of 500 gives
        // the storage warning, and 1 GB of default-selected junk is a notice.
        Assert.Equal(["Crashed 2× this month", "Storage is getting full", "Clear caches and temporary files"],
            f.Select(x => x.Title));
        Assert.Equal([Severity.Critical, Severity.Warning, Severity.Notice], f.Select(x => x.Severity));
        // 1 GB of junk costs 2 points; the startup test shows 25 GB costing 5.
        Assert.Equal(2, f[2].ScorePenalty);
    }

    [Fact]
    public void MemoryFindings()
    {
        // Pressure level 4 alone gives one critical finding, and level 2 gives the milder one on
        // the next line.
        Assert.Equal(Severity.Critical, Assert.Single(Find(Scan(), pressure: 4)).Severity);
        Assert.Equal("Memory is under pressure", Assert.Single(Titles(Scan(), pressure: 2)));

        var r = Scan();
        r.Snapshot.PagefileUsed = 5UL << 30;
        // The system Kernel process and Us, whose ExePath is this test process, aren't named for
        // memory even at 6 GB each.
        r.Processes =
        [
            new() { Name = "Chrome", MemoryBytes = 5UL << 30, HasWindow = true },
            new() { Name = "Small", MemoryBytes = 1UL << 30, Cpu = 30 },      // 2.4 of 8 cores
            new() { Name = "Idle", Cpu = 20 },                                // 1.6 cores
            new() { Name = "Kernel", MemoryBytes = 6UL << 30, IsSystem = true },
            new() { Name = "Us", MemoryBytes = 6UL << 30, ExePath = Environment.ProcessPath },
            new() { Name = "VirtualBox", MemoryBytes = 5UL << 30 },         // named once, for memory
            new() { Name = "vmmem", MemoryBytes = 2UL << 30, IsSystem = true },
        ];
        var f = Find(r);
        // Memory users come first, then the 5 GB of pagefile use, then processor use. Small at 2.4
        // cores is named, and Idle at 1.6 is not.
        Assert.Equal(["Chrome is using 5 GB of memory", "VirtualBox is using 5 GB of memory",
            "Using the disk as extra memory", "Small is working hard", "vmmem is running a virtual machine"],
            f.Select(x => x.Title));
        // 5 GB of 16 GB is 31%.
        Assert.Equal("31% of your PC's memory", f[0].Subtitle);
        // The windowed app gets a Quit fix, and the windowless one only a link to the Apps page.
        Assert.IsType<FixAction.Quit>(f[0].Fix);
        Assert.Equal(new FixAction.Open(Page.Apps), f[1].Fix);
    }

    [Fact]
    public void EventsOfTheLastTwoWeeks()
    {
        var now = DateTime.Now;
        var r = Scan();
        r.Processes = [new() { Name = "Chrome" }];
        // The three out-of-memory events from a day ago count; the two from 30 days ago fall
        // outside the two weeks.
        r.MemoryEvents = [.. Enumerable.Repeat(new MemoryEvent(now.AddDays(-1), "chrome", 1), 3),
            new(now.AddDays(-30), "Edge", 1), new(now.AddDays(-30), "Edge", 1)];
        r.AppEvents =
        [
            new(now, "Teams", "Stopped responding", false), new(now, "Teams", "Stopped responding", false),
            new(now, "Teams", "Stopped working", false),
            new(now, "Zoom", "Stopped responding", false), new(now, "Zoom", "Stopped working", false),
            new(now, "Solo", "Stopped working", false),
            new(now, "Explorer", "Stopped working", true), new(now, "Explorer", "Stopped working", true),
            new(now.AddDays(-20), "Old", "Stopped working", false), new(now.AddDays(-20), "Old", "Stopped working", false),
        ];
        var f = Find(r);
        // The app with two freezes and a crash is named for freezing, and the one with one of each
        // for crashing. The single crash, the events flagged true and the 20-day-old pair give
        // nothing.
        Assert.Equal(["Ran out of memory 3× in 2 weeks", "Teams keeps freezing", "Zoom keeps crashing"],
            f.Select(x => x.Title));
        Assert.Equal(Severity.Critical, f[0].Severity);
        // The culprit named in the events is matched to the running process regardless of case.
        Assert.Equal("Mostly caused by chrome", f[0].Subtitle);

        // The culprit has gone, so it is only a warning that costs little.
        r.Processes = [];
        var gone = Find(r)[0];
        // With that process gone, the finding drops to a warning costing 2 points.
        Assert.Equal((Severity.Warning, 2), (gone.Severity, gone.ScorePenalty));
        Assert.Equal("Caused by chrome, which isn't running now", gone.Subtitle);
    }

    [Fact]
    public void StartupSpaceAndUptimeFindings()
    {
        var r = Scan();
        // Three entries have a missing target, but only the two with the default user scope are
        // counted and put in the fix.
        r.Startup =
        [
            new() { TargetMissing = true }, new() { TargetMissing = true },
            new() { TargetMissing = true, IsUserScope = false }, new(),
        ];
        // 20 GB free of 500 crosses the almost-full line, a step past the getting-full warning
        // seen at 40 GB.
        r.Snapshot.DiskFree = 20 * GB;
        // Only the default-selected 25 GB counts as clearable; the unselected 5 GB category is not
        // counted.
        r.Cleanup = [Junk(25 * GB), new() { Items = [new() { Bytes = 5 * GB }] }];
        r.Snapshot.BootTime = DateTime.Now.AddDays(-15);
        var f = Find(r);
        Assert.Equal(["Storage is almost full", "Broken startup items", "Clear caches and temporary files",
            "Time for a restart"], f.Select(x => x.Title));
        Assert.Equal("2 leftover startup entries from a deleted app", f[1].Subtitle);
        Assert.Equal(2, Assert.IsType<FixAction.RemoveStartup>(f[1].Fix).Items.Count);
        Assert.Equal(("25 GB can be safely cleared", 5), (f[2].Subtitle, f[2].ScorePenalty));
        // A boot time 15 days back reads as 15d.
        Assert.Equal("Running for 15d straight", f[3].Subtitle);
    }

    [Fact]
    public void BusySystemProcessesGetOneNotePerActivity()
    {
        var r = Scan();
        r.Processes =
        [
            new() { Name = "SearchIndexer", Cpu = 20, IsSystem = true },
            new() { Name = "SearchProtocolHost", Cpu = 15, IsSystem = true },
            new() { Name = "dwm", Cpu = 50, IsSystem = true },     // no activity label
            new() { Name = "MsMpEng", Cpu = 4, IsSystem = true },  // under 0.4 of a core
        ];
        // SearchIndexer and SearchProtocolHost fold into one Windows Search note, and the other
        // two add nothing.
        var f = Assert.Single(Find(r));
        Assert.Equal((Severity.Info, "Windows Search indexing"), (f.Severity, f.Title));
    }
}
