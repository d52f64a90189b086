using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Crumbs.Theme;

namespace Crumbs.Controls;

/// <summary>
/// One slice of <see cref="DonutChart"/>. Slices with a value under 4.5% of the total get a
/// minimum width, compensating the larger ones. An empty list draws a faint full ring.
/// </summary>
public sealed record DonutSlice(string Id, double Value, Color Color, double Opacity = 1, bool Gradient = false);

/// <summary>
/// Donut chart with gapped, rounded slices. <see cref="Intro"/> drives the entrance: the ring turns a
/// quarter, grows from 70% and fades in.
/// </summary>
public class DonutChart : Control
{
	public static readonly StyledProperty<IReadOnlyList<DonutSlice>> SlicesProperty =
		AvaloniaProperty.Register<DonutChart, IReadOnlyList<DonutSlice>>(nameof(Slices),
			System.Array.Empty<DonutSlice>());

	public static readonly StyledProperty<double> IntroProperty =
		AvaloniaProperty.Register<DonutChart, double>(nameof(Intro), 1);

	public IReadOnlyList<DonutSlice> Slices { get => GetValue(SlicesProperty); set => SetValue(SlicesProperty, value); }
	private IReadOnlyList<DonutSlice> slices => Slices;

	public double Intro { get => GetValue(IntroProperty); set => SetValue(IntroProperty, value); }

	static DonutChart()
	{
		Avalonia.Visual.AffectsRender<DonutChart>(IntroProperty, SlicesProperty);
	}

	/// <summary>Central hole as a fraction of the outer radius (min(bounds.Width,bounds.Height) / 2 * InnerRatio).</summary>
	public double InnerRatio { get; set; } = 0.6;
	/// <summary>
	/// Gap, Corner and InnerRatio are plain properties, so setting them does not by itself schedule
	/// a repaint.
	/// </summary>
	public double Gap { get; set; } = 2;
	public double Corner { get; set; } = 3;

	public DonutChart()
	{
		Anim.Smooth(this, IntroProperty, 0.9);
	}

	private List<(DonutSlice Slice, double Start, double End)> Arcs()
	{
		var values = slices.Select(s => Math.Max(s.Value, 0)).ToArray();
		double total = values.Sum();
		// Negative values count as zero; if nothing is left, the caller draws the empty ring.
		if (total <= 0) return [];
		var fractions = values.Select(v => v / total).ToArray();
		var small = Enumerable.Range(0, fractions.Length)
			.Where(i => fractions[i] > 0 && fractions[i] < 0.045).ToHashSet();
		double taken = fractions.Where(x => x >= 0.045).Sum();
		// Deficit = amount small slices need to reach the minimum, taken from the larger slices in proportion to their size
		if (small.Count > 0 && taken > 0)
		{
			// Each small slice rises to 4.5% and the larger ones give up that amount in proportion
			// to their size, so the fractions still sum to 1; 0.01 and 0.99 become 0.045 and
			// 0.955.
			double deficit = small.Sum(i => 0.045 - fractions[i]);
			for (int i = 0; i < fractions.Length; i++)
				fractions[i] = small.Contains(i) ? 0.045 : fractions[i] - deficit * fractions[i] / taken;
		}
		var arcs = new List<(DonutSlice, double, double)>();
		double at = 0;
		for (int i = 0; i < fractions.Length; i++)
		{
			arcs.Add((slices[i], at, at + fractions[i]));
			at += fractions[i];
		}
		return arcs;
	}

