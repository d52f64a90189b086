using Crumbs.Core;
using Crumbs.Platform;

namespace Crumbs.Tests;

public class AppUsageTests
{
    [Fact]
    public void Rot13ShiftsLettersOnlyAndReadsBack()
    {
        Assert.Equal("Abgrcnq.rkr 42", AppUsage.Rot13("Notepad.exe 42"));
        Assert.Equal(@"C:\Tools\App.exe", AppUsage.Rot13(AppUsage.Rot13(@"C:\Tools\App.exe")));
    }

    [Fact]
    public void ExpandReplacesAKnownFolderIdOnly()
    {
        var programFiles = new Guid("6D809377-6AF0-444B-8957-A3773F02200E");
        Func<Guid, string?> known = g => g == programFiles ? "/pf" : null;
        Assert.Equal(Path.Combine("/pf", @"Vendor\App.exe"), AppUsage.Expand(@"{6D809377-6AF0-444B-8957-A3773F02200E}\Vendor\App.exe", known));
        Assert.Equal(@"{00000000-0000-0000-0000-000000000001}\x.exe", AppUsage.Expand(@"{00000000-0000-0000-0000-000000000001}\x.exe", known));
        Assert.Equal("Microsoft.Windows.Explorer", AppUsage.Expand("Microsoft.Windows.Explorer", known));
    }

    [Fact]
    public void RunsMatchAStoreAppByFamilyAndAShortcutByName()
    {
        var day = new DateTime(2026, 1, 2);
        var runs = AppUsage.Runs.From([
            new("Vendor.App_abcdefghijklm!App", 2, day, false),
            new("Other_abcdefghijklm!App", 1, day.AddDays(5), false),
            new("Test App.lnk", 1, day.AddDays(1), true),
            new("Undated.lnk", 0, null, true)], _ => null);

        Assert.Equal(day, runs.LastUsed(new InstalledApp { Name = "Store App", IsStore = true, PackageFamilyName = "Vendor.App_abcdefghijklm" }, null));
        Assert.Equal(day.AddDays(1), runs.LastUsed(new InstalledApp { Name = "Test App" }, null));
        Assert.Null(runs.LastUsed(new InstalledApp { Name = "Undated" }, null));
    }
}
