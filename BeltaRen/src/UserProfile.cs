/*
 * Records that System.Text.Json fills from the userinfo response and from profile events, binding
 * snake_case JSON names to properties through JsonPropertyName attributes.
 */
using System.Text.Json.Serialization;

namespace BeltaRen;

/// <summary>OIDC <c>/userinfo</c> response (OpenID Connect Core 1.0 §5.3).</summary>
public sealed record UserProfile
{
    [JsonPropertyName("sub")] public string Sub { get; init; } = "";
    [JsonPropertyName("preferred_username")] public string? PreferredUsername { get; init; }
    [JsonPropertyName("name")] public string? Name { get; init; }
    [JsonPropertyName("nickname")] public string? Nickname { get; init; }
    [JsonPropertyName("picture")] public string? Picture { get; init; }
    /// <summary>
    /// Both numbers are non-nullable, so a missing field reads as 0, indistinguishable from an
    /// explicit zero.
    /// </summary>
    [JsonPropertyName("updated_at")] public long UpdatedAt { get; init; }
    [JsonPropertyName("profile_version")] public long ProfileVersion { get; init; }
    /// <summary>
    /// Nullable so that an absent field stays null rather than reading as false.
    /// </summary>
    [JsonPropertyName("totp_enabled")] public bool? TotpEnabled { get; init; }
}

public sealed record ProfileEvent
{
    [JsonPropertyName("id")] public string? Id { get; init; }
    [JsonPropertyName("seq")] public long Seq { get; init; }
    [JsonPropertyName("type")] public string Type { get; init; } = "";
    /// <summary>
    /// Null when the event carries no occurred_at.
    /// </summary>
    [JsonPropertyName("occurred_at")] public DateTimeOffset? OccurredAt { get; init; }
    [JsonPropertyName("data")] public ProfileEventData? Data { get; init; }
}
