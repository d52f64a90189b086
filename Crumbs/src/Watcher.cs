using System.Diagnostics;
using Avalonia.Threading;
using Crumbs.Core;
using Crumbs.Platform;
using Crumbs.ViewModels;

namespace Crumbs;

/// <summary>
/// What Crumbs does while nobody is looking. Once a minute it checks memory and heavy apps; every
/// ten minutes the rest of what the notices and settings promise: the conditions in Notices.All,
/// the weekly scan, scheduled cleaning, auto-tidy, the weekly summary, apps removed elsewhere and
/// the licence. Notices go through AppModel.Notify, which applies the switches and the daily
/// limit; schedules are timed by the Settings.Last* stamps, so they outlive a restart. Reading the
/// machine happens off the UI thread, at low priority.
/// </summary>
public sealed class Watcher(AppModel model)
{
    /// <summary>Ten-minute rounds so far, and how long the last of each round took (--perf prints them).</summary>
    public static int Rounds { get; private set; }
    public static double TenMinuteMs { get; private set; }
    public static double MinuteMs { get; private set; }

    private readonly DispatcherTimer timer = new(DispatcherPriority.Background) { Interval = TimeSpan.FromMinutes(1) };
    private readonly HeavyApps heavy = new();
    private int minutes, shortMinutes;
    private bool busy, weekly, healthBad, cleanScheduled;
    private DateTime lastLook = DateTime.Now, licenseChecked;
    private List<InstalledApp>? apps;
    private HashSet<string>? updates;

    private Settings Settings => model.Settings;

    public void Start()
    {
        // These land on the UI thread (Apply and LoadHealth post them there; a clean runs on it).
        model.ScanCompleted += Scanned;
        model.HealthChecked += Health;
        model.CleaningFinished += Cleaned;
        timer.Tick += async (_, _) => await Tick();
        timer.Start();
    }

    private async Task Tick()
    {
        // A round still waiting on its work is not overlapped by the next one.
        if (busy) return;
        busy = true;
        try
        {
            // The demo shows the same thing every time, so nothing of this machine is read in it.
            var clock = Stopwatch.StartNew();
            if (!Demo.Active) await EachMinute();
            MinuteMs = clock.Elapsed.TotalMilliseconds;
            // The first full round comes a minute after the start, once the first scan has landed.
            if (minutes++ % 10 != 0) return;
            clock.Restart();
            if (!Demo.Active) await EveryTenMinutes();
            TenMinuteMs = clock.Elapsed.TotalMilliseconds;
            Rounds++;
        }
        finally { busy = false; }
    }

    private async Task EachMinute()
    {
        // Memory short (pressure level 4, as Diagnosis reads it) for ten minutes running.
        shortMinutes = model.Monitor.Stats.PressureLevel >= 4 ? shortMinutes + 1 : 0;
        if (shortMinutes == 10)
            model.Notify(NoticeKind.MemoryHigh, "Memory is running short",
                "Your PC has been short on memory for ten minutes. Closing an app you aren't using frees some.");

        // Every process is read for this, so only when the notice could show. HeavyApps counts a
        // streak of ten busy looks, one a minute.
        if (Wanted(NoticeKind.HeavyApp))
        {
            var now = DateTime.Now;
            var found = await Task.Run(() =>
            {
                using var calm = Background.Enter();
                return heavy.Update(HeavyApps.Look(), (now - lastLook).TotalMinutes);
            });
            lastLook = now;
            foreach (var (app, what) in found)
                model.Notify(NoticeKind.HeavyApp,
                    what == HeavyApps.Finding.Hung ? $"{app} isn't responding" : $"{app} is keeping the processor busy",
                    what == HeavyApps.Finding.Hung ? "It has stopped responding. You can close it from Apps."
                        : "It has used most of the processor for ten minutes.", app);
        }
    }

    /// <summary>A scheduled clean's report says what it freed.</summary>
    private void Cleaned(CleanReport report)
    {
        if (!cleanScheduled) return;
        cleanScheduled = false;
        if (report.Freed > 0)
            model.Notify(NoticeKind.ScheduledCleaningFinished, $"Scheduled cleaning freed {Fmt.Bytes(report.Freed)}",
                "Caches and temporary files. Your documents and photos stayed put.");
    }

