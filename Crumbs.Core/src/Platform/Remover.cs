using System.Runtime.InteropServices;
using Crumbs.Core;

namespace Crumbs.Platform;

/// <summary>Deletes temporary files, using the Recycle Bin when asked.</summary>
internal static class Remover
{
    /// <summary>
    /// These are the shell's file-operation and empty-bin flag values, passed unchanged to
    /// SHFileOperation and SHEmptyRecycleBin.
    /// </summary>
    private const uint FO_DELETE = 0x0003;
    private const ushort FOF_SILENT = 0x0004;
    private const ushort FOF_NOCONFIRMATION = 0x0010;
    private const ushort FOF_ALLOWUNDO = 0x0040;
    private const ushort FOF_NOERRORUI = 0x0400;
    private const ushort FOF_WANTNUKEWARNING = 0x4000;
    private const uint SHERB_NOCONFIRMATION = 0x0001;
    private const uint SHERB_NOPROGRESSUI = 0x0002;
    private const uint SHERB_NOSOUND = 0x0004;

    /// <summary>
    /// IsDeviceBackup accepts a folder if any one of these files is inside it.
    /// </summary>
    internal static readonly string[] BackupFiles = ["Info.plist", "Manifest.plist", "Manifest.db", "Status.plist"];

    /// <summary>Removes an item's paths.</summary>
    public static RemoveOutcome Remove(CleanItem item, bool toRecycleBin)
    {
        // Never delete the Firefox history database: clear it in place,
        // keeping the rest of the profile intact.
        if (item.Removal == Removal.EditDatabase)
        {
            // These items are cleared in place and never removed, so no bytes count as freed. Ok
            // needs at least one path and every clear to succeed, so an item with no paths reports
            // failure.
            var results = item.Paths.Select(FirefoxHistory.Clear).ToList();
            return new RemoveOutcome(0, [], results.Count > 0 && results.All(ok => ok));
        }

        long freed = 0;
        var removed = true;
        var recycled = new List<RecycledEntry>();
        // Either the caller or the item itself can ask for the Recycle Bin; Delete is used only
        // when neither does.
        var recycle = toRecycleBin || item.Removal == Removal.Recycle;

        foreach (var path in item.Paths)
        {
            // A refused path makes the whole outcome not Ok, but the item's other paths are still
            // processed.
            if (!SafePaths.MayRemove(path, item))
            {
                removed = false;
                continue;
            }

            // An item that empties a folder never deletes the folder itself.
            List<string> targets =
                item.EmptyInPlace && Directory.Exists(path)
                    ? Children(path)
                    : File.Exists(path) || Directory.Exists(path) ? [path] : [];

            // targets holds the folder's children for EmptyInPlace items, otherwise the path
            // itself if it exists, or nothing if it has vanished. Both branches treat an empty
            // list as success.
            if (recycle)
            {
                // Each item path gets its own shell operation; freed bytes and the bin entries
                // come back from Recycle.
                var gone = Recycle(targets);
                freed += gone.Bytes;
                recycled.AddRange(gone.Entries);
                removed &= gone.Ok;
                continue;
            }

            foreach (var target in targets)
            {
                var (bytes, ok) = Delete(target);
                freed += bytes;
                removed &= ok;
            }
        }

        return new RemoveOutcome(freed, recycled, removed);
    }

    /// <summary>
    /// Sends items that were measured earlier to the Recycle Bin, saying where
    /// each one went. Only paths that pass the check for their kind are touched.
    /// </summary>
    internal static RemoveOutcome RecyclePicked(IReadOnlyList<string> paths, PickedKind kind)
    {
        // Each kind has its own gate, and an unknown kind refuses every path.
        var safe = paths.Where(path => kind switch
        {
            PickedKind.SpaceItem => SpaceRules.CanMoveToRecycleBin(path),
            PickedKind.DeviceBackup => IsDeviceBackup(path),
            PickedKind.TidyItem => TidySuggestions.MayRecycle(path),
            _ => false,
        }).ToList();

        // With nothing passing, Ok is true only when no paths were given; two paths that are both
        // refused give Ok false.
        if (safe.Count == 0) return new RemoveOutcome(0, [], paths.Count == 0);

        var gone = Recycle(safe);
        // Ok also needs every path to have passed: 3 given and 2 safe and recycled is still not
        // Ok.
        return new RemoveOutcome(gone.Bytes, gone.Entries, gone.Ok && safe.Count == paths.Count);
    }

