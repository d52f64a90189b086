using System.Collections.Concurrent;
using System.IO.Enumeration;

namespace Crumbs.Platform;

/// <summary>
/// The directory walk under the Space view, large-and-old files and app sizes: one listing per
/// folder through .NET's own enumeration, links (symlinks, junctions) reported but never
/// followed, and sizes counted as the disk stores them - whole clusters.
/// </summary>
internal static class FileWalk
{
    /// <summary>Where the volume can't be asked (or off Windows), files are rounded up to this.</summary>
    private const long DefaultCluster = 4096;

    /// <summary>Cloud placeholders whose data lives online: FILE_ATTRIBUTE_RECALL_ON_OPEN and RECALL_ON_DATA_ACCESS, plus Offline.</summary>
    private const FileAttributes OnlineOnly = FileAttributes.Offline | (FileAttributes)0x40000 | (FileAttributes)0x400000;

    /// <summary>Every entry is listed: hidden and system ones too, since they take space like any other.</summary>
    private static readonly EnumerationOptions Everything = new()
    {
        AttributesToSkip = 0,
        IgnoreInaccessible = false,
        RecurseSubdirectories = false,
        ReturnSpecialDirectories = false,
    };

    /// <summary>One listed file or folder, read from the directory listing itself (an extra call only for a reparse point).</summary>
    public readonly struct Entry
    {
        public string Name { get; init; }
        public FileAttributes Attributes { get; init; }
        public long Length { get; init; }
        public DateTime WriteUtc { get; init; }
        /// <summary>
        /// The later of the last write and the creation: a file copied or downloaded here keeps
        /// its old write time, but it was put here when it was created.
        /// </summary>
        public DateTime ChangedUtc { get; init; }
        public bool IsDirectory { get; init; }
        /// <summary>A symlink or junction (never followed); see <see cref="IsLinkAt"/>.</summary>
        public bool IsLink { get; init; }
        public bool IsOnlineOnly => (Attributes & OnlineOnly) != 0;

        internal static Entry From(ref FileSystemEntry e)
        {
            DateTime write = e.LastWriteTimeUtc.UtcDateTime, created = e.CreationTimeUtc.UtcDateTime;
            FileAttributes attributes = e.Attributes;
            return new Entry
            {
                Name = e.FileName.ToString(),
                Attributes = attributes,
                Length = e.IsDirectory ? 0 : e.Length,
                WriteUtc = write,
                ChangedUtc = created > write ? created : write,
                IsDirectory = e.IsDirectory,
                IsLink = (attributes & FileAttributes.ReparsePoint) != 0 && IsLinkAt(e.ToFullPath()),
            };
        }
    }

    /// <summary>
    /// Whether a reparse point is a link to another place. Off Windows every one is (a symlink);
    /// on Windows only name surrogates are, so a cloud placeholder or a deduplicated or
    /// WOF-compressed file still counts as itself. An unreadable tag counts as a link, so it's
    /// never followed.
    /// </summary>
    private static bool IsLinkAt(string path) =>
        !OperatingSystem.IsWindows() || Native.ReparseTag(path) is not { } tag || (tag & Native.NameSurrogate) != 0;

    /// <summary>
    /// Bytes per cluster on the volume holding <paramref name="path"/>; 4096 where the volume
    /// doesn't say.
    /// </summary>
    public static long ClusterSize(string path)
    {
        if (!OperatingSystem.IsWindows()) return DefaultCluster;
        return Native.ClusterSize(path) is long cluster and > 0 ? cluster : DefaultCluster;
    }

