namespace Crumbs.Core;

/// <summary>A running app and the junk it's accumulating.</summary>
public sealed record OwnerApp(string Name, string ProcessName, string? ExePath = null);

/// <summary>
/// In-use junk tied to a specific running app — emptied once that app is quit.
/// </summary>
public sealed record InUseJunk(OwnerApp Owner, List<CleanItem> Items)
{
    /// <summary>
    /// Recomputed from Items on every read; an empty list gives 0.
    /// </summary>
    public long Bytes => Items.Sum(i => i.Bytes);
}
