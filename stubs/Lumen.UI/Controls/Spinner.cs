// Stand-in for Lumen.UI (Lumen.UI.Controls.Spinner): a three-quarter ring; LumenTheme spins it.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace Lumen.UI.Controls;

public class Spinner : Control
{
    public static readonly StyledProperty<double> SizeProperty =
        AvaloniaProperty.Register<Spinner, double>(nameof(Size), 16);

    public static readonly StyledProperty<IBrush?> ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner<Spinner>();

    static Spinner()
    {
        AffectsRender<Spinner>(ForegroundProperty);
        AffectsMeasure<Spinner>(SizeProperty);
    }

    public double Size { get => GetValue(SizeProperty); set => SetValue(SizeProperty, value); }
    public IBrush? Foreground { get => GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    protected override Size MeasureOverride(Size availableSize) => new(Size, Size);

    public override void Render(DrawingContext context)
    {
        if (Foreground is null) return;
        var thickness = Math.Max(1.5, Size / 8);
        var r = (Math.Min(Bounds.Width, Bounds.Height) - thickness) / 2;
        var c = new Point(Bounds.Width / 2, Bounds.Height / 2);
        var arc = new StreamGeometry();
        using (var g = arc.Open())
        {
            g.BeginFigure(new Point(c.X, c.Y - r), false);
            g.ArcTo(new Point(c.X - r, c.Y), new Size(r, r), 0, true, SweepDirection.Clockwise);
            g.EndFigure(false);
        }
        context.DrawGeometry(null, new Pen(Foreground, thickness, lineCap: PenLineCap.Round), arc);
    }
}
