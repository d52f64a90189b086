using System.Diagnostics;
using System.Text.RegularExpressions;
using Crumbs.Core;
using Microsoft.Win32;

namespace Crumbs.Platform;

public static class Uninstaller
{
    // ---- Exit codes --------------------------------------------------------

    const int UserCancelled = 0x642; // 1602: the user cancelled the uninstall
    const int Declined      = 0x4C7; // 1223: UAC refused

    /// <summary>
    /// Anything outside this set is checked against the registry before it is called a failure.
    /// </summary>
    static readonly HashSet<int> Succeeded = [0, 3010, 1641]; // 3010/1641: done, restart wanted

    /// <summary>
    /// The whole last key segment must be one braced GUID; \z, unlike $, refuses a trailing
    /// newline.
    /// </summary>
    static readonly Regex ProductCodeName = new(@"^\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}\z", RegexOptions.Compiled);

    // ---- The registry backups this app has written -------------------------

    public static string BackupFolder => Path.Combine(AppPaths.Data, "Registry backups");

    // ---- Uninstall ---------------------------------------------------------

    /// <summary>
    /// Put <paramref name="app"/> away by running the command its installer registered, and say how
    /// it ended. Store packages are handed to the store instead.
    /// </summary>
    /// <remarks>
    /// When quiet is asked for and a quiet command (<see cref="QuietCommand"/>) exists, it goes first.
    /// The interactive command follows only when the quiet one fell through without an answer.
    /// </remarks>
    internal static async Task<UninstallResult> Run(InstalledApp app, bool quiet, CancellationToken stop)
    {
        // Entries marked NoRemove are never run.
        if (app.NoRemove) return UninstallResult.NotStarted;

        // Store packages are removed by the OS; running the uninstaller
        // it points at changes nothing the OS knows about.
        if (app.IsStore) return await StorePackages.Remove(app);

        // ---- What to run, and in what order ---------------------------------

        var commands = new List<(string program, string arguments)>();
        // Quiet first when asked for; without a quiet command only the interactive one runs.
        if (quiet && QuietCommand(app) is { } silent) commands.Add(silent);
        if (Command(app) is { } interactive) commands.Add(interactive);

        // NotStarted stands when there is nothing to run.
        var result = UninstallResult.NotStarted;
        foreach (var (program, arguments) in commands)
        {
            (result, bool fellThrough) = await RunOne(app, program, arguments, stop);
            if (!fellThrough) return result;
        }
        // When every command fell through, the last one's result is returned, e.g. quiet gives
        // StillInstalled and interactive fails to start, so the answer is NotStarted.
        return result;
    }

