using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Crumbs.Theme;

namespace Crumbs.Controls;

/// <summary>
/// A small line chart of recent values with a soft fill under it, fitted between the lowest and
/// highest value shown. Capacity keeps only the latest values (0 keeps them all).
/// </summary>
public class Sparkline : Control
{
    public static readonly StyledProperty<IReadOnlyList<double>> ValuesProperty =
        AvaloniaProperty.Register<Sparkline, IReadOnlyList<double>>(nameof(Values), Array.Empty<double>());
    public static readonly StyledProperty<Color> ColorProperty =
        AvaloniaProperty.Register<Sparkline, Color>(nameof(Color), T.Accent);
    public static readonly StyledProperty<int> CapacityProperty =
        AvaloniaProperty.Register<Sparkline, int>(nameof(Capacity));

    public IReadOnlyList<double> Values { get => GetValue(ValuesProperty); set => SetValue(ValuesProperty, value); }
    public Color Color { get => GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
    public int Capacity { get => GetValue(CapacityProperty); set => SetValue(CapacityProperty, value); }

    static Sparkline() { AffectsRender<Sparkline>(ValuesProperty, ColorProperty, CapacityProperty); }

    public override void Render(DrawingContext ctx)
    {
        var values = Capacity > 0 ? Values.TakeLast(Capacity).ToList() : Values.ToList();
        // One value is no line.
        if (values.Count < 2) return;
        var size = Bounds.Size;
        const double Inset = 2;
        double lo = values.Min(), hi = values.Max();
        // A flat series sits in the middle rather than on an edge.
        if (hi - lo < 1e-9) { lo -= 1; hi += 1; }
        Point At(int i) => new(size.Width * i / (values.Count - 1),
            Inset + (size.Height - 2 * Inset) * (1 - (values[i] - lo) / (hi - lo)));

        var line = new StreamGeometry();
        using (var g = line.Open())
        {
            g.BeginFigure(At(0), false);
            for (int i = 1; i < values.Count; i++) g.LineTo(At(i));
            g.EndFigure(false);
        }
        var area = new StreamGeometry();
        using (var g = area.Open())
        {
            g.BeginFigure(new Point(0, size.Height), true);
            for (int i = 0; i < values.Count; i++) g.LineTo(At(i));
            g.LineTo(new Point(size.Width, size.Height));
            g.EndFigure(true);
        }
        ctx.DrawGeometry(T.Vertical(T.WithOpacity(Color, 0.3), T.WithOpacity(Color, 0)), null, area);
        ctx.DrawGeometry(null, new Pen(new SolidColorBrush(Color), 2, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round), line);
    }
}

/// <summary>
/// Memory in use over time (fractions 0..1), each stretch filled in the colour of the memory
/// pressure at that moment, over a dashed half-way line.
/// </summary>
public class PressureGraph : Control
{
    public static readonly StyledProperty<IReadOnlyList<double>> ValuesProperty =
        AvaloniaProperty.Register<PressureGraph, IReadOnlyList<double>>(nameof(Values), Array.Empty<double>());
    public static readonly StyledProperty<IReadOnlyList<int>> LevelsProperty =
        AvaloniaProperty.Register<PressureGraph, IReadOnlyList<int>>(nameof(Levels), Array.Empty<int>());

    public IReadOnlyList<double> Values { get => GetValue(ValuesProperty); set => SetValue(ValuesProperty, value); }
    public IReadOnlyList<int> Levels { get => GetValue(LevelsProperty); set => SetValue(LevelsProperty, value); }

