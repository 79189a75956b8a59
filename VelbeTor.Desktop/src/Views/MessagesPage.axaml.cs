/*
 * Routes the messages page's taps, clicks, drags and menu commands to the conversation held in
 * `_chat`, and opens image viewers, save pickers and dialogs for them. Most handlers read `_chat`
 * once, await some work, and then check by reference that the same conversation is still shown, so
 * that late results for a conversation the user has left are dropped. The search and blacklist
 * dialogs are built by CreateConversationDialog and shown through ShowOwnedUntilClosedAsync. Their
 * behaviour lives in panel objects that are wired to the dialog's events and share a
 * CancellationTokenSource, which is disposed once the dialog has closed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using VelbeTor.Desktop.ViewModels;
using VelbeTor.Desktop.Services;
using VelbeTor.Desktop.Services.E2E;
using Lumen.UI.Controls;
using System.Runtime.InteropServices;
using System.Threading;

namespace VelbeTor.Desktop.Views;

public partial class MessagesPage : UserControl
{
    private void OnComposerPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
    {
        // Any caret move re-evaluates the pending @ mention. The task is discarded, so this
        // handler returns without waiting for it.
        if (args.Property == TextBox.CaretIndexProperty)
        {
            _ = RefreshMentionsAsync();
        }
    }

    /// <summary>
    /// A DataContext of any other type reaches Attach as null.
    /// </summary>
    private void OnDataContextChanged(object? sender, EventArgs e)
        => Attach(DataContext as MessagesViewModel);

    // ---- group conversation ----
    private void OnCreateGroup(object sender, RoutedEventArgs e)
        => MainViewModel?.ShowCreateGroup();

    /// <summary>群头里的群加密按钮.</summary>
    private void OnGroupEncryption(object sender, RoutedEventArgs e)
        => OnGroupEncryptionRequested();

    /// <summary>
    /// This is async void because a synchronous click handler starts it. After the dialog closes,
    /// E2E state is reloaded only when the same group is still open.
    /// </summary>
    private async void OnGroupEncryptionRequested()
    {
        if (_chat is { Session.IsGroup: true } chat)
        {
            await E2EDialogs.ShowGroupEncryptionAsync(this, chat.Hub, chat.ToFromId, chat.Session.Name);
            if (ReferenceEquals(_chat, chat)) await chat.LoadE2EAsync();
        }
    }

    /// <summary>
    /// Resolved from the top level on every access, so it is null while the page is detached or
    /// when the window's DataContext is of another type.
    /// </summary>
    private MainWindowViewModel? MainViewModel
        => TopLevel.GetTopLevel(this)?.DataContext as MainWindowViewModel;

    /// <summary>会话右键菜单的「资料」.</summary>
    private void OnChatDetails(object sender, RoutedEventArgs e)
    {
        if (_chat is { } chat) MainViewModel?.ShowDetails(chat.Session);
    }

    /// <summary>暂存图片/文件（可多选），保留草稿与原文等到整批发送.</summary>
    private async void OnPickImage(object sender, RoutedEventArgs e)
        => await ChooseFilesAsync(imagesOnly: true);

    private async void OnPickFiles(object sender, RoutedEventArgs e)
        => await ChooseFilesAsync(imagesOnly: false);

    private async void OnSafetyNumberRequested()
    {
        if (_chat is { } chat)
            await E2EDialogs.ShowSafetyNumberAsync(this, chat.Hub, chat.ToFromId, chat.Session.Name);
    }

    private async void OnLinkDeviceRequested()
    {
        if (_chat is { } chat) await E2EDialogs.ShowLinkThisDeviceAsync(this, chat.Hub);
    }

    /// <summary>
    /// Encrypted images go through a temporary decrypted file, and all other images are resolved by
    /// OpenChatImageAsync.
    /// </summary>
    private async void OnImageTapped(object sender, Avalonia.Input.TappedEventArgs e)
    {
        if (_chat is not { } chat) return;
        if (sender is not Control { DataContext: MessageViewModel { } message }) return;
        if (message.IsE2E)
        {
            // 打开前下载密文、解密到临时明文文件；查看窗口关闭后删除明文。
            var plain = await chat.GetE2EImageFileAsync(message);
            // Stops when decryption produced no file or the user switched conversation during the
            // download.
            if (plain is null || !ReferenceEquals(_chat, chat)) return;
            try
            {
                var viewer = new ImageViewerWindow(plain, chat.Session.Name);
                // The plaintext copy lives only as long as its viewer. A failed delete is logged
                // instead of thrown, because it happens inside a Closed event.
                viewer.Closed += (_, _) =>
                {
                    try { File.Delete(plain); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Services.AppLog.Error("delete e2e view", ex); }
                };
                ShowImageViewer(viewer);
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or NotSupportedException)
            {
                // If the viewer cannot be built, the plaintext is removed at once rather than
                // waiting for a Closed event that will never fire.
                File.Delete(plain);
                Toast.Error("无法打开图片", ex.Message);
            }
            return;
        }
        await OpenChatImageAsync(chat, message.ImageUrl);
    }

    /// <summary>块图 Part：在应用内看图.</summary>
    private async void OnMixedImageTapped(object sender, TappedEventArgs e)
    {
        if (_chat is not { } chat) return;
        if (sender is not Control { DataContext: MixedMessagePart { IsImage: true } part }) return;
        // Marks the tap handled so the bubble that contains this part does not also react to it.
        e.Handled = true;
        await OpenChatImageAsync(chat, part.Value);
    }

    /// <summary>
    /// A failed download shows a toast, and a conversation switch drops the result silently. A file
    /// the in-app viewer cannot load is handed to the system's associated program instead.
    /// </summary>
    private async System.Threading.Tasks.Task OpenChatImageAsync(ChatViewModel chat, string reference)
    {
        var local = await chat.GetImageFileAsync(reference);
        if (local is null) { Toast.Error("图片下载失败"); return; }
        if (!ReferenceEquals(_chat, chat)) return;
        try { ShowImageViewer(new ImageViewerWindow(local, chat.Session.Name)); }
        catch (Exception ex) when (ex is IOException or ArgumentException or NotSupportedException) { OpenWithShell(local); }
    }

    /// <summary>所有者由 TopLevel 解出；没有所有者窗口时直接显示.</summary>
    internal void ShowImageViewer(Window viewer)
    {
        if (TopLevel.GetTopLevel(this) is Window owner)
        {
            // When keyboard focus sits on an element inside the message list, focus moves to the
            // Scroller itself before the owned window opens.
            if (owner.FocusManager?.GetFocusedElement() is Visual focused && Scroller.IsVisualAncestorOf(focused))
                Scroller.Focus();
            App.ShowOwnedWindow(viewer, owner);
        }
        else viewer.Show();
    }

    private async void OnFileClick(object sender, RoutedEventArgs e)
    {
        // No new save starts while the conversation reports a transfer in progress.
        if (_chat is not { } chat || chat.IsTransferring) return;
        if (sender is not Control { DataContext: MessageViewModel { IsFile: true } message }) return;
        if (TopLevel.GetTopLevel(this) is not { } root) return;
        // GetFileName removes any directory part, and then each character that is invalid in a
        // file name becomes '_'. For example, on Windows "re?port.pdf" is suggested as
        // "re_port.pdf".
        var suggested = string.Concat(Path.GetFileName(message.FileName)
            .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        var file = await root.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "保存文件",
            SuggestedFileName = suggested
        });
        // A cancelled picker, or a file with no local path, gives null, and then nothing is
        // downloaded.
        var path = file?.TryGetLocalPath();
        if (path is not null && await chat.DownloadAsync(message, path))
            Toast.Success("文件已保存");
    }

    private void OnMediaClick(object sender, RoutedEventArgs e)
    {
        // Only absolute http or https URLs reach the shell. Any other scheme, or a string that
        // does not parse, is ignored without feedback.
        if (sender is Control { DataContext: MessageViewModel { IsMedia: true, ImageUrl: { } url } }
            && Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && uri.Scheme is "https" or "http")
            OpenWithShell(uri.AbsoluteUri);
    }

    // ---- message copy / quote ----
    private async void OnCopyMessage(object sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: MessageViewModel message } &&
            TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
        {
            // Copies whatever Text holds, whatever the message type.
            await clipboard.SetTextAsync(message.Text);
            Toast.Success("已复制");
        }
    }

    /// <summary>用系统关联程序打开本地文件或 URL.</summary>
    private static void OpenWithShell(string target)
    {
        // UseShellExecute lets the operating system pick the associated application for a file or
        // URL. Only the two listed exception types become an error toast.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Toast.Error("无法打开", ex.Message);
        }
    }

    private async void OnFavoriteMessage(object sender, RoutedEventArgs e)
    {
        if (_chat is null ||
            sender is not Control { DataContext: MessageViewModel { CanFavorite: true } message })
            return;
        try
        {
            // Only messages whose CanFavorite is true get here, and an ApiException becomes an
            // error toast.
            await _chat.ConversationApi.SetFavoriteAsync(
                _chat.TalkMode, _chat.ToFromId, message.MsgId, saved: true);
            Toast.Success("已加入我的收藏");
        }
        catch (ApiException ex) { Toast.Error("收藏失败", ex.Message); }
    }

    private async void OnConversationSearch(object sender, RoutedEventArgs e)
        => await ShowConversationSearchAsync();

    /// <summary>点击引用条 -> 跳到原消息（本地消息才有锚点）.</summary>
    private void OnQuoteTapped(object sender, TappedEventArgs e)
    {
        // Only quotes with a non-empty QuoteId act. The id is handed to the conversation as
        // MessageAnchor.
        if (_chat is { } chat && sender is Control { DataContext: MessageViewModel { Quote.QuoteId: { Length: > 0 } id } })
        {
            e.Handled = true; // 别再冒泡到外层气泡
            chat.MessageAnchor = id;
        }
    }

    /// <summary>搜索本会话：加密会话只搜本机记录，其余走服务器（MessageSearchPanel）.</summary>
    private async System.Threading.Tasks.Task ShowConversationSearchAsync()
    {
        // The conversation is captured once, so the panel keeps working against it even if the
        // page switches to another one.
        var chat = _chat;
        if (chat is null || TopLevel.GetTopLevel(this) is not Window owner) return;
        var input = new TextBox { MaxLength = 100 };
        var search = new Button { Content = "搜索" };
        var next = new Button { Content = "继续搜索", IsVisible = false };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var rows = new StackPanel { Spacing = 4 };
        var scroll = new ScrollViewer { Content = rows };
        // With LastChildFill the input, added last, takes the width that the right-docked button
        // leaves.
        var searchTop = new DockPanel { LastChildFill = true, Children = { search, input } };
        DockPanel.SetDock(search, Dock.Right);
        var localHint = new TextBlock
        {
            Text = "加密会话只在本机搜索，搜索词不会发送到服务器",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
            Classes = { "caption", "secondary" }
        };
        var dialog = CreateConversationDialog("搜索聊天记录", new StackPanel { Children = { searchTop, localHint } },
            status, scroll, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { next } });
        // Only one message dialog is kept. Opening a new one closes the previous one.
        _messageDialog?.Close();
        _messageDialog = dialog;
        // Disposed when this method returns, which is after the dialog has closed. The panel is
        // also told to cancel through the Closed handler.
        using var lifetime = new CancellationTokenSource();
        var panel = new MessageSearchPanel
        {
            lifetime = lifetime, rows = rows, next = next, matches = [], localShown = [],
            localHint = localHint, input = input, search = search, status = status,
            chat = chat, owner = this, dialog = dialog, scroll = scroll,
        };
        // UsesLocalSearch decides whether queries stay on this machine or go to the server.
        panel.SetMode(chat.UsesLocalSearch);
        search.Click += panel.OnSearchClick;
        input.KeyDown += panel.OnInputKeyDown;
        next.Click += panel.OnNextClick;
        dialog.Opened += panel.FocusInputOnOpened;
        dialog.Closed += panel.CancelOnWindowClosed;
        await ShowOwnedUntilClosedAsync(dialog, owner);
        // Cleared only if no newer dialog has replaced this one since.
        if (ReferenceEquals(_messageDialog, dialog)) _messageDialog = null;
    }

    /// <summary>黑名单管理（已拉黑的人收不到他发来的消息）:查看 / 移除 / 拉黑指定手机号.
    /// peer = 当前原生单聊.</summary>
    private async void OnBlockedContacts(object sender, RoutedEventArgs e)
    {
        // Works only for one-to-one conversations, whose ToFromId becomes the peer that may be
        // blocked.
        if (TopLevel.GetTopLevel(this) is not Window owner ||
            _chat is not { Session.IsGroup: false } chat) return;
        await ShowBlockedContactsAsync(owner, chat.ConversationApi, chat.ToFromId);
    }

    internal static async System.Threading.Tasks.Task ShowBlockedContactsAsync(
        Window owner, Services.ApiClient api, int? peer = null)
    {
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var rows = new StackPanel { Spacing = 4 };
        // Without a peer the block button stays hidden. It starts out disabled.
        var block = new Button { Content = "拉黑当前用户", IsEnabled = false, IsVisible = peer.HasValue };
        var dialog = CreateConversationDialog("黑名单管理", null, status, new ScrollViewer { Content = rows },
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { block } });
        // AttachChat closes this window by its name when the chat changes.
        dialog.Name = "BlockedContacts";
        using var lifetime = new CancellationTokenSource();
        var panel = new BlockedContactsPanel { api = api, peer = peer, lifetime = lifetime, rows = rows, status = status, block = block };
        dialog.Opened += panel.OnOpened;
        dialog.Closed += panel.CancelOnWindowClosed;
        block.Click += panel.OnBlockClick;
        await ShowOwnedUntilClosedAsync(dialog, owner);
    }

    private static Task ShowOwnedUntilClosedAsync(Window window, Window owner)
    {
        // RunContinuationsAsynchronously keeps the awaiting caller's continuation from running
        // inline inside the Closed event.
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Subscribed before the window is shown, so even a close that happens immediately still
        // completes the task.
        window.Closed += (_, _) => closed.TrySetResult();
        App.ShowOwnedWindow(window, owner);
        return closed.Task;
    }

    /// <summary>
    /// DockPanel places children in the order they are added: the optional header at the top, then
    /// the status line, then the actions at the bottom. The body is added last and fills the space
    /// that is left.
    /// </summary>
    private static Window CreateConversationDialog(
        string title, Control? header, TextBlock status, ScrollViewer body, StackPanel actions)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 480,
            Height = 510,
            MinWidth = 330,
            MinHeight = 280,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var close = new Button { Content = "关闭" };
        close.Click += (_, _) => dialog.Close();
        // Every dialog gets a Close button after the caller's own actions.
        actions.Children.Add(close);

        var layout = new DockPanel { Margin = new Avalonia.Thickness(16) };
        if (header is not null)
        {
            DockPanel.SetDock(header, Dock.Top);
            layout.Children.Add(header);
        }
        status.Margin = new Avalonia.Thickness(0, 8);
        DockPanel.SetDock(status, Dock.Top);
        layout.Children.Add(status);
        DockPanel.SetDock(actions, Dock.Bottom);
        layout.Children.Add(actions);
        // Must stay the last child, or it would not receive the remaining space.
        layout.Children.Add(body);
        dialog.Content = layout;
        return dialog;
    }

    /// <summary>
    /// The sender is shown through the resolver, or as the user id in invariant culture when the
    /// resolver is absent or returns null. For example, user 42 with no resolver gives "42 · time"
    /// followed by the snippet on a second line.
    /// </summary>
    private static TextBlock LocalHitText(E2ESearchHit hit, Func<int, string>? senderName)
    {
        return new TextBlock
        {
            Text = $"{senderName?.Invoke(hit.SenderUser) ?? hit.SenderUser.ToString(System.Globalization.CultureInfo.InvariantCulture)} · "
                + $"{E2ELocalSearch.FormatTime(hit.SentAt)}\n{hit.Snippet}",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Padding = new Avalonia.Thickness(6)
        };
    }

    private static TextBlock RecordText(Models.MessageRecord record, bool timestampsUtc)
    {
        return new TextBlock
        {
            Text = $"{record.Nickname} · {MessageText.MessageDateTime(record.SendTime, timestampsUtc)}\n" + (record.IsRevoked == 1 ? "消息已撤回" : MessageText.Preview(record.MsgType, MessageText.ParseExtra(record.Extra))),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Padding = new Avalonia.Thickness(6)
        };
    }

    /// <summary>移除一个已收集附件（图片/文件、原始字节或拖入）.</summary>
    private void OnRemoveAttachment(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: ComposerAttachment attachment })
        {
            _chat?.RemoveAttachment(attachment);
            // Focus goes back to the composer so the user can keep typing.
            Composer.Focus();
        }
    }

    // ---- drag & drop file into composer ----
    private void OnComposerDragOver(object sender, DragEventArgs e)
    {
        // Drags without files are left unhandled. File drags are accepted as a copy only while the
        // conversation is neither sending nor editing.
        if (!e.DataTransfer.Formats.Contains(DataFormat.File)) return;
        e.DragEffects = _chat is { IsSending: false, IsEditing: false }
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnComposerDrop(object sender, DragEventArgs e)
    {
        // The same state is checked again at drop time, because it can change between drag-over
        // and drop.
        if (_chat is not { IsSending: false, IsEditing: false }
            || e.DataTransfer.TryGetFiles() is not { Length: > 0 } files)
            return;
        e.Handled = true;
        // OfType drops folders, and entries with no local path are skipped.
        foreach (var path in files.OfType<IStorageFile>()
                     .Select(f => f.TryGetLocalPath())
                     .Where(p => p is not null))
        {
            _chat.StageAttachment(path!, false, false);
        }
        Composer.Focus();
    }

    // ---- @ mention ----

    /// <summary>「@」工具按钮插入 @ 触发下一次群成员选择（群内可用）.</summary>
    private void OnMentionTool(object sender, RoutedEventArgs e)
    {
        // Available only in groups, and not while a send is in progress.
        if (_chat is not { Session.IsGroup: true } || _chat.IsSending) return;
        var text = Composer.Text ?? "";
        // A selection in either direction is normalized to start ≤ end, and the whole selection is
        // replaced by the inserted text.
        var start = Math.Min(Composer.SelectionStart, Composer.SelectionEnd);
        var end = Math.Max(Composer.SelectionStart, Composer.SelectionEnd);
        // With no selection, the caret position clamped to the text length is used for both ends.
        if (start == end) start = end = Math.Clamp(Composer.CaretIndex, 0, text.Length);
        // A space goes before the @ when it would otherwise join the previous word. For example,
        // "hi" with the caret at 2 becomes "hi @" with the caret at 4.
        var insert = start > 0 && !char.IsWhiteSpace(text[start - 1]) ? " @" : "@";
        // The new text is written through the conversation's Draft, not assigned to Composer.Text.
        _chat.Draft = text[..start] + insert + text[end..];
        Composer.Focus();
        Composer.CaretIndex = start + insert.Length;
        // The mention lookup starts right away, for the @ that was just inserted.
        RefreshMentionsAsync();
    }
}
