/*
 * Runs self-test steps that each return a one-line summary for the report, or stop through Ensure
 * or HeldBack when a check fails. Most steps only read machine state: installed apps, launch
 * records, Store packages, cache sizes, the update and license servers, and notification settings.
 * NoticeRules works on in-memory objects, and the popup steps hand their checks to OnUi. The file
 * steps share files under HomeTest, so SpaceCounts must run before SpaceRecycle and
 * RemoveTestFolder after both, while Startup edits the Run key and records its cleanup in made.
 */
namespace Crumbs;

using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using Crumbs.Core;
using Crumbs.Notify;
using Crumbs.Platform;
using Crumbs.ViewModels;
using Microsoft.Win32;

/// <summary>
/// --selftest: drives the platform services, the overlays and the notices once against the live
/// machine, checks the results, and undoes what it changed.
/// </summary>
internal static partial class SelfTest
{
    /// <summary>
    /// Fails only when no apps are read at all; every other count is reported rather than checked.
    /// </summary>
    private static string Installed()
    {
        List<InstalledApp> apps = InstalledApps.List();
        Ensure(apps.Count > 0, "no installed apps were read");
        int removable = apps.Count(a => a.UninstallerMissing);
        List<string> removableNames = apps.Where(a => a.UninstallerMissing).Select(a => a.Name).ToList();
        string summary = $"{apps.Count} apps, {apps.Count(a => a.IsStore)} from the Store, " +
                         $"{removable} can be removed quietly " +
                         $"({apps.Count(a => a.IsWindowsInstaller && Uninstaller.ProductCode(a.Key) is not null)} " +
                         $"Windows Installer, {apps.Count(a => a.HasQuietUninstall)} with a quiet command); ";
        return summary + (removableNames.Count > 0
            ? $"{removableNames.Count} with the uninstaller missing: {string.Join(", ", removableNames.Take(5))}"
            : "no broken entries");
    }

    private static string LastOpened()
    {
        var records = new List<AppUsage.Record>();
        // When the UserAssist key is absent, records stays empty and the step reports that instead
        // of failing.
        using (RegistryKey? key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                                      @"Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist"))
        {
            if (key is not null)
                records = AppUsage.Read(key, Native.KnownFolder); }

        List<InstalledApp> apps = InstalledApps.List();
        // After Apply, only apps with a LastUsed value are kept, sorted newest first, so
        // FirstOrDefault below gives the most recent one.
        AppUsage.Apply(apps);
        List<InstalledApp> dated = apps.Where(a => a.LastUsed is not null)
            .OrderByDescending(a => a.LastUsed).ToList();

        if (records.Count == 0)
            return "Windows keeps no records for this user (\"Let Windows track app launches\" may be off), " +
                   "so no app shows when it was last opened";

        // A record fails only when it is more than a day ahead of now: at Monday 10:00, a record
        // dated Tuesday 09:00 passes and Tuesday 11:00 fails.
        List<string> future = records.Where(r => r.LastRun > DateTime.Now.AddDays(1))
            .Select(r => r.Name).ToList();
        Ensure(future.Count == 0, "some records decode to a date in the future, e.g. " +
                                  string.Join("; ", future.Take(2)));

