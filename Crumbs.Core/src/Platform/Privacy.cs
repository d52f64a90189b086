/*
 * Finds, for each listed Chromium browser and for Firefox, the history, cookie and site-data, and
 * cache files present on disk, and groups them per browser into cleanable items. Profiles are
 * recognized by a settings file, and candidate paths are filtered against the Never list and
 * against reparse points. A browser appears in the result only if it has at least one item, and
 * its running process, if any, is recorded as the owner. Firefox history is edited as a database
 * rather than emptied in place, and only for databases FirefoxHistory.Supported accepts.
 */
using Crumbs.Core;

namespace Crumbs.Platform;

/// <summary>The places a browser keeps your history, cookies and downloads list, and the part of each that may be emptied without putting anything back the way it was.</summary>
public static class Privacy
{
    /// <summary>Signed-in accounts, saved passwords, bookmarks and the browser's own settings.</summary>
    internal static readonly string[] Never =
    [
        "Login Data", "Login Data For Account", "Web Data", "Bookmarks", "Preferences", "Secure Preferences",
        "Extensions", "Local Extension Settings", "Sync Data",
        "key4.db", "logins.json",
        "places.sqlite", "formhistory.sqlite", "prefs.js"
    ];

    /// <summary>Inside each profile of a Chromium browser. What is not listed stays: the sign-in state, the bookmarks, the extensions.</summary>
    static readonly string[] ChromiumHistory =
    [
        "History", "History-journal", "Visited Links", "Top Sites", "Top Sites-journal",
        "Shortcuts", "Shortcuts-journal", "Network Action Predictor", "Network Action Predictor-journal"
    ];
    /// <summary>
    /// Holds both the Network\Cookies location and a top-level Cookies file so either layout is
    /// found; Existing returns only those present.
    /// </summary>
    static readonly string[] ChromiumSiteData =
    [
        @"Network\Cookies", @"Network\Cookies-journal", "Cookies", "Cookies-journal",
        "Local Storage", "Session Storage", "IndexedDB", "Service Worker", "databases", "File System",
        "Shared Storage", "WebStorage"
    ];
    static readonly string[] ChromiumCache = ["Cache", "Code Cache", "GPUCache", "DawnWebGPUCache", "DawnGraphiteCache"];

    static readonly Chromium[] ChromiumBrowsers =
    [
        new("Google Chrome", "chrome", ["Google", "Chrome", "User Data"]),
        new("Microsoft Edge", "msedge", ["Microsoft", "Edge", "User Data"]),
        new("Brave", "brave", ["BraveSoftware", "Brave-Browser", "User Data"]),
        new("Vivaldi", "vivaldi", ["Vivaldi", "User Data"])
    ];
    /// <summary>
    /// Process is the executable name used to detect a running instance; UserData holds path
    /// segments joined under local app data.
    /// </summary>
    sealed record Chromium(string Name, string Process, string[] UserData);

    /// <summary>
    /// The internal overload takes the running-app snapshot and the two app-data roots as
    /// arguments.
    /// </summary>
    public static List<BrowserPrivacy> Scan() => Scan(RunningApps.Snapshot(), Folders.LocalAppData, Folders.RoamingAppData);

