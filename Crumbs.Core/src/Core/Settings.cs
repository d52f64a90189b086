using System.Text.Json;

namespace Crumbs.Core;

/// <summary>
/// Properties absent from the JSON keep the defaults set here, because System.Text.Json builds the
/// object first and then sets only the values it finds.
/// </summary>
public sealed class Settings
{
    public string Style { get; set; } = "Warm";

    public string Theme { get; set; } = "System";

    public string Density { get; set; } = "Simple";

    /// Move deleted files to the Recycle Bin rather than removing them outright.
    public bool MoveToRecycleBin { get; set; }

    public bool RestoreBrowserTabs { get; set; } = true;

    public bool QuietUninstall { get; set; } = true;

    public NoticeSettings Notices { get; set; } = new();

    public bool AutoTidy { get; set; }

    public DateTime? LastWeeklyScan { get; set; }
    public bool WeeklyScan { get; set; } = true;
    public string ScheduledCleaning { get; set; } = "Off";
    public DateTime? LastScheduledClean { get; set; }
    public DateTime? LastAutoTidy { get; set; }
    public DateTime? LastWeeklySummary { get; set; }

    /// A version the person has chosen to skip.
    public string? SkippedVersion { get; set; }

    public bool CheckForUpdates { get; set; } = true;

    public List<string> IgnoreList { get; set; } = new();

    /// <summary>
    /// Never written to or read from disk, so it is true only when Load found no settings file.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool FirstLaunch { get; private set; }

    private static string FilePath => Path.Combine(AppPaths.Data, "settings.json");

    public static Settings Load()
    {
        try
        {
            // A missing file marks a first launch. A corrupt or unreadable file falls back to
            // defaults without that mark.
            if (!File.Exists(FilePath))
                return new Settings { FirstLaunch = true };
            // A file holding just "null" deserializes to null, so defaults are used.
            return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new Settings(); // settings must never stop a clean
        }
    }

    public void Save()
    {
        // A screenshot run must not write demo values over real settings.
        if (Demo.Active) return;
        try
        {
            // The data folder may not exist yet on a first save.
            Directory.CreateDirectory(AppPaths.Data);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* settings are a convenience, not essential */ }
    }
}