    /// <summary>
    /// One command, and what it ended with. The second element says whether the next command
    /// should be tried: only when this one did not start, or failed and left the program in place.
    /// </summary>
    private static async Task<(UninstallResult result, bool fellThrough)> RunOne(
        InstalledApp app, string program, string arguments, CancellationToken stop)
    {
        Process? process;
        try
        {
            // UseShellExecute: these commands request their own elevation through their own manifest.
            process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == Declined)
        {
            // UAC was refused at start: no fall-through, because the next command would raise the
            // same prompt again.
            return (UninstallResult.Declined, false);
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            return (UninstallResult.NotStarted, true);
        }

        using (process)
        {
            int? exit = null;
            // Process.Start returns null when no new process was started, and ExitCode can throw;
            // either way exit stays null and the entry is watched like a success.
            if (process is not null)
            {
                // The wait ignores the token, so a cancel never abandons a running uninstaller;
                // the token is only looked at in the watch loop below, after the process has
                // exited.
                await process.WaitForExitAsync(CancellationToken.None);
                try { exit = process.ExitCode; }
                catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            }

            // 1602 means the user cancelled, so the interactive command is not offered after it;
            // the registry still decides whether the program went anyway.
            if (exit == UserCancelled)
                return (InstalledApps.IsStillInstalled(app) ? UninstallResult.StillInstalled : UninstallResult.Removed, false);

            if (exit == Declined)
                return (InstalledApps.IsStillInstalled(app) ? UninstallResult.Declined : UninstallResult.Removed, false);

            // Any other code outside Succeeded gets two seconds for the entry to go, then falls
            // through to the next command only while the program is still listed.
            if (exit is { } code && !Succeeded.Contains(code))
            {
                await Task.Delay(TimeSpan.FromSeconds(2), CancellationToken.None);
                return InstalledApps.IsStillInstalled(app) ? (UninstallResult.StillInstalled, true) : (UninstallResult.Removed, false);
            }

            // ---- Watch the entry go --------------------------------------------

            var exited = DateTime.UtcNow;
            // Three minutes from exit covers uninstallers that hand off to a child process and
            // return early.
            var until = exited.AddMinutes(3);
            while (InstalledApps.IsStillInstalled(app))
            {
                // The cap holds whether or not cancellation was asked for.
                if (DateTime.UtcNow > until) return (UninstallResult.StillInstalled, false);
                // Once cancellation is asked for, the uninstaller still gets twenty seconds after
                // its process exited to finish taking the entry out.
                if (stop.IsCancellationRequested && DateTime.UtcNow - exited > TimeSpan.FromSeconds(20))
                    return (UninstallResult.StillInstalled, false);
                await Task.Delay(TimeSpan.FromSeconds(2), CancellationToken.None);
            }
            return (UninstallResult.Removed, false);
        }
    }

    /// <summary>
    /// The command and arguments that uninstall <paramref name="app"/>, or null when there is
    /// nothing to run.
    /// </summary>
    /// <remarks>
    /// A Windows Installer entry without an uninstall string is removed through <c>msiexec /x</c>
    /// with the product code its key names.
    /// </remarks>
    internal static (string program, string arguments)? Command(InstalledApp app)
    {
        // A null string trims to null and takes the msiexec path.
        var raw = app.UninstallString?.Trim();
        if (string.IsNullOrEmpty(raw))
            return app.IsWindowsInstaller && ProductCode(app.Key) is { } code
                ? (Path.Combine(Environment.SystemDirectory, "msiexec.exe"), "/x " + code)
                : null;

        (string program, string arguments) = CommandLine.Split(Environment.ExpandEnvironmentVariables(raw));
        if (string.IsNullOrEmpty(program)) return null;

        // /I "{guid}" re-installs rather than removing; an uninstall must never do that.
        if (Path.GetFileNameWithoutExtension(program).Equals("msiexec", StringComparison.OrdinalIgnoreCase))
            arguments = Regex.Replace(arguments, @"(?i)(^|\s)/I(?=\s*\{)", "$1/X");

        return (program, arguments);
    }

    /// <summary>
    /// The quiet command for <paramref name="app"/>, or null when there is none.
    /// A Windows Installer entry with a product code gets <c>msiexec /x</c> with a basic,
    /// modeless UI and no restart; anything else uses the quiet uninstall string it registered.
    /// </summary>
    internal static (string program, string arguments)? QuietCommand(InstalledApp app)
    {
        if (app.IsStore || app.NoRemove) return null;

        // A Windows Installer entry with a product code always uses msiexec, even when it
        // registered its own quiet string; /qb- shows progress without the closing dialog.
        if (app.IsWindowsInstaller && ProductCode(app.Key) is { } code)
            return (Path.Combine(Environment.SystemDirectory, "msiexec.exe"), "/x " + code + " /qb- /norestart");

        if (string.IsNullOrWhiteSpace(app.QuietUninstallString)) return null;

        (string program, string arguments) = CommandLine.Split(app.QuietUninstallString.Trim());

        return string.IsNullOrEmpty(program) ? null : (program, arguments);
    }

    /// <summary>The ProductCode an installer key names, or null when it does not name one.</summary>
    internal static string? ProductCode(string key)
    {
        // With no backslash, LastIndexOf gives -1 and the whole string is tested, e.g.
        // "...\Uninstall\{GUID}" gives "{GUID}".
        string name = key[(key.LastIndexOf('\\') + 1)..];
        // Upper-cased so the same product code always reads the same on the msiexec command line.
        return ProductCodeName.IsMatch(name) ? name.ToUpperInvariant() : null;
    }

