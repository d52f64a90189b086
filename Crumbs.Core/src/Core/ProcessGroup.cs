namespace Crumbs.Core;

/// <summary>
/// The processes of one app. <see cref="Cpu"/> and <see cref="MemoryBytes"/> are totals across the group.
/// </summary>
public sealed class ProcessGroup
{
    /// <summary>Identical to <see cref="Name"/>.</summary>
    public string Id => Name;

    /// <summary>
    /// Also serves as Id, so two groups with the same name share one identity.
    /// </summary>
    public string Name { get; set; } = "";

    public List<int> Pids { get; set; } = new();

    public double Cpu { get; set; }

    public ulong MemoryBytes { get; set; }

    public int Count { get; set; }

    public bool IsSystem { get; set; }

    public string? ExePath { get; set; }

    public bool HasWindow { get; set; }
}
