using System.Text.Json;
using Crumbs.Core;

namespace Crumbs.Platform;

/// <summary>
/// Enumerates the extensions installed in every browser on the machine.
/// <para>
/// Chromium browsers keep them in <c>Preferences</c> and <c>Secure Preferences</c>
/// (JSON files in each profile directory). Firefox keeps them in
/// <c>extensions.json</c> in the profile directory.
/// </para>
/// <para>A browser whose files cannot be read is skipped, not fatal.</para>
/// </summary>
public static class BrowserExtensions
{
    public static List<ExtensionBrowser> Scan()
    {
        var results = new List<ExtensionBrowser>();
        foreach (var b in Browsers)
        {
            List<BrowserExtension>? extensions;
            try { extensions = b.Read(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { continue; }
            // Read returns null when the browser is absent, and the browser is then left out. An
            // empty list means it is present with no extensions, and it is still reported.
            if (extensions is not null)
                results.Add(new(b.Name, FindExe(b.AppPathsName, b.Installs()), b.PageUrl, b.Chromium, extensions));
        }
        return results;
    }

    // ---- browsers -----------------------------------------------------------

    /// <param name="Installs">
    /// Every known location of the browser's executable.
    /// </param>
    /// <param name="AppPathsName">
    /// The executable's App Paths key name, or null if it publishes none.
    /// </param>
    private sealed record Browser(string Name, string PageUrl, bool Chromium,
        Func<List<BrowserExtension>?> Read, string? AppPathsName, Func<string[]> Installs);

    /// <summary>
    /// Scan reports browsers in this order. Each install list is in order of preference. Opera
    /// publishes no App Paths name, so only its listed locations are tried.
    /// </summary>
    private static readonly Browser[] Browsers =
    [
        new("Google Chrome", "chrome://extensions", true,
            () => Chromium("Google Chrome", Local(@"Google\Chrome\User Data")),
            "chrome.exe", () => [In(ProgramFiles, @"Google\Chrome\Application\chrome.exe"),
                                 In(ProgramFilesX86, @"Google\Chrome\Application\chrome.exe"),
                                 Local(@"Google\Chrome\Application\chrome.exe")]),

        new("Microsoft Edge", "edge://extensions", true,
            () => Chromium("Microsoft Edge", Local(@"Microsoft\Edge\User Data")),
            "msedge.exe", () => [In(ProgramFilesX86, @"Microsoft\Edge\Application\msedge.exe"),
                                 In(ProgramFiles, @"Microsoft\Edge\Application\msedge.exe")]),

        new("Brave", "brave://extensions", true,
            () => Chromium("Brave", Local(@"BraveSoftware\Brave-Browser\User Data")),
            "brave.exe", () => [In(ProgramFiles, @"BraveSoftware\Brave-Browser\Application\brave.exe"),
                                In(ProgramFilesX86, @"BraveSoftware\Brave-Browser\Application\brave.exe"),
                                Local(@"BraveSoftware\Brave-Browser\Application\brave.exe")]),

        new("Vivaldi", "vivaldi://extensions", true,
            () => Chromium("Vivaldi", Local(@"Vivaldi\User Data")),
            "vivaldi.exe", () => [Local(@"Vivaldi\Application\vivaldi.exe"),
                                  In(ProgramFiles, @"Vivaldi\Application\vivaldi.exe")]),

        // Opera keeps its profile under the roaming directory, with no
        // "User Data" level.
        new("Opera", "opera://extensions", true,
            () => Opera("Opera", Roaming(@"Opera Software\Opera Stable")),
            null, () => [Local(@"Programs\Opera\launcher.exe"),
                         Local(@"Programs\Opera\opera.exe"),
                         In(ProgramFiles, @"Opera\launcher.exe")]),

        new("Opera GX", "opera://extensions", true,
            () => Opera("Opera GX", Roaming(@"Opera Software\Opera GX Stable")),
            null, () => [Local(@"Programs\Opera GX\launcher.exe"),
                         Local(@"Programs\Opera GX\opera.exe"),
                         In(ProgramFiles, @"Opera GX\launcher.exe")]),

        new("Firefox", "about:addons", false,
            () => Firefox("Firefox", Roaming(@"Mozilla\Firefox")),
            "firefox.exe", () => [In(ProgramFiles, @"Mozilla Firefox\firefox.exe"),
                                  In(ProgramFilesX86, @"Mozilla Firefox\firefox.exe"),
                                  Local(@"Mozilla Firefox\firefox.exe")]),
    ];

    private const Environment.SpecialFolder ProgramFiles = Environment.SpecialFolder.ProgramFiles;
    private const Environment.SpecialFolder ProgramFilesX86 = Environment.SpecialFolder.ProgramFilesX86;

    private static string Local(string relative) => Path.Combine(Folders.LocalAppData, relative);
    private static string Roaming(string relative) => Path.Combine(Folders.RoamingAppData, relative);
    private static string? In(Environment.SpecialFolder folder, string relative)
    {
        var root = Environment.GetFolderPath(folder);
        // GetFolderPath returns an empty string for a folder the system lacks, such as the x86
        // Program Files directory on a 32-bit system. That location is then skipped.
        return string.IsNullOrEmpty(root) ? null : Path.Combine(root, relative);
    }

    /// <summary>Directories in the user-data directory that are not profiles.</summary>
    private static readonly HashSet<string> NotProfiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "System Profile",
        "Guest Profile",
    };

    // ---- Chromium -----------------------------------------------------------

    /// <summary>
    /// Every extension in a Chromium browser's user-data directory.
    /// <para>
    /// Extensions are stored per profile, so every profile subdirectory is
    /// searched, not just the one the browser was last started with.
    /// </para>
    /// </summary>
    internal static List<BrowserExtension>? Chromium(string browser, string userData)
    {
        if (!Directory.Exists(userData)) return null;

        var profiles = ProfileNames(Path.Combine(userData, "Local State"));
        var list = new List<BrowserExtension>();
        var any = false;
        foreach (var dir in Folders.RealSubdirectories(userData).Order(StringComparer.OrdinalIgnoreCase))
        {
            var name = Path.GetFileName(dir);
            // Only directories holding Preferences or Secure Preferences, and not named in
            // NotProfiles, are read.
            if (NotProfiles.Contains(name) || !IsChromiumProfile(dir)) continue;

            // When Local State lists profiles, a directory it does not list
            // is not one.
            if (profiles is { Count: > 0 } && !profiles.ContainsKey(name)) continue;

            any = true;
            list.AddRange(ChromiumProfile(browser, dir, profiles?.GetValueOrDefault(name) ?? name, name));
        }

        // When no directory qualifies as a profile the result is null, so Scan omits the browser
        // instead of listing it with no extensions.
        return any ? list : null;
    }

    private static bool IsChromiumProfile(string dir) =>
        File.Exists(Path.Combine(dir, "Preferences")) ||
        File.Exists(Path.Combine(dir, "Secure Preferences"));

    /// <summary>
    /// Opera may keep its profile at the root of its directory; otherwise the
    /// directory is read like a Chromium user-data directory.
    /// </summary>
    private static List<BrowserExtension>? Opera(string browser, string root)
    {
        if (!Directory.Exists(root)) return null;
        if (!IsChromiumProfile(root)) return Chromium(browser, root);
        // A profile at the root has the display name "Default" and an empty profile folder.
        return ChromiumProfile(browser, root, "Default", "");
    }

    /// <summary>
    /// Profile directory name to its display name, or null when the browser
    /// publishes none.
    /// </summary>
    private static Dictionary<string, string>? ProfileNames(string localState)
    {
        using var doc = ReadJson(localState);
        // A missing Local State file, or one without profile.info_cache, gives null, and then
        // every directory with preference files counts as a profile.
        if (doc is null || Find(doc.RootElement, "profile", "info_cache") is not { ValueKind: JsonValueKind.Object } profile)
            return null;

        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in profile.EnumerateObject())
        {
            var name = Str(p.Value, "name");
            // A profile with no display name is shown under its directory name.
            names[p.Name] = string.IsNullOrEmpty(name) ? p.Name : name;
        }
        return names;
    }