        // Only apps that have a date are tested with NotUsedLately; apps without a date are not
        // counted as unused.
        int unused = dated.Count(a => a.NotUsedLately(DateTime.Now));
        return $"{records.Count} records ({records.Count(r => !r.IsShortcut)} programs, " +
               $"{records.Count(r => r.IsShortcut)} shortcuts, {records.Count(r => r.LastRun is not null)} dated); " +
               $"{dated.Count} of {apps.Count} apps matched, {unused} not opened in " +
               $"{90} days" +
               (dated.FirstOrDefault() is { } first
                   ? $"; most recent: {first.Name}, {Fmt.LastOpened(first.LastUsed!.Value, DateTime.Now)}"
                   : "");
    }

    private static string StorePrefilter()
    {
        List<InstalledApp> store = InstalledApps.StoreApps();

        // Any Store package whose full name fails IsFullName fails the step, and up to three of
        // their keys are named.
        List<string> bad = store.Where(a => !StorePackages.IsFullName(a.PackageFullName))
            .Select(a => a.Key).ToList();
        Ensure(bad.Count == 0, "package names Crumbs wouldn't pass to Remove-AppxPackage: " +
                               string.Join(", ", bad.Take(3)));

        var families = new List<string>();        families.AddRange(store.Select(a => a.PackageFamilyName));
        // Nothing is removed here; the returned family names only pick out which Store apps are
        // held back from the list.
        HashSet<string> kept = StorePackages.KeptByWindows(families, true);

        List<string> held = store.Where(a => kept.Contains(a.PackageFamilyName)).Select(a => a.Name).ToList();
        return $"{store.Count} Store apps for this user; Windows keeps {held.Count}, which aren't listed" +
               (held.Count > 0 ? $" ({string.Join(", ", held.Take(4))})" : "") +
               "; removing one is shown below, not run";
    }

    private static string Maintenance()
    {
        (List<string> thumbnails, long thumbBytes) = Crumbs.Platform.Maintenance.ThumbnailCache();
        (bool hibernationOn, long hibernationBytes) = Crumbs.Platform.Maintenance.Hibernation();
        string system = Environment.SystemDirectory;
        // Only the presence of the two tools in the system directory is checked, because running
        // them would change Windows' caches.
        Ensure(File.Exists(Path.Combine(system, "ipconfig.exe")) &&
               File.Exists(Path.Combine(system, "ie4uinit.exe")),
            "a Windows tool the buttons use is missing");
        return $"thumbnail cache {thumbnails.Count} files, {Fmt.Bytes(thumbBytes)}; " +
               $"hibernation {(hibernationOn ? $"on, {Fmt.Bytes(hibernationBytes)}" : "off")}; " +
               $"not run here, since they change Windows' own caches: ipconfig /flushdns, ie4uinit -show, " +
               $"thumbnail cache rebuild (restarts Explorer)";
    }

    private static async Task<string> ServerOffers()
    {
        // A null result means nothing newer, and either answer passes, since no Ensure follows.
        string? newer = await Updates.CheckAsync(AppModel.Build);
        return newer is null
            ? $"the server offers nothing newer than this build ({AppModel.Build})"
            : $"the server offers {newer}, newer than build {AppModel.Build}";
    }

    private static async Task<string> Activation()
    {
        License.Token? token = License.Load();
        // Without a saved token the step passes and never contacts the server.
        if (token is null)
            return "not activated on this PC (free); the server wasn't asked";
        string? status = await License.ServerStatus(token, AppModel.Version);
        // Null means no answer; any answer other than "ok" fails and quotes the server's text.
        Ensure(status is not null, "the license server couldn't be reached");
        Ensure(status == "ok", $"the server says \"{status}\"");
        return $"key {Mask(token.Key)} verified offline, and the server confirms this PC's activation";
    }

    private static string Toasts()
    {
        // WinRT notification calls need a Single-Threaded Apartment, so they run on a thread of their own.
        string setting = "";
        bool shown = false;
        // The thread writes setting and shown, and Join makes the caller wait until both are set
        // before they are read.
        var thread = new Thread(() =>
        {
            setting = Crumbs.Notify.Toasts.Setting();
            shown = Crumbs.Notify.Toasts.Show(NoticeKind.WeeklySummary, "Crumbs self-test", "Notifications reach you. You can dismiss this one.");
        });
        thread.SetApartmentState(ApartmentState.STA);   thread.Start();
        thread.Join();

        // Three outcomes follow. If notifications are off in Windows while Settings picks Windows
        // notifications, HeldBack is thrown. If they are off but pop-ups are picked, the step
        // passes. If they are on, Windows must have accepted the test notification.
        bool overlayChosen = Settings.Load().Notices.UsesWindowsNotifications;
        if (setting != "Enabled" && overlayChosen)
            throw new HeldBack($"Windows says: {setting}, so alerts show as Crumbs pop-ups instead of the " +
                $"Windows notifications picked in Settings (Windows {(shown ? "accepted" : "refused")} the " +
                $"test notification); Crumbs' Settings says so, with a button to Settings > System > Notifications");
        if (setting != "Enabled")
            return $"Windows says: {setting}; alerts show as Crumbs pop-ups (the setting), so they appear anyway " +
                   $"(Windows {(shown ? "accepted" : "refused")} the test notification)";
        Ensure(shown, "Windows refused the notification");
        return $"Windows says notifications are on for Crumbs; one test notification was posted; " +
               $"alerts show as {(overlayChosen ? "Windows notifications" : "Crumbs pop-ups")} (the setting)";
    }

    private static string QuietHours()
    {
        (int? handler, int? focusAssist) = QuietTimes.Read();
        string? reason = QuietTimes.Reason();
        // A null handler or focus-assist value is reported as unreadable rather than failing the
        // step, and a null reason means nothing is holding pop-ups back right now.
        return $"Windows' notification state " +
               $"{(handler is { } h ? $"{h}: {QuietTimes.Describe(h)}" : "couldn't be read (counts as free)")}; " +
               $"Do Not Disturb " +
               $"{(focusAssist is { } f ? (f == 0 ? "off" : $"on (profile {f})") : "couldn't be read (counts as off)")}; " +
               (reason is null ? "a pop-up may show now" : $"pop-ups wait now: {reason}");
    }

    /// <summary>
    /// The dark and light steps run the same PopupOnScreen check, differing only in the
    /// ThemeVariant passed.
    /// </summary>
    private static Task<string> PopupOverlay() => OnUi(() => PopupOnScreen(ThemeVariant.Dark));

    private static Task<string> PopupOverlayLight() => OnUi(() => PopupOnScreen(ThemeVariant.Light));

    private static Task<string> PopupInteractionsOnUi() => OnUi(AlertCards);

    private static Task<string> PopupWaitsOnUi() => OnUi(PopupWaitsForFullScreen);

    private static string NoticeRules()
    {
        // A fresh log with default settings keeps this check independent of the user's real notice
        // history.
        var log = new NoticeLog();
        var settings = new NoticeSettings();
        DateTime now = DateTime.Now;
        Ensure(log.MayShow(NoticeKind.LeftoversFound, settings, now, null, false), "a first notice was held back");
        log.Shown(NoticeKind.LeftoversFound, now, null);
        // One hour later is still within the same day, so the second notice of the same kind must
        // be refused.
        Ensure(!log.MayShow(NoticeKind.LeftoversFound, settings, now.AddHours(1), null, false),
            "the same kind showed twice in a day");
        // Together with the first notice, this makes three kinds shown at the same moment, so a
        // fourth kind at that moment must be refused.
        log.Shown(NoticeKind.RecycleBinBig, now, null); log.Shown(NoticeKind.JunkBuiltUp, now, null);
        Ensure(!log.MayShow(NoticeKind.DiskAlmostFull, settings, now, null, false),
            "a fourth notice in a day was allowed");
        // Checked two days later, away from the day filled above, so the refusal is down to
        // MemoryHigh being off by default.
        Ensure(!log.MayShow(NoticeKind.MemoryHigh, settings, now.AddDays(2), null, true),
            "a kind that's off by default showed");
        return "one of a kind a day, at most 3 a day, off-by-default kinds stay off";
    }

    /// <summary>
    /// The delete is recursive, so it removes the space and dupes folders the file steps wrote.
    /// </summary>
    private static void RemoveTestFolder() => Directory.Delete(HomeTest, true);

    private static async Task<string> SpaceCounts()
    {
        string dir = Path.Combine(HomeTest, "space");
        Write(Path.Combine(dir, "a.bin"), 1_000_000, 0);
        Write(Path.Combine(dir, "b.bin"), 250_000, 0);
        Write(Path.Combine(dir, "sub", "c.bin"), 12_288, 0);
        // The expected total is each file's size passed through Round with the volume's cluster
        // size, which compares bytes on disk rather than file lengths.
        SpaceNode root = await SpaceScanner.ScanAsync(dir, null, default, true);
        long cluster = FileWalk.ClusterSize(dir);
        long expected = Round(1_000_000, cluster) + Round(250_000, cluster) + Round(12_288, cluster);
        Ensure(root.Bytes == expected, $"counted {root.Bytes:N0} bytes on disk, expected {expected:N0}");
        // The three children are a.bin, b.bin and the sub folder; a.bin comes first because its
        // 1,000,000 bytes are the largest, ahead of b.bin and sub's 12,288.
        Ensure(root.Children.Count == 3 && root.Children[0].Name == "a.bin",
            "listed " + string.Join(", ", root.Children.Select(c => c.Name)));
        return $"{root.Bytes:N0} bytes on disk, exactly as expected, largest first " +
               $"({string.Join(", ", root.Children.Select(c => c.Name))})";
    }

    private static string SpaceRecycle()
    {
        // This reuses b.bin written by SpaceCounts, so it depends on that step having run first.
        string file = Path.Combine(HomeTest, "space", "b.bin");
        RemoveOutcome outcome = new WindowsActions().RecyclePicked([file], PickedKind.SpaceItem);
        Ensure(outcome.Recycled.Count == 1 && !File.Exists(file), "the picked file didn't go to the Recycle Bin");
        // Item1 of Restore's result is compared with 1 as the number of items put back, and the
        // file must exist again afterwards.
        Ensure(Remover.Restore(outcome.Recycled).Item1 == 1 && File.Exists(file), "Undo didn't put it back");
        // The system directory's notepad.exe must be refused, showing that Windows files stay out
        // of the Recycle Bin.
        Ensure(!SpaceRules.CanMoveToRecycleBin(Path.Combine(Environment.SystemDirectory, "notepad.exe")),
            "a Windows file would be allowed into the Recycle Bin");
        return "moved " + Fmt.Bytes(outcome.Freed) + " and put it back; a Windows file was refused";
    }

    private static async Task<string> Duplicates()
    {
        string dir = Path.Combine(HomeTest, "dupes");
        // Both photo.jpg files share size and last argument 7, while other.jpg uses 8, so only the
        // first two are expected to match.
        Write(Path.Combine(dir, "photo.jpg"), 2_000_000, 7);
        string copy = Write(Path.Combine(dir, "copy", "photo.jpg"), 2_000_000, 7);
        // Backdating the copy by 30 days makes it the older file, so the original is the one kept.
        File.SetLastWriteTimeUtc(copy, DateTime.UtcNow.AddDays(-30));
        Write(Path.Combine(dir, "other.jpg"), 2_000_000, 8);
        // The 1,048,576-byte limit sits below the 2,000,000-byte files, so all three are compared.
        DuplicateResult result = await DuplicateFinder.FindAsync(dir, Array.Empty<string>(), 1_048_576, null,
            CancellationToken.None);
        DuplicateGroup? group = result.Groups.SingleOrDefault();
        Ensure(group?.Files?.Count == 2, $"found {result.Groups.Count} groups, expected one pair");
        // After the previous Ensure, group is not null; the single removable file must be the
        // backdated copy.
        Ensure(group!.Removable.Single().Path == copy, "the newest copy should be the one kept");
        RemoveOutcome outcome = new WindowsActions().RecyclePicked([copy], PickedKind.SpaceItem);
        Ensure(outcome.Recycled.Count == 1, "the copy didn't go to the Recycle Bin");
        Ensure(Remover.Restore(outcome.Recycled).Item1 == 1 && File.Exists(copy), "Undo didn't put the copy back");
        return $"{result.FilesChecked} files checked, one pair found ({Fmt.Bytes(group.ReclaimableBytes)} to gain), " +
               "the different file left out; the copy went to the Recycle Bin and back";
    }

    private static string Startup()
    {
        string name = "CrumbsSelfTest-" + Id;
        using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey, true))
            key.SetValue(name, $"\"{Path.Combine(Root, "missing", "SelfTestHelper.exe")}\" --test",
                RegistryValueKind.String);
        // Cleanup is registered straight after the write, so the value is still deleted if a later
        // Ensure throws; passing false lets DeleteValue do nothing when the value is already gone.
        made.Add(("startup entry", () =>
        {
            using RegistryKey? key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, true);
            key?.DeleteValue(name, false);
        }));

        // Each call rescans, so every check sees the registry as it is after the previous change;
        // Find yields null if the entry is absent.
        StartupItem Entry() => Crumbs.Platform.Startup.Scan().Find(i => i.Label == name)!;

        StartupItem item = Entry();
        Ensure(item.TargetMissing && item.Enabled && item.IsUserScope,
            $"read as missing={item.TargetMissing}, on={item.Enabled}, user={item.IsUserScope}");
        Ensure(StartupChanges.SetEnabled(item, false) && !Entry().Enabled, "turning it off didn't stick");
        Ensure(StartupChanges.SetEnabled(Entry(), true) && Entry().Enabled, "turning it back on didn't stick");
        // Remove returns backups, which Restore uses to bring the entry back; the restored command
        // must still name SelfTestHelper.exe.
        StartupOutcome removed = StartupChanges.Remove([Entry()], false);
        Ensure(removed.Removed == 1 && Crumbs.Platform.Startup.Scan().All(i => i.Label != name),
            "removing the broken entry didn't work");
        Ensure(StartupChanges.Restore(removed.Backups) == 1 && Entry().Command?.Contains("SelfTestHelper.exe") == true,
            "Undo didn't bring the entry back");
        return "seen as broken, turned off and on (as Task Manager shows it), removed, and put back by Undo";
    }
}
