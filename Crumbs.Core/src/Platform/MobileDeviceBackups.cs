using Crumbs.Core;

namespace Crumbs.Platform;

/// <summary>
/// iPhone and iPad backups that iTunes or Apple Devices made on this PC: one folder per device under
/// MobileSync\Backup, described by its Info.plist (device, model, iOS, date), Manifest.plist
/// (encrypted or not) and Status.plist (finished or not).
/// </summary>
internal static class MobileDeviceBackups
{
    /// <summary>The backup folders that exist here: iTunes's in AppData, and the Store app's and Apple Devices' in the profile.</summary>
    public static List<string> Locations() =>
        new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Apple Computer", "MobileSync", "Backup"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Apple", "MobileSync", "Backup"),
        }.Where(Directory.Exists).ToList();

    /// <summary>Every backup in <paramref name="locations"/> (by default those of this PC), newest first.</summary>
    public static List<MobileBackup> Scan(IEnumerable<string>? locations = null)
    {
        var found = new List<MobileBackup>();
        foreach (var location in locations ?? Locations())
            // A folder with none of the files a backup writes is no backup.
            foreach (var dir in Folders.RealSubdirectories(location).Where(d => Remover.BackupFiles.Any(f => File.Exists(Path.Combine(d, f)))))
                found.Add(Read(dir));
        return [.. found.OrderByDescending(b => b.LastBackup ?? DateTime.MinValue)];
    }

    static MobileBackup Read(string dir)
    {
        var info = Plist.ReadFile(Path.Combine(dir, "Info.plist")) as Dictionary<string, object?>;
        var manifest = Plist.ReadFile(Path.Combine(dir, "Manifest.plist")) as Dictionary<string, object?>;
        var status = Plist.ReadFile(Path.Combine(dir, "Status.plist")) as Dictionary<string, object?>;
        // Manifest.plist repeats the device's details under Lockdown, for a backup whose Info.plist is missing.
        var lockdown = manifest?.GetValueOrDefault("Lockdown") as Dictionary<string, object?>;
        static string? Text(Dictionary<string, object?>? d, string key) => d?.GetValueOrDefault(key) is string { Length: > 0 } s ? s : null;

        string type = Text(info, "Product Type") ?? Text(lockdown, "ProductType") ?? "";
        var date = info?.GetValueOrDefault("Last Backup Date") as DateTime? ?? status?.GetValueOrDefault("Date") as DateTime?;
        return new MobileBackup(
            dir,
            Text(info, "Device Name") ?? Text(info, "Display Name") ?? Text(lockdown, "DeviceName") ?? Path.GetFileName(dir),
            type,
            Text(info, "Product Name") ?? Family(type),
            Text(info, "Product Version") ?? Text(lockdown, "ProductVersion") ?? "",
            date?.ToLocalTime(),
            Disk.Size(dir),
            manifest?.GetValueOrDefault("IsEncrypted") as bool?,
            status is null ? null : Text(status, "SnapshotState") == "finished");
    }

    /// <summary>"iPhone12,1" as "iPhone": the kind of device, where Info.plist gives no model name.</summary>
    static string Family(string type) =>
        type.StartsWith("iPod", StringComparison.OrdinalIgnoreCase) ? "iPod touch"
        : new string(type.TakeWhile(char.IsLetter).ToArray()) is { Length: > 0 } family ? family : type;
}
