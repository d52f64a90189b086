using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Avalonia;
using Crumbs.Core;
using Crumbs.Platform;
using Microsoft.Win32;

namespace Crumbs;

// A hidden check of the app's features on the real Windows. Everything it makes
// goes in test folders and test registry entries, and is taken away when it's
// done (even if it fails).
internal static partial class SelfTest
{
    private static async Task CheckPrivacy()
    {
        await Check("Privacy: Chromium browser on a copied profile", () =>
        {
            // The scan is given only folders under the test root, so the real browser profiles on
            // this PC are never read.
            var local = Path.Combine(Root, "browsers", "Local");
            var browser = Path.Combine(local, "Google", "Chrome", "User Data");
            var profile = Path.Combine(browser, "Default");
            Write(Path.Combine(profile, "Preferences"), 2000);
            foreach (var key in new[] { "History", "Visited Links", @"Network\Cookies", @"Cache\Cache_Data\data_0", @"Local Storage\leveldb\000003.log" })
                Write(Path.Combine(profile, key), 30000);           // databases, cache, site data
            var kept = ((string[])["Login Data", "Bookmarks", "Web Data"])
                .Select(f => Write(Path.Combine(profile, f), 10000)).ToList();
            var everywhere = new RunningApps([]);
            var found = Privacy.Scan(everywhere, local, Path.Combine(Root, "browsers", "Roaming"))
                .SingleOrDefault();
            Ensure(found is not null && found.Browser == "Google Chrome" && found.Items.Count == 3,
                "the copied profile wasn't read as Chrome with three kinds");
            var windows = new WindowsActions();
            foreach (var item in found!.Items.Values)
                Ensure(windows.Remove(item, toRecycleBin: false).Ok, $"clearing {item.Name} reported a problem");
            Ensure(!File.Exists(Path.Combine(profile, "History"))
                   && !File.Exists(Path.Combine(profile, "Network", "Cookies")),
                "history or cookies are still there");
            // The cache folder itself has to stay, with no files left anywhere under it.
            Ensure(Directory.Exists(Path.Combine(profile, "Cache"))
                   && !Directory.EnumerateFiles(Path.Combine(profile, "Cache"), "*", SearchOption.AllDirectories).Any(),
                "the cache wasn't emptied in place");
            // The files that must be kept are checked by the paths Write returned.
            Ensure(kept.All(File.Exists), "saved passwords, bookmarks or autofill were touched");
            return "history, cookies and site data, and cache cleared; Login Data, Bookmarks and Web Data untouched";
        });
        await Check("Privacy: Firefox history on a copy of places.sqlite", () =>
        {
            var roamingRoot = Path.Combine(Folders.RoamingAppData, "Mozilla", "Firefox", "Profiles");
            // Uses the first profile that has a places.sqlite.
            var liveDb = Directory.Exists(roamingRoot)
                ? Directory.EnumerateDirectories(roamingRoot).Select(p => Path.Combine(p, "places.sqlite")).FirstOrDefault(File.Exists)
                : null;
            var localRoot = Path.Combine(Root, "firefox", "Profiles");
            var lab = Path.Combine(localRoot, "copy.default-release", "places.sqlite");
            Directory.CreateDirectory(Path.GetDirectoryName(lab)!);
            string source;
            if (liveDb is not null)
            {
                CopyShared(liveDb, lab);            // the profile can be open in a Firefox on this PC
                source = "a copy of this PC's Firefox profile";
            }
            else
            {
                MakeDatabase(lab);
                source = "a test database (Firefox isn't on this PC)";
            }
            Ensure(FirefoxHistory.Supported(lab, live: false), "the profile can't tell bookmarked pages apart");
            // A count that can't be read shows as -1 in the summary.
            var bookmarks = SqliteFile.Count(lab, "SELECT COUNT(*) FROM moz_bookmarks", live: false) ?? -1;
            var pages = FirefoxHistory.Pages(lab, live: false) ?? -1;
            var made = SqliteFile.Count(lab, "SELECT COUNT(*) FROM moz_historyvisits", live: false) ?? -1;
            Ensure(FirefoxHistory.Clear(lab, localRoot), "clearing reported a problem");
            Ensure(FirefoxHistory.Pages(lab, live: false) == 0
                   && SqliteFile.Count(lab, "SELECT COUNT(*) FROM moz_historyvisits", live: false) == 0,
                "visits are still there");
            // Clearing must leave the number of bookmarks exactly as it was before.
            Ensure(SqliteFile.Count(lab, "SELECT COUNT(*) FROM moz_bookmarks", live: false) == bookmarks,
                "the bookmarks changed");
            return $"{source}: {pages} pages and {made} visits cleared, all {bookmarks} bookmarks kept";
        });
    }

