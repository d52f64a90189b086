using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;

namespace Crumbs.Controls;

/// <summary>
/// The frame clock for drawn animations. A control asks to be watched, with an optional test of
/// whether it is moving right now; while any watched control on screen is moving, each frame
/// redraws it and keeps the render timer awake. With nothing moving the ticker only polls, four
/// times a second, so an idle window costs next to nothing; with no window it stops.
/// </summary>
public static class Ticker
{
    private sealed class Watched(Func<bool>? moving)
    {
        public readonly Func<bool>? Moving = moving;
        public bool On = true;
    }

    // Every watched control, and the ones on screen now; a control off screen is only held by
    // the first, weakly, so a page that is thrown away is not kept alive.
    private static readonly ConditionalWeakTable<Visual, Watched> all = new();
    private static readonly Dictionary<Visual, Watched> shown = new();
    private static readonly Stopwatch clock = Stopwatch.StartNew();
    private static DispatcherTimer? timer;
    private static double lastFrameMs = -1;
    private const double IdlePollMs = 250;

    /// <summary>Seconds since start, the time every animation is drawn at.</summary>
    public static double Now => clock.Elapsed.TotalSeconds;

    /// <summary>
    /// Windows' "show animations" setting turned off. Animations then hold still, or jump to
    /// their end.
    /// </summary>
    public static bool ReduceMotion { get; set; } = !AnimationsOn();

    /// <summary>Frames in which something moved.</summary>
    public static long Frames { get; private set; }

    /// <summary>Times the ticker looked for something to move, moving or not.</summary>
    public static long Polls { get; private set; }

    /// <summary>Frames that came more than twice the frame time after the one before.</summary>
    public static int Late { get; set; }

    /// <summary>The longest wait between two moving frames.</summary>
    public static double LongestGapMs { get; set; }

    public static void Watch(Visual v, Func<bool>? moving = null)
    {
        var w = new Watched(moving);
        all.AddOrUpdate(v, w);
        v.AttachedToVisualTree += (_, _) =>
        {
            if (!w.On) return;
            shown[v] = w;
            Start();
        };
        v.DetachedFromVisualTree += (_, _) => shown.Remove(v);
        if (TopLevel.GetTopLevel(v) != null) { shown[v] = w; Start(); }
    }

    /// <summary>Stops redrawing the control; it is not watched again when it comes back on screen.</summary>
    public static void Unwatch(Visual v)
    {
        if (all.TryGetValue(v, out var w)) w.On = false;
        shown.Remove(v);
    }

    private static void Start()
    {
        if (timer != null) return;
        timer = new DispatcherTimer(TimeSpan.FromMilliseconds(IdlePollMs), DispatcherPriority.Background, (_, _) => Tick());
        timer.Start();
        // The first look comes straight away rather than after an idle poll.
        Dispatcher.UIThread.Post(Tick, DispatcherPriority.Background);
    }

    private static void Tick()
    {
        // Nothing watched on screen (the window closed): the ticker stops until a control comes back.
        if (shown.Count == 0)
        {
            timer?.Stop();
            timer = null;
            return;
        }
        Polls++;
        bool moved = false;
        // A copy, because redrawing may add or drop watched controls.
        foreach (var (v, w) in new List<KeyValuePair<Visual, Watched>>(shown))
        {
            if (!v.IsEffectivelyVisible || (w.Moving != null && !w.Moving())) continue;
            v.InvalidateVisual();
            moved = true;
        }

        var nowMs = clock.Elapsed.TotalMilliseconds;
        var frameMs = CalmRenderTimer.FrameMs;
        if (moved)
        {
            Frames++;
            if (lastFrameMs >= 0)
            {
                var gap = nowMs - lastFrameMs;
                if (gap > frameMs * 2) Late++;
                LongestGapMs = Math.Max(LongestGapMs, gap);
            }
            lastFrameMs = nowMs;
            // The frame has to reach the screen, so the render timer stays up a little past it.
            CalmRenderTimer.Wake((int)(frameMs * 4));
        }
        else lastFrameMs = -1;

        // Frame rate while something moves, the slow poll otherwise.
        var interval = TimeSpan.FromMilliseconds(moved ? frameMs : IdlePollMs);
        if (timer != null && timer.Interval != interval) timer.Interval = interval;
    }

    // SPI_GETCLIENTAREAANIMATION: false when the user turned animations off in Windows.
    private static bool AnimationsOn()
    {
        if (!OperatingSystem.IsWindows()) return true;
        bool on = true;
        return !SystemParametersInfo(0x1042, 0, ref on, 0) || on;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint action, uint param, ref bool value, uint winIni);
}
