/*
 * Holds authentication request and response bodies, an error shape, a download-link result and the
 * settings payload, all as plain serializable classes with defaults on string fields.
 */
using System.Text.Json.Serialization;

namespace VelbeTor.Desktop.Models;

/// <summary>
/// Member-less types for calls that send or return no fields; they serialize as an empty JSON
/// object.
/// </summary>
public sealed class EmptyRequest;

public sealed class EmptyResponse;

public sealed class ApiError
{
    public int? Code { get; set; }
    public string Message { get; set; } = "";
}

public class AuthRequest
{
    public string Device { get; set; } = "desktop";
    /// <summary>
    /// Defaults to the loopback address and device "desktop"; the class is not sealed, so other
    /// request types can derive from it.
    /// </summary>
    public string IpAddress { get; set; } = "127.0.0.1";
    public string FcmToken { get; set; } = "";
    public string ApnsId { get; set; } = "";
}

public sealed class AuthResponse
{
    public string AccessToken { get; set; } = "";
    public int ExpiresIn { get; set; }
    public string RefreshToken { get; set; } = "";
    public long RefreshExpiresIn { get; set; }
}

public sealed class RefreshTokenRequest
{
    /// <summary>
    /// Repeats AuthRequest's four fields and defaults rather than deriving from it, so a change to
    /// one is not picked up by the other.
    /// </summary>
    public string Device { get; set; } = "desktop";
    public string IpAddress { get; set; } = "127.0.0.1";
    public string FcmToken { get; set; } = "";
    public string ApnsId { get; set; } = "";
    public string RefreshToken { get; set; } = "";
}

public sealed class FileDownloadLinkResponse
{
    public string Url { get; set; } = "";
    public long ExpiryToken { get; set; }
}

public sealed class UserSettingResponse
{
    public UserInfo? UserInfo { get; set; }
    public string VerifyMode { get; set; } = "";
    public string BaseApiUrl { get; set; } = "";
    public string BaseWsUrl { get; set; } = "";
    public string BaseFileUrl { get; set; } = "";
    public SsoTokenInfo? SsoToken { get; set; }
    public List<MenuInfo>? MenuInfo { get; set; }
    public string? Seo { get; set; }
}
