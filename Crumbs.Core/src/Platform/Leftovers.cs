using Crumbs.Core;
using Microsoft.Win32;

namespace Crumbs.Platform;

/// <summary>
/// What an uninstall left behind, and whether each piece may go: the install folder, the app's data
/// folders in AppData and ProgramData (also one level down in its maker's folder), its Start menu and
/// Desktop shortcuts, a dot-folder in the profile and its key under HKCU\Software.
/// Nothing another installed app is known by, or lives in, is ever offered.
/// </summary>
internal static class Leftovers
{
    /// <summary>An app that is gone already: searched against every app still installed.</summary>
    public static List<Leftover> Find(InstalledApp app) => Find(app, CancellationToken.None, stillListed: false);

    /// <summary>
    /// <paramref name="stillListed"/>: the app's own entry is still in Windows's list (its uninstaller
    /// is gone and the entry goes next), so it does not count as another app. Otherwise an entry still
    /// there under its key means the uninstall did not happen, and nothing of it is offered.
    /// </summary>
    public static List<Leftover> Find(InstalledApp app, CancellationToken stop, bool stillListed)
    {
        var others = InstalledApps.List()
            .Where(o => !(stillListed && o.Key.Equals(app.Key, StringComparison.OrdinalIgnoreCase))).ToList();
        return Find(app, others, LeftoverPlaces.Current, stop);
    }

