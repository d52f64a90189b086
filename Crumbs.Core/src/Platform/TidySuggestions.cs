using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Crumbs.Core;

namespace Crumbs.Platform;

/// <summary>
/// What could go from the Desktop and Downloads: old screenshots, old downloads, installers of apps
/// that are already installed, and identical copies. Only suggestions: nothing moves here.
/// </summary>
public static class TidySuggestions
{
    /// <summary>A screenshot or a download untouched this long is suggested.</summary>
    public static readonly TimeSpan OldAge = TimeSpan.FromDays(90);

    static readonly Regex ScreenshotName = new(@"^(Screenshot|Screen Shot)\b.*\.(png|jpe?g)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static List<TidySuggestion> Scan(CancellationToken ct = default) =>
        Scan(TidyPlaces.Current, InstalledApps.List(), DateTime.UtcNow, ct);

    internal static List<TidySuggestion> Scan(TidyPlaces places, IReadOnlyList<InstalledApp> apps, DateTime nowUtc, CancellationToken ct)
    {
        var cutoff = nowUtc - OldAge;
        List<TidySuggestion> found = [];

        // Screenshots on the Desktop, and in the Screenshots folder when it lies on the Desktop.
        foreach (var folder in new[] { places.Desktop, places.ScreenshotsOnDesktop }.OfType<string>())
            foreach (var e in Entries(folder, i => i is FileInfo && ScreenshotName.IsMatch(i.Name)).Where(e => e.Date < cutoff))
                found.Add(new TidySuggestion { Kind = TidyKind.OldScreenshot, Path = e.Path, Bytes = e.Bytes, Date = e.Date, Reason = "Taken " + Ago(e.Date, nowUtc) });

        if (places.Downloads is not { } downloads) return found;
        // The folder auto-tidy files old downloads into is not itself an old download.
        var entries = Entries(downloads, i => !Same(i.FullName, Path.Combine(downloads, AutoTidy.OlderName)));
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var e in entries.Where(e => !e.IsFolder && Cleanup.IsInstaller(Path.GetFileName(e.Path))))
        {
            ct.ThrowIfCancellationRequested();
            if (AppMatch.ForInstaller(Path.GetFileName(e.Path), apps) is not { } app) continue;
            found.Add(new TidySuggestion { Kind = TidyKind.Installer, Path = e.Path, Bytes = e.Bytes, Date = e.Date, Reason = app.Name + " is already installed", App = app.Name });
            taken.Add(e.Path);
        }

        // Identical copies: same size, then same content. The copy with the plainest name (then the
        // oldest) is the one kept: "notes.pdf" rather than "notes (1).pdf".
        foreach (var size in entries.Where(e => !e.IsFolder && e.Bytes > 0 && !taken.Contains(e.Path)).GroupBy(e => e.Bytes).Where(g => g.Count() > 1))
        {
            ct.ThrowIfCancellationRequested();
            foreach (var same in size.GroupBy(e => Hash(e.Path)).Where(g => g.Key is not null && g.Count() > 1))
            {
                var ordered = same.OrderBy(e => Path.GetFileName(e.Path).Length).ThenBy(e => e.Date).ToList();
                var kept = ordered[0].Path;
                foreach (var e in ordered.Skip(1))
                {
                    found.Add(new TidySuggestion { Kind = TidyKind.Duplicate, Path = e.Path, Bytes = e.Bytes, Date = e.Date, Reason = "Same as " + Path.GetFileName(kept), Kept = kept });
                    taken.Add(e.Path);
                }
            }
        }

        foreach (var e in entries.Where(e => !taken.Contains(e.Path) && e.Date < cutoff))
            found.Add(new TidySuggestion { Kind = TidyKind.OldDownload, Path = e.Path, IsFolder = e.IsFolder, Bytes = e.Bytes, Date = e.Date, Reason = "Downloaded " + Ago(e.Date, nowUtc) });
        return found;
    }

    /// <summary>Only what sits directly in the Desktop or Downloads (or a Screenshots folder on the
    /// Desktop) may go, and never through a link.</summary>
    public static bool MayRecycle(string path) => MayRecycle(path, TidyPlaces.Current);

    internal static bool MayRecycle(string path, TidyPlaces places)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || path.Contains("..")) return false;
        if (!File.Exists(path) && !Directory.Exists(path) || Folders.IsReparsePoint(path)) return false;
        var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(path));
        return parent is not null && new[] { places.Desktop, places.Downloads, places.ScreenshotsOnDesktop }
            .Any(p => p is not null && Same(parent, p));
    }

    /// <summary>Whether two paths name the same folder, ignoring case and a trailing separator.</summary>
    public static bool Same(string a, string b) => Full(a).Equals(Full(b), StringComparison.OrdinalIgnoreCase);

    static string Full(string path)
    {
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException) { return path; }
    }

    /// <summary>"3 months ago", rounded on the average month.</summary>
    static string Ago(DateTime date, DateTime nowUtc)
    {
        var days = (nowUtc - date).TotalDays;
        var months = (int)Math.Round(days / 30.44);
        return months >= 12 ? "over a year ago" : months >= 1 ? Fmt.Plural(months, "month") + " ago" : Fmt.Plural((int)days, "day") + " ago";
    }

    /// <summary>One entry directly in a folder: its size and its newest change, a folder counting
    /// from the newest thing inside it. Links, hidden and system entries are left out.</summary>
    readonly record struct Entry(string Path, bool IsFolder, long Bytes, DateTime Date);

    /// <param name="keep">Which entries are wanted, asked before any is walked.</param>
    static List<Entry> Entries(string folder, Func<FileSystemInfo, bool> keep)
    {
        try
        {
            if (!Directory.Exists(folder)) return [];
            return new DirectoryInfo(folder).EnumerateFileSystemInfos("*", new EnumerationOptions
                    { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint | FileAttributes.System | FileAttributes.Hidden })
                .Where(keep)
                .Select(i => (Info: i, Walk: Disk.Inspect(i.FullName)))
                .Where(i => i.Walk.Complete)
                .Select(i => new Entry(i.Info.FullName, i.Info is DirectoryInfo, i.Walk.Bytes, i.Walk.NewestUtc))
                .ToList();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return []; }
    }

    static string? Hash(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return Convert.ToHexString(SHA256.HashData(stream));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
    }
}
