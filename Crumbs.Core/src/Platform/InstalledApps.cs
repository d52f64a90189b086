using System.Xml.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Crumbs.Core;

namespace Crumbs.Platform;

/// <summary>
/// The apps Windows has on record, read from the four well-known uninstall roots plus the packaged-app repository.
/// One name can be registered up to four times (once per architecture per scope), and one application
/// can sit under the 64-bit root with a second key under WOW6432Node holding nothing but an update.
///
/// A key with no uninstall command and no installer mark is not an application we may remove.
/// </summary>
public static class InstalledApps
{
    private const string UninstallPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    // The 32-bit uninstall root, spelled out for the current user's hive.
    private const string Wow64UninstallPath = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

    // Where the packaged-app repository keeps its records.
    private const string PackagesPath = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";


    public static List<InstalledApp> List()
    {
        var all = DesktopApps();
        all.AddRange(StoreApps());
        // Desktop and Store entries are merged before sorting, so the two kinds interleave by
        // name, ignoring case under the current culture.
        return [.. all.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)];
    }

    public static bool IsStillInstalled(InstalledApp app)
    {
        try
        {
            if (app.IsStore)
            {
                using var repo = Registry.CurrentUser.OpenSubKey(PackagesPath);
                return repo is not null && repo.GetSubKeyNames()
                    .Any(n => FamilyOf(n)?.Equals(app.PackageFamilyName, StringComparison.OrdinalIgnoreCase) == true);
            }

            var key = SplitKey(app.Key);
            if (key is null) return false;
            // Every stored Key spells out its WOW6432Node part where it has one, so the 64-bit
            // view with the full path reaches both the 64-bit and 32-bit roots.
            using var hive = RegistryKey.OpenBaseKey(key.Value.Hive, RegistryView.Registry64);
            using var found = hive.OpenSubKey(key.Value.Path);
            var name = found?.GetValue("DisplayName") as string;
            // A record still counts as installed only while it has a non-blank DisplayName. An
            // access error counts as not installed.
            return name is not null && name.Trim().Length > 0;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }


    internal static List<InstalledApp> DesktopApps()
    {
        // HKLM has two uninstall views; HKCU never redirects, so its 32-bit root is read by its path.
        var places = new (RegistryHive Hive, RegistryView View, string Path, string Prefix)[]
        {
            (RegistryHive.LocalMachine, RegistryView.Registry64, UninstallPath,      @"HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall"),
            (RegistryHive.LocalMachine, RegistryView.Registry32, UninstallPath,      @"HKLM\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
            (RegistryHive.CurrentUser,  RegistryView.Registry64, UninstallPath,      @"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall"),
            (RegistryHive.CurrentUser,  RegistryView.Registry64, Wow64UninstallPath, @"HKCU\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
        };

        var found = new List<InstalledApp>();
        foreach (var place in places)
        {
            try
            {
                using var hive = RegistryKey.OpenBaseKey(place.Hive, place.View);
                using var uninstall = hive.OpenSubKey(place.Path);
                // Only the two HKLM roots mark an entry as for all users.
                if (uninstall is not null)
                    found.AddRange(Read(uninstall, place.Prefix, place.Hive == RegistryHive.LocalMachine));
            }
            catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        }

        // The same name can be registered twice with exactly the same version and publisher. Any system
        // sees them as two apps; they are one.
        return found
            .DistinctBy(a => (a.Name.ToUpperInvariant(), a.Version.ToUpperInvariant(), a.Publisher.ToUpperInvariant()))
            .ToList();
    }

    internal static List<InstalledApp> Read(RegistryKey uninstall, string prefix, bool forAllUsers)
    {
        var found = new List<InstalledApp>();
        foreach (var name in uninstall.GetSubKeyNames())
        {
            try
            {
                using var key = uninstall.OpenSubKey(name);
                if (key is null) continue;
                // This "HIVE\path\name" form is what SplitKey parses back in IsStillInstalled.
                var app = Entry(key, name, prefix + "\\" + name, forAllUsers);
                if (app is not null) found.Add(app);
            }
            catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        }
        return found;
    }

    internal static InstalledApp? Entry(RegistryKey key, string keyName, string keyPath, bool forAllUsers)
    {
        var name = Text(key, "DisplayName");
        // Resolution happens before the blank check, so it is the resolved text that must be
        // non-blank.
        if (name is not null && name.StartsWith('@')) name = Native.IndirectString(name);
        if (string.IsNullOrWhiteSpace(name)) return null;

        // A cumulative update records its key name as "KB<N>".
        if (KbName.IsMatch(keyName)) return null;

        // Hidden from this list, NOT a program.
        if (Number(key, "SystemComponent") == 1) return null;

        // An update hangs off the application it belongs to.
        if (Text(key, "ParentKeyName") is not null || Text(key, "ParentDisplayName") is not null) return null;

        var type = Text(key, "ReleaseType");
        // This catches values such as "Security Update" as well as "Update", in any case.
        if (type != null && (type.Contains("Update", StringComparison.OrdinalIgnoreCase)
                          || type.Contains("Hotfix", StringComparison.OrdinalIgnoreCase))) return null;

        var installer = Number(key, "WindowsInstaller") == 1;
        var uninstall = Text(key, "UninstallString");

        // Windows Installer entries often carry no uninstall command - the engine reads it from the MSI.
        if (uninstall is null && !installer) return null;

        var quiet = Text(key, "QuietUninstallString");
        // Only an exact eight-digit yyyyMMdd value parses. Anything with separators gives null.
        DateTime? installed = DateTime.TryParseExact(Text(key, "InstallDate"), "yyyyMMdd", null,
                                                     System.Globalization.DateTimeStyles.None, out var d) ? d : null;

        // EstimatedSize is in kilobytes: 2048 gives 2,097,152 bytes. A negative QWORD or string
        // value is clamped to 0 first.
        return new InstalledApp
        {
            Name = name.Trim(),
            Publisher = Text(key, "Publisher") ?? "",
            Version = Text(key, "DisplayVersion") ?? "",
            InstallLocation = CleanPath(Text(key, "InstallLocation")),
            UninstallString = uninstall,
            QuietUninstallString = quiet,
            EstimatedBytes = Math.Max(0, Number(key, "EstimatedSize") ?? 0) * 1024,
            InstallDate = installed,
            DisplayIcon = Text(key, "DisplayIcon"),
            Key = keyPath,
            ForAllUsers = forAllUsers,
            IsWindowsInstaller = installer,
            NoRemove = Number(key, "NoRemove") == 1,
            // An MSI record is maintained by Windows Installer, so its command is not judged by a file.
            UninstallerMissing = !installer && UninstallerGone(uninstall, quiet),
        };
    }

    /// <summary>
    /// True when every command on the record points at a file that does not exist any more.
    /// <para/>
    /// A blank uninstall command is never declared missing; a blank quiet command is left out of the verdict.
    /// </summary>
    internal static bool UninstallerGone(string? uninstall, string? quiet, Func<string, bool>? exists = null)
    {
        bool Gone(string? command)
            => !string.IsNullOrWhiteSpace(command)
               && CommandLine.IsMissing(CommandLine.Split(command).file, exists ?? CommandLine.Exists);

        // Both commands must be gone. A blank uninstall command makes the whole result false.
        return Gone(uninstall) && (string.IsNullOrWhiteSpace(quiet) || Gone(quiet));
    }

    /// <summary>
    /// Where the program was INSTALLED to: the folder that is deletable when it finishes.
    /// <para/>
    /// Null means there is no folder we own: nothing under Windows, no network path, no broad folder,
    /// and nothing under ProgramData when the folder was only guessed from the icon.
    /// </summary>
    public static string? Folder(InstalledApp app)
    {
        return Folder(app, LeftoverPlaces.Current);
    }

    internal static string? Folder(InstalledApp app, LeftoverPlaces places)
    {
        // A UNC path, anything under Windows or a broad folder is never owned, however it was
        // found. ProgramData is refused only when the folder came from the icon.
        bool Own(string dir, bool fromIcon)
            => !dir.StartsWith(@"\\", StringComparison.Ordinal)
            && !Folders.IsUnder(dir, places.Windows)
            && !(fromIcon && places.ProgramData is { } pd && Folders.IsUnder(dir, pd))
            && !Leftovers.IsBroad(dir, places, true)
            && Directory.Exists(dir);

        if (app.IsStore)
        {
            // A Store root is taken as recorded, needing only to exist. It is not run through Own.
            var location = CleanPath(app.InstallLocation);
            return location is not null && Directory.Exists(location) ? location : null;
        }

        var installPath = CleanPath(app.InstallLocation);
        if (installPath is not null && Own(installPath, fromIcon: false))
            return installPath;

        var icon = IconProgram(app);
        var fromIconPath = icon is null ? null : Path.GetDirectoryName(icon);
        if (fromIconPath == null || !Own(fromIconPath, fromIcon: true)) return null;
        return fromIconPath;
    }

    /// <summary>
    /// The executable behind the display icon: it is the one file an application always has, and its folder
    /// is where it was installed to. Windows writes the icon as "path" or "path,n" for an icon inside the
    /// file itself - the commonly found ",0" and ",1" must come off, since they are not part of the file.
    /// </summary>
    public static string? IconProgram(InstalledApp app)
    {
        if (string.IsNullOrWhiteSpace(app.DisplayIcon)) return null;
        var value = app.DisplayIcon.Trim();
        var cut = value.LastIndexOf(',');
        // Only a numeric tail after the last comma is cut, so "C:\App\app.exe,0" and
        // "C:\App\app.exe,-1" lose it, while a comma inside a folder name stays. This runs before
        // quotes are stripped, so "\"C:\a.exe\",0" also works.
        if (cut > 0 && int.TryParse(value[(cut + 1)..].Trim(), out _)) value = value[..cut];

        value = Environment.ExpandEnvironmentVariables(value.Trim().Trim('"'));

        // A bare name or a relative path cannot be placed on this machine.
        if (!Path.IsPathFullyQualified(value)) return null;

        // Only an .exe counts. An icon held in a .ico or .dll gives no folder.
        return Path.GetExtension(value).Equals(".exe", StringComparison.OrdinalIgnoreCase) ? value : null;
    }


    private static string? Text(RegistryKey key, string name)
    {
        var value = key.GetValue(name) as string;
        return value is not null && value.Trim().Length > 0 ? value.Trim() : null;
    }

    /// <summary>
    /// A DWORD comes back as int; the uint cast keeps a value above int.MaxValue positive, so
    /// 0xFFFFFFFF reads as 4294967295 rather than -1.
    /// </summary>
    private static long? Number(RegistryKey key, string name) => key.GetValue(name) switch
    {
        int i => (uint)i,
        long l => l,
        string s when long.TryParse(s.Trim(), out var p) => p,
        _ => null,
    };

    internal static string? CleanPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Trimming around the quote strip handles values like " \"C:\App\" ". Variables are
        // expanded only after the quotes are gone.
        var value = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"').Trim());

        // A left-behind install may hold a relative path; only a fully qualified one is used.
        if (!Path.IsPathFullyQualified(value)) return null;
        // GetFullPath resolves "." and ".." segments. TrimEndingDirectorySeparator drops a
        // trailing separator but leaves a root such as "C:\" intact.
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(value)); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }

    private static (RegistryHive Hive, string Path)? SplitKey(string key)
    {
        var slash = key.IndexOf('\\');
        // A key without a hive prefix cannot be opened.
        if (slash < 0) return null;
        // Prefixes match in any case. Any hive other than HKLM or HKCU gives null, which reads as
        // not installed.
        return key[..slash].ToUpperInvariant() switch
        {
            "HKLM" or "HKEY_LOCAL_MACHINE" => (RegistryHive.LocalMachine, key[(slash + 1)..]),
            "HKCU" or "HKEY_CURRENT_USER"  => (RegistryHive.CurrentUser, key[(slash + 1)..]),
            _ => null,
        };
    }


    /// <summary>
    /// The packaged (Store) apps installed for this user.
    /// <para/>
    /// The repository has one record PER VERSION these packages have carried, so a name is usually registered
    /// several times and only the newest one counts. Frameworks and packages under the Windows folder are skipped.
    /// </summary>
    internal static List<InstalledApp> StoreApps()
    {
        try
        {
            using var repo = Registry.CurrentUser.OpenSubKey(PackagesPath);
            return repo is null ? [] : ReadPackages(repo, Folders.Windows);
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return [];
        }
    }

    internal static List<InstalledApp> ReadPackages(RegistryKey repo, string? windowsDir)
    {
        // Keyed by family: ONE entry per name, the most recent version.
        var newest = new Dictionary<string, (Version Version, InstalledApp App)>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in repo.GetSubKeyNames())
        {
            var parts = name.Split('_');
            // parts[0] and parts[1] are read below, so names with fewer than five parts are
            // dropped here as well as by FamilyOf.
            if (parts.Length < 5) continue;
            var family = FamilyOf(name);
            if (family is null) continue;
            try
            {
                using var pkg = repo.OpenSubKey(name);
                // The app entries are subkeys. AppId reads them, so a record with none yields no
                // launchable app.
                if (pkg is null || pkg.SubKeyCount == 0) continue;                 // a record without apps

                // A framework is referenced by its dependents, not an app of its own.
                if (Number(pkg, "Framework") > 0) continue;


                var location = Text(pkg, "PackageRootFolder");

                // A record with no root folder, or one under Windows, is left out.
                if (location is null || Folders.IsUnder(location, windowsDir)) continue;

                // parts[1] is the version field. An unparsable one becomes 0.0, so any record with
                // a parsable version replaces it.
                var servicedVersion = Version.TryParse(parts[1], out var v) ? v : new Version(0, 0);
                // A tie keeps the record seen first, so a later duplicate of the same version
                // never overwrites it.
                if (newest.TryGetValue(family, out var kept) && kept.Version >= servicedVersion) continue;

                var (manifestName, manifestPublisher) = Manifest(location);
                // The registry name is tried first, then the manifest name. PrettyPackage is the
                // last fallback and never returns null, so display is always set.
                var display = Resolve(Text(pkg, "DisplayName"), name, parts[0])
                              ?? Resolve(manifestName, name, parts[0])
                              ?? PrettyPackage(parts[0]);
                var publisher = Resolve(manifestPublisher, name, parts[0]) ?? "";
                newest[family] = (servicedVersion, new InstalledApp
                {
                    Name = display.Trim(),
                    Publisher = publisher,
                    Version = servicedVersion.ToString(),
                    InstallLocation = location,
                    Key = name,
                    IsStore = true,
                    PackageFamilyName = family,
                    AppUserModelId = AppId(pkg, family),
                });
            }
            catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        }
        // One entry per APP.
        return [.. newest.Values.Select(n => n.App)];
    }

    private static string? AppId(RegistryKey package, string family)
    {
        // The recorded AppUserModelID is used only if it belongs to this family. Otherwise one is
        // built as "Family!Id" from the subkey name.
        var id = package.GetSubKeyNames().FirstOrDefault(n => AppIdName.IsMatch(n));
        if (id == null) return null;
        using var app = package.OpenSubKey(id);
        var recorded = app?.GetValue("AppUserModelID") as string;
        return recorded != null && recorded.StartsWith(family + "!", StringComparison.OrdinalIgnoreCase)
            ? recorded : family + "!" + id;
    }

    // A full name is Name_Version_Arch_ResourceId_PublisherId; the family is Name_PublisherId.
    private static string? FamilyOf(string fullName)
    {
        var parts = fullName.Split('_');
        return parts.Length >= 5 ? parts[0] + "_" + parts[^1] : null;
    }


    /// <summary>
    /// DisplayName and Publisher from the package's own MANIFEST, for records whose own name does not resolve.
    /// </summary>
    private static (string? DisplayName, string? Publisher) Manifest(string root)
    {
        try
        {
            var file = Path.Combine(root, "AppxManifest.xml");
            if (!File.Exists(file)) return (null, null);
            var properties = XDocument.Load(file).Descendants()
                                      .FirstOrDefault(e => e.Name.LocalName == "Properties");
            static string? Value(XElement? root, string name)
                => root?.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
            return (Value(properties, "DisplayName"), Value(properties, "PublisherDisplayName"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Xml.XmlException)
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Resource indirection ("ms-resource:/Resources/AppNameString") reaches the display name in several
    /// spellings, and whichever a given package shipped is not knowable, so each is tried until one resolves.
    /// </summary>
    private static string? Resolve(string? text, string fullName, string packageName)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        if (text.StartsWith('@'))
        {
            var direct = Native.IndirectString(text);
            return direct is { Length: > 0 } ? direct : null;
        }
        if (!text.StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase)) return text.Trim();

        var tail = text["ms-resource:".Length..];
        var spellings = tail.StartsWith("//", StringComparison.Ordinal) ? ["ms-resource:" + tail]
                      : tail.StartsWith('/') ? ["ms-resource://" + packageName + tail]
                      : new[] { "ms-resource://" + packageName + "/resources/" + tail,
                                "ms-resource://" + packageName + "/" + tail };

        foreach (var spelling in spellings)
        {
            var resolved = Native.IndirectString($"@{{{fullName}?{spelling}}}");
            if (resolved is { Length: > 0 }) return resolved;
        }
        return null;
    }

    /// <summary>
    /// The name for a package with no DisplayName anywhere: the last dotted part, made readable
    /// - the publisher's dotting dropped.
    /// </summary>
    private static string PrettyPackage(string name)
    {
        // "Sample.Tools.Viewer" gives "Viewer".
        var last = name.Contains('.') ? name[(name.LastIndexOf('.') + 1)..] : name;
        return AppNames.PrettyLabel(last);
    }

    /// <summary>An update's record is named by its own KB number, such as "KB4023057".</summary>
    private static readonly Regex KbName = new(@"^KB\d{5,}", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// \z rather than $ rejects a name ending in a newline. The length is 1 to 64.
    /// </summary>
    private static readonly Regex AppIdName = new(@"^[A-Za-z0-9.\-]{1,64}\z", RegexOptions.Compiled);
}
