/*
 * Builds the state behind the contacts screen. Friends, groups and pending friend requests are
 * fetched together from the hub's API and copied into observable lists. Those lists are then
 * filtered by the local search text and, for friends, grouped under initial letters. Selecting an
 * entry resets a right-hand detail pane and loads its data asynchronously; a counter bumped on
 * every reset lets late replies see that they are stale and drop their results. Actions such as
 * accepting requests, editing remarks, deleting friends, or leaving and creating groups call the
 * API and then reload the lists, while avatars are fetched in the background and written back onto
 * each item.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelbeTor.Desktop.Models;
using VelbeTor.Desktop.Services;
using Lumen.UI.Controls;

namespace VelbeTor.Desktop.ViewModels;

public sealed partial class ContactsViewModel : ViewModelBase
{
    private readonly ChatHub _hub;
    /// <summary>
    /// Receives a talk mode and a target id and opens that conversation; used for friends, groups
    /// and newly created groups.
    /// </summary>
    private readonly Func<int, int, Task> _openTalk;
    /// <summary>
    /// Set only after a load completes without an API error; until then ContactsChanged events are
    /// ignored and EnsureLoadedAsync still fetches, and Reset clears it again.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Generation counter for the detail pane: each ResetDetail increments it, and async detail
    /// work captures it beforehand to tell whether the pane has moved on.
    /// </summary>
    private int _detailRequest;
    /// <summary>
    /// Session of the group shown in the pane, looked up on load or created by the first mute or
    /// pin change; cleared on every reset.
    /// </summary>
    private SessionViewModel? _groupSession;
    /// <summary>
    /// One letter per interval of s_initialBounds: 24 bounds make 23 intervals, matching these 23
    /// letters, so the index computed in InitialOf stays in range.
    /// </summary>
    private const string InitialLetters = "ABCDEFGHJKLMNOPQRSTWXYZ";

    // GBK 区位码的升序分界表，每个区间对应一个拼音首字母。
    private static readonly int[] s_initialBounds =
    [
        1601, 1637, 1833, 2078, 2274, 2302, 2433, 2594, 2787, 3106, 3212, 3472,
        3635, 3722, 3730, 3858, 4027, 4086, 4390, 4558, 4684, 4925, 5249, 5590
    ];
    /// <summary>
    /// Code page 936 comes from the code-pages provider; it turns the leading Han character into
    /// the two bytes InitialOf reads.
    /// </summary>
    private static readonly System.Text.Encoding s_gbk =
        System.Text.CodePagesEncodingProvider.Instance.GetEncoding(936)!;
    /// <summary>
    /// Culture-aware zh-CN comparer with case ignored, used to order names inside each letter
    /// section and in the group list.
    /// </summary>
    private static readonly StringComparer s_nameOrder =
        StringComparer.Create(System.Globalization.CultureInfo.GetCultureInfo("zh-CN"), true);

    /// <summary>
    /// 联系人名字的分组首字母。中文按 GBK 区位码所在区间近似取拼音首字母，
    /// 无法识别时归入 '#'。
    /// </summary>
    internal static char InitialOf(string? name)
    {
        // Leading whitespace is skipped, so "  bob" files under 'B'; null, empty or all-space
        // names go to '#'.
        var value = (name ?? "").AsSpan().TrimStart();
        if (value.IsEmpty) return '#';
        var c = value[0];
        var full = (c is >= '\uFF21' and <= '\uFF3A') || (c is >= '\uFF41' and <= '\uFF5A');
        // Both fullwidth ranges shift by the same offset, so fullwidth lowercase becomes ASCII
        // lowercase and is uppercased by the next check.
        if (full) c = (char)(c - '\uFF21' + 'A');  // 全角字母转半角
        if (char.IsAsciiLetter(c)) return char.ToUpperInvariant(c);
        // Only the CJK Unified Ideographs block is tried; digits, punctuation and other scripts
        // fall through to '#'.
        if (c is >= '\u4E00' and <= '\u9FFF')
        {
            Span<byte> gbk = stackalloc byte[2];
            // Only the first character is encoded, and only an exactly two-byte result is
            // interpreted.
            if (s_gbk.GetBytes(value[..1], gbk) == 2)
            {
                // Each byte is offset by 0xA0, giving area times 100 plus position: bytes 0xB0
                // 0xA1 give 16*100+1 = 1601, the first bound.
                var code = (gbk[0] - 0xA0) * 100 + (gbk[1] - 0xA0);
                // Codes below the first bound or at or above the last lie outside the table and
                // fall to '#', as does a second byte under 0xA1.
                if (gbk[1] >= 0xA1 && code >= s_initialBounds[0] && code < s_initialBounds[^1])
                {
                    var index = Array.BinarySearch(s_initialBounds, code);
                    // An exact hit returns the bound's own index; otherwise BinarySearch returns
                    // the complement of the next larger bound, so ~index - 1 is the interval
                    // holding the code. Example: 1700 lies between 1637 and 1833, BinarySearch
                    // returns ~2, giving index 1 and letter 'B'.
                    return InitialLetters[index >= 0 ? index : ~index - 1];
                }
            }
        }
        return '#';
    }

    [ObservableProperty] private string _localSearch = "";
    /// <summary>
    /// Derived views rebuilt wholesale by RefreshDirectory from Friends and Groups, never edited in
    /// place.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<FriendSection> _friendSections = [];
    [ObservableProperty] private IReadOnlyList<PersonViewModel> _visibleGroups = [];

    /// <summary>
    /// Raw lists filled by LoadAsync; friend items also carry IsPicked for group creation.
    /// </summary>
    public ObservableCollection<PersonViewModel> Friends { get; } = [];
    public ObservableCollection<PersonViewModel> Groups { get; } = [];
    public ObservableCollection<PersonViewModel> Applies { get; } = [];

    /// <summary>
    /// Every Show* flag reads Page, so a page change notifies all six.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPlaceholder), nameof(ShowFriend), nameof(ShowGroup), nameof(ShowApply), nameof(ShowAdd), nameof(ShowCreate))]
    private DetailPage _page;
    [ObservableProperty] private PersonViewModel? _selected;
    [ObservableProperty] private bool _detailLoading;
    [ObservableProperty] private string? _detailError;
    /// <summary>
    /// Relation 2 enables editing and deleting, relation 1 enables sending a request; null or any
    /// other value enables neither.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditFriend), nameof(CanAddSelected))]
    private ContactDetailResponse? _contact;
    [ObservableProperty] private string _contactRemark = "";
    [ObservableProperty] private GroupDetailResponse? _group;
    [ObservableProperty] private IReadOnlyList<PersonViewModel> _members = [];
    [ObservableProperty] private bool _groupMuted;
    [ObservableProperty] private bool _groupPinned;
    [ObservableProperty] private bool _isSaving;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFriendsTab), nameof(IsGroupsTab), nameof(IsAppliesTab))]
    private int _tabIndex;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _groupName = "";
    [ObservableProperty] private string _searchUsername = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSearchResult))]
    private PersonViewModel? _searchResult;
    [ObservableProperty] private string _applyRemark = "你好，我想加你为好友";

    public ContactsViewModel(ChatHub hub, Func<int, int, Task> openTalk)
    {
        _hub = hub;
        _openTalk = openTalk;
        // A reload runs only after a first successful load; the task is not awaited, and a load
        // already in progress makes this one return at once.
        hub.ContactsChanged += () => { if (_loaded) _ = LoadAsync(); };
    }

    public ChatHub Hub => _hub;
    public bool IsFriendsTab => TabIndex == 0;
    public bool IsGroupsTab => TabIndex == 1;
    public bool IsAppliesTab => TabIndex == 2;
    public bool ShowPlaceholder => Page == DetailPage.None;
    public bool ShowFriend => Page == DetailPage.Friend;
    public bool ShowGroup => Page == DetailPage.Group;
    public bool ShowApply => Page == DetailPage.Apply;
    public bool ShowAdd => Page == DetailPage.Add;
    public bool ShowCreate => Page == DetailPage.Create;
    public bool CanEditFriend => Contact?.Relation == 2;
    public bool CanAddSelected => Contact?.Relation == 1;
    public bool HasSearchResult => SearchResult is not null;

    private void RefreshDirectory()
    {
        // The trimmed query is matched case-insensitively against title or subtitle; an empty
        // query keeps everything.
        var query = LocalSearch.Trim();
        // Sections are keyed by InitialOf of the displayed title; ordering by char code puts A to
        // Z in order, and the int.MaxValue key sends '#' last.
        FriendSections = Friends
            .Where(person => query.Length == 0
                || person.Title.Contains(query, StringComparison.OrdinalIgnoreCase)
                || person.Subtitle.Contains(query, StringComparison.OrdinalIgnoreCase))
            .GroupBy(person => InitialOf(person.Title))
            .OrderBy(group => group.Key == '#' ? int.MaxValue : group.Key)
            .Select(group => new FriendSection(group.Key,
                group.OrderBy(person => person.Title, s_nameOrder).ToArray()))
            .ToArray();
        // Groups are only filtered and sorted by name, not sectioned.
        VisibleGroups = Groups
            .Where(group => query.Length == 0
                || group.Title.Contains(query, StringComparison.OrdinalIgnoreCase)
                || group.Subtitle.Contains(query, StringComparison.OrdinalIgnoreCase))
            .OrderBy(group => group.Title, s_nameOrder)
            .ToArray();
    }

    public async Task EnsureLoadedAsync()
    {
        // Does nothing once a load has succeeded; after a failed load it tries again.
        if (!_loaded) await LoadAsync();
    }

    /// <summary>
    /// Overlapping calls do not queue: while IsLoading is true a second call returns immediately
    /// without waiting for the first.
    /// </summary>
    [RelayCommand]
    public async Task LoadAsync()
    {
        if (IsLoading) return;
        IsLoading = true;
        try
        {
            // All three requests start before any await, so they run concurrently.
            var friendsTask = _hub.Api.ContactListAsync();
            var groupsTask = _hub.Api.GroupListAsync();
            var appliesTask = _hub.Api.ContactApplyListAsync();
            await Task.WhenAll(friendsTask, groupsTask, appliesTask);
            // Pick marks are keyed by id and carried onto the rebuilt friend items, since Fill
            // replaces every item.
            var picked = Friends.Where(f => f.IsPicked).Select(f => f.Id).ToHashSet();
            // A remark that differs from the nickname is shown first, with the nickname in
            // fullwidth parentheses: remark "Bob" and nickname "Robert" give "Bob（Robert）". A
            // blank or identical remark shows only the nickname.
            Fill(Friends, friendsTask.Result.Items.Select(f => new PersonViewModel
            {
                Id = f.UserId,
                Title = string.IsNullOrWhiteSpace(f.Remark) || f.Remark == f.Nickname
                    ? f.Nickname : $"{f.Remark}（{f.Nickname}）",
                Subtitle = f.Motto,
                AvatarUrl = f.Avatar,
                IsPicked = picked.Contains(f.UserId)
            }).OrderBy(p => p.Title, StringComparer.CurrentCulture));
            Fill(Groups, groupsTask.Result.Items.Select(g => new PersonViewModel
            {
                Id = g.GroupId, Title = g.GroupName, Subtitle = g.Profile, AvatarUrl = g.Avatar
            }));
            // Request items carry the request id, not a user id; AcceptAsync and DeclineAsync pass
            // it back to the API.
            Fill(Applies, appliesTask.Result.Items.Select(a => new PersonViewModel
            {
                Id = a.Id,
                Title = a.Nickname,
                Subtitle = string.IsNullOrWhiteSpace(a.Remark) ? "请求添加你为好友" : a.Remark,
                AvatarUrl = a.Avatar
            }));
            // If any request fails with an ApiException, no list is replaced and _loaded keeps its
            // value.
            RefreshDirectory();
            _loaded = true;
        }
        catch (ApiException ex) { Toast.Error("加载联系人失败", ex.Message); }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        var username = SearchUsername.Trim();
        // The previous result is cleared first, so a blank or failed search never leaves an old
        // user on screen.
        SearchResult = null;
        if (username.Length == 0) return;
        try
        {
            var user = await _hub.Api.ContactSearchAsync(username);
            SearchResult = new PersonViewModel { Id = user.UserId, Title = user.Nickname, Subtitle = "用户名：" + user.Mobile, AvatarUrl = user.Avatar };
            // The result appears before its avatar; the image is set onto the same object once
            // fetched.
            SearchResult.Avatar = await _hub.Images.GetAsync(_hub.Api.AbsoluteUrl(user.Avatar), 96);
        }
        catch (ApiException ex)
        {
            // Status 0 shows the exception's own message; any other status shows a generic hint to
            // check the username.
            Toast.Warning("没有找到这个用户", ex.Status == 0 ? ex.Message : "请确认用户名是否正确");
        }
    }

    [RelayCommand]
    private async Task AddFriendAsync()
    {
        var target = SearchResult;
        if (target is null) return;
        // Adding yourself is refused locally, before any request.
        if (target.Id == _hub.MyId)
        {
            Toast.Info("不能添加自己为好友");
            return;
        }
        // An existing friend is opened in a private chat instead of being sent another request.
        if (Friends.Any(f => f.Id == target.Id))
        {
            await _openTalk(TalkMode.Private, target.Id);
            return;
        }
        // The search fields are cleared only when the request was sent.
        if (await SendFriendRequestAsync(target.Id, target.Title))
        {
            SearchResult = null;
            SearchUsername = "";
        }
    }

    private async Task<bool> SendFriendRequestAsync(int userId, string name)
    {
        try
        {
            // A blank remark is replaced by a short default greeting; otherwise the trimmed remark
            // is sent.
            await _hub.Api.ContactApplyCreateAsync(userId, string.IsNullOrWhiteSpace(ApplyRemark) ? "你好" : ApplyRemark.Trim());
            Toast.Success("好友申请已发送", $"等待 {name} 同意");
            return true;
        }
        catch (ApiException ex)
        {
            Toast.Error("发送失败", ex.Message);
            return false;
        }
    }

    [RelayCommand]
    private async Task AcceptAsync(PersonViewModel? apply)
    {
        if (apply is null) return;
        try
        {
            // The request leaves Applies through the reload below, not by local removal.
            await _hub.Api.ContactApplyAcceptAsync(apply.Id, apply.Title);
            Toast.Success("已添加好友", apply.Title);
            if (ReferenceEquals(Selected, apply)) ResetDetail(DetailPage.None);
            await LoadAsync();
        }
        catch (ApiException ex) { Toast.Error("操作失败", ex.Message); }
    }

    [RelayCommand]
    private async Task DeclineAsync(PersonViewModel? apply)
    {
        if (apply is null) return;
        try
        {
            await _hub.Api.ContactApplyDeclineAsync(apply.Id, "已拒绝");
            // A declined request is removed locally, without a reload.
            Applies.Remove(apply);
            if (ReferenceEquals(Selected, apply)) ResetDetail(DetailPage.None);
        }
        catch (ApiException ex) { Toast.Error("操作失败", ex.Message); }
    }

    /// <summary>
    /// A null argument completes immediately without opening anything.
    /// </summary>
    [RelayCommand] private Task OpenFriendAsync(PersonViewModel? friend) => friend is null ? Task.CompletedTask : _openTalk(TalkMode.Private, friend.Id);
    [RelayCommand] private Task OpenGroupAsync(PersonViewModel? group) => group is null ? Task.CompletedTask : _openTalk(TalkMode.Group, group.Id);

    // ---------- 右侧详情窗格 ----------

    private void ResetDetail(DetailPage page, PersonViewModel? selected = null)
    {
        // Bumping the counter makes every in-flight detail load or preference update see a
        // mismatch and discard its result.
        _detailRequest++;
        _groupSession = null;
        DetailLoading = false;
        DetailError = null;
        Contact = null;
        Group = null;
        GroupPinned = false;
        GroupMuted = false;
        Members = [];
        Selected = selected;
        // Page is set last, after the data it shows has been cleared.
        Page = page;
    }

    /// <summary>
    /// 回到好友列表并关闭详情窗格。
    /// </summary>
    public void ShowDirectory()
    {
        TabIndex = 0;
        ResetDetail(DetailPage.None);
    }

    [RelayCommand]
    public void ShowAddFriend() => ResetDetail(DetailPage.Add);

    [RelayCommand]
    public void ShowCreateGroup()
    {
        // Picks left from an earlier attempt are cleared so the form starts empty.
        GroupName = "";
        foreach (var friend in Friends) friend.IsPicked = false;
        ResetDetail(DetailPage.Create);
    }

    [RelayCommand]
    private Task SelectFriendAsync(PersonViewModel? person) =>
        person is null ? Task.CompletedTask : SelectDetailAsync(TalkMode.Private, person);

    [RelayCommand]
    private Task SelectGroupAsync(PersonViewModel? person) =>
        person is null ? Task.CompletedTask : SelectDetailAsync(TalkMode.Group, person);

    [RelayCommand]
    private void SelectApply(PersonViewModel? person) => ResetDetail(DetailPage.Apply, person);

    public Task ShowSessionAsync(SessionViewModel session)
    {
        // A session whose peer is not in the loaded lists still gets a pane, using a temporary
        // item built from the session's name and avatar.
        var person = (session.IsGroup ? Groups : Friends).FirstOrDefault(p => p.Id == session.ToFromId)
            ?? new PersonViewModel
            {
                Id = session.ToFromId, Title = session.Name,
                Avatar = session.Avatar, AvatarUrl = session.AvatarUrl
            };
        TabIndex = session.IsGroup ? 1 : 0;
        return SelectDetailAsync(session.TalkMode, person);
    }

    /// <summary>
    /// Retries with the mode of the page on screen: the group page retries as a group, any other
    /// page as a private contact.
    /// </summary>
    [RelayCommand]
    private Task RetryDetailAsync() =>
        Selected is { } person ? SelectDetailAsync(ShowGroup ? TalkMode.Group : TalkMode.Private, person) : Task.CompletedTask;

    private async Task SelectDetailAsync(int talkMode, PersonViewModel person)
    {
        // The reset bumps the counter first; the new value is captured so each later step can
        // check it is still current.
        ResetDetail(talkMode == TalkMode.Group ? DetailPage.Group : DetailPage.Friend, person);
        var request = _detailRequest;
        DetailLoading = true;
        try
        {
            if (talkMode == TalkMode.Group)
            {
                var groupTask = _hub.Api.GroupDetailAsync(person.Id);
                var membersTask = _hub.Api.GroupMembersAsync(person.Id);
                await Task.WhenAll(groupTask, membersTask);
                // If another selection or reset happened during the await, these results are
                // dropped.
                if (request != _detailRequest) return;
                Group = groupTask.Result;
                _groupSession = _hub.Find(talkMode, person.Id);
                // A cached session's mute state wins; without one, the server's IsDisturb flag
                // decides, with 1 meaning muted.
                GroupMuted = _groupSession?.IsMuted ?? Group.IsDisturb == 1;
                GroupPinned = _groupSession?.IsTop ?? false;
                // Member titles prefer the group remark; Leader 1 and 2 get the owner and admin
                // labels, and other values get none.
                Members = membersTask.Result.Items.Select(m => new PersonViewModel
                {
                    Id = m.UserId,
                    Title = string.IsNullOrWhiteSpace(m.Remark) ? m.Nickname : m.Remark,
                    AvatarUrl = m.Avatar,
                    Subtitle = m.Leader == 1 ? "群主" : m.Leader == 2 ? "管理员" : ""
                }).ToArray();
                // Member avatars load in the background and are not awaited.
                foreach (var member in Members) _ = LoadAvatarAsync(member);
            }
            else
            {
                var contact = await _hub.Api.ContactDetailAsync(person.Id);
                if (request != _detailRequest) return;
                Contact = contact;
                ContactRemark = contact.ContactRemark;
                // Selected is replaced by a fresh item carrying the remark-based name; the list
                // item itself is left untouched.
                Selected = new PersonViewModel
                {
                    Id = person.Id,
                    Title = FriendDisplayName(contact),
                    AvatarUrl = contact.Avatar,
                    Avatar = person.AvatarUrl == contact.Avatar ? person.Avatar : null
                };
                // The list item's avatar is reused only when the URL is unchanged; otherwise it is
                // fetched again.
                if (Selected.Avatar is null) _ = LoadAvatarAsync(Selected);
                SyncSessionName(contact);
            }
        }
        catch (ApiException ex)
        {
            // Errors and the loading flag are applied only while this request is current, so a
            // stale failure cannot overwrite a newer pane.
            if (request == _detailRequest) DetailError = ex.Message;
        }
        finally
        {
            if (request == _detailRequest) DetailLoading = false;
        }
    }

    [RelayCommand]
    private async Task SaveRemarkAsync()
    {
        var contact = Contact;
        // Only friends (relation 2) can save a remark; the value is trimmed, so a whitespace-only
        // remark is sent as empty.
        if (contact is null || contact.Relation != 2) return;
        var remark = ContactRemark.Trim();
        try
        {
            await _hub.Api.ContactEditRemarkAsync(contact.UserId, remark);
            // The shown object is updated in place so FriendDisplayName picks up the new remark.
            contact.ContactRemark = remark;
            SyncSessionName(contact);
            // Selected is retitled only if the pane still shows this contact; the reload then
            // refreshes the list entry.
            if (ReferenceEquals(Contact, contact) && Selected is { } person)
                person.Title = FriendDisplayName(contact);
            await LoadAsync();
            Toast.Success("备注已保存");
        }
        catch (ApiException ex) { Toast.Error("保存备注失败", ex.Message); }
    }

    private static string FriendDisplayName(ContactDetailResponse contact)
    {
        // A blank remark falls back to the nickname.
        return string.IsNullOrWhiteSpace(contact.ContactRemark)
            ? contact.Nickname : contact.ContactRemark;
    }

    /// <summary>
    /// Renames the hub's private session with this user, if one exists, to the same name the pane
    /// uses.
    /// </summary>
    private void SyncSessionName(ContactDetailResponse contact)
    {
        (_hub.Find(TalkMode.Private, contact.UserId))?.Name = FriendDisplayName(contact);
    }

    [RelayCommand]
    private async Task DeleteFriendAsync()
    {
        var contact = Contact;
        // The confirm dialog runs only for friends, and cancelling returns without a request.
        if (contact is null || contact.Relation != 2 ||
            !await Dialog.ConfirmAsync("删除好友？", $"将从好友列表中移除 {contact.Nickname}。", "删除", "取消", destructive: true)) return;
        try
        {
            await _hub.Api.ContactDeleteAsync(contact.UserId);
            _hub.DropSession(TalkMode.Private, contact.UserId);
            // The pane is cleared only if it still shows the deleted contact.
            if (ReferenceEquals(Contact, contact)) ResetDetail(DetailPage.None);
            await LoadAsync();
        }
        catch (ApiException ex) { Toast.Error("删除好友失败", ex.Message); }
    }

    [RelayCommand]
    private async Task AddSelectedAsync()
    {
        if (Contact is { Relation: 1 } contact)
            await SendFriendRequestAsync(contact.UserId, contact.Nickname);
    }

    [RelayCommand] private Task ToggleGroupMuteAsync() => UpdateGroupPreferenceAsync(false);
    [RelayCommand] private Task ToggleGroupPinAsync() => UpdateGroupPreferenceAsync(true);

    /// <summary>
    /// The pin flag selects which setting to flip; IsSaving blocks a second toggle until the first
    /// finishes.
    /// </summary>
    private async Task UpdateGroupPreferenceAsync(bool pin)
    {
        var group = Group;
        if (group is null || IsSaving) return;
        var request = _detailRequest;
        // The target is the opposite of the value currently on screen.
        var desired = pin ? !GroupPinned : !GroupMuted;
        IsSaving = true;
        try
        {
            // Without a cached session one is ensured first, so a group never opened as a chat can
            // still be muted or pinned.
            var session = _groupSession ?? await _hub.EnsureSessionAsync(TalkMode.Group, group.GroupId);
            if (pin) await _hub.SetTopAsync(session, desired);
            else await _hub.SetMutedAsync(session, desired);
            // If the pane moved on during the awaits, the session's state is not copied into the
            // unrelated pane; the finally still runs.
            if (request != _detailRequest) return;
            _groupSession = session;
            // The switches take the session's resulting state, not the requested value.
            GroupPinned = session.IsTop;
            GroupMuted = session.IsMuted;
        }
        catch (ApiException ex) { Toast.Error("修改群设置失败", ex.Message); }
        finally
        {
            // 失败时把开关拨回真实状态，避免界面与后端不一致。
            OnPropertyChanged(nameof(GroupPinned));
            OnPropertyChanged(nameof(GroupMuted));
            IsSaving = false;
        }
    }

    [RelayCommand]
    private async Task LeaveGroupAsync()
    {
        var group = Group;
        if (group is null ||
            !await Dialog.ConfirmAsync("退出群聊？", $"退出 {group.GroupName} 后将不再收到群消息。", "退出", "取消", destructive: true)) return;
        try
        {
            await _hub.Api.GroupSecedeAsync(group.GroupId);
            _hub.DropSession(TalkMode.Group, group.GroupId);
            if (ReferenceEquals(Group, group)) ResetDetail(DetailPage.None);
            await LoadAsync();
        }
        catch (ApiException ex) { Toast.Error("退出群聊失败", ex.Message); }
    }

    [RelayCommand]
    private async Task CreateGroupAsync()
    {
        var name = GroupName.Trim();
        // Distinct drops duplicate ids.
        var ids = Friends.Where(f => f.IsPicked).Select(f => f.Id).Distinct().ToArray();
        // Both a non-blank name and at least one pick are required; nothing is sent otherwise.
        if (name.Length == 0 || ids.Length == 0)
        {
            Toast.Warning("请填写群名称并至少选择一位好友");
            return;
        }
        try
        {
            var group = await _hub.Api.GroupCreateAsync(name, ids);
            // The pane is closed, the new group is opened as a chat, and the reload then adds it
            // to the lists.
            ResetDetail(DetailPage.None);
            await _openTalk(TalkMode.Group, group.GroupId);
            await LoadAsync();
        }
        catch (ApiException ex) { Toast.Error("创建群聊失败", ex.Message); }
    }

    public void Reset()
    {
        // Clears all lists and search state, then closes the pane; _loaded is cleared last, so
        // ContactsChanged is ignored until EnsureLoadedAsync runs again.
        Friends.Clear();
        Groups.Clear();
        Applies.Clear();
        SearchResult = null;
        SearchUsername = "";
        LocalSearch = "";
        // The derived views are separate arrays and must be rebuilt to become empty.
        RefreshDirectory();
        ShowDirectory();
        _loaded = false;
    }

    partial void OnLocalSearchChanged(string value) => RefreshDirectory();

    partial void OnTabIndexChanged(int value)
    {
        // Opening the requests tab clears the hub's unread request count; the check skips the
        // write when the count is already zero.
        if (value == 2 && _hub.ApplyUnread > 0) _hub.ApplyUnread = 0;
    }

    /// <summary>
    /// Items are replaced wholesale, and each new item starts its avatar download without being
    /// awaited.
    /// </summary>
    private void Fill(ObservableCollection<PersonViewModel> target, IEnumerable<PersonViewModel> items)
    {
        target.Clear();
        foreach (var item in items)
        {
            target.Add(item);
            _ = LoadAvatarAsync(item);
        }
    }

    private async Task LoadAvatarAsync(PersonViewModel item)
    {
        // Converts the stored URL with AbsoluteUrl and assigns the image the service returns;
        // callers discard this task, so lists are usable before avatars arrive.
        item.Avatar = await _hub.Images.GetAsync(_hub.Api.AbsoluteUrl(item.AvatarUrl), 96);
    }

    /// <summary>一段联系人（同首字母的一组）。</summary>
    public sealed record FriendSection(char Letter, IReadOnlyList<PersonViewModel> People);

    /// <summary>
    /// None shows the placeholder; each other value selects one pane through its Show* property.
    /// </summary>
    public enum DetailPage { None, Friend, Group, Apply, Add, Create }
}
