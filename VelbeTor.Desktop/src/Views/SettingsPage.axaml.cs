/*
 * Code-behind for the settings view that connects its controls to the view model. A
 * SettingsPageViewModel in DataContext attaches the devices panel to its hub. Web integrity status
 * is shown from the last result, then refreshed on every Checked event. Button handlers open the
 * blocked-contacts dialog, or pass a picked image path to the view model.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using VelbeTor.Desktop.Services;
using VelbeTor.Desktop.ViewModels;

namespace VelbeTor.Desktop.Views;

public partial class SettingsPage : UserControl
{
    public SettingsPage()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Runs on each DataContext change, so assigning a new view model attaches the panel to
            // that model's hub.
            if (DataContext is SettingsPageViewModel vm) DevicesPanel.Attach(vm.Hub);
        };
        ShowWebIntegrity(WebIntegrity.Last);
        // Posting to the UI dispatcher lets the text update whichever thread raises Checked.
        WebIntegrity.Checked += r => Dispatcher.UIThread.Post(() => ShowWebIntegrity(r));
    }

    /// <summary>把网页版核对结果显示出来（用中文，不是技术细节）。</summary>
    private void ShowWebIntegrity(WebIntegrity.Result r)
    {
        var verdict = r.State switch
        {
            WebIntegrity.State.Verified => "✓ 与发布签名一致",
            WebIntegrity.State.Mismatch => "⚠ 不一致，可能被篡改",
            WebIntegrity.State.Unsigned => "未提供签名",
            WebIntegrity.State.Unavailable => "暂时无法核对",
            _ => "尚未核对",
        };
        // Example: Version "2.1" and Detail "ok" produce verdict · 版本 2.1 · ok; a null Version
        // leaves out the middle part.
        WebIntegrityText.Text = verdict
            + (r.Version != null ? " · 版本 " + r.Version : "")
            + " · " + r.Detail;
    }

    private async void OnBlockedContacts(object? sender, RoutedEventArgs e)
    {
        // Does nothing unless the view is hosted in a Window.
        if (DataContext is SettingsPageViewModel vm
            && TopLevel.GetTopLevel(this) is Window owner)
        {
            await MessagesPage.ShowBlockedContactsAsync(owner, vm.Hub.Api);
        }
    }

    private async void OnPickAvatar(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SettingsPageViewModel vm) return;
        var top = TopLevel.GetTopLevel(this);
        if (top == null) return;
        var files = await top.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "选择头像",
            FileTypeFilter = new[]
            {
                new Avalonia.Platform.Storage.FilePickerFileType("图片")
                {
                    Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.gif", "*.webp", "*.bmp" },
                },
            },
        });
        // A cancelled picker or a file with no local path gives null, leaving the avatar
        // unchanged.
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (path != null) await vm.PickAvatarAsync(path);
    }
}
