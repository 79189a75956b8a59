/*
 * Provides binding converters, a view model for one chat session row, and a tracker for @-mentions
 * typed into a group message draft. The session view model keeps a fixed identity (TalkMode,
 * ToFromId) and refreshes its other properties through Update. For mentions, FindQuery locates the
 * partial name being typed at the caret, and Add records a chosen mention at its start offset.
 * ApplyEdit has to be called with every before/after pair of draft text so that the recorded
 * offsets stay aligned. MentionedUserIds then reads the ids that are still intact.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Lumen.UI.Controls;
using VelbeTor.Desktop.Models;
using VelbeTor.Desktop.Services;

namespace VelbeTor.Desktop.ViewModels;

public static class Converters
{
    /// <summary>
    /// Binds a boolean flag to a presence status, using Online for true and Offline for otherwise.
    /// </summary>
    public static readonly IValueConverter OnlineStatus = new FuncValueConverter<bool, PresenceStatus>(online => online ? PresenceStatus.Online : PresenceStatus.Offline);
    public static readonly IValueConverter MineAlignment = new FuncValueConverter<bool, HorizontalAlignment>(mine => mine ? HorizontalAlignment.Right : HorizontalAlignment.Left);
    /// <summary>
    /// Messages the user sent flow right to left, which mirrors their layout against received
    /// messages.
    /// </summary>
    public static readonly IValueConverter MineFlow = new FuncValueConverter<bool, FlowDirection>(mine => mine ? FlowDirection.RightToLeft : FlowDirection.LeftToRight);
    /// <summary>
    /// Switches the menu label according to whether the session is already pinned. The mute label
    /// below works the same way.
    /// </summary>
    public static readonly IValueConverter TopMenuText = new FuncValueConverter<bool, string>(top => top ? "取消置顶" : "置顶会话");
    public static readonly IValueConverter MuteMenuText = new FuncValueConverter<bool, string>(muted => muted ? "关闭免打扰" : "消息免打扰");
    public static readonly IValueConverter PositiveInt = new FuncValueConverter<int, bool>(n => n > 0);
    /// <summary>
    /// Caps the count the same way UnreadText does, so 100 or more shows as "99+".
    /// </summary>
    public static readonly IValueConverter UnreadCount = new FuncValueConverter<int, string>(n => n > 99 ? "99+" : n.ToString());
}

public partial class SessionViewModel : ViewModelBase
{
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _avatarUrl = "";
    [ObservableProperty] private Bitmap? _avatar;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(DisplayPreview))] private string _preview = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TimeText))] private DateTime _updatedAt;
    /// <summary>
    /// A change to the unread count also notifies HasUnread and UnreadText, so badge bindings
    /// refresh.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasUnread), nameof(UnreadText))] private int _unread;
    [ObservableProperty] private bool _isTop;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(BadgeClass))] private bool _isMuted;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsTyping), nameof(DisplayPreview))] private string _typingText = "";

    public SessionViewModel(TalkSessionItem item, bool timestampsUtc = false)
    {
        // Must be set before Update, which reads it.
        _timestampsUtc = timestampsUtc;
        // The talk mode and peer id are set only here, and they are the key Matches compares
        // against.
        TalkMode = item.TalkMode;
        ToFromId = item.ToFromId;
        Update(item);
    }

    private readonly bool _timestampsUtc;

    public int TalkMode { get; }
    public int ToFromId { get; }
    public bool IsGroup => TalkMode == Models.TalkMode.Group;
    /// <summary>
    /// Typing text, when present, replaces the preview.
    /// </summary>
    public string DisplayPreview => IsTyping ? TypingText : Preview;

    public bool IsTyping => TypingText.Length > 0;
    public string BadgeClass => IsMuted ? "neutral" : "danger";

    /// <summary>
    /// A default UpdatedAt means there is no time, so the text is empty. Otherwise the time is
    /// formatted as a string and passed to ShortTime.
    /// </summary>
    public string TimeText => UpdatedAt != default
        ? MessageText.ShortTime(UpdatedAt.ToString("yyyy-MM-dd HH:mm:ss"))
        : "";

    public bool HasUnread => Unread > 0;
    /// <summary>
    /// For example, 150 shows as "99+".
    /// </summary>
    public string UnreadText => Unread > 99 ? "99+" : Unread.ToString();

    /// <summary>
    /// Refreshes every display field from a newer server item but leaves the identity unchanged.
    /// The generated setters raise change notifications only when a value differs.
    /// </summary>
    public void Update(TalkSessionItem item)
    {
        // A non-blank remark takes precedence over the name.
        Name = string.IsNullOrWhiteSpace(item.Remark) ? item.Name : item.Remark;
        AvatarUrl = item.Avatar;
        Preview = MessageText.OneLine(item.MsgText, 80);
        UpdatedAt = MessageText.ReadServerTime(item.UpdatedAt, _timestampsUtc);
        Unread = item.UnreadNum;
        // Only the value 1 counts as true, so any other number clears the pin or mute flag.
        IsTop = item.IsTop == 1;
        IsMuted = item.IsDisturb == 1;
    }

    public bool Matches(int talkMode, int toFromId) => TalkMode == talkMode && ToFromId == toFromId;
}

internal sealed record GroupMentionOption(int UserId, string DisplayName, string Nickname);

internal sealed class GroupMentionDraft
{
    /// <summary>
    /// Kept in insertion order and may hold the same user more than once. MentionedUserIds sorts
    /// and de-duplicates them.
    /// </summary>
    private readonly List<Mention> _mentions = new();

    internal readonly record struct Query(int Start, int End, string Text);
    /// <summary>
    /// Start is the offset of Text within the draft.
    /// </summary>
    private readonly record struct Mention(int Start, string Text, int UserId);

    internal static Query? FindQuery(string text, int caret)
    {
        if (caret < 1 || caret > text.Length) return null;
        int i = caret - 1;
        while (i >= 0 && IsQueryCharacter(text[i])) i--;
        // An '@' preceded by an email character, as in "a@b", does not start a mention.
        if (i < 0 || text[i] != '@' || (i > 0 && IsEmailCharacter(text[i -
 1]))) return null;
        // End extends past the caret over the rest of the word, so the replacement covers the
        // whole word even when the caret sits mid-word. Text covers only the part between '@' and
        // the caret.
        int end = caret;
        while (end < text.Length && IsQueryCharacter(text[end])) end++;
        return new Query(i, end, text[(i + 1)..caret]);
    }

    private static bool IsQueryCharacter(char value) => char.IsLetterOrDigit(value) || value is '-' or '_';
    private static bool IsEmailCharacter(char value) => char.IsAsciiLetterOrDigit(value) || value is '.' or '-' or '_' or '@';

    internal void Add(int start, string text, int userId) => _mentions.Add(new Mention(start, text, userId));

    internal void ApplyEdit(string before, string after)
    {
        if (_mentions.Count == 0) return;
        // Finds the common prefix and then the common suffix. The edit replaced
        // before[start..oldEnd) with after[start..newEnd).
        int start = 0;
        while (start < before.Length && start < after.Length && before[
start] == after[start]) start++;
        int oldEnd = before.Length, newEnd = after.Length;
        // The bound by start keeps the suffix from overlapping the prefix when text repeats.
        while (oldEnd > start && newEnd > start && before[oldEnd - 1] == after[newEnd - 1]) { oldEnd--; newEnd--; }
        // Walks backwards so RemoveAt does not skip the next entry.
        for (int i = _mentions.Count - 1; i >= 0; i--)
        {
            Mention mention = _mentions[i];
            // Mentions wholly after the changed span shift by the length change. A mention ending
            // exactly at start stays as it is. Any overlap drops it.
            if (mention.Start >= oldEnd)
                _mentions[i] = mention with { Start = mention.Start + newEnd -
 oldEnd };
            else if (mention.Start + mention.Text.Length > start) _mentions.RemoveAt(i)
;
        }
    }

    /// <summary>
    /// Keeps only mentions whose recorded text still sits at its start with word boundaries on both
    /// sides. Results follow text order, and each user appears once.
    /// </summary>
    internal int[] MentionedUserIds(string draft) => _mentions
        .Where(m => m.Start >= 0 && m.Start + m.Text.Length <= draft.Length &&
                    draft.AsSpan(m.Start, m.Text.Length).SequenceEqual(m.Text.AsSpan()) &&
                    (m.Start == 0 || !IsEmailCharacter(draft[m.Start - 1])) &&
                    (m.Start + m.Text.Length == draft.Length || !IsQueryCharacter(draft[m.Start + m.Text.Length])))
        .OrderBy(m => m.Start)
        .Select(m => m.UserId).Distinct().ToArray();
}
