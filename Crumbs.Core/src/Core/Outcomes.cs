namespace Crumbs.Core;

/// <summary>What closing apps did: who closed, who refused, and what to reopen after.</summary>
public sealed record CloseOutcome(List<string> Closed, List<OwnerApp> Refused, List<ReopenTarget> Reopen);

/// <summary>An app to start again after cleaning; AppCloser sets Shortcut for a browser.</summary>
public sealed record ReopenTarget(string ExePath, bool Shortcut);

/// <summary>What a removal freed and recycled, and whether it all went.</summary>
public sealed record RemoveOutcome(long Freed, List<RecycledEntry> Recycled, bool Ok);

/// <summary>The leftovers of one app that the user ticked.</summary>
public sealed record LeftoverPick(InstalledApp App, IReadOnlyList<Leftover> Items);

/// <summary>One live reading of the processor and memory.</summary>
public sealed class LiveStats
{
    public double CpuPercent { get; set; }
    public ulong MemoryTotal { get; set; }
    public ulong MemoryUsed { get; set; }
    /// <summary>Memory pressure: 1 normal, 2 high, 4 critical (LiveSampler.Pressure).</summary>
    public int PressureLevel { get; set; }
}

/// <summary>Something that can be reclaimed, such as a system file.</summary>
public sealed class ReclaimTarget
{
    public ReclaimKind Kind { get; init; }
    public string Description { get; init; } = "";
    public string Path { get; init; } = "";
}
