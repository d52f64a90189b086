using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Crumbs.Platform;


internal static class AppNames
{
    private readonly record struct Version(string Description, string Product, string Company);

    /// <summary>
    /// Keyed by path, ignoring case, and never evicted. Failed reads are stored too, so a path that
    /// could not be read once keeps empty fields for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Version> versions = new(StringComparer.OrdinalIgnoreCase);

    // Descriptions that are useless as names: shell hosts and generic runners.
    private static readonly HashSet<string> Generic = new(StringComparer.OrdinalIgnoreCase)
    {
        "Windows host process (Rundll32)", "Host Process for Windows Services",
        "Windows Command Processor", "Microsoft Windows Based Script Host",
        "Microsoft Console Based Script Host", "Windows PowerShell",
        "Microsoft Windows Operating System", "Application", "Launcher", "Setup",
        "Installer", "Updater",
    };

    // Exe names without a version resource, and Electron apps whose process name
    // says nothing about what the user is actually running.
    private static readonly Dictionary<string, string> WellKnown = new(StringComparer.OrdinalIgnoreCase)
    {
        ["chrome.exe"] = "Google Chrome",
        ["msedge.exe"] = "Microsoft Edge",
        ["firefox.exe"] = "Firefox",
        ["brave.exe"] = "Brave Browser",
        ["vivaldi.exe"] = "Vivaldi",
        ["opera.exe"] = "Opera Internet Browser",
        ["msedgewebview2.exe"] = "Microsoft Edge WebView2",
        ["Code.exe"] = "Visual Studio Code",
        ["devenv.exe"] = "Microsoft Visual Studio",
        ["explorer.exe"] = "Windows Explorer",
        ["steam.exe"] = "Steam",
        ["steamwebhelper.exe"] = "Steam Client WebHelper",
        ["Discord.exe"] = "Discord",
        ["slack.exe"] = "Slack",
        ["ms-teams.exe"] = "Microsoft Teams",
        ["Teams.exe"] = "Microsoft Teams",
        ["Spotify.exe"] = "Spotify",
        ["WINWORD.EXE"] = "Microsoft Word",
        ["EXCEL.EXE"] = "Microsoft Excel",
        ["POWERPNT.EXE"] = "Microsoft PowerPoint",
        ["OUTLOOK.EXE"] = "Microsoft Outlook",
        ["olk.exe"] = "Microsoft Outlook",
        ["vmmem"] = "Virtual machine memory",
        ["vmmemWSL"] = "WSL virtual machine",
        ["dwm.exe"] = "Desktop Window Manager",
        ["MsMpEng.exe"] = "Antimalware Service Executable",
        ["SearchIndexer.exe"] = "Microsoft Windows Search Indexer",
    };