    /// <summary>
    /// Take an entry whose uninstaller is gone out of the list, after backing it up like any other
    /// registry change.
    /// </summary>
    internal static EntryOutcome RemoveEntry(InstalledApp app, string? backupFolder = null)
    {
        // Never a store package, and only when the uninstaller it names is gone.
        if (app.IsStore || !InstalledApps.UninstallerGone(app.UninstallString, app.QuietUninstallString))
            return new EntryOutcome(false, null, false);

        if (RegExport.UninstallEntry(app.Key) is not { } entry)
            return new EntryOutcome(false, null, false);
        var (hive, subKey) = entry;

        // Written first: the removal does not happen without the record of what it was.
        string? backup = null;
        // Backup is null when nothing was written; no deletion happens then.
        try { backup = RegExport.WriteEntry(app.Key, backupFolder ?? BackupFolder, app.Name + " entry backup"); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { ErrorLog.Write(e); }
        if (backup is null) return new EntryOutcome(false, null, false);

        // Per-user entries are deleted here without elevation.
        if (hive == RegistryHive.CurrentUser)
        {
            try { Registry.CurrentUser.DeleteSubKeyTree(subKey, throwOnMissingSubKey: false); }
            catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException or ArgumentException)
            { ErrorLog.Write(e); return new EntryOutcome(false, backup, false); }

            // Success means the entry no longer shows as installed, not just that the delete call
            // returned.
            return new EntryOutcome(!InstalledApps.IsStillInstalled(app), backup, false);
        }

        // Entries outside HKCU are deleted through Elevated, which also reports whether a restart
        // is wanted.
        bool deleted = Elevated.DeleteUninstallEntry(app.Key, out bool needsRestart);
        return new EntryOutcome(deleted && !InstalledApps.IsStillInstalled(app), backup, needsRestart);
    }

    // ---- Is the program open? ----------------------------------------------

