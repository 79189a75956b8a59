/*
 * Holds the token endpoint's response as an immutable record that System.Text.Json maps by
 * snake_case names, with issue and expiry times kept as absolute timestamps and two computed views
 * that are never serialized.
 */
using System.Text.Json.Serialization;

namespace BeltaRen;

/// <summary>Tokens returned from the token endpoint.</summary>
public sealed record TokenSet
{
    [JsonPropertyName("access_token")] public string AccessToken { get; init; } = "";
    [JsonPropertyName("token_type")] public string TokenType { get; init; } = "Bearer";
    [JsonPropertyName("refresh_token")] public string? RefreshToken { get; init; }
    [JsonPropertyName("id_token")] public string? IdToken { get; init; }
    [JsonPropertyName("scope")] public string? Scope { get; init; }
    /// <summary>When the access token was obtained (UTC).</summary>
    [JsonPropertyName("issued_at")] public DateTimeOffset IssuedAt { get; init; }
    /// <summary>When the access token expires (UTC).</summary>
    [JsonPropertyName("expires_at")] public DateTimeOffset ExpiresAt { get; init; }

    /// <summary>
    /// Only as good as the stored pair: with both timestamps unset it is zero, and it goes negative
    /// if ExpiresAt precedes IssuedAt.
    /// </summary>
    [JsonIgnore] public TimeSpan Lifetime => ExpiresAt - IssuedAt;
    /// <summary>
    /// A null Scope yields an empty collection, and repeated spaces add no blank entries, so
    /// "openid  profile" gives two scopes.
    /// </summary>
    [JsonIgnore] public IReadOnlyCollection<string> Scopes => (Scope ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Only type, scope and expiry are printed; the access, refresh and ID token strings are left
    /// out.
    /// </summary>
    public override string ToString() =>
        $"TokenSet {{ TokenType = {TokenType}, Scope = {Scope}, ExpiresAt = {ExpiresAt:O} }}";
}
