/*
 * Nodes of a disk-usage tree whose sizes, counts, dates and children are set from inside the
 * assembly. Kind is a bit set, so a folder can also be marked unreadable or incomplete. Path is
 * rebuilt by walking up the parent chain.
 */
namespace Crumbs.Core;

public sealed class SpaceNode
{
    internal SpaceNode(string name, SpaceNode? parent, Kind kind)
    {
        Name = name;
        Parent = parent;
        this.kind = kind;
    }

    [Flags]
    internal enum Kind : byte
    {
        /// <summary>
        /// File is zero, so a node is a file whenever the Folder bit is clear, and flags are tested
        /// by masking.
        /// </summary>
        File       = 0,
        Folder     = 1,
        Link       = 2,
        NoAccess   = 4,
        OtherFiles = 8,
        Incomplete = 16,
    }

    internal Kind kind;
    internal SpaceNode[] children = Array.Empty<SpaceNode>();

    public string Name { get; }
    public SpaceNode? Parent { get; internal set; }

    /// <summary>
    /// An other-files node reports its parent's path, because it stands for several files rather
    /// than one entry.
    /// </summary>
    public string Path => Parent is null ? Name : IsOtherFiles ? Parent.Path : System.IO.Path.Join(Parent.Path, Name);
    public bool IsFolder => (kind & Kind.Folder) != 0;
    public bool IsLink => (kind & Kind.Link) != 0;
    public bool NoAccess => (kind & Kind.NoAccess) != 0;
    public bool IsOtherFiles => (kind & Kind.OtherFiles) != 0;
    public bool Incomplete => (kind & (Kind.NoAccess | Kind.Incomplete)) != 0;

    public long Bytes { get; internal set; }
    public long Items { get; internal set; }
    public DateTime ModifiedUtc { get; internal set; }

    public IReadOnlyList<SpaceNode> Children => children;

    /// <summary>
    /// Gives 0 for the root or a zero-byte parent, so 25 of 100 bytes gives 0.25.
    /// </summary>
    public double ShareOfParent => Parent is { Bytes: > 0 } p ? (double)Bytes / p.Bytes : 0;

    public override string ToString() => Name;
}
