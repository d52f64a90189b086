using System.Text.Json.Serialization;

namespace Crumbs.Core;

/// <summary>One kind of notice the user can switch on or off.</summary>
/// <param name="Pro">Needs Advanced mode.</param>
/// <param name="Opens">The tile's Show button opens this page.</param>
/// <param name="DefaultThreshold">Offered as "More than …"; null = fixed threshold, nothing to set.</param>
/// <param name="OncePerCondition">One alert per problem episode (Recycle Bin, disk, backup, external drive).
/// The rest notify on each new event.</param>
public sealed record NoticeInfo(
    NoticeKind Kind,
    string Title,
    string Description,
    bool OnByDefault,
    bool Pro,
    Page Opens,
    long? DefaultThreshold = null,
    string? ThresholdUnit = null,
    bool OncePerCondition = false);

public static class Notices
{
    /// <summary>
    /// These are binary units: 2 * GB is 2,147,483,648 bytes and 500 * MB is 524,288,000 bytes.
    /// </summary>
    public const long GB = 1024L * 1024 * 1024;
    public const long MB = 1024L * 1024;
    /// <summary>No more than this many notices a day.</summary>
    public const int DailyLimit = 3;

    /// <summary>Order is the order the notices are listed in.</summary>
    public static readonly NoticeInfo[] All =
    [
        new(NoticeKind.RecycleBinBig, "Recycle Bin is big", "When the Recycle Bin holds more than", true, false, Page.Cleanup, 2 * GB, "GB", OncePerCondition: true),
        new(NoticeKind.DiskAlmostFull, "Disk almost full", "When free space drops under 10% or 10 GB", true, false, Page.Space, OncePerCondition: true),
        new(NoticeKind.NewStartupItem, "New startup item", "When an app adds itself to startup", true, false, Page.Startup),
        new(NoticeKind.JunkBuiltUp, "Junk built up", "When the weekly scan finds more than", true, false, Page.Cleanup, 2 * GB, "GB"),
        new(NoticeKind.BackupOld, "Backup is old", "When there's been no backup for 14 days (only if backups were set up)", true, false, Page.Protection, OncePerCondition: true),
        new(NoticeKind.UpdatesAvailable, "Updates available", "When Windows or app updates are found", true, false, Page.Health),
        new(NoticeKind.DriveOrBattery, "Drive or battery health", "When a drive reports a problem or the battery needs service", true, false, Page.Health),
        new(NoticeKind.MemoryHigh, "Memory stays high", "When memory is short for 10 minutes or more", false, true, Page.Apps),
        new(NoticeKind.HeavyApp, "Heavy app", "When one app uses most of the processor for 10 minutes, or stops responding", false, true, Page.Apps),
        new(NoticeKind.ScheduledCleaningFinished, "Scheduled cleaning finished", "What scheduled cleaning and auto-tidy did", true, true, Page.Cleanup),
        new(NoticeKind.LeftoversFound, "App removed, leftovers found", "When an uninstalled app leaves files behind", true, false, Page.Uninstaller),
        new(NoticeKind.DriveHasTrash, "External drive has trash", "When a drive is connected with more than", true, false, Page.Cleanup, 500 * MB, "MB", OncePerCondition: true),
        new(NoticeKind.WeeklySummary, "Weekly summary", "Monday morning: space cleaned, crashes, score and startup changes", true, false, Page.History),
    ];

    /// <summary>
    /// Throws when a kind has no entry in All, so every NoticeKind passed to IsOn or Threshold
    /// needs one.
    /// </summary>
    public static NoticeInfo Info(NoticeKind k) => All.First(i => i.Kind == k);
}

/// <summary>Notice settings; a missing kind reads as its default.</summary>
public sealed class NoticeSettings
{
    /// <summary>
    /// These are the stored values of ShowAlertsAs. Anything other than the Windows value shows as
    /// popups, so renaming that value turns saved choices back to popups.
    /// </summary>
    public const string Popups = "Popups";
    public const string WindowsNotifications = "Windows";

    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Only kinds the user has changed need an entry; the rest fall back to Notices.All.
    /// </summary>
    public Dictionary<NoticeKind, bool> Kinds { get; set; } = [];
    public Dictionary<NoticeKind, long> Thresholds { get; set; } = [];
    public string ShowAlertsAs { get; set; } = Popups;

    /// <summary>
    /// Derived from ShowAlertsAs, so it is kept out of the JSON.
    /// </summary>
    [JsonIgnore] public bool UsesWindowsNotifications => ShowAlertsAs == WindowsNotifications;

    public bool IsOn(NoticeKind k) => Kinds.TryGetValue(k, out var on) ? on : Notices.Info(k).OnByDefault;
    /// <summary>
    /// A saved value wins. Otherwise the kind's default applies, or 0 for kinds with a fixed
    /// threshold such as Disk almost full.
    /// </summary>
    public long Threshold(NoticeKind k) => Thresholds.TryGetValue(k, out var v) ? v : Notices.Info(k).DefaultThreshold ?? 0;
}
