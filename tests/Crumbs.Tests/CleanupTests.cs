/*
 * Builds fake local, temp and downloads trees of sized, back-dated files under a temp root, runs
 * Cleanup.Scan over them and checks which items land in which category and which files are left
 * out. It also checks IsInstaller on its own. Dispose deletes the whole tree.
 */
using Crumbs.Core;
using Crumbs.Platform;

namespace Crumbs.Tests;

public class CleanupTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("crumbs-cleanup-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Both creation and write times are set daysOld back, so an age check on either one sees the
    /// same age. It returns the full path for later asserts.
    /// </summary>
    string Write(string relative, int bytes, int daysOld = 0)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        File.SetCreationTimeUtc(path, DateTime.UtcNow.AddDays(-daysOld));
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-daysOld));
        return path;
    }

    [Fact]
    public void ScanPicksEachKindOfJunkAndNothingElse()
    {
        const int MB = 1024 * 1024;
        Write("local/Code/Cache/data_0", 2 * MB);
        Write("local/Code/GPUCache/data_1", MB);
        Write("local/Code/User/settings.json", MB);
        Write("local/Tiny/Cache/x", 1000);                        // under the 1 MB floor
        Write("local/Google/Chrome/User Data/Default/Preferences", 100);
        Write("local/Google/Chrome/User Data/Default/Cache/Cache_Data/data_0", 2 * MB);
        var login = Write("local/Google/Chrome/User Data/Default/Login Data", 2 * MB);
        var oldTemp = Write("temp/old.tmp", 1000, daysOld: 10);
        Write("temp/fresh.tmp", 1000);
        var stillUsed = Path.Combine(root, "temp", "busy");
        Write("temp/busy/old.log", 1000, daysOld: 30);
        Write("temp/busy/new.log", 1000);
        var installer = Write("downloads/SpotifySetup.exe", 5000, daysOld: 10);
        Write("downloads/FreshSetup.exe", 5000);
        Write("downloads/report.pdf", 5000, daysOld: 30);
        Write("downloads/tools/OldSetup.exe", 5000, daysOld: 30);
        Write("local/npm-cache/_cacache/index", 2 * MB);
        Write("local/pip/cache/http/x", 2 * MB);
        Write("local/Yarn/Cache/v6/x", 2 * MB);

        // The Code app is marked as running, so its cache item is expected to name this process as
        // its owner.
        var running = new RunningApps([new RunningApps.App("Code", "/apps/Code/Code.exe", "Visual Studio Code", true)]);
        // The roaming folder is never created and trash is empty, so no Recycle Bin category
        // appears.
        var found = Cleanup.Scan(running, Path.Combine(root, "local"), Path.Combine(root, "roaming"), Path.Combine(root, "temp"),
            Path.Combine(root, "downloads"), DateTime.UtcNow, trash: []);

        // Exactly these five categories come back, in this order; the 1000-byte Tiny cache adds
        // nothing.
        Assert.Equal(["caches", "browsers", "temp", "installers", "dev"], found.Select(c => c.Id));
        var code = Assert.Single(found[0].Items);
        Assert.Equal("Visual Studio Code", code.Name);
        Assert.Equal("Code", code.Owner?.ProcessName);
        // Cache and GPUCache are both taken, 2 MB + 1 MB = 3 MB, while User/settings.json is not.
        Assert.Equal(2, code.Paths.Count);
        Assert.Equal(3 * MB, code.Bytes);
        var chrome = Assert.Single(found[1].Items);
        Assert.Equal("Google Chrome", chrome.Name);
        // The browser cache is marked to be emptied in place, and its Login Data and Preferences
        // stay out.
        Assert.True(chrome.EmptyInPlace);
        // Only the 10-day-old file is taken. fresh.tmp is too new, and the busy folder also holds
        // a new file, so none of it goes, not even the 30-day-old log.
        Assert.Equal([oldTemp], Assert.Single(found[2].Items).Paths);
        var old = Assert.Single(found[3].Items);
        // Only the 10-day-old setup file at the top of downloads counts. FreshSetup is too new,
        // report.pdf isn't an installer, and OldSetup sits in a subfolder.
        Assert.Equal([installer], old.Paths);
        // Old installers go to the Recycle Bin.
        Assert.Equal(Removal.Recycle, old.Removal);
        // A developer cache is listed once, under Developer files, which Fix All leaves alone.
        Assert.Equal(["npm cache", "pip cache", "Yarn cache"], found[4].Items.Select(i => i.Name));
        Assert.DoesNotContain(found.SelectMany(c => c.Items).SelectMany(i => i.Paths), p => p == login || p == stillUsed);
    }

    [Fact]
    public void InstallersAreTheSetupFilesAndPackages()
    {
        // A name ending in Installer, an .msi and an .msixbundle count; a plain .exe doesn't, and
        // neither does a .pdf with setup in its name.
        Assert.True(Cleanup.IsInstaller("LogiOptionsPlusInstaller.exe"));
        Assert.True(Cleanup.IsInstaller("python-3.12.msi"));
        Assert.True(Cleanup.IsInstaller("App.msixbundle"));
        Assert.False(Cleanup.IsInstaller("putty.exe"));
        Assert.False(Cleanup.IsInstaller("setup-notes.pdf"));
    }
}
