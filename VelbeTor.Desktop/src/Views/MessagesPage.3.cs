/*
 * Builds and shows a search dialog for the open conversation, owned by the page's window. It
 * closes and replaces any dialog tracked in _messageDialog. The search button, the Enter key, the
 * continue button and the dialog's Opened event all start Query. The method then awaits the
 * dialog's closing, and a cancellation source is cancelled when the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using VelbeTor.Desktop.Desktop;
using VelbeTor.Desktop.Infrastructure;
using VelbeTor.Desktop.Media;
using VelbeTor.Desktop.Models;
using VelbeTor.Desktop.Services;
using VelbeTor.Desktop.Services.E2E;
using VelbeTor.Desktop.ViewModels;
using LumenUI.Controls;

namespace VelbeTor.Desktop.Views;

public partial class MessagesPage : UserControl
{
    private async Task ShowSearchMessagesAsync()
    {
        var chat = _chat;
        // Returns without showing anything when no chat is open or the page is not hosted in a
        // Window, because the dialog needs a window owner.
        if (chat is null || TopLevel.GetTopLevel(this) is not Window owner) return;
        var input = new TextBox { MaxLength = 100 };
        var search = new Button { Content = "搜索" };
        var next = new Button { Content = "继续搜索", IsVisible = false };
        var status = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        var rows = new StackPanel { Spacing = 4 };
        var scroll = new ScrollViewer { Content = rows };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { next } };
        var searchTop = new DockPanel { LastChildFill = true, Children = { search, input } };
        // With LastChildFill, docking the button right lets the text box take the remaining width.
        DockPanel.SetDock(search, Dock.Right);
        var localHint = new TextBlock
        {
            Text = "加密会话只在本机搜索，搜索词不会发送到服务器",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        };
        localHint.Classes.Add("caption");
        localHint.Classes.Add("secondary");
        var content = new StackPanel { Children = { searchTop, localHint } };
        var dialog = CreateConversationDialog("搜索聊天记录", content, status, scroll, buttons);
        _messageDialog?.Close();
        _messageDialog = dialog;
        using var lifetime = new CancellationTokenSource();
        // Cancels pending work on close; the using disposes the source only after the awaited
        // close returns.
        dialog.Closed += (_, _) => lifetime.Cancel();
        var matches = new List<MessageRecord>();
        string? cursor = null, query = ""; var busy = false;
        bool local = chat.UsesLocalSearch;
        IReadOnlyList<E2ESearchHit> localHits = Array.Empty<E2ESearchHit>();
        var localShown = new List<E2ESearchHit>();
        int? localNext = null;
        string? senderName = null;
        void Present(bool usedLocal)
        {
            localHint.IsVisible = usedLocal;
            // For example, 20 of 35 local hits shown keeps the continue button visible, while 35
            // of 35 hides it; lite mode always hides it.
            next.IsVisible = !_desktopLite && usedLocal && localShown.Count < localHits.Count;
        }
        Present(local);
        search.Click += (_, _) => _ = Query();
        input.KeyDown += (_, args) => { if (args.Key == Key.Enter) { args.Handled = true; _ = Query(); } };
        next.Click += (_, _) => _ = Query(true);
        dialog.Opened += (_, _) => _ = Query();
        await ShowOwnedUntilClosedAsync(dialog, owner);
        // Clears the field only if no later dialog has replaced this one in the meantime.
        if (ReferenceEquals(_messageDialog, dialog)) _messageDialog = null;
    }
}