    static PressureGraph() { AffectsRender<PressureGraph>(ValuesProperty, LevelsProperty); }

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        ctx.DrawLine(new Pen(new SolidColorBrush(T.Ink(0.12)), 1, new DashStyle(new double[] { 4, 4 }, 0)),
            new Point(0, size.Height / 2), new Point(size.Width, size.Height / 2));
        var values = Values;
        if (values.Count < 2) return;
        Point At(int i) => new(size.Width * i / (values.Count - 1), size.Height * (1 - Math.Clamp(values[i], 0, 1)));
        for (int i = 1; i < values.Count; i++)
        {
            // A missing level counts as normal.
            var color = T.PressureColor(i < Levels.Count ? Levels[i] : 1);
            var a = At(i - 1);
            var b = At(i);
            var slice = new StreamGeometry();
            using (var g = slice.Open())
            {
                g.BeginFigure(new Point(a.X, size.Height), true);
                g.LineTo(a);
                g.LineTo(b);
                g.LineTo(new Point(b.X, size.Height));
                g.EndFigure(true);
            }
            ctx.DrawGeometry(new SolidColorBrush(T.WithOpacity(color, 0.28)), null, slice);
            ctx.DrawLine(new Pen(new SolidColorBrush(color), 2, lineCap: PenLineCap.Round), a, b);
        }
    }
}

/// <summary>
/// A row of small bottom-aligned bars scaled to the largest value. Colors are used in turn; the
/// latest bar is full strength and the ones before it lighter. Thin draws narrower bars.
/// </summary>
public class MiniBars : Control
{
    public static readonly StyledProperty<IReadOnlyList<double>> ValuesProperty =
        AvaloniaProperty.Register<MiniBars, IReadOnlyList<double>>(nameof(Values), Array.Empty<double>());
    public static readonly StyledProperty<IReadOnlyList<Color>> ColorsProperty =
        AvaloniaProperty.Register<MiniBars, IReadOnlyList<Color>>(nameof(Colors), new[] { T.Accent });
    public static readonly StyledProperty<bool> ThinProperty =
        AvaloniaProperty.Register<MiniBars, bool>(nameof(Thin));

    public IReadOnlyList<double> Values { get => GetValue(ValuesProperty); set => SetValue(ValuesProperty, value); }
    public IReadOnlyList<Color> Colors { get => GetValue(ColorsProperty); set => SetValue(ColorsProperty, value); }
    public bool Thin { get => GetValue(ThinProperty); set => SetValue(ThinProperty, value); }

    static MiniBars() { AffectsRender<MiniBars>(ValuesProperty, ColorsProperty, ThinProperty); }

    public override void Render(DrawingContext ctx)
    {
        var values = Values;
        if (values.Count == 0) return;
        var size = Bounds.Size;
        double max = Math.Max(values.Max(), 1e-9);
        double slot = size.Width / values.Count;
        double width = Math.Max(slot * (Thin ? 0.4 : 0.7), 1);
        for (int i = 0; i < values.Count; i++)
        {
            // A bar is at least 2 px tall, so a zero still shows where it is.
            double h = Math.Max(size.Height * Math.Max(values[i], 0) / max, 2);
            var color = Colors.Count == 0 ? T.Accent : Colors[i % Colors.Count];
            if (i < values.Count - 1) color = T.WithOpacity(color, 0.55);
            double r = Math.Min(width / 2, 3);
            ctx.DrawRectangle(new SolidColorBrush(color), null,
                new Rect(slot * i + (slot - width) / 2, size.Height - h, width, h), r, r);
        }
    }
}

/// <summary>A hairline across the top of the page with a highlight sliding along it while work is going on.</summary>
public class ActivityLine : Control
{
    public ActivityLine()
    {
        Height = 2;
        IsHitTestVisible = false;
        // The highlight enters and leaves past the ends, which the clip hides.
        ClipToBounds = true;
        Ticker.Watch(this);
    }

    public override void Render(DrawingContext ctx)
    {
        var r = new Rect(Bounds.Size);
        double w = r.Width * 0.25;
        // One pass every 1.6 s from just off the left edge to just off the right; with reduced
        // motion the highlight waits in the middle.
        double t = Ticker.ReduceMotion ? 0.5 : Ticker.Now % 1.6 / 1.6;
        double x = -w + t * (r.Width + w);
        ctx.DrawRectangle(T.Horizontal(T.WithOpacity(T.Accent, 0), T.Accent, T.WithOpacity(T.Accent, 0)), null,
            new Rect(x, 0, w, r.Height));
    }
}
