using Crumbs.Core;
using Crumbs.Platform;

namespace Crumbs.Tests;

/// <summary>The Uninstaller's app sizes: measured in the background once, then remembered while the folder is unchanged.</summary>
public class AppSizesTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("crumbs-sizes-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void ASizeIsMeasuredOnceAndRemeasuredWhenTheFolderChanges()
    {
        var folder = Directory.CreateDirectory(Path.Combine(root, "Tool")).FullName;
        File.WriteAllBytes(Path.Combine(folder, "tool.exe"), new byte[10_000]);
        var file = Path.Combine(root, "app-sizes.json");
        var app = new InstalledApp { Name = "Tool", EstimatedBytes = 1 };
        List<(InstalledApp, string)> work = [(app, folder)];

        var cache = AppSizes.Cache.Load(file);
        var pending = AppSizes.UseRemembered(work, cache);
        long? reported = null;
        AppSizes.MeasureAll(pending, cache, (_, bytes) => reported = bytes, [folder], CancellationToken.None);
        Assert.True(reported >= 10_000);

        // Remembered across a restart: nothing left to measure.
        var again = new InstalledApp { Name = "Tool" };
        Assert.Empty(AppSizes.UseRemembered([(again, folder)], AppSizes.Cache.Load(file)));
        Assert.Equal(reported, again.MeasuredBytes);

        // An install or update touches the folder, so it is measured again.
        Directory.SetLastWriteTimeUtc(folder, DateTime.UtcNow.AddMinutes(1));
        Assert.Single(AppSizes.UseRemembered(work, AppSizes.Cache.Load(file)));
        Assert.Null(AppSizes.Measure(Path.Combine(root, "gone"), CancellationToken.None));
    }
}
