/*
 * Runs self-test checks against the real machine and against core logic, each returning a one-line
 * summary for a report. Failure conditions go to Ensure as a condition plus message. Several
 * checks compare a platform reader's answer with an independent count made elsewhere in this
 * partial class, within a stated tolerance. CheckIgnoreList builds its input in memory with paths
 * under Root, and DeleteRoot removes that folder tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Crumbs.Core;
using Crumbs.ViewModels;

namespace Crumbs;

internal static partial class SelfTest
{
    /// <summary>
    /// Removes Root and everything under it recursively, so nothing placed there by other checks
    /// survives this call.
    /// </summary>
    static void DeleteRoot()
    {
        Directory.Delete(Root, true);
    }

    static string CheckNotices()
    {
        string path = AppModel.NoticesPath;
        Ensure(File.Exists(path), path + " is missing");
        string notices = File.ReadAllText(path);
        // Each string must appear in the notices file verbatim, compared ordinally and so
        // case-sensitively.
        string[] venues =
        {
            "Packages: Avalonia,",
            "Packages: SkiaSharp,",
            "Microsoft.NETCore.App.Runtime.win-x64",
        };
        foreach (string venue in venues)
        {
            Ensure(
                notices.Contains(venue, StringComparison.Ordinal),
                $"no \"{venue}\" in {Path.GetFileName(path)}");
        }
        // Size uses integer division of the character count, so 2,500 characters report as 2 KB.
        return $"{Path.GetFileName(path)}, {notices.Length / 1024} KB, next to Crumbs.exe";
    }

    static string CheckIgnoreList()
    {
        string ignoredFolder = Path.Combine(Root, "ignored");
        // One default-selected category holds two items: 100 bytes outside the ignored folder and
        // 900 bytes inside it.
        ScanResult result = new ScanResult
        {
            Cleanup =
            [
                new CleanupCategory
                {
                    Id = "test", Name = "Test", SelectedByDefault = true,
                    Items =
                    [
                        new CleanItem { Name = "kept", Bytes = 100, Paths = [Path.Combine(Root, "other")] },
                        new CleanItem { Name = "ignored", Bytes = 900, Paths = [Path.Combine(ignoredFolder, "cache")] },
                    ],
                },
            ],
        };
        // The folder is passed with a trailing backslash, and Apply must report that it changed
        // the result.
        Ensure(IgnoreList.Apply(result, [ignoredFolder + "\\"]), "applying the list changed nothing");
        // Only the 100-byte item may remain in the default plan, so the 900 bytes under the
        // ignored folder must have been removed.
        Ensure(result.DefaultItems.Single().Name == "kept" && result.DefaultCleanBytes == 100, "the ignored folder is still planned");
        return "an item inside an ignored folder left the plan; the rest stayed";
    }

    static string CheckLiveStats()
    {
        Platform.LiveSampler sampler = new Platform.LiveSampler();
        // The first sample's result is discarded, and the second is taken a second later, so any
        // reading based on a difference spans that interval.
        sampler.Sample();
        Thread.Sleep(1000);
        LiveStats s = sampler.Sample();
        Ensure(s.MemoryTotal > 0 && s.MemoryUsed != 0, "memory wasn't read");
        double cpu = s.CpuPercent;
        // CPU must lie in the closed range 0 to 100.
        Ensure(cpu >= 0 && cpu <= 100, $"CPU reading out of range: {s.CpuPercent}");
        return $"CPU {s.CpuPercent:0.0}%, memory {Fmt.Bytes(s.MemoryUsed)} of {Fmt.Bytes(s.MemoryTotal)}, pressure level {s.PressureLevel}";
    }

    static async Task<string> CheckSpaceScan()
    {
        // Falls back to Home when there is no Downloads folder.
        string folder = Platform.Folders.Downloads ?? Home;
        SpaceNode node = await Platform.SpaceScanner.ScanAsync(folder, null, default(CancellationToken), true);
        var (files, folders, contentBytes) = Count(folder);
        long cluster = Platform.FileWalk.ClusterSize(folder);
        // The scanner's item count may exceed the file count, since folders can be counted as
        // items too.
        Ensure(node.Items >= files, $"{node.Items} items counted, but {files} files are there");
        // On-disk size may be up to one cluster per file below the content total, and up to one
        // cluster per file, per folder and for the root above it. With 10 files, 2 folders,
        // 4096-byte clusters and 1,000,000 content bytes, the accepted range is 959,040 to
        // 1,053,248.
        Ensure(
            node.Bytes >= contentBytes - files * cluster && node.Bytes <= contentBytes + (files + folders + 1) * cluster,
            $"on disk {Fmt.Bytes(node.Bytes)} vs {Fmt.Bytes(contentBytes)} of file contents ({files} files)");
        return $"{folder}: {Fmt.Bytes(node.Bytes)} on disk, {node.Items} items; independent count {files} files in {folders} folders, {Fmt.Bytes(contentBytes)} of contents";
    }

    static async Task<string> CheckLargeAndOld()
    {
        long read = 0;
        List<LargeOldFile> files = await Platform.LargeOldFiles.FindAsync(
            new Progress<SpaceProgress>(p => read = Math.Max(read, p.Items)),
            default(CancellationToken));
        // Counts large and old files under Home independently, with the AppData path as the second
        // argument, for comparison with FindAsync.
        var (large, old, scanned) = LargeAndOld(Home, Path.Combine(Home, "AppData"));
        int found = files.Count(f => f.IsLarge), foundOld = files.Count(f => f.IsOld);
        // Each count may differ by the larger of 2 and 2% of the independent count. With 300 large
        // files the tolerance is 6, and with 40 it is 2.
        Ensure(
            Math.Abs(found - large) <= Math.Max(2, large / 50) && Math.Abs(foundOld - old) <= Math.Max(2, old / 50),
            $"found {found} large and {foundOld} old; an independent count says {large} and {old}");
        string summary = $"{found} over 100 MB, {foundOld} not changed in a year, {Fmt.Bytes(files.Sum(f => f.Bytes))} in all, across {scanned:N0} files; " +
            $"an independent count agrees ({large} and {old})";
        // The first entry is labelled the largest, so this relies on the order FindAsync returns.
        LargeOldFile? biggest = files.FirstOrDefault();
        return summary + (biggest != null ? "; largest " + Path.GetFileName(biggest.Path) + " " + Fmt.Bytes(biggest.Bytes) : "");
    }

    static string WindowsTidy()
    {
        List<TidySuggestion> suggestions = Platform.TidySuggestions.Scan(default(CancellationToken));
        // Groups suggestions by Kind, giving each group's count and summed bytes.
        return suggestions.Count == 0
            ? "nothing to tidy"
            : string.Join(", ", suggestions
                .GroupBy(t => t.Kind)
                .Select(g => $"{g.Count()} {g.Key} ({Fmt.Bytes(g.Sum(t => t.Bytes))})"));
    }

    static string BrowserTraces()
    {
        List<BrowserPrivacy> browsers = Platform.Privacy.Scan();
        // A non-null Owner marks the browser as open. Items with an Entries count are shown as
        // pages, and the rest as bytes.
        return browsers.Count == 0
            ? "no supported browser found"
            : string.Join("; ", browsers.Select(b =>
                b.Browser + (b.Owner != null ? " (open)" : "") + ": " +
                string.Join(", ", b.Items.Select(i => i.Key + " " +
                    (i.Value.Entries is { } n ? n + " pages" : Fmt.Bytes(i.Value.Bytes)))) +
                (b.HistoryNote != null ? " [history left to the browser]" : "")));
    }

    static string CheckExtensions()
    {
        List<ExtensionBrowser> extensions = Platform.BrowserExtensions.Scan();
        return extensions.Count == 0
            ? "no browsers with profiles"
            : string.Join("; ", extensions.Select(b =>
                $"{b.Name}: {b.Extensions.Count} ({b.Extensions.Count(e => !e.Enabled)} off), page {(b.CanOpenPage ? "can open" : "can't open")}"));
    }

    static string CheckSecurity()
    {
        List<SecurityCheck> checks = Platform.SecurityCheckup.Run();
        // Needs at least five checks, each with a non-empty settings page.
        Ensure(checks.Count >= 5, $"only {checks.Count} checks came back");
        Ensure(checks.All(c => !string.IsNullOrEmpty(c.SettingsUri)), "a check has no settings page to open");
        return string.Join("; ", checks.Select(c => $"{c.Title} {c.Status}"));
    }

    /// <summary>
    /// Used as a method group to count apps with a recorded last use.
    /// </summary>
    static bool HasLastUse(AppAccess app) => app.LastUsed is not null;

    static string CheckCameraMic()
    {
        List<CapabilityAccess> access = Platform.CameraMicAccess.Scan();
        Ensure(access.Count >= 3, $"only {access.Count} permissions were read");
        // A permission reads "on" only when both device and app access are allowed.
        return string.Join("; ", access.Select(c =>
            $"{c.Name}: {(c.DeviceAllowed && c.AppsAllowed ? "on" : "off")}, {c.Apps.Count} apps, {c.Apps.Count(HasLastUse)} with a last use" +
            (c.InUse.Any() ? ", in use by " + string.Join(", ", c.InUse.Select(app => app.Name)) : "")));
    }

    static string CheckBackups()
    {
        BackupInfo info = Platform.BackupStatus.Read();
        List<MobileBackup> mobile = Platform.MobileDeviceBackups.Scan();
        // Lists only sources that cover files. The last backup time uses the current culture's "g"
        // format, or "unknown" when it is missing.
        string description = info.Configured
            ? $"set up ({string.Join(", ", info.Sources.Where(s => s.CoversFiles).Select(s => s.Name))}), last {info.LastBackup?.ToString("g") ?? "unknown"}"
            : "no backup of files set up";
        return $"{description}; {mobile.Count} iPhone/iPad backups";
    }

    static string CheckStartupItems()
    {
        List<StartupItem> startup = Platform.Startup.Scan();
        // An empty startup list fails the check.
        Ensure(startup.Count > 0, "no startup items were read");
        return $"{startup.Count} items, {startup.Count(i => i.Enabled)} on, {startup.Count(i => i.TargetMissing)} broken, sources: " + string.Join(", ", startup.GroupBy(i => i.Source).Select(g => $"{g.Count()} {g.Key}"));
    }

    static string CheckStartupSpeed()
    {
        StartupSpeedInfo speed = Platform.StartupSpeed.Read(90);
        // Latest must be present before it is dereferenced in the summary.
        Ensure(speed.Latest != null, "no starts found in Windows' logs");
        return $"{speed.Boots.Count} starts read ({speed.Source}), last {speed.Latest!.TotalSeconds:0.0} s on {speed.Latest.Date:g}, usual {speed.AverageSeconds:0.0} s, {speed.SlowItems.Count} startup apps holding it up";
    }

    static string CheckDriveHealth()
    {
        Core.DriveInfo drive = Platform.Health.Drive();
        // A null drive fails here, before the null-forgiving access below.
        Ensure(drive != null, "the system drive's health wasn't read");
        return $"{drive!.Name}: {drive.Status}, {drive.MediaType}, wear {drive.WearPercent?.ToString() ?? "-"}%";
    }

    static string CheckWindowsUpdate()
    {
        // A null result means Windows Update gave no answer within the 90-second limit. At most
        // three titles are listed.
        List<WindowsUpdateItem> pending = Platform.WindowsUpdate.Pending(TimeSpan.FromSeconds(90));
        Ensure(pending != null, "Windows Update couldn't be asked within 90 s");
        return pending!.Count == 0 ? "up to date" : $"{pending.Count} waiting: {string.Join("; ", pending.Take(3).Select(u => u.Title))}";
    }
}