    private static async Task CheckStartupChanges() => await Check("Startup: turn off, on, remove broken, Undo", () =>
    {
        // The run's Id makes the names unique, and the shared "CrumbsSelfTest-" prefix is what the
        // clean-up looks for in the Run list.
        var name = "CrumbsSelfTest-Entry-" + Id;
        var ghost = "CrumbsSelfTest-Ghost-" + Id;
        var root = Registry.CurrentUser.CreateSubKey(RunKey)
            ?? throw new Failed("couldn't open the Run list");
        try
        {
            root.SetValue(name, "cmd /c " + name + ".exe");
            // It is turned off before the scan, so the scan has to read it as off.
            Ensure(SetRunApproved(root.Name, name, on: false), "couldn't turn it off");
            root.SetValue(ghost, "cmd /c " + ghost);
            var all = StartupScan.Entries();
            var entry = all.FirstOrDefault(e => e.Id == name)
                        ?? throw new Failed($"the new entry wasn't found (of {all.Count} found)");
            Ensure(entry.State == StartupState.Off, "it wasn't shown as off");
            Ensure(SetState(entry, on: true), "turning it on failed");
            Ensure(StartupScan.Entries().First(e => e.Id == name).State == StartupState.On,
                "it wasn't shown as on again");
            var missing = StartupScan.Entries().First(e => e.Id == ghost);
            Ensure(missing.State == StartupState.Missing, $"the program it names wasn't seen as gone (was {missing.State})");
            Ensure(Remove(missing), "removing it failed");
            Ensure(root.GetValue(ghost) is null, "it's still in the list");
            Ensure(ghost == "CrumbsSelfTest-Ghost-" + Id, "the removal didn't remember the right name");
            Ensure(SetState(missing, on: false), "Undo didn't put it back");
            Ensure(root.GetValue(ghost) is not null, "Undo didn't put it back in the list");
            return $"{all.Count} entries found; an entry was turned off, on, seen as broken, removed and put back";
        }
        finally
        {
            // The second argument is false because either value may already be gone, for example
            // after the removal above.
            root.DeleteValue(name, false);
            root.DeleteValue(ghost, false);
        }
    });

    // The startup list as the changes check reads it: each item under its Run value's name, and
    // whether it is on, off or names a program that's gone.
    private enum StartupState { On, Off, Missing }

    private sealed class StartupEntry(StartupItem item)
    {
        public StartupItem Item { get; } = item;
        public string Id => Item.Label;
        public StartupState State => Item.TargetMissing ? StartupState.Missing : Item.Enabled ? StartupState.On : StartupState.Off;
        /// <summary>Set once Remove took the entry out, so it can be put back.</summary>
        public List<StartupBackup>? Backups { get; set; }
    }

    private static class StartupScan
    {
        internal static List<StartupEntry> Entries() => Platform.Startup.Scan().Select(i => new StartupEntry(i)).ToList();
    }

    /// <summary>Writes the StartupApproved value Task Manager keeps for a Run entry, as StartupChanges does.</summary>
    private static bool SetRunApproved(string runKey, string name, bool on)
    {
        var hive = runKey.StartsWith("HKEY_LOCAL_MACHINE", StringComparison.OrdinalIgnoreCase) ? Registry.LocalMachine : Registry.CurrentUser;
        using var approved = hive.CreateSubKey(ApprovedRunKey);
        if (approved is null) return false;
        approved.SetValue(name, StartupChanges.Approved(on, DateTime.Now), RegistryValueKind.Binary);
        return true;
    }

    /// <summary>Turns the entry on or off; for an entry Remove took out, puts it back.</summary>
    private static bool SetState(StartupEntry entry, bool on)
        => entry.Backups is { } backups ? StartupChanges.Restore(backups) == 1 : StartupChanges.SetEnabled(entry.Item, on);

    private static bool Remove(StartupEntry entry)
    {
        var outcome = StartupChanges.Remove([entry.Item], false);
        entry.Backups = outcome.Backups;
        return outcome.Removed == 1;
    }

    private static async Task CheckUninstaller() =>
        await Check("Uninstaller: run the app's uninstaller, leftovers, .reg backup, Undo", UninstallsLeftoverApp);

