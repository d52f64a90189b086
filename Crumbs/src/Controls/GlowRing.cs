/*
 * Draws a progress ring: a faint full track, a two-color arc running clockwise from 12 o'clock for
 * Fraction, and, while Sweeping, a short band circling the track. Fraction changes are smoothed
 * through Anim, and animated changes switch the drop-shadow glow off until the value has held for
 * 300 ms. UpdateGlow is the single place that decides whether the effect is present, and it reruns
 * whenever one of its inputs changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using Crumbs.Theme;

namespace Crumbs.Controls;

/// <summary>Ring that fills clockwise from 12 o'clock.</summary>
public class GlowRing : Control
{
    public static readonly StyledProperty<double> FractionProperty =
        AvaloniaProperty.Register<GlowRing, double>(nameof(Fraction));

    public static readonly StyledProperty<Color> ColorAProperty =
        AvaloniaProperty.Register<GlowRing, Color>(nameof(ColorA), T.Hex(0x7DEB97));

    public static readonly StyledProperty<Color> ColorBProperty =
        AvaloniaProperty.Register<GlowRing, Color>(nameof(ColorB), T.Good);

    public static readonly StyledProperty<double> LineWidthProperty =
        AvaloniaProperty.Register<GlowRing, double>(nameof(LineWidth), 10);

    public static readonly StyledProperty<bool> GlowProperty =
        AvaloniaProperty.Register<GlowRing, bool>(nameof(Glow), true);

    public static readonly StyledProperty<bool> SweepingProperty =
        AvaloniaProperty.Register<GlowRing, bool>(nameof(Sweeping));

    public static readonly StyledProperty<bool> ShowFillProperty =
        AvaloniaProperty.Register<GlowRing, bool>(nameof(ShowFill), true);

    public static readonly StyledProperty<Color> SweepColorProperty =
        AvaloniaProperty.Register<GlowRing, Color>(nameof(SweepColor), Colors.White);

    public double Fraction
    {
        get => GetValue(FractionProperty);
        set => SetValue(FractionProperty, value);
    }

    public Color ColorA
    {
        get => GetValue(ColorAProperty);
        set => SetValue(ColorAProperty, value);
    }

    public Color ColorB
    {
        get => GetValue(ColorBProperty);
        set => SetValue(ColorBProperty, value);
    }

    public double LineWidth
    {
        get => GetValue(LineWidthProperty);
        set => SetValue(LineWidthProperty, value);
    }

    public bool Glow
    {
        get => GetValue(GlowProperty);
        set => SetValue(GlowProperty, value);
    }

    public bool Sweeping
    {
        get => GetValue(SweepingProperty);
        set => SetValue(SweepingProperty, value);
    }

    public bool ShowFill
    {
        get => GetValue(ShowFillProperty);
        set => SetValue(ShowFillProperty, value);
    }

    public Color SweepColor
    {
        get => GetValue(SweepColorProperty);
        set => SetValue(SweepColorProperty, value);
    }

    /// <summary>
    /// True while Fraction is being animated; it suppresses the glow.
    /// </summary>
    private bool filling;
    /// <summary>
    /// Created on the first animated change and reused; its tick ends the filling state.
    /// </summary>
    private DispatcherTimer? settled;

    static GlowRing()
    {
        AffectsRender<GlowRing>(FractionProperty, ColorAProperty, ColorBProperty,
            LineWidthProperty, SweepingProperty, ShowFillProperty);
    }

    public GlowRing()
    {
        Anim.Smooth(this, FractionProperty);
        Ticker.Watch(this, () => Sweeping);
        UpdateGlow();
    }

    public void SetColors(Color[] c)
    {
        ColorA = c[0];
        ColorB = c[c.Length - 1];
    }

    /// <summary>Jump to a value, optionally without animating.</summary>
    public void Set(double f, bool animate)
    {
        // Clearing Transitions for the one assignment makes the value land at once; the saved list
        // is then restored.
        var t = Transitions;
        if (!animate) Transitions = null;
        Fraction = f;
        if (!animate) Transitions = t;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Drop-shadow with alpha on every changing frame forces offscreen
        // compositing, which spreads to every control overlapping this one.
        // Flag the ring as filling and drop the shadow while the fraction is
        // animating; it comes back once the value has been steady for a beat.
        if (change.Property == FractionProperty && change.Priority == BindingPriority.Animation)
            Filling();

        if (change.Property == GlowProperty
            || change.Property == ColorBProperty
            || change.Property == LineWidthProperty
            || change.Property == SweepingProperty
            || change.Property == ShowFillProperty)
            UpdateGlow();
    }

    private void Filling()
    {
        if (settled == null)
        {
            settled = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            settled.Tick += (_, _) =>
            {
                settled.Stop();
                filling = false;
                UpdateGlow();
            };
        }
        // Each animated frame restarts the 300 ms countdown, so the glow returns 300 ms after the
        // last frame.
        settled.Stop();
        settled.Start();
        // Only the first frame of a run rebuilds the effect.
        if (filling) return;
        filling = true;
        UpdateGlow();
    }

    private void UpdateGlow()
    {
        // The glow shows only when Glow is on, T.Expressive is set, the fill is visible, and the
        // ring is neither sweeping nor filling. The blur grows with line width: a width of 10
        // gives 16.
        Effect = Glow && T.Expressive && ShowFill && !Sweeping && !filling
            ? new DropShadowEffect
            {
                Color = T.WithOpacity(ColorB, 0.35),
                BlurRadius = LineWidth * 1.6,
                OffsetX = 0,
                OffsetY = 0,
                Opacity = 1,
            }
            : null;
    }

    public override void Render(DrawingContext ctx)
    {
        double size = Math.Min(Bounds.Width, Bounds.Height);
        double thickness = LineWidth;
        // There is nothing to draw when the stroke would fill the whole box.
        if (size <= thickness) return;

        var center = new Point(Bounds.Width / 2, Bounds.Height / 2);
        // Inset by half the stroke so the stroke's outer edge touches the bounds.
        double radius = size / 2 - thickness / 2;

        var track = new Pen(new SolidColorBrush(T.Ink(0.07)), thickness);
        ctx.DrawEllipse(null, track, center, radius, radius);

        double fraction = Math.Clamp(Fraction, 0, 1);
        // Skips arcs shorter than three quarters of the stroke width, which the round caps would
        // turn into a lone dot.
        if (ShowFill && 2 * Math.PI * radius * fraction >= thickness * 0.75)
        {
            double startAngle = -90;
            double sweepAngle = fraction * 360;

            // The angle the round start cap reaches behind 12 o'clock: thickness 10 and radius 45
            // give about 6.4 degrees.
            double capDeg = thickness / 2 / radius * 180 / Math.PI;

            // Starting the brush that far back paints the start cap in ColorA instead of wrapping
            // it into the end color. The brush angle counts from the top, and Arc.Geometry's -90
            // is also the top.
            var fill = Arc.Along(-capDeg, sweepAngle + capDeg, ColorA, ColorB);
            var pen = new Pen(fill, thickness, lineCap: PenLineCap.Round);
            ctx.DrawGeometry(null, pen, Arc.Geometry(center, radius, startAngle, sweepAngle));
        }

        if (Sweeping)
        {
            // One turn every 1.6 units of Ticker.Now; reduced motion parks the band at the top.
            double start = Ticker.ReduceMotion ? 0 : Ticker.Now % 1.6 / 1.6 * 360;
            var sweep = Arc.Along(start, 50,
                T.WithOpacity(SweepColor, 0), T.WithOpacity(SweepColor, 0.85));
            var pen = new Pen(sweep, thickness, lineCap: PenLineCap.Round);
            // The brush takes start measured from the top, and the arc takes start - 90 measured
            // from the X axis, so both land on the same spot.
            ctx.DrawGeometry(null, pen, Arc.Geometry(center, radius, start - 90, 50));
        }
    }
}
