/*
 * Runs the self-test: read-only checks against this PC, then changes made only on test data the
 * suite writes itself, then a list of administrator commands it prints but never runs. Run sets
 * the full-screen flag, drives RunAll to completion on the calling thread, and always calls
 * CleanUp afterwards, even when RunAll throws. Each step goes through Check, and a step reports a
 * failure by calling Ensure, which throws Failed. Every folder or file the suite creates is
 * recorded in made as a label plus an action that deletes it. The counters below are static and
 * shared by every check in one run.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Crumbs.Core;
using Crumbs.Platform;
using Crumbs.ViewModels;
using Microsoft.Win32;

#nullable enable

namespace Crumbs;

/// <summary>
/// `Crumbs --selftest`: reads from this PC for real, and makes changes only on test data it makes
/// itself, which is removed again at the end.
/// </summary>
internal static partial class SelfTest
{
    /// <summary>
    /// Tallies for the whole run; Run prints all four at the end and returns failed as the process
    /// status.
    /// </summary>
    private static int passed, failed, skipped, warned;

    /// <summary>
    /// Relative path with no hive prefix, so the same string works under whichever root key opens
    /// it.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Explorer's StartupApproved counterpart of RunKey, where Windows records whether each Run
    /// entry is switched on or off.
    /// </summary>
    private const string ApprovedRunKey =
        @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string FakeApp = "SelfTestLeftoverApp";

    /// <summary>True with `Crumbs --selftest --fullscreen`: also runs the check that covers the whole
    /// screen with a black window for up to a minute.</summary>
    private static bool fullScreen;

    private static Task? uiReady;

    /// <summary>
    /// Windows' built-in SQLite; SQLite reads the filename and SQL as zero-terminated UTF-8, so
    /// callers must pass byte arrays that end in a zero byte.
    /// </summary>
    [DllImport("winsqlite3.dll")]
    private static extern int sqlite3_open_v2(byte[] filename, out nint db, int flags, nint vfs);

    [DllImport("winsqlite3.dll")]
    private static extern int sqlite3_exec(nint db, byte[] sql, nint callback, nint arg, nint errmsg);

    [DllImport("winsqlite3.dll")]
    private static extern int sqlite3_close_v2(nint db);

    /// <summary>
    /// Window enumeration and messaging calls, used to find, inspect and drive windows from
    /// outside.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint param);

    [DllImport("user32.dll")]
    private static extern int GetWindowThreadProcessId(nint hwnd, out int pid);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint hwnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hwnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// PrintWindow and the GDI calls below capture a window or the screen into a bitmap whose
    /// pixels can be read back.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool PrintWindow(nint hwnd, nint dc, uint flags);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint hwnd);

    /// <summary>
    /// The entry point is named explicitly because user32 exports only GetWindowLongA and
    /// GetWindowLongW, not a bare GetWindowLong.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(nint hwnd, int index);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out RECT rect);

    [DllImport("user32.dll")]
    private static extern bool GetLayeredWindowAttributes(nint hwnd, out uint colorKey, out byte alpha, out uint flags);

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint hwnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint hwnd, nint dc);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleDC(nint dc);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleBitmap(nint dc, int w, int h);

    [DllImport("gdi32.dll")]
    private static extern nint SelectObject(nint dc, nint obj);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint obj);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(nint dc);

    [DllImport("gdi32.dll")]
    private static extern bool BitBlt(nint dest, int x, int y, int w, int h, nint src, int sx, int sy, uint rop);

    /// <summary>
    /// The int array receives one value per pixel when the header asks for 32 bits per pixel; the
    /// header is passed by ref so the call can fill it in.
    /// </summary>
    [DllImport("gdi32.dll")]
    private static extern int GetDIBits(nint dc, nint bmp, uint start, uint lines, int[] bits,
        ref BITMAPINFOHEADER bmi, uint usage);

    /// <summary>
    /// SetLastError lets a failed window creation be explained with Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowEx(int exStyle, string className, string title, uint style,
        int x, int y, int w, int h, nint parent, nint menu, nint instance, nint param);

    /// <summary>
    /// Ends the current check at the first unmet condition; the message is the text that explains
    /// what went wrong.
    /// </summary>
    private static void Ensure(bool ok, string message)
    {
        if (!ok) throw new Failed(message);
    }

    /// <summary>The suite always drives the whole list, but it still returns a process status:
    /// nonzero when any check failed.</summary>
    public static int Run(bool tryFullScreen = false)
    {
        // Must be set before RunAll, which reads it to choose between running the full-screen
        // pop-up check and skipping it.
        fullScreen = tryFullScreen;
        Console.WriteLine($"Crumbs {AppModel.Version} self-test, {DateTime.Now:yyyy-MM-dd HH:mm}, " +
            $"{Environment.MachineName}, Windows {Environment.OSVersion.Version}");
        Console.WriteLine("Test files: " + Root + " and " + HomeTest);
        Console.WriteLine();
        try
        {
            // Blocks until every check has run; GetResult rethrows the original exception rather
            // than an AggregateException.
            RunAll().GetAwaiter().GetResult();
        }
        finally
        {
            // In a finally block so the test data is removed even if RunAll throws partway
            // through.
            CleanUp();
        }
        Console.WriteLine();
        Console.WriteLine($"{passed} passed, {failed} failed, {warned} held back by a Windows setting, {skipped} skipped.");
        // Zero only when nothing failed; for example, two failed checks give a status of 2.
        return failed;
    }

    private static async Task RunAll()
    {
        // Root is created and its recursive deletion recorded before any check writes into it.
        Directory.CreateDirectory(Root);
        made.Add(("temp folder", () => Directory.Delete(Root, true)));

        Section("Read only, on this PC");
        await Check("Open-source licenses ship with the app", CheckNotices);

        // The Scan check fills results.Scan, and the Fix All plan reads it next. If Scan fails,
        // results.Scan may still be null here.
        var results = new Results();
        await Check("Scan", results.ScansEverything);
        await Check("Fix All plan", results.PlansFixAll);
        await Check("Ignore list", CheckIgnoreList);
        await Check("Live monitor", CheckLiveStats);
        await Check("Space: sizes match an independent count", CheckSpaceScan);
        await Check("Large and old files (home folder)", CheckLargeAndOld);
        await Check("Tidy suggestions (Desktop, Downloads)", WindowsTidy);
        await Check("Browser traces (counts only)", BrowserTraces);
        await Check("Browser extensions", CheckExtensions);
        await Check("Security checkup", CheckSecurity);
        await Check("Camera, microphone, location, screen", CheckCameraMic);
        await Check("Backups", CheckBackups);
        await Check("Startup list", CheckStartupItems);
        await Check("Startup speed", CheckStartupSpeed);
        await Check("Drive health", CheckDriveHealth);

        // The battery is read once, outside Check; null means a desktop, so the check is skipped
        // instead of failed. The lambda hands the same reading to results before reading the
        // report.
        var battery = Health.Battery();
        if (battery is null)
            Skip("Battery and battery report", "no battery on this PC (a desktop)");
        else
            await Check("Battery and battery report", () => { results.Battery = battery; return results.ReadsBatteryReport(); });

        await Check("Windows updates", CheckWindowsUpdate);
        // FindsUpdates fills results.Upgrades, copied into this list. It is read at the end only to
        // show the winget command for its first entry.
        var upgrades = new List<AppUpdate>();
        // The null-forgiving operator assumes FindsUpdates set Upgrades; if it throws, AddRange is
        // never reached and the list stays empty.
        await Check("App updates (winget)", () => { var found = results.FindsUpdates(); upgrades.AddRange(results.Upgrades!); return found; });
        await Check("Installed apps (uninstaller list)", Installed);
        await Check("Uninstaller: last opened, from Windows' records", LastOpened);
        await Check("Uninstaller: Store apps Windows keeps", StorePrefilter);
        await Check("Maintenance (what each button would act on)", Maintenance);
        await Check("Crumbs update check", ServerOffers);
        await Check("License", Activation);
        await Check("Notification delivery", Toasts);
        await Check("Quiet times (full screen, games, Do Not Disturb)", QuietHours);
        await Check("Crumbs pop-up, dark", PopupOverlay);
        await Check("Crumbs pop-up, light", PopupOverlayLight);
        await Check("Crumbs pop-ups: one at a time, buttons, menu, hover", PopupInteractionsOnUi);
        if (fullScreen)
            await Check("Crumbs pop-ups wait for a full-screen app", PopupWaitsOnUi);
        else
            Skip("Crumbs pop-ups wait for a full-screen app",
                "run with --fullscreen to try it (a black window covers the screen for up to a minute)");
        await Check("Notification rules", NoticeRules);

        // From here on, every change lands on files, folders or entries the suite made.
        Section("Changes, on test data the self-test makes");
        await CheckCleanup();
        await CheckSpaceAndDuplicates();
        await CheckLargeOld();
        await CheckTidy();
        await CheckPrivacy();
        await CheckStartupChanges();
        await CheckUninstaller();
        await CheckUninstallerPage();
        await CheckDeviceBackup();
        await CheckAppsCloseAndHang();
        await CheckHeavyApp();

        // Nothing in this section runs; each line only prints the command that would be used.
        Section("Needs an administrator: shown, not run");
        NotRun("Hibernation file off/on", "powercfg.exe /hibernate off (or on), elevated");
        NotRun("Startup items for all users",
            @"reg delete HKLM\Software\Microsoft\Windows\CurrentVersion\Run /v <name> /f, elevated, and schtasks /Change /TN <task> /DISABLE");
        NotRun("Leftovers in Program Files and ProgramData",
            "Crumbs --recycle-as-admin \"<folder>\" ..., elevated, one prompt for all of them; that copy checks each path again and moves it to the Recycle Bin");
        NotRun("Broken entry for all users",
            "a .reg backup, then reg delete \"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\<entry>\" /f /reg:64, elevated");
        Line("NOTE", "Store app removal",
            "not run (it would remove a real app); Uninstall would run Windows PowerShell's Remove-AppxPackage -Package <full name> for this user");
        Line("NOTE", "Quiet uninstall",
            "not run on a real app; a Windows Installer app would run msiexec.exe /x {product code} /qb- /norestart");
        // upgrades[0] is read only when the list is non-empty, so an empty list gives the "nothing
        // to update" text instead.
        Line("NOTE", "App updates", upgrades.Count == 0
            ? "nothing to update, so nothing would run"
            : "not run (it would update real apps); Update would run: winget upgrade --id " + upgrades[0].Id +
              " --exact --silent --accept-source-agreements --accept-package-agreements");
        Line("NOTE", "Empty Recycle Bin", "not run (it would empty the real Recycle Bin for good)");
    }

    /// <summary>
    /// Tries three removal modes on files written under Root: emptying a folder in place, plain
    /// deletion, and the Recycle Bin followed by Undo.
    /// </summary>
    private static async Task CheckCleanup()
    {
        await Check("Cleanup: empty in place, delete, Recycle Bin and Undo", () =>
        {
            var folder = Path.Combine(Root, "cleanup");
            var cache = Path.Combine(folder, "Cache");
            // Write is also given a file inside the sub folder, so emptying in place must remove
            // nested folders as well as files.
            Write(Path.Combine(cache, "data_1"), 40000, 0);
            Write(Path.Combine(cache, "sub", "data_2"), 60000, 0);
            var log = Write(Path.Combine(folder, "old.log"), 5000, 0);
            var file = Write(Path.Combine(folder, "picked.txt"), 3000, 0);
            var actions = new WindowsActions();
            var emptied = actions.Remove(new CleanItem
            {
                Name = "test cache",
                Paths = [cache],
                EmptyInPlace = true,
            }, false);
            // The folder must still exist yet contain no entries; a deleted folder fails this just
            // as a full one does.
            Ensure(emptied.Ok && Directory.Exists(cache) && !Directory.EnumerateFileSystemEntries(cache).Any(),
                "the cache folder wasn't emptied in place");
            var deleted = actions.Remove(new CleanItem
            {
                Name = "test log",
                Paths = [log],
                EmptyInPlace = false,
            }, false);
            Ensure(deleted.Ok && !File.Exists(log), "the log file wasn't deleted");
            // Only this item asks for Removal.Recycle and passes true, and only its Recycled list
            // is checked.
            var recycled = actions.Remove(new CleanItem
            {
                Name = "test file",
                Paths = [file],
                Removal = Removal.Recycle,
                EmptyInPlace = false,
            }, true);
            Ensure(recycled.Recycled.Count == 1 && !File.Exists(file), "the file didn't go to the Recycle Bin");
            // Undo is given a report holding just the recycled entries and must restore exactly
            // one file to its old path.
            Ensure(actions.Undo(new CleanReport { Recycled = recycled.Recycled }).Restored == 1 &&
                    File.Exists(file), "Undo didn't put the file back");
            // Freed is summed only for the emptied cache and the deleted log; the recycled file is
            // reported separately.
            return "freed " + Fmt.Bytes(emptied.Freed + deleted.Freed) + " (cache emptied, log deleted); a file went to the Recycle Bin and Undo put it back";
        });
    }

    private static async Task CheckSpaceAndDuplicates()
    {
        // HomeTest is created and its recursive deletion recorded here, which also removes
        // not-downloads.txt that CheckTidy writes later; RunAll calls this method before
        // CheckTidy.
        Directory.CreateDirectory(HomeTest);
        made.Add(("test folder in the home folder", () => Directory.Delete(HomeTest, true)));
        await Check("Space: a known folder", SpaceCounts);
        await Check("Space: move to the Recycle Bin and Undo", SpaceRecycle);
        await Check("Duplicate finder", Duplicates);
    }

    private static async Task CheckLargeOld()
    {
        await Check("Large and old files: known files", async () =>
        {
            var folder = Path.Combine(Root, "largeold");
            // 6291456 bytes is 6 MiB, above the 5242880 (5 MiB) value passed to FindAsync; the two
            // 2 MiB files sit below it but above the 1048576 value passed next.
            var big = Write(Path.Combine(folder, "big.bin"), 6291456, 0);
            var old = Write(Path.Combine(folder, "old.bin"), 2097152, 0);
            var longAgo = DateTime.UtcNow.AddYears(-2);
            // Both creation and last-write times are set back two years, so the file looks old by
            // either time.
            File.SetCreationTimeUtc(old, longAgo);
            File.SetLastWriteTimeUtc(old, longAgo);
            var copied = Write(Path.Combine(folder, "copied.bin"), 2097152, 0);
            // Only the write time is old; its creation time stays at today, like a file copied in
            // today, and the check expects FindAsync not to call it old.
            File.SetLastWriteTimeUtc(copied, longAgo);
            var found = await LargeOldFiles.FindAsync(folder, Array.Empty<string>(), DateTime.UtcNow,
                5242880L, 1048576L, null, CancellationToken.None);
            Ensure(found.Any(f => f.Path == big && f.IsLarge), "the large file wasn't found");
            Ensure(found.Any(f => f.Path == old && f.IsOld), "the old file wasn't found");
            Ensure(found.All(f => f.Path != copied), "a file copied in today counted as old");
            return "found the large one and the old one; a copy that arrived today wasn't called old";
        });
    }

    private static async Task CheckTidy()
    {
        await Check("Tidy suggestions and auto-tidy: known files", () =>
        {
            // Desktop, Downloads and Pictures all live under Root, so suggestions and moves never
            // touch the real folders.
            var places = new TidyPlaces(Path.Combine(Root, "tidy", "Desktop"), Path.Combine(Root, "tidy", "Downloads"),
                Path.Combine(Root, "tidy", "Pictures"), null);
            // Pictures is created up front because no file is written there, while the Write calls
            // below create the other folders.
            Directory.CreateDirectory(places.Pictures);
            var shot = Write(Path.Combine(places.Desktop, "Screenshot 2026-01-02 101530.png"), 50000, 0);
            var oldDownload = Write(Path.Combine(places.Downloads, "old-report.pdf"), 80000, 0);
            var installer = Write(Path.Combine(places.Downloads, "SpotifySetup.exe"), 90000, 0);
            Write(Path.Combine(places.Downloads, "notes.pdf"), 20000, 3);
            // Same size and the same last argument to Write as notes.pdf, so the two are expected
            // to count as identical copies.
            var dupe = Write(Path.Combine(places.Downloads, "notes (1).pdf"), 20000, 3);
            Age(shot, 120);
            Age(oldDownload, 200);
            // The installer is given the small value 3, so it is expected to be suggested because
            // its name matches the installed Spotify entry below, not because of its age.
            Age(installer, 3);
            // A one-entry app list is enough to make SpotifySetup.exe count as the installer of an
            // installed app.
            List<InstalledApp> apps = [new InstalledApp { Name = "Spotify", Publisher = "Spotify AB", Key = "test" }];
            var suggestions = TidySuggestions.Scan(places, apps, DateTime.UtcNow, CancellationToken.None);
            Ensure(suggestions.Any(s => s.Path == shot && s.Kind == TidyKind.OldScreenshot),
                "the old screenshot wasn't suggested");
            Ensure(suggestions.Any(s => s.Path == oldDownload && s.Kind == TidyKind.OldDownload),
                "the old download wasn't suggested");
            Ensure(suggestions.Any(s => s.Path == installer && s.Kind == TidyKind.Installer),
                "the installer for an installed app wasn't suggested");
            Ensure(suggestions.Any(s => s.Path == dupe && s.Kind == TidyKind.Duplicate),
                "the identical copy wasn't suggested");
            var moves = AutoTidy.Plan(suggestions, places);
            var results = AutoTidy.Apply(moves, places, CancellationToken.None);
            var screenshots = Path.Combine(places.Pictures, "Screenshots");
            // Pictures\Screenshots is searched recursively because the test expects the screenshot
            // somewhere under that folder, not in one fixed subfolder.
            var movedShot = Directory.Exists(screenshots)
                ? Directory.EnumerateFiles(screenshots, Path.GetFileName(shot), SearchOption.AllDirectories).FirstOrDefault()
                : null;
            var movedDownload = Path.Combine(places.Downloads, "Older", Path.GetFileName(oldDownload));
            // Exactly two moves must succeed: the screenshot and the old download, each gone from
            // its old place.
            var movedRight = results.Count(r => r.Moved) == 2 && movedShot != null && File.Exists(movedDownload)
                && !File.Exists(shot) && !File.Exists(oldDownload);
            Ensure(movedRight,
                $"auto-tidy moved {results.Count(r => r.Moved)} of {moves.Count}: {string.Join(", ", results.Select(r => r.Outcome))}");
            // The installer and the duplicate are only suggested; auto-tidy must leave both where
            // they are.
            Ensure(File.Exists(installer) && File.Exists(dupe), "auto-tidy touched something it only suggests");
            // The path printed is the screenshot's new folder relative to Pictures.
            return $"{suggestions.Count} suggestions of all four kinds; auto-tidy moved the screenshot to {Path.GetRelativePath(places.Pictures, Path.GetDirectoryName(movedShot)!)} in Pictures and the download to Downloads\\Older, nothing deleted";
        });
        await Check("Tidy: Move to Recycle Bin and Undo (in Downloads)", () =>
        {
            Ensure(Folders.Downloads != null, "no Downloads folder");
            // This one uses the real Downloads folder; Id goes into the file name and the file is
            // a single small test file.
            var file = Write(Path.Combine(Folders.Downloads!, "crumbs-selftest-" + Id + ".txt"), 1000, 0);
            // The deletion is recorded before recycling, so the file is still removed at the end
            // if Undo fails partway through.
            made.Add(("test file in Downloads", () => File.Delete(file)));
            var outcome = new WindowsActions().RecyclePicked([file], PickedKind.TidyItem);
            Ensure(outcome.Recycled.Count == 1 && !File.Exists(file), "the file didn't go to the Recycle Bin");
            // Restore returns a tuple whose first item is the number of files put back; exactly
            // one is expected.
            Ensure(Remover.Restore(outcome.Recycled).Item1 == 1 && File.Exists(file), "Undo didn't put it back");
            var outside = Write(Path.Combine(HomeTest, "not-downloads.txt"), 100, 0);
            // The same call with a file in HomeTest must recycle nothing, because TidyItem picks
            // are limited to Desktop and Downloads.
            Ensure(new WindowsActions().RecyclePicked([outside], PickedKind.TidyItem).Recycled.Count == 0,
                "a file outside Desktop and Downloads was allowed");
            return "moved and put back; a file outside Desktop and Downloads was refused";
        });
    }
}
