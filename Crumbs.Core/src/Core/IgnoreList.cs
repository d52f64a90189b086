namespace Crumbs.Core;

public static class IgnoreList
{
    /// <summary>True if the path is one of the ignored folders or sits inside one — a file a scan
    /// found under a dev folder whose checkout you keep.</summary>
    public static bool Covers(IEnumerable<string> list, string path)
    {
        var p = path.TrimEnd('\\');
        // Matching on the separator keeps C:\dev from covering C:\devtools, and trimming first
        // lets C:\dev\ and C:\dev compare equal.
        return list.Select(i => i.TrimEnd('\\')).Any(i =>
            p.Equals(i, StringComparison.OrdinalIgnoreCase) ||
            p.StartsWith(i + "\\", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Removes ignored items from a cleanup list, in place. Returns whether anything went.</summary>
    public static bool Apply(ScanResult r, IReadOnlyCollection<string> list)
    {
        if (list.Count == 0) return false;
        var removed = 0;
        foreach (var cat in r.Cleanup)
            removed += cat.Items.RemoveAll(i => i.Paths.Any(p => Covers(list, p)));
        r.Cleanup.RemoveAll(c => c.Items.Count == 0);
        return removed > 0;
    }
}
