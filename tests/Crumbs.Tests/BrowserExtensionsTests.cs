/*
 * Lays out a Chromium-style user-data folder under a temp root, then checks what
 * BrowserExtensions.Chromium lists. Profiles come from Local State, and extensions come from each
 * profile's Preferences and Secure Preferences, with names read from manifests on disk where the
 * settings carry none.
 */
using Crumbs.Core;
using Crumbs.Platform;

namespace Crumbs.Tests;

/// <summary>The Protection page's extension list, read from a Chromium user-data folder the test makes.</summary>
public class BrowserExtensionsTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("crumbs-ext-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Paths are relative to root, and parent folders are created first, so nested profile paths
    /// can be written in one call.
    /// </summary>
    void Write(string path, string json)
    {
        path = Path.Combine(root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, json);
    }

    [Fact]
    public void ChromiumListsEachProfilesOwnExtensionsByTheirNames()
    {
        Write("Local State", """{"profile":{"info_cache":{"Default":{"name":"Sam"}}}}""");
        // Neither bbb (location 5) nor ccc (a manifest with a theme key) is in the result. The ddd
        // entry has no manifest here, so its name and version come from its folder on disk, and
        // its disable_reasons make it show as disabled.
        Write("Default/Preferences", """
            {"extensions":{"settings":{
              "aaa":{"location":1,"manifest":{"name":"Ad Blocker","version":"1.2"}},
              "bbb":{"location":5,"manifest":{"name":"Web Store"}},
              "ccc":{"location":1,"manifest":{"name":"Dark","theme":{}}},
              "ddd":{"location":1,"path":"ddd/2.0","disable_reasons":[1]}}}}
            """);
        // The secure copy without a manifest doesn't replace the one with it.
        Write("Default/Secure Preferences", """{"extensions":{"settings":{"aaa":{"state":0}}}}""");
        // The name is a __MSG_ placeholder, resolved through messages.json of the default locale;
        // appName still finds the APPNAME key there.
        Write("Default/Extensions/ddd/2.0/manifest.json", """{"name":"__MSG_appName__","default_locale":"en","version":"2.0"}""");
        Write("Default/Extensions/ddd/2.0/_locales/en/messages.json", """{"APPNAME":{"message":"Translator"}}""");
        // Not listed in Local State, so not a profile.
        Write("Old/Preferences", """{"extensions":{"settings":{"eee":{"manifest":{"name":"Stale"}}}}}""");

        // The profile's display name is taken from info_cache in Local State.
        Assert.Equal(
            [new BrowserExtension("Chrome", "Sam", "Default", "aaa", "Ad Blocker", "1.2", true),
             new BrowserExtension("Chrome", "Sam", "Default", "ddd", "Translator", "2.0", false)],
            BrowserExtensions.Chromium("Chrome", root));
        // A user-data folder that doesn't exist gives null rather than an empty list.
        Assert.Null(BrowserExtensions.Chromium("Chrome", Path.Combine(root, "missing")));
    }
}
