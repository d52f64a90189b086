using Crumbs.Core;

namespace Crumbs.Tests;

public class ScanResultTests
{
    [Fact]
    public void ScanIsPartialWithoutMemoryOrDriveReadings()
    {
        Assert.False(new ScanResult().Complete);
        Assert.False(new ScanResult { Snapshot = new() { RamBytes = 8 } }.Complete);
        Assert.True(new ScanResult { Snapshot = new() { RamBytes = 8, DiskTotal = 100 } }.Complete);
    }

    [Fact]
    public void CategoryFractionLeavesOutWhatOpenAppsHold()
    {
        var category = new CleanupCategory
        {
            Items = [new() { Bytes = 300 }, new() { Bytes = 100, Owner = new OwnerApp("Edge", "msedge") }],
        };
        Assert.Equal(0.75, category.Fraction);
        Assert.Equal(0, new CleanupCategory().Fraction);
    }
}
