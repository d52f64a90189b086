using System.Buffers.Binary;
using Crumbs.Core;

namespace Crumbs.Platform;

/// <summary>
/// Reads the Recycle Bin's $I index files for the ORIGINAL PATH, size and DELETE DATE of each
/// parked file.  Each $I file has a $R twin that holds the content.
/// </summary>
internal static class RecycleBin
{
    public readonly record struct Info(string OriginalPath, long Size, DateTime DeletedUtc);

    public static Info? Parse(ReadOnlySpan<byte> b)
    {
        // The 24-byte fixed head holds version, size and delete FILETIME at offsets 0, 8 and 16.
        if (b.Length < 24) return null;
        long header = BinaryPrimitives.ReadInt64LittleEndian(b);
        long size   = BinaryPrimitives.ReadInt64LittleEndian(b[8..]);
        long ft     = BinaryPrimitives.ReadInt64LittleEndian(b[16..]);

        ReadOnlySpan<byte> path;
        if (header == 1)
            // Version 1 holds a fixed 520-byte path field; anything beyond it is ignored.
            path = b.Slice(24, Math.Min(b.Length, 24 + 520) - 24);
        else if (header == 2)
        {
            if (b.Length < 28) return null;
            // Version 2 stores a UTF-16 char count at 24 with the path from 28. The 32768 cap
            // keeps 28 + chars * 2 inside int.
            int chars = BinaryPrimitives.ReadInt32LittleEndian(b[24..]);
            if (chars <= 0 || chars > 32768 || 28 + chars * 2 > b.Length) return null;  // an unsane length is a corrupt record
            path = b.Slice(28, chars * 2);
        }
        else return null;   // not an index version this reader knows

        // Masking drops an odd trailing byte, e.g. 77 to 76, so only whole UTF-16 units are
        // decoded.
        string text = System.Text.Encoding.Unicode.GetString(path[..(path.Length & ~1)]);
        int nul = text.IndexOf('\0');
        // The path ends at the first NUL, because a version 1 field is padded out to its fixed
        // width.
        if (nul >= 0) text = text[..nul];
        if (text.Length == 0 || size < 0) return null;

        DateTime when;
        // A zero or negative time becomes DateTime.MinValue instead of failing the row.
        try { when = ft > 0 ? DateTime.FromFileTimeUtc(ft) : DateTime.MinValue; }
        catch (ArgumentOutOfRangeException) { when = DateTime.MinValue; }   // a forged 100-ns count outside the calendar is junk, not a row to hide
        return new Info(text, size, when);
    }

    /// <summary>The current user's own bin on every fixed drive.  Other users' bins hold other
    /// people's files and are left alone.</summary>
    public static List<CleanItem> Items()
    {
        var items = new List<CleanItem>();
        var sid = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value;
        if (sid == null) return items;

        foreach (var drive in System.IO.DriveInfo.GetDrives())
        {
            try
            {
                if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
                var bin = Path.Combine(drive.RootDirectory.FullName, "$Recycle.Bin", sid);
                // A reparse point is skipped so enumeration never follows a link out of the bin.
                if (!Directory.Exists(bin) || Folders.IsReparsePoint(bin)) continue;

                foreach (var idxPath in Directory.EnumerateFiles(bin, "$I*"))
                {
                    // An index row is a few hundred bytes; a far larger file at a $I name is
                    // foreign (another tool's files) and is skipped without being read.
                    var raw = ReadSmall(idxPath);
                    if (raw == null) continue;
                    if (Parse(raw) is not { } rec) continue;

                    // The content name is "$R" plus the index name minus its first two chars:
                    // $IAB12.txt becomes $RAB12.txt.
                    var body = Path.Combine(bin, "$R" + Path.GetFileName(idxPath)[2..]);
                    if (!File.Exists(body) && !Directory.Exists(body)) continue;   // index without content: nothing to free

                    // The trailing backslash is trimmed so a deleted folder gets its own name. If
                    // no name part remains, the full original path is shown.
                    var caption = Path.GetFileName(rec.OriginalPath.TrimEnd('\\'));
                    items.Add(new CleanItem
                    {
                        Name = caption.Length > 0 ? caption : rec.OriginalPath,
                        Paths = [body],
                        Bytes = rec.Size,
                        Removal = Removal.Delete,
                        EmptyInPlace = false    // the empty folder belongs to the OS, not us
                    });
                }
            }
            // A drive going away, or a folder we cannot read mid-enumeration: the other drives
            // are still correct, and a lost drive is just not listed.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return items;
    }

    /// <summary>File size first, so an oversized file at a $I name is never read.</summary>
    private static byte[]? ReadSmall(string path)
    {
        try
        {
            var len = new FileInfo(path).Length;
            // 70000 bytes covers the largest version 2 record, 28 + 32768 * 2 = 65564. An empty
            // file is also rejected.
            return len > 0 && len <= 70000 ? File.ReadAllBytes(path) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }
}
