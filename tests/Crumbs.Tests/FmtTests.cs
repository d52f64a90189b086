/*
 * Pins the text formatting helpers with exact expected strings: plurals, byte sizes, durations,
 * relative times and last-opened phrases. Each case sits on or near a unit boundary, so the
 * rounding and step-up rules show in the result.
 */
using System.Globalization;
using Crumbs.Core;

namespace Crumbs.Tests;

public class FmtTests
{
    [Fact]
    public void PluralAddsAnSOnlyWhenNotOne()
    {
        Assert.Equal("1 app", Fmt.Plural(1, "app"));
        Assert.Equal("2 apps", Fmt.Plural(2, "app"));
        Assert.Equal("2 entries", Fmt.Plural(2, "entry", "entries"));
        Assert.Equal(("", "s"), (Fmt.S(1), Fmt.S(0)));
    }

    [Fact]
    public void BytesStartAtKilobytesAndStepUpBeforeFourDigits()
    {
        // Invariant culture fixes the decimal point as '.', so "1.5 MB" matches on any machine.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Assert.Equal("0 KB", Fmt.Bytes(-5L));
        Assert.Equal("0 KB", Fmt.Bytes(0.5));
        Assert.Equal("1 KB", Fmt.Bytes(500L));
        // 999 KB stays in kilobytes and 1000 KB steps up to MB. 1536 KB gives 1.5 MB, and 1280 MB
        // gives 1.25 GB.
        Assert.Equal("999 KB", Fmt.Bytes(999L * 1024));
        Assert.EndsWith(" MB", Fmt.Bytes(1000L * 1024));
        Assert.Equal("1.5 MB", Fmt.Bytes(1536L * 1024));
        Assert.Equal("1.25 GB", Fmt.Bytes(1280L * 1024 * 1024));
        Assert.Equal("2048 PB", Fmt.Bytes(2048.0 * (1L << 50))); // PB is the largest unit
    }

    [Fact]
    public void DurationRoundsToItsLargestUnit()
    {
        Assert.Equal("1m", Fmt.Duration(TimeSpan.FromSeconds(20)));
        Assert.Equal("24h", Fmt.Duration(TimeSpan.FromHours(23.6)));
        Assert.Equal("3d", Fmt.Duration(TimeSpan.FromDays(2.6)));
    }

    [Fact]
    public void RelativeSaysHowLongAgo()
    {
        var now = DateTime.Now;
        // Relative is given no current time, so the offsets sit mid-unit, where a little clock
        // drift cannot cross a boundary. 5.5 minutes reads 5, and 90 minutes reads 1 hour.
        Assert.Equal("just now", Fmt.Relative(now.AddSeconds(-30)));
        Assert.Equal("5 minutes ago", Fmt.Relative(now.AddMinutes(-5.5)));
        Assert.Equal("1 hour ago", Fmt.Relative(now.AddMinutes(-90)));
        Assert.Equal("3 days ago", Fmt.Relative(now.AddDays(-3)));
    }

    [Theory]
    [InlineData(-1, "Opened today")]
    [InlineData(1, "Opened yesterday")]
    [InlineData(13, "Opened 13 days ago")]
    [InlineData(20, "Opened 2 weeks ago")]
    [InlineData(75, "Opened 2 months ago")]
    [InlineData(90, "Not opened in 3 months")]
    [InlineData(360, "Not opened in a year")]
    [InlineData(730, "Not opened in a year")]
    [InlineData(731, "Not opened in 2 years")]
    public void LastOpenedCountsCalendarDays(int days, string text)
    {
        var now = new DateTime(2026, 6, 15, 8, 0, 0);
        // Each time is 18:00 on the day `days` back from 08:00 on 15 June: that many calendar days
        // earlier, but 14 hours short in elapsed time. For 13, that is 12 days 14 hours, yet it
        // reads 13 days. For -1 the time is in the future and reads today.
        Assert.Equal(text, Fmt.LastOpened(now.AddDays(-days).AddHours(10), now));
    }
}