    /// <summary>
    /// Every extension in one Chromium profile.
    /// <para>
    /// An extension's settings may appear in both Preferences and
    /// Secure Preferences; the copy with the manifest is kept.
    /// </para>
    /// </summary>
    internal static List<BrowserExtension> ChromiumProfile(string browser, string profileDir,
        string profileName, string profileFolder)
    {
        // Every document stays open until all entries are built, because the JsonElement values
        // collected in settings become invalid once their document is disposed.
        var docs = new List<JsonDocument>();
        try
        {
            var settings = new Dictionary<string, JsonElement>(StringComparer.Ordinal); // shares docs' lifetime
            foreach (var file in new[] { "Preferences", "Secure Preferences" })
            {
                var doc = ReadJson(Path.Combine(profileDir, file));
                if (doc is null) continue;
                docs.Add(doc);
                if (Find(doc.RootElement, "extensions", "settings") is not { ValueKind: JsonValueKind.Object } all) continue;

                foreach (var e in all.EnumerateObject())
                {
                    if (e.Value.ValueKind != JsonValueKind.Object) continue;
                    // Secure Preferences is read after Preferences, so its copy replaces an
                    // earlier one unless the earlier one has a manifest and the later one does
                    // not. For example, if only Preferences carries the manifest, the Preferences
                    // copy stays.
                    if (!settings.TryGetValue(e.Name, out var prev) ||
                        HasManifest(e.Value) || !HasManifest(prev))
                        settings[e.Name] = e.Value;
                }
            }

            var list = new List<BrowserExtension>();
            foreach (var (id, e) in settings)
                if (ChromiumEntry(browser, profileDir, profileName, profileFolder, id, e) is { } ext)
                    list.Add(ext);

            return list.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
        finally
        {
            foreach (var d in docs) d.Dispose();
        }
    }

    private static bool HasManifest(JsonElement e) =>
        e.TryGetProperty("manifest", out var m) && m.ValueKind == JsonValueKind.Object;

    /// <summary>Locations of extensions the browser ships itself.</summary>
    private static readonly int[] BuiltIn = [5, 10];

    private static BrowserExtension? ChromiumEntry(string browser, string profileDir,
        string profileName, string profileFolder, string id, JsonElement e)
    {
        // Entries whose integer location is in BuiltIn are dropped. A missing or non-integer
        // location keeps the entry.
        if (Int(e, "location") is { } loc && BuiltIn.Contains(loc)) return null;
        var dir = ExtensionDir(profileDir, id, Str(e, "path"));

        // The manifest in the settings is used before the manifest file is
        // opened.
        using var doc = e.TryGetProperty("manifest", out var m) && m.ValueKind == JsonValueKind.Object ? null
            : dir is null ? null
            : ReadJson(Path.Combine(dir, "manifest.json"));
        // When no file was read, m is either the settings' manifest object or an element that is
        // not an object. A missing manifest leaves m as default, with ValueKind Undefined, so the
        // check below rejects it.
        var manifest = doc?.RootElement ?? m;
        if (manifest.ValueKind != JsonValueKind.Object) return null;
        // Apps and themes are not reported.
        if (manifest.TryGetProperty("app", out _) || manifest.TryGetProperty("theme", out _)) return null;

        var name = Str(manifest, "name")?.Trim();
        // An entry with no name in its manifest is dropped.
        if (string.IsNullOrEmpty(name)) return null;
        // A placeholder name falls back to the localized text, then to short_name if that is not a
        // placeholder itself, then to the extension id.
        if (IsMessage(name))
            name = Localize(name, dir, Str(manifest, "default_locale"))
                ?? (Str(manifest, "short_name") is { } s && !IsMessage(s) ? s : null)
                ?? id;

        return new(browser, profileName, profileFolder, id, name.Trim(),
                   Str(manifest, "version") ?? "", ChromiumEnabled(e));
    }

    private static string? ExtensionDir(string profileDir, string id, string? recorded)
    {
        if (!string.IsNullOrEmpty(recorded))
        {
            // A relative path is relative to the profile's Extensions directory.
            var dir = Path.IsPathRooted(recorded!) ? recorded! : Path.Combine(profileDir, "Extensions", recorded!);
            // A recorded path that does not exist yields null, and in that case Extensions\<id> is
            // not searched.
            return Directory.Exists(dir) ? dir : null;
        }
        // Without a recorded path, the version subdirectory written most recently is used. If
        // there is none, the result is null.
        return Folders.RealSubdirectories(Path.Combine(profileDir, "Extensions", id))
            .OrderByDescending(Directory.GetLastWriteTimeUtc)
            .FirstOrDefault();
    }

    /// <summary>The manifest's translation of <paramref name="text"/>, or null.</summary>
    internal static string? Localize(string text, string? extensionDir, string? defaultLocale)
    {
        if (extensionDir is null || !IsMessage(text)) return null;
        // This strips the six-character "__MSG_" prefix and the two-character "__" suffix, so
        // "__MSG_appName__" gives "appName". IsMessage requires more than 8 characters, so the key
        // is never empty.
        var key = text[6..^2];
        foreach (var locale in Locales(defaultLocale))
        {
            using var doc = ReadJson(Path.Combine(extensionDir, "_locales", locale, "messages.json"));
            if (doc?.RootElement is not { ValueKind: JsonValueKind.Object } e) continue;
            // Keys are matched ignoring case.
            foreach (var p in e.EnumerateObject())
                if (p.Name.Equals(key, StringComparison.OrdinalIgnoreCase) &&
                    Str(p.Value, "message") is { Length: > 0 } m)
                    return m;
        }
        return null;
    }

    private static IEnumerable<string> Locales(string? defaultLocale)
    {
        var ui = System.Globalization.CultureInfo.CurrentUICulture;
        // Locales are tried most specific first. For example, UI culture "en-US" tries "en_US",
        // then "en", then default_locale. A locale that repeats an earlier one is just read again.
        if (ui.Name.Length > 0) yield return ui.Name.Replace('-', '_'); // messages.json names use underscores
        var two = ui.TwoLetterISOLanguageName;
        if (two is { Length: 2 } && two != ui.Name) yield return two;
        if (!string.IsNullOrWhiteSpace(defaultLocale)) yield return defaultLocale!;
    }

    /// <summary>Whether the browser's settings say the extension is enabled.</summary>
    internal static bool ChromiumEnabled(JsonElement e)
    {
        // An unknown state counts as enabled.
        if (Int(e, "state") is 0) return false; // Extension.DISABLED
        // state 0 disables the entry regardless of anything else. Otherwise an absent
        // disable_reasons, an empty array or the number 0 means enabled. Any other number, or one
        // that does not fit Int64, means disabled. Other kinds mean enabled.
        if (!e.TryGetProperty("disable_reasons", out var r)) return true;
        return r.ValueKind switch
        {
            JsonValueKind.Array => r.GetArrayLength() == 0,
            JsonValueKind.Number => r.TryGetInt64(out var n) && n == 0,
            _ => true,
        };
    }

    /// <summary>Whether the text is a <c>__MSG_key__</c> placeholder for a localized string.</summary>
    private static bool IsMessage(string text) =>
        text.Length > 8 && text.StartsWith("__MSG_", StringComparison.Ordinal) &&
        text.EndsWith("__", StringComparison.Ordinal);

    // ---- Firefox ------------------------------------------------------------

    /// <summary>
    /// Every extension in a Firefox installation, read from extensions.json in
    /// each profile.
    /// </summary>
    internal static List<BrowserExtension>? Firefox(string browser, string root)
    {
        var profiles = FirefoxProfiles(root);
        if (profiles.Count == 0) return null;

        var list = new List<BrowserExtension>();
        foreach (var (name, dir) in profiles)
            list.AddRange(FirefoxProfile(browser, dir, name));
        return list;
    }

    /// <summary>Install locations of add-ons that ship with the browser.</summary>
    private static readonly HashSet<string> HiddenLocations = new(StringComparer.OrdinalIgnoreCase)
    {
        "app-builtin", "app-system-defaults", "app-system-addons", "app-system-profile",
    };

    /// <summary>
    /// Every profile in an installation, opened or not, as name and directory
    /// pairs in profiles.ini order.
    /// </summary>
    internal static List<(string Name, string Dir)> FirefoxProfiles(string root)
    {
        // Each section of profiles.ini, with its keys, in file order.
        var sections = new List<(string Name, Dictionary<string, string> Keys)>();
        // Lines before the first section and lines without a key before "=" are ignored. A
        // repeated key keeps its last value.
        foreach (var raw in ReadLines(Path.Combine(root, "profiles.ini")))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
            if (line[0] == '[' && line[^1] == ']')
                sections.Add((line[1..^1], new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)));
            else if (sections.Count > 0)
            {
                var eq = line.IndexOf('=');
                if (eq > 0) sections[^1].Keys[line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }

        // A directory named by more than one section is added once.
        var profiles = new List<(string Name, string Dir)>();
        void Add(string? name, string? path, bool relative)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                var dir = path.Replace('/', '\\');
                // Forward slashes are turned into backslashes and the path is made full, so the
                // same directory written in two ways compares equal, ignoring case.
                var full = Path.GetFullPath(relative && !Path.IsPathRooted(dir) ? Path.Combine(root, dir) : dir);
                if (!Directory.Exists(full) || profiles.Any(p => p.Dir.Equals(full, StringComparison.OrdinalIgnoreCase))) return;
                profiles.Add((string.IsNullOrWhiteSpace(name) ? Path.GetFileName(full) : name!, full));
            }
            catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { }
        }