    /// <summary>The entry for one path, not following it if it's a link; null when it doesn't exist or can't be read.</summary>
    public static Entry? Stat(string path)
    {
        try
        {
            FileSystemInfo info = new FileInfo(path);
            if (!info.Exists)
            {
                info = new DirectoryInfo(path);
            }
            if (!info.Exists && info.LinkTarget is null)
            {
                return null;
            }
            DateTime write = info.LastWriteTimeUtc, created = info.CreationTimeUtc;
            bool folder = (info.Attributes & FileAttributes.Directory) != 0;
            return new Entry
            {
                Name = info.Name,
                Attributes = info.Attributes,
                Length = !folder && info is FileInfo file ? file.Length : 0,
                WriteUtc = write,
                ChangedUtc = created > write ? created : write,
                IsDirectory = folder,
                IsLink = (info.Attributes & FileAttributes.ReparsePoint) != 0 && IsLinkAt(path),
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Replaces <paramref name="into"/>'s contents with the folder's entries. False (and an empty
    /// list) when the folder can't be listed: gone, denied, or not a folder.
    /// </summary>
    public static bool List(string dir, List<Entry> into)
    {
        into.Clear();
        try
        {
            var listing = new FileSystemEnumerable<Entry>(dir, static (ref FileSystemEntry e) => Entry.From(ref e), Everything);
            into.AddRange(listing);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException)
        {
            into.Clear();
            return false;
        }
    }

    /// <summary>
    /// What a file takes on disk, in whole clusters. A compressed, sparse or WOF-compressed (a
    /// reparse point that isn't a link) file is asked for its stored size on Windows, so it counts
    /// as what it really takes; every other file is its length rounded up to the cluster.
    /// </summary>
    public static long Allocated(in Entry entry, string dir, long cluster)
    {
        if (entry.IsDirectory || entry.IsLink) return 0;
        long bytes = entry.Length;
        if (OperatingSystem.IsWindows() && (entry.Attributes & (FileAttributes.Compressed | FileAttributes.SparseFile | FileAttributes.ReparsePoint)) != 0
            && Native.CompressedSize(Path.Join(dir, entry.Name)) is { } stored)
        {
            bytes = stored;
        }
        if (cluster <= 0) return bytes;
        return (bytes + cluster - 1) / cluster * cluster;
    }

    /// <summary>
    /// Walks a tree from <paramref name="root"/>: <paramref name="visit"/> is called once per
    /// folder, with a scratch list for its listing, and returns the subfolders to go into next.
    /// Folders are visited in parallel, so visit must be safe to run on several threads. The
    /// first exception (a cancellation included) stops the walk and comes out of the task.
    /// </summary>
    public static async Task Run<T>(T root, Func<T, List<Entry>, IReadOnlyList<T>> visit, CancellationToken ct)
    {
        var work = new ConcurrentStack<T>();
        work.Push(root);
        // Folders queued or being visited; the walk is over when it reaches 0.
        int outstanding = 1;
        bool stop = false;
        // One count per queued folder, plus the wake-ups that let idle workers leave at the end.
        using var ready = new SemaphoreSlim(1);
        int workers = Math.Clamp(Environment.ProcessorCount, 2, 8);

        async Task Worker()
        {
            var entries = new List<Entry>();
            while (true)
            {
                await ready.WaitAsync(ct).ConfigureAwait(false);
                if (Volatile.Read(ref stop) || !work.TryPop(out T? folder))
                {
                    ready.Release(); // pass the wake-up on to the next idle worker
                    return;
                }
                IReadOnlyList<T> next;
                try
                {
                    next = visit(folder!, entries);
                }
                catch
                {
                    Volatile.Write(ref stop, true);
                    ready.Release();
                    throw;
                }
                foreach (T child in next)
                {
                    work.Push(child);
                }
                if (next.Count > 0)
                {
                    ready.Release(next.Count);
                }
                if (Interlocked.Add(ref outstanding, next.Count - 1) == 0)
                {
                    ready.Release(); // all done: wake the idle workers so they leave
                }
            }
        }

        var tasks = new Task[workers];
        for (int i = 0; i < workers; i++)
        {
            tasks[i] = Task.Run(Worker, ct);
        }
        await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    /// <summary>Lets progress through a few times a second, however fast the walk calls it. Safe across threads.</summary>
    public sealed class Throttle
    {
        private const long IntervalMs = 100;
        private long next;

        public bool Due()
        {
            long now = Environment.TickCount64;
            long due = Interlocked.Read(ref next);
            return now >= due && Interlocked.CompareExchange(ref next, now + IntervalMs, due) == due;
        }
    }
}
