using System.Diagnostics;
using Crumbs.Core;

namespace Crumbs.Platform;

/// <summary>
/// Usage evidence that a folder belongs to a running app.  The processes in our own session are
/// walked ONCE, and each is matched by exe name, by the app name Windows shows for it, and by the
/// folder it runs from.
/// </summary>
internal sealed class RunningApps
{
    public IReadOnlyList<App> Apps { get; }
    public RunningApps(IEnumerable<App> apps) => Apps = apps.ToList();

    public static RunningApps Snapshot()
    {
        var list = new List<App>();
        // This is the session of this tool's own process; only processes sharing it are listed.
        var my = Process.GetCurrentProcess().SessionId;
        var me = Environment.ProcessId;
        var windows = Folders.Windows;
        // One EnumWindows pass for the whole snapshot instead of a window query per process.
        var titled = Native.ProcessesWithWindows();
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                try
                {
                    // Only our own session counts, and never Windows itself: a system process that
                    // happens to hold a copy open is not the app.
                    if (p.Id == me || p.SessionId != my) continue;
                    var path = Native.ImagePath(p.Id);
                    // A process whose path is unreadable is still kept, with a null path and an
                    // empty description.
                    if (path != null && Folders.IsUnder(path, windows)) continue;
                    list.Add(new App(p.ProcessName, path, path == null ? "" : AppNames.ForProcess(path, p.ProcessName),
                        titled.Contains(p.Id)));
                }
                catch (InvalidOperationException) { }   // the process exited meanwhile
            }
        }
        return new RunningApps(list);
    }

    // The owner's name is the given name, else the app's description, else its exe name.
    private OwnerApp Owner(App a, string? name = null)
        => new(name ?? (a.Description.Length > 0 ? a.Description : a.ExeName), a.ExeName, a.Path);

    /// <summary>A specific running process by exe name, reported under <paramref name="displayName"/>.
    /// The first of the names that is running wins (list them most specific first), and among its
    /// instances one with a window is preferred.</summary>
    public OwnerApp? ByProcess(string displayName, params string[] exeNames)
    {
        // Rank follows position in exeNames, then window owners first. OrderBy is stable, so
        // remaining ties keep snapshot order.
        var hit = Apps.Where(a => exeNames.Contains(a.ExeName, StringComparer.OrdinalIgnoreCase))
                      .OrderBy(a => Array.FindIndex(exeNames, n => n.Equals(a.ExeName, StringComparison.OrdinalIgnoreCase)))
                      .ThenByDescending(a => a.HasWindow).FirstOrDefault();
        return hit == null ? null : Owner(hit, displayName);
    }

    /// <summary>What is running from exactly that path right now (compared case-insensitively).</summary>
    public OwnerApp? ForFile(string path)
    {
        // This is an exact full-path match only; the first process in snapshot order wins.
        var hit = Apps.FirstOrDefault(a => a.Path != null && a.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
        return hit == null ? null : Owner(hit);
    }

    /// <summary>What is running for an app folder.  A process matches by exe name, by description,
    /// or by running from inside the folder or from a folder with the same name.  No file of the
    /// folder is opened.</summary>
    public OwnerApp? ForAppFolder(string folderName, string folderPath, string displayName)
    {
        var key = Normalize(folderName);
        var name = Normalize(displayName);
        // An empty key would match every process whose name normalizes to nothing.
        if (key.Length == 0) return null;
        // Best evidence wins, not the first row: name 4, window 2, description 1, path 1.
        // Preference 4 > 2 + 1, any tie = first found.
        RunningApps.App? best = null; var bestScore = 0;
        foreach (var a in Apps)
        {
            var pname = Normalize(AppNames.WithoutExe(a.ExeName));
            var pdesc = Normalize(a.Description);

            var byName = pname == key || pname == name;
            var byDesc = pdesc.Length > 0 && (pdesc == key || pdesc == name);
            var byPath = a.Path != null && (Folders.IsUnder(a.Path, folderPath) || InFolderNamed(a.Path, key));
            if (!byName && !byDesc && !byPath) continue;
            // For example, a windowed process matched by path alone scores 3, while a windowless
            // exe-name match scores 4 and wins.
            var s = (byName ? 4 : 0) + (a.HasWindow ? 2 : 0) + (byDesc ? 1 : 0) + (byPath ? 1 : 0);
            if (s > bestScore) { best = a; bestScore = s; }
        }
        return best == null ? null : Owner(best, displayName);
    }

    // The exe's own folder or its parent carries the normalized name.
    private static bool InFolderNamed(string exePath, string key)
    {
        if (key.Length < 4) return false;   // flat-install suffixes only pay off on names that cannot be coincidental
        var dir = Path.GetDirectoryName(exePath);
        // Depth 0 is the exe's own folder and depth 1 its parent. So C:\Apps\Foo\bin\foo.exe
        // matches key "foo" through the parent.
        for (int depth = 0; depth < 2 && dir != null; depth++, dir = Path.GetDirectoryName(dir))
            if (Normalize(Path.GetFileName(dir)) == key) return true;
        return false;
    }

    // Letters and digits only, lowercased, so that spacing, punctuation and case don't matter.
    public static string Normalize(string s)
        => new(s.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>
    /// Description is empty when the path could not be read.
    /// </summary>
    public sealed record App(string ExeName, string? Path, string Description, bool HasWindow = false);
}