    internal static List<BrowserPrivacy> Scan(RunningApps running, string? local, string? roaming)
    {
        var found = new List<BrowserPrivacy>();

        foreach (var browser in ChromiumBrowsers)
        {
            var userData = Folders.RealDirectory(local, browser.UserData);
            if (userData is null) continue;
            // Only folders that hold a Preferences file are profiles.
            var profiles = Folders.RealSubdirectories(userData).Where(p => File.Exists(Path.Combine(p, "Preferences"))).ToList();
            // Only folders that hold a Preferences file count as profiles, and a browser with none
            // is skipped.
            if (profiles.Count == 0) continue;

            var b = new BrowserPrivacy { Browser = browser.Name, Owner = running.ByProcess(browser.Name, [browser.Process]) };
            // Each kind gathers matches across all profiles into one item, so two profiles with
            // History files give a single history item that lists both.
            Add(b, PrivacyKind.History,  profiles.SelectMany(p => Existing(p, ChromiumHistory)));
            Add(b, PrivacyKind.SiteData, profiles.SelectMany(p => Existing(p, ChromiumSiteData)));
            Add(b, PrivacyKind.Cache,    profiles.SelectMany(p => Existing(p, ChromiumCache)));
            if (b.Items.Count > 0) found.Add(b);
        }

        var firefox = Folders.RealDirectory(roaming, "Mozilla", "Firefox", "Profiles");
        if (firefox is not null)
        {
            var profiles = Folders.RealSubdirectories(firefox).Where(p => File.Exists(Path.Combine(p, "prefs.js"))).ToList();
            if (profiles.Count > 0)
            {
                var runningFirefox = running.ByProcess("Firefox", ["firefox"]);
                // places.sqlite is on the Never list and Existing would drop it, so the history
                // files are gathered here directly.
                var histories = profiles.Select(p => Path.Combine(p, "places.sqlite")).Where(f => File.Exists(f) && !Folders.IsReparsePoint(f)).ToList();
                // A history database that cannot be edited is left alone, and the note says so.
                var supported = histories.Where(f => FirefoxHistory.Supported(f, runningFirefox is not null)).ToList();
                // With three history files and one supported, skipped is 2, which picks the plural
                // note and "their".
                int skipped = histories.Count - supported.Count;

                var b = new BrowserPrivacy
                {
                    Browser = "Firefox", Owner = runningFirefox,
                    HistoryNote = skipped == 0 ? null
                        : histories.Count == skipped ? "This Firefox profile is too old for Crumbs to keep bookmarked pages apart. Clear its history in Firefox: Settings › Privacy & Security › History."
                        : $"{Fmt.Plural(skipped, "older Firefox profile")} left alone: clear {(skipped == 1 ? "its" : "their")} history in Firefox, Settings › Privacy & Security › History."
                };
                // The history is edited inside the database rather than emptied, so EmptyInPlace
                // is false and no byte size is set. Entries sums the page counts, and a null count
                // adds zero.
                if (supported.Count > 0)
                    b.Items[PrivacyKind.History] = new CleanItem
                    {
                        Name = "Firefox history and downloads list", Paths = supported, Owner = runningFirefox,
                        Removal = Removal.EditDatabase, EmptyInPlace = false,
                        Entries = supported.Sum(f => FirefoxHistory.Pages(f, runningFirefox is not null) ?? 0)
                    };
                // Firefox keeps cookies and site storage inside each profile.
                Add(b, PrivacyKind.SiteData, profiles.SelectMany(p => Existing(p, ["cookies.sqlite", "cookies.sqlite-wal", "cookies.sqlite-shm", "webappsstore.sqlite", @"storage\default"])));
                // The cache lives under local app data rather than roaming, and every subfolder
                // there is searched for cache2 without the prefs.js test.
                var cache = Folders.RealDirectory(local, "Mozilla", "Firefox", "Profiles");
                if (cache is not null) Add(b, PrivacyKind.Cache, Folders.RealSubdirectories(cache).SelectMany(p => Existing(p, ["cache2"])));
                if (b.Items.Count > 0) found.Add(b);
            }
        }

        return found;
    }

    /// <summary>
    /// Runs lazily, so nothing on disk is touched until the caller enumerates it. A name yields its
    /// path only if it exists as a file or directory that is not a reparse point.
    /// </summary>
    static IEnumerable<string> Existing(string profile, string[] names)
    {
        foreach (var name in names)
        {
            var path = Path.Combine(profile, name);
            // Only the last path segment is compared, so for Network\Cookies the check uses
            // "Cookies".
            if (Never.Any(n => Path.GetFileName(path).Equals(n, StringComparison.OrdinalIgnoreCase))) continue;
            if (File.Exists(path) && !Folders.IsReparsePoint(path)) yield return path;
            else if (Directory.Exists(path) && !Folders.IsReparsePoint(path)) yield return path;
        }
    }

    /// <summary>
    /// An empty match list adds no item, which keeps b.Items.Count at zero for a browser with
    /// nothing to clear. Otherwise the new item replaces any earlier one of that kind.
    /// </summary>
    static void Add(BrowserPrivacy b, PrivacyKind kind, IEnumerable<string> paths)
    {
        var list = paths.ToList();
        if (list.Count == 0) return;
        // Bytes sums Disk.Size over every path, and the owner is copied from the browser.
        b.Items[kind] = new CleanItem
        {
            Name = $"{b.Browser} {Label(kind)}", Paths = list,
            Bytes = list.Sum(Disk.Size), Owner = b.Owner, EmptyInPlace = true
        };
    }

    /// <summary>
    /// Any kind other than History and SiteData reads as "cache".
    /// </summary>
    public static string Label(PrivacyKind k) => k switch
    {
        PrivacyKind.History => "history and downloads list",
        PrivacyKind.SiteData => "cookies and site data",
        _ => "cache"
    };
}
