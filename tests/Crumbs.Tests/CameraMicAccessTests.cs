using Crumbs.Core;
using Crumbs.Platform;

namespace Crumbs.Tests;

/// <summary>Camera, microphone and location access, read from a consent store built in memory.</summary>
public class CameraMicAccessTests
{
    static CameraMicAccess.KeyReader Store(Dictionary<string, string[]> keys, Dictionary<string, object> values) =>
        new(path => keys.GetValueOrDefault(path), (path, name) => values.GetValueOrDefault(path + "|" + name));

    [Fact]
    public void AccessLayersDenialsAndListsAppsInUseFirst()
    {
        const string Camera = "Microsoft.WindowsCamera_8wekyb3d8bbwe";
        long t = new DateTime(2026, 5, 1).ToFileTimeUtc();
        var user = Store(
            new() { ["webcam"] = [Camera, "NonPackaged"], ["webcam\\NonPackaged"] = [@"C:#Tools#cam.exe"] },
            new()
            {
                ["webcam|Value"] = "Allow", ["webcam\\NonPackaged|Value"] = "Deny",
                [$"webcam\\{Camera}|LastUsedTimeStart"] = t + 10, [$"webcam\\{Camera}|LastUsedTimeStop"] = t,
                [@"webcam\NonPackaged\C:#Tools#cam.exe|LastUsedTimeStart"] = t - 10, [@"webcam\NonPackaged\C:#Tools#cam.exe|LastUsedTimeStop"] = t + 20,
            });
        var machine = Store(new() { ["webcam"] = [], ["location"] = [] }, new() { ["location|Value"] = "Deny" });

        var rows = CameraMicAccess.Read(user, machine, family => family == Camera ? "Camera" : null, _ => true);

        // No microphone in either store: no row for it.
        Assert.Equal([PrivacyCapability.Camera, PrivacyCapability.Location], rows.Select(r => r.Capability));
        Assert.False(rows[1].DeviceAllowed);
        var (app, desktop) = (rows[0].Apps[0], rows[0].Apps[1]);
        Assert.Equal(("Camera", true, true), (app.Name, app.InUse, app.Allowed));
        // Desktop apps are turned off as a group; this one stopped after it started, so isn't in use.
        Assert.Equal((@"C:\Tools\cam.exe", false, false), (desktop.Id, desktop.InUse, desktop.Allowed));
        Assert.Equal(DateTime.FromFileTimeUtc(t + 20).ToLocalTime(), desktop.LastUsed);
    }
}
