/*
 * Builds the message list's notice row in code, and sets up the page's two constructors. The
 * parameterless constructor loads the page markup and then repositions the jump control whenever
 * the composer bar's height changes. The view-model constructor chains to it and sets the
 * DataContext. Build_8 creates both a centered caption and a card holding badges, a title, details
 * and action buttons, and the item's IsPlainNotice flag decides which one is visible. The card's
 * buttons bind to commands under DataContext.Security of the element named "Root", not to the
 * row's own item.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using VelbeTor.Desktop.Services;
using VelbeTor.Desktop.ViewModels;

namespace VelbeTor.Desktop.Views;

public partial class MessagesPage : UserControl
{
    public MessagesPage()
    {
        // Loading must happen before ComposerBar is touched on the next line, since that named
        // control comes from the loaded markup.
        AvaloniaXamlLoader.Load(this);
        // The handler ignores sender and arguments, so every height change of the composer reruns
        // UpdateJumpPosition and the jump control keeps its placement above it.
        ComposerBar.HeightChanged += (_, _) => UpdateJumpPosition();
    }

    public MessagesPage(MessagesViewModel vm) : this()
    {
        // The DataContext is set only after this() has loaded the markup, so the bindings resolve
        // against vm once the tree exists.
        DataContext = vm;
    }

    private partial class XamlClosure_5
    {
        // Notice row in the message list: a plain caption, or an encryption warning card.
        public static object Build_8(IServiceProvider serviceProvider)
        {
            var root = new StackPanel { Margin = new Thickness(24, 6, 24, 6) };

            var plainNotice = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 560
            };
            plainNotice.Classes.Add("caption");
            plainNotice.Classes.Add("tertiary");
            // This binding and the card's "!IsPlainNotice" binding negate each other, so exactly
            // one of the caption and the card is visible.
            plainNotice.Bind(Visual.IsVisibleProperty, new Binding("IsPlainNotice"));
            // The same Text property feeds the card's details line further down.
            plainNotice.Bind(TextBlock.TextProperty, new Binding("Text"));
            root.Children.Add(plainNotice);

            var card = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                MaxWidth = 600,
                Padding = new Thickness(20, 16, 20, 16)
            };
            card.Classes.Add("e2e-card");
            card.Bind(Visual.IsVisibleProperty, new Binding("!IsPlainNotice"));
            // The "warning" and "danger" style classes are added or removed on the card as the
            // item's IsWarning and IsDanger values change.
            card.BindClass("warning", new Binding("IsWarning"), null);
            card.BindClass("danger", new Binding("IsDanger"), null);
            root.Children.Add(card);

            var layout = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 12
            };
            card.Child = layout;

            // Local helper that builds a 24 by 24 circle: the corner radius of 12 is half the
            // size. It centers a white bold "!" inside, and its visibility follows the given
            // property path.
            Border CreateBadge(uint color, string visibilityPath)
            {
                var badge = new Border
                {
                    Width = 24,
                    Height = 24,
                    CornerRadius = new CornerRadius(12),
                    VerticalAlignment = VerticalAlignment.Top,
                    Background = new ImmutableSolidColorBrush(color)
                };
                badge.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
                badge.Child = new TextBlock
                {
                    Text = "!",
                    Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                    FontWeight = FontWeight.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                return badge;
            }

            // Neither badge has its column set, so both sit in column 0 on top of each other, and
            // each appears only while its own flag is true.
            layout.Children.Add(CreateBadge(0xFFF59E0B, "IsWarning"));
            layout.Children.Add(CreateBadge(0xFFDC2626, "IsDanger"));

            var content = new StackPanel { Spacing = 6 };
            // Column 1 is the "*" column, so the text takes whatever width is left after the Auto
            // badge column.
            Grid.SetColumn(content, 1);
            layout.Children.Add(content);

            var title = new TextBlock { TextWrapping = TextWrapping.Wrap };
            title.Classes.Add("body");
            title.Classes.Add("strong");
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            content.Children.Add(title);

            var details = new TextBlock { TextWrapping = TextWrapping.Wrap };
            details.Classes.Add("caption");
            details.Classes.Add("secondary");
            details.Bind(TextBlock.TextProperty, new Binding("Text"));
            content.Children.Add(details);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Margin = new Thickness(0, 6, 0, 0)
            };
            content.Children.Add(actions);

            var verifyButton = new Button { Content = "重新核对安全码" };
            verifyButton.Classes.Add("primary");
            // Because ElementName is "Root", the path starts from that element's DataContext
            // rather than this row's item.
            verifyButton.Bind(Button.CommandProperty,
                new Binding("DataContext.Security.VerifySafetyCodeCommand") { ElementName = "Root" });
            actions.Children.Add(verifyButton);

            var confirmButton = new Button { Content = "我已确认，继续发送" };
            confirmButton.Classes.Add("soft");
            // CanConfirmSend chooses between the confirm and dismiss buttons; the negated binding
            // on dismiss keeps exactly one of them shown.
            confirmButton.Bind(Visual.IsVisibleProperty, new Binding("CanConfirmSend"));
            confirmButton.Bind(Button.CommandProperty,
                new Binding("DataContext.Security.ConfirmSendCommand") { ElementName = "Root" });
            actions.Children.Add(confirmButton);

            var dismissButton = new Button { Content = "知道了" };
            dismissButton.Classes.Add("ghost");
            dismissButton.Bind(Visual.IsVisibleProperty, new Binding("!CanConfirmSend"));
            dismissButton.Bind(Button.CommandProperty,
                new Binding("DataContext.Security.DismissNoticeCommand") { ElementName = "Root" });
            actions.Children.Add(dismissButton);

            // Both branches stay in the tree, and only their visibility bindings decide what is
            // rendered.
            return root;
        }
    }
}
