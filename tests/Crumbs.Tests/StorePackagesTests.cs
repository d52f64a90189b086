/*
 * Checks that StorePackages.IsFullName accepts only a complete package full name, rejecting a
 * shorter name, one with trailing quoted command text, and null.
 */
using Crumbs.Platform;

namespace Crumbs.Tests;

public class StorePackagesTests
{
    [Fact]
    public void OnlyWellFormedFullNamesAreHandedToPowerShell()
    {
        Assert.True(StorePackages.IsFullName("Microsoft.WindowsCalculator_11.2502.2.0_x64__8wekyb3d8bbwe"));
        Assert.False(StorePackages.IsFullName("Microsoft.WindowsCalculator_8wekyb3d8bbwe"));
        Assert.False(StorePackages.IsFullName("Evil_1.0.0.0_x64__8wekyb3d8bbwe'; Remove-Item C:\\"));
        Assert.False(StorePackages.IsFullName(null));
    }
}
