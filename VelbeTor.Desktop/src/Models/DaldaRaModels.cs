/*
 * Holds the data the desktop client saves locally: the last token pair with its save time for
 * restoring a login, and app settings with recent instances, accounts, avatars and sessions.
 */
using System.Text.Json.Serialization;

namespace VelbeTor.Desktop.Models;

/// <summary>本地已保存会话（用于启动恢复登录）。</summary>
public sealed class StoredSession
{
    [JsonPropertyName("access_token")]
    public string AccessToken { get; set; } = "";

    [JsonPropertyName("refresh_token")]
    public string RefreshToken { get; set; } = "";

    /// <summary>
    /// Reads as DateTime.MinValue when the stored JSON lacks it.
    /// </summary>
    [JsonPropertyName("saved_at")]
    public DateTime SavedAt { get; set; }
}

/// <summary>本地应用设置。</summary>
public sealed class AppSettings
{
    [JsonPropertyName("recent_instances")]
    public List<string> RecentInstances { get; set; } = [];

    /// <summary>曾登录过的账号名（快速登录列表）。</summary>
    [JsonPropertyName("recent_accounts")]
    public List<string> RecentAccounts { get; set; } = [];

    /// <summary>账号名 → 头像 URL 映射。</summary>
    [JsonPropertyName("previous_account_avatars")]
    public Dictionary<string, string> PreviousAccountAvatars { get; set; } = [];

    /// <summary>账号名 → 历史会话。</summary>
    [JsonPropertyName("previous_sessions")]
    public Dictionary<string, string> PreviousSessions { get; set; } = [];
}
