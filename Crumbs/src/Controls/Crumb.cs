/*
 * Crumb turns a seed into a lumpy, closed six-point blob. BrandMark writes the word and drops
 * seven such crumbs above it on a damped spring, timed from one shared start and no longer watched
 * by the ticker once all have settled.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Crumbs.Theme;

namespace Crumbs.Controls;

public static class Crumb
{
    public static StreamGeometry Geometry(int seed, Rect rect)
    {
        var a = new Point[6];
        for (int i = 0; i < 6; i++)
        {
            double angle = i / 6.0 * 2 * Math.PI + seed * 0.7;
            // The radius factor runs from 0.78 to 0.978 of the half-size: seed 0 gives 0.78 for
            // i=0 and 0.846 for i=1.
            double r = 0.78 + 0.22 * ((seed * 7 + i * 13) % 10) / 10;
            a[i] = new Point(rect.Center.X + Math.Cos(angle) * rect.Width / 2 * r,
                             rect.Center.Y + Math.Sin(angle) * rect.Height / 2 * r);
        }

        static Point Mid(Point p, Point q) => new((p.X + q.X) / 2, (p.Y + q.Y) / 2);

        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            // Starting at a midpoint and curving through each corner as a control point gives a
            // smooth outline with no sharp vertices.
            c.BeginFigure(Mid(a[5], a[0]), true);
            for (int i = 0; i < 6; i++)
                c.QuadraticBezierTo(a[i], Mid(a[i], a[(i + 1) % 6]));
            c.EndFigure(true);
        }
        return g;
    }
}

public class BrandMark : Control
{
    public static readonly StyledProperty<double> SizeProperty =
        AvaloniaProperty.Register<BrandMark, double>(nameof(Size), 26);

    public double Size
    {
        get => GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    private static readonly (double X, double Y, double S, double Angle)[] Crumbs =
    {
        (0.78, -0.30, 12, 12), (0.93, -0.58, 9.5, -20), (0.66, -0.62, 6.5, 30),
        (1.04, -0.20, 8, 8), (0.84, -0.86, 5, -10), (0.58, -0.22, 4.5, 45), (1.08, -0.70, 4, 0)
    };

    /// <summary>
    /// Static, so it is set once when the type is first initialized and shared by every instance.
    /// </summary>
    private static readonly double born = Ticker.Now;

    public BrandMark()
    {
        Ticker.Watch(this);
    }

    private FormattedText Word => Fonts.Text("Crumbs", Size, new SolidColorBrush(T.Text),
        FontWeight.Bold, Fonts.Display);

    protected override Size MeasureOverride(Size available)
    {
        var ft = Word;
        return new Size(ft.Width + Size * 0.4, ft.Height + Size * 0.8);
    }

    public override void Render(DrawingContext ctx)
    {
        var ft = Word;
        double baseline = Size * 0.8;
        ctx.DrawText(ft, new Point(0, baseline));
        double span = ft.Height * 0.78;
        double age = Ticker.Now - born;

        var gradient = new LinearGradientBrush
        {
            StartPoint = RelativePoint.TopLeft,
            EndPoint = RelativePoint.BottomRight,
            GradientStops =
            {
                new GradientStop(T.Hex(0xFFDCA0), 0),
                new GradientStop(T.Hex(0xF2B45A), 0.5),
                new GradientStop(T.Hex(0xD98A2F), 1)
            }
        };

        for (int i = 0; i < Crumbs.Length; i++)
        {
            var p = Crumbs[i];
            // Crumb i starts at age 0.25 + 0.05i and lands 0.55 later; crumb 2, for example, runs
            // from 0.35 to 0.9.
            double appear = Ticker.ReduceMotion ? 1 : Math.Clamp((age - 0.25 - i * 0.05) / 0.55, 0, 1);
            double dy = (1 - Spring(appear)) * -14;
            double unit = p.S * Size / 26;
            var pos = new Point(ft.Width * p.X, baseline + ft.Height * 0.18 + span * p.Y + dy);
            var rect = new Rect(-unit / 2, -unit / 2, unit, unit);
            using var _ = ctx.PushOpacity(Math.Min(1, appear * 3));
            // Rotation comes before translation, so each crumb turns about its own center, because
            // rect is centered on the origin.
            using var __ = ctx.PushTransform(
                Matrix.CreateRotation(p.Angle * Math.PI / 180) * Matrix.CreateTranslation(pos.X, pos.Y));
            ctx.DrawGeometry(gradient, null, Crumb.Geometry(i, rect));
        }

        // The last crumb lands at 1.1, so by 1.6 nothing moves and redraws can stop.
        if (age > 1.6) Ticker.Unwatch(this);
    }

    private static double Spring(double t)
    {
        // At t=1 the formula gives about 1.002, not 1; returning exactly 1 avoids a final jump.
        if (t >= 1) return 1;
        return 1 - Math.Exp(-6 * t) * Math.Cos(9 * t);
    }
}
