/*
 * Builds a fake local app-data tree holding one browser profile beside a folder that is not a
 * profile, runs Privacy.Scan over it with a running-apps list, and checks which paths land under
 * each PrivacyKind. Each test instance gets its own temporary root, which Dispose deletes with its
 * contents.
 */
using Crumbs.Core;
using Crumbs.Platform;

namespace Crumbs.Tests;

/// <summary>The Protection page's privacy cleanup: what it offers to clear in each browser profile.</summary>
public class PrivacyTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("crumbs-privacy-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Creates any missing parent folders and a 100-byte zero-filled file under the temporary root,
    /// then returns its full path.
    /// </summary>
    string Write(string relative)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[100]);
        return path;
    }

    [Fact]
    public void ScanOffersHistorySiteDataAndCacheButNeverPasswordsOrBookmarks()
    {
        const string Profile = "local/Google/Chrome/User Data/Default/";
        Write(Profile + "Preferences");
        var history = Write(Profile + "History");
        var cookies = Write(Profile + "Cookies");
        // The Cache item is expected to list the folder holding data_0, not the file itself.
        var cache = Path.GetDirectoryName(Write(Profile + "Cache/data_0"));
        Write(Profile + "Login Data");
        Write(Profile + "Bookmarks");
        Write("local/Google/Chrome/User Data/Crashpad/History"); // no Preferences: not a profile

        var running = new RunningApps([new RunningApps.App("chrome", "/apps/chrome.exe", "Google Chrome", true)]);
        // Assert.Single holds only because the Crashpad folder is skipped; the roaming root is
        // never created.
        var chrome = Assert.Single(Privacy.Scan(running, Path.Combine(root, "local"), Path.Combine(root, "roaming")));

        Assert.Equal("Google Chrome", chrome.Owner?.Name);
        Assert.Equal([history], chrome.Items[PrivacyKind.History].Paths);
        Assert.Equal([cookies], chrome.Items[PrivacyKind.SiteData].Paths);
        Assert.Equal([cache], chrome.Items[PrivacyKind.Cache].Paths);
    }
}
