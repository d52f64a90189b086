/*
 * Builds circle-arc paths and matching conic brushes; At and Geometry take degrees from the
 * positive X axis, clockwise on screen since Y grows downward.
 */
using System;
using Avalonia;
using Avalonia.Media;

namespace Crumbs.Controls;

internal static class Arc
{
    public static Point At(Point c, double r, double deg)
    {
        double a = deg * Math.PI / 180;
        return new Point(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a));
    }

    public static StreamGeometry Geometry(Point c, double r, double startDeg, double sweepDeg)
    {
        // Equal start and end points would draw nothing, so the sweep stays strictly inside
        // 0..360.
        sweepDeg = Math.Clamp(sweepDeg, 0.01, 359.99);
        var g = new StreamGeometry();
        using var ctx = g.Open();
        ctx.BeginFigure(At(c, r, startDeg), false);
        ctx.ArcTo(At(c, r, startDeg + sweepDeg), new Size(r, r), 0,
            sweepDeg > 180, SweepDirection.Clockwise);
        ctx.EndFigure(false);
        return g;
    }

    /// <summary>Conic brush running colors[0]..colors[last] along an arc.</summary>
    public static ConicGradientBrush Along(double startDegFromTop, double sweepDeg, params Color[] colors)
    {
        var brush = new ConicGradientBrush
        {
            Center = RelativePoint.Center,
            Angle = startDegFromTop
        };
        double span = Math.Clamp(sweepDeg / 360, 0.001, 1);
        for (int i = 0; i < colors.Length; i++)
        {
            // Stops spread over the swept share of the circle: a sweep of 180 with three colors
            // gives stops at 0, 0.25 and 0.5.
            brush.GradientStops.Add(new GradientStop(colors[i],
                colors.Length == 1 ? 0 : span * i / (colors.Length - 1)));
        }
        // Holds the last color past the arc's end; an empty array has no last color.
        brush.GradientStops.Add(new GradientStop(colors[colors.Length - 1], 1));
        return brush;
    }
}
