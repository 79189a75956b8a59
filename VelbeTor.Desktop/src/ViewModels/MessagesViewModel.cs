/*
 * Drives the messages page: a search-filtered view of the hub's session list, plus a
 * most-recently-used cache of up to eight ChatViewModels, one per opened session. Selecting a
 * session, whether by the user or through OpenTalkAsync, runs OpenAsync. OpenAsync moves or
 * inserts the chat at the front of the cache and disposes the entry pushed past the limit. It then
 * makes that chat current, tells the hub which chat is on screen, marks it read and loads its
 * history on first open. Hub events keep the visible list and the cache in step with sessions that
 * change or are removed, and Reset disposes every cached chat.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelbeTor.Desktop.Models;
using VelbeTor.Desktop.Services;
using Lumen.UI.Controls;

namespace VelbeTor.Desktop.ViewModels;

public sealed partial class MessagesViewModel : ViewModelBase
{
    /// <summary>
    /// Example: with eight chats cached, opening a ninth session disposes the one opened longest
    /// ago.
    /// </summary>
    private const int MaxCachedChats = 8;
    private readonly ChatHub _hub;
    /// <summary>
    /// Ordered most recently opened first; index 0 is the latest chat and the last entry is evicted
    /// first.
    /// </summary>
    private readonly List<ChatViewModel> _chatCache = new();

    [ObservableProperty] private IReadOnlyList<SessionViewModel> _visibleSessions = Array.Empty<SessionViewModel>();
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private SessionViewModel? _selectedSession;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasChat))] private ChatViewModel? _currentChat;

    public MessagesViewModel(ChatHub hub)
    {
        _hub = hub;
        // Any change to the hub's collection re-applies the current search text, so the visible
        // list never drops the filter.
        hub.Sessions.CollectionChanged += (_, _) => RefreshVisible();
        hub.SessionRemoved += OnSessionRemoved;
        // Sessions restored from the cache before this view model existed are shown at once.
        RefreshVisible();
    }

    private void OnSessionRemoved(SessionViewModel session)
    {
        // A removed session's cached chat is disposed. If it is the one on screen, the current
        // chat, the selection and the hub's CurrentChat are all cleared. Clearing SelectedSession
        // opens nothing, because the selection hook ignores null.
        var cached = _chatCache.FirstOrDefault(c => c.Session == session);
        if (cached is not null)
        {
            _chatCache.Remove(cached);
            cached.Dispose();
        }
        if (CurrentChat?.Session == session)
        {
            CurrentChat = null;
            SelectedSession = null;
            _hub.CurrentChat = null;
        }
    }

    public ChatHub Hub => _hub;
    public ObservableCollection<SessionViewModel> Sessions => _hub.Sessions;
    public bool HasChat => CurrentChat is not null;

    /// <summary>打开指定会话（搜索跳转 / 通讯录发消息），并重置搜索过滤。</summary>
    public async Task OpenTalkAsync(int talkMode, int toFromId, string? msgId = null)
    {
        try
        {
            var session = await _hub.EnsureSessionAsync(talkMode, toFromId);
            // Clearing the search first puts the target session back in the visible list before it
            // is selected.
            SearchText = "";
            SelectedSession = session;
            // SelectedSession 已命中同一 (TalkMode, ToFromId) 时 OnSelectedSessionChanged 不一定再跑（且早返回），须补尾部逻辑。
            if (CurrentChat?.Session != session)
            {
                // When the selection hook did run, OpenAsync set CurrentChat before its first
                // await, so this check skips a second open.
                await OpenAsync(session);
            }
            // 搜索跳转：设锚点让列表定位到该条消息（列表加载时消费）
            if (!string.IsNullOrEmpty(msgId) && CurrentChat is { } chat && ReferenceEquals(chat.Session, session))
            {
                chat.MessageAnchor = msgId;
            }
        }
        catch (ApiException e)
        {
            Toast.Error("无法打开会话", e.Message);
        }
    }

    /// <summary>打开与自己的聊天（收藏「全部收藏」）。</summary>
    public Task OpenSelfChatAsync()
    {
        var self = _hub.MyId;
        // A MyId of zero or below opens nothing and returns a completed task.
        return self > 0 ? OpenTalkAsync(TalkMode.Private, self) : Task.CompletedTask;
    }

    /// <summary>主窗口激活 / 切回消息页时调用：只有当前会话窗口可见时才补清该会话的提示音与计数。</summary>
    public void OnWindowActivated()
    {
        // The main window sets the hub's CurrentChat to null while another tab is shown, so this
        // only marks read when the messages tab shows this chat.
        if (CurrentChat is { } chat && _hub.CurrentChat == (chat.TalkMode, chat.ToFromId))
        {
            _ = _hub.MarkReadAsync(chat.Session, clearIndicators: false);
        }
    }

    public void Reset()
    {
        // Every cached chat is disposed before the list is cleared, and then the current chat and
        // selection are dropped.
        foreach (var chat in _chatCache)
        {
            chat.Dispose();
        }
        _chatCache.Clear();
        CurrentChat = null;
        SelectedSession = null;
        SearchText = "";
    }

    partial void OnSearchTextChanged(string value) => RefreshVisible();

    partial void OnSelectedSessionChanged(SessionViewModel? value)
    {
        // A null selection, as set by Reset or removal, opens nothing; OpenAsync is started
        // without being awaited.
        if (value is not null)
        {
            _ = OpenAsync(value);
        }
    }

    private async Task OpenAsync(SessionViewModel session)
    {
        var chat = _chatCache.FirstOrDefault(c => c.Session == session);
        if (chat is null)
        {
            chat = new ChatViewModel(_hub, session);
            _chatCache.Insert(0, chat);
            if (_chatCache.Count > MaxCachedChats)
            {
                var last = _chatCache[^1];
                _chatCache.RemoveAt(_chatCache.Count - 1);
                last.Dispose();
            }
        }
        else
        {
            // A cache hit is moved to the front, so it becomes the most recently used entry.
            _chatCache.Remove(chat);
            _chatCache.Insert(0, chat);
        }
        CurrentChat = chat;
        _hub.CurrentChat = (session.TalkMode, session.ToFromId);
        _ = _hub.MarkReadAsync(session, clearIndicators: false);

        // A reopened cached chat keeps its loaded history and is not fetched again.
        if (!chat.IsLoaded)
        {
            await chat.LoadAsync();
        }
    }

    [RelayCommand]
    private Task MarkReadAsync(SessionViewModel? session)
    {
        return session is null ? Task.CompletedTask : _hub.MarkReadAsync(session, clearIndicators: false);
    }

    // ---- 会话列表右键菜单 ----

    [RelayCommand]
    private async Task ToggleTopAsync(SessionViewModel? session)
    {
        if (session is null)
        {
            return;
        }
        try
        {
            // The new value is the opposite of the session's current flag.
            await _hub.SetTopAsync(session, !session.IsTop);
        }
        catch (ApiException e)
        {
            Toast.Error("操作失败", e.Message);
        }
    }

    [RelayCommand]
    private async Task ToggleMuteAsync(SessionViewModel? session)
    {
        if (session is null)
        {
            return;
        }
        try
        {
            await _hub.SetMutedAsync(session, !session.IsMuted);
            // IsMuted is read after the awaited call, so the message follows the value the session
            // holds at that point.
            Toast.Info(session.IsMuted ? "已开启消息免打扰" : "已关闭消息免打扰");
        }
        catch (ApiException e)
        {
            Toast.Error("操作失败", e.Message);
        }
    }

    [RelayCommand]
    private async Task RemoveAsync(SessionViewModel? session)
    {
        if (session is null)
        {
            return;
        }
        try
        {
            await _hub.RemoveSessionAsync(session);
        }
        catch (ApiException e)
        {
            Toast.Error("删除失败", e.Message);
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        try
        {
            await _hub.LoadSessionsAsync();
        }
        catch (ApiException e)
        {
            Toast.Error("刷新失败", e.Message);
        }
    }

    private void RefreshVisible()
    {
        var keyword = SearchText.Trim();
        // Empty or whitespace-only text shows the hub's collection itself; otherwise a new list is
        // built by case-insensitive substring match on Name, so "ali" matches "Alice".
        VisibleSessions = keyword.Length == 0
            ? _hub.Sessions
            : _hub.Sessions.Where(s => s.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase)).ToList();
    }
}
