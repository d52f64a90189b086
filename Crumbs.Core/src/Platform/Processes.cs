using System.Diagnostics;
using System.Runtime.InteropServices;
using Crumbs.Core;

namespace Crumbs.Platform;

/// <summary>
/// What is running and how hard.  This is the data the Processes view and the bloat-cleaner's
/// candidate gathering both start from.  CPU comes from two GetProcessTimes reads taken a sample
/// interval apart.  Handles are opened with QUERY_LIMITED_INFORMATION rights only.
/// </summary>
internal static class Processes
{
    /// <summary>A process with a main window that has stopped responding.</summary>
    public static bool IsHung(Process p) => p.MainWindowHandle != 0 && !p.Responding;

    /// <summary>
    /// Takes two CPU samples <paramref name="sampleMs"/> apart and reads private working sets.
    /// Processes are grouped by app name, and the groups come back heaviest memory first.
    /// </summary>
    public static List<ProcessGroup> Sample(int sampleMs = 1000)
    {
        var probes = new List<Probe>();

        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                // Pid 0 is the System Idle Process on Windows; it gets no probe and never shows in
                // any group.
                if (p.Id == 0) continue;
                var pr = new Probe { Pid = p.Id, ExeName = SafeName(p) };

                // Working set first, the GetProcesses direct field (what Windows reports now),
                // so that a process we then can't open still counts as itself.
                try { pr.Memory = (ulong)p.WorkingSet64; }
                catch (InvalidOperationException) { /* exited between the two calls */ }

                // Pids up to 4 are never opened. Such a probe keeps a zero handle, so it gets no
                // path and no CPU, and it keeps the WorkingSet64 figure.
                pr.Handle = p.Id > 4 ? Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, (uint)p.Id) : 0;
                if (pr.Handle != 0)
                {
                    pr.Path = Native.ImagePath(pr.Handle);
                    // The first CPU read happens as each process is opened, before the sleep.
                    // Early probes therefore span slightly more than the measured wall time.
                    pr.Cpu0 = CpuTime(pr.Handle);
                }
                probes.Add(pr);
            }
        }

        var interval = System.Diagnostics.Stopwatch.StartNew();
        Thread.Sleep(sampleMs);
        // Stopwatch ticks and GetProcessTimes values are both 100-ns units, so the ratio at the
        // CPU step needs no conversion.
        var wall = (double)interval.Elapsed.Ticks;
        var cores = System.Environment.ProcessorCount;

        // Handles stay open across the sleep so the second read reaches the same process object,
        // even if its pid is reused meanwhile.
        try
        {
            foreach (var pr in probes.Where(p => p.Handle != 0))
            {
                pr.Cpu1 = CpuTime(pr.Handle);
                // This overwrites only on a successful query; otherwise the earlier WorkingSet64
                // value stands.
                if (PrivateWorkingSet(pr.Handle) is { } ws) pr.Memory = ws;
            }
        }
        finally
        {
            // The finally closes every opened handle even if a read throws partway through.
            foreach (var pr in probes.Where(p => p.Handle != 0))
                Native.CloseHandle(pr.Handle);
        }

        var withWindows = Native.ProcessesWithWindows();
        var sysroot = Folders.Windows;

        // Grouping is by app name.  A process whose path could not be read borrows the path of a
        // same-named process that has one, and otherwise falls back to a copy in System32.
        var byExeName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first path seen for a name; later same-named processes do not replace
        // it.
        foreach (var pr in probes)
            if (pr.Path != null) byExeName.TryAdd(pr.ExeName, pr.Path);

        var groups = new Dictionary<string, ProcessGroup>(StringComparer.OrdinalIgnoreCase);
        foreach (var pr in probes)
        {
            var exe = pr.Path ?? byExeName.GetValueOrDefault(pr.ExeName) ?? SystemCopy(pr.ExeName);
            var name = AppNames.ForProcess(exe, pr.ExeName);
            // A new group starts as SYSTEM. A group whose processes have no readable path never
            // gets cleared and stays SYSTEM.
            if (!groups.TryGetValue(name, out var g)) groups[name] = g = new ProcessGroup { Name = name, IsSystem = true };

            // A failed first read (Cpu0 of 0) or no growth counts as zero CPU rather than a
            // full-lifetime total.
            var delta = pr.Cpu1 > pr.Cpu0 && pr.Cpu0 > 0 ? pr.Cpu1 - pr.Cpu0 : 0;
            // For example, 5,000,000 ticks of CPU over a 10,000,000-tick wall on 8 cores gives
            // 6.25%. Each process is capped at 100, and the group sum is capped again below.
            g.Cpu += Math.Min(100, delta / (wall * cores) * 100.0);
            g.MemoryBytes += pr.Memory;
            g.Count++;
            g.Pids.Add(pr.Pid);

            if (pr.Path != null)
            {
                g.ExePath ??= pr.Path;
                // A group stays SYSTEM only while every known path lies under the Windows folder.
                if (!Folders.IsUnder(pr.Path, sysroot)) g.IsSystem = false;
            }
            if (withWindows.Contains(pr.Pid)) g.HasWindow = true;
        }

        foreach (var g in groups.Values)
            g.Cpu = Math.Min(100, g.Cpu);

        return groups.Values.OrderByDescending(g => g.MemoryBytes).ToList();
    }

    /// <summary>The System32 copy of an exe with that name, if there is one.</summary>
    private static string? SystemCopy(string exeName)
    {
        var a = Path.Combine(Environment.SystemDirectory, exeName + ".exe");
        return File.Exists(a) ? a : null;
    }

    /// <summary>Working set counting only memory the process owns.  When that figure reads 0,
    /// the whole working set is used instead, and null is returned when the query fails.</summary>
    private static unsafe ulong? PrivateWorkingSet(IntPtr handle)
    {
        // cb must carry the struct size before the call; the API uses it to tell which counters
        // layout is passed.
        var info = new Native.PROCESS_MEMORY_COUNTERS_EX2 { cb = (uint)sizeof(Native.PROCESS_MEMORY_COUNTERS_EX2) };
        if (!Native.GetProcessMemoryInfo(handle, &info, info.cb)) return null;
        if (info.PrivateWorkingSetSize > 0) return (ulong)info.PrivateWorkingSetSize;
        return info.WorkingSetSize > 0 ? (ulong)info.WorkingSetSize : null;
    }

    private static string SafeName(Process p)
    {
        try { return p.ProcessName; }
        catch (InvalidOperationException) { return "Unknown"; }
    }

    private static long CpuTime(IntPtr handle)
    {
        // A failed query returns 0, which the CPU step then treats as no usage.
        if (!Native.GetProcessTimes(handle, out _, out _, out var kernel, out var user)) return 0;
        return kernel + user;
    }

    private sealed class Probe
    {
        public int Pid;
        public string ExeName = "";
        public string? Path;
        public IntPtr Handle;
        public long Cpu0, Cpu1;
        public ulong Memory;
    }
}
