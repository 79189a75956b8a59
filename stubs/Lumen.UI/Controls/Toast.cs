// Stand-in for Lumen.UI (Lumen.UI.Controls): ToastHost and the static Toast that puts short-lived notes in it.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Lumen.UI.Controls;

/// <summary>Placed over a window's content; holds the toasts shown in that window.</summary>
public class ToastHost : StackPanel
{
    public ToastHost()
    {
        Spacing = 8;
        Margin = new Thickness(16);
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Top;
    }

    internal void Show(Color color, string title, string? message)
    {
        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(new TextBlock { Text = title, Classes = { "body", "strong" }, TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrEmpty(message))
            text.Children.Add(new TextBlock { Text = message, Classes = { "caption", "secondary" }, TextWrapping = TextWrapping.Wrap });
        var dot = new Ellipse { Width = 8, Height = 8, Fill = new SolidColorBrush(color), Margin = new Thickness(0, 6, 0, 0), VerticalAlignment = VerticalAlignment.Top };
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 10, Children = { dot, text } };
        Grid.SetColumn(text, 1);
        var card = new Border
        {
            Child = grid,
            Width = 320,
            Padding = new Thickness(14, 10),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            BoxShadow = BoxShadows.Parse("0 6 18 0 #30000000"),
        };
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("Lumen.Brush.SurfaceElevated"));
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("Lumen.Brush.Border"));
        Children.Add(card);
        DispatcherTimer.RunOnce(() => Children.Remove(card), TimeSpan.FromSeconds(4));
    }
}

/// <summary>Short notes shown for about four seconds in the ToastHost of the owner's window, else of the active, main or any window.</summary>
public static class Toast
{
    private static readonly Color InfoColor = Color.Parse("#3B82F6");
    private static readonly Color SuccessColor = Color.Parse("#22A55B");
    private static readonly Color WarningColor = Color.Parse("#E08A12");
    private static readonly Color ErrorColor = Color.Parse("#DC2626");

    public static void Info(string title, string? message = null, Visual? owner = null) => Show(InfoColor, title, message, owner);
    public static void Success(string title, string? message = null, Visual? owner = null) => Show(SuccessColor, title, message, owner);
    public static void Success(string title, Visual? parent) => Show(SuccessColor, title, null, parent);
    public static void Warning(string title, string? message = null, Visual? owner = null) => Show(WarningColor, title, message, owner);
    public static void Warning(string title, Visual? parent) => Show(WarningColor, title, null, parent);
    public static void Error(string title, string? message = null, Visual? owner = null) => Show(ErrorColor, title, message, owner);

    private static void Show(Color color, string title, string? message, Visual? owner)
    {
        IEnumerable<Visual?> tops = [owner is null ? null : TopLevel.GetTopLevel(owner), Hosts.ActiveWindow(), .. Hosts.Windows];
        tops.Select(Hosts.Find<ToastHost>).FirstOrDefault(h => h is not null)?.Show(color, title, message);
    }
}
