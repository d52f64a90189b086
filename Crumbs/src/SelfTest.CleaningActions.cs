/*
 * Exercises the cleanup features end to end against throwaway files, registry keys and a process
 * made on the spot, and returns a one-line summary of what each check proved. Each check builds
 * its fixture, runs the real code path (uninstalling, finding leftovers, recycling, backing up
 * registry keys, measuring folders, spotting busy processes), asserts with Ensure, then undoes its
 * own changes through the same Undo calls the app uses. Anything that could outlive a check is
 * registered in made with a label and a removal action. Results carries the scan, battery and
 * update data from one check to the next, so ScansEverything has to run before PlansFixAll.
 */
using System.Diagnostics;
using Crumbs.Core;
using Crumbs.Platform;
using Microsoft.Win32;

namespace Crumbs;

/// <summary>
/// Proves the cleaning actions against real, disposable files.
/// </summary>
static partial class SelfTest
{
    /// <summary>
    /// Installs a fake app in the current user's hive and uninstalls it for real. Its uninstaller
    /// only deletes its own Uninstall entry, so the AppData folder, install folder and Software key
    /// stay behind as the leftovers the rest of the check has to find, remove and restore.
    /// </summary>
    static async Task<string> UninstallsLeftoverApp()
    {
        var roaming = Path.Combine(Folders.RoamingAppData, FakeApp);
        var install = Path.Combine(Folders.LocalAppData, "Programs", FakeApp);
        var software = @"Software\SelfTestLeftoverApp";
        var entry = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SelfTestLeftoverApp";
        // Refuses to run over a fake app left by an earlier run, since those keys and folders
        // would hide whether this run created them.
        Ensure(!Directory.Exists(roaming) && !Directory.Exists(install)
               && Registry.CurrentUser.OpenSubKey(software) == null && Registry.CurrentUser.OpenSubKey(entry) == null,
            "a previous self-test's fake app is still on this PC; remove it first");
        // Registered before anything is created, and each step tolerates a missing folder or key,
        // so a removal action run at any point only clears what exists.
        made.Add(("fake app", () =>
        {
            if (Directory.Exists(roaming)) Directory.Delete(roaming, true);
            if (Directory.Exists(install)) Directory.Delete(install, true);
            Registry.CurrentUser.DeleteSubKeyTree(software, false);
            Registry.CurrentUser.DeleteSubKeyTree(entry, false);
        }));

        Write(Path.Combine(roaming, "settings.json"), 4000);
        Write(Path.Combine(install, "SelfTestLeftoverApp.exe"), 64000);
        using (var prefs = Registry.CurrentUser.CreateSubKey(software + @"\Prefs"))
            prefs.SetValue("Theme", "dark");
        using (var key = Registry.CurrentUser.CreateSubKey(entry))
        {
            key.SetValue("DisplayName", "SelfTest Leftover App");
            key.SetValue("Publisher", "SelfTest Leftover App");
            key.SetValue("DisplayVersion", "1.0");
            key.SetValue("InstallLocation", install);
            // The uninstall command is reg.exe deleting this very entry with /f, so running it
            // takes the app off the installed list without prompting.
            key.SetValue("UninstallString", $"\"{Path.Combine(Environment.SystemDirectory, "reg.exe")}\" delete \"HKCU\\{entry}\" /f");
        }

        // SingleOrDefault also throws if two installed entries end with the fake app's key, so a
        // duplicate fails the check instead of picking one at random.
        var app = InstalledApps.List().SingleOrDefault(a => a.Key.EndsWith(FakeApp, StringComparison.OrdinalIgnoreCase));
        Ensure(app != null, "the fake app isn't in the installed apps list");
        // The one-minute token bounds how long a stuck uninstaller can hold the test.
        var result = await new WindowsActions().Uninstall(app!, true, new CancellationTokenSource(TimeSpan.FromMinutes(1)).Token);
        Ensure(result == UninstallResult.Removed, $"running its uninstaller ended as {result}");

        var leftovers = Platform.Leftovers.Find(app!);
        Ensure(leftovers.Any(l => l.Path.Equals(roaming, StringComparison.OrdinalIgnoreCase)), "its AppData folder wasn't found");
        Ensure(leftovers.Any(l => l.Path.Equals(install, StringComparison.OrdinalIgnoreCase)), "its install folder wasn't found");
        Ensure(leftovers.Any(l => l.IsRegistry && l.Path.Equals(@"HKCU\" + software, StringComparison.OrdinalIgnoreCase)), "its registry key wasn't found");
        // The offered leftovers must be exactly these three paths, in either case; anything else
        // found would be offered for deletion against an unrelated app.
        string[] mine = [roaming, install, @"HKCU\" + software];
        var others = leftovers.Where(l => !mine.Contains(l.Path, StringComparer.OrdinalIgnoreCase)).Select(l => l.Path).ToList();
        Ensure(others.Count == 0, "it also offered things that aren't the fake app's: " + string.Join("; ", others));

        var backups = Path.Combine(Root, "registry-backups");
        // Folders go to the Recycle Bin and the key is exported to a .reg file under Root before
        // removal, which is what lets Undo below bring both back.
        var outcome = Uninstaller.RemoveLeftovers(app!, leftovers, backups);
        Ensure(outcome.Files.Ok && !Directory.Exists(roaming) && !Directory.Exists(install), "the folders didn't go to the Recycle Bin");
        var backup = outcome.RegistryBackup;
        Ensure(backup != null && File.Exists(backup) && outcome.KeysRemoved == 1 && Registry.CurrentUser.OpenSubKey(software) == null,
            "the registry key wasn't backed up and removed");

        // Restore reports how many recycled items came back in Item1, and that must equal the
        // number recycled. RestoreRegistry must import the single backup so the Prefs value reads
        // "dark" again.
        var restored = Remover.Restore(outcome.Files.Recycled);
        var imported = Uninstaller.RestoreRegistry([outcome.RegistryBackup!]);
        using var restoredPrefs = Registry.CurrentUser.OpenSubKey(software + @"\Prefs");
        Ensure(restored.Item1 == outcome.Files.Recycled.Count && Directory.Exists(roaming) && Directory.Exists(install), "Undo didn't put the folders back");
        Ensure(imported == 1 && restoredPrefs?.GetValue("Theme") as string == "dark", "Undo didn't import the .reg backup");
        return $"its uninstaller ran and Windows stopped listing it; {leftovers.Count} leftovers found ({string.Join(", ", leftovers.Select(l => l.Kind))}), "
            + $"moved to the Recycle Bin with the key in {Path.GetFileName(outcome.RegistryBackup)}; Undo put it all back";
    }

    /// <summary>
    /// Checks that an app's size is measured as space on disk, that the result is remembered in a
    /// JSON cache file, that the cache is ignored once the folder changes, and that measuring
    /// honours cancellation.
    /// </summary>
    static string MeasuresAppSizes()
    {
        var folder = Path.Combine(Root, "sizes", "Sized App");
        Write(Path.Combine(folder, "app.exe"), 300000);
        Write(Path.Combine(folder, "data", "a.pak"), 1000000);
        Write(Path.Combine(folder, "data", "b.pak"), 5000);
        // The expected total is built from the same cluster size the measurement sees, so the
        // check does not depend on the drive's allocation unit.
        var cluster = FileWalk.ClusterSize(folder);
        var expected = Round(300000L, cluster) + Round(1000000L, cluster) + Round(5000L, cluster);
        var measured = AppSizes.Measure(folder, CancellationToken.None);
        Ensure(measured == expected, $"measured {measured:N0} bytes on disk, expected {expected:N0}");

        var cache = AppSizes.Cache.Load(Path.Combine(Root, "sizes", "app-sizes.json"));
        var app = new InstalledApp { Name = "Sized App", Key = "sized", InstallLocation = folder, EstimatedBytes = 1 };
        // The app carries an EstimatedBytes of 1, yet a folder with no cached entry must still
        // come back as pending, with MeasuredBytes left null.
        var pending = AppSizes.UseRemembered([(app, folder)], cache);
        Ensure(pending.Count == 1 && app.MeasuredBytes == null, "a folder never measured counted as remembered");

        long? heard = null;
        // The callback records the size reported for the pending folder. The reload below expects
        // that size from the same file, so MeasureAll has to have saved it there.
        AppSizes.MeasureAll(pending, cache, (_, bytes) => heard = bytes, [folder], CancellationToken.None);
        Ensure(heard == expected, $"measuring in the background gave {heard}");

        // A fresh app object with nothing measured must pick the size straight from the reloaded
        // cache, leaving nothing pending.
        var again = new InstalledApp { Name = "Sized App", Key = "sized", InstallLocation = folder };
        var reloaded = AppSizes.Cache.Load(Path.Combine(Root, "sizes", "app-sizes.json"));
        Ensure(AppSizes.UseRemembered([(again, folder)], reloaded).Count == 0 && again.MeasuredBytes == expected,
            "the saved size wasn't used the next time");

        Write(Path.Combine(folder, "new.dll"), 10000);
        // Setting the folder's write time a minute ahead makes it differ from the remembered one,
        // so the cached size must be treated as stale and the folder queued again.
        Directory.SetLastWriteTimeUtc(folder, DateTime.UtcNow.AddMinutes(1));
        Ensure(AppSizes.UseRemembered([(again, folder)], reloaded).Count == 1, "a folder that changed wasn't measured again");

        var stopped = false;
        using (var cancel = new CancellationTokenSource())
        {
            // The token is cancelled before Measure starts, so Measure has to throw
            // OperationCanceledException rather than finish the walk.
            cancel.Cancel();
            try
            {
                AppSizes.Measure(folder, cancel.Token);
            }
            catch (OperationCanceledException)
            {
                stopped = true;
            }
        }
        Ensure(stopped, "measuring didn't stop when cancelled");
        return Fmt.Bytes(expected) + " on disk, exactly as expected; remembered across a reload, measured again once the folder changed, and it stops when cancelled";
    }

    /// <summary>
    /// Checks how silent uninstall commands are built. A Windows Installer app's /I command becomes
    /// msiexec.exe from the system folder with /x, the product code, /qb- and /norestart. A
    /// registered QuietUninstallString is split into its quoted exe and its arguments unchanged.
    /// Apps with only a plain uninstaller, and Store apps, get null.
    /// </summary>
    static string QuietUninstallCommands()
    {
        var msi = Uninstaller.QuietCommand(new InstalledApp
        {
            Name = "MSI",
            Key = @"HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\{8A69D345-D564-463C-AFF1-A69D9E530F96}",
            IsWindowsInstaller = true,
            UninstallString = "MsiExec.exe /I{8A69D345-D564-463C-AFF1-A69D9E530F96}"
        });
        Ensure(msi is (var msiExe, var msiArgs)
               && msiExe.Equals(Path.Combine(Environment.SystemDirectory, "msiexec.exe"), StringComparison.OrdinalIgnoreCase)
               && msiArgs == "/x {8A69D345-D564-463C-AFF1-A69D9E530F96} /qb- /norestart",
            $"Windows Installer: {msi}");

        var own = Uninstaller.QuietCommand(new InstalledApp
        {
            Name = "Own",
            Key = "x",
            UninstallString = "\"C:\\Apps\\Own\\unins000.exe\"",
            QuietUninstallString = "\"C:\\Apps\\Own\\unins000.exe\" /VERYSILENT"
        });
        Ensure(own is (var ownExe, var ownArgs) && ownExe == @"C:\Apps\Own\unins000.exe" && ownArgs == "/VERYSILENT",
            $"a registered quiet command: {own}");

        Ensure(Uninstaller.QuietCommand(new InstalledApp { Name = "Plain", Key = "y", UninstallString = @"C:\Apps\Plain\uninstall.exe" }) == null,
            "an app with no quiet way got one");
        Ensure(Uninstaller.QuietCommand(new InstalledApp { Name = "Store", Key = "z", IsStore = true }) == null,
            "a Store app got an uninstall command");
        return "msiexec.exe /x {8A69D345-D564-463C-AFF1-A69D9E530F96} /qb- /norestart; a registered quiet command kept as is; none for apps without one";
    }

    /// <summary>
    /// Registers an Uninstall entry whose uninstaller path points under Root\gone, which this check
    /// never creates, so the entry must be flagged as missing its uninstaller and then removed and
    /// restored through a backup.
    /// </summary>
    static string RemovesBrokenEntry()
    {
        // Id makes the entry name unique to this run, so leftovers from another run cannot match
        // it.
        var name = "CrumbsSelfTestBroken-" + Id;
        var entry = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + name;
        made.Add(("broken test entry", () => Registry.CurrentUser.DeleteSubKeyTree(entry, false)));

        using (var key = Registry.CurrentUser.CreateSubKey(entry))
        {
            key.SetValue("DisplayName", "SelfTest Broken App");
            key.SetValue("Publisher", "SelfTest");
            key.SetValue("UninstallString", "\"" + Path.Combine(Root, "gone", "uninst.exe") + "\" /S");
        }

        var app = InstalledApps.List().SingleOrDefault(a => a.Key.EndsWith(name, StringComparison.OrdinalIgnoreCase));
        Ensure(app != null && app.UninstallerMissing, app == null ? "the broken entry isn't in the list" : "it wasn't seen as broken");
        // Control case: reg.exe exists in the system folder, so a command that names it must not
        // count as gone.
        Ensure(!InstalledApps.UninstallerGone("\"" + Path.Combine(Environment.SystemDirectory, "reg.exe") + "\" /?", null),
            "a working uninstaller was seen as missing");

        var backups = Path.Combine(Root, "entry-backups");
        var outcome = Uninstaller.RemoveEntry(app!, backups);
        Ensure(outcome.Removed && outcome.Backup is { } backup && File.Exists(backup), "the entry wasn't backed up and removed");
        // Both the raw key and the installed-apps list are checked, because the list is what
        // Settings-style views show.
        Ensure(Registry.CurrentUser.OpenSubKey(entry) == null
               && !InstalledApps.List().Any(a => a.Key.EndsWith(name, StringComparison.OrdinalIgnoreCase)),
            "Settings would still list it");
        Ensure(Uninstaller.RestoreRegistry([outcome.Backup!]) == 1, "Undo didn't import the backup");

        using var restored = Registry.CurrentUser.OpenSubKey(entry);
        Ensure(restored?.GetValue("DisplayName") as string == "SelfTest Broken App", "the entry didn't come back as it was");
        return "\"Uninstaller missing\" seen; the entry went to " + Path.GetFileName(outcome.Backup) + ", was removed, and Undo put it back";
    }

    /// <summary>
    /// Starts a cmd.exe loop that never ends, since a step of 0 never reaches the end value, to
    /// burn processor time. It then checks that the process sampler sees CPU use and that HeavyApps
    /// flags a cmd process as Busy within BusyLooks looks.
    /// </summary>
    static async Task<string> FlagsBusyApp()
    {
        const int looks = HeavyApps.BusyLooks;
        var busy = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), "/d /c \"for /l %i in (0,0,1) do @rem\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true
        })!;
        made.Add(("busy test process", () =>
        {
            if (!busy.HasExited) busy.Kill();
        }));
        // Gives the loop time to start using the processor before the first sample.
        await Task.Delay(500);

        var groups = Processes.Sample(1500);
        var group = groups.FirstOrDefault(g => g.Pids.Contains(busy.Id));
        Ensure(group != null && group.Cpu > 0, "Apps' sampler didn't see it using the processor");

        var tracker = new HeavyApps();
        var clock = Stopwatch.StartNew();
        var last = TimeSpan.Zero;
        var found = new List<(string, HeavyApps.Finding)>();
        // Runs at most looks + 1 times and stops early once any cmd finding appears. Each Update
        // is given the minutes elapsed since the previous look; on the first pass that is the time
        // since the clock started, close to zero.
        for (var i = 0; i <= looks && found.Count == 0; i++)
        {
            var now = clock.Elapsed;
            found = tracker.Update(HeavyApps.Look(), (now - last).TotalMinutes)
                .Where(f => f.Item1.Equals("cmd", StringComparison.OrdinalIgnoreCase)).ToList();
            last = now;
            await Task.Delay(700);
        }
        // The process is killed here as soon as the looks end; the cleanup registered in made only
        // kills it if it is still running.
        busy.Kill();

        Ensure(found.Any(f => f.Item2 == HeavyApps.Finding.Busy), $"not flagged after {looks} busy looks");
        return $"Apps showed it at {group!.Cpu:0.0}% of the processor ({Environment.ProcessorCount} logical cores); the notification check flagged it after {looks} busy looks";
    }

    /// <summary>What the checks of one run hand on to each other.</summary>
    sealed class Results
    {
        /// <summary>
        /// Filled by ScansEverything and read by PlansFixAll.
        /// </summary>
        public ScanResult? Scan;
        /// <summary>
        /// ReadsBatteryReport dereferences this with !, so another check has to set it first.
        /// </summary>
        public BatteryInfo? Battery;
        public List<AppUpdate>? Upgrades;

        /// <summary>
        /// Takes two live readings 250 ms apart and hands the second one to the full scan. It
        /// requires non-empty cleanup categories, running processes and a non-zero system drive
        /// size.
        /// </summary>
        public string ScansEverything()
        {
            var sampler = new LiveSampler();
            sampler.Sample();
            Thread.Sleep(250);
            var stats = sampler.Sample();
            Scan = Scanner.FullScan(stats);
            var s = Scan;
            Ensure(s.Cleanup.Count > 0, "no cleanup categories came back");
            Ensure(s.Processes.Count > 0, "no running apps were read");
            Ensure(s.Snapshot.DiskTotal > 0, "the system drive's size wasn't read");
            return $"score {s.Score}, {s.Cleanup.Count} categories, {Fmt.Bytes(s.Cleanup.Sum(c => c.Bytes))} found, {s.Findings.Count} findings, {s.Processes.Count} apps running, " +
                   $"{s.Startup.Count} startup items, {s.AppEvents.Count} app problems and {s.MemoryEvents.Count} memory alerts in 30 days, {Fmt.Bytes(s.Snapshot.DiskFree)} free of {Fmt.Bytes(s.Snapshot.DiskTotal)}; " +
                   $"CPU {stats.CpuPercent:0}%, memory {Fmt.Bytes(stats.MemoryUsed)} of {Fmt.Bytes(stats.MemoryTotal)}";
        }

        /// <summary>
        /// Checks the Fix All plan built from the stored scan. No default item may belong to an
        /// open app, since cleaning it would mean closing that app, and every planned path must
        /// pass SafePaths.MayRemove for its item.
        /// </summary>
        public string PlansFixAll()
        {
            Ensure(Scan != null, "no scan to plan from");
            var scan = Scan!;
            var items = scan.DefaultItems.ToList();
            var closesApps = items.Where(x => x.Owner != null).Select(x => x.Name).ToList();
            Ensure(closesApps.Count == 0, "Fix All would close apps for: " + string.Join(", ", closesApps));

            var paths = items.SelectMany(x => x.Paths.Select(p => (Item: x, Path: p))).ToList();
            var unsafePaths = paths.Where(x => !SafePaths.MayRemove(x.Path, x.Item)).Select(x => x.Path).ToList();
            Ensure(unsafePaths.Count == 0,
                $"{unsafePaths.Count} of {paths.Count} planned paths would be skipped by the safety rules, e.g. {string.Join("; ", unsafePaths.Take(3))}");

            // Each category is labelled by the first matching case. Unticked by default means it
            // is left out. If every item has an Owner, it is shown on Cleanup only. Otherwise only
            // the unowned bytes count, so items of 10 MB unowned and 5 MB owned report 10 MB in
            // Fix All. A category with no items also falls into the held-by-open-apps case,
            // because All is true on an empty list.
            var byCategory = string.Join("; ", scan.Cleanup.Select(c =>
                $"{c.Name} {Fmt.Bytes(c.Bytes)} " + (!c.SelectedByDefault ? "(not in Fix All: unticked by default)"
                : c.Items.All(i => i.Owner != null) ? "(held by open apps: offered on Cleanup)"
                : $"({Fmt.Bytes(c.Items.Where(i => i.Owner == null).Sum(i => i.Bytes))} in Fix All)")));
            return (items.Count == 0 ? "Fix All has nothing to clean right now" : $"{items.Count} items, {paths.Count} paths, {Fmt.Bytes(scan.DefaultCleanBytes)}; every path passes the safety rules; no app would be closed")
                + $". By category: {byCategory}; {scan.InUse.Count()} open apps offered separately";
        }

        public string ReadsBatteryReport()
        {
            var report = BatteryReport.Read();
            Ensure(report != null, "powercfg's battery report couldn't be read");
            return $"health {Battery!.HealthPercent}%, {Battery.Cycles} cycles; report: {report!.FullChargeCapacity} of {report.DesignCapacity} mWh, {report.History.Count} history points";
        }

        /// <summary>
        /// Fails when winget cannot be located. It stores the upgrade list for later checks and
        /// names at most the first five.
        /// </summary>
        public string FindsUpdates()
        {
            Ensure(Winget.Exe != null, "winget isn't on this PC");
            Upgrades = Winget.Upgrades();
            if (Upgrades.Count != 0)
                return $"{Upgrades.Count} available: {string.Join(", ", Upgrades.Take(5).Select(u => u.Name))}";
            return "every app is up to date";
        }
    }
}
