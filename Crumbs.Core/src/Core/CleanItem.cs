namespace Crumbs.Core;

/// <summary>
/// One cleanable target. <see cref="Bytes"/> is the single source of truth for size,
/// formatted at the display edge.
/// </summary>
public sealed class CleanItem
{
    /// <summary>
    /// Each construction gets a new Guid, so separately built items never share an id.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();

    public string Name { get; set; } = "";

    /// <summary>
    /// Summed by InUseJunk and CleanupCategory, so a stale value skews both totals. CloseAppMinimum
    /// below is 100 × 1024 × 1024 bytes.
    /// </summary>
    public long Bytes { get; set; }

    /// <summary>The folder(s) to clean.</summary>
    public List<string> Paths { get; set; } = new();

    /// <summary>True = empty the folders in place; false = remove each whole folder.</summary>
    public bool EmptyInPlace { get; set; } = true;

    /// <summary>
    /// How the cleanup removes the item. Null (the default) is the generic path: empty or
    /// delete <see cref="Paths"/>.
    /// </summary>
    public Removal? Removal { get; set; }

    /// <summary>
    /// Number of entries involved when the cleanup empties the item's folder. Null (the default)
    /// means no limit.
    /// </summary>
    public int? Entries { get; set; }

    /// <summary>
    /// The app that owns this junk while it's running, when there is one. Null (the default) is the
    /// ordinary case: no owning app.
    /// </summary>
    public OwnerApp? Owner { get; set; }

    /// <summary>100 MB threshold for offering to close the owning app.</summary>
    public const long CloseAppMinimum = 104_857_600;
}
