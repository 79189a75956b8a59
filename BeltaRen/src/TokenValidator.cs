/*
 * Validates signed JWTs against one issuer. VerifySignatureAsync parses the compact token, rejects
 * unsupported algorithms and any crit header, fetches the key matching kid and alg from the JWKS
 * cache and checks the signature. ValidateIdTokenAsync and ValidateAccessTokenAsync both start
 * with that call and then apply their own claim rules through the shared CheckIssuer and
 * CheckTimes. Those rely on the issuer fixed at construction and on the injected TimeProvider, and
 * every failure surfaces as a BeltaRenException carrying the error code the caller chose.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace BeltaRen;

/// <summary>
/// ID token / access token validation per OpenID Connect Core 3.1.3.7 and
/// RFC 9068.
/// </summary>
public sealed class TokenValidator
{
    private readonly JwksCache _jwks;
    private readonly string _issuer;
    private readonly TimeProvider _time;

    public TokenValidator(JwksCache jwks, string issuer, TimeProvider? timeProvider = null, TimeSpan? clockSkew = null)
    {
        _jwks = jwks ?? throw new ArgumentNullException(nameof(jwks));
        // CheckIssuer compares this stored value ordinally with the token's iss after trimming
        // trailing slashes from iss.
        _issuer = DiscoveryCache.NormalizeIssuer(issuer);
        _time = timeProvider ?? TimeProvider.System;
        // CheckTimes uses this as whole seconds, so any fractional part of a custom skew is
        // dropped.
        ClockSkew = clockSkew ?? TimeSpan.FromSeconds(60);
    }

    public TimeSpan ClockSkew { get; }

    /// <summary>Verifies the JWS signature against the issuer's JWKS and returns the parsed claims.</summary>
    public async Task<JwtClaims> VerifySignatureAsync(string jwt, string errorCode = "invalid_token", CancellationToken cancellationToken = default)
    {
        JwsToken token;
        try
        {
            token = JwsToken.Parse(jwt);
        }
        catch (BeltaRenException e)
        {
            // Parser failures are rethrown under the caller's error code, such as
            // invalid_id_token, keeping the parser's description and the original exception.
            throw new BeltaRenException(errorCode, e.ErrorDescription, innerException: e);
        }

        if (!JwsVerifier.SupportedAlgorithms.Contains(token.Alg))
            throw new BeltaRenException(errorCode, "Unsupported or missing signing algorithm.");

        // The header is rejected whenever crit is present, whatever it lists.
        if (token.Header.TryGetProperty("crit", out _))
            throw new BeltaRenException(errorCode, "Unsupported critical header.");

        var key = await _jwks.GetKeyAsync(token.Kid, token.Alg, cancellationToken).ConfigureAwait(false)
            ?? throw new BeltaRenException(errorCode, "No matching signing key in JWKS.");

        if (!JwsVerifier.Verify(token, key))
            throw new BeltaRenException(errorCode, "Signature verification failed.");

        return new JwtClaims(token.Payload, token);
    }

    /// <summary>Full ID-token validation (signature, iss, aud, exp, nonce, at_hash).</summary>
    public async Task<JwtClaims> ValidateIdTokenAsync(
        string idToken, string clientId,
        string? expectedNonce = null, string? accessToken = null,
        CancellationToken cancellationToken = default)
    {
        var claims = await VerifySignatureAsync(idToken, "invalid_id_token", cancellationToken).ConfigureAwait(false);
        CheckIssuer(claims, "invalid_id_token");

        var audiences = claims.Audiences;
        if (!audiences.Contains(clientId))
            throw new BeltaRenException("invalid_id_token", "ID token audience does not contain this client.");
        // With a single audience azp is not checked; with several, azp must equal clientId
        // exactly.
        if (audiences.Count > 1 && claims.AuthorizedParty != clientId)
            throw new BeltaRenException("invalid_id_token", "ID token azp does not match this client.");

        CheckTimes(claims, "invalid_id_token", requireExp: true);
        if (claims.IssuedAt is null)
            throw new BeltaRenException("invalid_id_token", "ID token has no iat.");

        // Nonce is enforced only when the caller passes one, and a token without a nonce then
        // fails because FixedEquals returns false on null.
        if (expectedNonce is not null && !FixedEquals(claims.Nonce, expectedNonce))
            throw new BeltaRenException("invalid_id_token", "ID token nonce mismatch.");

        // Check at_hash whenever both it and the access token are present.
        var atHash = claims.GetString("at_hash");
        if (atHash is not null && accessToken is not null)
        {
            // The digest follows the token's alg, and the left half of it is base64url-encoded:
            // SHA-256 gives 32 bytes, of which the first 16 are encoded.
            var hash = HashData(JwsVerifier.HashFor(claims.Token.Alg), System.Text.Encoding.ASCII.GetBytes(accessToken));
            var expected = BeltaRen.Internal.Base64Url.Encode(hash.AsSpan(0, hash.Length / 2));
            if (!FixedEquals(atHash, expected))
                throw new BeltaRenException("invalid_id_token", "ID token at_hash mismatch.");
        }

        return claims;
    }

    /// <summary>Validates an RFC 9068 JWT access token: typ + iss + aud + exp + signature.</summary>
    public async Task<JwtClaims> ValidateAccessTokenAsync(string accessToken, string expectedAudience, CancellationToken cancellationToken = default)
    {
        var claims = await VerifySignatureAsync(accessToken, "invalid_token", cancellationToken).ConfigureAwait(false);

        var typ = claims.Token.Typ;
        // The typ header is compared case-insensitively, and a missing typ fails both comparisons.
        if (!string.Equals(typ, "at+jwt", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(typ, "application/at+jwt", StringComparison.OrdinalIgnoreCase))
            throw new BeltaRenException("invalid_token", "Token is not an access token (typ).");

        CheckIssuer(claims, "invalid_token");
        CheckTimes(claims, "invalid_token", requireExp: true);

        // Unlike ID tokens, no azp rule applies here, so extra audiences are accepted as long as
        // one matches.
        if (!claims.Audiences.Contains(expectedAudience))
            throw new BeltaRenException("invalid_token", "Access token audience mismatch.");

        return claims;
    }

    internal void CheckIssuer(JwtClaims claims, string code)
    {
        if (claims.Issuer is null || claims.Issuer.TrimEnd('/') != _issuer)
            throw new BeltaRenException(code, "Issuer mismatch.");
    }

    internal void CheckTimes(JwtClaims claims, string code, bool requireExp)
    {
        var now = _time.GetUtcNow().ToUnixTimeSeconds();
        var skew = (long)ClockSkew.TotalSeconds;
        if (claims.ExpiresAt is not { } exp)
        {
            if (requireExp) throw new BeltaRenException(code, "Token has no exp.");
        }
        else
        {
            // With exp 1000 and skew 60, now 1059 passes (999 < 1000) and now 1060 fails, so a
            // token lasts up to skew seconds past exp.
            if (now - skew >= exp) throw new BeltaRenException(code, "Token expired.");
        }
        // iat and nbf may lie up to skew seconds ahead: with now 1000, iat 1060 passes and 1061
        // fails.
        if (claims.IssuedAt is { } iat && iat > now + skew) throw new BeltaRenException(code, "Token issued in the future.");
        if (claims.NotBefore is { } nbf && nbf > now + skew) throw new BeltaRenException(code, "Token not yet valid.");
    }

    internal DateTimeOffset UtcNow => _time.GetUtcNow();

    /// <summary>
    /// Only SHA-384 and SHA-512 are mapped explicitly; every other name, including unknown ones,
    /// falls back to SHA-256.
    /// </summary>
    private static byte[] HashData(HashAlgorithmName name, byte[] data) =>
        name == HashAlgorithmName.SHA384 ? SHA384.HashData(data) :
        name == HashAlgorithmName.SHA512 ? SHA512.HashData(data) :
        SHA256.HashData(data);

    /// <summary>
    /// The UTF-8 bytes are compared in time that does not depend on where they first differ.
    /// Strings of different byte length, or either one null, compare as unequal.
    /// </summary>
    internal static bool FixedEquals(string? a, string? b) =>
        a is not null && b is not null && CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.UTF8.GetBytes(a), System.Text.Encoding.UTF8.GetBytes(b));
}