	public override void Render(DrawingContext ctx)
	{
		double size = Math.Min(Bounds.Width, Bounds.Height);
		var center = new Point(Bounds.Width / 2, Bounds.Height / 2);
		double outer = size / 2;
		var arcs = Arcs();
		double intro = Math.Clamp(Intro, 0, 1);
		// Entrance: the ring turns a quarter and grows from 70% around its center while fading in.
		var merge = Matrix.CreateTranslation(-center.X, -center.Y) * Matrix.CreateRotation((intro - 1) * Math.PI / 2) * Matrix.CreateScale(0.7 + 0.3 * intro, 0.7 + 0.3 * intro) * Matrix.CreateTranslation(center.X, center.Y);
		using var _ = ctx.PushTransform(merge);
		using var __ = ctx.PushOpacity(intro);
		if (arcs.Count == 0)
		{
			// A pen as wide as the ring, centered midway, fills from the hole to the outer edge;
			// with outer 50 and ratio 0.6 it is 20 wide at radius 40.
			double r = outer * (1 + InnerRatio) / 2;
			ctx.DrawEllipse(null, new Pen(new SolidColorBrush(T.Ink(0.06)), outer * (1 - InnerRatio)), center, r, r);
			return;
		}
		foreach (var (slice, start, end) in arcs)
		{
			var geo = Sector(center, outer, start, end);
			if (geo is null) continue;
			IBrush brush = slice.Gradient ? T.Vertical(Lighten(slice.Color, 0.18), slice.Color) : new SolidColorBrush(slice.Color);
			using var opacity = ctx.PushOpacity(slice.Opacity);
			// A round-joined stroke of twice the corner radius rounds the sector's corners.
			ctx.DrawGeometry(brush, new Pen(brush, Corner * 2, lineJoin: PenLineJoin.Round), geo);
		}
	}

	/// <summary>
	/// Each channel moves the given share of the way to 255; 100 at 0.18 becomes 127.
	/// </summary>
	private static Color Lighten(Color c, double amount) =>
		Color.FromArgb(c.A, (byte)(c.R + (255 - c.R) * amount), (byte)(c.G + (255 - c.G) * amount), (byte)(c.B + (255 - c.B) * amount));

	private StreamGeometry? Sector(Point c, double radius, double start, double end)
	{
		Point P(double t, double angle) => new(c.X + t * Math.Cos(angle), c.Y + t * Math.Sin(angle));
		// Both radii are pulled in by Corner because the 2*Corner stroke spreads Corner outward,
		// so the painted edge still meets the outer radius and the hole's edge.
		double outerR = radius - Corner, innerR = radius * InnerRatio + Corner;
		// Returns null when the ring is too thin for the corners or the slice is empty; the caller
		// then skips the slice.
		if (outerR <= innerR || innerR <= 0 || end <= start) return null;
		// Subtracting 90° puts fraction 0 at the top, and the angles grow clockwise.
		double aStart = (start * 360 - 90) * Math.PI / 180, aEnd = (end * 360 - 90) * Math.PI / 180;
		// The gap is set in pixels and turned into an angle per radius (angle = length / radius),
		// so it stays equally wide inside and out; with Gap 2, Corner 3 and outerR 47, aOuter is
		// 4/47 ≈ 0.085 rad.
		double pixelGap = Gap / 2 + Corner;
		double aOuter = pixelGap / outerR, aInner = pixelGap / innerR;
		// A sweep narrower than both inner insets plus 0.03 rad would turn the inner edge back on
		// itself, so a tiny slice is widened evenly about its middle.
		if (aEnd - aStart < 2 * aInner + 0.03)
		{
			double mid = (aStart + aEnd) / 2;
			aStart = mid - (2 * aInner + 0.03) / 2; aEnd = mid + (2 * aInner + 0.03) / 2;
		}
		var geo = new StreamGeometry();
		using var g = geo.Open();
		double s = aStart + aOuter, e = aEnd - aOuter, si = aStart + aInner, ei = aEnd - aInner;
		g.BeginFigure(P(outerR, s), true);
		// The large-arc flag must be set once a sweep passes π, or the arc would take the short
		// way round.
		g.ArcTo(P(outerR, e), new Size(outerR, outerR), 0, e - s > Math.PI, SweepDirection.Clockwise);
		g.LineTo(P(innerR, ei));
		g.ArcTo(P(innerR, si), new Size(innerR, innerR), 0, ei - si > Math.PI, SweepDirection.CounterClockwise);
		g.EndFigure(true);
		return geo;
	}
}

/// <summary>One colored slice of a <see cref="SegmentedBar"/>, sized in bytes.</summary>
public sealed record BarSegment(string Label, double Bytes, Color Color);

