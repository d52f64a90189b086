namespace Crumbs.Core;

/// <summary>
/// One point-in-time read of machine state worth diagnosing. <see cref="BootTime"/> is
/// null when it couldn't be determined.
/// </summary>
public sealed class SystemSnapshot
{
    public ulong RamBytes { get; set; }

    public string Model { get; set; } = "";

    public string CpuName { get; set; } = "";

    public int Cores { get; set; } = 1;

    public DateTime? BootTime { get; set; }

    public ulong PagefileUsed { get; set; }

    public long DiskFree { get; set; }

    public long DiskTotal { get; set; }

    public long AppsBytes { get; set; }

    /// <summary>
    /// Subtracts from local now, so BootTime must be local time. An unknown boot time reads as zero
    /// uptime.
    /// </summary>
    public TimeSpan Uptime => BootTime is { } boot ? DateTime.Now - boot : TimeSpan.Zero;
}
