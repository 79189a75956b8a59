/*
 * Holds the payloads for user profiles, single sign-on and password changes, plus a shared empty
 * settings value.
 */
using System.Text.Json.Serialization;

namespace VelbeTor.Desktop.Models;

/// <summary>
/// Has no JsonPropertyName attributes, so its keys depend on the serializer's naming options.
/// </summary>
public sealed record UserSettingResponse(
    string Avatar,
    string Nickname,
    int Gender,
    string Motto,
    string Mobile,
    bool FriendVerifyEnabled,
    string UserCode,
    string LoginAccount)
{
    /// <summary>
    /// One shared instance with empty strings, zero gender and friend verification off. Sharing it
    /// is fine because records are immutable, and with-expressions copy it rather than change it.
    /// </summary>
    public static UserSettingResponse Empty { get; } = new(
        string.Empty,
        string.Empty,
        0,
        string.Empty,
        string.Empty,
        false,
        string.Empty,
        string.Empty);
}

public sealed record SsoConfigResponse(
    [property: JsonPropertyName("sso_id")] string SsoId,
    [property: JsonPropertyName("sso_name")] string SsoName);

public sealed record SsoTokenRequest([property: JsonPropertyName("token")] string Token);

public sealed record SsoStatusResponse(
    [property: JsonPropertyName("can_create_account")] bool CanCreateAccount,
    [property: JsonPropertyName("sso_id")] string SsoId);

/// <summary>
/// Uses a personal_signature key where the contact records use a motto key.
/// </summary>
public sealed record UserDetailUpdateRequest(
    [property: JsonPropertyName("nickname")] string Nickname,
    [property: JsonPropertyName("avatar")] string Avatar,
    [property: JsonPropertyName("gender")] int Gender,
    [property: JsonPropertyName("personal_signature")] string PersonalSignature);

public sealed record UserDetailResponse(
    [property: JsonPropertyName("user_code")] string UserCode,
    [property: JsonPropertyName("nickname")] string Nickname,
    [property: JsonPropertyName("avatar")] string Avatar,
    [property: JsonPropertyName("gender")] int Gender,
    [property: JsonPropertyName("personal_signature")] string PersonalSignature);

/// <summary>
/// Only the password and its confirmation are sent; the record has no field for a current password.
/// </summary>
public sealed record PasswordUpdateRequest(
    [property: JsonPropertyName("password")] string Password,
    [property: JsonPropertyName("confirm_new_password")] string ConfirmNewPassword);
