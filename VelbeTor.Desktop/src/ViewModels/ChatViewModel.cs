/*
 * Holds one conversation's chat screen state. It loads message history in cursor pages and merges
 * live hub events into the time-ordered Messages list: new, revoked, edited and synced messages,
 * typing signals and contact status. It also runs the composer for text, staged attachments,
 * replies, edits and group mentions. Sets of revoked, deleted and edited ids are kept so that rows
 * built later from pages, events or context views get the same state. A second section loads an
 * end-to-end encryption status per conversation. That status decides whether sending goes through
 * the encrypted or plain path, which composer panel shows, and how encrypted placeholder rows are
 * filled from the local store. Most event handlers wait for the first successful LoadAsync, and
 * Dispose undoes the hub subscriptions made in the constructor.
 */
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelbeTor.Desktop.Models;
using VelbeTor.Desktop.Services;
using VelbeTor.Desktop.Services.E2E;
using Lumen.UI.Controls;

namespace VelbeTor.Desktop.ViewModels;

public sealed partial class ChatViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// 20 MiB is 20,971,520 bytes. A staged file with an image extension counts as an image only up
    /// to this size. A larger one is staged as an ordinary file, or rejected when the caller allows
    /// only images.
    /// </summary>
    private const long MaxImageSize = 20L * 1024 * 1024;
    /// <summary>
    /// Set once by Dispose and checked after awaits, so that work started before disposal stops
    /// changing state or starting new sends.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Page size for the first history request in LoadAsync and the default limit for
    /// LoadOlderAsync. MaxLocatePages also counts in loads of this size.
    /// </summary>
    private const int PageSize = 30;
    /// <summary>
    /// ApplyLayout shows a time divider when a message comes more than five minutes after the one
    /// before it.
    /// </summary>
    private static readonly TimeSpan s_timeGap = TimeSpan.FromMinutes(5);
    private readonly ChatHub _hub;
    private readonly DispatcherTimer _typingTimer;
    /// <summary>
    /// Paging position from the last history page. LoadAsync sets it from the first page,
    /// LoadOlderAsync passes it on and then replaces it, and OnSnapshotReset zeroes it.
    /// </summary>
    private int _cursor;
    private string? _cursorToken;
    /// <summary>
    /// Time of the last keyboard signal sent by NotifyTyping, used to send at most one every three
    /// seconds.
    /// </summary>
    private DateTime _lastKeyboardSent;
    private static readonly string[] s_imageExtensions =
        [".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp"];
    /// <summary>
    /// This property is computed, so the constructor's CollectionChanged handler raises its change
    /// notice by hand.
    /// </summary>
    public bool HasPendingAttachments => PendingAttachments.Count > 0;
    public ObservableCollection<ComposerAttachment> PendingAttachments { get; } = new();
    /// <summary>
    /// Latest known edit per message id. Create replays it onto rows built later (older pages,
    /// context views). OnEdited replaces an entry only with a higher EditRevision.
    /// </summary>
    private readonly Dictionary<string, MessageEdit> _edits = new();
    /// <summary>
    /// Ids revoked while this view is open. Create marks matching rows as revoked and sets quotes
    /// of them to the revoked state.
    /// </summary>
    private readonly HashSet<string> _revokedMessages = [];
    /// <summary>
    /// Ids deleted for this user, locally or through sync. They are filtered out of every page,
    /// live message and context view, and quotes of them show as unavailable.
    /// </summary>
    private readonly HashSet<string> _deletedMessages = [];

    /// <summary>当前加载到的消息（时间正序）。</summary>
    public ObservableCollection<MessageViewModel> Messages { get; } = [];
    /// <summary>
    /// Texts queued in the hub for this conversation whose ids are not yet among Messages.
    /// RefreshOutgoingText rebuilds it.
    /// </summary>
    public ObservableCollection<OutgoingText> OutgoingTexts { get; } = [];

    [ObservableProperty]
    private string? _messageAnchor;

    /// <summary>
    /// SaveEditCommand is re-evaluated on every change because CanSaveEdit rejects blank text.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveEditCommand))]
    private string _editText = "";

    [ObservableProperty]
    private string _headerSubtitle = "";

    /// <summary>
    /// Tracks the mention spans placed in Draft. OnDraftChanged passes every draft change to it so
    /// the spans stay aligned with the text, and SendAsync asks it which user ids are still
    /// mentioned.
    /// </summary>
    private readonly GroupMentionDraft _mentionDraft = new();

    [ObservableProperty]
    private string _transferText = "";
    /// <summary>
    /// SendCommand is re-evaluated on every change because CanSend depends on whether the draft is
    /// blank.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private string _draft = "";

    /// <summary>
    /// Starts true and is then set from each page's HasNextPage. LoadOlderAsync does nothing while
    /// it is false.
    /// </summary>
    [ObservableProperty]
    private bool _hasMore = true;
    [ObservableProperty]
    private string _typingText = "";

    public ChatViewModel(ChatHub hub, SessionViewModel session)
    {
        _hub = hub;
        Session = session;
        // Staging or removing an attachment changes HasPendingAttachments, which is part of
        // CanSend.
        PendingAttachments.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasPendingAttachments));
            SendCommand.NotifyCanExecuteChanged();
        };
        // Each tick stops the timer and clears the indicator. Because OnTyping restarts it, the
        // typing text disappears three seconds after the latest keyboard event.
        _typingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _typingTimer.Tick += (_, _) =>
        {
            _typingTimer.Stop();
            TypingText = "";
        };
        // Every subscription here and in AttachE2E has a matching removal in Dispose and
        // DetachE2E. Otherwise the hub would keep calling into a closed view.
        hub.IncomingMessage += OnIncoming;
        hub.MessageRevoked += OnRevoked;
        hub.MessageEdited += OnEdited;
        hub.Typing += OnTyping;
        hub.Resynced += OnResynced;
        hub.MessageSynchronized += OnSynchronized;
        hub.SnapshotReset += OnSnapshotReset;
        hub.ContactStatusChanged += OnContactStatus;
        hub.TextDeliveryChanged += RefreshOutgoingText;
        hub.Voice.Changed += OnVoiceChanged;
        AttachE2E();
        // A queued outgoing text counts as confirmed once its id shows up in Messages, so any list
        // change may shrink OutgoingTexts. The refresh is skipped when nothing is queued.
        Messages.CollectionChanged += (_, _) =>
        {
            if (OutgoingTexts.Count > 0) RefreshOutgoingText();
            OnPropertyChanged(nameof(IsEmpty));
        };
        // Picks up texts that were queued before this view was created.
        RefreshOutgoingText();
    }

    public SessionViewModel Session { get; }

    internal ApiClient ConversationApi => _hub.Api;

    /// <summary>
    /// While a context view is open, this and ShowE2EBlockedPanel are both false. Otherwise exactly
    /// one of them is true, depending on E2EComposerBlocked.
    /// </summary>
    public bool ShowPlaintextComposer =>
        !IsViewingContext && !E2EComposerBlocked;

    public bool ShowE2EBlockedPanel =>
        !IsViewingContext && E2EComposerBlocked;

    internal VoiceCalls Voice => _hub.Voice;
    /// <summary>
    /// Voice calls are offered only in private chats with someone other than the current user, and
    /// only while voice is enabled. OnVoiceChanged refreshes this when the hub's voice state
    /// changes.
    /// </summary>
    public bool ShowVoice => Voice.Enabled && !Session.IsGroup && ToFromId != _hub.MyId;
    private void OnVoiceChanged() => OnPropertyChanged(nameof(ShowVoice));

    // ---------- 端到端加密 ----------

    private readonly HashSet<long> _e2eSyncing = [];
    /// <summary>Conversations with a finished sync; guarded by the _e2eSyncing lock.</summary>
    private readonly HashSet<long> _e2eSynced = [];
    /// <summary>
    /// 200 MiB, or 209,715,200 bytes. SendE2EAttachmentAsync throws InvalidOperationException above
    /// this, and SendAsync shows it as a send failure.
    /// </summary>
    private const long MaxE2EFileSize = 200L * 1024 * 1024;

    public ObservableCollection<E2ENoticeViewModel> E2ENotices { get; } = new();

    public int TalkMode => Session.TalkMode;
    public int ToFromId => Session.ToFromId;
    /// <summary>
    /// Bound list for the message view: the context rows while a context view is open, otherwise
    /// the live messages.
    /// </summary>
    public ObservableCollection<MessageViewModel> VisibleMessages =>
        ContextMessages ?? Messages;
    public bool IsViewingContext => ContextMessages != null;
    /// <summary>
    /// True only after the first page has loaded, with no messages, no queued texts and no error,
    /// so an unfinished load is not shown as an empty chat.
    /// </summary>
    public bool IsEmpty =>
        IsLoaded && Messages.Count == 0 &&
        OutgoingTexts.Count == 0 && Error == null;

    private void RefreshOutgoingText()
    {
        // Ordinal comparison, because message ids are matched as exact strings.
        var confirmed = Messages.Select(message => message.MsgId).ToHashSet(StringComparer.Ordinal);
        var rows = _hub.OutgoingTextFor(TalkMode, ToFromId)
            .Where(row => !confirmed.Contains(row.Id))
            .ToList();
        // Leaves the collection alone when nothing changed, so the view is not reset on every
        // Messages change. Rows are compared with their default equality.
        if (OutgoingTexts.SequenceEqual(rows)) return;
        OutgoingTexts.Clear();
        foreach (var row in rows) OutgoingTexts.Add(row);
        OnPropertyChanged(nameof(IsEmpty));
    }

    public void RetryOutgoingText(string id)
    {
        // Only IOException from the hub is turned into a toast. Any other exception reaches the
        // caller.
        try
        {
            _hub.RetryText(id);
        }
        catch (IOException exception)
        {
            Toast.Error("无法重试", exception.Message);
        }
    }

    public void RestoreRejectedText(string id)
    {
        try
        {
            // The hub returns the rejected text, or null when there is nothing to restore. A
            // non-empty draft keeps its content and gets the text on a new line: Draft "hi" plus
            // "yo" becomes "hi", newline, "yo".
            var text = _hub.RestoreRejectedText(id);
            if (text != null) Draft = Draft.Length == 0 ? text : $"{Draft}{Environment.NewLine}{text}";
        }
        catch (Exception exception) when (exception is IOException or System.Security.Cryptography.CryptographicException)
        {
            Toast.Error("无法恢复到输入框", exception.Message);
        }
    }

    /// <summary>
    /// Set by OnOpenMessageContextAsync's caller path to a separate list of rows around one
    /// message, and null for the live view. The composer properties listed here depend on it, so
    /// they are notified too.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(VisibleMessages), nameof(IsViewingContext),
        nameof(ShowPlaintextComposer), nameof(ShowE2EBlockedPanel))]
    private ObservableCollection<MessageViewModel>? _contextMessages;
    public bool HasReply => ReplyTo != null;
    public bool IsEditing => EditingMessage != null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasReply), nameof(ReplyTitle), nameof(ReplyPreview))]
    private MessageViewModel? _replyTo;
    [ObservableProperty]
    private bool _isPeerOnline;
    /// <summary>
    /// Cached group member list. OnIncoming clears it when a member-change system message arrives,
    /// so the header count is fetched again.
    /// </summary>
    private IReadOnlyList<GroupMemberItem>? _groupMembers;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEditing)),
        NotifyCanExecuteChangedFor(nameof(SaveEditCommand))]
    private MessageViewModel? _editingMessage;

    /// <summary>
    /// A null old value counts as empty text, so the first assignment reaches the mention draft as
    /// an insertion.
    /// </summary>
    partial void OnDraftChanged(string? oldValue, string newValue) =>
        _mentionDraft.ApplyEdit(oldValue ?? "", newValue);

    /// <summary>
    /// In private chats the header shows the typing text in place of the online state, so it is
    /// recomputed whenever that text changes.
    /// </summary>
    partial void OnTypingTextChanged(string value) => UpdateHeader();

    [RelayCommand]
    private void BeginEdit(MessageViewModel? message)
    {
        // Only messages that report CanEdit enter edit mode. The current text is copied so that
        // saving unchanged text can be detected.
        if (message is { CanEdit: true })
        {
            EditText = message.Text;
            EditingMessage = message;
        }
    }

    [RelayCommand]
    private void CancelEdit()
    {
        EditingMessage = null;
        EditText = "";
    }

    /// <summary>
    /// Saving needs an editable target and non-blank text. EditText and EditingMessage both notify
    /// SaveEditCommand, so either change re-evaluates this.
    /// </summary>
    private bool CanSaveEdit() =>
        EditingMessage is { CanEdit: true } && !string.IsNullOrWhiteSpace(EditText);

    [RelayCommand(CanExecute = nameof(CanSaveEdit))]
    private async Task SaveEditAsync()
    {
        // The target is captured before the await, because the user may cancel or start another
        // edit while the request runs.
        var message = EditingMessage;
        if (message == null) return;
        // Unchanged text ends edit mode without a request.
        if (EditText == message.Text)
        {
            CancelEdit();
            return;
        }

        try
        {
            var edit = await _hub.Api.EditMessageAsync(TalkMode, ToFromId, message.MsgId, EditText);
            // The server's edit goes through OnEdited, the same path as an edit broadcast. Its
            // revision check keeps a later broadcast of the same edit from being applied twice.
            OnEdited(edit);
            // Leaves edit mode only if the user is still editing this message. An edit started on
            // another message during the await stays open.
            if (ReferenceEquals(EditingMessage, message)) CancelEdit();
        }
        catch (ApiException ex)
        {
            // On failure edit mode stays open, so the text can be saved again.
            Toast.Error("保存失败", ex.Message);
        }
    }

    /// <summary>
    /// Another user's message gives a title with their nickname, or a generic peer label when the
    /// nickname is empty. Your own message gives a reply-to-self title, and no reply gives an empty
    /// string.
    /// </summary>
    public string ReplyTitle => ReplyTo is { IsMine: false }
        ? "回复 " + (string.IsNullOrEmpty(ReplyTo.Nickname) ? "对方" : ReplyTo.Nickname)
        : ReplyTo is null ? "" : "回复 自己";

    /// <summary>
    /// Text messages show at most 60 characters on one line, files show their file name, and other
    /// types show their type label.
    /// </summary>
    public string ReplyPreview => ReplyTo is { } reply
        ? reply.IsText
            ? MessageText.PlainOneLine(reply.Text, 60)
            : reply.IsFile
                ? $"[文件] {reply.FileName}"
                : MessageText.TypeLabel(reply.MsgType)
        : "";

    internal int InsertMention(GroupMentionDraft.Query query, GroupMentionOption option)
    {
        var inserted = "@" + option.DisplayName;
        var tail = Draft[query.End..];
        var suffix = tail.Length > 0 && char.IsWhiteSpace(tail[0]) ? "" : " ";
        Draft = Draft[..query.Start] + inserted + suffix + tail;
        _mentionDraft.Add(query.Start, inserted, option.UserId);
        return query.Start + inserted.Length + (tail.Length > 0 && char.IsWhiteSpace(tail[0]) ? 1 : suffix.Length);
    }

    internal async Task<IReadOnlyList<GroupMentionOption>> FindMentionOptionsAsync(string filter)
    {
        // Members come from the cache, or from one shared fetch, so typing a filter does not
        // repeat the request.
        var members = await GetGroupMembersAsync();
        // Skips the current user and ids that are not positive, and shows the remark when there is
        // one, else the nickname. The filter matches display name or nickname without case, names
        // that start with it come first, ties sort by name, and at most 12 are returned. An empty
        // filter matches every named member.
        return [.. members
            .Where(member => member.UserId > 0 && member.UserId != _hub.MyId)
            .Select(member => new GroupMentionOption(
                member.UserId,
                string.IsNullOrWhiteSpace(member.Remark) ? member.Nickname : member.Remark,
                member.Nickname))
            .Where(member => !string.IsNullOrWhiteSpace(member.DisplayName) &&
                (member.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                member.Nickname.Contains(filter, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(member => member.DisplayName.StartsWith(filter, StringComparison.OrdinalIgnoreCase))
            .ThenBy(member => member.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Take(12)];
    }

    /// <summary>
    /// The fetch still in flight, shared by callers that arrive before it finishes.
    /// </summary>
    private Task<IReadOnlyList<GroupMemberItem>>? _memberRequest;

    private async Task<IReadOnlyList<GroupMemberItem>> GetGroupMembersAsync()
    {
        // Once a list has loaded it is reused until OnIncoming clears it.
        if (_groupMembers != null) return _groupMembers;
        _memberRequest ??= FetchGroupMembersAsync();
        try
        {
            return _groupMembers = await _memberRequest;
        }
        finally
        {
            // Cleared after success or failure, so a failed fetch is started again on the next
            // call. The exception itself reaches every awaiting caller.
            _memberRequest = null;
        }
    }

    private async Task<IReadOnlyList<GroupMemberItem>> FetchGroupMembersAsync()
    {
        var page = await _hub.Api.GroupMembersAsync(ToFromId);
        return page.Items;
    }

    // ---- 传输（图片上传 / 附件上传下载）进度 ----

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsTransferring), nameof(TransferPercent)),
        NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private double? _transferProgress;

    public double TransferPercent => (TransferProgress ?? 0) * 100;

    public bool IsTransferring => TransferProgress is not null;

    /// <summary>
    /// Shared guard for LoadAsync and LoadOlderAsync: while either runs, the other returns without
    /// doing anything.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private bool _isSending;

    /// <summary>消息画布首屏加完（区分"加载中"与"真的没有消息"）。</summary>
    public bool IsLoaded { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty))]
    private string? _error;

    /// <summary>请求列表滚到底。</summary>
    public event Action? ScrollToEndRequested;
    /// <summary>新消息刚插到末尾；参数表示是否是自己发的。</summary>
    public event Action<bool>? MessageAppended;

    /// <summary>
    /// While a send is running, staged attachments are left for SendAsync's finally block, which
    /// clears them once it sees _disposed. The hub events are then unsubscribed in the same set as
    /// the constructor and AttachE2E subscribed them.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        if (!IsSending) ClearPendingAttachments();
        _hub.TextDeliveryChanged -= RefreshOutgoingText;
        _hub.IncomingMessage -= OnIncoming;
        _hub.MessageRevoked -= OnRevoked;
        _hub.MessageEdited -= OnEdited;
        _hub.Typing -= OnTyping;
        _hub.Resynced -= OnResynced;
        _hub.MessageSynchronized -= OnSynchronized;
        _hub.Voice.Changed -= OnVoiceChanged;
        _hub.SnapshotReset -= OnSnapshotReset;
        _hub.ContactStatusChanged -= OnContactStatus;
        DetachE2E();
        _typingTimer.Stop();
    }

    /// <summary>
    /// A call made while a load is running returns at once, and that also applies to
    /// OnSnapshotReset, OnResynced and the offline catch-up. On success the list is replaced by the
    /// newest page and IsLoaded is set, which lets the event handlers act. On ApiException only
    /// Error is set, and the current list and IsLoaded stay as they were.
    /// </summary>
    public async Task LoadAsync()
    {
        if (IsLoading) return;
        IsLoading = true;
        Error = null;
        try
        {
            var page = await _hub.Api.RecordsAsync(TalkMode, ToFromId, 0, PageSize);
            Messages.Clear();
            // records 是倒序（新 → 旧），界面要正序
            foreach (var record in page.Items.Reverse())
                if (!_deletedMessages.Contains(record.MsgId)) Messages.Add(Create(record));
            // Keeps the server's paging position, so LoadOlderAsync continues from the oldest
            // record of this page.
            _cursor = page.Cursor;
            _cursorToken = page.CursorToken;
            // 游标分页必须按 has_next_page 判断，不能靠"满不满 limit"猜
            HasMore = page.HasNextPage(PageSize);
            RefreshTimeDividers();
            IsLoaded = true;
            OnPropertyChanged(nameof(IsEmpty));
            ScrollToEndRequested?.Invoke();
            // The header (online state or member count, then encryption status) loads in the
            // background, so the page shows without waiting for it.
            _ = LoadHeaderAsync();
        }
        catch (ApiException ex)
        {
            Error = ex.Message;
        }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private Task RetryAsync() => LoadAsync();

    /// <summary>顶部头部：私聊用好友列表的在线状态，群聊显示人数。</summary>
    private async Task LoadHeaderAsync()
    {
        // Only ApiException is caught, and the encryption status and subtitle are refreshed even
        // when the peer or member request fails.
        try
        {
            if (Session.IsGroup)
                await GetGroupMembersAsync();
            else
                IsPeerOnline = await _hub.Api.ContactOnlineAsync(ToFromId);
        }
        catch (ApiException) { /* 头部拿不到不影响聊天 */ }
        await LoadE2EAsync();
        UpdateHeader();
    }

    private void UpdateHeader()
    {
        // Groups show the member count once members are cached, otherwise a generic group label.
        // Private chats show typing text first, then online or offline.
        HeaderSubtitle = Session.IsGroup
            ? _groupMembers is { Count: > 0 } m ? $"{m.Count} 名成员" : "群聊"
            : TypingText.Length > 0 ? TypingText : IsPeerOnline ? "在线" : "离线";
    }

    private void OnContactStatus(WsContactStatusPayload payload)
    {
        // Status 1 means online and any other value offline. Only the current private peer counts.
        if (!Session.IsGroup && payload.UserId == ToFromId)
        {
            IsPeerOnline = payload.Status == 1;
            UpdateHeader();
        }
    }

    /// <summary>下拉到顶加载更早的消息，返回加载了几条（给视口补偿用）。</summary>
    public async Task<int> LoadOlderAsync(
        int limit = PageSize,
        CancellationToken cancellationToken = default)
    {
        // Returns 0 without a request while another load runs, before the first page has loaded,
        // or when no more pages exist.
        if (IsLoading || !HasMore || !IsLoaded) return 0;
        IsLoading = true;
        try
        {
            var page = await _hub.Api.RecordsAsync(
                TalkMode, ToFromId, _cursor, limit, cancellationToken, _cursorToken);
            // A cancelled call stops here, before it changes Messages or the cursor.
            cancellationToken.ThrowIfCancellationRequested();
            // Rows already in the list, for example ones that arrived live during the request, are
            // skipped so they do not show twice.
            var known = Messages.Select(m => m.MsgId).ToHashSet();
            var older = page.Items.Reverse()
                .Where(r => !known.Contains(r.MsgId) && !_deletedMessages.Contains(r.MsgId))
                .Select(Create).ToList();
            // The reversed page is oldest first. Inserting at 0, 1, 2… puts it, still in time
            // order, before the current first message: r1..r30 go to indexes 0..29.
            for (var i = 0; i < older.Count; i++) Messages.Insert(i, older[i]);
            // HasNextPage gets the cursor and token used for this request, so it must run before
            // they are replaced by the page's values.
            HasMore = page.HasNextPage(limit, _cursor, _cursorToken);
            _cursor = page.Cursor;
            _cursorToken = page.CursorToken;
            RefreshTimeDividers();
            // The count lets the view shift its viewport by the number of rows inserted above.
            return older.Count;
        }
        catch (ApiException ex) when (!cancellationToken.CanBeCanceled)
        {
            // Errors become a toast only when the caller passed no cancellable token. With a
            // cancellable token the exception goes to the caller.
            Toast.Error("加载失败", ex.Message);
            return 0;
        }
        finally { IsLoading = false; }
    }

    internal async Task<MessageViewModel?> OpenMessageContextAsync(
        string id,
        CancellationToken cancellationToken)
    {
        // Fetches records around the message with the given id for a separate view, leaving
        // Messages and the paging cursor as they are.
        var page = await _hub.Api.MessageContextAsync(TalkMode, ToFromId, id, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // Returns null when the view was disposed during the request, the message was deleted
        // here, or the server page does not contain it.
        if (_disposed || _deletedMessages.Contains(id) ||
            !page.Items.Any(item => item.MsgId == id)) return null;
        var rows = new ObservableCollection<MessageViewModel>();
        foreach (var record in page.Items)
        {
            if (_deletedMessages.Contains(record.MsgId)) continue;
            var message = Create(record);
            // Layout is applied row by row as each one is added, because RefreshTimeDividers walks
            // only Messages. Rows keep the order the server returned, without the reversal
            // LoadAsync applies.
            ApplyLayout(message, rows.LastOrDefault());
            rows.Add(message);
        }
        ContextMessages = rows;
        // First cannot fail here, because the target id was checked to be in the page and not
        // deleted.
        return rows.First(row => row.MsgId == id);
    }

    /// <summary>
    /// Sending needs a live view, no send or transfer running, the plain composer visible, and
    /// either non-blank text or at least one staged attachment.
    /// </summary>
    private bool CanSend() => !_disposed && !IsSending && !IsTransferring &&
        ShowPlaintextComposer &&
        (!string.IsNullOrWhiteSpace(Draft) || HasPendingAttachments);

    /// <summary>
    /// SendAsync re-checks CanSend because the command can also be run directly. When this device's
    /// encryption is ready, the status is reloaded if it is unknown, or if it may be stale and is
    /// more than 10 seconds old: loaded 12 s ago it is reloaded, loaded 5 s ago it is reused. An
    /// encrypted chat goes to SendE2EAsync. A blocked composer sends nothing. Otherwise text is
    /// queued in the hub and attachments are sent one at a time.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendAsync()
    {
        if (!CanSend()) return;
        IsSending = true;
        try
        {
            if (!IsSelfChat && _hub.E2E is { State: E2EDeviceState.Ready })
            {
                if (E2EStatus == null ||
                    (E2EStatusMayBeStale &&
                     DateTime.UtcNow - _e2eLoadedAt > TimeSpan.FromSeconds(10)))
                {
                    await LoadE2EAsync();
                }
            }
            if (UsesE2E && _hub.E2E is { } e2e)
            {
                await SendE2EAsync(e2e);
                return;
            }
            if (E2EComposerBlocked) return;
            // Only trailing whitespace is trimmed, so leading indentation is sent as typed.
            var text = Draft.TrimEnd();
            if (!string.IsNullOrWhiteSpace(text))
            {
                // Mentions are collected only in groups, from the trimmed text, so mentions
                // deleted from the draft are no longer sent.
                var mentions = Session.IsGroup
                    ? _mentionDraft.MentionedUserIds(text)
                    : [];
                _hub.QueueText(TalkMode, ToFromId, text, ReplyTo?.MsgId,
                    mentions.Length == 0 ? null : mentions);
                // The hub queues the text even while disconnected. The toast only tells the user
                // it will be sent later.
                if (!_hub.IsConnected) Toast.Info("消息已加入待发送队列", "连接恢复后会重试");
                Draft = "";
                ReplyTo = null;
                ScrollToEndRequested?.Invoke();
            }
            // Works on a copy because the loop removes each attachment from the collection.
            foreach (var attachment in PendingAttachments.ToArray())
            {
                // After disposal no more attachments are sent; the finally block disposes the
                // remaining ones.
                if (_disposed) break;
                if (attachment.IsImage)
                {
                    await SendStagedImageAsync(attachment);
                }
                else
                {
                    await SendStagedFileAsync(attachment);
                }

                // An attachment is removed and disposed only after its send succeeded. After a
                // failure it and every later one stay staged, and their stored upload results let
                // a retry skip the upload.
                PendingAttachments.Remove(attachment);
                attachment.Dispose();
                ScrollToEndRequested?.Invoke();
            }
            // 文本和附件都发完后，若连接已断开则重新加载一次最新消息。
            if (!_disposed) await CatchUpIfOfflineAsync();
        }
        catch (Exception ex) when (ex is ApiException or IOException or
            System.Security.Cryptography.CryptographicException or
            UnauthorizedAccessException or ArgumentException or
            InvalidOperationException or NotSupportedException)
        {
            // One toast covers every listed failure. Staged attachments not yet sent remain for a
            // retry.
            Toast.Error("发送失败", ex.Message);
        }
        finally
        {
            TransferProgress = null;
            IsSending = false;
            // A disposed window cannot receive a later completion/failure signal.
            // Reclaim any files that were added while the final upload was still
            // unwinding; already-sent attachments are no longer in this collection.
            if (_disposed) ClearPendingAttachments();
        }
    }

    /// <summary>
    /// Copies before clearing, so each attachment is disposed after it has left the bound
    /// collection.
    /// </summary>
    private void ClearPendingAttachments()
    {
        var attachments = PendingAttachments.ToArray();
        PendingAttachments.Clear();
        foreach (var attachment in attachments) attachment.Dispose();
    }

    internal bool StageAttachment(
        string path,
        bool imagesOnly = false,
        bool temporary = false)
    {
        // Nothing can be staged after disposal or during a send, so the send loop's copy of the
        // list stays complete.
        if (_disposed || IsSending) return false;
        try
        {
            var file = new FileInfo(path);
            // Missing and zero-length files are rejected with a warning toast.
            if (!file.Exists || file.Length == 0)
            {
                Toast.Warning("无法添加文件", file.Name);
                return false;
            }

            // A .png of 25 MB fails the size test, so it is staged as a file, or rejected when
            // imagesOnly is set.
            var image = IsImagePath(path) && file.Length <= MaxImageSize;
            if (imagesOnly && !image)
            {
                Toast.Warning("无法添加图片", "请选择 20 MB 以内的图片");
                return false;
            }
            PendingAttachments.Add(new ComposerAttachment(file, image, temporary));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            ArgumentException or InvalidOperationException or NotSupportedException)
        {
            Toast.Error("无法添加附件", ex.Message);
            return false;
        }
    }

    internal void RemoveAttachment(ComposerAttachment attachment)
    {
        // Does nothing during a send or when the attachment is not staged. It is disposed only
        // after a successful removal.
        if (IsSending || !PendingAttachments.Remove(attachment)) return;
        attachment.Dispose();
    }

    internal bool CancelPendingAttachments()
    {
        // Returns false when a send is running or nothing is staged, and true after clearing
        // everything.
        if (IsSending || !HasPendingAttachments) return false;
        ClearPendingAttachments();
        return true;
    }

    private async Task SendStagedImageAsync(ComposerAttachment attachment)
    {
        // Upload happens once per attachment. The result stored in UploadedImage lets a retry
        // after a failed send skip straight to sending the message.
        if (attachment.UploadedImage == null)
        {
            await using var stream = File.OpenRead(attachment.Path);
            // A file whose length differs from the length at staging time is refused.
            if (stream.Length != attachment.Size)
                throw new IOException("图片已变化，请重新添加");
            // Create the decoder exactly once for this attachment. This is an
            // in-thread Avalonia decoder handle, not the registered image cache.
            using var bitmap = new Bitmap(stream);
            // Decoding read the stream to get the pixel size, so it is rewound before the same
            // stream is uploaded.
            stream.Position = 0;
            var size = bitmap.PixelSize;
            var uploaded = await _hub.Api.UploadImageAsync(
                stream, attachment.Name, size.Width, size.Height);
            attachment.UploadedImage = new ImageBody
            {
                Url = uploaded.Src, Width = size.Width, Height = size.Height, Size = attachment.Size,
            };
        }

        // The attachment's RequestId goes with every attempt, including retries.
        await _hub.Api.SendImageAsync(
            TalkMode,
            ToFromId,
            attachment.UploadedImage,
            requestId: attachment.RequestId);
    }

    private async Task SendStagedFileAsync(ComposerAttachment attachment)
    {
        // Every part waits for its upload before the next one is read, so progress moves one part
        // at a time.
        TransferText = "正在发送 " + attachment.Name;
        TransferProgress = 0;
        if (attachment.UploadId == null)
        {
            await using var stream = File.OpenRead(attachment.Path);
            if (stream.Length != attachment.Size)
                throw new IOException("文件已变化，请重新添加");
            // The server's shard size is used. The UploadId is kept only after
            // every part is uploaded, so a retry only resends the message.
            var init = await _hub.Api.UploadInitAsync(attachment.Name, attachment.Size);
            // Falls back to 5 MiB (5,242,880 bytes) when the server gives no positive shard size.
            var shard = init.ShardSize > 0 ? init.ShardSize : 5_242_880;
            // Ceiling division. For 12,000,000 bytes and 5,242,880-byte shards: (12,000,000 +
            // 5,242,879) / 5,242,880 = 3 parts.
            var count = (int)((attachment.Size + shard - 1) / shard);
            var buffer = new byte[shard];
            for (var index = 1; index <= count; index++)
            {
                // Each part is a full shard except the last, which gets what is left: 12,000,000 −
                // 2 × 5,242,880 = 1,514,240 bytes in the example.
                var length = (int)Math.Min(shard, attachment.Size - stream.Position);
                await stream.ReadExactlyAsync(buffer.AsMemory(0, length));
                // Part indexes start at 1, and the same buffer is reused for every part.
                await _hub.Api.UploadPartAsync(
                    init.UploadId, index, count, attachment.Name,
                    buffer.AsMemory(0, length));
                // Progress is the share of parts uploaded: 1/3, 2/3, then 1 in the example.
                TransferProgress = (double)index / count;
            }
            attachment.UploadId = init.UploadId;
        }

        await _hub.Api.SendFileAsync(
            TalkMode,
            ToFromId,
            attachment.UploadId,
            requestId: attachment.RequestId);
        TransferProgress = null;
    }

    [RelayCommand]
    private void Reply(MessageViewModel? message)
    {
        // Only messages that allow replies are taken. The view is then asked to move focus back to
        // the composer.
        if (message is { CanReply: true })
        {
            ReplyTo = message;
            FocusComposerRequested?.Invoke();
        }
    }

    [RelayCommand]
    private void CancelReply() => ReplyTo = null;

    /// <summary>回复后把焦点还给输入框。</summary>
    public event Action? FocusComposerRequested;

    /// <summary>
    /// Runs after confirmation and a successful server delete. The id is added to the deleted set
    /// so later pages and events drop it, and its stored edit is removed. Quotes of it turn
    /// unavailable, and a reply or edit aimed at it is cancelled. The row is removed and the layout
    /// recomputed. Only ApiException is caught.
    /// </summary>
    [RelayCommand]
    private async Task DeleteAsync(MessageViewModel? message)
    {
        if (message is null || !await Dialog.ConfirmAsync(
            "仅为我删除", "这条消息会从你的聊天记录中删除。", "删除", "取消", destructive: true)) return;
        try
        {
            await _hub.Api.DeleteMessagesAsync(TalkMode, ToFromId, [message.MsgId]);
            _deletedMessages.Add(message.MsgId);
            _edits.Remove(message.MsgId);
            UpdateQuotes(message.MsgId, "unavailable");
            if (ReplyTo?.MsgId == message.MsgId) ReplyTo = null;
            if (Messages.FirstOrDefault(item => item.MsgId == message.MsgId) is { } removed) Messages.Remove(removed);
            if (EditingMessage?.MsgId == message.MsgId) CancelEdit();
            RefreshTimeDividers();
        }
        catch (ApiException ex)
        {
            Toast.Error("删除失败", ex.Message);
        }
    }
    /// <summary>
    /// The extension includes its dot and is compared without case, so "Photo.JPG" yields ".JPG"
    /// and matches.
    /// </summary>
    internal static bool IsImagePath(string path) =>
        s_imageExtensions.Contains(
            Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>下载附件到用户选择的位置。</summary>
    public async Task<bool> DownloadAsync(MessageViewModel message, string destination)
    {
        // Refused while any transfer or send is running, because the progress bar and TransferText
        // are shared.
        if (IsTransferring || IsSending) return false;
        TransferText = "正在下载 " + message.FileName;
        TransferProgress = 0;
        try
        {
            // Progress reports that arrive after the finally block has cleared TransferProgress
            // are dropped, so a late report cannot show the bar again.
            var progress = new Progress<double>(p =>
            {
                if (IsTransferring) TransferProgress = p;
            });
            if (message.IsE2E)
            {
                // Encrypted attachments are decrypted and saved by SaveE2EAttachmentAsync, which
                // shows its own error toasts.
                return await SaveE2EAttachmentAsync(message, destination, progress);
            }
            await _hub.Api.DownloadFileAsync(message.MsgId, TalkMode, destination, progress);
            return true;
        }
        catch (ApiException ex)
        {
            Toast.Error("下载失败", ex.Message);
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            HttpRequestException or OperationCanceledException)
        {
            Toast.Error("无法保存文件", ex.Message);
            return false;
        }
        finally { TransferProgress = null; }
    }

    [RelayCommand]
    private async Task RevokeAsync(MessageViewModel? message)
    {
        // Needs a message that allows revoking and a confirmed dialog. Encrypted messages are
        // revoked through the encryption service.
        if (message is null || !message.CanRevoke ||
            !await Dialog.ConfirmAsync("撤回消息", "会话成员将看到撤回提示。", "撤回", "取消", destructive: true)) return;
        if (message.IsE2E) { await RevokeE2EAsync(message); return; }
        try
        {
            await _hub.Api.RevokeAsync(TalkMode, ToFromId, message.MsgId);
            // The revoke is applied locally at once; a later broadcast of it only repeats the same
            // set and row changes.
            ApplyRevocation(message.MsgId);
        }
        catch (ApiException ex)
        {
            Toast.Error("撤回失败", ex.Message);
        }
    }

    /// <summary>输入时触发（限流）。</summary>
    public void NotifyTyping()
    {
        // Private chats only, and at most one keyboard signal every three seconds. The send is not
        // awaited.
        if (TalkMode != Models.TalkMode.Private || DateTime.UtcNow - _lastKeyboardSent < TimeSpan.FromSeconds(3)) return;
        _lastKeyboardSent = DateTime.UtcNow;
        _hub.Socket.SendKeyboardAsync(ToFromId);
    }

    /// <summary>加载一条消息里的头像/图片（延迟加载）。</summary>
    public async Task LoadImagesAsync(MessageViewModel message)
    {
        // Avatars load only for other people's messages, at size 80.
        if (message.Avatar == null && message.IsOthers && message.AvatarUrl.Length > 0)
            message.Avatar = await _hub.Images.GetAsync(_hub.Api.AbsoluteUrl(message.AvatarUrl), 80);
        // Plain image messages get a thumbnail here. Encrypted images are decrypted by
        // LoadE2EImageAsync instead.
        if (message.IsImage && message.Image == null && !message.IsE2E)
        {
            try
            {
                var reference = message.ImageUrl;
                var ticket = await _hub.Api.ResolveChatImageAsync(reference, thumbnail: true);
                // Decoded at twice the display width for high-density screens: an ImageWidth of
                // 240 requests 480 pixels.
                message.Image = await _hub.Images.GetAsync(ticket,
                    (int)Math.Ceiling(message.ImageWidth * 2),
                    privateCacheKey: PrivateImageCacheKey(reference, true));
            }
            catch (ApiException)
            {
                // 图片下载失败不影响聊天记录本身。
            }
        }
        if (message.IsMixed)
        {
            // Each image part of a mixed message is fetched at a fixed 520 pixels. A failed part
            // leaves its thumbnail empty and the loop moves on to the next part.
            foreach (var part in message.MixedParts.Where(part => part.IsImage && part.Thumbnail == null))
            {
                var reference = _hub.Api.AbsoluteUrl(part.Value);
                try
                {
                    var ticket = await _hub.Api.ResolveChatImageAsync(reference, true);
                    part.Thumbnail = await _hub.Images.GetAsync(ticket, 520,
                        PrivateImageCacheKey(reference, true));
                }
                catch (ApiException) { /* 单张图片失败不影响整条图文消息。 */ }
            }
        }
    }

    public Task<string?> GetImageFileAsync(MessageViewModel message) =>
        GetImageFileAsync(message.ImageUrl);

    public async Task<string?> GetImageFileAsync(string image)
    {
        var reference = _hub.Api.AbsoluteUrl(image);
        try
        {
            var ticket = await _hub.Api.ResolveChatImageAsync(
                reference, thumbnail: false);
            // Resolves a full-size ticket and returns the cached file path, or null when the API
            // call fails.
            return await _hub.Images.GetFileAsync(
                ticket, PrivateImageCacheKey(reference, false));
        }
        catch (ApiException) { return null; }
    }

    /// <summary>
    /// Private images get a cache key with the user id, the reference and the thumbnail flag, so
    /// thumbnail and full image are cached apart and accounts never share an entry. For user 7 and
    /// reference R the thumbnail key is "7:R:True". Other images get null.
    /// </summary>
    private string? PrivateImageCacheKey(string reference, bool thumbnail) =>
        _hub.Api.IsPrivateImage(reference)
            ? $"{_hub.MyId}:{reference}:{thumbnail}"
            : null;

    public Task<string?> FileDownloadUrlAsync(
        MessageViewModel message,
        CancellationToken ct = default) =>
        _hub.Api.FileDownloadLinkAsync(message.MsgId, TalkMode, ct);

    // ---------- 工具 ----------


    private MessageViewModel Create(MessageRecord record)
    {
        // Builds one row from a server record and replays the state kept in the local sets onto
        // it, so a row loaded late looks the same as one updated live.
        var extra = MessageText.ParseExtra(record.Extra);
        var viewModel = new MessageViewModel(
            record,
            _hub.MyId,
            Session.IsGroup,
            _hub.Api.AbsoluteUrl(extra.Url),
            _hub.Api.TimestampsUtc);
        // Encrypted rows are placeholders filled from the local store. The created flag makes them
        // wait for a sync of their own when nothing is stored yet.
        if (viewModel.IsE2E) ResolveE2E(viewModel, created: true);
        // A revoke wins over an edit, so a revoked message never shows edited text.
        if (_revokedMessages.Contains(record.MsgId)) viewModel.MarkRevoked();
        else if (_edits.TryGetValue(record.MsgId, out var edit)) viewModel.ApplyEdit(edit);
        if (viewModel.Quote is { QuoteId.Length: > 0 } quote)
        {
            // Quote state follows the same order: deleted first, then revoked, then the latest
            // edit's text and revision.
            if (_deletedMessages.Contains(quote.QuoteId))
                viewModel.UpdateQuote("unavailable");
            else if (_revokedMessages.Contains(quote.QuoteId))
                viewModel.UpdateQuote("revoked");
            else if (_edits.TryGetValue(quote.QuoteId, out var edit))
                viewModel.UpdateQuote("available",
                    MessageText.Unescape(edit.Content), edit.EditRevision);
        }
        // Images load in the background, so a row is returned before its images arrive.
        _ = LoadImagesAsync(viewModel);
        return viewModel;
    }

    /// <summary>重算时间分割线和分组边界（消息插入后需要）。</summary>
    private void RefreshTimeDividers()
    {
        // One pass in time order, because each row's layout depends only on the row before it.
        MessageViewModel? previous = null;
        foreach (var message in Messages)
        {
            ApplyLayout(message, previous);
            previous = message;
        }
    }

    internal static void ApplyLayout(MessageViewModel m, MessageViewModel? previous)
    {
        // A divider is shown for the first row, after a gap of more than five minutes, or when the
        // calendar date changes. 23:58 followed by 00:01 is only three minutes apart, but the date
        // differs, so a divider is shown.
        m.ShowTime = previous == null || m.SendTime - previous.SendTime > s_timeGap ||
            m.SendTime.Date != previous.SendTime.Date;
        // A new sender group starts at a divider, at the first row, next to a system row, or when
        // the sender changes.
        m.IsGroupStart = m.ShowTime || previous == null || previous.IsSystem || m.IsSystem ||
            previous.FromId != m.FromId;
        // Each row starts as the end of its group. The row placed after it then sets the previous
        // row's end flag to its own start flag, so rows must be laid out in list order.
        m.IsGroupEnd = true;
        if (previous != null) previous.IsGroupEnd = m.IsGroupStart;
    }

    /// <summary>连接已断开时重新加载最新一页消息。</summary>
    private async Task CatchUpIfOfflineAsync()
    {
        if (!_hub.IsConnected) await LoadAsync();
    }

    private void OnIncoming(WsImMessagePayload payload)
    {
        // Ignores other conversations and anything before the first page has loaded.
        if (payload.TalkMode != TalkMode || payload.ToFromId != ToFromId || !IsLoaded) return;
        // Deleted ids and rows already in the list are skipped, so a message delivered both live
        // and by sync shows once.
        if (_deletedMessages.Contains(payload.Body.MsgId) ||
            Messages.Any(m => m.MsgId == payload.Body.MsgId)) return;
        // 群资料相关消息刷新顶部人数
        if (Session.IsGroup && payload.Body.MsgType is >= MsgType.SysGroupMemberJoin and <= MsgType.SysGroupMemberKicked)
        {
            _groupMembers = null;
            _ = LoadHeaderAsync();
        }

        var created = Create(payload.Body);
        var insertAt = Messages.Count;
        // Walks back from the end while the previous row is later. Rows at 10:00 and 10:05 and a
        // new one at 10:03 give insertAt 1. At equal times the sequence numbers decide, and when
        // either sequence is not positive the new row goes after the previous one.
        while (insertAt > 0)
        {
            var previous = Messages[insertAt - 1];
            var before = previous.SendTime < created.SendTime ||
                (previous.SendTime == created.SendTime && (
                    previous.Sequence <= created.Sequence ||
                    previous.Sequence <= 0 || created.Sequence <= 0));
            if (before) break;
            insertAt--;
        }
        ApplyLayout(created, insertAt == 0 ? null : Messages[insertAt - 1]);
        Messages.Insert(insertAt, created);
        // The row after the insertion point now has a different previous row, so its divider and
        // grouping are recomputed.
        if (insertAt + 1 < Messages.Count) ApplyLayout(Messages[insertAt + 1], created);
        if (payload.Body.FromId != _hub.MyId) TypingText = "";
        // Only a row placed at the end raises MessageAppended, with a flag for whether the current
        // user sent it.
        if (insertAt == Messages.Count - 1)
            MessageAppended?.Invoke(payload.Body.FromId == _hub.MyId);
    }

    private void OnRevoked(WsRevokePayload payload)
    {
        // In private chats the other side is the sender when the peer revoked, and ToFromId when
        // the current user revoked, possibly from another device. Peer 5 revoking gives 5 from
        // FromId; the user revoking to 5 gives 5 from ToFromId.
        var peer = payload.TalkMode == Models.TalkMode.Private && payload.FromId != _hub.MyId
            ? payload.FromId : payload.ToFromId;
        if (payload.TalkMode != TalkMode || peer != ToFromId) return;
        ApplyRevocation(payload.MsgId);
    }

    private void ApplyRevocation(string msgId)
    {
        // The id is recorded and its edit dropped, so rows built later show it as revoked and
        // never with edited text.
        _revokedMessages.Add(msgId); _edits.Remove(msgId);
        UpdateQuotes(msgId, "revoked");
        if (EditingMessage?.MsgId == msgId) CancelEdit();
        // The layout is recomputed after marking the row. The same id in an open context view is
        // marked as well.
        if (Messages.FirstOrDefault(m => m.MsgId == msgId) is { } revoked)
        {
            revoked.MarkRevoked();
            RefreshTimeDividers();
        }
        ContextMessages?.FirstOrDefault(m => m.MsgId == msgId)?.MarkRevoked();
    }

    private void OnEdited(MessageEdit edit)
    {
        // Ignores other conversations, revoked or deleted messages, and edits that are not newer.
        // With revision 2 stored, another revision 2 is ignored and revision 3 is applied.
        if (edit.TalkMode != TalkMode || edit.ToFromId != ToFromId ||
            _revokedMessages.Contains(edit.MsgId) || _deletedMessages.Contains(edit.MsgId) ||
            (_edits.TryGetValue(edit.MsgId, out var current) &&
             current.EditRevision >= edit.EditRevision)) return;
        // Stored before the rows are updated, so rows built later from pages or context views pick
        // up the same edit.
        _edits[edit.MsgId] = edit;
        ContextMessages?.FirstOrDefault(m => m.MsgId == edit.MsgId)?.ApplyEdit(edit);
        UpdateQuotes(edit.MsgId, "available",
            MessageText.Unescape(edit.Content), edit.EditRevision);
        var message = Messages.FirstOrDefault(message => message.MsgId == edit.MsgId);
        if (message != null)
        {
            message.ApplyEdit(edit);
            // The session preview follows the edit only when this is the last message, not a
            // system row, and the row took this very revision.
            if (ReferenceEquals(Messages[^1], message) && !message.IsSystem &&
                message.EditRevision == edit.EditRevision)
                Session.Preview = MessageText.PlainOneLine(message.Text, 80);
        }
    }

    /// <summary>
    /// Updates quotes of the given id in both the live list and any open context view.
    /// </summary>
    private void UpdateQuotes(string id, string state,
        string content = "", int revision = 0)
    {
        foreach (var message in Messages.Where(message => message.Quote?.QuoteId == id))
            message.UpdateQuote(state, content, revision);
        if (ContextMessages != null)
            foreach (var message in ContextMessages.Where(message => message.Quote?.QuoteId == id))
                message.UpdateQuote(state, content, revision);
    }

    private void OnSynchronized(MessageSyncEvent item)
    {
        if (item.TalkMode != TalkMode || item.ToFromId != ToFromId) return;
        // A delete sync does the local part of DeleteAsync and also removes the row from an open
        // context view.
        if (item.Kind == "delete")
        {
            _deletedMessages.Add(item.MsgId);
            _edits.Remove(item.MsgId);
            if (ContextMessages?.FirstOrDefault(message => message.MsgId == item.MsgId) is { } context)
                ContextMessages.Remove(context);
            UpdateQuotes(item.MsgId, "unavailable");
            if (Messages.FirstOrDefault(message => message.MsgId == item.MsgId) is { } removed)
            {
                if (ReferenceEquals(EditingMessage, removed)) CancelEdit();
                Messages.Remove(removed);
                RefreshTimeDividers();
            }
            return;
        }
        if (item.Kind == "revoke")
        {
            ApplyRevocation(item.MsgId);
            return;
        }
        // Records for deleted ids are dropped, so a late sync item cannot bring a deleted message
        // back.
        var record = item.Record;
        if (record == null || _deletedMessages.Contains(item.MsgId)) return;
        var extra = MessageText.ParseExtra(record.Extra);
        // The edit is stored before OnIncoming creates the row, so Create applies it to a new
        // message that already carries an edit.
        if (extra.EditRevision > 0)
            OnEdited(new MessageEdit
            {
                TalkMode = TalkMode,
                ToFromId = ToFromId,
                MsgId = item.MsgId,
                Content = extra.Content ?? "",
                EditRevision = extra.EditRevision,
            });
        // Only "new" items insert a row, and OnIncoming skips ids already in the list. Other kinds
        // that carry a record only feed the edit path.
        if (item.Kind == "new")
            OnIncoming(new WsImMessagePayload { TalkMode = TalkMode, ToFromId = ToFromId, Body = record });
    }

    private void OnSnapshotReset()
    {
        // Clears the list and paging position, then reloads the first page. If a load is already
        // running the reload call returns at once.
        Messages.Clear(); _cursor = 0; _cursorToken = null; _ = LoadAsync();
    }
    private void OnResynced()
    {
        // A resync reloads only after the first page had loaded.
        if (IsLoaded) _ = LoadAsync();
    }

    private void OnTyping(WsKeyboardPayload payload)
    {
        // Only the current private peer's keyboard events count. Restarting the timer keeps the
        // text for three seconds after the latest one.
        if (TalkMode != Models.TalkMode.Private || payload.FromId != ToFromId) return;
        TypingText = "对方正在输入…";
        _typingTimer.Stop();
        _typingTimer.Start();
    }

    // ---------- 端到端加密 ----------

    private DateTime _e2eLoadedAt;

    /// <summary>
    /// Many bound properties depend on this status, so they are all notified on each change.
    /// SendCommand is re-evaluated because CanSend checks ShowPlaintextComposer.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UsesE2E), nameof(ShowE2EChip),
        nameof(E2EPaused), nameof(E2ELogError), nameof(E2EChipText), nameof(ShowPeerNotUpgraded),
        nameof(ShowE2EIntro), nameof(E2EComposerBlocked), nameof(ShowPlaintextComposer),
        nameof(E2EBlockedTitle), nameof(E2EBlockedText), nameof(E2EBlockedAction),
        nameof(ShowE2EBlockedAction), nameof(ComposerPlaceholder), nameof(UsesLocalSearch),
        nameof(E2EVerified), nameof(ShowE2EBlockedPanel), nameof(IsGroupOwner), nameof(E2EChipTip),
        nameof(E2EIntroTitle), nameof(E2EIntroText), nameof(E2EIntroAction), nameof(ShowE2EOff),
        nameof(E2EOffText), nameof(ShowE2EDisableInBlocked)),
        NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private E2EChatStatus? _e2EStatus;

    /// <summary>
    /// True when no status is loaded or its mode comes before Off in the enum. SendAsync and the
    /// peer, conversation-sync and private-change handlers then reload instead of trusting it.
    /// </summary>
    private bool E2EStatusMayBeStale =>
        E2EStatus is null || E2EStatus.Mode < E2EChatMode.Off;
    /// <summary>
    /// Chats with yourself skip encryption: LoadE2EAsync sets no status and the notices stay empty.
    /// </summary>
    public bool IsSelfChat => !Session.IsGroup && ToFromId == _hub.MyId;
    internal E2ETarget E2ETarget =>
        Session.IsGroup ? E2ETarget.OfGroup(ToFromId) : E2ETarget.Private(ToFromId);
    /// <summary>
    /// Requiring a positive user id stops an unset id of 0 from matching a status whose owner
    /// defaulted to 0.
    /// </summary>
    public bool IsGroupOwner =>
        Session.IsGroup && E2EStatus?.GroupOwner == _hub.MyId && _hub.MyId > 0;

    /// <summary>发送框是否走加密路径（已开启私聊加密、非暂停）。</summary>
    public bool UsesE2E => E2EStatus is { Mode: E2EChatMode.Encrypted, Paused: false };

    /// <summary>标题栏加密徽标。</summary>
    public bool ShowE2EChip => E2EStatus?.IsEncrypted == true;

    /// <summary>对方旧设备被新设备替换：列表里消息暂停发送等确认。</summary>
    public bool E2EPaused => E2EStatus is { Mode: E2EChatMode.Encrypted, Paused: true };

    /// <summary>本地保存无法读修——停止回退加密发送。</summary>
    public bool E2ELogError => E2EStatus?.Mode == E2EChatMode.LogError;

    public bool E2EVerified => E2EStatus?.Verified == true;

    /// <summary>
    /// A log error takes priority over a paused chat; otherwise the normal encrypted chip text is
    /// shown.
    /// </summary>
    public string E2EChipText => E2ELogError
        ? (Session.IsGroup ? "加密状态异常" : "设备列表无法验证")
        : E2EPaused ? "安全码已变化" : "端到端加密 · 抗量子";

    public string E2EChipTip => !Session.IsGroup ? "端到端加密 · 点击核对安全码"
        : "端到端加密 · 点击查看群聊加密";

    public bool ShowPeerNotUpgraded => E2EStatus?.Mode == E2EChatMode.PeerNotUpgraded;
    public bool ShowE2EOff => !Session.IsGroup && E2EStatus?.Mode == E2EChatMode.Off;

    /// <summary>
    /// Says who turned encryption off: the current user, the private peer, or someone unknown. The
    /// positive-id checks keep 0 from matching an unset id.
    /// </summary>
    public string E2EOffText => E2EStatus?.OffBy is { } offBy && offBy == _hub.MyId && offBy > 0
        ? "端到端加密已关闭（你关闭的），消息按普通方式发送"
        : E2EStatus?.OffBy is { } peerOff && peerOff == ToFromId && peerOff > 0
            ? $"端到端加密已关闭（{Session.Name}关闭的），消息按普通方式发送"
            : "端到端加密已关闭，消息按普通方式发送";

    /// <summary>
    /// In private chats the option to turn encryption off is also offered from the blocked panel
    /// when the device needs linking, waits to join, or has a log error.
    /// </summary>
    public bool ShowE2EDisableInBlocked =>
        !Session.IsGroup && !IsSelfChat && E2EStatus?.Mode is
        E2EChatMode.NeedsLink or E2EChatMode.WaitingJoin or E2EChatMode.LogError;

    public bool ShowE2EIntro => E2EStatus?.Mode == E2EChatMode.Encrypted;

    /// <summary>
    /// Search runs locally when the chat is encrypted, or when no status is loaded yet but a loaded
    /// row is already encrypted.
    /// </summary>
    public bool UsesLocalSearch => ShowE2EChip ||
        (E2EStatus == null && !IsSelfChat && Messages.Any(m => m.IsE2E));

    /// <summary>
    /// Sending is blocked while the device needs linking or waits to join, after a log error, or
    /// while an encrypted chat is paused.
    /// </summary>
    public bool E2EComposerBlocked => E2EStatus?.Mode is E2EChatMode.NeedsLink
        or E2EChatMode.WaitingJoin or E2EChatMode.LogError || E2EPaused;

    /// <summary>
    /// Without an encryption service the device counts as unavailable.
    /// </summary>
    private E2EDeviceState DeviceState => _hub.E2E?.State ?? E2EDeviceState.Unavailable;

    /// <summary>
    /// For a log error a group shows the server's error text when there is one. NeedsLink titles
    /// depend on the device state, and paused chats name the peer.
    /// </summary>
    public string E2EBlockedTitle => E2EStatus?.Mode switch
    {
        E2EChatMode.LogError => E2EStatus.Error is { Length: > 0 } error && Session.IsGroup
            ? error : Session.IsGroup ? "无法验证群聊加密状态，可能有人在冒充"
            : $"无法验证 {Session.Name} 的设备列表，可能有人在冒充",
        E2EChatMode.NeedsLink => DeviceState switch
        {
            E2EDeviceState.Preparing => "正在准备端到端加密…",
            E2EDeviceState.Error => "端到端加密暂时不可用",
            E2EDeviceState.Unavailable => "这台电脑无法启用端到端加密",
            _ => "这台设备还没有启用端到端加密",
        },
        E2EChatMode.WaitingJoin => "正在等待加入加密会话",
        _ => E2EPaused ? $"消息暂停发送：等待你确认{Session.Name}的新安全码" : "",
    };

    public string E2EBlockedText => E2EStatus?.Mode switch
    {
        E2EChatMode.LogError => Session.IsGroup
            ? "为了安全，这个群已停止发送。请稍后重试，或联系群主确认是否结束了端到端加密。"
            : "为了安全，这个会话已停止发送。请稍后重试，或通过其他方式联系对方确认。",
        E2EChatMode.NeedsLink when DeviceState == E2EDeviceState.Preparing =>
            $"这个{ChatNoun}已开启端到端加密，准备好后就可以收发消息。",
        E2EChatMode.NeedsLink when DeviceState is E2EDeviceState.Error or E2EDeviceState.Unavailable =>
            $"{(_hub.E2E?.LastError is { Length: > 0 } message ? message + "。" : "")}这个{ChatNoun}已开启端到端加密，暂时无法在这台电脑上收发。",
        E2EChatMode.NeedsLink =>
            "用已登录的设备扫码绑定后，才能在这台电脑上收发加密消息。明文会话不受影响。",
        E2EChatMode.WaitingJoin when Session.IsGroup =>
            "群里的其他成员下次发送消息时会把这台设备加进来，之后就可以收发消息了。",
        E2EChatMode.WaitingJoin =>
            "对方下次发送消息时会把这台设备加进来，之后就可以收发消息了。",
        _ => E2EPaused ? "已写好的内容会保留在草稿里，确认后可以继续发送。" : "",
    };

    /// <summary>
    /// A label is returned only where E2EBlockedActionAsync acts: link or retry for NeedsLink,
    /// retry for LogError, or showing the safety number when paused. Other cases leave it empty,
    /// which hides the button.
    /// </summary>
    public string E2EBlockedAction => E2EStatus?.Mode switch
    {
        E2EChatMode.NeedsLink when DeviceState == E2EDeviceState.NeedsLink => "绑定这台设备",
        E2EChatMode.NeedsLink when DeviceState == E2EDeviceState.Error => "重试",
        E2EChatMode.LogError => "重试",
        _ => E2EPaused ? "查看安全码" : "",
    };

    public bool ShowE2EBlockedAction => E2EBlockedAction is { Length: > 0 };
    private string ChatNoun => Session.IsGroup ? "群聊" : "私聊";

    public string E2EIntroTitle => Session.IsGroup
        ? "本群已开启端到端加密" : "此对话已端到端加密";

    public string E2EIntroText => Session.IsGroup
        ? "只有群成员的设备能读取消息、图片和文件，服务器、推送服务都无法解密。新成员只能看到加入之后的消息。密钥交换使用 ML-KEM-768 + X25519 混合算法。"
        : $"只有你和{Session.Name}的设备能读取消息、图片和文件，服务器、推送服务都无法解密。密钥交换使用 ML-KEM-768 + X25519 混合算法，可抵御“先截获、后解密”。";

    public string E2EIntroAction =>
        Session.IsGroup ? "加密设置 ›" : "核对安全码 ›";

    internal ChatHub Hub => _hub;

    public string ComposerPlaceholder =>
        $"发消息给 {Session.Name}…" + (UsesE2E ? "（端到端加密）" : "");

    /// <summary>View 打开安全码视图。</summary>
    public event Action? SafetyNumberRequested;
    /// <summary>View 打开设备绑定流程。</summary>
    public event Action? LinkDeviceRequested;

    public event Action? GroupEncryptionRequested;

    [RelayCommand]
    private void ShowSafetyNumber()
    {
        // In groups the safety-number action opens the group encryption view.
        if (Session.IsGroup) GroupEncryptionRequested?.Invoke();
        else SafetyNumberRequested?.Invoke();
    }

    [RelayCommand]
    private void ShowGroupEncryption() => GroupEncryptionRequested?.Invoke();

    [RelayCommand]
    private void ResumeE2ESending() => _hub.E2E?.ResumeSending(ToFromId);

    [RelayCommand]
    private void DismissE2ENotices()
    {
        // Notices are not dismissed while sending is paused, so the pause notice stays until
        // sending is resumed.
        if (_hub.E2E?.IsPaused(ToFromId) == true) return;
        _hub.E2E?.DismissNotices(ToFromId);
    }

    [RelayCommand]
    private async Task E2EBlockedActionAsync()
    {
        // Retry restarts the encryption service and reloads the status. Linking is handed to the
        // view, a log error triggers only a reload, and a paused chat opens the safety number.
        switch (E2EStatus?.Mode)
        {
            case E2EChatMode.NeedsLink when DeviceState == E2EDeviceState.Error:
                if (_hub.E2E is { } service)
                {
                    await ChatHub.RunE2EAsync(() => service.StartAsync());
                    await LoadE2EAsync();
                }
                break;
            case E2EChatMode.NeedsLink: LinkDeviceRequested?.Invoke(); break;
            case E2EChatMode.LogError: await LoadE2EAsync(); break;
            default: if (E2EPaused) SafetyNumberRequested?.Invoke(); break;
        }
    }

    /// <summary>
    /// Encryption-event subscriptions, kept apart so DetachE2E removes exactly the same set.
    /// </summary>
    private void AttachE2E()
    {
        _hub.E2EMessagesStored += OnE2EMessagesStored;
        _hub.E2EConversationSynced += OnE2EConversationSynced;
        _hub.E2EPeerChanged += OnE2EPeerChanged;
        _hub.E2EStateChanged += OnE2EStateChanged;
        _hub.E2EGroupChanged += OnE2EGroupChanged;
        _hub.E2EPrivateChanged += OnE2EPrivateChanged;
        _hub.E2ERequired += OnE2ERequired;
    }

    private void DetachE2E()
    {
        _hub.E2EMessagesStored -= OnE2EMessagesStored;
        _hub.E2EConversationSynced -= OnE2EConversationSynced;
        _hub.E2EPeerChanged -= OnE2EPeerChanged;
        _hub.E2EStateChanged -= OnE2EStateChanged;
        _hub.E2EGroupChanged -= OnE2EGroupChanged;
        _hub.E2EPrivateChanged -= OnE2EPrivateChanged;
        _hub.E2ERequired -= OnE2ERequired;
    }

    internal async Task LoadE2EAsync()
    {
        // Self chats and clients without an encryption service have no status.
        if (IsSelfChat || _hub.E2E is not { } e2e)
        {
            E2EStatus = null;
            return;
        }
        try
        {
            E2EChatStatus? status = Session.IsGroup
                ? await e2e.OpenGroupAsync(ToFromId)
                : await e2e.OpenPrivateAsync(ToFromId);
            // A result that arrives after disposal is dropped, and notices and rows are not
            // refreshed.
            if (_disposed) return;
            E2EStatus = status;
            _e2eLoadedAt = DateTime.UtcNow;
        }
        catch (E2ELogException ex)
        {
            // A log failure becomes a LogError status for this conversation. It keeps the earlier
            // group owner, member count and active flag, so the group views still show them.
            E2EStatus = new E2EChatStatus(
                E2EChatMode.LogError, e2e.ConversationFor(E2ETarget), false, false,
                ex.Message, E2EStatus?.GroupOwner ?? 0, E2EStatus?.GroupMembers ?? 0,
                E2EStatus?.GroupActive ?? false);
        }
        catch (Exception ex) when (ex is ApiException or E2EException or
            IOException or E2EStoreTamperedException or E2EEngineException or
            OperationCanceledException or ObjectDisposedException)
        {
            // 单个会话的设备管理接口失败不影响整个聊天窗口渲染。
            AppLog.Info("e2e open: " + ex.Message);
        }
        // Notices and encrypted rows are refreshed even after a failed load, because the local
        // store may still have changed.
        RefreshNotices();
        ResolveE2EMessages(_ => true);
    }

    private void OnE2EStateChanged()
    {
        // Device-state changes reload the status only after the first page has loaded, as do the
        // handlers below.
        if (IsLoaded) _ = LoadE2EAsync();
    }

    private void OnE2ERequired(int talkMode, int peer)
    {
        if (talkMode == TalkMode && peer == ToFromId && IsLoaded) _ = LoadE2EAsync();
    }

    private void OnE2EGroupChanged(int group)
    {
        if (Session.IsGroup && group == ToFromId && IsLoaded) _ = LoadE2EAsync();
    }

    private void OnE2EPrivateChanged(int peer)
    {
        // Skipped while encryption is being toggled, because the toggle methods load the status
        // themselves once done.
        if (!Session.IsGroup && !IsSelfChat && peer == ToFromId &&
            IsLoaded && !IsTogglingE2E) _ = LoadE2EAsync();
    }

    private void OnE2EPeerChanged(int peer)
    {
        // Private chats only, and only for changes to the peer or to the current user.
        if (Session.IsGroup || (peer != ToFromId && peer != _hub.MyId)) return;
        if (E2EStatusMayBeStale && IsLoaded)
        {
            _ = LoadE2EAsync();
            return;
        }
        // Unmatched/paused can be changed without saving a new conversation
        // row. Update the already-loaded status from the primitive store so
        // a key-log/safety verdict cannot stay as "unverified Ready" until
        // some unrelated refresh point runs.
        if (_hub.E2E is { } service && E2EStatus is { } current &&
            current.Mode != E2EChatMode.Off && current.ConversationId > 0)
        {
            // A log error reported by the service sets LogError, a previous LogError that is gone
            // falls back to Off, and otherwise the mode is kept. Paused and verified are read
            // fresh in each case.
            var mode = service.HasLogError(ToFromId) ? E2EChatMode.LogError
                : current.Mode == E2EChatMode.LogError ? E2EChatMode.Off : current.Mode;
            E2EStatus = current with
            {
                Mode = mode,
                Paused = service.IsPaused(ToFromId),
                Verified = service.IsVerified(ToFromId),
            };
        }
        RefreshNotices();
    }

    /// <summary>
    /// Re-resolves every row of the conversation the new messages were stored for.
    /// </summary>
    private void OnE2EMessagesStored(long cid, IReadOnlyList<long> seqs) =>
        ResolveE2EMessages(m => m.E2EConversationId == cid);

    private void OnE2EConversationSynced(long cid)
    {
        // Marks the conversation as synced under the shared lock, so ResolveE2E does not see it
        // both syncing and synced.
        lock (_e2eSyncing)
        {
            _e2eSyncing.Remove(cid);
            _e2eSynced.Add(cid);
        }
        // The status is reloaded when it may be stale or is Off and the synced conversation is
        // this chat's own.
        if ((E2EStatusMayBeStale || E2EStatus?.Mode == E2EChatMode.Off) && IsLoaded &&
            _hub.E2E?.ConversationFor(E2ETarget) == cid) _ = LoadE2EAsync();
        // Rows already resolved are left alone; only placeholders are tried again.
        ResolveE2EMessages(m =>
            m.E2EConversationId == cid && !m.IsE2EResolved);
    }

    /// <summary>
    /// Fills an E2E placeholder row from the local store. A conversation with nothing stored yet
    /// is synced (one sync at a time); OnE2EConversationSynced then resolves its rows again. Once a
    /// sync has finished, a row it did not fill is settled instead of syncing again; a newly
    /// created row still waits for a sync of its own.
    /// </summary>
    private void ResolveE2E(MessageViewModel m, bool created = false)
    {
        // Looks up the decrypted message by conversation and sequence in the local store.
        var view = _hub.E2E?.GetMessage(m.E2EConversationId, m.E2ESeq);
        // With no service a missing message counts as settled, since no sync can ever fill it.
        var synced = view != null || _hub.E2E == null;
        if (view == null && _hub.E2E is { } e2e)
        {
            var cid = m.E2EConversationId;
            bool start;
            lock (_e2eSyncing)
            {
                // A newly created row never counts as synced, so it starts a sync even if the
                // conversation was synced before.
                synced = !created && _e2eSynced.Contains(cid) && !_e2eSyncing.Contains(cid);
                // HashSet.Add fails while a sync is running, so each conversation has at most one
                // sync at a time.
                start = !synced && _e2eSyncing.Add(cid);
            }
            if (start) _ = SyncE2EAsync(e2e, cid);
        }
        var wasResolved = m.IsE2EResolved;
        // A null view with synced set settles the row as not found; with synced clear it stays a
        // placeholder.
        m.ApplyE2E(view, synced);
        // The image is decrypted when the row has just been resolved or its image is not loaded yet.
        if (m.IsImage && (!wasResolved || m.Image == null)) _ = LoadE2EImageAsync(m);
    }

    /// <summary>A sync that returns early (device not ready, conversation unknown) or fails raises no
    /// ConversationSynced; its rows are resolved here all the same.</summary>
    private async Task SyncE2EAsync(E2EService e2e, long cid)
    {
        // The sync goes through the hub's encryption runner.
        await ChatHub.RunE2EAsync(() => e2e.SyncConversationAsync(cid));
        bool pending;
        // If the id is still marked as syncing, no synced event ran, so the handler is called
        // here. If the event ran first, it already removed the id and the rows are not resolved
        // twice.
        lock (_e2eSyncing) pending = _e2eSyncing.Contains(cid);
        if (pending && !_disposed) OnE2EConversationSynced(cid);
    }

    private void ResolveE2EMessages(Func<MessageViewModel, bool> filter)
    {
        var changed = false;
        // Works on a copy because resolving can change rows while the loop runs.
        foreach (var m in Messages.Where(m => m.IsE2E && filter(m)).ToList())
        {
            var wasHidden = m.IsHidden;
            var oldKind = m.Kind;
            ResolveE2E(m);
            changed |= wasHidden != m.IsHidden || oldKind != m.Kind;
        }
        // The layout is recomputed only when a row's visibility or kind changed.
        if (changed) RefreshTimeDividers();
    }

    private void RefreshNotices()
    {
        // Cleared first, so groups, self chats, clients without a service and read failures all
        // end with no notices.
        E2ENotices.Clear();
        if (Session.IsGroup || IsSelfChat || _hub.E2E is not { } e2e) return;
        IReadOnlyList<E2ENotice> notices;
        try { notices = e2e.NoticesFor(ToFromId); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Error("e2e notices", ex);
            return;
        }
        var peerName = Session.Name;
        var paused = e2e.IsPaused(ToFromId);
        var lastReset = notices.LastOrDefault(n => n.Kind == "reset");
        var lastMismatch = notices.LastOrDefault(n => n.Kind == "mismatch");
        // Shows at most the latest three device-added or device-removed notices, with local times.
        // From five such notices, the last three appear.
        foreach (var notice in notices.Where(n => n.Kind is "device" or "revoked").TakeLast(3))
        {
            var when = MessageViewModel.FormatDivider(
                DateTimeOffset.FromUnixTimeMilliseconds(notice.At).LocalDateTime, DateTime.Now);
            E2ENotices.Add(new E2ENoticeViewModel(notice.Kind, "",
                notice.Kind == "device"
                    ? $"{peerName} 新增了一台设备（{when}），消息会自动加密发送到这台设备"
                    : $"{peerName} 移除了一台设备（{when}）",
                false));
        }
        // At most one reset notice, from the latest reset. Its text, and whether it shows as a
        // pause, depend on whether sending is paused.
        if (lastReset != null)
        {
            E2ENotices.Add(new E2ENoticeViewModel("reset",
                $"{peerName}的安全码已变化",
                paused
                    ? "对方重置了账户密钥（例如丢失了全部旧设备后重新登录），也可能有人在冒充对方。你之前核对过此人，所以在你确认之前，消息暂停发送。建议通过电话或当面重新核对安全码。"
                    : "对方重置了账户密钥（例如丢失了全部旧设备后重新登录），也可能有人在冒充对方。建议通过电话或当面核对安全码。",
                paused));
        }
        // At most one mismatch notice, however many mismatches were recorded.
        if (lastMismatch != null)
        {
            E2ENotices.Add(new E2ENoticeViewModel("mismatch",
                "设备日志不一致，可能有人在冒充",
                "对方消息里记录的设备列表与这台电脑验证到的不一致。请通过电话或当面核对安全码后再继续。",
                false));
        }
    }

    /// <summary>把输入框文本作为加密消息发送。</summary>
    private async Task SendE2EAsync(E2EService e2e)
    {
        // The draft text is sent as an encrypted message, and staged attachments follow one at a
        // time like on the plain path.
        var text = Draft.TrimEnd();
        if (!string.IsNullOrWhiteSpace(text))
        {
            // The quote carries the sequence only when the replied message is encrypted, otherwise
            // 0. Its preview comes from ReplyPreview, which must be read before ReplyTo is cleared
            // below.
            E2EQuote? quote = ReplyTo is { } reply
                ? new E2EQuote
                {
                    Seq = reply.IsE2E ? reply.E2ESeq : 0,
                    Preview = MessageText.PlainOneLine(
                        reply.IsText ? reply.Text : ReplyPreview, 60),
                } : null;
            Draft = "";
            ReplyTo = null;
            ScrollToEndRequested?.Invoke();
            // The text is sent in the background after the composer is cleared. SendE2ETextAsync
            // puts it back in the draft when it cannot be sent.
            _ = SendE2ETextAsync(e2e, text, quote);
        }

        foreach (var attachment in PendingAttachments.ToArray())
        {
            if (_disposed) break;
            // A failed attachment throws into SendAsync, leaving it and the later ones staged.
            await SendE2EAttachmentAsync(e2e, attachment);
            PendingAttachments.Remove(attachment);
            attachment.Dispose();
            ScrollToEndRequested?.Invoke();
        }
    }

    private async Task SendE2ETextAsync(E2EService e2e, string text, E2EQuote? quote)
    {
        try
        {
            await e2e.SendTextAsync(E2ETarget, text, quote);
        }
        catch (E2EQueuedException)
        {
            Toast.Info("消息已加入待发送队列", "连接恢复后会自动加密发送");
        }
        catch (E2EPlaintextException)
        {
            // 这条消息需要按普通消息发送：改走普通发送队列并刷新加密状态。
            _hub.QueueText(TalkMode, ToFromId, text);
            await LoadE2EAsync();
        }
        catch (E2EPausedException)
        {
            // Puts the unsent text back before anything typed meanwhile: text "a" with Draft "b"
            // gives "a", newline, "b".
            Draft = Draft.Length == 0 ? text : text + Environment.NewLine + Draft;
            await LoadE2EAsync();
        }
        catch (E2EDisabledException)
        {
            Draft = Draft.Length == 0 ? text : text + Environment.NewLine + Draft;
            await LoadE2EAsync();
            Toast.Info("端到端加密已关闭", "这条消息没有发送，已放回输入框；再次发送将按普通消息发送");
        }
        catch (Exception ex) when (ex is E2EException or ApiException or
            E2EEngineException or IOException or E2EStoreTamperedException)
        {
            Toast.Error("发送失败", ex.Message);
        }
    }

    private async Task SendE2EAttachmentAsync(
        E2EService e2e, ComposerAttachment attachment)
    {
        // Checked before reading, since the whole file is loaded into memory.
        if (attachment.Size > MaxE2EFileSize)
            throw new InvalidOperationException("加密附件不能超过 200 MB");
        TransferText = "正在加密发送 " + attachment.Name;
        TransferProgress = 0;
        var progress = new Progress<double>(p =>
        {
            if (IsTransferring) TransferProgress = p;
        });
        var bytes = await File.ReadAllBytesAsync(attachment.Path);
        // A file whose length changed since staging is refused.
        if (bytes.Length != attachment.Size)
            throw new IOException("文件已变化，请重新添加");
        try
        {
            if (attachment.IsImage)
            {
                // Preparing the image (data, name, MIME, size and thumbnail) runs on the thread
                // pool.
                var image = await Task.Run(() =>
                    E2EAttachments.PrepareImage(bytes, attachment.Name));
                await e2e.SendAttachmentAsync(
                    E2ETarget, "image", image.Data, image.Name, image.Mime,
                    image.Width, image.Height, image.Thumb, progress: progress);
                return;
            }

            await e2e.SendAttachmentAsync(
                E2ETarget, "file", bytes, attachment.Name,
                E2EAttachments.GuessMime(attachment.Name), progress: progress);
        }
        catch (E2EQueuedException)
        {
            // An upload queued for later counts as handled, so the caller removes the attachment.
            Toast.Info("附件已加密上传", "消息会在连接恢复后自动发送");
        }
        catch (E2EEngineException ex)
        {
            // Wrapped in IOException so that SendAsync's filter catches it and shows a toast.
            throw new IOException("加密失败：" + ex.Message, ex);
        }
        catch (E2EDisabledException)
        {
            // 加密已被关闭：附件没有发送。
            _ = LoadE2EAsync();
            throw new IOException(
                "端到端加密已关闭，附件没有发送，请重新发送（将按普通方式发送）");
        }
        finally { TransferProgress = null; }
    }

    private async Task RevokeE2EAsync(MessageViewModel m)
    {
        if (_hub.E2E is not { } e2e) return;
        try
        {
            await e2e.RevokeAsync(E2ETarget, m.E2ESeq);
            // Re-resolves the conversation's rows, so the revoked message shows its new state from
            // the store.
            ResolveE2EMessages(x => x.E2EConversationId == m.E2EConversationId);
        }
        catch (Exception ex) when (ex is E2EException or ApiException
            or E2EEngineException or IOException)
        {
            Toast.Error("撤回失败", ex.Message);
        }
    }

    /// <summary>先显示内嵌缩略图，再下载解密图片并按显示宽度解码。</summary>
    private async Task LoadE2EImageAsync(MessageViewModel m)
    {
        var file = m.E2EContent?.File;
        if (file == null || _hub.E2E is not { } e2e) return;
        var conversationId = m.E2EConversationId;
        var width = (int)Math.Ceiling(m.ImageWidth * 2);
        // An embedded thumbnail is shown right away while the full attachment downloads.
        if (m.Image == null && file.Thumb is { Length: > 0 } thumb)
            m.Image = DecodeImage(Convert.FromBase64String(thumb), null);
        try
        {
            var data = await e2e.GetAttachmentAsync(file, conversationId);
            // The full image is decoded on the thread pool at twice the display width. A failed
            // decode returns null and the thumbnail stays.
            var decoded = await Task.Run(() => DecodeImage(data, width));
            if (decoded != null) m.Image = decoded;
        }
        catch (E2EBlobExpiredException) { m.E2EAttachmentExpired = true; }
        catch (Exception ex) when (ex is E2EException or ApiException or E2EEngineException
            or IOException or E2EStoreTamperedException or FormatException)
        {
            AppLog.Info("e2e image: " + ex.Message);
        }
    }

    internal static Bitmap? DecodeImage(byte[] data, int? decodeWidth)
    {
        try
        {
            using var memory = new MemoryStream(data);
            // A width decodes the image scaled to that width; without one it decodes at full size.
            // Decode failures return null instead of throwing.
            return decodeWidth is { } width
                ? Bitmap.DecodeToWidth(memory, width)
                : new Bitmap(memory);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
            or NotSupportedException or System.IO.IOException) { return null; }
    }

    /// <summary>
    /// Toggling needs an encryption service and a private chat with someone other than yourself,
    /// and no toggle already running.
    /// </summary>
    private bool CanToggleE2E() => !IsTogglingE2E && !Session.IsGroup && !IsSelfChat &&
        _hub.E2E != null;

    internal const string DisableE2EConfirmText =
        "关闭后，之后的消息服务器可以读取。双方都会看到提示，任一方可以随时重新开启。";

    /// <summary>
    /// Both toggle commands are re-evaluated, so neither can start while the other runs.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(
        nameof(DisableE2ECommand), nameof(ReEnableE2ECommand))]
    private bool _isTogglingE2E;

    [RelayCommand(CanExecute = nameof(CanToggleE2E))]
    private async Task DisableE2EAsync()
    {
        // Asks for confirmation before turning encryption off.
        if (!await Dialog.ConfirmAsync("关闭端到端加密？", DisableE2EConfirmText,
                "关闭加密", "取消", destructive: true)) return;
        await DisableE2ENowAsync();
    }

    internal async Task<bool> DisableE2ENowAsync()
    {
        // Refuses group chats, self chats, clients without a service, and a second toggle. Returns
        // whether encryption was turned off.
        if (_hub.E2E is not { } e2e || Session.IsGroup || IsSelfChat ||
            IsTogglingE2E) return false;
        IsTogglingE2E = true;
        try
        {
            E2EStatus = await e2e.DisablePrivateAsync(ToFromId);
            Toast.Info("已关闭端到端加密", "之后的消息按普通方式发送，任一方可以随时重新开启");
            return true;
        }
        catch (Exception ex) when (ex is E2EException or ApiException or IOException or OperationCanceledException or ObjectDisposedException)
        {
            Toast.Error("无法关闭端到端加密", ex.Message);
            return false;
        }
        finally
        {
            IsTogglingE2E = false;
            // Reloads the status after success or failure, unless the view was disposed.
            if (!_disposed) await LoadE2EAsync();
        }
    }

    /// <summary>重新开启关闭过的私聊加密。</summary>
    [RelayCommand(CanExecute = nameof(CanToggleE2E))]
    private async Task ReEnableE2EAsync()
    {
        // The status from the service is kept only when the view is still open. The finally block
        // always resets the toggle flag.
        if (_hub.E2E is not { } e2e) return;
        IsTogglingE2E = true;
        try
        {
            var status = await e2e.EnablePrivateAsync(ToFromId);
            if (_disposed) return;
            E2EStatus = status;
            _e2eLoadedAt = DateTime.UtcNow;
            Toast.Success("已重新开启端到端加密");
        }
        catch (Exception ex) when (ex is E2EException or ApiException or E2EEngineException
            or IOException or E2EStoreTamperedException or OperationCanceledException
            or ObjectDisposedException)
        {
            Toast.Error("无法重新开启端到端加密", ex.Message);
            if (!_disposed) await LoadE2EAsync();
        }
        finally { IsTogglingE2E = false; }
        // Notices and encrypted rows are refreshed after the toggle, whether or not it succeeded.
        RefreshNotices();
        ResolveE2EMessages(_ => true);
    }

    // ---------- 本地搜索（只读聊天历史存储；不 AddOrUpdate、不联网） ----------

    internal async Task<bool> PrepareLocalSearchAsync()
    {
        // Loads the status first when none is loaded and the device is ready, because
        // UsesLocalSearch depends on it.
        if (!IsSelfChat && E2EStatus == null && _hub.E2E is { State: E2EDeviceState.Ready })
            await LoadE2EAsync();
        return UsesLocalSearch;
    }

    internal async Task<IReadOnlyList<E2ESearchHit>> SearchLocalAsync(
        string query, CancellationToken ct)
    {
        // Returns no hits without an encryption service. The target is read before the thread-pool
        // work starts.
        if (_hub.E2E is not { } e2e) return [];
        var target = E2ETarget;
        return await Task.Run(() =>
            E2ELocalSearch.Match(e2e.LocalMessagesFor(target, ct), query),
            ct);
    }

    /// <summary>搜索结果用的发送方名字：已加载的消息、群成员或私聊对方。</summary>
    internal async Task<Func<int, string>> E2ESenderNamesAsync()
    {
        // Names come first from loaded messages; group members then override them with remark or
        // nickname, and private chats use the session name for the peer.
        var names = new Dictionary<int, string>();
        foreach (var m in Messages)
            if (m.FromId > 0 && !string.IsNullOrWhiteSpace(m.Nickname))
                names[m.FromId] = m.Nickname;
        if (Session.IsGroup)
        {
            try
            {
                foreach (var member in await GetGroupMembersAsync())
                    if (member.UserId > 0 && !string.IsNullOrWhiteSpace(
                        string.IsNullOrWhiteSpace(member.Remark) ? member.Nickname : member.Remark))
                        names[member.UserId] = string.IsNullOrWhiteSpace(member.Remark)
                            ? member.Nickname : member.Remark;
            }
            catch (ApiException ex) { AppLog.Info("e2e search members: " + ex.Message); }
        }
        else names[ToFromId] = Session.Name;
        var me = _hub.MyId;
        // Unknown ids fall back to a label for the current user, or "用户 {uid}", so uid 42 reads
        // "用户 42".
        return uid => names.TryGetValue(uid, out var name) ? name
            : uid == me ? "我" : $"用户 {uid}";
    }

    /// <summary>
    /// At most 20 older-page loads, up to 600 records at the default page size.
    /// </summary>
    private const int MaxLocatePages = 20;

    /// <summary>向前加载历史，直到找到指定会话和 seq 的加密消息。</summary>
    internal async Task<MessageViewModel?> LocateE2EMessageAsync(
        long conversationId, long seq, CancellationToken ct)
    {
        // Clears any context view, so the search runs over the live list and the view shows it.
        ContextMessages = null;
        for (var page = 0; ; page++)
        {
            var hit = Messages.FirstOrDefault(m =>
                m.IsE2E && m.E2EConversationId == conversationId && m.E2ESeq == seq);
            // A hit on a hidden row returns null instead of a row the view cannot scroll to.
            if (hit != null) return hit.IsHidden ? null : hit;
            if (_disposed || !IsLoaded || !HasMore || page >= MaxLocatePages) return null;
            // A load that adds nothing, including one refused because another load is running, is
            // followed by a 150 ms pause before the next try.
            if (await LoadOlderAsync(cancellationToken: ct) == 0)
                await Task.Delay(150, ct); // 本页没有加载到新消息，稍等再试
            ct.ThrowIfCancellationRequested();
        }
    }

    // ---------- 观看 / 保存 / 复制 ----------

    /// <summary>把加密附件解密保存到调用方选择的位置。</summary>
    internal async Task<bool> SaveE2EAttachmentAsync(MessageViewModel m, string destination,
        IProgress<double>? progress = null)
    {
        // Returns false when the row has no file or the client has no encryption service.
        if (m.E2EContent?.File is not { } file || _hub.E2E is not { } e2e) return false;
        try
        {
            await e2e.SaveAttachmentAsync(file, m.E2EConversationId, destination, progress);
            return true;
        }
        catch (E2EBlobExpiredException ex)
        {
            // 密文已过期，标记附件无法再下载。
            m.E2EAttachmentExpired = true;
            Toast.Error("附件下载失败", ex.Message);
            return false;
        }
        catch (Exception ex) when (ex is E2EException or ApiException or E2EEngineException
            or System.IO.IOException or UnauthorizedAccessException or E2EStoreTamperedException)
        {
            Toast.Error("附件下载失败", ex.Message);
            return false;
        }
    }

    /// <summary>解密图片原图到缓存目录并返回路径。</summary>
    internal async Task<string?> GetE2EImageFileAsync(MessageViewModel m)
    {
        // Each call writes a new file with a random name in the view cache folder.
        // CleanupE2EViewCache deletes the whole folder.
        var dir = Path.Combine(AppInfo.CacheDirectory, "e2e-view");
        Directory.CreateDirectory(dir);
        // The extension comes from the MIME type, with ".jpg" for any other type.
        var ext = m.E2EContent?.File?.Mime switch
        {
            "image/png" => ".png", "image/gif" => ".gif", "image/webp" => ".webp",
            "image/bmp" => ".bmp", _ => ".jpg",
        };
        var path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ext);
        // Returns the path only when decrypting and saving worked, otherwise null.
        return await SaveE2EAttachmentAsync(m, path) ? path : null;
    }

    internal static void CleanupE2EViewCache()
    {
        try
        {
            // Deletes the whole view cache folder and its contents. IO and permission errors are
            // logged, not thrown.
            var dir = Path.Combine(AppInfo.CacheDirectory, "e2e-view");
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        { AppLog.Error("cleanup e2e view cache", ex); }
    }
}
