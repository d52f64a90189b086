/*
 * Builds one fake device backup folder beside a folder that is not a backup, and checks what the
 * scanner reads from it. Plist wraps a dict body in a minimal XML property list. The temp root is
 * removed in finally, since the class has no Dispose.
 */
using Crumbs.Platform;

namespace Crumbs.Tests;

public class MobileDeviceBackupsTests
{
    static void Plist(string file, string body) =>
        File.WriteAllText(file, $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><plist version=\"1.0\"><dict>{body}</dict></plist>");

    [Fact]
    public void ScanReadsEachBackupsPlistsAndSkipsOtherFolders()
    {
        string root = Directory.CreateTempSubdirectory("crumbs-backups").FullName;
        try
        {
            string backup = Directory.CreateDirectory(Path.Combine(root, "00008030-001A2D3C")).FullName;
            Directory.CreateDirectory(Path.Combine(root, "Not a backup"));
            Plist(Path.Combine(backup, "Info.plist"), "<key>Device Name</key><string>Sam's iPhone</string><key>Product Type</key><string>iPhone12,1</string>"
                + "<key>Product Version</key><string>17.4</string><key>Last Backup Date</key><date>2024-05-01T10:00:00Z</date>");
            Plist(Path.Combine(backup, "Manifest.plist"), "<key>IsEncrypted</key><true/>");
            Plist(Path.Combine(backup, "Status.plist"), "<key>SnapshotState</key><string>finished</string>");
            File.WriteAllBytes(Path.Combine(backup, "Manifest.db"), new byte[5000]);

            var found = Assert.Single(MobileDeviceBackups.Scan([root]));

            // The model is the product type without its trailing numbers. Encrypted comes from
            // IsEncrypted, and Complete comes from the finished snapshot state.
            Assert.Equal(("Sam's iPhone", "iPhone12,1", "iPhone", "17.4", true, true),
                (found.DeviceName, found.ProductType, found.Model, found.IosVersion, found.Encrypted, found.Complete));
            // The backup date is written in UTC and expected back in local time.
            Assert.Equal(new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc).ToLocalTime(), found.LastBackup);
            Assert.True(found.Bytes > 5000);
        }
        finally { Directory.Delete(root, true); }
    }
}
