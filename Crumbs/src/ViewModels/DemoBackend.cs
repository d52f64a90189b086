using Crumbs.Core;

namespace Crumbs.ViewModels;

/// <summary>Serves the demo data in place of readings from the machine.</summary>
public sealed class DemoBackend : IBackend
{
    public LiveStats SampleLive() => Demo.LiveStats;

    public ScanResult FullScan(LiveStats live, Action<string> progress)
    {
        progress("Checking memory and processor");
        // Pauses 1.2 seconds after reporting progress, so the demo scan does not return at once.
        Thread.Sleep(1200);
        return Demo.Result();
    }

    public HealthInfo GatherHealth(HealthInfo? previous, bool refreshUpdates) => Demo.Health();
    /// <summary>
    /// Demo mode has no cached health.
    /// </summary>
    public HealthInfo? CachedHealth() => null;
}
