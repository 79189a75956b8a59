/*
 * Builds the messages, contacts and settings page view models over one shared ChatHub and the four
 * navigation items, then routes requests from other pages by switching SelectedNav before handing
 * the work to the target page's view model. Each change of SelectedNav runs OnSelectedNavChanged.
 * That hook sets Hub.CurrentChat only while the messages tab is selected with an open chat, and
 * starts loading for the contacts and settings pages.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using VelbeTor.Desktop.Services;
using VelbeTor.Desktop.Views;
using Lumen.UI.Controls;
using Lumen.UI.Icons;

namespace VelbeTor.Desktop.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private readonly NavItem _messagesNav;
    private readonly NavItem _contactsNav;
    private readonly NavItem _settingsNav;

    [ObservableProperty] private NavItem _selectedNav;

    public MainWindowViewModel(ChatHub hub, MoonAccount moon, UpdateManager updates, Func<Task> logout)
    {
        Hub = hub;
        Messages = new MessagesViewModel(hub);
        // Contacts gets a callback into this view model, so starting a conversation from the
        // contact list also switches the tab to messages.
        Contacts = new ContactsViewModel(hub, (talkMode, toFromId) => OpenTalkAsync(talkMode, toFromId));
        Settings = new SettingsPageViewModel(hub, moon, updates, logout);

        _messagesNav = new NavItem("消息", IconKind.MessageCircle, () => new MessagesPage { DataContext = Messages });
        _contactsNav = new NavItem("联系人", IconKind.Users, () => new ContactsPage { DataContext = Contacts });
        _settingsNav = new NavItem("设置", IconKind.Settings, () => new SettingsPage { DataContext = Settings });
        // No method here selects this item by code, so it is kept only in NavItems; its page opens
        // the favorited chat anchored at the saved message id.
        var favoritesNav = new NavItem("收藏", IconKind.Bookmark,
            () => new FavoritesPage(hub.Api, item => OpenTalkAsync(item.TalkMode, item.ToFromId, item.MsgId)));

        NavItems = [_messagesNav, _contactsNav, favoritesNav, _settingsNav];
        // Assigning the field rather than the property skips OnSelectedNavChanged during
        // construction, so Hub.CurrentChat is not touched here.
        _selectedNav = _messagesNav;
    }

    public ChatHub Hub { get; }
    public MessagesViewModel Messages { get; }
    public ContactsViewModel Contacts { get; }
    public SettingsPageViewModel Settings { get; }
    public IReadOnlyList<NavItem> NavItems { get; }

    /// <summary>供通讯录页（顶部快捷入口）触发的导航。</summary>
    public void ShowContacts()
    {
        SelectedNav = _contactsNav;
        Contacts.ShowDirectory();
    }

    public void ShowAddFriend()
    {
        SelectedNav = _contactsNav;
        Contacts.ShowAddFriend();
    }

    public void ShowCreateGroup()
    {
        SelectedNav = _contactsNav;
        Contacts.ShowCreateGroup();
    }

    public void ShowDetails(SessionViewModel session)
    {
        SelectedNav = _contactsNav;
        Contacts.ShowSessionAsync(session);
    }

    public Task OpenTalkAsync(int talkMode, int toFromId)
    {
        return OpenTalkAsync(talkMode, toFromId, null);
    }

    /// <summary>搜索结果中打开会话：切到消息页并定位。</summary>
    public async Task OpenTalkAsync(int talkMode, int toFromId, string? msgId)
    {
        // Switching the tab first runs OnSelectedNavChanged with the previously open chat, then
        // Messages.OpenTalkAsync sets Hub.CurrentChat for the target session.
        SelectedNav = _messagesNav;
        await Messages.OpenTalkAsync(talkMode, toFromId, msgId);
    }

    public void Reset()
    {
        Messages.Reset();
        Contacts.Reset();
        // Page state is cleared first, so if the switch fires the hook it finds no current chat
        // and sets Hub.CurrentChat to null; when messages is already selected, the generated
        // setter sees no change and skips the hook.
        SelectedNav = _messagesNav;
    }

    partial void OnSelectedNavChanged(NavItem value)
    {
        // Example: opening contacts while a chat with ToFromId 42 is shown sets Hub.CurrentChat to
        // null, and returning to messages restores (chat.TalkMode, 42).
        Hub.CurrentChat = value == _messagesNav && Messages.CurrentChat is { } chat ? (chat.TalkMode, chat.ToFromId) : null;
        if (value == _messagesNav)
        {
            // 切到消息页：若当前会话窗口 / 应用本就在前台，补清提示音（非激活时切回由 WindowActivated 处理）
            Messages.OnWindowActivated();
        }
        if (value == _contactsNav)
        {
            Contacts.EnsureLoadedAsync();
        }
        else if (value == _settingsNav)
        {
            Settings.LoadAsync();
        }
    }
}
