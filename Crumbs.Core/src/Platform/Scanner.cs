using Crumbs.Core;

namespace Crumbs.Platform;

/// Gathers everything the UI needs in one pass.
public static class Scanner
{
    public static ScanResult FullScan(LiveStats live, Action<string>? progress = null)
    {
        using var _ = Background.Enter();
        var result = new ScanResult();
        // Running apps are captured once and handed to the cleanup scan before it starts.
        var running = RunningApps.Snapshot();

        // Directory walks and WMI do not depend on each other, so the slower ones run
        // alongside the rest instead of at the end of the wait.
        var cleanupTask = Task.Run(() => { using var _ = Background.Enter(); return Cleanup.Scan(running); });
        var appsTask = Task.Run(() => { using var _ = Background.Enter(); return SystemInfo.AppsBytes(); });

        progress?.Invoke("Checking memory and processor");
        result.Snapshot = SystemInfo.Snapshot();
        result.Processes = Processes.Sample(1000);

        progress?.Invoke("Reading crash and memory reports");
        var history = History.Read(30);
        result.MemoryEvents = history.Memory;
        result.AppEvents = history.Apps;
        result.CrashCount = history.BlueScreens;
        result.UnexpectedShutdowns = history.UnexpectedShutdowns;

        progress?.Invoke("Checking startup items");
        result.Startup = Startup.Scan();

        progress?.Invoke("Looking for junk files");
        // GetResult rethrows the task's own exception rather than an AggregateException.
        result.Cleanup = cleanupTask.GetAwaiter().GetResult();
        // This writes into the snapshot, so it must follow the assignment above.
        result.Snapshot.AppsBytes = appsTask.GetAwaiter().GetResult();

        // Findings come last because they read the fully populated result.
        result.Findings = Diagnosis.Findings(result, live);
        return result;
    }
}