    private static async Task CheckUninstallerPage()
    {
        var testKey = @"Software\CrumbsSelfTest-" + Id;
        // Registered before the check runs, so the whole test key goes even if the check throws.
        made.Add(("test registry key", () => Registry.CurrentUser.DeleteSubKeyTree(testKey, throwOnMissingSubKey: false)));
        // The same check as SelfTest.UsageLeftoversAlerts's Usage, which reads the test copy
        // through AppUsage.
        await Check("Uninstaller: last opened, read from a test copy of UserAssist", () => Usage(testKey));
        await Check("Uninstaller: size of an install folder, remembered", MeasuresAppSizes);
        await Check("Uninstaller: leftovers of a made-up app, in a test folder", () => Leftovers(testKey));
        await Check("Uninstaller: quiet uninstall commands", QuietUninstallCommands);
        await Check("Uninstaller: a broken entry is found, backed up, removed and put back", RemovesBrokenEntry);
    }

    // A .lnk shortcut to target, made through the Windows Script Host.
    private static void Shortcut(string lnk, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(lnk)!);
        // Late-bound COM through dynamic, so no interop types are needed.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
        try
        {
            var link = shell.CreateShortcut(lnk);
            link.TargetPath = target;
            link.Save();
            Marshal.FinalReleaseComObject(link);
        }
        finally { Marshal.FinalReleaseComObject(shell); }
    }

    // Opening, closing and reopening a real app's window, and force quitting a
    // stuck one.
    private static async Task CheckAppsCloseAndHang()
    {
        await Check("Apps: close an app the normal way, reopen it", async () =>
        {
            var winver = Path.Combine(Environment.SystemDirectory, "winver.exe");
            var first = await StartWindowed(winver);
            Ensure(await AppCloser.Close(Group(first)), "it didn't close when asked");
            Ensure(first.WaitForExit(5000), "it closed its window but kept running");
            // Any About Windows already running is noted first, so only a process started by
            // Reopen counts as the reopened one.
            var before = Process.GetProcessesByName("winver").Select(p => p.Id).ToHashSet();
            AppCloser.Reopen([new ReopenTarget(winver, Shortcut: false)], false);
            Process? again = null;
            // Polls every 250 ms, for at most 40 tries, which is about 10 seconds.
            for (var i = 0; i < 40 && again is null; i++)
            {
                await Task.Delay(250);
                again = Process.GetProcessesByName("winver").FirstOrDefault(p => !before.Contains(p.Id));
            }
            Ensure(again is not null, "Reopen didn't start it again");
            await WaitForWindow(again!);
            Ensure(await AppCloser.Close(Group(again!)), "the reopened app didn't close");
            return "About Windows closed when asked, reopened, and closed again";
        });

        await Check("Apps: a stuck app is found and force quit", async () =>
        {
            var app = Environment.ProcessPath!;
            var stuck = Process.Start(new ProcessStartInfo(app, "--selftest-hang") { UseShellExecute = false })!;
            // Registered before any wait, so the hanging window is killed in the clean-up even if
            // the check fails.
            made.Add(("stuck test window", () => { if (!stuck.HasExited) stuck.Kill(); }));
            await WaitForWindow(stuck);
            await Task.Delay(1500);
            // A window that has been on screen only a moment isn't reported as
            // not responding yet, so the process is refreshed and asked again.
            var hung = false;
            for (var i = 0; i < 10 && !hung; i++)
            {
                stuck.Refresh();
                hung = Processes.IsHung(stuck);
            }
            Ensure(hung, "its window never read as not responding");
            var heavy = new HeavyApps();
            // The first look has no earlier look to compare with, so its findings are ignored.
            heavy.Update(HeavyApps.Look(), 0);          // first look only, nothing known yet
            // The second look is compared with the first one, and the stuck process has to show up
            // by name, ignoring case.
            Ensure(heavy.Update(HeavyApps.Look(), 1.0 / 60).Any(f =>
                       f.what == HeavyApps.Finding.Hung
                       && f.app.Equals(stuck.ProcessName, StringComparison.OrdinalIgnoreCase)),
                "the notification's check didn't see it stuck");
            // ForceQuit has to report exactly one process ended, and the process must then exit
            // within 5 seconds.
            Ensure(AppCloser.ForceQuit([stuck.Id]) == 1 && stuck.WaitForExit(5000), "Force quit didn't end it");
            return "a test window that stops responding was seen as stuck (by Apps and by the notification check) and Force quit ended it";
        });
    }

    private static async Task CheckHeavyApp() => await Check("Heavy app: a busy program is measured and flagged", FlagsBusyApp);

    // The iPhone and iPad backups Apple Devices keeps, without any phone or the
    // program: a fake backup folder for the right kind of device, put next to
    // whatever backups the PC already has (if none, the folder is made and taken
    // back away at the end).
    private static async Task CheckDeviceBackup() => await Check("iPhone/iPad backup: Move to Recycle Bin and Undo", () =>
    {
        var existing = MobileDeviceBackups.Locations().FirstOrDefault();
        var created = new List<string>();
        if (existing is null)
        {
            existing = Path.Combine(Home, "Apple", "MobileSync", "Backup");
            // Walks up from the backup path and collects every folder that doesn't exist yet,
            // outermost first. For example, if only the home folder exists, this gives Apple, then
            // MobileSync, then Backup, so the clean-up can remove them innermost first.
            for (var down = existing; down is not null && !Directory.Exists(down); down = Path.GetDirectoryName(down))
                created.Insert(0, down);
            Directory.CreateDirectory(existing);
        }
        var backup = Path.Combine(existing, "00000000-SELFTEST" + Id.ToUpperInvariant());
        // Registered before the backup folder exists, so a check that fails partway still has its
        // folder removed.
        made.Add(("fake device backup", () =>
        {
            // The backup may be in the Recycle Bin or back in place, depending on how far the
            // check got.
            if (Directory.Exists(backup)) Directory.Delete(backup, recursive: true);
            // Only folders this check made are removed, and only while empty, so a backup that
            // appeared there meanwhile keeps its folders.
            foreach (var folder in created.AsEnumerable().Reverse())
                if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
                    Directory.Delete(folder);
        }));
        Directory.CreateDirectory(backup);
        File.WriteAllText(Path.Combine(backup, "Info.plist"),
            """
            <?xml version="1.0" encoding="UTF-8"?>
            <plist version="1.0"><dict>
            <key>Device Name</key><string>Self-test iPhone</string>
            <key>Product Type</key><string>iPhone12,1</string>
            <key>Last Backup Date</key><date>2024-05-01T10:00:00Z</date>
            </dict></plist>
            """);
        Write(Path.Combine(backup, "Manifest.db"), 200_000);
        // Other real backups can sit in the same folder, so only the one at this path is matched,
        // ignoring case.
        var found = MobileDeviceBackups.Scan([existing]).SingleOrDefault(b =>
            b.Path.Equals(backup, StringComparison.OrdinalIgnoreCase));
        Ensure(found is not null && found.DeviceName == "Self-test iPhone", "the fake backup wasn't read with its device name");
        var outcome = new WindowsActions().RecyclePicked([backup], PickedKind.DeviceBackup);
        Ensure(outcome.Recycled.Count == 1 && !Directory.Exists(backup), "the backup didn't go to the Recycle Bin");
        Ensure(Remover.Restore(outcome.Recycled).Restored == 1 && Directory.Exists(backup), "Undo didn't put it back");
        return $"read as {found!.DeviceName} ({found.Model}, {Fmt.Bytes(found.Bytes)}), moved to the Recycle Bin and put back" +
               (created.Count > 0 ? "; the backup folder was made for the test and removed after" : "");
    });

    /// <summary>
    /// Time is shown only on a pass. The specific exceptions map to FAIL, SKIP and WARN; any other
    /// exception is a FAIL with its type name.
    /// </summary>
    private static async Task Check(string feature, Func<Task<string>> body)
    {
        var clock = Stopwatch.StartNew();
        try { Line("PASS", feature, $"{await body()} [{clock.Elapsed.TotalSeconds:0.0} s]"); passed++; }
        catch (Failed e) { Line("FAIL", feature, e.Message); failed++; }
        catch (NotTried e) { Line("SKIP", feature, e.Message); skipped++; }
        catch (HeldBack e) { Line("WARN", feature, e.Message); warned++; }
        catch (Exception e) { Line("FAIL", feature, e.GetType().Name + ": " + e.Message); failed++; }
    }

    // A synchronous check body, run off the UI thread.
    private static Task Check(string feature, Func<string> body) =>
        Check(feature, () => Task.Run(body));

    // A check that can't or needn't be run.
    private static void Skip(string feature, string why)
    {
        Line("SKIP", feature, why);
        skipped++;
    }

    // An action that needs administrator rights. It isn't run; what it would
    // run is written out.
    private static void NotRun(string feature, string command)
    {
        // Counts toward no total.
        Line("ADMIN", feature, "not run; would run: " + command);
    }

    private static void Section(string title)
    {
        Console.WriteLine();
        Console.WriteLine("== " + title + " ==");
    }

    // Plain text only (no wide dashes or arrows), so the same lines read in a
    // console and at the end of a log, and for anyone reading them.
    private static void Line(string tag, string feature, string text)
    {
        // The tag is padded to five characters, so "PASS" and "ADMIN" lines start their features
        // in the same column.
        Console.WriteLine(Ascii($"{tag,-5} {feature}: {text}"));
    }

    private static string Ascii(string s)
    {
        var b = new StringBuilder(s.Length);
        foreach (var c in s)
            b.Append(c switch
            {
                '…' => "...", '·' => "|", '–' or '—' => "-", '›' => ">", '’' => "'",
                _ when c < 128 => c.ToString(),
                _ => "?",
            });
        return b.ToString();
    }

    // Shows only the first nine characters of a key.
    private static string Mask(string key) =>
        key.Length <= 9 ? "****" : key[..9] + new string('*', key.Length - 9);

    private static void CleanUp()
    {
        uiStop.Cancel();                   // the window closes if there's still one
        Section("Clean up");
        var left = new List<string>();
        void CheckGone(bool ok, string what)
        {
            if (!ok) left.Add(what);
        }
        // Newest first, so something made inside another is taken out before it.
        foreach (var (what, undo) in made.AsEnumerable().Reverse())
            try { undo(); }
            catch (Exception e) { left.Add(what + " (" + e.Message + ")"); }
        // These checks run whether or not the undos threw, so anything still on disk or in the
        // registry is listed.
        CheckGone(!Directory.Exists(Root), "temp folder");
        CheckGone(!Directory.Exists(HomeTest), "test folder in the home folder");
        using (var run = Registry.CurrentUser.OpenSubKey(RunKey))
            CheckGone(run is null || !run.GetValueNames().Any(n => n.StartsWith("CrumbsSelfTest-", StringComparison.Ordinal)), "startup entry");
        CheckGone(Registry.CurrentUser.OpenSubKey(@"Software\SelfTestLeftoverApp") is null
                && Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SelfTestLeftoverApp") is null,
            "fake app's registry keys");
        CheckGone(Registry.CurrentUser.OpenSubKey(@"Software\CrumbsSelfTest-" + Id) is null
                && Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\CrumbsSelfTestBroken-" + Id) is null,
            "test registry keys");
        // A clean clean-up prints PASS but doesn't add to the passed count.
        if (left.Count == 0) Line("PASS", "Clean up", "every test file, folder, registry entry and process the self-test made is gone");
        else
        {
            // The same thing can be listed by its failed undo and again by a check below, so
            // duplicates are dropped.
            Line("FAIL", "Clean up", "still there: " + string.Join("; ", left.Distinct()));
            failed++;
        }
    }

    // A test file of filler bytes ('x'), or of pseudo-random bytes from a
    // seed - the latter so two copies of the same thing don't look like one
    // and count once.
    private static string Write(string path, int bytes, byte seed = 0)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var data = new byte[bytes];
        // A seed of 0 means 'x' filler; a given nonzero seed always gives the same bytes.
        if (seed != 0) new Random(seed).NextBytes(data);
        else Array.Fill(data, (byte)'x');
        File.WriteAllBytes(path, data);
        return path;
    }

    // Backdates a file's creation and write times by the given number of days.
    private static void Age(string path, int days)
    {
        var then = DateTime.UtcNow.AddDays(-days);
        File.SetCreationTimeUtc(path, then);
        File.SetLastWriteTimeUtc(path, then);
    }

    // What a byte count becomes on disk, given the cluster size.
    private static long Round(long bytes, long cluster) =>
        (bytes + cluster - 1) / cluster * cluster;

    // The files, folders and bytes under a folder, not following links and
    // leaving out offline files.
    private static (long files, long folders, long bytes) Count(string dir)
    {
        long files = 0, folders = 0, bytes = 0;
        var stack = new Stack<DirectoryInfo>([new DirectoryInfo(dir)]);
        while (stack.Count > 0)
        {
            DirectoryInfo d;
            List<FileSystemInfo> all;
            try
            {
                d = stack.Pop();
                // The whole folder is read before anything is counted, so a folder that can't be
                // read is skipped whole and only counted by its parent.
                all = [.. d.EnumerateFileSystemInfos()];
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            foreach (var entry in all)
            {
                // A link is neither counted nor walked into.
                if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint) && entry.LinkTarget is not null) continue;  // links aren't opened
                switch (entry)
                {
                    case DirectoryInfo sub:
                        folders++;
                        stack.Push(sub);
                        break;
                    // Offline files and anything else that isn't a folder are left out of all
                    // three totals.
                    case FileInfo f when !f.Attributes.HasFlag(FileAttributes.Offline):
                        files++;
                        bytes += f.Length;
                        break;
                }
            }
        }
        return (files, folders, bytes);
    }
}
