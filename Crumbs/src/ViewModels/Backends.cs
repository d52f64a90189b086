/*
 * Chooses between the demo and Windows implementations of the reading backend and the system
 * actions, using the same Demo.Active flag for both.
 */
using Crumbs.Core;
using Crumbs.Platform;

namespace Crumbs.ViewModels;

/// <summary>Where the readings come from: this PC, or the demo data.</summary>
public interface IBackend
{
    LiveStats SampleLive();
    ScanResult FullScan(LiveStats live, Action<string> progress);
    HealthInfo GatherHealth(HealthInfo? previous, bool refreshUpdates);
    HealthInfo? CachedHealth();
}

public static class Backends
{
    /// <summary>
    /// The flag is read on every call, so each created instance matches its value at that moment.
    /// </summary>
    public static IBackend Create() => Demo.Active ? new DemoBackend() : new WindowsBackend();
    public static ISystemActions CreateActions() => Demo.Active ? new DemoActions() : new WindowsActions();
}
