using System.Text.Json;

namespace BeltaRen;

/// <summary>
/// Validates OIDC Back-Channel Logout tokens.
/// </summary>
public sealed class BackchannelLogoutVerifier
{
    /// <summary>
    /// The event URI a valid logout token carries.
    /// </summary>
    private const string LogoutEvent = "http://schemas.openid.net/event/backchannel-logout";

    /// <summary>
    /// How long a seen <c>jti</c> is remembered to reject replays.
    /// </summary>
    private static readonly TimeSpan ReplayWindow = TimeSpan.FromMinutes(5);

    private readonly TokenValidator _validator;
    private readonly string _clientId;
    /// <summary>
    /// Maps each accepted jti to the time after which it may be forgotten. Comparison is ordinal,
    /// so jti values match only when identical.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTimeOffset> _seen = new(StringComparer.Ordinal);
    /// <summary>
    /// Unix seconds of the last sweep, read and set only through Interlocked. It starts at zero, so
    /// the first call always sweeps.
    /// </summary>
    private long _lastSweep;

    /// <summary>
    /// Initializes a new instance.
    /// </summary>
    /// <param name="validator">JWT validator with the provider's JWKS.</param>
    /// <param name="clientId">Expected logout token audience.</param>
    public BackchannelLogoutVerifier(TokenValidator validator, string clientId)
    {
        _validator = validator ?? throw new ArgumentNullException(nameof(validator));
        ArgumentException.ThrowIfNullOrEmpty(clientId);
        _clientId = clientId;
    }

    /// <summary>
    /// Initializes a verifier from an OIDC client.
    /// </summary>
    /// <param name="client">BeltaRen client.</param>
    public BackchannelLogoutVerifier(BeltaRenClient client)
        : this((client ?? throw new ArgumentNullException(nameof(client))).Validator, client.Options.ClientId)
    {
    }

    /// <summary>
    /// Validates a logout token and reports the session or subject to end.
    /// </summary>
    /// <param name="logoutToken">Token from the provider POST.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Logout target.</returns>
    public async Task<BackchannelLogoutRequest> ValidateAsync(string logoutToken, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(logoutToken))
        {
            throw new BeltaRenException("invalid_request", "Missing logout_token.");
        }

        // The signature is verified before any claim is read, so every check below works only on
        // claims from a verified token.
        var claims = await _validator
                .VerifySignatureAsync(logoutToken, "invalid_request", cancellationToken)
                .ConfigureAwait(false);

        if (claims.Token.Typ != "logout+jwt")
        {
            throw new BeltaRenException("invalid_request", "logout_token typ must be logout+jwt.");
        }

        _validator.CheckIssuer(claims, "invalid_request");

        if (!claims.Audiences.Contains(_clientId))
        {
            throw new BeltaRenException("invalid_request", "logout_token audience does not contain this client.");
        }

        var now = _validator.UtcNow;
        var nowSeconds = now.ToUnixTimeSeconds();
        // iat is required and may be at most 60 seconds ahead of now: with now at 1000, iat 1060
        // passes and 1061 fails.
        if (claims.IssuedAt is not { } issuedAt || issuedAt > nowSeconds + 60)
        {
            throw new BeltaRenException("invalid_request", "logout_token iat is missing or in the future.");
        }

        // exp is optional. When present, the token fails once now minus the clock skew reaches it:
        // with a 30 second skew and exp 1000, now 1029 passes and 1030 fails.
        if (claims.ExpiresAt is { } expiresAt && nowSeconds - (long)_validator.ClockSkew.TotalSeconds >= expiresAt)
        {
            throw new BeltaRenException("invalid_request", "logout_token expired.");
        }

        // The logout event member must itself be an object, and an empty object is enough.
        if (!claims.TryGetProperty("events", out var events) || events.ValueKind != JsonValueKind.Object ||
            !events.TryGetProperty(LogoutEvent, out var evt) || evt.ValueKind != JsonValueKind.Object)
        {
            throw new BeltaRenException("invalid_request", "logout_token has no back-channel logout event.");
        }

        if (claims.Subject is null && claims.SessionId is null)
        {
            throw new BeltaRenException("invalid_request", "logout_token needs sub or sid.");
        }

        if (claims.TryGetProperty("nonce", out _))
        {
            throw new BeltaRenException("invalid_request", "logout_token must not contain a nonce.");
        }

        var jti = claims.JwtId;
        if (string.IsNullOrEmpty(jti))
        {
            throw new BeltaRenException("invalid_request", "logout_token has no jti.");
        }

        // TryAdd is atomic, so when two concurrent requests carry the same jti, only one gets
        // through.
        Sweep(now);
        if (!_seen.TryAdd(jti, now + ReplayWindow))
        {
            throw new BeltaRenException("invalid_request", "logout_token was already used.");
        }

        return new BackchannelLogoutRequest(claims.Subject, claims.SessionId, jti, claims);
    }

    /// <summary>
    /// Removes expired replay-cache entries without sweeping on every request.
    /// </summary>
    /// <param name="now">Current time.</param>
    private void Sweep(DateTimeOffset now)
    {
        // Sweeps at most once every 30 seconds. When threads race, only the one whose
        // compare-exchange succeeds sweeps, and the rest return.
        var last = Interlocked.Read(ref _lastSweep);
        if (now.ToUnixTimeSeconds() - last < 30 || Interlocked.CompareExchange(ref _lastSweep, now.ToUnixTimeSeconds(), last) != last)
        {
            return;
        }

        // Removing entries while enumerating a ConcurrentDictionary does not throw, but entries
        // added in the meantime may or may not be visited.
        foreach (var item in _seen)
        {
            if (item.Value < now)
            {
                _seen.TryRemove(item.Key, out _);
            }
        }
    }
}

/// <summary>
/// A validated Back-Channel Logout target.
/// </summary>
/// <param name="Subject">Subject to log out, if present.</param>
/// <param name="SessionId">Session to log out, if present.</param>
/// <param name="JwtId">Logout token identifier.</param>
/// <param name="Claims">Decoded logout token.</param>
public sealed record BackchannelLogoutRequest(string? Subject, string? SessionId, string JwtId, JwtClaims Claims);
