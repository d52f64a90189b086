/*
 * Gives the last yes or no before a path is removed. The path must be fully qualified and
 * normalise to itself. It must then be either an installer directly in Downloads for a Recycle
 * item, or lie strictly below a per-user data root or Temp, outside any forbidden folder, reached
 * through no link. Remove asks before every path.
 */
using Crumbs.Core;

namespace Crumbs.Platform;

/// <summary>The last check before anything is deleted: temporary data only, never below a boundary folder.</summary>
internal static class SafePaths
{
    /// <summary>
    /// Local, roaming, LocalLow and Temp; the last two are skipped when Folders gives none.
    /// </summary>
    private static IEnumerable<string> Roots
    {
        get
        {
            yield return Folders.LocalAppData;
            yield return Folders.RoamingAppData;
            if (Folders.LocalLow is { } localLow) yield return localLow;
            if (Folders.Temp is { } temp) yield return temp;
        }
    }

    public static bool MayRemove(string path, CleanItem item)
    {
        // Any ".." in the text is refused, even inside a name such as a..txt.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || path.Contains("..")) return false;

        string full;
        try { full = Path.GetFullPath(path).TrimEnd('\\'); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException) { return false; }

        // Spellings that normalise to a different path are never operated on.
        if (!full.Equals(path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return false;

        // A path under Downloads is decided here alone and never reaches the root checks.
        if (Folders.Downloads is { } downloads && Folders.IsUnder(full, downloads))
        {
            return item.Removal == Removal.Recycle
                   && File.Exists(full)
                   && Path.GetDirectoryName(full)!.Equals(downloads.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                   && Cleanup.IsInstaller(Path.GetFileName(full));
        }

        if (Folders.IsForbidden(full)) return false;
        // A root itself is never removable, only what lies beneath it.
        if (!Roots.Any(r => Folders.IsUnder(full, r) && !full.Equals(r.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))) return false;

        return !ThroughLink(full);
    }

    /// <summary>
    /// Whether any component below the profile or Temp folder is a link, which
    /// would delete its target. A path under neither counts as one.
    /// </summary>
    private static bool ThroughLink(string full)
    {
        // Every existing component after the anchor is tested; for a path in the profile's
        // AppData\Local\Foo folder, that means AppData, Local and Foo.
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('\\');
        var temp = Folders.Temp;
        var anchor = Folders.IsUnder(full, profile) ? profile
                   : temp is not null && Folders.IsUnder(full, temp) ? temp
                   : null;
        // A path outside both the profile and Temp has no anchor, so it counts as passing through
        // a link and is refused.
        if (anchor is null) return true;

        var current = anchor;
        foreach (var part in full[anchor.Length..].Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, part);
            if (!(File.Exists(current) || Directory.Exists(current))) continue;
            if (Folders.IsReparsePoint(current)) return true;
        }

        return false;
    }
}