/// <summary>
/// Horizontal bar split into segments, each as wide as its share of `Total` with small gaps between; the remainder is drawn as a faint track.
/// </summary>
public class SegmentedBar : Control
{
	public static readonly StyledProperty<IReadOnlyList<BarSegment>> SegmentsProperty =
		AvaloniaProperty.Register<SegmentedBar, IReadOnlyList<BarSegment>>(nameof(Segments),
			System.Array.Empty<BarSegment>());

	public static readonly StyledProperty<double> TotalProperty =
		AvaloniaProperty.Register<SegmentedBar, double>(nameof(Total), 1);

	static SegmentedBar()
	{
		Avalonia.Visual.AffectsRender<SegmentedBar>(SegmentsProperty, TotalProperty);
	}

	public IReadOnlyList<BarSegment> Segments { get => GetValue(SegmentsProperty); set => SetValue(SegmentsProperty, value); }
	private IReadOnlyList<BarSegment> segments => Segments;

	public double Total { get => GetValue(TotalProperty); set => SetValue(TotalProperty, value); }

	public override void Render(DrawingContext ctx)
	{
		var size = Bounds.Size;
		// The clip rounds the bar's ends and trims anything drawn past its right edge.
		using var _ = ctx.PushClip(new RoundedRect(new Rect(size), 4));
		double x = 0;
		foreach (var slice in segments)
		{
			// Each segment gives 2 px to the gap after it, but a positive one is never under 3 px;
			// a Total below 1 counts as 1. At width 300, Total 100 and Bytes 25, the segment is 73
			// wide and x moves on by 75.
			double width = Math.Max(slice.Bytes > 0 ? 3 : 0, size.Width * slice.Bytes / Math.Max(Total, 1) - 2);
			if (width <= 0) continue;
			ctx.DrawRectangle(new SolidColorBrush(slice.Color), null, new Rect(x, 0, width, size.Height), 2.5, 2.5);
			x += width + 2;
		}
		ctx.DrawRectangle(new SolidColorBrush(T.Ink(0.07)), null, new Rect(x, 0, Math.Max(size.Width - x, 0), size.Height), 2.5, 2.5);
	}
}

/// <summary>
/// Rounded progress bar whose fill animates smoothly to its fraction, painted as a horizontal gradient of its colors.
/// </summary>
public class MeterBar : Control
{
	public static readonly StyledProperty<double> FractionProperty =
		AvaloniaProperty.Register<MeterBar, double>(nameof(Fraction), 0);

	static MeterBar()
	{
		Avalonia.Visual.AffectsRender<MeterBar>(FractionProperty, ColorsProperty);
	}

	public double Fraction { get => GetValue(FractionProperty); set => SetValue(FractionProperty, value); }

	public static readonly StyledProperty<IReadOnlyList<Color>> ColorsProperty =
		AvaloniaProperty.Register<MeterBar, IReadOnlyList<Color>>(nameof(Colors), new[] { T.Accent, T.Accent });

	public IReadOnlyList<Color> Colors { get => GetValue(ColorsProperty); set => SetValue(ColorsProperty, value); }

	public MeterBar()
	{
		Height = 5;
		Anim.Smooth(this, FractionProperty, 0.9);
	}

	public override void Render(DrawingContext ctx)
	{
		var size = Bounds.Size;
		double r = size.Height / 2;
		ctx.DrawRectangle(new SolidColorBrush(T.Ink(0.07)), null, new Rect(size), r, r);
		double width = Math.Max(size.Height, size.Width * Math.Clamp(Fraction, 0, 1));
		// Even low-usage bars show a fill at least as wide as the bar is tall.
		ctx.DrawRectangle(T.Horizontal(Colors.ToArray()), null, new Rect(0, 0, width, size.Height), r, r);
	}
}

/// <summary>
/// Columns with dashed y gridlines running up to <see cref="NiceScale"/>'s output, integer axis labels and optional labels under the columns.
/// </summary>
public class ColumnChart : Control
{
	public static readonly StyledProperty<IReadOnlyList<double>> ValuesProperty =
		AvaloniaProperty.Register<ColumnChart, IReadOnlyList<double>>(nameof(Values), System.Array.Empty<double>());

	public static readonly StyledProperty<IReadOnlyDictionary<int, string>> LabelsProperty =
		AvaloniaProperty.Register<ColumnChart, IReadOnlyDictionary<int, string>>(nameof(Labels),
			new Dictionary<int, string>());