    private async Task EveryTenMinutes()
    {
        var now = DateTime.Now;
        // Health and backups are read again on their own terms: HealthChecked looks at the one, and
        // the backups are looked at as the previous round read them.
        model.LoadHealth(false);
        if (Rounds > 0)
            Standing(NoticeKind.BackupOld, model.BackupIsOld, "Your backup is old",
                "There's been no backup for 14 days. Protection shows what's set up.");
        model.LoadBackup();
        if (model.LastScan is not null) Look();

        // The weekly scan. A scan from the last few minutes serves as this week's; otherwise one
        // runs now and is looked at when it lands.
        if (Settings.WeeklyScan && Due(Settings.LastWeeklyScan, 7) && !model.Scanning)
        {
            Settings.LastWeeklyScan = now;
            Settings.Save();
            if (model.LastScan is { } at && now - at < AppModel.FreshFor) Junk();
            else { weekly = true; model.Scan(); }
        }

        // Scheduled cleaning is Fix All on a timer, for licensed use only, as turning it on is.
        var days = Settings.ScheduledCleaning switch { "Weekly" => 7, "Monthly" => 30, _ => 0 };
        if (days > 0 && model.IsLicensed && Due(Settings.LastScheduledClean, days) && model.CanAct)
        {
            Settings.LastScheduledClean = now;
            Settings.Save();
            model.FixAll();
            // Only a clean that started, or the scan it waits for, ends in a report.
            cleanScheduled = !model.CanAct;
        }

        // Auto-tidy runs weekly; RunAutoTidy itself checks the licence again.
        if (Settings.AutoTidy && model.IsLicensed && Due(Settings.LastAutoTidy, 7))
        {
            Settings.LastAutoTidy = now;
            Settings.Save();
            var moved = await model.RunAutoTidy();
            if (moved > 0)
                model.Notify(NoticeKind.ScheduledCleaningFinished, $"Auto-tidy moved {Fmt.Plural(moved, "file")}",
                    "Old screenshots went to Pictures › Screenshots and old downloads to Downloads › Older. Nothing was deleted.");
        }

        // The weekly summary, on Monday from the morning on. It is stamped only once shown, so a
        // day already at its limit tries again at the next round; the boot log is read only for a
        // round the log would let it show in.
        if (now.DayOfWeek == DayOfWeek.Monday && now.Hour >= 8 && Due(Settings.LastWeeklySummary, 6)
            && model.NoticeLog.MayShow(NoticeKind.WeeklySummary, Settings.Notices, now, null, model.IsLicensed))
        {
            var startup = await Task.Run(() => StartupSpeed.Read(90));
            var (title, message) = model.WeeklySummaryText(startup);
            if (model.Notify(NoticeKind.WeeklySummary, title, message))
            {
                Settings.LastWeeklySummary = now;
                Settings.Save();
            }
        }

        // Trash on an external drive: each drive stands on its own until it is emptied or gone. The
        // drives standing are the log's, so one shown before a restart is cleared too.
        if (Wanted(NoticeKind.DriveHasTrash))
        {
            var limit = Settings.Notices.Threshold(NoticeKind.DriveHasTrash);
            var full = await Task.Run(() =>
            {
                using var calm = Background.Enter();
                return System.IO.DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Removable && d.IsReady)
                    .Select(d => (Drive: d.Name, Bytes: Disk.Size(Path.Combine(d.Name, "$Recycle.Bin"))))
                    .Where(d => d.Bytes > limit).ToList();
            });
            foreach (var (drive, bytes) in full)
                model.Notify(NoticeKind.DriveHasTrash, $"Drive {drive} has {Fmt.Bytes(bytes)} in its Recycle Bin",
                    "Files deleted from it wait there until the Recycle Bin is emptied.", drive);
            var prefix = $"{NoticeKind.DriveHasTrash}:";
            foreach (var gone in model.NoticeLog.Standing.Where(k => k.StartsWith(prefix)).Select(k => k[prefix.Length..])
                         .Except(full.Select(f => f.Drive), StringComparer.OrdinalIgnoreCase).ToList())
                model.NoticeCleared(NoticeKind.DriveHasTrash, gone);
        }

        await Removed();

