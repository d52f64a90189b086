using Crumbs.Core;

namespace Crumbs.Platform;

/// <summary>How app sizes are done - a background walk measuring each install's folder, remembered so it's almost all instant.</summary>
public static class AppSizes
{
    /// <summary>
    /// How long a measured size is trusted before being measured again. The folder's own timestamp is the primary judge - an install
    /// or update changes it, which forces a remeasure - so this is only a backstop for the changes folder timestamps don't see.
    /// </summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

    /// <summary>
    /// Walks one folder measuring how much it takes up - every file by the size the disc really stores (so one NTFS compressed to half
    /// its size counts as half, as the OS counts it too), each folder read once. Entries reached through a link are skipped, so
    /// hardlinks aren't counted twice and a junction is never followed. Null when the folder is gone.
    /// </summary>
    public static long? Measure(string folder, CancellationToken cancel)
    {
        // A root that is itself a junction or link is treated as gone rather than followed.
        if (!Directory.Exists(folder) || Folders.IsReparsePoint(folder)) return null;
        // The cluster size is read once, from the root's volume, and used for every file below it.
        long cluster = FileWalk.ClusterSize(folder);
        var queue = new Stack<string>();
        queue.Push(folder);
        var entries = new List<FileWalk.Entry>();
        long total = 0;
        bool first = true;
        while (queue.Count > 0)
        {
            cancel.ThrowIfCancellationRequested();
            string dir = queue.Pop();
            bool listed = FileWalk.List(dir, entries);
            // Only a failed listing of the root means the folder is gone. A subfolder that can't
            // be listed just adds nothing.
            if (first && !listed) return null; // the folder vanished underneath us
            first = false;
            foreach (FileWalk.Entry entry in entries)
            {
                if (entry.IsLink) continue; // hardlink or unreadable handle: it contributes nothing
                if (entry.IsDirectory)
                {
                    queue.Push(Path.Join(dir, entry.Name)); // joined, so a root (D:\) doesn't double up
                    continue;
                }
                total += FileWalk.Allocated(entry, dir, cluster);
            }
        }
        return total;
    }

    /// <summary>
    /// Decides which apps need measuring - no I/O of its own. An app is measured on its own folder only when it's free: a folder it shares
    /// with other installs (Steam's library, a publisher's folder) is never summed into each of them, because every app in it would
    /// over-read by a whole copy of the library. Returns each app to measure with its folder.
    /// </summary>
    public static List<(InstalledApp App, string Folder)> ToMeasure(IReadOnlyList<InstalledApp> apps)
    {
        LeftoverPlaces places = LeftoverPlaces.Current;
        var own = apps.Select(a => (App: a, Folder: InstalledApps.Folder(a, places)))
                      .Where(x => x.Folder != null).Select(x => (x.App, Folder: x.Folder!)).ToList();
        // Grouped ignoring case, so paths differing only in case count as one folder. Three apps
        // sharing one folder all drop out, and none of them is measured.
        HashSet<string> shared = own.GroupBy(x => x.Folder, StringComparer.OrdinalIgnoreCase)
                                    .Where(g => g.Count() > 1).Select(g => g.Key)
                                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return own.Where(x => !shared.Contains(x.Folder)).ToList();
    }

    /// <summary>Copies in a remembered size for each app that still fits and sets aside the rest - the first, instant pass that makes reopening Apps show sizes at once.</summary>
    public static List<Pending> UseRemembered(IReadOnlyList<(InstalledApp App, string Folder)> work, Cache cache)
    {
        DateTime now = DateTime.UtcNow;
        var pending = new List<Pending>();
        foreach (var (app, folder) in work)
        {
            // A vanished folder gets neither a remembered size nor a place in the background pass.
            if (Stamp(folder) is not { } stampUtc) continue; // gone - no size worth showing and nothing to measure
            if (cache.Fresh(folder, stampUtc, now) is { } bytes) app.MeasuredBytes = bytes;
            else pending.Add(new Pending(app, folder, stampUtc));
        }
        return pending;
    }

