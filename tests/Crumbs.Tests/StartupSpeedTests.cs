using Crumbs.Core;
using Crumbs.Platform;
using static Crumbs.Platform.StartupSpeed;

namespace Crumbs.Tests;

/// <summary>Start-up times joined from the System log's boot marks and the shell's records, as the Startup page shows them.</summary>
public class StartupSpeedTests
{
    static readonly DateTime T = new(2026, 5, 4, 8, 0, 0);

    [Fact]
    public void BootsAreTimedToSignInAndResumesAndLateSignInsLeftOut()
    {
        var s = T.AddSeconds(1);
        List<BootEvent> events =
        [
            // Cold boot: the kernel started 5 s before the boot record; 30 s on to sign-in.
            new(BootMark.KernelStart, s.AddSeconds(-5)), new(BootMark.Boot, s),
            new(BootMark.Firmware, s, LoaderStart: 9_500, ResetEnd: 2_000, LoaderEnd: 11_500),
            new(BootMark.SignIn, s.AddSeconds(25)), new(BootMark.Desktop, s.AddSeconds(40)),
            // A resume, and a boot whose sign-in came 20 minutes later.
            new(BootMark.Boot, T.AddHours(2), BootType: 2), new(BootMark.SignIn, T.AddHours(2).AddSeconds(10)),
            new(BootMark.Boot, T.AddHours(5)), new(BootMark.SignIn, T.AddHours(5).AddMinutes(20)),
        ];
        List<StartupLaunch> launches =
        [
            new(@"C:\Windows\System32\rundll32.exe C:\Tools\sync helper.dll,Start", s.AddSeconds(26), s.AddSeconds(31)),
            new(@"""C:\Apps\Chat\chat.exe"" --minimized", s.AddSeconds(27), s.AddSeconds(28)),
        ];

        var boot = Assert.Single(Assemble(events, launches));
        Assert.Equal(s.AddSeconds(-5), boot.Boot.Date);
        Assert.Equal((7.5, 32.0, 15.0, 5.0), (boot.Boot.FirmwareSeconds, boot.Boot.WindowsSeconds, boot.Boot.DesktopSeconds, boot.Boot.StartupAppsSeconds));
        // The host's program is the one that counts, and only those taking 2 s or more.
        var slow = Assert.Single(SlowItems([boot.Launches]));
        Assert.Equal(("sync helper.dll", 5.0), (slow.Exe, slow.AverageSeconds));
    }

    [Fact]
    public void ABootOverThreeTimesTheMedianIsUnusualAndLeftOutOfTheAverage()
    {
        var boots = new[] { 20, 22, 24, 200 }.Select((t, i) => new BootTime { Date = T.AddDays(i), WindowsSeconds = t }).ToList();
        var info = Summarize(boots, BootSource.StartupEvents, []);
        Assert.Equal([true, false, false, false], info.Boots.Select(b => b.Unusual));
        Assert.Equal(22, info.AverageSeconds);
    }
}