    /// <summary>Sends paths the caller has already checked to the Recycle Bin.</summary>
    internal static RemoveOutcome RecycleChecked(List<string> paths)
    {
        // An empty list succeeds without calling the shell.
        if (paths.Count == 0) return new RemoveOutcome(0, [], Ok: true);
        var gone = Recycle(paths);
        return new RemoveOutcome(gone.Bytes, gone.Entries, gone.Ok);
    }

    /// <summary>
    /// Sends paths to the Recycle Bin through one elevated helper, reporting
    /// what was freed and where each path went.
    /// </summary>
    internal static RemoveOutcome RecycleAsAdmin(List<string> paths, out bool declined)
    {
        declined = false;
        if (paths.Count == 0) return new RemoveOutcome(0, [], Ok: true);

        // Sizes are measured before the helper runs, because afterwards the paths are gone.
        // Distinct keeps ToDictionary from rejecting paths that differ only in case.
        var sizes = paths.Distinct(StringComparer.OrdinalIgnoreCase)
                         .ToDictionary(path => path, Size, StringComparer.OrdinalIgnoreCase);
        var started = DateTime.UtcNow.AddSeconds(-5);

        // The helper's return value is not used; success is judged by which paths no longer exist
        // afterwards, and declined comes straight from Elevated.
        Elevated.RecycleAsAdmin(sizes.Keys.ToArray(), out declined);

        // Every vanished path counts toward the freed bytes, but only those found in a bin get a
        // RecycledEntry.
        var left = sizes.Keys.Where(path => !File.Exists(path) && !Directory.Exists(path)).ToList();
        var entries = Locate(left, started);
        var recycled = left.Where(entries.ContainsKey)
                           .Select(path => new RecycledEntry(path, entries[path].Recycled, entries[path].Info))
                           .ToList();

        // Ok holds only when every distinct path is gone.
        return new RemoveOutcome(left.Sum(path => sizes[path]), recycled, left.Count == sizes.Count);
    }

    /// <summary>Is this one of the device's own backup folders?</summary>
    /// <remarks>
    /// Checks the shape as well as the location: an interrupted backup has not
    /// always gone as far as its Manifest, so any one of the files a backup
    /// writes will do. A folder with none of them is not deleted.
    /// </remarks>
    internal static bool IsDeviceBackup(string path)
    {
        try
        {
            // Trailing backslashes are trimmed so the parent matches the trimmed locations; a
            // folder that is a link is refused outright.
            var full = Path.GetFullPath(path).TrimEnd('\\');
            if (!Directory.Exists(full) || Folders.IsReparsePoint(full)) return false;

            // The folder must sit directly inside a backup location, not deeper.
            var parent = Path.GetDirectoryName(full);
            if (parent is null
                || !MobileDeviceBackups.Locations().Any(location => location.TrimEnd('\\')
                           .Equals(parent, StringComparison.OrdinalIgnoreCase)))
                return false;

            return BackupFiles.Any(file => File.Exists(Path.Combine(full, file)));
        }
        catch (Exception exception) when (exception is ArgumentException or IOException
                                                     or UnauthorizedAccessException
                                                     or NotSupportedException)
        {
            // A malformed or unreadable path counts as not a backup.
            return false;
        }
    }