    /// <summary>
    /// Measures the given folders and remembers the sizes - the slow second pass, run behind the scenes with the idle priority so no
    /// game hitches, largest apps first and reporting each finish through <paramref name="measured"/> as it lands.
    /// </summary>
    public static void MeasureAll(IReadOnlyList<Pending> work, Cache cache, Action<InstalledApp, long> measured, IEnumerable<string> keep, CancellationToken cancel)
    {
        using (Background.Enter())
        {
            foreach ((InstalledApp app, string folder, DateTime stampUtc) in work.OrderByDescending(x => x.App.EstimatedBytes))
            {
                if (cancel.IsCancellationRequested) break;
                try
                {
                    // Null means the folder vanished. It isn't cached or reported.
                    if (Measure(folder, cancel) is not { } bytes) continue;
                    // The stamp stored is the one read before measuring, not a fresh one. A change
                    // during the walk then leaves the stamp out of step, and the next run measures
                    // again.
                    cache.Put(folder, bytes, stampUtc, DateTime.UtcNow);
                    measured(app, bytes);
                }
                catch (OperationCanceledException) { break; } // cancelled - stop digging and leave what's learned
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { ErrorLog.Write(ex); }
            }
            // This runs even after a cancel or break, so every size learned so far is written.
            cache.Save(keep);
        }
    }

    /// <summary>A folder's timestamp, or null when it doesn't exist.</summary>
    private static DateTime? Stamp(string folder)
    {
        try { return !Directory.Exists(folder) ? null : Directory.GetLastWriteTimeUtc(folder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    /// <summary>One app to measure in the background - its folder, and the folder's timestamp when it was checked.</summary>
    public sealed record Pending(InstalledApp App, string Folder, DateTime StampUtc);

    /// <summary>
    /// What folders measured to last time, remembered across runs in app-sizes.json. A folder's last-write timestamp forces a
    /// remeasure when the tree changes; <see cref="MaxAge"/> is the backstop for what timestamps don't see (changes deeper in the
    /// tree, or somewhere a filesystem doesn't propagate them to the folder).
    /// </summary>
    public sealed class Cache
    {
        /// <summary>folder path → its measured size and when</summary>
        public Dictionary<string, Entry> Entries { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        private readonly object gate = new();
        private string? file;

        /// <summary>The remembered size for <paramref name="folder"/> while it still describes the tree: measured when the folder looked like this, and recently enough.</summary>
        public long? Fresh(string folder, DateTime stampUtc, DateTime nowUtc)
        {
            // Put and Save take the same lock, so a background measure can't change Entries
            // mid-lookup.
            lock (gate)
            {
                // Trusted only if the folder's timestamp is exactly what it was when measured, and
                // the measurement is under MaxAge old. An entry measured later than now, after the
                // clock went back, is never trusted. For example, measured 3 days ago with the
                // same stamp it is used; at 8 days it is measured again.
                if (Entries.TryGetValue(folder, out Entry? e) && e.StampUtc == stampUtc
                    && nowUtc - e.MeasuredUtc < MaxAge && nowUtc >= e.MeasuredUtc) return e.Bytes;
            }
            return null;
        }

        public void Put(string folder, long bytes, DateTime stampUtc, DateTime nowUtc)
        {
            lock (gate) Entries[folder] = new Entry(bytes, stampUtc, nowUtc);
        }

        public static Cache Load(string? path = null)
        {
            path ??= Path.Combine(AppPaths.Data, "app-sizes.json");
            try
            {
                var c = File.Exists(path) ? System.Text.Json.JsonSerializer.Deserialize<Cache>(File.ReadAllText(path)) ?? new Cache() : new Cache();
                // The deserialized dictionary doesn't carry the case-insensitive comparer, so it's
                // rebuilt here to keep lookups matching the rest of the class.
                c.Entries = new(c.Entries, StringComparer.OrdinalIgnoreCase);
                c.file = path;
                return c;
            }
            catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
            {
                // The file path is kept, so the next Save overwrites the bad file.
                return new Cache { file = path }; // the file is bad - measure afresh and it's rewritten clean
            }
        }

        /// <summary>Writes it, first dropping every folder not in <paramref name="keep"/> so an uninstalled app's row isn't carried on.</summary>
        public void Save(IEnumerable<string>? keep = null)
        {
            // A cache that didn't come from Load has no file, and it is never written.
            string? path = file;
            if (path == null) return;
            lock (gate)
            {
                if (keep != null)
                {
                    // A HashSet passed in is used as it stands, with its own comparer.
                    var wanted = keep as HashSet<string> ?? keep.ToHashSet(StringComparer.OrdinalIgnoreCase);
                    // Copied to a list first, because a dictionary can't be changed while its keys
                    // are being enumerated.
                    List<string> unwanted = Entries.Keys.Where(k => !wanted.Contains(k)).ToList();
                    foreach (string k in unwanted) Entries.Remove(k);
                }
                Store.SaveTo(path, this, onChanged: null);
            }
        }

        /// <summary>One folder's measured size and the state it was measured in.</summary>
        public sealed record Entry(long Bytes, DateTime StampUtc, DateTime MeasuredUtc);
    }
}
