/*
 * Builds a right-aligned panel for a failed or rejected outgoing message, binding its text and
 * button visibility to the data context and sending clicks to the page's retry and restore
 * handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace VelbeTor.Desktop.Views;

public partial class MessagesPage
{
    /// <summary>发送失败/被拒消息的提示与操作区：原因、说明、重试、恢复到输入框。</summary>
    private Control BuildOutgoingFailurePanel()
    {
        var panel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(12, 4, 12, 4),
            MaxWidth = 480,
            Spacing = 3,
        };

        var reason = new TextBlock();
        // Path bindings resolve against the inherited DataContext, so the panel must sit where a
        // message item is the context.
        reason.Bind(TextBlock.TextProperty, new Binding("FailureReason"));
        reason.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(reason);

        var hint = new TextBlock();
        hint.Classes.Add("caption");
        hint.Classes.Add("tertiary");
        hint.Bind(TextBlock.TextProperty, new Binding("FailureHint"));
        panel.Children.Add(hint);

        var retry = new Button { Content = "重试" };
        // The retry button shows or hides with the item's CanRetry value.
        retry.Bind(Visual.IsVisibleProperty, new Binding("CanRetry"));
        retry.Click += OnRetryOutgoing;
        panel.Children.Add(retry);

        var restore = new Button { Content = "恢复到输入框" };
        restore.Bind(Visual.IsVisibleProperty, new Binding("CanRestoreToInput"));
        restore.Click += OnRestoreRejected;
        panel.Children.Add(restore);

        return panel;
    }
}
