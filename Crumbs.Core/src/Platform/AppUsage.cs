using System.Buffers.Binary;
using Crumbs.Core;
using Microsoft.Win32;

namespace Crumbs.Platform;

/// <summary>
/// When each app was last opened, from the records Windows keeps for its Start menu (UserAssist):
/// one value per program, shortcut or Store app, its name ROT13-encoded, its data holding the run
/// count and the time of the last run.
/// </summary>
internal static class AppUsage
{
    const string UserAssistPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist";

    /// <summary>One UserAssist record: a program's path, a shortcut's path or a Store app's ID.</summary>
    public sealed record Record(string Name, int Count, DateTime? LastRun, bool IsShortcut);

    /// <summary>Letters move 13 places, everything else stays: applied twice, it gives the text back.</summary>
    public static string Rot13(string text) => string.Create(text.Length, text, static (span, source) =>
    {
        for (int i = 0; i < source.Length; i++)
        {
            char c = source[i];
            span[i] = c is >= 'a' and <= 'z' ? (char)('a' + (c - 'a' + 13) % 26)
                    : c is >= 'A' and <= 'Z' ? (char)('A' + (c - 'A' + 13) % 26)
                    : c;
        }
    });

    /// <summary>
    /// A leading known-folder ID ("{6D809377-...}\Vendor\App.exe") as the folder it stands for; a
    /// name without one, or with one this PC does not know, comes back as it is.
    /// </summary>
    public static string Expand(string name, Func<Guid, string?> knownFolder)
    {
        if (name.Length < 38 || name[0] != '{' || name[37] != '}' || !Guid.TryParse(name[..38], out var id)
            || knownFolder(id) is not { Length: > 0 } folder)
            return name;
        return name.Length > 39 && name[38] == '\\' ? Path.Combine(folder, name[39..]) : folder;
    }

    /// <summary>
    /// Every record under the UserAssist key (one Count subkey per kind of item). Windows's own
    /// counters (UEME_...) are left out.
    /// </summary>
    public static List<Record> Read(RegistryKey? userAssist, Func<Guid, string?> knownFolder)
    {
        var records = new List<Record>();
        foreach (var kind in userAssist?.GetSubKeyNames() ?? [])
        {
            using var count = userAssist!.OpenSubKey(kind + @"\Count");
            foreach (var value in count?.GetValueNames() ?? [])
            {
                string name = Rot13(value);
                if (name.StartsWith("UEME_", StringComparison.Ordinal) || count!.GetValue(value) is not byte[] data || data.Length < 68)
                    continue;
                // Since Windows 7: the run count at byte 4, the last run as a FILETIME at byte 60.
                int runs = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(4));
                long time = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(60));
                DateTime? last = time > 0 && time < DateTime.MaxValue.ToFileTimeUtc() ? DateTime.FromFileTime(time) : null;
                string expanded = Expand(name, knownFolder);
                records.Add(new Record(expanded, runs, last, expanded.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)));
            }
        }
        return records;
    }

    /// <summary>Fill in LastUsed for each app from this user's records; an app with none keeps what it had.</summary>
    public static void Apply(List<InstalledApp> apps)
    {
        List<Record> records;
        using (var key = Registry.CurrentUser.OpenSubKey(UserAssistPath))
            records = Read(key, Native.KnownFolder);
        var runs = Runs.From(records, ShellLink.Target);
        var places = LeftoverPlaces.Current;
        foreach (var app in apps)
            app.LastUsed = runs.LastUsed(app, InstalledApps.Folder(app, places)) ?? app.LastUsed;
    }

    /// <summary>The dated records, sorted for matching against apps.</summary>
    public sealed class Runs
    {
        readonly List<(string Path, DateTime Last)> programs = [];
        readonly List<(string Name, string? Target, DateTime Last)> shortcuts = [];
        readonly List<(string Id, DateTime Last)> ids = [];

        /// <param name="shortcutTarget">Reads what a shortcut points at; null when it cannot tell.</param>
        public static Runs From(List<Record> records, Func<string, string?> shortcutTarget)
        {
            var runs = new Runs();
            foreach (var r in records)
            {
                if (r.LastRun is not { } last) continue;
                if (r.IsShortcut) runs.shortcuts.Add((Path.GetFileNameWithoutExtension(r.Name), shortcutTarget(r.Name), last));
                else if (Path.IsPathFullyQualified(r.Name)) runs.programs.Add((r.Name, last));
                // A Store app (or anything else started by its ID): "Family!App".
                else runs.ids.Add((r.Name, last));
            }
            return runs;
        }

        /// <summary>
        /// The latest run of anything that is the app's: a program in its folder (or the one its icon
        /// names), a shortcut into its folder or named like it, or, for a Store app, its package's ID.
        /// </summary>
        public DateTime? LastUsed(InstalledApp app, string? folder)
        {
            string? icon = InstalledApps.IconProgram(app);
            var names = AppMatch.NameKeys(app);
            bool Ours(string path) => folder is not null && Folders.IsUnder(path, folder)
                || icon is not null && path.Equals(icon, StringComparison.OrdinalIgnoreCase);

            var dates = programs.Where(p => Ours(p.Path)).Select(p => p.Last)
                .Concat(shortcuts.Where(s => s.Target is { } t && Ours(t) || names.Contains(AppMatch.Key(s.Name))).Select(s => s.Last));
            if (app.PackageFamilyName is { Length: > 0 } family)
                dates = dates.Concat(ids.Where(i => i.Id.StartsWith(family + "!", StringComparison.OrdinalIgnoreCase)).Select(i => i.Last));
            return dates.Any() ? dates.Max() : null;
        }
    }
}