	public static readonly StyledProperty<double> ProgressProperty =
		AvaloniaProperty.Register<ColumnChart, double>(nameof(Progress), 1);

	public IReadOnlyList<double> Values { get => GetValue(ValuesProperty); set => SetValue(ValuesProperty, value); }
	private IReadOnlyList<double> values => Values;
	public IReadOnlyDictionary<int, string> Labels { get => GetValue(LabelsProperty); set => SetValue(LabelsProperty, value); }

	/// <summary>0 -> 1 entrance driver: bars grow up from the baseline while it animates.</summary>
	public double Progress { get => GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }
	public Color Color { get; set; } = T.Caution;

	static ColumnChart()
	{
		Avalonia.Visual.AffectsRender<ColumnChart>(ProgressProperty, ValuesProperty, LabelsProperty);
	}

	public ColumnChart()
	{
		Anim.Smooth(this, ProgressProperty, 1);
	}

	public override void Render(DrawingContext ctx)
	{
		if (values.Count == 0) return;
		var size = Bounds.Size;
		var plotRect = new Rect(0, 6, Math.Max(size.Width - 30, 1), Math.Max(size.Height - 26, 1));
		var (axisMax, step) = NiceScale(values.Max());
		var labelBrush = new SolidColorBrush(T.Text2);
		var gridPen = new Pen(new SolidColorBrush(T.Ink(0.12)), 0.5, new DashStyle(new double[] { 6, 6 }, 0));

		// The small tolerance keeps the top gridline when the repeated additions land just over
		// axisMax.
		for (double lp = 0; lp <= axisMax + 1e-9; lp += step)
		{
			double y = plotRect.Bottom - plotRect.Height * lp / axisMax;
			ctx.DrawLine(gridPen, new Point(plotRect.Left, y), new Point(plotRect.Right, y));
			// The step is never below 1, so the integer labels do not repeat.
			var label = Fonts.Text(((int)lp).ToString(), 10, labelBrush);
			ctx.DrawText(label, new Point(plotRect.Right + 7, y - label.Height / 2));
		}

		double stride = plotRect.Width / values.Count;
		double barWidth = Math.Max(stride * 0.62, 1);
		for (int index = 0; index < values.Count; index++)
		{
			double labelX = plotRect.Left + stride * (index + 0.5);
			// Progress is allowed up to 1.2, so bars may rise past their value during the
			// entrance.
			double height = plotRect.Height * values[index] / axisMax * Math.Clamp(Progress, 0, 1.2);
			if (height > 0.5)
			{
				// The corner radius is capped at half the bar's width and height, so short or
				// narrow bars stay valid shapes.
				double r = Math.Min(4, Math.Min(barWidth / 2, height / 2));
				ctx.DrawRectangle(new SolidColorBrush(Color), null,
					new Rect(labelX - barWidth / 2, plotRect.Bottom - height, barWidth, height), r, r);
			}
			if (Labels.TryGetValue(index, out var tick))
			{
				var attr = Fonts.Text(tick, 10, labelBrush);
				// Labels are kept inside the control, so those under the first and last columns
				// are not cut off.
				ctx.DrawText(attr, new Point(Math.Clamp(labelX - attr.Width / 2, 0, Math.Max(size.Width - attr.Width, 0)),
					plotRect.Bottom + 7));
			}
		}
	}

	/// <summary>Round axis maximum (and step) at/above <paramref name="max"/>: step from 1-2-5 covering a third of it, maximum = smallest multiple of step still >= max.</summary>
	public static (double Max, double Step) NiceScale(double max)
	{
		// With max 70, raw is 23.3, the step is 50 and the axis is 100; a max of 0 or less gives
		// (1, 1).
		if (max <= 0) return (1, 1);
		double raw = max / 3;
		double magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
		double step = new[] { 1, 2, 5, 10 }.Select(m => m * magnitude).FirstOrDefault(s => s >= raw, raw);
		step = Math.Max(step, 1);
		double axisMax = step * Math.Ceiling(max / step);
		return (axisMax, step);
	}
}
