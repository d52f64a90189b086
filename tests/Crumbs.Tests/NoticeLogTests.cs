/*
 * Checks the rules that decide whether a notice may be shown: once a day per kind, the global and
 * per-kind switches, the licence gate, once per subject for standing conditions, and a cap of
 * three a day. Day is a fixed morning, so same-day and next-day cases are exact.
 */
using Crumbs.Core;

namespace Crumbs.Tests;

public class NoticeLogTests
{
    static readonly DateTime Day = new(2026, 3, 2, 9, 0, 0);
    static readonly NoticeSettings On = new();

    [Fact]
    public void ANoticeShownTodayWaitsForTomorrow()
    {
        var log = new NoticeLog();
        Assert.True(log.MayShow(NoticeKind.JunkBuiltUp, On, Day));
        log.Shown(NoticeKind.JunkBuiltUp, Day);
        // Five hours later is still the same calendar day, so the notice waits; the next day it
        // may show again.
        Assert.False(log.MayShow(NoticeKind.JunkBuiltUp, On, Day.AddHours(5)));
        Assert.True(log.MayShow(NoticeKind.JunkBuiltUp, On, Day.AddDays(1)));
    }

    [Fact]
    public void SwitchesAndLicenceGateNotices()
    {
        var log = new NoticeLog();
        Assert.False(log.MayShow(NoticeKind.JunkBuiltUp, new NoticeSettings { Enabled = false }, Day));
        Assert.False(log.MayShow(NoticeKind.JunkBuiltUp,
            new NoticeSettings { Kinds = { [NoticeKind.JunkBuiltUp] = false } }, Day));
        // Scheduled cleaning is on by default but Pro.
        Assert.False(log.MayShow(NoticeKind.ScheduledCleaningFinished, On, Day));
        Assert.True(log.MayShow(NoticeKind.ScheduledCleaningFinished, On, Day, licensed: true));
    }

    [Fact]
    public void AStandingConditionIsAnnouncedOncePerSubject()
    {
        var log = new NoticeLog();
        log.Shown(NoticeKind.DriveHasTrash, Day, "E:");
        var next = Day.AddDays(1);
        // A new day does not announce E: again; only Cleared opens it up again, and F: is a
        // separate subject.
        Assert.False(log.MayShow(NoticeKind.DriveHasTrash, On, next, "E:"));
        Assert.True(log.MayShow(NoticeKind.DriveHasTrash, On, next, "F:"));
        log.Cleared(NoticeKind.DriveHasTrash, "E:");
        Assert.True(log.MayShow(NoticeKind.DriveHasTrash, On, next, "E:"));
    }

    [Fact]
    public void AtMostThreeNoticesADay()
    {
        var log = new NoticeLog();
        log.Shown(NoticeKind.UpdatesAvailable, Day.AddDays(-1));
        log.Shown(NoticeKind.JunkBuiltUp, Day);
        log.Shown(NoticeKind.NewStartupItem, Day);
        Assert.True(log.MayShow(NoticeKind.LeftoversFound, On, Day)); // yesterday's does not count
        // Showing UpdatesAvailable again today makes three for Day, so a fourth is refused until
        // the next day.
        log.Shown(NoticeKind.UpdatesAvailable, Day);
        Assert.False(log.MayShow(NoticeKind.LeftoversFound, On, Day));
        Assert.True(log.MayShow(NoticeKind.LeftoversFound, On, Day.AddDays(1)));
    }
}