    internal static List<Leftover> Find(InstalledApp app, IReadOnlyList<InstalledApp> others, LeftoverPlaces places, CancellationToken stop)
    {
        var names = AppMatch.NameKeys(app);
        var vendors = AppMatch.PublisherKeys(app.Publisher);
        // What other apps are known by, and the folders they live in.
        var taken = others.SelectMany(AppMatch.NameKeys).ToHashSet(StringComparer.Ordinal);
        // An app still installed under its name (reinstalled, or listed twice) keeps everything.
        if (names.Overlaps(taken)) return [];
        var used = others.SelectMany(o => FoldersOf(o, places)).ToList();
        bool Mine(string name) => names.Contains(AppMatch.Key(name));
        bool Free(string dir) => !IsBroad(dir, places, true) && !Folders.IsUnder(dir, places.Windows)
            && !used.Any(u => Folders.IsUnder(u, dir) || Folders.IsUnder(dir, u));

        var found = new List<Leftover>();
        void Add(string path, LeftoverKind kind, string reason)
        {
            if (found.Any(f => !f.IsRegistry && Folders.IsUnder(path, f.Path))) return;
            found.Add(new Leftover
            {
                Path = path, Kind = kind, Reason = reason,
                Bytes = kind == LeftoverKind.RegistryKey ? RegistryBytes(path) : Disk.Size(path),
                // Outside the profile, Windows asks for an administrator.
                NeedsAdmin = kind != LeftoverKind.RegistryKey && !Folders.IsUnder(path, places.Profile),
            });
        }
        void AddFolder(string dir, string reason)
        {
            if (Free(dir)) Add(dir, Folders.IsReparsePoint(dir) ? LeftoverKind.Junction : LeftoverKind.Folder, reason);
        }

        string? install = InstalledApps.Folder(app, places) is { } folder && Free(folder) ? folder : null;
        if (install is not null) Add(install, LeftoverKind.InstallFolder, "Its install folder, still there after uninstalling");

        var dataPlaces = new List<(string? Root, string Reason)>
        {
            (places.RoamingAppData, "Its data folder in AppData"),
            (places.LocalAppData, "Its data folder in local AppData"),
            (places.LocalLow, "Its data folder in AppData (LocalLow)"),
            (places.ProgramData, "Its data folder shared by everyone on this PC"),
        };
        dataPlaces.AddRange(places.ProgramFiles.Select(p => ((string?)p, "Its folder in Program Files")));
        foreach (var (root, reason) in dataPlaces)
        {
            stop.ThrowIfCancellationRequested();
            foreach (var dir in Children(root))
            {
                string name = Path.GetFileName(dir);
                if (Mine(name)) AddFolder(dir, reason);
                // Its maker's folder is shared with the maker's other apps: only the app's own folder in it.
                else if (vendors.Contains(AppMatch.Key(name)))
                    foreach (var sub in Children(dir).Where(s => Mine(Path.GetFileName(s))))
                        AddFolder(sub, reason);
            }
        }

        foreach (var dir in Children(places.Profile).Where(d => Path.GetFileName(d) is ['.', .. var rest] && Mine(rest)))
            if (Free(dir)) Add(dir, LeftoverKind.Tooling, "Its settings folder in your user folder");

        stop.ThrowIfCancellationRequested();
        void Shortcut(string lnk, bool desktop)
        {
            if (ShellLink.Target(lnk) is not { } target) return;
            bool broken = CommandLine.IsMissing(target, CommandLine.Exists);
            // Into its install folder, or named after it and pointing nowhere; a working shortcut
            // to anything else is someone else's.
            if (!(install is not null && Folders.IsUnder(target, install) || broken && Mine(Path.GetFileNameWithoutExtension(lnk)))) return;
            string where = desktop ? "Desktop" : "Start menu";
            Add(lnk, broken ? LeftoverKind.BrokenShortcut : desktop ? LeftoverKind.DesktopShortcut : LeftoverKind.Shortcut,
                broken ? where + " shortcut to a program that's gone" : where + " shortcut to it");
        }
        foreach (var menu in places.StartMenus)
        {
            foreach (var dir in Children(menu).Where(d => Mine(Path.GetFileName(d))))
                AddFolder(dir, "Its Start menu folder");
            foreach (var lnk in Files(menu, "*.lnk", recurse: true)) Shortcut(lnk, desktop: false);
        }
        foreach (var desktop in places.Desktops ?? [])
            foreach (var lnk in Files(desktop, "*.lnk", recurse: false)) Shortcut(lnk, desktop: true);

        if (OperatingSystem.IsWindows())
        {
            using var software = Registry.CurrentUser.OpenSubKey(places.RegistrySoftware);
            foreach (var name in software?.GetSubKeyNames() ?? [])
            {
                string path = @"HKCU\" + places.RegistrySoftware + @"\" + name;
                if (Mine(name)) Add(path, LeftoverKind.RegistryKey, "Its settings in the registry");
                else if (vendors.Contains(AppMatch.Key(name)))
                {
                    using var vendor = software!.OpenSubKey(name);
                    foreach (var sub in (vendor?.GetSubKeyNames() ?? []).Where(Mine))
                        Add(path + @"\" + sub, LeftoverKind.RegistryKey, "Its settings in the registry");
                }
            }
        }
        return found;
    }

    /// <summary>
    /// A folder too broad to belong to one app: one of the machine's places (Program Files, AppData,
    /// the profile, Windows...) or anything holding one (a drive, the Users folder), or a shared
    /// container right inside a place (AppData\Local\Programs, Common Files, a vendor-neutral name).
    /// <paramref name="personal"/>: everything in the user's own folders (Documents, Desktop...) counts too.
    /// </summary>
    public static bool IsBroad(string dir, LeftoverPlaces places, bool personal)
    {
        var roots = Roots(places).ToList();
        if (roots.Any(r => Folders.IsUnder(r, dir))) return true;
        string trimmed = Path.TrimEndingDirectorySeparator(dir);
        if (Path.GetDirectoryName(trimmed) is { } parent && roots.Any(r => Same(r, parent))
            && AppMatch.IsGeneric(AppMatch.Key(Path.GetFileName(trimmed))))
            return true;
        return personal && places.UserFolders.Concat(places.Desktops ?? []).Any(u => Folders.IsUnder(dir, u));
    }

    /// <summary>Already gone from disk or from the registry.</summary>
    public static bool IsGone(Leftover item)
    {
        if (!item.IsRegistry) return !File.Exists(item.Path) && !Directory.Exists(item.Path);
        using var key = RegExport.UserPath(item.Path) is { } sub ? Registry.CurrentUser.OpenSubKey(sub) : null;
        return key is null;
    }

    /// <summary>
    /// Checked again just before removal, against the app it was found for: only what the finding
    /// rules could have offered passes, whatever a saved list says.
    /// </summary>
    public static bool MayRemove(Leftover item, InstalledApp app) => MayRemove(item, app, LeftoverPlaces.Current);

    internal static bool MayRemove(Leftover item, InstalledApp app, LeftoverPlaces places)
    {
        var names = AppMatch.NameKeys(app);
        string path = Path.TrimEndingDirectorySeparator(item.Path);
        string name = Path.GetFileName(path);
        if (item.IsRegistry)
            return path.StartsWith(@"HKCU\" + places.RegistrySoftware + @"\", StringComparison.OrdinalIgnoreCase)
                && names.Contains(AppMatch.Key(path[(path.LastIndexOf('\\') + 1)..]));

        if (!Path.IsPathFullyQualified(path) || Folders.IsUnder(path, places.Windows)) return false;
        switch (item.Kind)
        {
            case LeftoverKind.Shortcut or LeftoverKind.DesktopShortcut or LeftoverKind.BrokenShortcut:
                string? install = InstalledApps.CleanPath(app.InstallLocation);
                return path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)
                    && places.StartMenus.Concat(places.Desktops ?? []).Any(r => Folders.IsUnder(path, r))
                    && ShellLink.Target(path) is { } target
                    && (CommandLine.IsMissing(target, CommandLine.Exists) || install is not null && Folders.IsUnder(target, install));
            case LeftoverKind.InstallFolder:
                return !IsBroad(path, places, true)
                    && (Same(path, InstalledApps.CleanPath(app.InstallLocation))
                        || InstalledApps.IconProgram(app) is { } icon && Same(path, Path.GetDirectoryName(icon)));
            case LeftoverKind.Tooling:
                return !IsBroad(path, places, true) && name.StartsWith('.') && names.Contains(AppMatch.Key(name[1..]));
            default:
                return !IsBroad(path, places, true) && names.Contains(AppMatch.Key(name));
        }
    }

    /// <summary>
    /// The elevated half's own check, with no app to go by: only something in Program Files or
    /// ProgramData that no installed app lives in, above or below, or a shortcut in a Start menu or
    /// on a Desktop that points nowhere.
    /// </summary>
    public static bool MayRemoveAsAdmin(string path, LeftoverPlaces places, IReadOnlyList<InstalledApp> installed)
    {
        if (!Path.IsPathFullyQualified(path) || Folders.IsUnder(path, places.Windows)) return false;
        if (path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
            return places.StartMenus.Concat(places.Desktops ?? []).Any(r => Folders.IsUnder(path, r))
                && ShellLink.Target(path) is { } target && CommandLine.IsMissing(target, CommandLine.Exists);
        return places.ProgramFiles.Append(places.ProgramData).Any(r => r is not null && Folders.IsUnder(path, r))
            && !IsBroad(path, places, true)
            && !installed.SelectMany(o => FoldersOf(o, places)).Any(f => Folders.IsUnder(f, path) || Folders.IsUnder(path, f));
    }

    // ---- Helpers ---------------------------------------------------------

    static IEnumerable<string> Roots(LeftoverPlaces p) =>
        new[] { p.Profile, p.LocalAppData, p.RoamingAppData, p.LocalLow, p.ProgramData, p.Windows }
            .Concat(p.StartMenus).Concat(p.ProgramFiles).Concat(p.UserFolders).Concat(p.Desktops ?? [])
            .Where(r => !string.IsNullOrEmpty(r))!;

    /// <summary>Where another app lives: its recorded folder and its icon's, unless too broad to mean anything.</summary>
    static IEnumerable<string> FoldersOf(InstalledApp app, LeftoverPlaces places) =>
        new[] { InstalledApps.CleanPath(app.InstallLocation), Path.GetDirectoryName(InstalledApps.IconProgram(app) ?? "") }
            .Where(f => !string.IsNullOrEmpty(f) && !IsBroad(f, places, true))!;

    static bool Same(string a, string? b) => b is not null
        && Path.TrimEndingDirectorySeparator(a).Equals(Path.TrimEndingDirectorySeparator(b), StringComparison.OrdinalIgnoreCase);

    static IEnumerable<string> Children(string? dir)
    {
        try { return dir is not null && Directory.Exists(dir) ? Directory.GetDirectories(dir) : []; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }

    static IEnumerable<string> Files(string dir, string pattern, bool recurse)
    {
        try
        {
            return Directory.Exists(dir)
                ? Directory.GetFiles(dir, pattern, new EnumerationOptions { RecurseSubdirectories = recurse, IgnoreInaccessible = true })
                : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>Roughly what a key holds: its names and data, with its subkeys'.</summary>
    static long RegistryBytes(string path)
    {
        static long Of(RegistryKey key)
        {
            long bytes = 0;
            foreach (var value in key.GetValueNames())
                bytes += value.Length * 2 + key.GetValue(value, null, RegistryValueOptions.DoNotExpandEnvironmentNames) switch
                {
                    byte[] b => b.Length, string s => s.Length * 2, string[] a => a.Sum(s => s.Length * 2), _ => 8,
                };
            foreach (var name in key.GetSubKeyNames())
            {
                using var sub = key.OpenSubKey(name);
                if (sub is not null) bytes += Of(sub);
            }
            return bytes;
        }
        try
        {
            using var key = RegExport.UserPath(path) is { } sub ? Registry.CurrentUser.OpenSubKey(sub) : null;
            return key is null ? 0 : Of(key);
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return 0; }
    }
}
