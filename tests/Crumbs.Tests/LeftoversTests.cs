/*
 * Checks how leftovers of a removed app are found, vetted for removal and classified, using a
 * Windows-like tree under a temp root. The constructor creates every folder the LeftoverPlaces
 * uses through D, which both creates a folder and returns its full path. Lnk writes minimal
 * shortcut files, so dead and working shortcuts can be told apart. Other is a second installed app
 * from the same publisher, whose presence is expected to keep the shared vendor folder.
 */
using System.Text;
using Crumbs.Core;
using Crumbs.Platform;

namespace Crumbs.Tests;

public class LeftoversTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("crumbs-leftovers").FullName;
    readonly LeftoverPlaces places;

    public LeftoversTests() => places = new(D("Me"), D("Me/Local"), D("Me/Roaming"), D("Me/LocalLow"), D("ProgramData"),
        [D("Me/Roaming/Start Menu/Programs")], D("Windows"), [D("Program Files")], [D("Me/Documents"), D("Me/Desktop")],
        "Software", [D("Me/Desktop"), D("Public/Desktop")]);

    public void Dispose() => Directory.Delete(root, true);

    string D(string relative) => Directory.CreateDirectory(Path.Combine(root, relative)).FullName;

    static string F(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "x");
        return path;
    }

    /// <summary>A .lnk whose LinkInfo names <paramref name="target"/> as its local path.</summary>
    internal static void Lnk(string file, string target)
    {
        // Latin1 gives one byte per character, so target.Length matches the byte count. For an
        // 8-character target the file is 0x4C + 0x1C + 10 = 114 bytes, and the block length
        // written next is 38.
        byte[] path = Encoding.Latin1.GetBytes(target + "\0\0");
        var link = new byte[0x4C + 0x1C + path.Length];
        link[0] = 0x4C;
        link[20] = 2; // HasLinkInfo
        var info = link.AsSpan(0x4C);
        BitConverter.TryWriteBytes(info, 0x1C + path.Length);
        info[4] = 0x1C;
        info[8] = 1; // VolumeIDAndLocalBasePath
        info[16] = 0x1C;
        BitConverter.TryWriteBytes(info[24..], 0x1C + target.Length + 1);
        path.CopyTo(info[0x1C..]);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, link);
    }

    /// <summary>
    /// A property, so each read builds a new app and, through D, makes sure its install folder
    /// exists.
    /// </summary>
    InstalledApp Other => new() { Name = "Other Tool", Publisher = "Vendor Co", Key = "b", InstallLocation = D("Program Files/Vendor Co/Other Tool") };

    [Fact]
    public void FindOffersTheAppsOwnTracesAndNothingShared()
    {
        string install = D("Program Files/Vendor Co/Made Up App");
        string data = D("Me/Roaming/Made Up App");
        string inVendor = D("Me/LocalLow/Vendor Co/Made Up App");
        D("Me/LocalLow/Vendor Co/Other Tool");
        // Points at the app's exe, which is never created, so this shortcut is dead. Notes.lnk
        // below points at a file that does exist.
        string dead = Path.Combine(places.Desktops![0], "Made Up App.lnk");
        Lnk(dead, Path.Combine(install, "Made Up App.exe"));
        Lnk(Path.Combine(places.StartMenus[0], "Notes.lnk"), F(Path.Combine(places.Windows, "notepad.exe")));
        var app = new InstalledApp { Name = "Made Up App", Publisher = "Vendor Co", Key = "a", InstallLocation = install };

        var found = Leftovers.Find(app, [Other], places, CancellationToken.None);

        // The Vendor Co folder itself, the folders of Other Tool and the working Notes shortcut
        // are not offered.
        Assert.Equal(new[] { install, data, inVendor, dead }.Order(), found.Select(f => f.Path).Order());
        Assert.Equal(LeftoverKind.BrokenShortcut, found.Single(f => f.Path == dead).Kind);
        // Only the copy in Program Files needs elevation; the Roaming folder does not.
        Assert.Equal((true, false), (found.Single(f => f.Path == install).NeedsAdmin, found.Single(f => f.Path == data).NeedsAdmin));
        // Another app known by the same name keeps everything.
        Assert.Empty(Leftovers.Find(app, [Other, new InstalledApp { Name = "Made Up App", Key = "c" }], places, CancellationToken.None));
    }

    [Fact]
    public void AdminCheckAllowsOnlyUnclaimedSharedFoldersAndDeadShortcuts()
    {
        string working = Path.Combine(places.Desktops![1], "Notes.lnk");
        Lnk(working, F(Path.Combine(places.Windows, "notepad.exe")));
        string dead = Path.Combine(places.Desktops[1], "Gone.lnk");
        Lnk(dead, Path.Combine(root, "nowhere", "gone.exe"));

        Assert.True(Leftovers.MayRemoveAsAdmin(D("Program Files/Vendor Co/Made Up App"), places, [Other]));
        Assert.True(Leftovers.MayRemoveAsAdmin(dead, places, [Other]));
        // Vendor Co holds the install folder of Other Tool, so it is refused.
        Assert.False(Leftovers.MayRemoveAsAdmin(D("Program Files/Vendor Co"), places, [Other]));
        Assert.False(Leftovers.MayRemoveAsAdmin(places.Windows, places, [Other]));
        // A per-user folder and a shortcut whose target exists are refused as well.
        Assert.False(Leftovers.MayRemoveAsAdmin(D("Me/Roaming/Made Up App"), places, [Other]));
        Assert.False(Leftovers.MayRemoveAsAdmin(working, places, [Other]));
    }

    [Fact]
    public void BroadFoldersArePlacesTheirHoldersAndSharedContainers()
    {
        Assert.True(Leftovers.IsBroad(places.LocalAppData, places, false));
        Assert.True(Leftovers.IsBroad(root, places, false));
        Assert.True(Leftovers.IsBroad(D("Me/Local/Programs"), places, false));
        Assert.False(Leftovers.IsBroad(D("Me/Local/Made Up App"), places, true));
        Assert.False(Leftovers.IsBroad(D("Me/Documents/Project"), places, false));
        // Only the third argument differs between these two calls, and setting it makes the
        // Documents project folder broad.
        Assert.True(Leftovers.IsBroad(D("Me/Documents/Project"), places, true));
    }

    [Fact]
    public void MayRemoveRechecksNameAndPlace()
    {
        var app = new InstalledApp { Name = "Made Up App", Key = "a" };
        // Wraps a path and kind in a fresh Leftover for the same app.
        bool May(string path, LeftoverKind kind) => Leftovers.MayRemove(new Leftover { Path = path, Kind = kind }, app, places);

        Assert.True(May(D("Me/Roaming/Made Up App"), LeftoverKind.Folder));
        Assert.False(May(D("Me/Roaming/Something Else"), LeftoverKind.Folder));
        // Registry keys pass only under HKCU\Software and only with the app's own name; the HKLM
        // twin and a differently named key are refused.
        Assert.True(May(@"HKCU\Software\Made Up App", LeftoverKind.RegistryKey));
        Assert.False(May(@"HKLM\Software\Made Up App", LeftoverKind.RegistryKey));
        Assert.False(May(@"HKCU\Software\Microsoft", LeftoverKind.RegistryKey));
        // A path with nothing on disk counts as gone.
        Assert.True(Leftovers.IsGone(new Leftover { Path = Path.Combine(root, "nothing") }));
    }
}
