namespace Crumbs.Core;

/// <summary>Result of one full scan.</summary>
public sealed class ScanResult
{
    public SystemSnapshot Snapshot { get; set; } = new();
    public List<ProcessGroup> Processes { get; set; } = [];
    public List<MemoryEvent> MemoryEvents { get; set; } = [];
    public List<AppEvent> AppEvents { get; set; } = [];
    public List<StartupItem> Startup { get; set; } = [];
    public List<CleanupCategory> Cleanup { get; set; } = [];
    public List<Finding> Findings { get; set; } = [];
    public int CrashCount { get; set; }
    public int UnexpectedShutdowns { get; set; }

    /// <summary>False when the machine readings (memory and system drive) did not come back.</summary>
    public bool Complete => Snapshot.RamBytes > 0 && Snapshot.DiskTotal > 0;

    /// <summary>
    /// Penalties are added up and subtracted from 100, with a floor of 5. For example, penalties of
    /// 40, 30 and 50 give 100 - 120 = -20, which shows as 5.
    /// </summary>
    public int Score => Math.Max(5, 100 - Findings.Sum(f => f.ScorePenalty));

    /// <summary>Items selected by default that no open app owns.</summary>
    public IEnumerable<CleanItem> DefaultItems =>
        Cleanup.Where(c => c.SelectedByDefault).SelectMany(c => c.Items).Where(i => i.Owner == null);

    /// <summary>Default-selected junk owned by an open app, grouped by app, biggest first,
    /// only where an app holds 100 MB or more.</summary>
    public IEnumerable<InUseJunk> InUse =>
        Cleanup
            .Where(c => c.SelectedByDefault)
            .SelectMany(c => c.Items)
            .Where(i => i.Owner != null)
            .GroupBy(i => i.Owner!.ProcessName, StringComparer.OrdinalIgnoreCase)
            .Select(g => new InUseJunk(g.First().Owner!, g.ToList()))
            .Where(j => j.Bytes >= CleanItem.CloseAppMinimum)
            .OrderByDescending(j => j.Bytes);

    /// <summary>
    /// Counts only DefaultItems, so junk held by an open app is left out of this total.
    /// </summary>
    public long DefaultCleanBytes => DefaultItems.Sum(i => i.Bytes);
}
