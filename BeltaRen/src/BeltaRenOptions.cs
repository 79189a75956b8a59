using System;
using System.Net.Http;
using System.Threading;
using BeltaRen.Internal;

namespace BeltaRen;

/// <summary>Configuration for <see cref="BeltaRenClient"/>.</summary>
public sealed class BeltaRenOptions
{
    /// <summary>Production BeltaRen issuer URL, exposed for callers that want an explicit production options value.</summary>
    public const string ProductionIssuer = "https://sso.issuer.example";

    /// <summary>The issuer base URL (no trailing slash), e.g. <c>https://sso.issuer.example</c>.</summary>
    public string Issuer { get; set; } = ProductionIssuer;

    /// <summary>The OAuth client identifier.</summary>
    public string ClientId { get; set; } = "";

    /// <summary>
    /// Optional client secret. When set, DPoP is off unless <see cref="UseDPoP"/> turns it on.
    /// </summary>
    public string? ClientSecret { get; set; }

    /// <summary>
    /// Scopes requested. Default: <c>openid profile offline_access</c>. <c>offline_access</c> is what requests a refresh
    /// token; drop it for a session-only (non-renewable) sign-in.
    /// </summary>
    public string Scope { get; set; } = "openid profile offline_access";

    /// <summary>
    /// Sender-constrain tokens with DPoP (RFC 9449). Null (default) = on exactly for a public client (no secret).
    /// </summary>
    public bool? UseDPoP { get; set; }

    /// <summary>Where tokens are persisted.</summary>
    public ITokenStore? TokenStore { get; set; }

    /// <summary>The lock taken around token refreshes; <c>null</c> leaves the choice to the client.</summary>
    public IRefreshLock? RefreshLock { get; set; }

    /// <summary>If a resolved access token has passed this fraction of its lifetime it is refreshed first. Default <c>0.75</c>.</summary>
    public double RefreshThreshold { get; set; } = 0.75;

    /// <summary>Refresh automatically on demand; turn off to manage tokens yourself. Default <c>true</c>.</summary>
    public bool AutoRefresh { get; set; } = true;

    /// <summary>Tolerated local-clock skew when judging expiry. Default 60s.</summary>
    public TimeSpan ClockSkew { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>Per-request HTTP timeout. Default 30s.</summary>
    public TimeSpan HttpTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Optional custom handler for the internal <see cref="System.Net.Http.HttpClient"/> (proxies, custom TLS, tests).</summary>
    public HttpMessageHandler? HttpHandler { get; set; }

    /// <summary>
    /// Synchronization context used for raising events.
    /// </summary>
    public SynchronizationContext? EventContext { get; set; }

    /// <summary>The time source. Default <see cref="TimeProvider.System"/>.</summary>
    public TimeProvider TimeProvider { get; set; } = TimeProvider.System;

    /// <summary>Receives diagnostics.</summary>
    public Action<BeltaRenLogLevel, string>? Logger { get; set; }

    /// <summary>
    /// An explicit UseDPoP always wins. Otherwise DPoP is on only when ClientSecret is null or
    /// empty, so a secret of "" still counts as a public client.
    /// </summary>
    internal bool DPoPEnabled => UseDPoP ?? string.IsNullOrEmpty(ClientSecret);

    /// <summary>
    /// Throws on the first invalid setting. ClockSkew, Scope and the other settings are not checked
    /// here.
    /// </summary>
    internal void Validate()
    {
        // Whitespace-only identifiers are rejected as well as empty ones.
        if (string.IsNullOrWhiteSpace(ClientId))
        {
            throw new ArgumentException("ClientId is required.", nameof(ClientId));
        }

        // The result is discarded; only whether this call throws for the configured issuer matters
        // here.
        DiscoveryCache.NormalizeIssuer(Issuer);

        // Both bounds are exclusive. With 0.75 and a one-hour token, refresh is due after 45
        // minutes.
        if (RefreshThreshold is <= 0 or >= 1)
        {
            throw new ArgumentOutOfRangeException(nameof(RefreshThreshold), "Must be between 0 and 1.");
        }

        // Zero and negative timeouts are rejected; any positive span is accepted.
        if (HttpTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(HttpTimeout));
        }
    }
}
