namespace Crumbs.Platform;

/// <summary>
/// Processor time spent by the tools Crumbs starts for its work (winget, powercfg...), which the
/// app's own process time doesn't include. Each tool's run adds its total once it has exited.
/// </summary>
public static class HelperTools
{
    private static long ticks;

    /// <summary>All helper tools' processor time so far in this run.</summary>
    public static TimeSpan Cpu => TimeSpan.FromTicks(Interlocked.Read(ref ticks));

    public static void Add(TimeSpan cpu) => Interlocked.Add(ref ticks, cpu.Ticks);
}
