// Stand-in for Lumen.UI (Lumen.UI.Controls.Icon): draws a built-in or registered 24×24 stroke path.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Lumen.UI.Icons;

namespace Lumen.UI.Controls;

public class Icon : Control
{
    public static readonly StyledProperty<IconKind> KindProperty =
        AvaloniaProperty.Register<Icon, IconKind>(nameof(Kind));

    /// <summary>A name registered with <see cref="LumenIcons.Register"/>; when set it wins over <see cref="Kind"/>.</summary>
    public static readonly StyledProperty<string?> NameKeyProperty =
        AvaloniaProperty.Register<Icon, string?>(nameof(NameKey));

    public static readonly StyledProperty<double> SizeProperty =
        AvaloniaProperty.Register<Icon, double>(nameof(Size), 16);

    public static readonly StyledProperty<IBrush?> ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner<Icon>();

    static Icon()
    {
        AffectsRender<Icon>(KindProperty, NameKeyProperty, ForegroundProperty);
        AffectsMeasure<Icon>(SizeProperty);
    }

    public IconKind Kind { get => GetValue(KindProperty); set => SetValue(KindProperty, value); }
    public string? NameKey { get => GetValue(NameKeyProperty); set => SetValue(NameKeyProperty, value); }
    public double Size { get => GetValue(SizeProperty); set => SetValue(SizeProperty, value); }
    public IBrush? Foreground { get => GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    protected override Size MeasureOverride(Size availableSize) => new(Size, Size);

    public override void Render(DrawingContext context)
    {
        var geometry = LumenIcons.Get(NameKey, Kind);
        if (geometry is null || Foreground is null) return;
        var scale = Math.Min(Bounds.Width, Bounds.Height) / 24;
        var offset = new Vector((Bounds.Width - 24 * scale) / 2, (Bounds.Height - 24 * scale) / 2);
        var pen = new Pen(Foreground, 2, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
        using (context.PushTransform(Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(offset)))
            context.DrawGeometry(null, pen, geometry);
    }
}
