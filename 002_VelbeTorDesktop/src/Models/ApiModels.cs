using System.Text.Json.Serialization;

namespace VelbeTor.Desktop.Models;

public sealed class EmptyRequest
{
    /// <summary>
    /// One shared instance serves every call without a body. It has no members that could change.
    /// </summary>
    public static readonly EmptyRequest Instance = new();
}

/// <summary>
/// It has no members, so any JSON object deserializes into it.
/// </summary>
public sealed class EmptyResponse;

public sealed class ApiError
{
    public int Code { get; set; }

    public string? Message { get; set; }
}

public sealed class AuthRequest
{
    public string Mobile { get; set; } = "";

    public string Password { get; set; } = "";

    /// <summary>
    /// This is sent as "web" unless it is set.
    /// </summary>
    public string Platform { get; set; } = "web";

    /// <summary>
    /// When null, the field is left out of the JSON body rather than sent as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Nickname { get; set; }
}

public sealed class AuthResponse
{
    public string Type { get; set; } = "";

    public string AccessToken { get; set; } = "";

    public int ExpiresIn { get; set; }

    /// <summary>
    /// Unlike AccessToken, this is nullable, so a missing refresh token reads as null rather than
    /// "".
    /// </summary>
    public string? RefreshToken { get; set; }

    public int RefreshExpiresIn { get; set; }
}

public sealed class RefreshTokenRequest
{
    public string RefreshToken { get; set; } = "";
}

public sealed class SsoConfigResponse
{
    public bool Enabled { get; set; }

    public string Issuer { get; set; } = "";

    public string AppClientId { get; set; } = "";

    /// <summary>客户端是否仍展示本地登录。</summary>
    public bool LocalLoginAllowed { get; set; } = true;

    /// <summary>
    /// Like LocalLoginAllowed, this stays true when the server omits the field, because
    /// System.Text.Json keeps the initializer value for absent properties.
    /// </summary>
    public bool LocalRegisterAllowed { get; set; } = true;

    public string AccountUrl { get; set; } = "";
}

public sealed class SsoTokenRequest
{
    public string AccessToken { get; set; } = "";
}

public sealed class SsoStatusResponse
{
    public bool Enabled { get; set; }

    public bool Bound { get; set; }

    public string AccountUrl { get; set; } = "";
}

public sealed class UserInfo
{
    public int Uid { get; set; }

    public string Nickname { get; set; } = "";

    public string Avatar { get; set; } = "";

    public int Gender { get; set; }

    public string Motto { get; set; } = "";

    public string Mobile { get; set; } = "";
}

public sealed class UserSettingResponse
{
    /// <summary>
    /// This starts as an empty UserInfo, so it is not null when the field is absent.
    /// </summary>
    public UserInfo UserInfo { get; set; } = new();
}

public sealed class UserDetailUpdateRequest
{
    public int Gender { get; set; }

    public string Avatar { get; set; } = "";

    public string Nickname { get; set; } = "";

    public string Motto { get; set; } = "";

    public string Birthday { get; set; } = "";
}

public sealed class UserDetailResponse
{
    public int Id { get; set; }

    public int Gender { get; set; }

    public string Mobile { get; set; } = "";

    public string Nickname { get; set; } = "";

    public string Avatar { get; set; } = "";

    public string Motto { get; set; } = "";

    public string Birthday { get; set; } = "";
}

public sealed class PasswordUpdateRequest
{
    public string OldPassword { get; set; } = "";

    public string NewPassword { get; set; } = "";
}

public sealed class TalkSessionItem
{
    public int Id { get; set; }

    public int TalkMode { get; set; }

    public int ToFromId { get; set; }

    public int IsTop { get; set; }

    public int IsDisturb { get; set; }

    public int IsOnline { get; set; }

    public int IsRobot { get; set; }

    public int UnreadNum { get; set; }

    public string Name { get; set; } = "";

    public string Avatar { get; set; } = "";

    public string Remark { get; set; } = "";

    public string MsgText { get; set; } = "";

    public string UpdatedAt { get; set; } = "";
}

public sealed class TalkSessionListResponse
{
    public List<TalkSessionItem> Items { get; set; } = [];
}

public sealed class TalkTarget
{
    public int TalkMode { get; set; }

    public int ToFromId { get; set; }
}

public sealed class TalkSessionActionRequest
{
    public int TalkMode { get; set; }

    public int ToFromId { get; set; }

    public int Action { get; set; }
}

/// <summary>按会话拉聊天记录；传 CursorToken 时按业务键分页，旧客户端继续使用 Cursor。</summary>
public sealed class MessageRecordsRequest
{
    public int TalkMode { get; set; }

    public int ToFromId { get; set; }

    public int Cursor { get; set; }

    /// <summary>
    /// When null, the property is left out, so only Cursor reaches the server.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CursorToken { get; set; }

    public int Limit { get; set; }
}
