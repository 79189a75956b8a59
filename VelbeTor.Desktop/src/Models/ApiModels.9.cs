/*
 * Plain data shapes for the HTTP API's request and response bodies: login and token refresh, file
 * download links, per-user appearance settings, single sign-on configuration and status, profile
 * edits and password change. Property names are lower-case and snake_case as they stand, so with
 * no naming policy they match the JSON keys one to one. Two classes have static factories that
 * build a complete fallback instance.
 */
using System.Text.Json.Serialization;

namespace VelbeTor.Desktop.Models;

/// <summary>
/// Marker types with no members, standing for a request or response that carries no fields.
/// </summary>
public sealed class EmptyRequest;
public sealed class EmptyResponse;

public sealed class ApiError
{
    public string code { get; init; } = "";
    public string message { get; init; } = "";
    public string detail { get; init; } = "";
}

public sealed class AuthRequest
{
    public string mobile { get; init; } = "";
    public string password { get; init; } = "";
}

public sealed class AuthResponse
{
    public AuthUserModel? user { get; init; }
    public AuthToken? token { get; init; }
}

public sealed class RefreshTokenRequest
{
    public string refresh_token { get; init; } = "";
}

public sealed class FileDownloadLinkRequest
{
    public string file_path { get; init; } = "";
}

public sealed class FileDownloadLinkResponse
{
    public string download_url { get; init; } = "";
}

public sealed class UserSettingResponse
{
    public int user_id { get; init; }
    /// <summary>
    /// These are settable, unlike user_id, so a loaded instance can be changed in place. theme_mode
    /// and minimize_on_close start at 1 even when the instance is not built by DefaultFor.
    /// </summary>
    public int theme_mode { get; set; } = 1;
    public string? theme_color { get; set; }
    public string? theme_bag_img { get; set; }
    public int theme_text_color { get; set; }
    public int theme_bubble_style { get; set; }
    public int minimize_on_close { get; set; } = 1;

    /// <summary>
    /// Builds the fallback settings for one user. It differs from a bare new instance only in
    /// user_id and theme_color: DefaultFor(7) gives user_id 7, theme_color "#f806f3", theme_mode 1,
    /// minimize_on_close 1, and 0 or null for everything else.
    /// </summary>
    public static UserSettingResponse DefaultFor(int userId)
    {
        return new UserSettingResponse
        {
            user_id = userId,
            theme_mode = 1,
            theme_color = "#f806f3",
            theme_bag_img = null,
            theme_text_color = 0,
            theme_bubble_style = 0,
            minimize_on_close = 1
        };
    }
}

public sealed class SsoConfigResponse
{
    public bool enabled { get; init; } = false;
    public string? webUrl { get; init; }

    public static SsoConfigResponse DefaultDisabled()
    {
        return new SsoConfigResponse { enabled = false, webUrl = null };
    }
}

public sealed class SsoTokenRequest
{
    public string token { get; init; } = "";
}

public sealed class SsoStatusResponse
{
    public int authenticated { get; init; }
    public AuthUserModel? user { get; init; }
}

public sealed class UserDetailUpdateRequest
{
    public string? nickname { get; init; }
    public string? avatar { get; init; }
}

public sealed class UserDetailResponse
{
    public int id { get; init; }
    public string? username { get; init; }
    public string nickname { get; init; } = "";
    public string? avatar { get; init; }
}

public sealed class PasswordUpdateRequest
{
    public string current_password { get; init; } = "";
    public string new_password { get; init; } = "";
    public string confirm_password { get; init; } = "";
}
