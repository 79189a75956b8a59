/*
 * Client-side models: a persisted login session with a factory that builds it from a login result,
 * and stored app settings with their starting values. The rest are immutable records for
 * conversations, chat messages, contacts and contact requests, plus an observable emoji category.
 * StoredSession.From turns relative lifetimes into absolute Unix-second expiry times.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelbeTor.Desktop.Models;

public sealed class StoredSession
{
    public int UserId { get; set; } = 0;

    public int Version { get; set; } = 1;

    public string Token { get; set; } = "";

    /// <summary>
    /// Absolute Unix time in seconds. From sets it to now plus the login lifetime, falling back to
    /// 86,400 seconds when that lifetime is 0 or negative; with now at 1,000,000 and no lifetime,
    /// it is 1,086,400.
    /// </summary>
    public long ExpiresAt { get; set; }

    public string? RefreshToken { get; set; }

    /// <summary>
    /// Stays 0 when there is no refresh token or its lifetime is not positive; an empty refresh
    /// token is stored as null.
    /// </summary>
    public long RefreshExpiresAt { get; set; }

    public string Username { get; set; } = "";

    public UserInfo? CachedUser { get; set; }

    public List<TalkSessionItem>? CachedConversations { get; set; }

    /// <summary>Login result to persisted session (App.SaveSession, LoginViewModel.CompleteAsync).</summary>
    public static StoredSession From(AuthResponse auth, string username, DateTimeOffset now) => new()
    {
        Token = auth.AccessToken,
        ExpiresAt = now.AddSeconds(auth.ExpiresIn > 0 ? auth.ExpiresIn : 86_400).ToUnixTimeSeconds(),
        RefreshToken = string.IsNullOrEmpty(auth.RefreshToken) ? null : auth.RefreshToken,
        RefreshExpiresAt = !string.IsNullOrEmpty(auth.RefreshToken) && auth.RefreshExpiresIn > 0
            ? now.AddSeconds(auth.RefreshExpiresIn).ToUnixTimeSeconds() : 0,
        Username = username,
    };
}

public sealed class AppSettings
{
    /// <summary>
    /// Property initializers give a new instance its starting values: notifications on, theme mode
    /// 1, accent "green", microphone gain 80 and a storage budget of 1024.
    /// </summary>
    public int Version { get; set; } = 4;
    public int MinimizeOnClose { get; set; } = 1;
    public UserSettingResponse? UserSetting { get; set; }
    public bool NotificationsEnabled { get; set; } = true;
    public bool NotificationPreview { get; set; }
    public int ThemeMode { get; set; } = 1;
    public string? Accent { get; set; } = "green";
    public string LastUsername { get; set; } = "";
    public int MicrophoneGain { get; set; } = 80;
    public int StorageBudgetMb { get; set; } = 1024;
}

public sealed record Conversation(
    string SessionId,
    int TalkType,
    int TargetId,
    string Title,
    string Subtitle,
    string Status,
    string BackgroundColor = "#1ABC9C")
{
    /// <summary>
    /// Upper-cases the first character, so "alice" gives "A"; a blank title gives "?".
    /// </summary>
    public string Initial => string.IsNullOrWhiteSpace(Title) ? "?" : Title[..1].ToUpperInvariant();

    public string GroupAvatar
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Title)) return "?";
            // Takes up to two characters and shows both only when each falls in U+4E00 to U+9FFF.
            // Any other title shows just its first character, which is not upper-cased as it is in
            // Initial.
            var chinese = Title[..Math.Min(2, Title.Length)];
            return (chinese.Length == 2 && chinese.All(c => c >= '\u4e00' && c <= '\u9fff'))
                ? chinese
                : Title[..1];
        }
    }
}

public sealed record ChatMessage(string Text, bool IsMe, string Meta);

public sealed record ContactItem(int UserId, string Nickname, string? Avatar)
{
    public string Remark { get; init; } = "";
    public string Motto { get; init; } = "";
}

public sealed record ContactApplyItem(
    int Id,
    int FriendId,
    string Nickname,
    string? Avatar,
    string? Introduce,
    string Remark,
    string Group,
    string Source,
    string CreatedAt,
    bool CanAgree = false,
    bool IsRead = false,
    bool IsAction = false);

public sealed record FilteredContactGroup(string Group, IReadOnlyList<ContactItem> Members);

public sealed partial class EmojiCategoryViewModel(string categoryName, List<string> emojis) : ObservableObject
{
    public string CategoryName { get; } = categoryName;
    public ObservableCollection<string> Emojis { get; } = new(emojis);

    [ObservableProperty]
    public partial bool IsActive { get; set; } = false;
}
