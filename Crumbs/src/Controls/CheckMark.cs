using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Crumbs.Controls;

/// <summary>A drawn check box: an empty rounded square, a tick on the accent, or a dash for "some of them".</summary>
public class CheckMark : Control
{
    public enum States { On, Off, Mixed }

    public static readonly StyledProperty<States> StateProperty =
        AvaloniaProperty.Register<CheckMark, States>(nameof(State), States.Off);

    public States State { get => GetValue(StateProperty); set => SetValue(StateProperty, value); }

    static CheckMark() { AffectsRender<CheckMark>(StateProperty); }

    public CheckMark()
    {
        Width = Height = 18;
    }

    public override void Render(DrawingContext ctx)
    {
        double s = System.Math.Min(Bounds.Width, Bounds.Height);
        var box = new Rect(0.5, 0.5, s - 1, s - 1);
        if (State == States.Off)
        {
            ctx.DrawRectangle(null, new Pen(new SolidColorBrush(Crumbs.Theme.T.Ink(0.45)), 1.2), box, 4, 4);
            return;
        }
        ctx.DrawRectangle(new SolidColorBrush(Crumbs.Theme.T.Accent), null, box, 4, 4);
        var pen = new Pen(Brushes.White, s * 0.11, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
        if (State == States.Mixed)
        {
            ctx.DrawLine(pen, new Point(s * 0.28, s / 2), new Point(s * 0.72, s / 2));
            return;
        }
        var tick = new StreamGeometry();
        using (var g = tick.Open())
        {
            g.BeginFigure(new Point(s * 0.26, s * 0.52), false);
            g.LineTo(new Point(s * 0.43, s * 0.68));
            g.LineTo(new Point(s * 0.74, s * 0.34));
            g.EndFigure(false);
        }
        ctx.DrawGeometry(null, pen, tick);
    }
}
