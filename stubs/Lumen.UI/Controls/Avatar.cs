// Stand-in for Lumen.UI (Lumen.UI.Controls.Avatar): a round picture, or the name's first letter on a colour.
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Lumen.UI.Controls;

public class Avatar : Control
{
    public static readonly StyledProperty<string?> DisplayNameProperty =
        AvaloniaProperty.Register<Avatar, string?>(nameof(DisplayName));

    public static readonly StyledProperty<IImage?> SourceProperty =
        AvaloniaProperty.Register<Avatar, IImage?>(nameof(Source));

    public static readonly StyledProperty<double> SizeProperty =
        AvaloniaProperty.Register<Avatar, double>(nameof(Size), 32);

    private static readonly Color[] Palette =
        [Color.Parse("#3B6CF6"), Color.Parse("#7A5AF0"), Color.Parse("#0E9F8E"), Color.Parse("#22A55B"), Color.Parse("#E08A12"), Color.Parse("#E0457B")];

    static Avatar()
    {
        AffectsRender<Avatar>(DisplayNameProperty, SourceProperty);
        AffectsMeasure<Avatar>(SizeProperty);
    }

    public string? DisplayName { get => GetValue(DisplayNameProperty); set => SetValue(DisplayNameProperty, value); }
    public IImage? Source { get => GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
    public double Size { get => GetValue(SizeProperty); set => SetValue(SizeProperty, value); }

    protected override Size MeasureOverride(Size availableSize) => new(Size, Size);

    public override void Render(DrawingContext context)
    {
        var side = Math.Min(Bounds.Width, Bounds.Height);
        if (side <= 0) return;
        var box = new Rect((Bounds.Width - side) / 2, (Bounds.Height - side) / 2, side, side);
        var circle = new EllipseGeometry(box);
        if (Source is { } image)
        {
            // Centre crop to a square, then clip to the circle.
            var s = image.Size;
            var edge = Math.Min(s.Width, s.Height);
            using (context.PushGeometryClip(circle))
                context.DrawImage(image, new Rect((s.Width - edge) / 2, (s.Height - edge) / 2, edge, edge), box);
            return;
        }

        var name = (DisplayName ?? "").Trim();
        var hash = 0;
        foreach (var c in name) hash = hash * 31 + c;
        context.DrawGeometry(new SolidColorBrush(Palette[(hash & int.MaxValue) % Palette.Length]), null, circle);
        if (name.Length == 0) return;
        var initial = name[..StringInfo.GetNextTextElementLength(name)].ToUpperInvariant();
        var text = new FormattedText(initial, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.SemiBold), side * 0.42, Brushes.White);
        context.DrawText(text, new Point(box.X + (side - text.Width) / 2, box.Y + (side - text.Height) / 2));
    }
}
