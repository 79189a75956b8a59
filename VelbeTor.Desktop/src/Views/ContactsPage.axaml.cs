/*
 * Code-behind for the contacts page that turns Enter presses, taps and the encryption action into
 * calls on the ContactsViewModel held in DataContext.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using VelbeTor.Desktop.ViewModels;

namespace VelbeTor.Desktop.Views;

public partial class ContactsPage : UserControl
{
    public ContactsPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null when DataContext is not a ContactsViewModel, so each handler then does nothing.
    /// </summary>
    private ContactsViewModel? Vm => DataContext as ContactsViewModel;

    // ──── 搜索框 Enter → 搜索 ────
    private void OnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Stops the Enter key event from routing further.
            e.Handled = true;
            Vm?.SearchCommand.Execute(null);
        }
    }

    // ──── 双击好友 → 打开聊天 ────
    private void OnFriendDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Acts only when the tapped control's DataContext is a PersonViewModel.
        if ((sender as Control)?.DataContext is PersonViewModel p)
            Vm?.OpenFriendCommand.Execute(p);
    }

    private async void OnGroupEncryption(object? sender, RoutedEventArgs e)
    {
        // Needs a selected item; otherwise no dialog opens.
        if (Vm is { } vm && vm.Selected is { } g)
            await E2EDialogs.ShowGroupEncryptionAsync(this, vm.Hub, g.Id, g.Title);
    }

    // ──── 双击群聊 → 打开群聊 ────
    private void OnGroupDoubleTapped(object? sender, TappedEventArgs e)
    {
        if ((sender as Control)?.DataContext is PersonViewModel p)
            Vm?.OpenGroupCommand.Execute(p);
    }
}
