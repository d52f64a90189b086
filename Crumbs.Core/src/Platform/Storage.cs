namespace Crumbs.Platform;

/// <summary>
/// The system drive's physical disk as Windows' storage management sees it: model, size, kind,
/// health, and the reliability counters (wear, temperature, hours, errors) where the driver
/// reports them - reading those usually needs an elevated process, so they may be missing.
/// </summary>
public static class Storage
{
    private const string Scope = @"root\Microsoft\Windows\Storage";

    /// <summary>The disk holding the Windows folder, or null when storage management doesn't list it.</summary>
    public static Crumbs.Core.DriveInfo? SystemDrive()
    {
        // "C:\Windows\system32" gives 'C'. Rows are matched here rather than in the query text.
        char letter = char.ToUpperInvariant(Environment.SystemDirectory[0]);
        var partition = Wmi.All(Scope, "SELECT DriveLetter, DiskNumber FROM MSFT_Partition")
            .FirstOrDefault(p => p["DriveLetter"] is char c && char.ToUpperInvariant(c) == letter);
        if (partition?["DiskNumber"] is not { } number) return null;
        string deviceId = number.ToString()!;
        var disk = Wmi.All(Scope, "SELECT DeviceId, FriendlyName, Size, MediaType, HealthStatus FROM MSFT_PhysicalDisk")
            .FirstOrDefault(d => Wmi.Text(d, "DeviceId") == deviceId);
        if (disk is null) return null;

        var drive = new Crumbs.Core.DriveInfo
        {
            Name = Wmi.Text(disk, "FriendlyName") is { Length: > 0 } name ? name : "System drive",
            SizeBytes = Number(disk["Size"]) ?? 0,
            // MediaType: 3 HDD, 4 SSD, 5 SCM, 0 unspecified.
            MediaType = Number(disk["MediaType"]) switch { 3 => "HDD", 4 => "SSD", 5 => "SCM", _ => "" },
            // HealthStatus: 0 Healthy, 1 Warning, 2 Unhealthy.
            Status = Number(disk["HealthStatus"]) switch { 1 => "Warning", 2 => "Unhealthy", _ => "Healthy" },
        };
        var counters = Wmi.All(Scope, "SELECT DeviceId, Wear, Temperature, PowerOnHours, ReadErrorsUncorrected, WriteErrorsUncorrected FROM MSFT_StorageReliabilityCounter")
            .FirstOrDefault(r => Wmi.Text(r, "DeviceId") == deviceId);
        if (counters is not null)
        {
            drive.WearPercent = (int?)Number(counters["Wear"]);
            // A drive without a sensor reports 0 degrees.
            drive.TemperatureC = Number(counters["Temperature"]) is > 0 and var t ? (int?)t : null;
            drive.PowerOnHours = (int?)Number(counters["PowerOnHours"]);
            long? read = Number(counters["ReadErrorsUncorrected"]), write = Number(counters["WriteErrorsUncorrected"]);
            drive.MediaErrors = read is null && write is null ? null : (read ?? 0) + (write ?? 0);
        }
        return drive;
    }

    /// <summary>A WMI number of any width as a long; null when absent.</summary>
    private static long? Number(object? value) => value is null ? null : Convert.ToInt64(value);
}