    /// <summary>
    /// Which of <paramref name="apps"/> are currently open, judged by where the processes in this
    /// session run from: under the program's folder, or the program its icon names.
    /// </summary>
    public static Dictionary<string, List<(int Pid, string Name)>> Running(IReadOnlyList<InstalledApp> apps)
    {
        var places = LeftoverPlaces.Current;
        var targets = apps.Select(a => (app: a, folder: InstalledApps.Folder(a, places), icon: InstalledApps.IconProgram(a)))
                          .Where(t => t.folder is not null || t.icon is not null).ToList();
        var running = new Dictionary<string, List<(int Pid, string Name)>>(StringComparer.OrdinalIgnoreCase);
        // With nothing to match against, the process list is never read.
        if (targets.Count == 0) return running;

        // Only this session: a program open in another user's session is not counted.
        int session;
        // The session of this process decides which processes count as this user's.
        using (var self = Process.GetCurrentProcess()) session = self.SessionId;

        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                try
                {
                    // This app never counts itself as one of the programs.
                    if (p.Id == Environment.ProcessId || p.SessionId != session) continue;

                    string? image = Native.ImagePath(p.Id);
                    if (image is null) continue;

                    foreach (var (app, folder, icon) in targets)
                    {
                        // && binds tighter than ||; a process that matches both folder and icon is
                        // added once per app, but can appear under several apps.
                        if (folder is not null && Folders.IsUnder(image, folder)
                            || icon is not null && image.Equals(icon, StringComparison.OrdinalIgnoreCase))
                        {
                            // Keyed by the entry's registry key, compared without case.
                            if (!running.TryGetValue(app.Key, out var list)) running[app.Key] = list = [];
                            list.Add((p.Id, p.ProcessName));
                        }
                    }
                }
                catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            }
        }
        return running;
    }

    // ---- Take out what it left behind --------------------------------------

    /// <remarks>
    /// The single-product form of <see cref="RemoveLeftovers(IReadOnlyList{LeftoverPick},bool,string?)"/>,
    /// without asking for administrative rights.
    /// </remarks>
    internal static LeftoverOutcome RemoveLeftovers(InstalledApp app, IReadOnlyList<Leftover> picked, string? backupFolder = null)
        => RemoveLeftovers([new(app, picked)], askForAdmin: false, backupFolder);

    /// <summary>
    /// Move the chosen leftovers to the Recycle Bin, write the registry ones down first, and answer
    /// with an honest account.
    /// </summary>
    /// <remarks>
    /// Files and folders are recycled rather than deleted. Registry keys are only deleted once
    /// their backup has been written. Leftovers under Program Files that need administrative rights
    /// are recycled elevated only when <paramref name="askForAdmin"/> is set.
    /// </remarks>
    internal static LeftoverOutcome RemoveLeftovers(IReadOnlyList<LeftoverPick> picks, bool askForAdmin, string? backupFolder = null)
    {
        var programFiles = LeftoverPlaces.Current.ProgramFiles;
        bool InProgramFiles(string path)
            => programFiles.Any(pf => Folders.IsUnder(path, pf));

        var olderUser = new List<Leftover>();
        var needAdmin = new List<string>();
        var registryKeys = new List<string>();
        var wrongRoot = 0;
        var registryHeld = 0;
        var cleaned = 0;
        foreach (var (app, picked) in picks)
        {
            foreach (var leftover in picked.Where(l => !l.IsRegistry))
            {
                // Checked again, not just chosen in the report:
                // anything this app may not remove is counted and skipped.
                if (!Leftovers.MayRemove(leftover, app))
                {
                    // Counts refusals of files and, below, of registry keys alike; any refusal
                    // makes the outcome not clean.
                    wrongRoot++;
                    continue;
                }

                // Admin-only leftovers under Program Files go straight to the elevated list;
                // NeedsAdmin ones elsewhere are tried without elevation first.
                if (leftover.NeedsAdmin && InProgramFiles(leftover.Path)) needAdmin.Add(leftover.Path);
                else olderUser.Add(leftover);
            }

            var registryAll = picked.Where(l => l.IsRegistry).ToList();
            var registry = registryAll.Where(l => Leftovers.MayRemove(l, app)).Select(l => l.Path).ToList();
            wrongRoot += registryAll.Count - registry.Count;
            if (registry.Count == 0) continue;

            // Counted before the backup is tried, so a failed backup leaves cleaned below
            // registryHeld and the outcome is not clean, e.g. 3 keys held, backup fails, 0
            // cleaned.
            registryHeld += registry.Count;
            string? backup = null;
            try { backup = RegExport.Write(registry, backupFolder ?? BackupFolder, app.Name + " registry backup"); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { ErrorLog.Write(e); }
            // A failed backup skips this product's keys only; later products still get their own
            // backup and deletion.
            if (backup is null) continue;   // no key is deleted without its backup

            // This list holds backup file paths, not keys; Undo hands them to RestoreRegistry.
            registryKeys.Add(backup);
            foreach (string key in registry)
                if (DeleteUserKey(key)) cleaned++;
        }

        // Everything that can go without elevation, in one call; what needed rights and is
        // still there joins the elevated list.
        var removed = Remover.RecycleChecked(olderUser.Select(l => l.Path).ToList());
        // Whatever needed rights and survived the plain recycle is retried elevated.
        needAdmin.AddRange(olderUser.Where(l => l.NeedsAdmin && (File.Exists(l.Path) || Directory.Exists(l.Path))).Select(l => l.Path));

        var denied = false;
        // Without askForAdmin nothing is elevated, and any path needing rights leaves the outcome
        // not clean.
        var taken = askForAdmin && needAdmin.Count > 0
            ? Remover.RecycleAsAdmin(needAdmin, out denied)
            : new RemoveOutcome(0, [], needAdmin.Count == 0);

        // Failures are counted from what is still on disk, not from the remover's answer, and are
        // only compared with zero.
        int failures = olderUser.Count(l => File.Exists(l.Path) || Directory.Exists(l.Path))
                     + needAdmin.Count(p => File.Exists(p) || Directory.Exists(p));
        bool clean = failures == 0 && wrongRoot == 0 && cleaned == registryHeld;

        long freed = removed.Freed + taken.Freed;
        var recycled = removed.Recycled.Concat(taken.Recycled).ToList();
        return new LeftoverOutcome(
            new RemoveOutcome(freed, recycled, clean), registryKeys, cleaned, denied);
    }

    /// <summary>
    /// Delete a per-user registry key below HKCU\Software, and say whether that worked.
    /// </summary>
    /// <remarks>
    /// Anything not under HKCU\Software, or HKCU\Software itself, is refused.
    /// </remarks>
    internal static bool DeleteUserKey(string key)
    {
        // 5 and 18 are the prefix lengths, e.g. "HKCU\Software\Foo" gives "Software\Foo".
        string? sub = key.StartsWith("HKCU\\", StringComparison.OrdinalIgnoreCase) ? key[5..]
                    : key.StartsWith("HKEY_CURRENT_USER\\", StringComparison.OrdinalIgnoreCase) ? key[18..]
                    : null;
        sub = sub?.Trim('\\');
        // "HKCU\Software" alone trims to "Software", lacks the trailing "Software\" and is
        // refused.
        if (sub is null || !sub.StartsWith("Software\\", StringComparison.OrdinalIgnoreCase)
            || sub.Count(c => c == '\\') < 1) return false;

        // A key already gone counts as deleted.
        try { Registry.CurrentUser.DeleteSubKeyTree(sub, throwOnMissingSubKey: false); return true; }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException or ArgumentException)
        { return false; }
    }

    /// <summary>
    /// Hand backed-up registry text back to reg.exe, one file per import, and count the imports
    /// that succeeded.
    /// </summary>
    internal static int RestoreRegistry(IEnumerable<string> backups)
    {
        int restored = 0;
        // Backup files that no longer exist are skipped without counting.
        foreach (string backup in backups.Where(File.Exists))
        {
            try
            {
                using var p = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "reg.exe"))
                {
                    ArgumentList = { "import", backup },
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardError = true, RedirectStandardOutput = true,
                });
                if (p is null) continue;
                // Standard error is drained before waiting so reg.exe is not held by a full pipe.
                p.StandardError.ReadToEnd();
                p.WaitForExit(30_000);
                // After the 30-second wait a still-running import counts as failed.
                if (p.HasExited && p.ExitCode == 0) restored++;
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { }
        }
        return restored;
    }
}

