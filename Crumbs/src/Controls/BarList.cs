/*
 * Draws a horizontal bar chart with one equal-height slot per row: a truncated label on the left,
 * a gradient bar, and value text just after the bar's end. Bar lengths are scaled against the
 * largest row value and multiplied by Progress. Setting Rows or Progress triggers a redraw.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Crumbs.Theme;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Crumbs.Controls;

public sealed record BarRow(string Label, double Value, string ValueText);

public class BarList : Control
{
    public static readonly StyledProperty<IReadOnlyList<BarRow>> RowsProperty =
        AvaloniaProperty.Register<BarList, IReadOnlyList<BarRow>>(nameof(Rows), Array.Empty<BarRow>());
    public IReadOnlyList<BarRow> Rows { get => GetValue(RowsProperty); set => SetValue(RowsProperty, value); }

    private IReadOnlyList<BarRow> rows => Rows;

    public static readonly StyledProperty<double> ProgressProperty =
        AvaloniaProperty.Register<BarList, double>(nameof(Progress), 1);
    public double Progress { get => GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }

    public IReadOnlyList<Color> Colors { get; set; } = new Color[]
    {
        T.WithOpacity(T.Info, 0.65),
        T.Info,
    };

    static BarList()
    {
        // Colors is a plain property, so changing it does not redraw on its own.
        AffectsRender<BarList>(ProgressProperty, RowsProperty);
    }

    public BarList()
    {
        Anim.Smooth(this, ProgressProperty, 1);
    }

    public override void Render(DrawingContext ctx)
    {
        if (rows.Count == 0) return;
        var size = Bounds.Size;
        // Example: height 100 with 4 rows gives pitch 25, so row 1 is centred at 37.5.
        double pitch = size.Height / rows.Count;
        double maxLabel = size.Width * 0.38;

        var labels = rows.Select(r => Fit(r.Label, maxLabel)).ToArray();
        var values = rows.Select(r => Fonts.Text(r.ValueText, 10.5, new SolidColorBrush(T.Text2), FontWeight.SemiBold)).ToArray();
        double labelW = labels.Max(l => l.Width);
        double valueW = values.Max(v => v.Width);
        double barX = labelW + 12;
        // Width left after the label column, a 12 gap, the widest value text and an 8 margin, kept
        // at least 1.
        double barMax = Math.Max(size.Width - barX - valueW - 8, 1);
        double topValue = rows.Max(r => r.Value);
        double barH = Math.Min(18, pitch * 0.62);

        for (int i = 0; i < rows.Count; i++)
        {
            double cy = pitch * (i + 0.5);
            ctx.DrawText(labels[i], new Point(0, cy - labels[i].Height / 2));
            // Length is proportional to the row's share of the largest value. For example, barMax
            // 200, value 5, top 10 and Progress 1 give 100. Progress is clamped to 0–1.2, so bars
            // can briefly run past full length, and a top value of zero or less draws no bars.
            double w = topValue > 0 ? barMax * rows[i].Value / topValue * Math.Clamp(Progress, 0, 1.2) : 0;
            // Bars under half a pixel are skipped, but the value text is still drawn at barX + w.
            if (w > 0.5)
            {
                var r = new Rect(barX, cy - barH / 2, w, barH);
                // First colour on the left, last colour on the right.
                var brush = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(r.Left, 0, RelativeUnit.Absolute),
                    EndPoint = new RelativePoint(r.Right, 0, RelativeUnit.Absolute),
                };
                brush.GradientStops.Add(new GradientStop(Colors[0], 0));
                brush.GradientStops.Add(new GradientStop(Colors[^1], 1));
                // Capping the corner radius at half the width keeps narrow bars rounded.
                ctx.DrawRectangle(brush, null, r, Math.Min(6, w / 2), Math.Min(6, w / 2));
            }
            ctx.DrawText(values[i], new Point(barX + w + 6, cy - values[i].Height / 2));
        }
    }

    /// <summary>Truncates with "…" rather than wrapping.</summary>
    private static FormattedText Fit(string s, double width)
    {
        var b = new SolidColorBrush(T.Text);
        var t = Fonts.Text(s, 13, b);
        // Removes one character at a time and re-measures with the ellipsis. The loop stops at one
        // character, so the result can still exceed width.
        while (t.Width > width && s.Length > 1)
        {
            s = s[..^1];
            t = Fonts.Text(s.TrimEnd() + "…", 13, b);
        }
        return t;
    }
}
