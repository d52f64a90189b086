/*
 * Turns a scan into dry-run text for a TextWriter. The overloads without a ScanResult run a fresh
 * scan first. Plan writes one tab-separated line per path that the default cleanup selection would
 * remove, plus broken user-scope startup entries. Print writes a readable summary: the system
 * snapshot, findings, cleanup categories with their largest items, then startup and event counts.
 */
using System.Threading;
using Crumbs.Core;

namespace Crumbs.Platform;

/// Dry-run readouts of a scan as text.
public static class Report
{
    static ScanResult Scan()
    {
        // The first Sample result is discarded. The second, taken 250 ms later, is what FullScan
        // receives, so callers block for that wait plus the whole scan.
        var live = new LiveSampler();
        live.Sample();
        Thread.Sleep(250);
        return Scanner.FullScan(live.Sample());
    }

    public static void Plan(TextWriter o) => Plan(o, Scan());

    /// Lists what a cleanup with the default selection would remove, one line per path.
    public static void Plan(TextWriter o, ScanResult r)
    {
        // Items are matched to the default selection by Id. Each path gets its own line.
        var chosen = r.DefaultItems.Select(i => i.Id).ToHashSet();
        // A single-path item prints its own Bytes. With several paths, each line is measured with
        // Disk.Size, so an item with three paths prints three sizes.
        foreach (var c in r.Cleanup)
            foreach (var item in c.Items.Where(i => chosen.Contains(i.Id)))
                foreach (var p in item.Paths)
                    o.WriteLine($"{c.Id}\t{Mode(item)}\t{Fmt.Bytes(item.Paths.Count == 1 ? item.Bytes : Disk.Size(p))}\t{p}" +
                        (item.Owner is not null ? "\tcloses " + item.Owner.Name : ""));
        // Broken startup entries in user scope are removed too.
        foreach (var s in r.Startup.Where(s => s.TargetMissing && s.IsUserScope))
            o.WriteLine("startup\tremove\t-\t" + Location(s));
    }

    /// <summary>
    /// The checks run in order: Recycle, then EditDatabase, then EmptyInPlace. A Recycle item that
    /// also has EmptyInPlace set still prints "recycle".
    /// </summary>
    static string Mode(CleanItem i) => i.Removal is Removal.Recycle ? "recycle" : i.Removal is Removal.EditDatabase ? "edit" : i.EmptyInPlace ? "empty" : "delete";

    /// <summary>
    /// Folder and task entries fall back to Label when their path is null. Any other source uses
    /// PackageKey or Label.
    /// </summary>
    static string Location(StartupItem s) => s.Source switch
    {
        StartupSource.RunKey => s.RegistryKey + "\\" + s.Label,
        StartupSource.StartupFolder => s.FilePath ?? s.Label,
        StartupSource.ScheduledTask => s.TaskPath ?? s.Label,
        _ => s.PackageKey ?? s.Label,
    };

    public static void Print(TextWriter o) => Print(o, Scan());

    public static void Print(TextWriter o, ScanResult r)
    {
        var s = r.Snapshot;
        o.WriteLine($"{s.Model} | {s.CpuName} | {Fmt.Bytes(s.RamBytes)} | up {Fmt.Duration(s.Uptime)}");
        o.WriteLine($"Disk free {Fmt.Bytes(s.DiskFree)} of {Fmt.Bytes(s.DiskTotal)} | page file {Fmt.Bytes(s.PagefileUsed)} | apps {Fmt.Bytes(s.AppsBytes)} | health {r.Score}/100");
        o.WriteLine();
        o.WriteLine("Findings:");
        foreach (var f in r.Findings) o.WriteLine($"  [{f.Severity.Label()}] {f.Title} - {f.Subtitle}" + (f.FixLabel is not null ? "  [" + f.FixLabel + "]" : ""));

        o.WriteLine();
        o.WriteLine("Cleanup (default selection " + Fmt.Bytes(r.DefaultCleanBytes) + "):");
        foreach (var c in r.Cleanup)
        {
            o.WriteLine($"  {(c.SelectedByDefault ? "[x]" : "[ ]")} {c.Name}: {Fmt.Bytes(c.Bytes)} in {c.Items.Count} item(s)");
            // Only the eight largest items per category are listed, while the count above covers
            // all of them.
            foreach (var item in c.Items.OrderByDescending(i => i.Bytes).Take(8))
                o.WriteLine($"        {Fmt.Bytes(item.Bytes),-10} {item.Name}" + (item.Owner is not null ? "  (closes " + item.Owner.Name + ")" : "") + (item.Removal == Removal.Recycle ? "  [to Recycle Bin]" : ""));
        }
        o.WriteLine();

        // This lists every entry whose target is missing, in any scope. Plan only removes the
        // user-scope ones.
        var broken = r.Startup.Where(i => i.TargetMissing).Select(i => i.DisplayName);
        o.WriteLine($"Startup items: {r.Startup.Count}, broken: [{string.Join(", ", broken)}]");
        o.WriteLine($"Memory events (30d): {r.MemoryEvents.Count} | app crashes and freezes: {r.AppEvents.Count} | blue screens: {r.CrashCount} | unexpected shutdowns: {r.UnexpectedShutdowns}");
    }
}
