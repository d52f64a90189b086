using System;
using System.Diagnostics;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace Crumbs.Controls;

/// <summary>
/// Keeps the screen refreshing only while something moves. Avalonia's render loop already stops
/// ticking when nothing changes; this holds it awake, frame by frame, for a while after anything
/// that starts movement (input, a model change, a popup, an animation frame from
/// <see cref="Ticker"/>), and lets it go back to sleep after. Asleep, while no window is open,
/// stops even that. Ticks, Wakes, FrameMs and Pacing are what --perf reports.
/// </summary>
public static class CalmRenderTimer
{
    private static readonly Stopwatch clock = Stopwatch.StartNew();
    private static double awakeUntilMs;
    private static double lastTickMs = -1;
    private static bool pumping;
    private static bool asleep;

    /// <summary>Frames this timer held the screen awake for.</summary>
    public static long Ticks { get; private set; }

    /// <summary>Times it went from sleeping to awake.</summary>
    public static long Wakes { get; private set; }

    /// <summary>The measured time between two frames; 60 Hz until the first frames are in.</summary>
    public static double FrameMs { get; private set; } = 1000 / 60.0;

    /// <summary>What paces the frames.</summary>
    public static string Pacing { get; private set; } = "not installed";

    /// <summary>With no window open nothing needs drawing: wakes are ignored until it is cleared.</summary>
    public static bool Asleep
    {
        get => asleep;
        set
        {
            asleep = value;
            if (value) awakeUntilMs = 0;
        }
    }

    /// <summary>Called once the platform is set up, before any window.</summary>
    public static void Install()
    {
        // Frames are asked of each window's render loop, which the platform paces: the compositor's
        // vertical blank on Windows, a timer elsewhere.
        Pacing = OperatingSystem.IsWindows() ? "the desktop compositor" : "the platform render timer";
    }

    /// <summary>Pointer, wheel and key input anywhere keeps the screen awake for half a second.</summary>
    public static void WakeOnInput()
    {
        foreach (var e in new RoutedEvent[] { InputElement.PointerMovedEvent, InputElement.PointerPressedEvent,
                     InputElement.PointerReleasedEvent, InputElement.PointerWheelChangedEvent, InputElement.KeyDownEvent })
            e.AddClassHandler(typeof(TopLevel), (_, _) => Wake(500), RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    /// <summary>Keeps the screen refreshing for at least <paramref name="ms"/> from now.</summary>
    public static void Wake(int ms)
    {
        // Frames are asked for on the UI thread; a wake from elsewhere is passed there.
        if (!Dispatcher.UIThread.CheckAccess()) { Dispatcher.UIThread.Post(() => Wake(ms)); return; }
        if (asleep) return;
        awakeUntilMs = Math.Max(awakeUntilMs, clock.Elapsed.TotalMilliseconds + ms);
        if (pumping) return;
        lastTickMs = -1;
        if (Request()) Wakes++;
    }

    /// <summary>Asks for the next frame; false when no window is open to draw one.</summary>
    private static bool Request()
    {
        var windows = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows;
        // Only one window carries the frame clock; the render loop is shared by all of them.
        var window = windows?.FirstOrDefault(w => w.IsVisible);
        window?.RequestAnimationFrame(OnFrame);
        return pumping = window != null;
    }

    private static void OnFrame(TimeSpan _)
    {
        Ticks++;
        var now = clock.Elapsed.TotalMilliseconds;
        // A gap longer than a tenth of a second is a pause, not a frame time.
        if (lastTickMs >= 0 && now - lastTickMs < 100) FrameMs = FrameMs * 0.9 + (now - lastTickMs) * 0.1;
        lastTickMs = now;
        if (!asleep && now < awakeUntilMs) Request();
        else pumping = false;
    }
}