/// <summary>
/// The Windows implementation of the system actions: closing apps, removing, uninstalling,
/// undoing, startup items, start at login and updates.
/// </summary>
public sealed class WindowsActions : ISystemActions
{
    // ---- Close apps --------------------------------------------------------

    public Task<CloseOutcome> CloseApps(IReadOnlyList<OwnerApp> owners) => AppCloser.CloseApps(owners);

    public void Reopen(IReadOnlyList<ReopenTarget> targets, bool restoreTabs) => AppCloser.Reopen(targets, restoreTabs);

    // ---- Remove ------------------------------------------------------------

    public RemoveOutcome Remove(CleanItem item, bool toRecycleBin) => Remover.Remove(item, toRecycleBin);

    public RemoveOutcome RecyclePicked(IReadOnlyList<string> paths, PickedKind kind) => Remover.RecyclePicked(paths, kind);

    public Task<UninstallResult> Uninstall(InstalledApp app, bool quiet, CancellationToken stop) => Uninstaller.Run(app, quiet, stop);

    /// <summary>Take a program that turned out to have been removed out of the list.</summary>
    public EntryOutcome RemoveEntry(InstalledApp app) => Uninstaller.RemoveEntry(app);

    // ---- Close apps, for an uninstall --------------------------------------

    public Task<AppCloseState> CloseForUninstall(IReadOnlyList<int> pids) => AppCloser.CloseForUninstall(pids);

