using System.Text.Json;
using System.Text.Json.Serialization;

namespace BeltaRen;

// --------------------------------------------------------------- models

/// <summary>
/// Own-profile event data (<c>session.profile_updated</c>), per
/// profile-management-spec.
/// 
/// WHY no email field: email is a personal-data scope (<c>email</c>) and must never
/// be placed on an event stream.
/// 
/// Like <see cref="SessionEventData"/>, deserialized from the envelope's raw
/// <c>data</c> element: unknown future fields are ignored and missing ones default.
/// </summary>
public sealed record ProfileEventData
{
    /// <summary>Subject id of the profile owner.</summary>
    [JsonPropertyName("sub")] public string? Sub { get; init; }
    /// <summary>The "active" / "banned" principal status that drives session termination.</summary>
    [JsonPropertyName("status")] public string? Status { get; init; }
    /// <summary>Login identifier — the OIDC <c>preferred_username</c>.</summary>
    [JsonPropertyName("preferred_username")] public string? PreferredUsername { get; init; }
    /// <summary>Display name — the OIDC <c>name</c>.</summary>
    [JsonPropertyName("name")] public string? Name { get; init; }
    /// <summary>Public nickname.</summary>
    [JsonPropertyName("nickname")] public string? Nickname { get; init; }
    /// <summary>Avatar URL.</summary>
    [JsonPropertyName("picture")] public string? Picture { get; init; }
    /// <summary>Monotonic version (OCC token and replay-ordering anchor).</summary>
    [JsonPropertyName("profile_version")] public long ProfileVersion { get; init; }
    /// <summary>Epoch milliseconds of the profile change.</summary>
    [JsonPropertyName("updated_at")] public long UpdatedAt { get; init; }
    /// <summary>Stable field identifiers (never raw column names) that changed.</summary>
    [JsonPropertyName("changed")] public IReadOnlyList<string>? Changed { get; init; }
}

