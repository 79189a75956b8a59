/*
 * Gives typed read access to the claims of an ID token and keeps the parsed token alongside. Each
 * claim is looked up by name in the JSON root element on every access. Named properties cover the
 * standard string and numeric claims, and the generic accessors reach any other claim. ToProfile
 * copies a fixed set of claims into a UserProfile.
 */
using System.Text.Json;
using BeltaRen.Internal;

namespace BeltaRen;

/// <summary>Claims from a verified ID token.</summary>
public sealed class JwtClaims
{
    internal JwtClaims(JsonElement root, JwsToken token)
    {
        Root = root;
        Token = token;
    }

    public JsonElement Root { get; }
    public JwsToken Token { get; }

    public string? Issuer => Json.GetString(Root, "iss");
    public string? Subject => Json.GetString(Root, "sub");
    public string? Nonce => Json.GetString(Root, "nonce");
    public string? SessionId => Json.GetString(Root, "sid");
    public string? JwtId => Json.GetString(Root, "jti");
    public string? AuthorizedParty => Json.GetString(Root, "azp");
    public string? ClientId => Json.GetString(Root, "client_id");
    public string? Scope => Json.GetString(Root, "scope");
    public long? ExpiresAt => Json.GetInt64(Root, "exp");
    public long? IssuedAt => Json.GetInt64(Root, "iat");
    public long? NotBefore => Json.GetInt64(Root, "nbf");

    public IReadOnlyList<string> Audiences
    {
        get
        {
            if (!Root.TryGetProperty("aud", out var aud))
            {
                return Array.Empty<string>();
            }

            // A string aud becomes a single audience, and an array keeps only its string entries,
            // so ["a", 5, "b"] yields a and b. Any other kind yields none, and a new array is
            // built on each read.
            return aud.ValueKind switch
            {
                JsonValueKind.String => new[] { aud.GetString()! },
                JsonValueKind.Array => aud.EnumerateArray()
                    .Where(a => a.ValueKind == JsonValueKind.String)
                    .Select(a => a.GetString()!)
                    .ToArray(),
                _ => Array.Empty<string>(),
            };
        }
    }

    public string? GetString(string name) => Json.GetString(Root, name);
    public long? GetInt64(string name) => Json.GetInt64(Root, name);
    public bool TryGetProperty(string name, out JsonElement value) => Root.TryGetProperty(name, out value);

    /// <summary>
    /// A missing sub becomes an empty string, and a missing updated_at or profile_version becomes
    /// 0.
    /// </summary>
    internal UserProfile ToProfile() => new()
    {
        Sub = Subject ?? "",
        PreferredUsername = GetString("preferred_username"),
        Name = GetString("name"),
        Nickname = GetString("nickname"),
        Picture = GetString("picture"),
        UpdatedAt = GetInt64("updated_at") ?? 0,
        ProfileVersion = GetInt64("profile_version") ?? 0,
    };
}
