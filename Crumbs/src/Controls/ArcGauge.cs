/*
 * Draws a progress ring as an open 240° arc. The filled part is a stroked arc whose length follows
 * Fraction, and the unfilled part is a row of short radial ticks. When Sweeping is set, a short
 * fixed-length arc glides back and forth along the track. Fraction is smoothed by Anim.Smooth, and
 * Set can bypass that by detaching Transitions for a single assignment.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Crumbs.Controls;

/// <summary>Open 240° ring gauge: dotted track for the unfilled part, gradient arc with optional glow for the filled part, open "C".</summary>
public class ArcGauge : Control
{
    public static readonly StyledProperty<double> FractionProperty =
        AvaloniaProperty.Register<ArcGauge, double>(nameof(Fraction), 0);
    public static readonly StyledProperty<Color> ColorAProperty =
        AvaloniaProperty.Register<ArcGauge, Color>(nameof(ColorA), Crumbs.Theme.T.Hex(0x7DEB97));
    public static readonly StyledProperty<Color> ColorBProperty =
        AvaloniaProperty.Register<ArcGauge, Color>(nameof(ColorB), Crumbs.Theme.T.Good);
    public static readonly StyledProperty<bool> SweepingProperty =
        AvaloniaProperty.Register<ArcGauge, bool>(nameof(Sweeping), false);
    public double Fraction { get => GetValue(FractionProperty); set => SetValue(FractionProperty, value); }
    public Color ColorA { get => GetValue(ColorAProperty); set => SetValue(ColorAProperty, value); }
    public Color ColorB { get => GetValue(ColorBProperty); set => SetValue(ColorBProperty, value); }
    public bool Sweeping { get => GetValue(SweepingProperty); set => SetValue(SweepingProperty, value); }

    /// <summary>
    /// Lw is the stroke width. The arc starts at 150° and spans 240°, so it ends at 390°.
    /// </summary>
    const double Lw = 13, Span = 240, Start = 150;

    static ArcGauge() { AffectsRender<ArcGauge>(FractionProperty, ColorAProperty, ColorBProperty, SweepingProperty); }

    public ArcGauge()
    {
        Anim.Smooth(this, FractionProperty, 1.1);
        Ticker.Watch(this, () => Sweeping);
    }

    /// <summary>Uses the first and last colour as the two ends of the arc's gradient.</summary>
    public void SetColors(Color[] c) { ColorA = c[0]; ColorB = c[^1]; }

    public void Set(double f, bool animate)
    {
        var t = Transitions;
        // With animate false, the transitions are removed so that Fraction jumps straight to f.
        // They are then put back for later changes.
        if (!animate) { Transitions = null; }
        Fraction = f;
        if (!animate) { Transitions = t; }
    }

    public override void Render(DrawingContext ctx)
    {
        // Fit height*1.15 so the open arc makes use of the host's height.
        var size = Math.Min(Bounds.Width, Bounds.Height * 1.15);
        // The centre is lowered by 8% of size so the open ring sits lower in its box.
        var c = new Point(Bounds.Width / 2, Bounds.Height / 2 + size * 0.08);
        // The radius is inset by 6.5, which is half of Lw, so the stroke stays inside size.
        var r = size / 2 - 6.5;
        // Values outside 0..1 are drawn as the nearest end.
        double f = Math.Clamp(Fraction, 0, 1);

        // Track dots: 36 radial segments, unfilled ones only.
        var dot = new Pen(new SolidColorBrush(Crumbs.Theme.T.Ink(0.16)), 2, null, PenLineCap.Round);
        for (int i = 0; i < 36; i++)
        {
            // Tick i sits at t = i/35. For f = 0.5, ticks 0 to 17 (17/35 ≈ 0.486) are skipped,
            // which leaves 18 ticks.
            double t = i / 35.0;
            if (t <= f) continue;
            double a = Start + Span * t;
            ctx.DrawLine(dot, Arc.At(c, r - 4.5, a), Arc.At(c, r + 4.5, a));
        }

        // Below this the round caps wouldn't fit: skip entirely.
        const double MinSweepDeg = 9.75;
        // This compares the filled arc length in pixels with MinSweepDeg. For r = 50 the full span
        // is about 209.4 px, so f must be at least about 0.047.
        if (r * Span * Math.PI / 180 * f >= MinSweepDeg)
        {
            // Gradient spans the ring's width.
            var grad = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(c.X - r, 0, RelativeUnit.Absolute),
                EndPoint   = new RelativePoint(c.X + r, 0, RelativeUnit.Absolute),
                GradientStops =
                {
                    new GradientStop(ColorA, 0),
                    new GradientStop(ColorB, 1),
                },
            };
            var arcGeo = Arc.Geometry(c, r, Start, Span * f);
            // Glow only in the expressive theme.
            if (Crumbs.Theme.T.Expressive)
                using (ctx.PushOpacity(0.35))
                    ctx.DrawGeometry(null,
                        new Pen(new SolidColorBrush(Crumbs.Theme.T.WithOpacity(ColorB, 0.35)), Lw + 10, null, PenLineCap.Round),
                        arcGeo);
            ctx.DrawGeometry(null, new Pen(grad, Lw, null, PenLineCap.Round), arcGeo);
        }

        // Indeterminate state: one arc continuously gliding along the track.
        if (Sweeping)
        {
            // phase eases from 0 to 1 and back with a 2.5 s period. Under reduced motion it stays
            // in the middle of the track.
            double phase = Ticker.ReduceMotion ? 0.5 : 0.5 - 0.5 * Math.Cos(Ticker.Now / 1.25 * Math.PI);
            double sweepDeg = 36 * 0.9;
            // a runs from 150° to 357.6°, so the 32.4° arc ends exactly at Start + Span.
            double a = Start + phase * (Span - sweepDeg);
            // This gradient follows the sweeping arc's own chord, so its fade moves with the arc.
            var grad = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(Arc.At(c, r, a), RelativeUnit.Absolute),
                EndPoint   = new RelativePoint(Arc.At(c, r, a + sweepDeg), RelativeUnit.Absolute),
                GradientStops =
                {
                    new GradientStop(Crumbs.Theme.T.WithOpacity(Crumbs.Theme.T.Accent, 0.1), 0),
                    new GradientStop(Crumbs.Theme.T.AccentLight, 1),
                },
            };
            ctx.DrawGeometry(null, new Pen(grad, Lw, null, PenLineCap.Round), Arc.Geometry(c, r, a, sweepDeg));
        }
    }
}
