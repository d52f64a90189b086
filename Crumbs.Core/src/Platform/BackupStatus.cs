using System.Text.Json;
using System.Xml.Linq;
using Microsoft.Win32;

namespace Crumbs.Platform;

/// <summary>Whether any of the common ways to back Windows up is turned on.
///
/// There is no OS API that answers “is my PC backed up”. The honest check is the
/// platform's own configuration and its own history of ever having run. Only the
/// sources that copy the user's files are marked as protecting them.
///
/// Read on a background thread only, because every probe here is synchronous
/// registry and event-log I/O. Never throws: an unreadable source is reported
/// as absent rather than taking the whole page down.</summary>
public static class BackupStatus
{
    /// <summary>
    /// Probes run in the listed order, and that order is the order of the reported sources.
    /// </summary>
    public static Crumbs.Core.BackupInfo Read()
    {
        // Held for the whole probe run and released when Read returns.
        using var _ = Background.Enter();

        var sources = new List<Crumbs.Core.BackupSource>();
        foreach (Func<Crumbs.Core.BackupSource?> probe in new Func<Crumbs.Core.BackupSource?>[]
        {
            FileHistory,
            OneDrive,
            WindowsBackup,
            SystemImage,
        })
        {
            // Each probe has its own try, so one unreadable source drops only itself and the rest
            // are still reported.
            try
            {
                if (probe() is { } found)
                {
                    sources.Add(found);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or System.Security.SecurityException or System.Diagnostics.Eventing.Reader.EventLogException
                or JsonException or System.Xml.XmlException)
            {
            }
        }

        return new Crumbs.Core.BackupInfo { Sources = sources };
    }

    // ---------------------------------------------------------------- File History

    private static string FileHistoryFolder => Path.Combine(
        Folders.LocalAppData, "Microsoft", "Windows", "FileHistory", "Configuration");

    private static Crumbs.Core.BackupSource? FileHistory()
    {
        var dir = FileHistoryFolder;

        // Of Config1.xml and Config2.xml, prefer the one written last and fall
        // back to the other when it cannot be read or names no destination.
        var chosen = new[] { "Config1.xml", "Config2.xml" }
            .Select(n => new FileInfo(Path.Combine(dir, n)))
            .Where(f => f.Exists)
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .Select(f =>
            {
                // A file that fails to parse, or names no destination, yields null, so the
                // next-newest file is tried.
                try { return ParseFileHistory(File.ReadAllText(f.FullName)); }
                catch (Exception ex) when (ex is System.Xml.XmlException or IOException) { return null; }
            })
            .FirstOrDefault(c => c is not null);

        // With no readable configuration that names a destination, File History is not reported at
        // all.
        if (chosen is null)
        {
            return null;
        }

        DateTime? lastBackup = null;

        // The last-write time of File History's .edb catalogs is taken as the
        // time of the last backup. Read the catalogs the configuration names,
        // and only fall back to the default file names when it names none.
        // Deliberately the newest of both, not the oldest.
        foreach (var path in chosen.Catalogs.Count > 0
            ? chosen.Catalogs
            : [Path.Combine(dir, "Catalog1.edb"), Path.Combine(dir, "Catalog2.edb")])
        {
            // Relative catalog paths from the configuration are skipped rather than resolved
            // against the current directory.
            if (Path.IsPathFullyQualified(path) && File.Exists(path))
            {
                // Local time, to match ProtectedUpTo, which also converts to local before the two
                // are compared.
                lastBackup = Newest(lastBackup, File.GetLastWriteTime(path));
            }
        }

        // ProtectedUpToTime is a Windows FILETIME, kept as a further source.
        lastBackup = Newest(lastBackup, ProtectedUpTo());

        var where = string.IsNullOrWhiteSpace(chosen.TargetName) ? "another drive" : chosen.TargetName.Trim();

        return new Crumbs.Core.BackupSource(
            Crumbs.Core.BackupKind.FileHistory,
            "File History",
            CoversFiles: true,
            lastBackup,
            $"Copies your files to {where}.");
    }

    /// <summary>The parts of the File History configuration worth reading.</summary>
    internal sealed record FileHistoryConfig(string? TargetName, string? TargetPath, List<string> Catalogs);

    /// <remarks>Elements are matched by LocalName rather than with XElement.Element,
    /// because a namespace-qualified lookup against a namespace-free file is a
    /// silent miss.</remarks>
    internal static FileHistoryConfig? ParseFileHistory(string xml)
    {
        var doc = XDocument.Parse(xml);
        // Returns the first element with that local name, trimmed; an empty or whitespace-only
        // value counts as absent.
        string? Element(string name) => doc.Descendants()
            .FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() is { Length: > 0 } value ? value : null;

        // TargetUrl wins when both are present.
        var target = Element("TargetUrl") ?? Element("TargetBackupStorePath");
        if (target is null)
        {
            // No destination configured: File History has never been set up, so
            // there is nothing to be “backed up by”.
            return null;
        }

        // Missing paths are dropped, so the list holds zero, one or two entries.
        var catalogs = new[] { "LocalCatalogPath1", "LocalCatalogPath2" }
            .Select(Element)
            .OfType<string>()
            .ToList();

        return new FileHistoryConfig(Element("TargetName"), target, catalogs);
    }

    private static DateTime? ProtectedUpTo()
    {
        using var key = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\FileHistory");
        // Only a QWORD value counts; any other type, and zero, mean no time is known.
        if (key?.GetValue("ProtectedUpToTime") is long filetime and > 0)
        {
            return DateTime.FromFileTimeUtc(filetime).ToLocalTime();
        }
        return null;
    }

    // ---------------------------------------------------------------- OneDrive

    private static Crumbs.Core.BackupSource? OneDrive()
    {
        // A known folder counts as backed up when its account's
        // KfmFoldersProtectedNow flags name it, or when it lies inside the
        // account's UserFolder. Report exactly which of Desktop, Documents and
        // Pictures are protected.
        using var accounts = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\OneDrive\Accounts");

        // GetFolderPath returns an empty string for a folder that is not defined, which the
        // Path.Length test below relies on.
        var known = new (string Name, string Path)[]
        {
            ("Desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)),
            ("Documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)),
            ("Pictures", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)),
        };

        // The real registry key and LastSync are fed to the testable overload.
        return OneDrive(accounts, known, LastSync);
    }

    /// <summary>Testable core of <see cref="OneDrive"/>: takes the accounts key,
    /// its folders and the clock as values rather than reading them.</summary>
    internal static Crumbs.Core.BackupSource? OneDrive(
        RegistryKey? accounts,
        IReadOnlyList<(string Name, string Path)> knownFolders,
        Func<string, DateTime?> lastSync)
    {
        if (accounts is null)
        {
            return null;
        }

        var folders = new List<string>();
        DateTime? lastSyncTime = null;

        foreach (var account in accounts.GetSubKeyNames())
        {
            // Personal is the consumer account and BusinessN the work or school
            // ones; every other key under Accounts is skipped.
            bool isAccount = account == "Personal" || account.StartsWith("Business", StringComparison.Ordinal);
            if (!isAccount)
            {
                continue;
            }

            using var sub = accounts.OpenSubKey(account);
            if (sub is null)
            {
                continue;
            }

            var root = sub.GetValue("UserFolder") as string;
            // Only a DWORD counts; absent or any other type is treated as no flags.
            var flags = sub.GetValue("KfmFoldersProtectedNow") is int value ? value : 0;

            // Names missing from KfmFlags get mask 0, so only the UserFolder test can match them.
            var protectedHere = knownFolders
                .Where(k => (flags & KfmFlags.GetValueOrDefault(k.Name)) != 0
                    || (!string.IsNullOrWhiteSpace(root) && k.Path.Length > 0 && Folders.IsUnder(k.Path, root)))
                .Select(k => k.Name)
                .ToList();

            if (protectedHere.Count == 0)
            {
                continue;
            }

            // Adds only names not yet seen, keeping first-seen order across accounts.
            folders.AddRange(protectedHere.Where(f => !folders.Contains(f)));
            // Sync time comes only from accounts that protect at least one folder.
            lastSyncTime = Newest(lastSyncTime, lastSync(account));
        }

        if (folders.Count == 0)
        {
            return null;
        }

        // Three folders read "Desktop, Documents and Pictures"; one reads just "Desktop".
        var subject = folders.Count == 1
            ? folders[0]
            : $"{string.Join(", ", folders.Slice(0, folders.Count - 1))} and {folders[^1]}";

        return new Crumbs.Core.BackupSource(
            Crumbs.Core.BackupKind.OneDriveFolders,
            "OneDrive folder backup",
            CoversFiles: true,
            lastSyncTime,
            $"{subject} sync to OneDrive.");
    }

    /// <summary>The freshest work OneDrive has done for this account: the newest
    /// last-write time of the account's sync database and its write-ahead log
    /// under OneDrive's "settings" folder.</summary>
    private static DateTime? LastSync(string account)
    {
        var folder = Path.Combine(
            Folders.LocalAppData, "Microsoft", "OneDrive", "settings", account);

        DateTime? newest = null;
        // Both files are read because either one may carry the newer write time.
        foreach (var file in new[] { "SyncEngineDatabase.db", "SyncEngineDatabase.db-wal" })
        {
            var path = Path.Combine(folder, file);
            if (File.Exists(path))
            {
                newest = Newest(newest, File.GetLastWriteTime(path));
            }
        }
        return newest;
    }

    // ---------------------------------------------------------------- Windows Backup

    private static Crumbs.Core.BackupSource? WindowsBackup()
    {
        using var app = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\AppListBackup");
        using var rules = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\RulesEngine\Providers\Backup");

        // A missing key or a non-string value parses as both off.
        var (apps, settings) = ParseBackupChoices(rules?.GetValue("Attributes") as string);

        // Fold IsBackupEnabledAndMSAAttached into the decision too, so a machine
        // that only backs its app list up is not reported as unconfigured.
        apps |= app?.GetValue("IsBackupEnabledAndMSAAttached") is int flag && flag == 1;

        // Neither choice on means Windows Backup is not reported.
        if (!apps && !settings)
        {
            return null;
        }

        // LastCompatBackupTime and LastRun are read as epoch milliseconds.
        DateTime? last = null;
        if (apps)
        {
            // The newer of the two values wins; a value that is not a plausible epoch-millisecond
            // long is ignored by UnixMs.
            foreach (var name in new[] { "LastCompatBackupTime", "LastRun" })
            {
                last = Newest(last, UnixMs(app?.GetValue(name)));
            }
        }

        // For the settings backup, its own event log says when it last ran.
        if (settings)
        {
            last = Newest(last, LastSettingsBackup());
        }

        // Wording follows which of the two choices are on.
        var what = apps && settings ? "Your apps list and settings are" : apps ? "Your apps list is" : "Your settings are";

        return new Crumbs.Core.BackupSource(
            Crumbs.Core.BackupKind.WindowsBackup,
            "Windows Backup",
            CoversFiles: false,
            last,
            $"{what} saved to your Microsoft account (not your files).");
    }

    /// <summary>Read appsbackup and settingsbackup.master out of the rules-engine
    /// attributes JSON. A value is on only for JSON true or the exact string
    /// "true"; anything else, and an absent key, is off.</summary>
    internal static (bool Apps, bool Settings) ParseBackupChoices(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return (false, false);
        }

        // JsonDocument holds a rented buffer, so it is disposed on every exit.
        using var doc = JsonDocument.Parse(json);

        // Only JSON true or the lowercase string "true" match; "True" or 1 do not.
        bool On(string name) => doc.RootElement.TryGetProperty(name, out var value)
            && (value.ValueKind == JsonValueKind.True
                || (value.ValueKind == JsonValueKind.String && value.GetString() == "true"));

        // The object check must come first: TryGetProperty throws on an array or scalar root.
        // Malformed JSON throws JsonException from Parse, which Read catches.
        return doc.RootElement.ValueKind == JsonValueKind.Object
            ? (On("appsbackup"), On("settingsbackup.master"))
            : (false, false);
    }

    private static DateTime? LastSettingsBackup()
    {
        // The newest event 10 in the settings backup log.
        const string xpath = "*[System[(EventID=10)]]";
        return NewestEvent("Microsoft-Windows-UserSettingsBackup-Orchestrator/Operational", xpath);
    }

    // ---------------------------------------------------------------- System Image

    private static Crumbs.Core.BackupSource? SystemImage()
    {
        // The older “Backup and Restore”: its last run is the newest event 4
        // from the Microsoft-Windows-Backup provider.
        var last = NewestEvent(
            "Microsoft-Windows-Backup",
            "*[System[Provider[@Name='Microsoft-Windows-Backup'] and (EventID=4)]]");

        // No matching event means Backup and Restore is not reported.
        return last is null
            ? null
            : new Crumbs.Core.BackupSource(
                Crumbs.Core.BackupKind.SystemImage,
                "Backup and Restore",
                CoversFiles: true,
                last,
                "Makes a backup with Windows' older Backup and Restore.");
    }

    private static DateTime? NewestEvent(string log, string xpath)
    {
        try
        {
            // ReverseDirection makes the first event read the newest one.
            using var reader = new System.Diagnostics.Eventing.Reader.EventLogReader(
                new System.Diagnostics.Eventing.Reader.EventLogQuery(
                    log, System.Diagnostics.Eventing.Reader.PathType.LogName, xpath)
                { ReverseDirection = true });

            // ReadEvent returns null when nothing matches, which yields null here.
            using var evt = reader.ReadEvent();
            return evt?.TimeCreated;
        }
        catch (Exception ex) when (ex is
            System.Diagnostics.Eventing.Reader.EventLogException or UnauthorizedAccessException
            or InvalidOperationException)
        {
            // A log that does not exist or cannot be read means the source never
            // ran as far as the user's question is concerned.
            return null;
        }
    }

    // ---------------------------------------------------------------- shared

    /// <summary>Epoch milliseconds to local time, bounded to the end of year 9999
    /// so that a Windows FILETIME cannot be mistaken for one.</summary>
    internal static DateTime? UnixMs(object? value) =>
        value is long ms && ms > 0 && ms < 253_402_300_799_000L
            ? DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime
            : null;

    /// <summary>
    /// A null side never wins; for example, Newest(null, t) is t, and Newest(t1, t2) is the later
    /// of the two.
    /// </summary>
    private static DateTime? Newest(DateTime? a, DateTime? b) => a is null ? b : b is null || a > b ? a : b;

    /// <remarks>Desktop is 0x200, Documents 0x400, Pictures 0x800.</remarks>
    private static readonly Dictionary<string, int> KfmFlags = new()
    {
        ["Desktop"] = 0x0200,
        ["Documents"] = 0x0400,
        ["Pictures"] = 0x0800,
    };
}
