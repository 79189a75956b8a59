// Stands in for the DaldaRa chat server's Moon account sign-in (api/v1/auth/sso/*, which can't be had
// here): its config, the exchange of a Moon access token for a chat session and the binding of a Moon
// account to a chat user. The Moon access token is checked with the key of the Moon stand-in in this
// process (MoonServer).
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DaldaRaServer;

record SsoTokenReq(string? AccessToken);

/// <summary>Who a valid Moon access token speaks for.</summary>
sealed record MoonClaims(string Sub, string Username, string Name);

public sealed partial class MoonServer
{
    /// <summary>RFC 9068 check of an access token this service issued: typ at+jwt, ES256 with this
    /// key, iss, aud (the app's client id) and exp. Null when any of them fails.</summary>
    internal MoonClaims? ValidateAccessToken(string token)
    {
        var parts = token.Split('.');
        if (parts.Length != 3) return null;
        try
        {
            using var header = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[0]));
            using var payload = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));
            JsonElement h = header.RootElement, p = payload.RootElement;
            bool signed;
            lock (_gate)
                signed = _key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Base64Url.DecodeFromChars(parts[2]),
                    HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            if (!signed || h.GetProperty("typ").GetString() != "at+jwt" || h.GetProperty("alg").GetString() != "ES256"
                || h.GetProperty("kid").GetString() != _kid || p.GetProperty("iss").GetString() != Issuer
                || p.GetProperty("aud").GetString() != ClientId || p.GetProperty("exp").GetInt64() <= Now.ToUnixTimeSeconds())
                return null;
            return new MoonClaims(p.GetProperty("sub").GetString()!, p.GetProperty("preferred_username").GetString()!,
                p.GetProperty("name").GetString()!);
        }
        catch (Exception e) when (e is JsonException or FormatException or KeyNotFoundException or InvalidOperationException or CryptographicException)
        {
            return null;
        }
    }
}

public sealed partial class Store
{
    /// <summary>Moon subject → the chat user it signs in as.</summary>
    readonly Dictionary<string, int> MoonLinks = [];

    /// <summary>The sso/* endpoints; <paramref name="moon"/> null = Moon sign-in off (local login and
    /// registration only).</summary>
    internal void MapSso(Api api, MoonServer? moon)
    {
        api.App.MapGet("/api/v1/auth/sso/config", ctx => api.Run(ctx, true, _ => new
        {
            Enabled = moon != null, Issuer = moon?.Issuer ?? "", AppClientId = moon?.ClientId ?? "",
            LocalLoginAllowed = true, LocalRegisterAllowed = true, AccountUrl = "",
        }));

        api.Post<object>("auth/sso/status", (uid, _) => new { Enabled = moon != null, Bound = MoonLinks.ContainsValue(uid), AccountUrl = "" });

        MoonClaims Check(SsoTokenReq r) =>
            moon == null ? throw NotFound("未启用 Moon 账号登录")
            : moon.ValidateAccessToken(r.AccessToken ?? "") ?? throw new ApiError(401, "Moon 账号登录已失效，请重新登录");

        // The chat user bound to the subject; the first sign-in creates one named after the Moon
        // account (with a number added while the name is taken). It has no local password.
        api.Post<SsoTokenReq>("auth/sso/exchange", (_, r) =>
        {
            var claims = Check(r);
            if (!MoonLinks.TryGetValue(claims.Sub, out var uid))
            {
                var name = claims.Username;
                for (int n = 2; Users.Values.Any(x => x.Mobile.Equals(name, StringComparison.OrdinalIgnoreCase)); n++)
                    name = claims.Username + n;
                var u = new User { Id = _nextUser++, Mobile = name, Nickname = claims.Name };
                Users[u.Id] = u;
                MoonLinks[claims.Sub] = uid = u.Id;
            }
            return IssueTokens(uid);
        }, anonymous: true);

        api.Post<SsoTokenReq>("auth/sso/bind", (uid, r) =>
        {
            var claims = Check(r);
            if (MoonLinks.TryGetValue(claims.Sub, out var other) && other != uid) throw new ApiError(409, "该 Moon 账号已绑定其他用户");
            MoonLinks[claims.Sub] = uid;
            return Api.Empty;
        });
    }
}
