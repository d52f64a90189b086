using Crumbs.Core;

namespace Crumbs.Tests;

public class FmtTests
{
    [Fact]
    public void PluralAddsAnSOnlyWhenNotOne()
    {
        Assert.Equal("1 app", Fmt.Plural(1, "app"));
        Assert.Equal("2 apps", Fmt.Plural(2, "app"));
    }
}
