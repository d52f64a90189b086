using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace Crumbs.Controls;

/// <summary>Edge fades on the scroll boards: the "scrolling" class is set while a scroll is in progress and cleared 1.2 s after the last offset change.</summary>
public static class ScrollFade
{
    /// <summary>
    /// This registers a class handler for every ScrollViewer; each further call adds another
    /// handler.
    /// </summary>
    public static void Install()
    {
        ScrollViewer.ScrollChangedEvent.AddClassHandler<ScrollViewer>((sv, e) =>
        {
            // Events without an offset change, such as extent or viewport changes, leave the class
            // untouched.
            if (e.OffsetDelta.Y == 0 && e.OffsetDelta.X == 0) return;
            sv.Classes.Set("scrolling", true);
            // The timer lives in Tag, one per viewer, and replaces any other Tag value.
            if (sv.Tag is not DispatcherTimer t)
            {
                t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.2) };
                t.Tick += (_, _) => { t.Stop(); sv.Classes.Set("scrolling", false); CalmRenderTimer.Wake(500); };
                sv.Tag = t;
            }
            // Restarting the timer on every offset change means it fires only 1.2 s after the last
            // one.
            t.Stop();
            t.Start();
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }
}
