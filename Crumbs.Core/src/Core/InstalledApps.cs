using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Crumbs.Core;

// One thing that shows in Settings → Apps.
public sealed class InstalledApp
{
    /// <summary>
    /// Apps with no recorded use for this many days count as not used lately.
    /// </summary>
    public const int NotUsedDays = 90;
    /// <summary>
    /// 500 MiB, which is 524,288,000 bytes, built in long arithmetic.
    /// </summary>
    public const long LargeBytes = 500L * 1024 * 1024;

    public string Name { get; init; } = "";
    public string Publisher { get; init; } = "";
    public string Version { get; init; } = "";
    public string? InstallLocation { get; init; }
    public string? UninstallString { get; init; }
    public string? QuietUninstallString { get; init; }
    public long EstimatedBytes { get; init; }
    public DateTime? InstallDate { get; init; }
    public string? DisplayIcon { get; init; }
    public bool ForAllUsers { get; init; }
    public bool IsWindowsInstaller { get; init; }
    public bool NoRemove { get; init; }
    public bool IsStore { get; init; }
    public string? PackageFamilyName { get; init; }
    public string? AppUserModelId { get; init; }
    public bool UninstallerMissing { get; init; }

    // Filled in a step later, so the list does not stall behind them.
    [JsonIgnore] public DateTime? LastUsed { get; set; }
    /// <summary>
    /// Not saved with the app, so one loaded from uninstaller.json has no measured size and Bytes
    /// falls back to EstimatedBytes.
    /// </summary>
    [JsonIgnore] public long? MeasuredBytes { get; set; }

    // One identity for both Windows catalogues.
    public string Key { get; init; } = "";

    public bool HasQuietUninstall => !string.IsNullOrWhiteSpace(QuietUninstallString);
    public bool RemoveThroughWindows => IsStore;

    // What to show: the folder's measured size when there is one, else Windows's own.
    public long Bytes => MeasuredBytes ?? EstimatedBytes;

    // For Store apps the key is the package's full name.
    public string? PackageFullName => IsStore ? Key : null;

    // When Crumbs does not know, it does not claim.
    public bool NotUsedLately(DateTime now) =>
        LastUsed is { } used && (now.Date - used.Date).TotalDays >= NotUsedDays;

    public bool IsLarge => Bytes >= LargeBytes;

    /// <summary>
    /// Follows Key, so unlike Leftover.Id it stays the same across runs.
    /// </summary>
    public string Id => Key;
}

// One thing an uninstall left behind.
public sealed class Leftover
{
    /// <summary>
    /// Read-only, so it is not saved, and every load gives each leftover a new Id.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
    public string Path { get; init; } = "";
    public LeftoverKind Kind { get; init; }
    public long Bytes { get; init; }
    public string Reason { get; init; } = "";
    public bool NeedsAdmin { get; init; }
    public bool IsRegistry => Kind == LeftoverKind.RegistryKey;
}

// Crumbs' own record of the apps it has seen and what their uninstalls left
// behind, kept between runs.
public sealed class UninstallerMemory
{
    public List<InstalledApp> Known { get; set; } = [];
    public List<LeftoverRecord> Leftovers { get; set; } = [];

    /// <summary>
    /// Enums are written by name, and computed members such as Bytes and HasQuietUninstall are left
    /// out of the file.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() },
        IgnoreReadOnlyProperties = true,
    };

    static string FilePath => Path.Combine(AppPaths.Data, "uninstaller.json");

    public static UninstallerMemory Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<UninstallerMemory>(File.ReadAllText(FilePath), Json) ?? new UninstallerMemory()
                : new UninstallerMemory();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException or NotSupportedException)
        {
            // An unreadable or malformed file reads as empty memory, and the next Save replaces
            // it.
            return new UninstallerMemory();
        }
    }

    public void Save()
    {
        if (Demo.Active) return;
        try
        {
            Directory.CreateDirectory(AppPaths.Data);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A failed save is logged, not thrown, and the in-memory record stays as it was.
            ErrorLog.Write(e);
        }
    }

    public sealed class LeftoverRecord
    {
        public InstalledApp App { get; set; } = new();
        public List<Leftover> Items { get; set; } = [];
    }
}

// The last update check - Windows's and every app's at once - saved so that
// opening Crumbs need not check again while the reading is recent.
public static class UpdateCache
{
    static string FilePath => Path.Combine(AppPaths.Data, "updates.json");

    public static void Save(HealthInfo info)
    {
        if (Demo.Active || info.Windows is null || info.LastChecked is null) return;
        try
        {
            Directory.CreateDirectory(AppPaths.Data);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(new FileData(
                info.LastChecked.Value, info.Windows.Build, info.Windows, info.AppUpdates)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* an unsaved reading only means checking again */ }
    }

    public static HealthInfo? Load(string currentBuild, TimeSpan maxAge)
    {
        try
        {
            var data = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<FileData>(File.ReadAllText(FilePath))
                : null;
            if (data is null) return null;
            // A reading older than maxAge, or taken on another Windows build, is treated as
            // absent, so an update to Windows forces a fresh check.
            if (DateTime.Now - data.Checked > maxAge || data.Build != currentBuild) return null;
            return new HealthInfo { Windows = data.Windows, AppUpdates = data.AppUpdates, LastChecked = data.Checked };
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    public static void Clear()
    {
        // Deleting a file that is not there does not throw.
        try { File.Delete(FilePath); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    sealed record FileData(DateTime Checked, string Build, WindowsInfo? Windows, List<AppUpdate>? AppUpdates);
}
