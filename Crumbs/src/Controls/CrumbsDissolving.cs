using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Crumbs.Controls;

/// <summary>Loading glyph: golden crumbs rising and fading over a soft card, with two stacked rhombi on top.</summary>
public class CrumbsDissolving : Control
{
    public CrumbsDissolving()
    {
        // Size is fixed at 42 × 42; the piece and rhombus offsets are tuned to it.
        Width = Height = 42;
        Ticker.Watch(this);
    }

    public override void Render(DrawingContext ctx)
    {
        var s = Bounds.Size;
        var home = new Rect(s);

        // The card the motif sits on.
        ctx.DrawRectangle(new SolidColorBrush(Crumbs.Theme.T.Ink(0.05)), null, home, 9, 9);

        // The clip cuts pieces off at the card's rounded edge as they leave it.
        using (ctx.PushClip(new RoundedRect(home, 9)))
        {
            if (!Ticker.ReduceMotion)
            {
                double now = Ticker.Now;
                double h = s.Height * 0.5;
                for (int i = 0; i < Pieces.Length; i++)
                {
                    var (fx, ph, d, drift, spin) = Pieces[i];
                    // Phases are spaced by 0.125, so the eight pieces are evenly staggered through
                    // the cycle.
                    double p = (now / 1.25 + ph) % 1;   // 1.25 s per cycle, each piece offset by its phase

                    // Moves down from the middle, slow at first then gathering, drifting sideways and shrinking.
                    double rise = (s.Height - h + 6) * p * p;
                    double x = s.Width * fx + drift * p;
                    double cy = h + rise;
                    double sz = d * (1 - 0.25 * p);
                    // Alpha fades in over the first 8% of the cycle, then falls as 1 − p²,
                    // reaching 0 at p = 1 so the wrap is hidden.
                    double alpha = p < 0.08 ? p / 0.08 : 1 - p * p;

                    var brush = new LinearGradientBrush
                    {
                        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                        EndPoint   = new RelativePoint(1, 1, RelativeUnit.Relative),
                        GradientStops = { new GradientStop(Crumbs.Theme.T.Hex(0xFFDCA0), 0), new GradientStop(Crumbs.Theme.T.Hex(0xE8963A), 1) },
                    };
                    // Rotation comes before translation, so each piece spins about its own centre.
                    using (ctx.PushOpacity(alpha))
                        using (ctx.PushTransform(Matrix.CreateRotation(spin * p * Math.PI / 180) * Matrix.CreateTranslation(x, cy)))
                            ctx.DrawGeometry(brush, null, Crumb.Geometry(i, new Rect(-sz / 2, -sz / 2, sz, sz)));
                }
            }

            // Two rhombi drawn on top in every frame.
            double cx = s.Width / 2;

            // Three rear copies give each rhombus a stacked shadow.
            for (double dy = 3; dy >= 0; dy--)
                ctx.DrawGeometry(new SolidColorBrush(dy > 0 ? Crumbs.Theme.T.Hex(0xC9461A) : Crumbs.Theme.T.Hex(0xF2802F)), null, Rhombus(cx, s.Height * 0.36 + dy, 10, 5.6));
            // The upper rhombus is drawn second so it overlaps the lower one. In each loop dy = 0
            // is drawn last, in the light face colour.
            for (double dy = 3; dy >= 0; dy--)
                ctx.DrawGeometry(new SolidColorBrush(dy > 0 ? Crumbs.Theme.T.Hex(0xE9B98E) : Crumbs.Theme.T.Hex(0xFFE9D2)), null, Rhombus(cx, s.Height * 0.24 + dy, 10, 5.6));
        }
    }

    /// <summary>
    /// a is the half-width and b the half-height, so (10, 5.6) gives a 20 × 11.2 diamond.
    /// </summary>
    static StreamGeometry Rhombus(double cx, double cy, double a, double b)
    {
        var g = new StreamGeometry();
        using var c = g.Open();
        c.BeginFigure(new Point(cx, cy - b), true);
        c.LineTo(new Point(cx + a, cy));
        c.LineTo(new Point(cx, cy + b));
        c.LineTo(new Point(cx - a, cy));
        c.EndFigure(true);
        return g;
    }

    // (x fraction, phase offset, size, side drift, spin °)
    static readonly (double, double, double, double, double)[] Pieces =
    {
        (0.30, 0,     6.8, -5,  260),
        (0.54, 0.125, 5.2,  4, -320),
        (0.70, 0.25,  6.2,  6,  200),
        (0.40, 0.375, 4.6, -3, -240),
        (0.62, 0.5,   7.2,  2,  300),
        (0.34, 0.625, 5.0,  5, -200),
        (0.50, 0.75,  6.0, -4,  240),
        (0.66, 0.875, 4.4,  3, -280),
    };
}