    // Install-folder names that read badly once PrettyFolder() splits them.
    private static readonly Dictionary<string, string> FolderNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Code"] = "Visual Studio Code",
        ["Code - Insiders"] = "Visual Studio Code Insiders",
        ["Cursor"] = "Cursor",
        ["discord"] = "Discord",
        ["discordptb"] = "Discord PTB",
        ["discordcanary"] = "Discord Canary",
        ["Teams"] = "Microsoft Teams",
        ["GitHub Desktop"] = "GitHub Desktop",
        ["obsidian"] = "Obsidian",
        ["rsilauncher"] = "RSI Launcher",
        ["r2modman"] = "r2modman",
        ["EpicGamesLauncher"] = "Epic Games Launcher",
        ["Battle.net"] = "Battle.net",
        ["Postman"] = "Postman",
        ["WhatsApp"] = "WhatsApp",
        ["Signal"] = "Signal",
        ["Notion"] = "Notion",
        ["Figma"] = "Figma",
        ["SteamVR"] = "SteamVR",
        ["Pal"] = "Palworld",
        ["CurseForge"] = "CurseForge",
        ["Overwolf"] = "Overwolf",
    };

    private static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled);
    private static readonly Regex VersionWord = new(@"^[vV]?\d+(\.\d+)*$|^\d", RegexOptions.Compiled);
    private static readonly Regex GuidPattern = new(
        @"\{?[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}?",
        RegexOptions.Compiled);

    // FileDescription, ProductName and CompanyName of the file, read once per path.
    // Empty fields when the file has no version resource or cannot be read.
    private static Version Read(string path) => versions.GetOrAdd(path, p =>
    {
        try
        {
            var vi = System.Diagnostics.FileVersionInfo.GetVersionInfo(p);
            return new Version(
                Clean(vi.FileDescription),
                Clean(vi.ProductName),
                (vi.CompanyName ?? "").Trim());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Locked, vanished between enumeration and probing, or no rights — normal
            // for system processes. Same answer as no version resource at all.
            return new Version("", "", "");
        }
    });

    // ---- Process naming ---------------------------------------------------

    // Company name from the file's version resource, "" when the file is missing.
    public static string Company(string path)
        => File.Exists(path) ? Read(path).Company : "";

    // Exe without its extension — the thing you would actually say out loud.
    // Also used where all that is known is the exe name, so every fallback
    // degrades to this rather than to the raw "ODriverBroker.exe".
    public static string WithoutExe(string name)
        => name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;

    // Process-list label: the file description when there is one, else the exe name.
    public static string ForProcess(string path, string exeName)
    {
        if (path != null)
        {
            var described = Read(path).Description;
            // Unlike Describe, generic descriptions such as "Windows Command Processor" are
            // returned as they are.
            if (described.Length > 0) return described;
        }
        return WithoutExe(exeName);
    }

    // Exe name only, e.g. "Spotify.exe": a file lookup when the exe is resolved,
    // then the well-known table, then the bare name.
    public static string ForExe(string exeName, string path = null)
    {
        // With a resolved file the WellKnown table is skipped and the version resource wins.
        if (path != null && File.Exists(path)) return ForProcess(path, exeName);

        // Trimmed first so stray spaces do not defeat the table lookup; any directory part is
        // dropped.
        var exe = Path.GetFileName(exeName.Trim());
        return WellKnown.TryGetValue(exe, out var known) ? known : WithoutExe(exe);
    }

    // A nicer name read from the file, when one exists and is not itself a generic
    // runner. Null means: no additional information, keep the process name.
    public static string Describe(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;

        var v = Read(path);
        if (Sensible(v.Description, path)) return v.Description;
        if (Sensible(v.Product, path)) return v.Product;
        return null;
    }

    private static bool Sensible(string text, string path)
    {
        // A full sentence is almost certainly a copyright line, not a name.
        var len = text.Length;
        // Rejects single characters, anything over 60 characters, and text that only repeats the
        // file name with or without its extension.
        return len > 1 && len <= 60
            && !Generic.Contains(text)
            && !text.Equals(Path.GetFileName(path), StringComparison.OrdinalIgnoreCase)
            && !text.Equals(Path.GetFileNameWithoutExtension(path), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trademark marks are removed before whitespace is collapsed, so "Contoso®  Editor (TM)"
    /// becomes "Contoso Editor".
    /// </summary>
    private static string Clean(string s)
        => string.IsNullOrWhiteSpace(s)
            ? ""
            : Spaces.Replace(s.Replace("®", "").Replace("™", "")
                .Replace("(R)", "").Replace("(TM)", "").Replace("(tm)", ""), " ").Trim();

    // ---- Folder naming ----------------------------------------------------

    // Install-folder name without separators and trailing version words.
    public static string PrettyFolder(string folder)
    {
        // Looked up on the raw folder name, before any splitting or trimming.
        if (FolderNames.TryGetValue(folder, out var known)) return known;

        var spaced = WithoutExe(folder).Replace('_', ' ').Replace('-', ' ');
        var words = spaced.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();

        // A number is a version, not part of the name.
        var idx = words.FindIndex(w => VersionWord.IsMatch(w));
        // Only a version word after the first word trims the name, so a leading number survives:
        // "7-Zip" stays "7 Zip", while "Blender_4.2" becomes "Blender". Any word starting with a
        // digit counts, not just dotted versions.
        if (idx > 0) words = words.Slice(0, idx);

        spaced = string.Join(' ', words);
        // Empty only when the folder held nothing but separators; the original name is returned
        // then.
        if (spaced.Length == 0) return folder;

        // All-lowercase folders come out flat; give them capitals.
        if (spaced.All(c => !char.IsLetter(c) || char.IsLower(c)))
            spaced = string.Join(' ', spaced.Split(' ').Select(w => char.ToUpperInvariant(w[0]) + w[1..]));

        return spaced;
    }

    // ---- Task naming --------------------------------------------------------------------

    public static string PrettyLabel(string label)
    {
        // GUIDs are removed anywhere in the label, with or without braces.
        var name = GuidPattern.Replace(label, "");
        name = name.TrimStart('\\');
        // Only the last segment of a task path like "\Vendor\Updater" is kept.
        if (name.Contains('\\')) name = name[(name.LastIndexOf('\\') + 1)..];

        // The extensions are tried in this order, so "app.exe.lnk" loses both and becomes "app".
        foreach (var ext in new[] { ".lnk", ".exe", ".url", ".bat", ".cmd" })
            if (name.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                name = name[..^ext.Length];

        // Names without spaces ("GoogleUpdateTaskMachineCore") are split where a
        // lowercase letter is followed by an uppercase one.
        var modifyCase = !name.Contains(' ');
        var sb = new StringBuilder();
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            if (c is '-' or '_' or '.') { sb.Append(' '); continue; }
            // Only a lowercase-to-uppercase step splits: "GoogleUpdateTaskMachineCore" gives
            // "Google Update Task Machine Core", while "XMLParser" and "Win10Task" stay whole.
            if (modifyCase && i > 0 && char.IsUpper(c) && char.IsLower(name[i - 1]))
                sb.Append(' ');
            sb.Append(c);
        }

        var result = Spaces.Replace(sb.ToString(), " ").Trim();
        // A label that was only a GUID or separators comes back unchanged rather than empty.
        return result.Length == 0 ? label : char.ToUpperInvariant(result[0]) + result[1..];
    }
}
