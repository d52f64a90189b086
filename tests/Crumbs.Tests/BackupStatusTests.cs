/*
 * Feeds BackupStatus's parsers a File History config and a backup-choices JSON, then checks when
 * BackupInfo.IsOld counts a backup as old, using sources dated relative to a fixed now.
 */
using Crumbs.Core;
using Crumbs.Platform;

namespace Crumbs.Tests;

/// <summary>What the Protection page and the "backup is old" notice read about backups.</summary>
public class BackupStatusTests
{
    [Fact]
    public void FileHistoryConfigNamesItsDestinationAndCatalogs()
    {
        var config = BackupStatus.ParseFileHistory("""
            <DataProtectionUserConfig xmlns="http://schemas.microsoft.com/fh"><Target>
              <TargetName> Backup Drive </TargetName><TargetUrl>\\nas\fh</TargetUrl><TargetBackupStorePath>E:\FileHistory</TargetBackupStorePath>
            </Target><LocalCatalogPath1>C:\fh\Catalog1.edb</LocalCatalogPath1><LocalCatalogPath2 /></DataProtectionUserConfig>
            """)!;
        // TargetName comes back trimmed, and TargetUrl becomes the path even though
        // TargetBackupStorePath is also given.
        Assert.Equal(("Backup Drive", @"\\nas\fh"), (config.TargetName, config.TargetPath));
        // The empty LocalCatalogPath2 element is left out of Catalogs.
        Assert.Equal([@"C:\fh\Catalog1.edb"], config.Catalogs);
        // Never set up: no destination, so no File History.
        Assert.Null(BackupStatus.ParseFileHistory("<DataProtectionUserConfig><TargetName>E:</TargetName></DataProtectionUserConfig>"));
        // The JSON true reads as true, but the string "True" reads as false.
        Assert.Equal((true, false), BackupStatus.ParseBackupChoices("""{"appsbackup":true,"settingsbackup.master":"True"}"""));
    }

    [Fact]
    public void OnlyWhatCoversFilesCountsTowardsABackupBeingOld()
    {
        var now = new DateTime(2026, 6, 30);
        var info = new BackupInfo { Sources =
        [
            new(BackupKind.FileHistory, "File History", true, now.AddDays(-15), null),
            new(BackupKind.WindowsBackup, "Windows Backup", false, now.AddDays(-1), null),
        ] };
        // Only the source flagged true counts: it is 15 days old, so the backup is old even though
        // the unflagged source ran a day ago.
        Assert.True(info.IsOld(now));
        // A day earlier the same source is 14 days old, which is not yet old.
        Assert.False(info.IsOld(now.AddDays(-1)));
        // With no sources at all, nothing is reported as old.
        Assert.False(new BackupInfo().IsOld(now));
    }
}
