/*
 * Plain data holders for a health snapshot gathered under HealthInfo: battery, system drive,
 * Windows version with pending updates, and app updates. The classes only store values and derive
 * labels or flags from them. Nothing here reads the machine itself. Nullable readings stay null
 * when unknown, and the derived members treat a missing reading as no problem.
 */
using System.Management;

namespace Crumbs.Core;

/// <summary>Battery state.</summary>
public sealed class BatteryInfo
{
    public int? HealthPercent { get; set; }
    public int? Cycles { get; set; }
    public int? ChargePercent { get; set; }
    public double? TemperatureC { get; set; }
    public bool Charging { get; set; }
    public bool PluggedIn { get; set; }

    /// <summary>
    /// A null HealthPercent matches neither pattern and reads as Normal. A value of 75 fails the
    /// &lt; 60 test, passes &lt; 80 and gives Worn, while 55 gives Replace soon.
    /// </summary>
    public string Condition => HealthPercent is < 60 ? "Replace soon" : HealthPercent is < 80 ? "Worn" : "Normal";
}

/// <summary>System drive state.</summary>
public sealed class DriveInfo
{
    public string Name { get; set; } = "System drive";
    public long SizeBytes { get; set; }
    public string MediaType { get; set; } = "";
    public string Status { get; set; } = "Healthy";
    public int? WearPercent { get; set; }
    public double? BytesWritten { get; set; }
    public int? PowerOnHours { get; set; }
    public int? TemperatureC { get; set; }
    public long? MediaErrors { get; set; }

    /// <summary>
    /// All three tests must pass: Status exactly "Healthy", no media errors, and wear under 90,
    /// with missing counts taken as zero. A wear of 90 or a single media error makes the drive
    /// unhealthy.
    /// </summary>
    public bool IsHealthy => Status == "Healthy" && (MediaErrors ?? 0) == 0 && (WearPercent ?? 0) < 90;
}

/// <summary>One pending update.</summary>
public sealed class WindowsUpdateItem
{
    public string Title { get; set; } = "";
    public long SizeBytes { get; set; }
    public bool IsWindows { get; set; }
}

/// <summary>Windows version and any updates waiting to install.</summary>
public sealed class WindowsInfo
{
    public string Name { get; set; } = "Windows";
    public string Version { get; set; } = "";
    public string Build { get; set; } = "";
    public List<WindowsUpdateItem> Updates { get; set; } = [];
    public bool CheckUnavailable { get; set; }
    /// <summary>
    /// Returns the first pending update flagged as a Windows update, or null when none is flagged
    /// or the list is empty.
    /// </summary>
    public WindowsUpdateItem? WindowsUpdate => Updates.FirstOrDefault(u => u.IsWindows);
}

/// <summary>A newer version of an installed app.</summary>
public sealed class AppUpdate
{
    public string Name { get; set; } = "";
    public string Id { get; set; } = "";
    public string Installed { get; set; } = "";
    public string Latest { get; set; } = "";
    public string Source { get; set; } = "winget";
    /// <summary>Exe path of the app, where known.</summary>
    public string? ExePath { get; set; }
}

/// <summary>Battery, drive, Windows and app update state.</summary>
public sealed class HealthInfo
{
    public BatteryInfo? Battery { get; set; }
    public DriveInfo? Drive { get; set; }
    public WindowsInfo? Windows { get; set; }
    /// <summary>
    /// Copy clones members shallowly. A copy shares this list and the nested Battery, Drive and
    /// Windows objects with the original, so changing them through one changes both.
    /// </summary>
    public List<AppUpdate> AppUpdates { get; set; } = [];
    public double? ReliabilityIndex { get; set; }
    public bool CheckingSystemUpdates { get; set; }
    public bool CheckingAppUpdates { get; set; }
    public DateTime? LastChecked { get; set; }

    /// <summary>Shallow copy of this snapshot.</summary>
    public HealthInfo Copy() => (HealthInfo)MemberwiseClone();
}
