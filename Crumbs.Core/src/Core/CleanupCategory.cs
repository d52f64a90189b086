namespace Crumbs.Core;

/// <summary>
/// A cleanup category and the items it holds.
/// </summary>
public sealed class CleanupCategory
{
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    public string Summary { get; set; } = "";

    /// <summary>Icon glyph key; the host maps it to an SVG.</summary>
    public string Icon { get; set; } = "";

    public bool SelectedByDefault { get; set; }

    public List<CleanItem> Items { get; set; } = new();

    /// <summary>
    /// Recomputed from Items on every read; a category with no items reports 0 bytes.
    /// </summary>
    public long Bytes => Items.Sum(i => i.Bytes);

    /// <summary>
    /// The share of Bytes that no open app holds, so it can go now; 0 for a category of 0 bytes.
    /// </summary>
    public double Fraction => Bytes > 0 ? (double)Items.Where(i => i.Owner == null).Sum(i => i.Bytes) / Bytes : 0;
}
