/*
 * Checks two startup readers. In the approved-state bytes, a null value counts as approved, an odd
 * first byte means off, and the change time sits at byte offset four. FromTask turns
 * scheduled-task XML into a startup item only when it has a logon trigger.
 */
using Crumbs.Core;
using Crumbs.Platform;

namespace Crumbs.Tests;

public class StartupTests
{
    [Fact]
    public void ApprovedValueIsOffWhenItsFirstByteIsOdd()
    {
        var when = new DateTime(2025, 1, 1);
        byte[] off = StartupChanges.Approved(false, when);
        Assert.True(Startup.IsApproved(null));
        Assert.True(Startup.IsApproved(StartupChanges.Approved(true, when)));
        Assert.False(Startup.IsApproved(off));
        Assert.Equal(when.ToFileTimeUtc(), BitConverter.ToInt64(off, 4));
    }

    [Fact]
    public void ALogOnTaskIsReadWithItsProgramAndFlaggedWhenItIsGone()
    {
        // The crumbs-gone folder is never created, so the program is expected to be flagged as
        // missing.
        string exe = Path.Combine(Path.GetTempPath(), "crumbs-gone", "Helper App.exe");
        string Xml(string trigger) => "<Task xmlns='http://schemas.microsoft.com/windows/2004/02/mit/task'><Triggers>" + trigger
            + $"</Triggers><Actions><Exec><Command>{exe}</Command><Arguments>--quiet</Arguments></Exec></Actions></Task>";

        var item = Startup.FromTask(@"\Vendor\HelperAtLogon", "HelperAtLogon", Xml("<LogonTrigger><Enabled>true</Enabled></LogonTrigger>"), true)!;

        Assert.Equal(($"\"{exe}\" --quiet", exe, true, StartupSource.ScheduledTask, false), (item.Command, item.Target, item.TargetMissing, item.Source, item.IsUserScope));
        Assert.Null(Startup.FromTask(@"\Daily", "Daily", Xml("<CalendarTrigger/>"), true));
    }
}
