/*
 * Describes duplicate-file findings. Each group treats its first file as the keeper and totals the
 * other files' sizes once, at construction. A result adds these totals across all groups and
 * reports how many files were checked.
 */
using System.Security.Cryptography;

namespace Crumbs.Core;

/// Always keeps `Keep`; offers the rest as removable.
public sealed class DuplicateGroup
{
    public DuplicateGroup(long length, IReadOnlyList<DuplicateFile> files)
    {
        Length = length;
        Files = files;
        Removable = Files.Skip(1).ToList();
        ReclaimableBytes = Removable.Sum(f => f.Bytes);
    }

    public long Length { get; }
    public IReadOnlyList<DuplicateFile> Files { get; }
    /// <summary>
    /// Throws if Files is empty, so a group needs at least one file.
    /// </summary>
    public DuplicateFile Keep => Files[0];
    public IReadOnlyList<DuplicateFile> Removable { get; }
    public long ReclaimableBytes { get; }
}

public sealed class DuplicateResult
{
    public List<DuplicateGroup> Groups { get; init; } = new();
    public long ReclaimableBytes => Groups.Sum(g => g.ReclaimableBytes);
    public int FilesChecked { get; init; }
}

public readonly record struct DuplicateProgress(DuplicateStage Stage, long Done, long Total, string Current);
