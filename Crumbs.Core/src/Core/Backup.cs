namespace Crumbs.Core;

/// <summary>Whether your files are being backed up — and by which of the several places.</summary>
public sealed class BackupInfo
{
    public List<BackupSource> Sources { get; init; } = new();

    public const string SetupUri = "ms-settings:backup";

    /// <summary>Any source covering your files counts as backed up.</summary>
    public bool Configured => Sources.Any(s => s.CoversFiles);

    /// <summary>
    /// Max skips sources without a date, and gives null when no covering source has one.
    /// </summary>
    public DateTime? LastBackup => Sources.Where(s => s.CoversFiles).Max(s => s.LastBackup);

    /// <summary>
    /// Counts whole days, truncated; a backup dated after now counts as 0 days.
    /// </summary>
    public int? DaysSinceLast(DateTime now)
        => LastBackup is { } d ? Math.Max(0, (int)(now - d).TotalDays) : null;

    /// <summary>Backed up, but not lately.</summary>
    public bool IsOld(DateTime now, int days = 14) => DaysSinceLast(now) is { } d && d > days;
}

public record BackupSource(
    BackupKind Kind,
    string Name,              // the drive, provider, or directory it's working to
    bool CoversFiles,         // does this preserve your /files/ — or just one app's metadata
    DateTime? LastBackup,
    string? Detail);          // a caveat worth showing, or null
