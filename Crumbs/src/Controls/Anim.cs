using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;

namespace Crumbs.Controls;

/// <summary>The motion shared by the drawn controls: one easing, and smooth changes of a value.</summary>
public static class Anim
{
    /// <summary>Quick at first, then easing gently into place.</summary>
    public static readonly Easing Settle = new SplineEasing(0.1, 0.9, 0.2, 1.0);

    /// <summary>
    /// From now on every change of <paramref name="property"/> glides to its new value over
    /// <paramref name="seconds"/>, and keeps the screen awake while it does. Under reduced motion
    /// the value jumps.
    /// </summary>
    public static void Smooth(Animatable target, AvaloniaProperty<double> property, double seconds = 0.8)
    {
        if (Ticker.ReduceMotion) return;
        target.Transitions ??= new Transitions();
        target.Transitions.Add(new DoubleTransition { Property = property, Duration = TimeSpan.FromSeconds(seconds), Easing = Settle });
        // The transition runs on the render clock, which needs to be awake for it.
        target.PropertyChanged += (_, e) =>
        {
            if (e.Property == property && e.Priority != Avalonia.Data.BindingPriority.Animation)
                CalmRenderTimer.Wake((int)(seconds * 1000) + 100);
        };
    }
}
