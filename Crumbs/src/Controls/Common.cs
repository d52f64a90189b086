/*
 * Three small building blocks: a thin progress bar, a rounded tinted label with an optional
 * symbol, and a panel that stacks its visible children in rows of one shared height. The bar shows
 * a determinate fill when it has a value; with no value it shows a sliding band redrawn from
 * Ticker's clock.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using Crumbs.Theme;

namespace Crumbs.Controls;

public class ProgressLine : Control
{
    public static readonly StyledProperty<double?> ProgressProperty =
        AvaloniaProperty.Register<ProgressLine, double?>(nameof(Progress));

    public double? Progress
    {
        get => GetValue(ProgressProperty);
        set => SetValue(ProgressProperty, value);
    }

    static ProgressLine()
    {
        AffectsRender<ProgressLine>(ProgressProperty);
    }

    public ProgressLine()
    {
        Ticker.Watch(this);
        // The default height matches the 2-pixel corner radius, so the ends are round.
        Height = 4;
    }

    public override void Render(DrawingContext ctx)
    {
        var r = new Rect(Bounds.Size);
        ctx.DrawRectangle(new SolidColorBrush(T.Ink(0.08)), null, r, 2, 2);
        if (Progress is { } p)
        {
            // The fill is clamped to 0..1 and kept at least 4 wide, so a tiny value still shows a
            // round dot at the default height of 4.
            ctx.DrawRectangle(T.Horizontal(T.AccentLight, T.Accent, T.AccentDeep), null,
                new Rect(0, 0, Math.Max(4, r.Width * Math.Clamp(p, 0, 1)), r.Height), 2, 2);
        }
        else
        {
            // t eases from 0 to 1 and back every 2.2 units of Ticker.Now, and reduced motion pins
            // it at 0.5. With width 200, the 60-wide band moves from x 0 to x 140.
            double t = Ticker.ReduceMotion ? 0.5 : 0.5 - 0.5 * Math.Cos(Ticker.Now / 1.1 * Math.PI);
            double w = r.Width * 0.3;
            ctx.DrawRectangle(
                T.Horizontal(T.WithOpacity(T.Accent, 0), T.Accent, T.WithOpacity(T.Accent, 0)), null,
                new Rect(t * (r.Width - w), 0, w, r.Height), 2, 2);
        }
    }
}

public class Pill : Avalonia.Controls.Border
{
    public Pill(string text, Color color, string? symbol = null)
    {
        // The background is the same color at 15% opacity, so the tint matches the text and icon.
        Background = new SolidColorBrush(T.WithOpacity(color, 0.15));
        CornerRadius = new CornerRadius(20);
        Padding = new Thickness(7, 3);
        HorizontalAlignment = HorizontalAlignment.Left;
        var s = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        if (symbol != null)
            s.Children.Add(Symbols.Icon(symbol, 11, new SolidColorBrush(color)));
        s.Children.Add(new TextBlock
        {
            Text = text, FontSize = 11.5, FontWeight = FontWeight.Medium,
            Foreground = new SolidColorBrush(color), TextTrimming = TextTrimming.CharacterEllipsis
        });
        Child = s;
    }

    public Pill() : this("", T.Neutral) { }
}

public class FillRowsPanel : Panel
{
    public static readonly StyledProperty<double> MinRowProperty =
        AvaloniaProperty.Register<FillRowsPanel, double>(nameof(MinRow), 52);

    public static readonly StyledProperty<double> MaxRowProperty =
        AvaloniaProperty.Register<FillRowsPanel, double>(nameof(MaxRow), 78);

    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<FillRowsPanel, double>(nameof(Spacing), 4);

    public double MinRow
    {
        get => GetValue(MinRowProperty);
        set => SetValue(MinRowProperty, value);
    }

    public double MaxRow
    {
        get => GetValue(MaxRowProperty);
        set => SetValue(MaxRowProperty, value);
    }

    public double Spacing
    {
        get => GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    static FillRowsPanel()
    {
        AffectsMeasure<FillRowsPanel>(MinRowProperty, MaxRowProperty, SpacingProperty);
    }

    private double RowHeight(double height)
    {
        // At least one row, so an empty panel never divides by zero.
        int n = Math.Max(Children.Count(c => c.IsVisible), 1);
        // Unbounded height uses MaxRow; otherwise the height minus the gaps is shared. For
        // example, 300 tall with five rows and spacing 4 gives 56.8, which is inside 52..78.
        double fair = double.IsInfinity(height) ? MaxRow : (height - Spacing * (n - 1)) / n;
        return Math.Clamp(fair, MinRow, MaxRow);
    }

    protected override Size MeasureOverride(Size available)
    {
        double h = RowHeight(available.Height);
        int n = 0;
        foreach (var child in Children.Where(c => c.IsVisible))
        {
            child.Measure(new Size(available.Width, h));
            n++;
        }
        // Reports zero width when unbounded; the height is the rows plus the gaps between them.
        return new Size(double.IsInfinity(available.Width) ? 0 : available.Width,
            n * h + Math.Max(n - 1, 0) * Spacing);
    }

    protected override Size ArrangeOverride(Size final)
    {
        // Arrange recomputes the height from the final size, so clamped rows can overflow the
        // bottom or leave space below.
        double h = RowHeight(final.Height);
        double y = 0;
        foreach (var child in Children.Where(c => c.IsVisible))
        {
            child.Arrange(new Rect(0, y, final.Width, h));
            y += h + Spacing;
        }
        return final;
    }
}
