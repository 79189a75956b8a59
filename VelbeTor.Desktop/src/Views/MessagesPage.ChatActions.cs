/*
 * Handles three composer actions on the messages page: pasting, opening the voice call dialog, and
 * choosing files to attach. Each async handler saves the current chat before awaiting and compares
 * it with _chat afterwards, so it drops the result if the user switched conversations in the
 * meantime. Pasted or picked files go to StageAttachment. A pasted bitmap is written to a
 * temporary PNG and staged as a temporary image, and plain text falls back to the composer's own
 * paste. The voice handler either brings an existing call window forward or shows a history dialog
 * with a dial button.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Lumen.UI.Controls;
using VelbeTor.Desktop.Models;
using VelbeTor.Desktop.Services;
using VelbeTor.Desktop.ViewModels;

namespace VelbeTor.Desktop.Views;

public partial class MessagesPage : UserControl
{
    private async void OnComposerPasted(object? sender, RoutedEventArgs e)
    {
        // Marking the event handled stops the default text paste so this handler can look for
        // files and images first. When the fallback Composer.Paste() raises the event again,
        // _allowTextPaste is true, so the handler returns without handling it and the text is
        // pasted normally.
        if (!_allowTextPaste && _chat is { } chat && TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
            e.Handled = true;
        else
            return;
        try
        {
            var files = await clipboard.TryGetFilesAsync();
            // Keeps only storage files that have a local path and collapses paths that differ only
            // in case. A null file list becomes an empty array.
            var paths = files?
                .OfType<IStorageFile>()
                .Select(file => file.TryGetLocalPath())
                .OfType<string>()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray()
                ?? [];
            if (!ReferenceEquals(chat, _chat))
                return;
            if (paths.Length > 0)
            {
                foreach (var path in paths)
                    chat.StageAttachment(path, imagesOnly: false);
                Composer.Focus();
                return;
            }

            var bitmap = await clipboard.TryGetBitmapAsync();
            try
            {
                if (!ReferenceEquals(chat, _chat))
                    return;
                if (bitmap is null)
                {
                    // The flag is reset in finally, so a throwing Paste cannot leave later pastes
                    // unintercepted.
                    _allowTextPaste = true;
                    try { Composer.Paste(); }
                    finally { _allowTextPaste = false; }
                    return;
                }
                // Image pastes are refused while a send or transfer is in progress, before any
                // temporary file is written.
                if (chat.IsSending || chat.IsTransferring)
                {
                    Toast.Info("请等待当前传输完成");
                    return;
                }
                // The GUID gives each paste its own file name. If saving fails or StageAttachment
                // returns false, the finally block deletes the file. A staged file is kept, and
                // the chat is told it is temporary.
                var path = Path.Combine(Path.GetTempPath(), $"DaldaRa-{Guid.NewGuid():N}.png");
                var staged = false;
                try
                {
                    bitmap.Save(path, PngBitmapEncoderOptions.Default);
                    staged = chat.StageAttachment(path, imagesOnly: true, temporary: true);
                    if (staged) Composer.Focus();
                }
                finally { if (!staged) File.Delete(path); }
            }
            finally { bitmap?.Dispose(); }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException or COMException)
        {
            // Only these exception types become a toast. Any other exception escapes this async
            // void handler.
            Toast.Error("粘贴失败", ex.Message);
        }
    }

    private async void OnVoiceClick(object? sender, RoutedEventArgs e)
    {
        if (_chat is not { ShowVoice: true } chat
            || TopLevel.GetTopLevel(this) is not Window owner)
            return;
        var voice = chat.Voice;
        // The contact is whichever party of the active call is not the current user. If that
        // contact is this chat's contact and the main window can activate the call window, no
        // dialog is shown.
        if (voice.Call is { } call
            && (call.Caller == voice.UserId ? call.Callee : call.Caller) == chat.ToFromId
            && owner is MainWindow mainWindow && mainWindow.TryActivateCallWindow())
            return;

        // Closes any earlier history dialog so only one is open at a time.
        _voiceHistoryDialog?.Close();
        var message = new TextBlock { Text = "正在加载通话记录…", TextWrapping = TextWrapping.Wrap };
        var rows = new StackPanel { Spacing = 6 };
        var dial = new Button { Content = "拨打" };
        var close = new Button { Content = "关闭" };
        var dialog = new Window
        {
            Title = "语音通话",
            Width = 380,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(18),
                Spacing = 12,
                Children =
                {
                    message,
                    new ScrollViewer { Content = rows, MaxHeight = 280 },
                    new StackPanel
                    {
                        Spacing = 8,
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { close, dial },
                    },
                },
            },
        };
        close.Click += (_, _) => dialog.Close();
        dial.Click += async (_, _) =>
        {
            // Disabled while StartAsync runs so repeated clicks cannot start several calls.
            dial.IsEnabled = false;
            await voice.StartAsync(chat.ToFromId);
            // The dialog may have been closed during the await, and then it is left alone.
            if (!dialog.IsVisible) return;
            if (voice.Call?.Owns ?? false)
            {
                dialog.Close();
            }
            else
            {
                message.Text = voice.Error ?? "暂时无法拨打";
                message.IsVisible = true;
            }
            dial.IsEnabled = true;
        };
        // The panel loads the call history when the dialog opens and fills message and rows.
        dialog.Opened += new VoiceCallHistoryPanel { dialog = dialog, voice = voice, chat = chat, message = message, rows = rows, dial = dial }.OnOpened;
        _voiceHistoryDialog = dialog;
        try
        {
            await ShowOwnedUntilClosedAsync(dialog, owner);
        }
        finally
        {
            // Cleared only if no newer dialog has replaced this one in the meantime.
            if (ReferenceEquals(_voiceHistoryDialog, dialog))
                _voiceHistoryDialog = null;
        }
    }

    private async Task ChooseFilesAsync(bool imagesOnly)
    {
        if (_chat is not { } chat
            || TopLevel.GetTopLevel(this) is not { } topLevel)
            return;
        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = imagesOnly ? "选择要发送的图片" : "选择要发送的文件",
            AllowMultiple = true,
            FileTypeFilter = imagesOnly
                ? [new FilePickerFileType("图片") { Patterns = ["*.png", "*.jpg", "*.jpeg", "*.gif", "*.webp", "*.bmp"] }]
                : null,
        });
        if (!ReferenceEquals(chat, _chat))
            return;
        // Files with no local path are skipped.
        foreach (var path in files.Select(file => file.TryGetLocalPath()).OfType<string>())
            chat.StageAttachment(path, imagesOnly);
        Composer.Focus();
    }
}
