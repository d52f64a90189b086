using System.IO;
using System.IO.Enumeration;

namespace Crumbs.Platform;

/// <summary>
/// Byte counts and newest change times for files and folders, walked without following junctions.
/// </summary>
internal static class Disk
{
    /// <summary>The bytes a file or folder holds; a junction counts as nothing, and unreadable parts are skipped.</summary>
    public static long Size(string path)
    {
        try
        {
            FileAttributes attributes = File.GetAttributes(path);
            // Only the path itself is tested here; reparse points further down are skipped by
            // Everything.
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                return 0; // a junction's bytes belong to its target
            return (attributes & FileAttributes.Directory) != 0
                ? new FileSystemEnumerable<long>(path, static (ref FileSystemEntry e) => e.IsDirectory ? 0L : e.Length, Everything) { ShouldIncludePredicate = static (ref FileSystemEntry e) => !e.IsDirectory }.Sum()
                : new FileInfo(path).Length;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return 0; }
    }

    /// <summary>One walk giving both the total bytes and the newest change time, stopping early once anything is newer than <paramref name="stopAfter"/>.</summary>
    public static Walk Inspect(string path, DateTime? stopAfter = null)
    {
        try
        {
            // Attributes reads as -1 when the path does not exist.
            FileInfo information = new(path);
            FileAttributes seen = information.Attributes;
            // a missing path or a junction cannot be walked
            if (seen == (FileAttributes)(-1) || (seen & FileAttributes.ReparsePoint) != 0)
                return new(0, DateTime.MaxValue, false);
            // The later of write and creation time, so a file copied in with an old write time
            // still counts from its creation.
            DateTime newest = Max(information.LastWriteTimeUtc, information.CreationTimeUtc);
            // With no stopAfter the comparison is false, so the walk never stops early.
            if ((seen & FileAttributes.Directory) == 0 || newest > stopAfter)
                return new((seen & FileAttributes.Directory) != 0 ? 0 : information.Length, newest, true);
            // Unlike Everything, an unreadable folder throws and the walk reports incomplete, and
            // reparse points are yielded so they can be seen.
            EnumerationOptions options = new()
            {
                RecurseSubdirectories = true,
                IgnoreInaccessible = false,
                AttributesToSkip = 0
            };
            // Reparse points are never descended into, but they are still yielded and end the walk
            // below.
            FileSystemEnumerable<Entry> found = new(path, static (ref FileSystemEntry e) => new Entry(e.IsDirectory ? 0 : e.Length, Max(e.LastWriteTimeUtc.UtcDateTime, e.CreationTimeUtc.UtcDateTime), (e.Attributes & FileAttributes.ReparsePoint) != 0), options) { ShouldRecursePredicate = static (ref FileSystemEntry e) => (e.Attributes & FileAttributes.ReparsePoint) == 0};
            long bytes = 0;
            foreach (Entry entry in found)
            {
                if (entry.IsLink)
                    return new(bytes, DateTime.MaxValue, false); // a junction inside makes the answer incomplete
                bytes += entry.Length;
                if (entry.TimeUtc > newest) newest = entry.TimeUtc;
                // Stopping early leaves Bytes covering only the entries seen so far.
                if (newest > stopAfter)
                    return new(bytes, newest, true);
            }
            return new(bytes, newest, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // DateTime.MaxValue stands for an unknown time and is later than any cutoff.
            return new(0, DateTime.MaxValue, false);
        }
    }

    private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;

    /// <summary>
    /// Unreadable folders are skipped silently, so Size undercounts rather than failing.
    /// </summary>
    static readonly EnumerationOptions Everything = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint // a junction's target is not this footprint and is not recursed into
    };

    /// <summary>
    /// When Complete is false, NewestUtc is DateTime.MaxValue and Bytes may be partial.
    /// </summary>
    public readonly record struct Walk(long Bytes, DateTime NewestUtc, bool Complete);

    /// <summary>One entry of a walk: its bytes, its newest time and whether it is a junction.</summary>
    readonly record struct Entry(long Length, DateTime TimeUtc, bool IsLink);
}
