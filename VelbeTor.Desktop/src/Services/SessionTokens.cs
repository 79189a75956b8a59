namespace VelbeTor.Desktop.Services;

/// <summary>一次续期得到的凭据对。过期时间均为 UNIX 秒；RefreshExpiresAt 为 0 表示未知。</summary>
public sealed record SessionTokens(string AccessToken, long AccessExpiresAt, string? RefreshToken, long RefreshExpiresAt);