    /// <summary>Move what the removal left behind, asking for administrative rights where needed.</summary>
    public LeftoverOutcome RemoveLeftovers(IReadOnlyList<LeftoverPick> picks)
        => Uninstaller.RemoveLeftovers(picks, askForAdmin: true);

    /// <summary>Move the files the tidy plan picked.</summary>
    public List<TidyMoveResult> ApplyTidy(IReadOnlyList<TidyMove> plan) => Platform.AutoTidy.Apply(plan);

    public long EmptyRecycleBin(IReadOnlyList<CleanItem> items) => Remover.EmptyRecycleBin(items);

    /// <summary>
    /// The one count adds restored recycled items, restored startup entries and successful registry
    /// imports.
    /// </summary>
    public UndoOutcome Undo(CleanReport report)
    {
        var (trashed, stillThere, gone) = Remover.Restore(report.Recycled);
        trashed += StartupChanges.Restore(report.StartupBackups);

        // Registry returns as text: each backed-up file goes back through reg.exe, the way it came
        // out.
        trashed += Uninstaller.RestoreRegistry(report.RegistryBackups);

        return new UndoOutcome(trashed, stillThere, gone);
    }

    // ---- Startup -----------------------------------------------------------

    public StartupOutcome RemoveStartup(IReadOnlyList<StartupItem> items, bool askForAdmin) => StartupChanges.Remove(items, askForAdmin);

    public bool SetStartupEnabled(StartupItem item, bool enabled) => StartupChanges.SetEnabled(item, enabled);

    public Task<bool> Close(ProcessGroup group) => AppCloser.Close(group);

    // ---- Settings ----------------------------------------------------------

    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string RunValue = "Crumbs";

    public bool StartAtLogin
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // On only when the stored command contains this executable's current path; after the
            // program moves it reads as off.
            return key?.GetValue(RunValue) is string value
                && Environment.ProcessPath is { } path && value.Contains(path, StringComparison.OrdinalIgnoreCase);
        }
        set
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
            if (value && Environment.ProcessPath is { } path)
                key.SetValue(RunValue, $"\"{path}\" --background", RegistryValueKind.String);
            else
                key.DeleteValue(RunValue, throwOnMissingValue: false);
        }
    }

    // ---- Check for updates -------------------------------------------------

    /// <summary>
    /// What a winget package id may look like before it is put on a command line.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex PackageId = new(@"^[A-Za-z0-9][A-Za-z0-9._+\-]{0,127}$", System.Text.RegularExpressions.RegexOptions.Compiled);

    public void UpgradeAll()
    {
        try
        {
            // Without a known winget path the bare name is left to PATH.
            string exe = Winget.Exe is { } w ? "\"" + w + "\"" : "winget";
            // cmd /k keeps the console open after winget ends; the cache is cleared once the
            // window starts, without waiting for the upgrade.
            using var _ = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), "/k \"" + exe + " upgrade --all\"") { UseShellExecute = true, WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) });
            UpdateCache.Clear();
        } catch (Exception) { /* nothing to step into; the list stays as it is */ }
    }

    /// <remarks>
    /// One app, named to winget by its exact id in a console window.
    /// The id is checked against PackageId before it reaches the command line, so nothing that is
    /// not an id, or a quoted string in it, is carried into a shell.
    /// </remarks>
    public void UpgradeApp(AppUpdate update)
    {
        // Up to 128 characters, starting with a letter or digit, with no spaces or quotes; an id
        // that fails is dropped without a word.
        if (!PackageId.IsMatch(update.Id)) return;
        try
        {
            string exe = Winget.Exe is { } w ? "\"" + w + "\"" : "winget";
            using var _ = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                $"/k \"{exe} upgrade --id {update.Id} --exact\"") { UseShellExecute = true, WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) });
            UpdateCache.Clear();
        } catch (Exception) { }
    }
}
