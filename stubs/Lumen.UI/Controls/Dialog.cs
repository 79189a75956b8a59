// Stand-in for Lumen.UI (Lumen.UI.Controls): DialogHost and the static Dialog that shows content in it and waits for its result.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace Lumen.UI.Controls;

/// <summary>Wraps a window's content; <see cref="Dialog.ShowAsync"/> lays a dimmed layer with a centred card over it.</summary>
public class DialogHost : Panel
{
    public static readonly StyledProperty<double> DialogMaxWidthProperty =
        AvaloniaProperty.Register<DialogHost, double>(nameof(DialogMaxWidth), 520);

    public double DialogMaxWidth { get => GetValue(DialogMaxWidthProperty); set => SetValue(DialogMaxWidthProperty, value); }

    internal Action Open(Control content)
    {
        var card = new Border
        {
            Child = content,
            MaxWidth = DialogMaxWidth,
            Margin = new Thickness(Spacings.xl),
            Padding = new Thickness(Spacings.xl),
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            BoxShadow = BoxShadows.Parse("0 12 32 0 #40000000"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("Lumen.Brush.SurfaceElevated"));
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("Lumen.Brush.Border"));
        var layer = new Panel { Background = new SolidColorBrush(Color.FromArgb(0x66, 0, 0, 0)), Children = { card } };
        Children.Add(layer);
        return () =>
        {
            Children.Remove(layer);
            card.Child = null;
        };
    }
}

public static class Dialog
{
    private static readonly Dictionary<Control, (Action Remove, TaskCompletionSource<object?> Done)> Shown = new();

    /// <summary>Shows <paramref name="content"/> in the DialogHost of the anchor's window (else the active or main window), or in a modal window when there is no host; completes with the result given to <see cref="Close"/>.</summary>
    public static Task<object?> ShowAsync(Control content, Visual? anchor)
    {
        var done = new TaskCompletionSource<object?>();
        var top = (anchor is null ? null : TopLevel.GetTopLevel(anchor)) ?? Hosts.ActiveWindow();
        Action remove;
        if (Hosts.Find<DialogHost>(top) is { } host)
        {
            remove = host.Open(content);
        }
        else
        {
            var window = new Window
            {
                Content = new Border { Child = content, Padding = new Thickness(Spacings.xl), MaxWidth = 520 },
                SizeToContent = SizeToContent.WidthAndHeight,
                CanResize = false,
                WindowStartupLocation = top is Window ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            };
            window.Closed += (_, _) => Close(content);
            remove = () =>
            {
                window.Close();
                window.Content = null;
            };
            if (top is Window owner) window.ShowDialog(owner);
            else window.Show();
        }
        Shown[content] = (remove, done);
        return done.Task;
    }

    /// <summary>Takes down the dialog showing <paramref name="content"/> and completes its ShowAsync with <paramref name="result"/>.</summary>
    public static void Close(Control content, object? result = null)
    {
        if (!Shown.Remove(content, out var shown)) return;
        shown.Remove();
        shown.Done.TrySetResult(result);
    }

    /// <summary>Asks a yes/no question; true only when the confirm button was clicked.</summary>
    public static async Task<bool> ConfirmAsync(string title, string message, string confirmText, string cancelText,
        bool destructive = false, Visual? owner = null)
    {
        var cancel = new Button { Content = cancelText, Classes = { "outline" } };
        var confirm = new Button { Content = confirmText, Classes = { destructive ? "danger" : "primary" } };
        var content = Message(title, message, cancel, confirm);
        cancel.Click += (_, _) => Close(content, false);
        confirm.Click += (_, _) => Close(content, true);
        return await ShowAsync(content, owner) is true;
    }

    /// <summary>Shows a message with one button and waits until it is dismissed.</summary>
    public static async Task AlertAsync(string title, string message, string okText, Visual? owner)
    {
        var ok = new Button { Content = okText, Classes = { "primary" } };
        var content = Message(title, message, ok);
        ok.Click += (_, _) => Close(content);
        await ShowAsync(content, owner);
    }

    private static StackPanel Message(string title, string message, params Button[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        row.Children.AddRange(buttons);
        return new StackPanel
        {
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = title, Classes = { "title" }, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = message, Classes = { "body", "secondary" }, TextWrapping = TextWrapping.Wrap },
                row,
            }
        };
    }
}

/// <summary>Finds the window a dialog or toast goes to, and the host inside it.</summary>
internal static class Hosts
{
    public static IEnumerable<Window> Windows =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows ?? [];

    public static Window? ActiveWindow() =>
        Windows.FirstOrDefault(w => w.IsActive)
        ?? (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    public static T? Find<T>(Visual? top) where T : Visual =>
        top?.GetVisualDescendants().OfType<T>().FirstOrDefault();
}