        // The licence is looked at once a day; StillValid asks the server at most once a week.
        if (now - licenseChecked > TimeSpan.FromDays(1))
        {
            licenseChecked = now;
            await model.CheckLicense();
        }
    }

    /// <summary>
    /// Apps that left the installed list since the last round, without Crumbs removing them, are
    /// searched for what they left behind; the first round only takes the list.
    /// </summary>
    private async Task Removed()
    {
        var before = apps;
        var (now, found) = await Task.Run(() =>
        {
            using var calm = Background.Enter();
            var list = InstalledApps.List();
            var keys = list.Select(a => a.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var left = new List<(InstalledApp App, List<Leftover> Items)>();
            // An empty list is a failed read, not every app gone.
            if (before is null || list.Count == 0) return (list, left);
            foreach (var app in before.Where(a => !a.IsStore && !keys.Contains(a.Key)))
            {
                try
                {
                    var items = Leftovers.Find(app);
                    if (items is { Count: > 0 }) left.Add((app, items));
                }
                catch (Exception ex) when (ex is not OperationCanceledException) { ErrorLog.Write(ex); }
            }
            return (list, left);
        });
        if (now.Count > 0) apps = now;
        foreach (var (app, items) in found.Where(f => !model.UninstalledHere.Contains(f.App.Key)))
        {
            model.AddLeftovers(app, items);
            model.Notify(NoticeKind.LeftoversFound, $"{app.Name} left files behind",
                $"{Fmt.Bytes(items.Sum(i => i.Bytes))} it left behind can go. Uninstaller shows what.", app.Key);
        }
    }

    private void Scanned()
    {
        Look();
        Health();
        if (!weekly) return;
        weekly = false;
        Junk();
    }

    /// <summary>What the last scan says about the Recycle Bin, the disk and startup items.</summary>
    private void Look()
    {
        var result = model.Result;
        var bin = result.Cleanup.FirstOrDefault(c => c.Id == "trash")?.Bytes ?? 0;
        Standing(NoticeKind.RecycleBinBig, bin > Settings.Notices.Threshold(NoticeKind.RecycleBinBig),
            $"The Recycle Bin holds {Fmt.Bytes(bin)}", "Emptying it gives that space back.");
        var disk = result.Snapshot;
        Standing(NoticeKind.DiskAlmostFull, disk.DiskTotal > 0 && (disk.DiskFree < disk.DiskTotal / 10 || disk.DiskFree < 10 * Notices.GB),
            "Your disk is almost full", $"Only {Fmt.Bytes(disk.DiskFree)} is free. Space shows what's taking it.");

        // A startup item the log hasn't seen is new; the first set seen is only remembered.
        var log = model.NoticeLog;
        var items = result.Startup.Select(s => (Key: $"{s.Source}:{s.DisplayName}", Item: s)).ToList();
        if (log.KnownStartup.Count > 0)
            foreach (var (key, item) in items.Where(i => !log.KnownStartup.Contains(i.Key)))
                model.Notify(NoticeKind.NewStartupItem, $"{item.DisplayName} now starts with Windows",
                    "It added itself to startup. You can turn it off in Startup.", key);
        // Count rather than Any, so every item is added.
        if (items.Count(i => log.KnownStartup.Add(i.Key)) > 0) log.Save();
    }

    /// <summary>The junk the weekly scan found.</summary>
    private void Junk()
    {
        var junk = model.Result.DefaultCleanBytes;
        if (junk > Settings.Notices.Threshold(NoticeKind.JunkBuiltUp))
            model.Notify(NoticeKind.JunkBuiltUp, $"{Fmt.Bytes(junk)} of junk has built up",
                "Caches and temporary files that Fix All can clear.");
    }

    /// <summary>Drive and battery trouble when it starts, and updates that weren't there at the last look.</summary>
    private void Health()
    {
        var health = model.Health;
        var drive = health.Drive is { IsHealthy: false };
        var bad = drive || health.Battery?.Condition == "Replace soon";
        if (bad && !healthBad)
            model.Notify(NoticeKind.DriveOrBattery,
                drive ? "Your drive reports a problem" : "Your battery needs replacing soon",
                drive ? "Back up your files soon." : $"It holds {health.Battery!.HealthPercent}% of the charge it held when new.");
        healthBad = bad;

        var found = health.AppUpdates.Select(a => a.Name)
            .Concat(health.Windows?.WindowsUpdate is { } w ? [model.UpdateName(w)] : Array.Empty<string>()).ToHashSet();
        if (found.Any(u => updates?.Contains(u) != true))
            model.Notify(NoticeKind.UpdatesAvailable, $"{Fmt.Plural(model.UpdateCount, "update")} ready",
                string.Join(", ", found.Take(3)));
        updates = found;
    }

    /// <summary>
    /// A condition that stands until it ends: NoticeLog lets it show once, and clearing it when it
    /// ends makes the next time news again.
    /// </summary>
    private void Standing(NoticeKind kind, bool holds, string title, string body)
    {
        if (holds) model.Notify(kind, title, body);
        else model.NoticeCleared(kind);
    }

    /// <summary>Whether a notice could show at all, so the work behind it can be skipped when not.</summary>
    private bool Wanted(NoticeKind kind) =>
        Settings.Notices.Enabled && Settings.Notices.IsOn(kind) && (!Notices.Info(kind).Pro || model.IsLicensed);

    /// <summary>Never done, or done at least this many days ago.</summary>
    private static bool Due(DateTime? last, int days) => last is not { } at || DateTime.Now - at >= TimeSpan.FromDays(days);
}