/// <summary>
/// Borrower-settable profile fields for a partial <c>PATCH /me/profile</c> write, per
/// profile-management-spec. Only the writable <c>username</c> and <c>display_name</c>
/// fields are carried: immutable identifiers and version bookkeeping fields are not
/// exposed here.
/// 
/// <see cref="IfMatchVersion"/> is the optimistic-concurrency version carried in the
/// mandatory <c>If-Match</c> header — it is a request header, never a body field
/// (<c>[JsonIgnore]</c>).
/// </summary>
public sealed record ProfileUpdate
{
    /// <summary>New login identifier (IdaaS resource <c>username</c>); omitted from the body when null.</summary>
    [JsonPropertyName("username"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Username { get; init; }

    /// <summary>New display name (OIDC <c>name</c>); omitted from the body when null.</summary>
    [JsonPropertyName("display_name"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DisplayName { get; init; }

    /// <summary>
    /// Version carried as the <c>If-Match</c> header; never serialized into the body.
    /// </summary>
    [JsonIgnore]
    public long? IfMatchVersion { get; init; }
}

/// <summary>
/// The unauthenticated <c>GET /v1/registration</c> result, per
/// account-registration-spec: whether <b>self-registration</b> is open
/// (<c>registration_open</c>), the minimum password length (<c>password_min_length</c>), the
/// effective username pattern (<c>username_pattern</c>), and an opaque
/// <c>client_registration</c> object.
/// 
/// WHY the raw JSON element: <c>client_registration</c> is passed straight through and its
/// shape is owned by the server.
/// </summary>
public sealed record RegistrationInfo
{
    /// <summary>Whether self-registration is open.</summary>
    [JsonPropertyName("registration_open")] public bool RegistrationOpen { get; init; }
    /// <summary>Minimum password length.</summary>
    [JsonPropertyName("password_min_length")] public int PasswordMinLength { get; init; }
    /// <summary>Effective username pattern.</summary>
    [JsonPropertyName("username_pattern")] public string? UsernamePattern { get; init; }
    /// <summary>
    /// Opaque registration metadata, passed through untouched.
    /// </summary>
    [JsonPropertyName("client_registration")] public JsonElement? ClientRegistration { get; init; }
}

/// <summary>
/// Input for <see cref="BeltaRenClient.RegisterAsync"/>: the native sign-up body
/// (<c>username</c>, <c>password</c>, optional <c>display_name</c>) plus the optional
/// <c>space</c> route — the OAuth <c>scope</c> whose space's <b>self-registration</b> policy
/// gates the request. The two are placed in DIFFERENT request locations (<c>space</c> in the
/// URL query, the rest in the body).
/// </summary>
/// <param name="Username">Full borrower login identifier.</param>
/// <param name="Password">Plaintext password.</param>
/// <param name="DisplayName">Optional display name.</param>
/// <param name="Scope">Optional OAuth scope route; null routes to the default space.</param>
public sealed record NativeRegistration(string Username, string Password, string? DisplayName = null, string? Scope = null);

/// <summary>
/// The verifier-bearing challenge carried by the <see cref="OtpRequiredException"/> that
/// <see cref="BeltaRenClient.LoginWithPasswordAsync"/> throws — a native OTP challenge. The
/// opaque <see cref="AuthSession"/> plus the OTP is what is needed to complete the grant via
/// <see cref="BeltaRenClient.SubmitOtpAsync"/>; this SDK's PKCE verifier never leaves
/// the device.
/// </summary>
public sealed class OtpChallenge
{
    /// <summary>
    /// The constructor is internal, so only the SDK creates challenges, always pairing an auth
    /// session with its own verifier.
    /// </summary>
    internal OtpChallenge(string authSession, string codeVerifier, string? scope)
    {
        AuthSession = authSession;
        CodeVerifier = codeVerifier;
        Scope = scope;
    }

    /// <summary>The opaque auth session to forward to the BFF verify endpoint.</summary>
    public string AuthSession { get; }

    /// <summary>
    /// The effective OAuth scope: the caller's requested <c>scope</c>, or —
    /// when none was requested — the borrower's provisioned default. BFF submits the
    /// OTP through the matching space route.
    /// </summary>
    public string? Scope { get; }

    /// <summary>
    /// The verifier is internal so that callers never see it. Only the derived challenge and the
    /// auth session travel.
    /// </summary>
    internal string CodeVerifier { get; }

    /// <summary>The S256 <c>code_challenge</c> for this PKCE pair.</summary>
    internal string CodeChallenge => Pkce.ComputeChallenge(CodeVerifier);
}

/// <summary>
/// A browser-bound OIDC authorization: a caller's full
/// <c>/authorize</c> URL (open it in the user's browser/WebView), the <c>redirect_uri</c>
/// that produced it, the <c>state</c>/<c>nonce</c> to validate on return, and the PKCE
/// <see cref="CodeVerifier"/> used at the token exchange.
/// </summary>
public sealed class AuthorizationRequest
{
    /// <summary>
    /// The constructor is internal, so only the SDK builds these. State, nonce and verifier are
    /// fixed at creation and cannot be changed by callers.
    /// </summary>
    internal AuthorizationRequest(Uri url, string redirectUri, string state, string nonce, string codeVerifier, string? scope)
    {
        Url = url;
        RedirectUri = redirectUri;
        State = state;
        Nonce = nonce;
        CodeVerifier = codeVerifier;
        Scope = scope;
    }

    /// <summary>Open this in the user's browser.</summary>
    public Uri Url { get; }
    /// <summary>Exact redirect URI; validated against the allow-list.</summary>
    public string RedirectUri { get; }
    /// <summary>CSRF token; compare to the <c>state</c> returned on the redirect.</summary>
    public string State { get; }
    /// <summary>Nonce for OIDC id_token binding.</summary>
    public string Nonce { get; }
    /// <summary>Requested scope; determines the space and token audience.</summary>
    public string? Scope { get; }
    /// <summary>PKCE verifier to relay at the token exchange.</summary>
    internal string CodeVerifier { get; }
}

/// <summary>
/// Optional OIDC parameters forwarded to the Gateway authorize URL. Null properties
/// are omitted.
/// </summary>
public sealed record AuthorizationOptions
{
    /// <summary>Requested scope; determines the space and token audience.</summary>
    public string? Scope { get; init; }
    /// <summary>OIDC <c>prompt</c>, such as login, consent, or none.</summary>
    public string? Prompt { get; init; }
    /// <summary>OIDC <c>login_hint</c>.</summary>
    public string? LoginHint { get; init; }
    /// <summary>OIDC <c>max_age</c>, in seconds; zero forces reauthentication.</summary>
    public int? MaxAge { get; init; }
    /// <summary>OIDC <c>id_token_hint</c>.</summary>
    public string? IdTokenHint { get; init; }
    /// <summary>OAuth 2.0 Resource Indicator.</summary>
    public string? Resource { get; init; }
    /// <summary>Additional OIDC/Gateway query parameters.</summary>
    public IReadOnlyDictionary<string, string>? ExtraParameters { get; init; }
}

// --------------------------------------------------------------- event args

/// <summary>
/// Raised on <see cref="TokenManager.TokensChanged"/> whenever an authenticated grant succeeds
/// — login, a manual refresh, or a silent 401-driven refresh — and with null <see cref="Tokens"/>
/// on sign-out or expiry. <see cref="Tokens"/> is the new set.
/// </summary>
public sealed class TokensChangedEventArgs : EventArgs
{
    /// <summary>
    /// Tokens holds the new set, not the one it replaced; null after sign-out or expiry.
    /// </summary>
    public TokensChangedEventArgs(TokenSet? tokens) => Tokens = tokens;
    public TokenSet? Tokens { get; }
}

/// <summary>
/// Raised on <see cref="TokenManager.SessionExpired"/> when the refresh token can no longer be
/// exchanged (expired, revoked, or rejected) and the SDK has cleared the token store — the app
/// should route the user back to login. <see cref="Reason"/> is a brief diagnostic-only label.
/// </summary>
public sealed class SessionExpiredEventArgs : EventArgs
{
    /// <summary>
    /// Reason is for diagnostics only. By the time this is raised the token store has already been
    /// cleared.
    /// </summary>
    public SessionExpiredEventArgs(string? reason) => Reason = reason;
    public string? Reason { get; }
}

/// <summary>Raised on <see cref="BeltaRenClient.ProfileChanged"/> per profile SSE event.</summary>
public sealed class ProfileChangedEventArgs : EventArgs
{
    /// <summary>
    /// Source labels the change's origin. It is stored as given and not validated here.
    /// </summary>
    public ProfileChangedEventArgs(UserProfile profile, string source)
    {
        Profile = profile;
        Source = source;
    }
    /// <summary>The current borrower profile after the change has been applied.</summary>
    public UserProfile Profile { get; }
    /// <summary>The source of the change.</summary>
    public string Source { get; }
}

/// <summary>
/// Raised on <see cref="BeltaRenClient.ProfileEvent"/> for the
/// <c>session.profile_updated</c> SSE frame. <see cref="Event"/> carries the typed data
/// with the <c>sub</c> the server stamped as event context. A
/// dedicated args type (not <see cref="SessionEventArgs"/>) keeps the handler's static
/// type free of the session envelope, mirroring <see cref="ProfileChangedEventArgs"/>.
/// </summary>
public sealed class ProfileEventArgs : EventArgs
{
    /// <summary>
    /// The event is stored as given, with the sub the server stamped.
    /// </summary>
    public ProfileEventArgs(ProfileEvent evt) => Event = evt;
    /// <summary>The decoded <c>session.profile_updated</c> event.</summary>
    public ProfileEvent Event { get; }
}

/// <summary>
/// Raised on <see cref="BeltaRenClient.StreamError"/> when a transport (connect/TLS/read) error
/// occurs during an SSE session. The loop then waits and reconnects on its own. <see cref="RetryIn"/>
/// is the wait it will apply before the next attempt.
/// </summary>
public sealed class EventStreamErrorEventArgs : EventArgs
{
    /// <summary>
    /// A null retryIn is stored as is. The error itself has already happened; the stream loop
    /// reconnects by its own logic.
    /// </summary>
    public EventStreamErrorEventArgs(Exception error, TimeSpan? retryIn)
    {
        Error = error;
        RetryIn = retryIn;
    }
    public Exception Error { get; }
    public TimeSpan? RetryIn { get; }
}

// --------------------------------------------------------------- auth-token wiring

/// <summary>
/// Attaches <c>Authorization: Bearer</c> to every outgoing request sent through it,
/// using a <see cref="TokenManager"/> (which handles caching + single-flight refresh). On a 401
/// it refreshes once and retries the request. Construct your own <see cref="HttpClient"/> with
/// this handler and an inner handler:
/// <code>
/// var http = new HttpClient(new BeltaRen.BeltaRenAuthHandler(client.Tokens) { InnerHandler = new HttpClientHandler() });
/// var req  = new HttpRequestMessage(HttpMethod.Get, "https://resource/api/thing");
/// await http.SendAsync(req);          // bearer attached automatically
/// </code>
/// </summary>
public sealed class BeltaRenAuthHandler : DelegatingHandler
{
    private readonly TokenManager _tokens;
    /// <summary>
    /// The handler needs a token manager. Null is rejected at construction, so SendAsync never has
    /// to check.
    /// </summary>
    public BeltaRenAuthHandler(TokenManager tokens) => _tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
    /// <summary>
    /// This overload takes the client's Tokens manager. A null client throws before Tokens is read.
    /// </summary>
    public BeltaRenAuthHandler(BeltaRenClient client) : this((client ?? throw new ArgumentNullException(nameof(client))).Tokens) { }
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The token actually sent is kept, because it is passed to RefreshAfterRejectionAsync
        // after a 401.
        var token = await _tokens.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        if (request.Content is not null)
        {
            // The body is buffered before the first send so the same request can be sent again on
            // the retry. Without this, a streamed body could be read only once and the second send
            // would not carry it.
            await request.Content.LoadIntoBufferAsync().ConfigureAwait(false);
        }

        // This replaces any Authorization header the caller set on the request.
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Only 401 triggers a refresh. A 403 or any other status goes back to the caller
        // unchanged.
        if (response.StatusCode != System.Net.HttpStatusCode.Unauthorized)
        {
            return response;
        }

        TokenSet refreshed;
        try
        {
            // There is at most one refresh per request. The retried response is returned whatever
            // its status, so a second 401 does not loop.
            refreshed = await _tokens.RefreshAfterRejectionAsync(token, cancellationToken).ConfigureAwait(false);
        }
        catch (BeltaRenException)
        {
            // When the refresh fails with BeltaRenException, the caller gets the original 401
            // response, not disposed. Any other exception propagates.
            return response;
        }

        // The first response is disposed here, before the resend, because it is replaced and the
        // caller never receives it.
        response.Dispose();
        // The same request message is resent with its header overwritten by the refreshed access
        // token.
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", refreshed.AccessToken);
        // The retry goes straight to the inner handler, so it bypasses this handler's 401 check.
        return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }
}
