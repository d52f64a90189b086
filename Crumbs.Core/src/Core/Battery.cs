/*
 * Holds the data behind the battery and boot pages: battery packs with dated capacity readings,
 * per-boot timings split into phases, startup programs that slow boots, and a summary of recent
 * boots with their averages.
 */
namespace Crumbs.Core;

/// <summary>The battery and boot pages: power history and start-up times.</summary>
public sealed record BatteryPack(
    string Name,
    string Manufacturer,
    string Chemistry,
    long DesignCapacity,
    long FullChargeCapacity,
    int? CycleCount);

public sealed record CapacityPoint(
    DateTime Date,
    long DesignCapacity,
    long FullChargeCapacity,
    int? CycleCount);

public sealed class BootTime
{
    public DateTime Date { get; init; }
    public bool FastStartup { get; init; }
    public double? FirmwareSeconds { get; init; }
    public double  WindowsSeconds { get; init; }
    public double? DesktopSeconds { get; init; }
    public double? StartupAppsSeconds { get; init; }
    public BootSource Source { get; init; }
    public bool Unusual { get; set; }
    /// <summary>
    /// Desktop and startup-app seconds are left out, and a missing firmware time counts as zero, so
    /// 3.2 plus 20.5 gives 23.7.
    /// </summary>
    public double TotalSeconds => (FirmwareSeconds ?? 0) + WindowsSeconds;
}

public sealed record SlowStartupItem(
    string Name,
    string Exe,
    double AverageSeconds,
    double LastSeconds,
    int Boots)
{
    /// <summary>Is this the same program as a current startup entry? Matched by executable name.</summary>
    public bool Matches(StartupItem item)
    {
        // Target is preferred over Command, and quotes are trimmed before taking the file name, so
        // "C:\App\app.exe" matches an Exe of app.exe ignoring case, while a null or empty path
        // never matches.
        var target = item.Target ?? item.Command;
        return target is { Length: > 0 }
            && Path.GetFileName(target.Trim('"')).Equals(Exe, StringComparison.OrdinalIgnoreCase);
    }
}

public sealed class StartupSpeedInfo
{
    public BootSource Source { get; init; }
    public const int Recent = 5;
    public List<BootTime> Boots { get; init; } = new();
    public double? AverageSeconds { get; set; }
    public double? PreviousAverageSeconds { get; set; }
    public BootTime? Latest => Boots.FirstOrDefault();
    /// <summary>
    /// Null unless both averages are set, so 24.37 against 21.0 gives 3.4.
    /// </summary>
    public double? ChangeSeconds => AverageSeconds.HasValue && PreviousAverageSeconds.HasValue
        ? Math.Round(AverageSeconds.Value - PreviousAverageSeconds.Value, 1) : null;
    public List<SlowStartupItem> SlowItems { get; set; } = new();
}
