/*
 * Builds AppUsage.Runs from four hand-made run records and checks which one LastUsed picks for a
 * packaged app, for a shortcut-launched app and for an app whose shortcut has no date.
 */
using Crumbs.Core;
using Crumbs.Platform;

namespace Crumbs.Tests;

public class AppUsageTests
{
    [Fact]
    public void RunsMatchAStoreAppByFamilyAndAShortcutByName()
    {
        var day = new DateTime(2026, 1, 2);
        var runs = AppUsage.Runs.From([
            new("Vendor.App_abcdefghijklm!App", 2, day, false),
            new("Other_abcdefghijklm!App", 1, day.AddDays(5), false),
            new("Test App.lnk", 1, day.AddDays(1), true),
            new("Undated.lnk", 0, null, true)], _ => null);

        // A packaged app is matched on its PackageFamilyName, the part of the run's id before the
        // '!', so the record two lines down with a different family is ignored.
        Assert.Equal(day, runs.LastUsed(new InstalledApp { Name = "Store App", IsStore = true, PackageFamilyName = "Vendor.App_abcdefghijklm" }, null));
        // A shortcut record is matched on its file name without .lnk.
        Assert.Equal(day.AddDays(1), runs.LastUsed(new InstalledApp { Name = "Test App" }, null));
        // A matching shortcut with no date gives null.
        Assert.Null(runs.LastUsed(new InstalledApp { Name = "Undated" }, null));
    }
}
