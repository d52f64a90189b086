using System;
using System.ComponentModel;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Crumbs.Controls;
using Crumbs.Core;
using Crumbs.Platform;

namespace Crumbs;

internal static class Program
{
    /// <summary>
    /// Windows UI and COM need the main thread in a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Started as administrator only to recycle what needs it, this does that and goes.
        if (args.Length > 0 && args[0] == "--recycle-as-admin") return ElevatedRecycle.Run(args);
        // Test seam, before anything else: a build that hangs at startup.
        if (args.Contains("--selftest-hang")) return SelfTest.Hang();
        // A lone --background, off the login entry, starts a copy with --login added and goes; if that can't be
        // started, this copy carries on by itself.
        if (args is [var only] && only == "--background")
        {
            try
            {
                var start = new ProcessStartInfo(Environment.ProcessPath!, "--background --login") { UseShellExecute = false };
                // Only the process handle is released; the started copy keeps running.
                Process.Start(start)?.Dispose();
                return 0;
            }
            catch (Exception e) when (e is Win32Exception or InvalidOperationException) { /* carry on as this copy */ }
        }

        // The self-test runs before the options are read, with a console attached.
        if (args.Contains("--selftest")) { Cli.Attach(); return SelfTest.Run(args.Contains("--fullscreen")); }

        // Parsed before the CLI and single-instance checks, because both read Demo and the
        // options.
        Options.Parse(args);

        // Reports, plans and the license are handled on the command line, without starting the app.
        if (args.Contains("--report") || args.Contains("--plan") || args.Contains("--activate")
            || args.Contains("--deactivate") || args.Contains("--license")) return Cli.Run(args);

        // --quit asks the copy already on screen to go, so an update or a repair can run, rather than opening a
        // second. Nothing here for someone who doesn't have it running.
        if (args.Contains("--quit"))
        {
            // The running copy's listener wakes on this, stops waiting and quits. With no copy
            // running, the event doesn't exist and nothing happens.
            if (System.Threading.EventWaitHandle.TryOpenExisting(@"Local\IxvaBex.Crumbs.Quit", out var quit)) quit.Set();
            return 0;
        }

        // A console has to be won back before anything is printed, and a process can only ask to do it once, at its own start.
        if (Options.Bench || Options.Perf) Cli.Attach();

        // A second launch with nothing else in it asks the running copy to come forward and goes. --demo, a snapshot,
        // --bench and --perf run side by side on purpose - a tour, a shot, or a look at both at once.
        bool single = !Demo.Active && Options.SnapshotFolder == null && !Options.Bench && !Options.Perf;
        System.Threading.Mutex? mutex = null;
        if (single)
        {
            mutex = new System.Threading.Mutex(true, @"Local\IxvaBex.Crumbs", out var first);
            if (!first)
            {
                // The link is left before Show is signalled, so the running copy finds it once it
                // wakes.
                if (Options.Link is { } link) App.LeaveLink(link);
                if (System.Threading.EventWaitHandle.TryOpenExisting(@"Local\IxvaBex.Crumbs.Show", out var show)) show.Set();
                return 0;
            }
        }
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
        // Keeps the mutex alive for the whole run. If it were collected, its handle would close
        // and a second copy could get in.
        GC.KeepAlive(mutex);
        return 0;
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace()
            .AfterPlatformServicesSetup(_ => CalmRenderTimer.Install())
            .With(new Win32PlatformOptions { RenderingMode = [Win32RenderingMode.Software] });
}
