using Crumbs.Core;
using Crumbs.Platform;

namespace Crumbs.ViewModels;

/// <summary>Reads this PC: the live sampler, the full scan and the health probes.</summary>
public sealed class WindowsBackend : IBackend
{
    private readonly LiveSampler sampler = new();

    public LiveStats SampleLive() => sampler.Sample();

    public ScanResult FullScan(LiveStats live, Action<string> progress) => Scanner.FullScan(live, progress);

    /// <summary>
    /// Drive, battery, Windows and reliability are read every time. The update checks are slow, so
    /// they run only when refreshUpdates is set, side by side, and are saved to the update cache;
    /// otherwise the previous reading of them is carried over.
    /// </summary>
    public HealthInfo GatherHealth(HealthInfo? previous, bool refreshUpdates)
    {
        var appUpdates = refreshUpdates ? Task.Run(Health.AppUpdates) : null;
        var info = new HealthInfo
        {
            Drive = Health.Drive(),
            Battery = Health.Battery(),
            Windows = Health.WindowsBasics(),
            ReliabilityIndex = Health.ReliabilityIndex(),
        };
        if (appUpdates is not null)
        {
            // Pending is null when the Windows Update check failed or ran out of time.
            var pending = Health.PendingUpdates();
            info.Windows.Updates = pending ?? [];
            info.Windows.CheckUnavailable = pending is null;
            info.AppUpdates = appUpdates.GetAwaiter().GetResult();
            info.LastChecked = DateTime.Now;
            UpdateCache.Save(info);
        }
        else if (previous is not null)
        {
            info.Windows.Updates = previous.Windows?.Updates ?? [];
            info.Windows.CheckUnavailable = previous.Windows?.CheckUnavailable ?? false;
            info.AppUpdates = previous.AppUpdates;
            info.LastChecked = previous.LastChecked;
        }
        return info;
    }

    /// <summary>The last update check, while it is recent and from this Windows build.</summary>
    public HealthInfo? CachedHealth() => UpdateCache.Load(Health.VersionAndBuild().build, AppModel.UpdateCheckInterval);
}
