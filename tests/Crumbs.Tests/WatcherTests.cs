using System.Reflection;
using Avalonia.Threading;
using Crumbs.Core;
using Crumbs.ViewModels;

namespace Crumbs.Tests;

/// <summary>The watcher's notices, from a scan landing (the demo's backend) to what the notice log records.</summary>
[Collection("AppPaths")]
public sealed class WatcherTests : IDisposable
{
    readonly string old = AppPaths.Data;

    public WatcherTests() => AppPaths.Data = Directory.CreateTempSubdirectory().FullName;

    public void Dispose()
    {
        Directory.Delete(AppPaths.Data, true);
        AppPaths.Data = old;
        // Avalonia keeps the UI dispatcher of the first thread that asks for one; this one lets it go, so
        // the headless UI session can take its own.
        typeof(Dispatcher).GetMethod("ResetForUnitTests", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, null);
    }

    /// <summary>Scans and runs the UI thread's work until the watcher has looked at the result.</summary>
    static void ScanAndWatch(AppModel model, Func<bool> looked)
    {
        model.Scan();
        var until = DateTime.Now.AddSeconds(20);
        while (!looked() && DateTime.Now < until)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
    }

    [Fact]
    public void AScanRaisesStandingAndNewNoticesAndClearsEndedOnes()
    {
        var model = new AppModel(new DemoBackend(), new DemoActions());
        var log = model.NoticeLog;
        // The demo's Recycle Bin holds 1.8 GB, so a 1 GB threshold makes it news.
        model.Settings.Notices.Thresholds[NoticeKind.RecycleBinBig] = Notices.GB;
        new Watcher(model).Start();
        model.Monitor.Start();
        ScanAndWatch(model, () => log.KnownStartup.Count > 0);
        Assert.Contains("RecycleBinBig", log.Standing);
        Assert.DoesNotContain("DiskAlmostFull", log.Standing);
        // The demo's health has app updates, and the first look counts them all as news.
        Assert.True(log.LastShown.ContainsKey(NoticeKind.UpdatesAvailable));
        // The first startup items seen are only remembered.
        Assert.Equal(model.Result.Startup.Count, log.KnownStartup.Count);
        Assert.False(log.LastShown.ContainsKey(NoticeKind.NewStartupItem));
        Assert.True(File.Exists(Path.Combine(AppPaths.Data, "notices.json")));

        // Over the threshold no more, the condition ends; an item the log hasn't seen is news.
        model.Settings.Notices.Thresholds[NoticeKind.RecycleBinBig] = 4 * Notices.GB;
        log.KnownStartup.Remove(log.KnownStartup.First());
        ScanAndWatch(model, () => !log.Standing.Contains("RecycleBinBig"));
        Assert.DoesNotContain("RecycleBinBig", log.Standing);
        Assert.True(log.LastShown.ContainsKey(NoticeKind.NewStartupItem));
    }
}
