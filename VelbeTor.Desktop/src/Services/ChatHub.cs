/*
 * Hub that turns socket pushes into events on the UI thread, keeps the session list in server
 * order and tracks the signed-in user. StartAsync loads the user, the session list and the apply
 * count, marking the list stale when offline, then starts encryption and the socket. Each later
 * connect runs ResyncAsync: it reloads the list if stale, then syncs messages, flushes queued
 * texts and refreshes voice and encryption work. MyId gates sync, the outbox and encryption, and
 * running passes compare it with a captured id so they stop after sign-out. StopAsync clears every
 * piece of per-user state.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using VelbeTor.Desktop.Models;
using VelbeTor.Desktop.Services.E2E;
using VelbeTor.Desktop.ViewModels;

namespace VelbeTor.Desktop.Services;

/// <summary>
/// 登录后的中枢：持有实时连接、会话列表、当前用户、语音与端到端加密服务，
/// 把推送转成界面线程上的事件，视图模型都通过它工作。
/// </summary>
public sealed partial class ChatHub : ObservableObject
{
    /// <summary>
    /// Typing text in the session list clears this long after the last typing event, like the chat
    /// header.
    /// </summary>
    private static readonly TimeSpan s_typingTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Set when the list may have missed changes: the first load failed or the connection dropped.
    /// The next connect then reloads it and raises Resynced.
    /// </summary>
    private bool _stale;
    /// <summary>
    /// True while a SyncAsync pass runs, so a second call does not start an overlapping pass.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Set by a call that arrives during a pass; the outer loop of SyncAsync then runs once more.
    /// </summary>
    private bool _syncAgain;
    /// <summary>
    /// Per-session count of typing events; a timer clears the typing text only if the count still
    /// equals the value it captured.
    /// </summary>
    private readonly Dictionary<SessionViewModel, int> _typing = [];

    [ObservableProperty] private UserInfo? _me;
    /// <summary>
    /// IsConnected is derived from this, so its change notification is raised along with
    /// SocketState's.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsConnected))] private SocketState _socketState;
    [ObservableProperty] private int _totalUnread;
    [ObservableProperty] private int _applyUnread;

    /// <param name="storage">本机存储由 App 核算和清理，中枢不直接使用。</param>
    public ChatHub(ApiClient api, SocketService socket, ImageCache images, NotificationService notifications,
        SettingsStore settings, StorageManager storage)
    {
        Api = api;
        Socket = socket;
        Images = images;
        Notifications = notifications;
        Settings = settings;
        // Voice gets a function rather than a value, so it always reads the current MyId after
        // sign-in or sign-out.
        Voice = new VoiceCalls(api, () => MyId);
        // Subscribed once for the hub's whole life; StartAsync and StopAsync only start and stop
        // the connection.
        socket.StateChanged += state => OnUi(() => OnSocketState(state));
        // Started without being awaited, so a slow session creation does not block later pushes.
        socket.Message += payload => OnUi(() => _ = OnMessageAsync(payload));
        socket.Revoked += payload => OnUi(() => MessageRevoked?.Invoke(payload));
        socket.Edited += edit => OnUi(() => MessageEdited?.Invoke(edit));
        socket.Keyboard += payload => OnUi(() => OnTyping(payload));
        socket.ContactStatus += payload => OnUi(() => ContactStatusChanged?.Invoke(payload));
        // A push during a running pass only sets _syncAgain; see SyncAsync.
        socket.SyncRequested += () => OnUi(() => _ = SyncAsync());
        socket.VoiceCallChanged += () => OnUi(() => _ = Voice.RefreshAsync());
        socket.ContactApply += () => OnUi(() => _ = OnContactApplyAsync());
        socket.GroupApply += () => OnUi(() => ContactsChanged?.Invoke());
        // Ignored until an encryption service exists; failures only reach the log through
        // RunE2EAsync.
        socket.E2EEvent += payload => OnUi(() =>
            _ = E2E is { } e2e ? RunE2EAsync(() => e2e.SyncConversationAsync(payload.ConversationId)) : Task.CompletedTask);
        socket.E2ELog += payload => OnUi(() =>
            _ = E2E is { } e2e ? RunE2EAsync(() => e2e.RefreshLogAsync(payload.UserId)) : Task.CompletedTask);
    }

    public ApiClient Api { get; }
    public SocketService Socket { get; }
    public ImageCache Images { get; }
    public NotificationService Notifications { get; }
    public SettingsStore Settings { get; }
    public VoiceCalls Voice { get; }

    /// <summary>端到端加密服务；用户未知时为空。</summary>
    public E2EService? E2E { get; private set; }

    /// <summary>当前用户编号；0 表示尚未知道。</summary>
    public int MyId { get; private set; }

    public bool IsConnected => SocketState == SocketState.Connected;

    /// <summary>主窗口是否在前台；决定通知与未读计数。</summary>
    public Func<bool>? IsWindowActive { get; set; }

    /// <summary>消息页正在显示的会话；其他页面时为空。</summary>
    public (int TalkMode, int ToFromId)? CurrentChat { get; set; }

    /// <summary>会话列表，顺序与服务器一致：置顶在前，其余按最后消息时间倒序。</summary>
    public ObservableCollection<SessionViewModel> Sessions { get; } = [];

    public event Action? AttentionRequested;
    public event Action<IReadOnlyList<TalkSessionItem>>? ConversationsLoaded;
    public event Action<SessionViewModel>? SessionRemoved;
    public event Action<WsImMessagePayload>? IncomingMessage;
    public event Action<WsRevokePayload>? MessageRevoked;
    public event Action<MessageEdit>? MessageEdited;
    public event Action<WsKeyboardPayload>? Typing;
    public event Action<WsContactStatusPayload>? ContactStatusChanged;
    /// <summary>重连后：打开的聊天重新加载最新消息。</summary>
    public event Action? Resynced;
    public event Action<MessageSyncEvent>? MessageSynchronized;
    /// <summary>同步游标失效：打开的聊天清空后重新加载。</summary>
    public event Action? SnapshotReset;
    public event Action? ContactsChanged;
    public event Action? E2EStateChanged;
    public event Action<long, IReadOnlyList<long>>? E2EMessagesStored;
    public event Action<long>? E2EConversationSynced;
    public event Action<int>? E2EPeerChanged;
    public event Action<int>? E2EGroupChanged;
    public event Action<int>? E2EPrivateChanged;
    public event Action? E2EDevicesChanged;

    /// <summary>启动时先显示上次缓存的用户和会话，联网后再刷新。</summary>
    public void RestoreConversations(StoredSession saved)
    {
        // The cached user sets MyId, so the outbox and encryption can work before any network call
        // succeeds.
        if (saved.CachedUser is { } user)
        {
            Me = user;
            MyId = user.Uid;
        }
        if (saved.CachedConversations is { } items) Apply(items);
    }

    public async Task StartAsync()
    {
        // Reset so that only a failure in this start marks the list stale.
        _stale = false;
        try
        {
            // Any call that fails skips the ones after it; the catch marks the list stale so the
            // first connect reloads it.
            await LoadMeAsync();
            await LoadSessionsAsync();
            await RefreshApplyUnreadAsync();
        }
        catch (ApiException ex)
        {
            // Offline start: the cached user and list stay; the first connect loads them again.
            AppLog.Error("hub start", ex);
            _stale = true;
        }
        // Failed texts older than a week, or beyond the newest 200, are dropped.
        if (MyId > 0) MessageOutbox.PruneFailed(MyId);
        // Pruning may have removed files, so the cached queue listing is dropped and rebuilt on
        // the next look.
        _queue = null;
        // A restored user whose fresh profile could not be loaded still gets its encryption
        // service.
        StartE2E();
        // The Connected state this eventually reports triggers ResyncAsync, which calls StartE2E
        // again; that call does nothing for the same user.
        Socket.Start();
        _ = Voice.RefreshAsync();
    }

    public async Task StopAsync()
    {
        // The socket is stopped before per-user state is cleared.
        await Socket.StopAsync();
        Voice.Clear();
        Voice.CallKeyProvider = null;
        if (E2E is { } e2e)
        {
            // Cleared before shutdown so Relay's reference check drops any event the old service
            // still raises.
            E2E = null;
            await e2e.ShutdownAsync();
            E2EStateChanged?.Invoke();
        }
        Sessions.Clear();
        _typing.Clear();
        _texts.Clear();
        _reasons.Clear();
        _queue = null;
        Me = null;
        // With MyId at 0, running sync and outbox passes see a changed user and stop, and new ones
        // return at once.
        MyId = 0;
        CurrentChat = null;
        ApplyUnread = 0;
        // The list is empty here, so this sets TotalUnread to 0.
        UpdateTotalUnread();
    }

    // ---------- 会话列表 ----------

    public async Task LoadSessionsAsync()
    {
        var items = (await Api.SessionListAsync()).Items;
        Apply(items);
        // Reached only if the request succeeded; a failure propagates and leaves _stale as it was.
        _stale = false;
        ConversationsLoaded?.Invoke(items);
    }

    public SessionViewModel? Find(int talkMode, int toFromId)
        => Sessions.FirstOrDefault(session => session.Matches(talkMode, toFromId));

    /// <summary>取会话；列表里没有时让服务器建一条（已存在时服务器原样返回）。</summary>
    public async Task<SessionViewModel> EnsureSessionAsync(int talkMode, int toFromId)
    {
        // Checked first so an existing row costs no server call.
        if (Find(talkMode, toFromId) is { } known) return known;
        var item = await Api.SessionCreateAsync(talkMode, toFromId);
        // A list reload or a message may have added it while the request was out.
        if (Find(talkMode, toFromId) is { } added) return added;
        // Create also starts the avatar download.
        var session = Create(item);
        Place(session);
        UpdateTotalUnread();
        return session;
    }

    /// <summary>删除好友、退群后只在本地移除会话。</summary>
    public void DropSession(int talkMode, int toFromId)
    {
        // Only the local row goes; nothing is sent to the server.
        if (Find(talkMode, toFromId) is { } session) Remove(session);
    }

    public async Task SetTopAsync(SessionViewModel session, bool top)
    {
        // The local state changes only if the server accepted; an ApiException propagates with the
        // session unchanged.
        await Api.SessionTopAsync(session.TalkMode, session.ToFromId, top);
        session.IsTop = top;
        Place(session);
    }

    public async Task SetMutedAsync(SessionViewModel session, bool muted)
    {
        await Api.SessionDisturbAsync(session.TalkMode, session.ToFromId, muted);
        session.IsMuted = muted;
        // Muting changes what counts toward the total.
        UpdateTotalUnread();
    }

    /// <summary>清零未读并移除该会话的通知；<paramref name="clearIndicators"/> 时同时清掉「正在输入」提示。</summary>
    public async Task MarkReadAsync(SessionViewModel session, bool clearIndicators)
    {
        session.Unread = 0;
        if (clearIndicators) session.TypingText = "";
        UpdateTotalUnread();
        // Local state is cleared before the request, so the badge goes even if the request fails.
        Notifications.Clear(session.TalkMode, session.ToFromId);
        // Sent even when nothing was unread here: the server may still count messages this
        // client has not seen. A failure only leaves the server count for the next list load.
        try
        {
            await Api.SessionClearUnreadAsync(session.TalkMode, session.ToFromId);
        }
        catch (ApiException ex)
        {
            AppLog.Error("clear unread", ex);
        }
    }

    public async Task RemoveSessionAsync(SessionViewModel session)
    {
        // If the delete fails, the exception propagates and the row stays in the list.
        await Api.SessionDeleteAsync(session.TalkMode, session.ToFromId);
        Notifications.Clear(session.TalkMode, session.ToFromId);
        Remove(session);
    }

    /// <summary>
    /// Updates the list in place to the server's rows and order. Existing view models are kept, so
    /// open chats and the selection stay attached to them.
    /// </summary>
    private void Apply(IReadOnlyList<TalkSessionItem> items)
    {
        var ordered = new List<SessionViewModel>(items.Count);
        foreach (var item in items)
        {
            if (Find(item.TalkMode, item.ToFromId) is { } session)
            {
                // The avatar is downloaded again only when its URL changed.
                var avatar = session.AvatarUrl;
                session.Update(item);
                if (session.AvatarUrl != avatar) _ = LoadAvatarAsync(session);
            }
            else
            {
                session = Create(item);
            }
            ordered.Add(session);
        }
        // Goes through Remove so typing timers, totals and SessionRemoved subscribers stay
        // consistent.
        foreach (var gone in Sessions.Except(ordered).ToList()) Remove(gone);
        // After the removals every row in Sessions is in ordered, so this walk leaves Sessions
        // equal to ordered. Example: Sessions [A,B,C] and ordered [C,A]; B is removed, giving
        // [A,C]; at index 0, C is found at 1 and moved, giving [C,A]; at index 1, A is already in
        // place.
        for (var index = 0; index < ordered.Count; index++)
        {
            var at = Sessions.IndexOf(ordered[index]);
            if (at < 0) Sessions.Insert(index, ordered[index]);
            else if (at != index) Sessions.Move(at, index);
        }
        UpdateTotalUnread();
    }

    private SessionViewModel Create(TalkSessionItem item)
    {
        // The timestamp mode is passed so UpdatedAt is read the same way as in OnMessageAsync.
        var session = new SessionViewModel(item, Api.TimestampsUtc);
        _ = LoadAvatarAsync(session);
        return session;
    }

    private async Task LoadAvatarAsync(SessionViewModel session)
    {
        var url = session.AvatarUrl;
        // An empty URL clears the avatar without a request; images are fetched at size 96.
        session.Avatar = url.Length == 0 ? null : await Images.GetAsync(Api.AbsoluteUrl(url), 96);
    }

    /// <summary>Puts the session where the server's order would: pinned first, then by last message, newest first.</summary>
    private void Place(SessionViewModel session)
    {
        // The target index is the number of other rows that sort before this one. Because the row
        // itself is excluded, the index is valid for both Insert and Move. Example: an unpinned
        // row with two pinned rows and one newer unpinned row gives index 3. A row with an equal
        // UpdatedAt does not count, so the moved row goes ahead of it.
        var index = Sessions.Count(other => other != session &&
            (other.IsTop != session.IsTop ? other.IsTop : other.UpdatedAt > session.UpdatedAt));
        var at = Sessions.IndexOf(session);
        if (at < 0) Sessions.Insert(index, session);
        else if (at != index) Sessions.Move(at, index);
    }

    private void Remove(SessionViewModel session)
    {
        Sessions.Remove(session);
        // A pending typing timer then reads 0, which never equals its mark, so it leaves the
        // removed row alone.
        _typing.Remove(session);
        UpdateTotalUnread();
        SessionRemoved?.Invoke(session);
    }

    /// <summary>Muted sessions keep their badge but are left out of the window title and tray count.</summary>
    private void UpdateTotalUnread() => TotalUnread = Sessions.Where(s => !s.IsMuted).Sum(s => s.Unread);

    // ---------- 实时推送 ----------

    private void OnSocketState(SocketState state)
    {
        // Read before the assignment; only a drop from Connected marks the list stale, not a
        // failed attempt to connect.
        var wasConnected = IsConnected;
        SocketState = state;
        if (wasConnected && state != SocketState.Connected) _stale = true;
        // Runs on every connect, including the first one.
        if (state == SocketState.Connected) _ = ResyncAsync();
    }

    /// <summary>每次连上后补齐：断线后重新拉会话并让打开的聊天重载，再增量同步、补发待发送文本。</summary>
    private async Task ResyncAsync()
    {
        try
        {
            // Covers an offline start with no cached user.
            if (Me == null) await LoadMeAsync();
            if (_stale)
            {
                await LoadSessionsAsync();
                await RefreshApplyUnreadAsync();
                Resynced?.Invoke();
            }
        }
        catch (ApiException ex)
        {
            AppLog.Error("resync", ex);
        }
        // Reached even when the reloads above failed, so sync and the outbox still run for a known
        // user.
        StartE2E();
        await SyncAsync();
        await FlushTextsAsync();
        _ = Voice.RefreshAsync();
        // Started without being awaited; RunE2EAsync logs its failures.
        if (E2E is { } e2e) _ = RunE2EAsync(() => e2e.ResumePendingAsync());
    }

    private async Task LoadMeAsync()
    {
        var user = (await Api.UserSettingAsync()).UserInfo;
        Me = user;
        MyId = user.Uid;
    }

    /// <summary>
    /// Handles a new message push by updating the row, the unread counts, read state and
    /// notifications in that order.
    /// </summary>
    private async Task OnMessageAsync(WsImMessagePayload payload)
    {
        // Raised first, so an open chat gets the message even if the session handling below
        // returns early.
        IncomingMessage?.Invoke(payload);
        var record = payload.Body;
        var chat = (payload.TalkMode, payload.ToFromId);
        var mine = record.FromId == MyId;
        // Counts as reading only if the chat is open and the window is active.
        var reading = CurrentChat == chat && IsWindowActive?.Invoke() == true;
        var session = Find(payload.TalkMode, payload.ToFromId);
        var preview = MessageText.Preview(record.MsgType, MessageText.ParseExtra(record.Extra));
        if (session == null)
        {
            // The server created the row with this message already counted.
            try
            {
                // No local unread increment here: the row comes from the server with this message
                // already in its counts.
                session = await EnsureSessionAsync(payload.TalkMode, payload.ToFromId);
            }
            catch (ApiException ex)
            {
                AppLog.Error("new session", ex);
                return;
            }
        }
        else
        {
            session.Preview = preview;
            // 自己发的加密消息常在占位推送之前就已存好：这时仍显示解密后的摘要。
            if (record.MsgType == MsgType.E2E && E2E is { } e2e && StoredE2EConversation(e2e, record.Extra) is { } cid)
                UpdateE2EPreview(e2e, cid);
            session.UpdatedAt = MessageText.ReadServerTime(record.SendTime, Api.TimestampsUtc);
            // Own messages and messages read as they arrive never add to the badge.
            if (!mine && !reading) session.Unread++;
            // A new UpdatedAt can move the row, for example to the top of the unpinned rows.
            Place(session);
        }
        // Any message from the other side ends the typing indicator.
        if (!mine) session.TypingText = "";
        UpdateTotalUnread();
        // Not awaited; the typing text has already been handled above, so the indicators are left
        // as they are.
        if (!mine && reading) _ = MarkReadAsync(session, clearIndicators: false);
        if (NotifyRules.ShouldNotify(Settings.Current.NotificationsEnabled, MyId, record.FromId, record.MsgType,
                session.IsMuted, IsWindowActive?.Invoke() == true, CurrentChat == chat))
        {
            // With previews off, the body never shows message text; group messages are prefixed
            // with the sender's nickname.
            var body = !Settings.Current.NotificationPreview ? "收到一条新消息"
                : session.IsGroup ? $"{MessageText.Unescape(record.Nickname)}：{preview}" : preview;
            Notifications.Show(session.Name, body, payload.TalkMode, payload.ToFromId, record.MsgId, MyId);
            AttentionRequested?.Invoke();
        }
    }

    private void OnTyping(WsKeyboardPayload payload)
    {
        // Only private rows are matched, by the sender's id.
        if (Find(TalkMode.Private, payload.FromId) is { } session)
        {
            session.TypingText = "正在输入…";
            // Only the last typing event's timer clears the text.
            var mark = _typing[session] = _typing.GetValueOrDefault(session) + 1;
            // Example: two events give marks 1 and 2; the first timer sees 2 and does nothing, and
            // the second clears the text three seconds after the last event.
            DispatcherTimer.RunOnce(() =>
            {
                if (_typing.GetValueOrDefault(session) == mark) session.TypingText = "";
            }, s_typingTimeout);
        }
        // Raised even when no row matches, so an open chat can still react.
        Typing?.Invoke(payload);
    }

    private async Task OnContactApplyAsync()
    {
        try
        {
            await RefreshApplyUnreadAsync();
        }
        catch (ApiException ex)
        {
            AppLog.Error("apply unread", ex);
        }
        // Raised even when the count refresh failed, so the contact lists still reload.
        ContactsChanged?.Invoke();
    }

    private async Task RefreshApplyUnreadAsync()
        => ApplyUnread = (await Api.ContactApplyUnreadAsync()).UnreadNum;

    /// <summary>
    /// 按本机保存的游标增量同步（删除、撤回、编辑和离线期间的新消息）。
    /// 服务器判定游标过旧时重置：打开的聊天清空重载，游标从最新处重新开始。
    /// </summary>
    private async Task SyncAsync()
    {
        // Captured so a sign-out or user change during the awaits can be detected.
        var uid = MyId;
        if (uid <= 0) return;
        // One pass at a time; a push that arrives during a pass runs one more pass after it.
        if (_syncing)
        {
            // The running pass picks this up when it finishes.
            _syncAgain = true;
            return;
        }
        _syncing = true;
        try
        {
            do
            {
                _syncAgain = false;
                // Loaded at the start of each outer pass, so a rerun resumes from the cursor the
                // previous pass saved.
                var cursor = MessageOutbox.LoadCursor(uid);
                MessageSyncPage page;
                do
                {
                    // With no saved cursor the request is sent without one.
                    page = await Api.SyncMessagesAsync(cursor.Length == 0 ? null : cursor);
                    // A user change stops the pass before anything of the new user's is touched.
                    if (uid != MyId) return;
                    // On reset the page's items are not delivered, but its cursor is still saved
                    // below, so syncing goes on from there.
                    if (page.Reset) SnapshotReset?.Invoke();
                    else
                    {
                        foreach (var item in page.Items) MessageSynchronized?.Invoke(item);
                    }
                    cursor = page.Cursor;
                    // Saved after every page, so a failure midway resumes from the last page that
                    // was handled.
                    MessageOutbox.SaveCursor(uid, cursor);
                } while (page.HasMore);
            } while (_syncAgain);
        }
        catch (Exception ex) when (ex is ApiException or IOException or UnauthorizedAccessException)
        {
            // The pass stops; the next connect or sync push starts another.
            AppLog.Error("message sync", ex);
        }
        finally
        {
            _syncing = false;
        }
    }

    /// <summary>Socket and encryption events come from background threads; handlers run on the UI thread.</summary>
    private static void OnUi(Action action)
    {
        // Runs inline when already on the UI thread, so the order of events raised there is kept.
        if (Dispatcher.UIThread.CheckAccess()) action();
        else Dispatcher.UIThread.Post(action);
    }

    // ---------- 端到端加密 ----------

    /// <summary>Creates the user's encryption service once the user is known and starts it in the background.</summary>
    private void StartE2E()
    {
        // Nothing to do with no user, or when a service already exists for this user.
        if (MyId <= 0 || E2E is { } current && current.UserId == MyId) return;
        var e2e = new E2EService(new E2EServerApi(Api), MyId);
        E2E = e2e;
        // Events of a service that was replaced or shut down are dropped.
        void Relay(Action raise) => OnUi(() => { if (ReferenceEquals(E2E, e2e)) raise(); });
        e2e.StateChanged += () => Relay(() => E2EStateChanged?.Invoke());
        // The list preview is updated before subscribers hear of the stored messages.
        e2e.MessagesStored += (cid, seqs) => Relay(() =>
        {
            UpdateE2EPreview(e2e, cid);
            E2EMessagesStored?.Invoke(cid, seqs);
        });
        e2e.ConversationSynced += cid => Relay(() => E2EConversationSynced?.Invoke(cid));
        e2e.PeerChanged += peer => Relay(() => E2EPeerChanged?.Invoke(peer));
        e2e.GroupChanged += group => Relay(() => E2EGroupChanged?.Invoke(group));
        e2e.PrivateChanged += peer => Relay(() => E2EPrivateChanged?.Invoke(peer));
        e2e.DevicesChanged += () => Relay(() => E2EDevicesChanged?.Invoke());
        // Call keys come from this particular service instance.
        Voice.CallKeyProvider = (peer, callId) => e2e.CallKeyAsync(peer, callId);
        // Without the native engine the service only reports itself unavailable.
        _ = Task.Run(() => RunE2EAsync(() => e2e.StartAsync()));
        // Raised right away so views see the new service before its start finishes.
        E2EStateChanged?.Invoke();
    }

    /// <summary>Encrypted messages arrive as placeholders; the list shows the decrypted preview once stored.</summary>
    private void UpdateE2EPreview(E2EService e2e, long conversationId)
    {
        // Conversations the service cannot map to a chat are skipped.
        if (e2e.TargetOf(conversationId) is not { } target) return;
        var session = target.IsGroup ? Find(TalkMode.Group, target.Group) : Find(TalkMode.Private, target.Peer);
        // The preview is reduced to one plain line for the list.
        if (session != null && e2e.PreviewFor(target) is { } preview) session.Preview = MessageText.PlainOneLine(preview);
    }

    /// <summary>占位消息所指的加密消息已存在本机时返回其会话 id。</summary>
    private static long? StoredE2EConversation(E2EService e2e, string extra)
    {
        try
        {
            // Returns an id only when the placeholder parses and its message is already stored;
            // the caller then shows the decrypted preview in place of the placeholder text.
            return System.Text.Json.JsonSerializer.Deserialize(extra, E2EJson.Default.E2EPlaceholderExtra) is { } placeholder
                && e2e.GetMessage(placeholder.ConversationId, placeholder.Seq) != null ? placeholder.ConversationId : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>运行一段加密操作；加密层、服务器或本地存储的失败只记日志，不影响调用方。</summary>
    public static async Task RunE2EAsync(Func<Task> work)
    {
        // Exceptions of any type not listed below still reach the caller.
        try
        {
            await work();
        }
        catch (Exception ex) when (ex is E2EException or E2EEngineException or E2EStoreTamperedException
            or ApiException or IOException or OperationCanceledException or ObjectDisposedException)
        {
            AppLog.Error("e2e", ex);
        }
    }
}