    /// <summary>
    /// Lists a folder's direct entries, or an empty list when the folder cannot be read, which
    /// callers treat as nothing to remove.
    /// </summary>
    private static List<string> Children(string dir)
    {
        try { return Directory.EnumerateFileSystemEntries(dir).ToList(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>Deletes a path for good, reporting how much it freed.</summary>
    internal static (long Bytes, bool Ok) Delete(string path)
    {
        try
        {
            // A missing path throws here and lands in the not-found catches below, which report
            // success with zero bytes.
            var attributes = File.GetAttributes(path);

            // Links are unlinked, never followed.
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                // Deleting the link entry leaves its target untouched, and no bytes are claimed
                // for it.
                if ((attributes & FileAttributes.Directory) != 0) Directory.Delete(path);
                else File.Delete(path);

                return (0, Ok: true);
            }

            if ((attributes & FileAttributes.Directory) == 0)
            {
                var length = new FileInfo(path).Length;
                // Read-only is cleared first because File.Delete refuses a read-only file.
                if ((attributes & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);

                File.Delete(path);
                return (length, Ok: true);
            }

            // Children are deleted depth first and their freed bytes summed.
            long freed = 0;
            var ok = true;
            foreach (var child in Children(path))
            {
                var (bytes, childOk) = Delete(child);
                freed += bytes;
                ok &= childOk;
            }

            // The folder goes only when every child went; otherwise it stays, and the bytes
            // already freed are reported with Ok false.
            if (ok) Directory.Delete(path);

            return (freed, ok);
        }
        catch (FileNotFoundException) { return (0, Ok: true); }
        catch (DirectoryNotFoundException) { return (0, Ok: true); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return (0, Ok: false); }
    }

    /// <summary>What a path is worth: a file's length, or the total of the files under a folder.</summary>
    internal static long Size(string path)
    {
        try
        {
            var attributes = File.GetAttributes(path);

            // A link is worth nothing, exactly as Delete says: nothing is given
            // back for removing a link. Counting it would double-count what
            // other entries hold.
            if ((attributes & FileAttributes.ReparsePoint) != 0) return 0;

            // A folder's size sums files at any depth, skipping links and unreadable folders; for
            // example, files of 10 and 20 bytes plus a link give 30.
            return (attributes & FileAttributes.Directory) == 0
                ? new FileInfo(path).Length
                : new DirectoryInfo(path).EnumerateFiles("*", new EnumerationOptions
                        { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint })
                    .Sum(file => file.Length);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return 0; }
    }

    private static (long Bytes, List<RecycledEntry> Entries, bool Ok) Recycle(List<string> targets)
    {
        // An empty list succeeds without calling the shell.
        if (targets.Count == 0) return (0, [], Ok: true);

        // Sizes are taken before the shell moves anything, and the targets must differ beyond case
        // for ToDictionary to accept them.
        var sizes = targets.ToDictionary(t => t, Size, StringComparer.OrdinalIgnoreCase);
        var started = DateTime.UtcNow.AddSeconds(-5);

        // pFrom is a list of paths separated by NUL characters and ended by a double NUL, as the
        // shell expects. The flags recycle silently, with no prompts or error dialogs.
        var operation = new SHFILEOPSTRUCT
        {
            wFunc = FO_DELETE,
            pFrom = string.Join('\0', targets) + "\0\0",
            fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT
                   | FOF_NOERRORUI | FOF_WANTNUKEWARNING
        };

        // A nonzero result that was not aborted leads to one retry, after a short wait, of
        // whatever still exists.
        if (SHFileOperation(ref operation) != 0 && !operation.fAnyOperationsAborted)
        {
            // Explorer can hold a handle on a thumbnail or cache file; a moment
            // lets the handle go. Only what is still there is retried.
            var retry = targets.Where(t => File.Exists(t) || Directory.Exists(t)).ToList();
            if (retry is { Count: > 0 })
            {
                Thread.Sleep(400);
                operation.pFrom = string.Join('\0', retry) + "\0\0";
                // The abort flag is reset so the retry reports its own state; the retry's result
                // is ignored, as the outcome is read from the disk below.
                operation.fAnyOperationsAborted = false;
                SHFileOperation(ref operation);
            }
        }

        // A target counts as recycled once it no longer exists, and Ok needs every target gone.
        var left = targets.Where(t => !File.Exists(t) && !Directory.Exists(t)).ToList();
        var entries = Locate(left, started);

        var recycled = left.Where(entries.ContainsKey)
                           .Select(t => new RecycledEntry(t, entries[t].Recycled, entries[t].Info)).ToList();
        return (left.Sum(t => sizes[t]), recycled, left.Count == targets.Count);
    }

    /// <summary>
    /// Follows the shell's SHFILEOPSTRUCT layout field by field with Unicode strings, so the order
    /// of the fields must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public nint hNameMappings;
        public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

    /// <summary>This account's Recycle Bin folder on the path's drive, or null when it cannot be told.</summary>
    private static string? BinFor(string path)
    {
        // The bin folder is named by the account's SID under the drive root, for example the C:
        // root, then $Recycle.Bin, then the SID.
        var user = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value;
        var drive = Path.GetPathRoot(path);
        return user is null || drive is null ? null : Path.Combine(drive, "$Recycle.Bin", user);
    }

    /// <summary>
    /// Finds where Recycle moved the wanted paths by reading the $I files written
    /// since the given time, so one pass of each bin serves many paths.
    /// </summary>
    private static Dictionary<string, (string Recycled, string Info)> Locate(List<string> paths, DateTime sinceUtc)
    {
        var found = new Dictionary<string, (string Recycled, string Info)>(StringComparer.OrdinalIgnoreCase);
        // Each distinct bin is read once, however many paths share its drive.
        foreach (var bin in paths.Select(BinFor).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // A bin that is missing or unreadable is skipped, leaving its paths unlocated.
            try
            {
                foreach (var file in new DirectoryInfo(bin).EnumerateFiles("$I*")
                                                           .Where(f => f.LastWriteTimeUtc >= sinceUtc))
                {
                    if (RecycleBin.Parse(File.ReadAllBytes(file.FullName)) is not { } info) continue;

                    var recycled = Path.Combine(bin, "$R" + file.Name[2..]);
                    found[info.OriginalPath.TrimEnd('\\')] = (recycled, file.FullName);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }

        // Only paths that were found are returned, keyed as the caller wrote them.
        return paths.Where(p => found.ContainsKey(p.TrimEnd('\\')))
                    .ToDictionary(p => p, p => found[p.TrimEnd('\\')], StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Empties the Recycle Bin entries among the items, returning how much was freed.
    /// </summary>
    public static long EmptyRecycleBin(IReadOnlyList<CleanItem> items)
    {
        // The shell empties the whole bin only when every trashed entry matches some item's paths,
        // ignoring case; on success the items' byte totals are reported, and on failure nothing
        // is.
        var trashed = RecycleBin.Items();
        if (trashed.Count > 0 && trashed.All(a => items.Any(i =>
                i.Paths.SequenceEqual(a.Paths, StringComparer.OrdinalIgnoreCase))))
        {
            // Everything trashed belongs to the items, so the shell's own API
            // empties the whole Bin.
            return SHEmptyRecycleBin(nint.Zero, null,
                SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND) == 0
                ? items.Sum(i => i.Bytes) : 0;
        }

        // Otherwise each $R entry is deleted by hand.
        long freed = 0;

        foreach (var item in items)
        {
            foreach (var path in item.Paths)
            {
                var bin = BinFor(path);
                // Only paths directly inside this account's bin on their own drive are touched.
                if (bin is null || !Path.GetDirectoryName(path)!.Equals(bin, StringComparison.OrdinalIgnoreCase)) continue;

                // Only $R entries (the contents) are deleted; the matching $I goes after.
                var name = Path.GetFileName(path);
                if (!name.StartsWith("$R", StringComparison.Ordinal) || !Delete(path).Ok) continue;

                try { File.Delete(Path.Combine(bin, "$I" + name[2..])); }
                catch (IOException) { } // Leftover metadata takes no space to speak of.
                freed += item.Bytes;
            }
        }

        return freed;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(nint hwnd, string? root, uint flags);

    /// <summary>Puts recycled entries back where they came from, as the shell's undo does.</summary>
    public static (int Restored, int StillPresent, int Failed) Restore(IEnumerable<RecycledEntry> entries)
    {
        var restored = 0;
        var stillPresent = 0;
        var failed = 0;

        foreach (var entry in entries)
        {
            // An original path that exists again is left alone and counted, so nothing already
            // there is overwritten.
            if (File.Exists(entry.OriginalPath) || Directory.Exists(entry.OriginalPath))
            {
                stillPresent++;
                continue;
            }

            try
            {
                // The parent folder is recreated in case it was removed after the recycle.
                Directory.CreateDirectory(Path.GetDirectoryName(entry.OriginalPath)!);
                // Folder entries and file entries need different move calls.
                if (Directory.Exists(entry.RecycledPath)) Directory.Move(entry.RecycledPath, entry.OriginalPath);
                else File.Move(entry.RecycledPath, entry.OriginalPath);

                try { File.Delete(entry.InfoPath); }
                catch (IOException) { } // The file is back; leftover metadata is harmless.
                restored++;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The Recycle Bin may have been emptied since these entries were taken.
                failed++;
            }
        }

        return (restored, stillPresent, failed);
    }
}
