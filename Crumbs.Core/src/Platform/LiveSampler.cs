using System;
using Crumbs.Core;

namespace Crumbs.Platform;

/// <summary>
/// Samples CPU load and physical memory pressure. CPU is the difference of <c>GetSystemTimes</c>
/// between samples, so the first one reads 0 and every one after is a load over that interval — a poll
/// interval is the natural interval.
/// </summary>
public sealed class LiveSampler
{
    private long lastBusy;
    private long lastTotal;
    private bool primed;

    public LiveStats Sample()
    {
        LiveStats stats = new() { PressureLevel = 1 };

        if (Native.GetSystemTimes(out long idle, out long kernel, out long user))
        {
            long total = kernel + user;          // kernel time INCLUDES idle
            // For example, kernel 600, user 300 and idle 400 give total 900 and busy 500.
            long busy = total - idle;
            // If busy grows by 50 while total grows by 200 since the last sample, the load is 25%.
            // When two samples land in the same tick, total does not grow and CpuPercent keeps its
            // default instead of dividing by zero.
            if (primed && total > lastTotal)
                stats.CpuPercent = Math.Clamp((double)(busy - lastBusy) / (total - lastTotal) * 100, 0, 100);

            lastBusy = busy;
            lastTotal = total;
            primed = true;
        }

        Native.MEMORYSTATUSEX memory = Native.MemoryStatus();
        stats.MemoryTotal = memory.ullTotalPhys;
        stats.MemoryUsed = memory.ullTotalPhys - memory.ullAvailPhys;
        stats.PressureLevel = Pressure(
            memory.dwMemoryLoad,
            memory.ullTotalPageFile - memory.ullAvailPageFile,
            memory.ullTotalPageFile);
        return stats;
    }

    /// <summary>4 when memory is 95% loaded OR 95% of the commit limit is committed, 2 at 85%,
    /// 1 otherwise. Either signal counts — a box with headroom in RAM can still be about to
    /// commit itself to death.</summary>
    internal static int Pressure(uint memoryLoad, ulong committed, ulong commitLimit)
    {
        // A zero commit limit counts as 0% committed, so memory load alone decides. With 17 of 20
        // GB committed, the figure is 85%, which gives level 2.
        double committedPercent = commitLimit > 0 ? (double)committed / commitLimit * 100 : 0;
        if (memoryLoad >= 95 || committedPercent >= 95) return 4;
        if (memoryLoad >= 85 || committedPercent >= 85) return 2;
        return 1;
    }
}
