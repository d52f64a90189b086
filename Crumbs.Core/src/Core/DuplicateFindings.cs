/*
 * File records from scans, where Name is the last segment of Path.
 */
using System.IO;

namespace Crumbs.Core;

public sealed record LargeOldFile(string Path, long Bytes, DateTime ChangedUtc, bool IsLarge, bool IsOld)
{
    public string Name => System.IO.Path.GetFileName(Path);
}

public sealed record DuplicateFile(string Path, long Bytes, DateTime ModifiedUtc)
{
    public string Name => System.IO.Path.GetFileName(Path);
}