        // Profile sections are added before Install sections, so a directory named by both keeps
        // the profile's Name. An install default only adds a directory not yet listed, and it is
        // named after its folder.
        foreach (var (name, keys) in sections)
            if (name.StartsWith("Profile", StringComparison.OrdinalIgnoreCase))
                Add(keys.GetValueOrDefault("Name"), keys.GetValueOrDefault("Path"),
                    keys.GetValueOrDefault("IsRelative") != "0"); // profiles are relative unless IsRelative=0
        foreach (var (name, keys) in sections)
            if (name.StartsWith("Install", StringComparison.OrdinalIgnoreCase))
                Add(null, keys.GetValueOrDefault("Default"), relative: true); // relative to the root unless rooted

        return profiles;
    }

    /// <summary>
    /// Every visible extension of one profile.
    /// </summary>
    internal static List<BrowserExtension> FirefoxProfile(string browser, string profileDir, string profileName)
    {
        using var doc = ReadJson(Path.Combine(profileDir, "extensions.json"));
        // A missing or malformed extensions.json gives a default element, which Find turns into
        // null, so the profile contributes nothing.
        if (Find(doc?.RootElement ?? default, "addons") is not { ValueKind: JsonValueKind.Array } addons)
            return [];

        // The trailing separator is trimmed so GetFileName returns the last folder name rather
        // than an empty string.
        var folder = Path.GetFileName(profileDir.TrimEnd('\\'));
        var list = new List<BrowserExtension>();
        foreach (var e in addons.EnumerateArray())
        {
            // Only add-ons of type "extension" are listed.
            if (Str(e, "type") != "extension") continue;
            if (HiddenLocations.Contains(Str(e, "location") ?? "")) continue;

            // Missing hidden or visible flags keep the add-on.
            if (Bool(e, "hidden") == true || Bool(e, "visible") == false) continue;
            if (Str(e, "id") is not { Length: > 0 } id) continue;
            // If the add-on has no default-locale name, its id is used as the name.
            var name = Find(e, "defaultLocale", "name") is { ValueKind: JsonValueKind.String } n && n.GetString() is { Length: > 0 } ns
                ? ns : id;
            // active is the browser's own verdict; without it the disabled
            // flags decide.
            var active = Bool(e, "active");
            // A missing disabled flag counts as not disabled, so an entry with no flags at all is
            // enabled.
            var enabled = active ?? (Bool(e, "userDisabled") != true && Bool(e, "appDisabled") != true && Bool(e, "softDisabled") != true);
            list.Add(new(browser, profileName, folder, id, name.Trim(), Str(e, "version") ?? "", enabled));
        }

        return list.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    // ---- executables --------------------------------------------------------

    /// <summary>
    /// The browser's executable, preferring the App Paths key so a non-default
    /// install directory is found, then the known locations in order.
    /// </summary>
    internal static string? FindExe(string? appPathsName, IEnumerable<string> installs)
    {
        // Only a registered path that exists is used; otherwise the known locations are tried in
        // order. Null entries, from an unavailable special folder, are skipped.
        if (appPathsName is not null && AppPath(appPathsName) is { } p) return p;
        return installs.FirstOrDefault(p => !string.IsNullOrEmpty(p) && File.Exists(p));
    }

    /// <summary>The executable registered under <c>App Paths\&lt;exe&gt;</c>.</summary>
    private static string? AppPath(string exe)
    {
        // HKCU is searched before HKLM, and the 64-bit view before the 32-bit one. The first
        // existing file wins.
        foreach (var hive in new[] { Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryHive.LocalMachine })
        foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
        {
            try
            {
                using var root = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view);
                using var key = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\" + exe);
                if (key?.GetValue(null) is not string raw) continue;
                // Surrounding quotes are removed and environment variables expanded, so a value
                // such as "%ProgramFiles%\x\y.exe" resolves. Relative results are rejected.
                var p = Environment.ExpandEnvironmentVariables(raw.Trim().Trim('"'));
                if (p.Length > 0 && Path.IsPathRooted(p) && File.Exists(p)) return p;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        }
        return null;
    }

    // ---- JSON ---------------------------------------------------------------

    /// <summary>A larger file is not parsed.</summary>
    private const long MaxJson = 64L * 1024 * 1024;                       // 64 MiB

    private static readonly JsonDocumentOptions JsonOptions = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip,
        MaxDepth = 256,
    };

    /// <returns>The document, or null if the file is missing, unreadable or malformed.</returns>
    internal static JsonDocument? ReadJson(string path)
    {
        try
        {
            using var stream = Open(path);
            // A file over MaxJson is treated like a missing one; its length is checked before any
            // parsing.
            return stream.Length > MaxJson ? null : JsonDocument.Parse(stream, JsonOptions);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException
            or JsonException or NotSupportedException)
        { return null; }
    }

    /// <summary>Every line of a text file, or none if it cannot be read.</summary>
    private static IEnumerable<string> ReadLines(string path)
    {
        try
        {
            using var reader = new StreamReader(Open(path));
            var lines = new List<string>();
            while (reader.ReadLine() is { } line) lines.Add(line);
            // All lines are read inside the try, so an error partway through the file returns no
            // lines instead of throwing at the caller.
            return lines;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        { return []; }
    }

    private static FileStream Open(string path)
    {
        // Other processes may keep reading, writing and deleting the file while it is open here.
        const FileShare all = FileShare.Read | FileShare.Write | FileShare.Delete;
        return new(path, FileMode.Open, FileAccess.Read, all, 4096, FileOptions.SequentialScan);
    }

    private static JsonElement? Find(JsonElement e, params string[] path)
    {
        foreach (var name in path)
        {
            // Find returns null as soon as a step is not an object or lacks the property. A
            // default element therefore also gives null.
            if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out e)) return null;
        }
        return e;
    }

    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// Numbers that are not integers or do not fit Int32 give null.
    /// </summary>
    private static int? Int(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)
            ? n : null;

    private static bool? Bool(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? v.GetBoolean() : null;
}
