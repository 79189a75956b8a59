using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace BeltaRen;

/// <summary>OAuth2/OIDC error codes the SDK reports.</summary>
public static class ErrorCodes
{
    /// <summary>
    /// These two codes are raised by the SDK itself, for transport failures and for unreadable or
    /// unexpected responses.
    /// </summary>
    public const string Network = "network";
    public const string InvalidResponse = "invalid_response";

    // RFC 6749
    public const string InvalidGrant = "invalid_grant";
    public const string InvalidClient = "invalid_client";

    // DPoP
    public const string UseDPoPNonce = "use_dpop_nonce";
    public const string InvalidDPoPProof = "invalid_dpop_proof";

    public const string InsufficientAuthorization = "insufficient_authorization";
    public const string PasswordChangeRequired = "password_change_required";
    public const string LoginRequired = "login_required";
    public const string RegistrationClosed = "registration_closed";
    public const string AccessDenied = "access_denied";
    public const string InvalidState = "invalid_state";
    public const string InvalidIssuer = "invalid_issuer";
    public const string InvalidIdToken = "invalid_id_token";
    public const string VersionConflict = "version_conflict";
    public const string LockTimeout = "lock_timeout";
}

/// <summary>The webhook delivery types this SDK acts on.</summary>
public static class EventTypes
{
    public const string UserUpdated = "user.updated";
    public const string UserPasswordChanged = "user.password_changed";
    public const string UserDisabled = "user.disabled";
    public const string UserEnabled = "user.enabled";
    public const string UserDeleted = "user.deleted";
    public const string ConsentRevoked = "consent.revoked";
    public const string Resync = "resync";
    public const string TokenExpired = "token_expired";
}

/// <summary>
/// Members run from least to most severe, and the logger hands the level to the host sink
/// unchanged.
/// </summary>
public enum BeltaRenLogLevel
{
    Debug,
    Information,
    Warning,
    Error,
}

/// <summary>
/// The BeltaRen client: discovery, sign-in (in-app password/OTP, browser, registration), token
/// storage and refresh, and sign-out.
/// </summary>
public sealed class BeltaRenClient : IAsyncDisposable
{
    /// <summary>How long the browser sign-in waits for the loopback redirect.</summary>
    private static readonly TimeSpan BrowserTimeout = TimeSpan.FromMinutes(5);

    private readonly Internal.Logger _log;
    private readonly Internal.OAuthTransport _transport;

    /// <summary>The product token sent as the default <c>User-Agent</c>.</summary>
    public const string UserAgent = "BeltaRen-dotnet/1.0";

    public BeltaRenClient(BeltaRenOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();
        Options = options;
        _log = new Internal.Logger(options.Logger);

        // Only a handler created here is disposed with the client.
        RawHttp = new HttpClient(options.HttpHandler ?? new SocketsHttpHandler(), disposeHandler: options.HttpHandler is null)
        {
            Timeout = options.HttpTimeout,
        };
        RawHttp.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);

        var events = new EventDispatcher(options.EventContext, _log);
        Discovery = new DiscoveryCache(RawHttp, options.Issuer, options.TimeProvider);
        Validator = new TokenValidator(new JwksCache(RawHttp, Discovery, options.TimeProvider), options.Issuer, options.TimeProvider, options.ClockSkew);
        _transport = new Internal.OAuthTransport(RawHttp, options, new DPoPNonceCache(), _log);

        ITokenStore store = options.TokenStore ?? new InMemoryTokenStore();
        // A file store gets a lock file beside it; any other store is used by this process alone.
        IRefreshLock refreshLock = options.RefreshLock
            ?? (store is FileTokenStore f ? new FileRefreshLock(f.FilePath + ".lock") : NoRefreshLock.Instance);
        Tokens = new TokenManager(options, store, refreshLock, RefreshGrantAsync, _log, events);
    }

    public BeltaRenOptions Options { get; }

    /// <summary>The token manager: current tokens, cached profile, refresh and token events.</summary>
    public TokenManager Tokens { get; }

    internal HttpClient RawHttp { get; }

    internal DiscoveryCache Discovery { get; }

    internal TokenValidator Validator { get; }

    /// <summary>Loads the stored session. True when one exists, even an expired one.</summary>
    public Task<bool> InitializeAsync(CancellationToken ct = default) => Tokens.LoadAsync(ct);

    /// <summary>Returns a usable access token, refreshing it when due.</summary>
    public Task<string> GetAccessTokenAsync(CancellationToken ct = default) => Tokens.GetAccessTokenAsync(ct);

    /// <summary>
    /// In-app sign-in with username and password on the authorization challenge endpoint.
    /// Throws <see cref="OtpRequiredException"/> when a one-time password is needed.
    /// </summary>
    public async Task<TokenSet> LoginWithPasswordAsync(string username, string password, string? scope = null, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(username);
        ArgumentNullException.ThrowIfNull(password);
        scope ??= Options.Scope;
        PkceCodes pkce = Pkce.Create();
        return await ChallengeAsync(
        [
            new("username", username),
            new("password", password),
            new("scope", scope),
            new("code_challenge", pkce.CodeChallenge),
            new("code_challenge_method", pkce.CodeChallengeMethod),
        ], pkce.CodeVerifier, scope, ct).ConfigureAwait(false);
    }

    /// <summary>Completes an in-app sign-in with the one-time password the user entered.</summary>
    public async Task<TokenSet> SubmitOtpAsync(OtpChallenge challenge, string code, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(challenge);
        ArgumentException.ThrowIfNullOrEmpty(code);
        return await ChallengeAsync(
        [
            new("auth_session", challenge.AuthSession),
            new("otp", code),
        ], challenge.CodeVerifier, challenge.Scope, ct).ConfigureAwait(false);
    }

    /// <summary>Native sign-up, then sign-in with the new account's password.</summary>
    public async Task<TokenSet> RegisterAsync(NativeRegistration registration, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(registration);
        DiscoveryDocument doc = await Discovery.GetAsync(ct).ConfigureAwait(false);

        // The space route travels in the query, the account fields in the body.
        string url = doc.ApiBase + "/registration";
        if (registration.Scope is not null)
        {
            url += "?" + QueryString.Build([new("space", registration.Scope)]);
        }

        var form = new List<KeyValuePair<string, string>>
        {
            new("username", registration.Username),
            new("password", registration.Password),
        };
        if (registration.DisplayName is not null)
        {
            form.Add(new("display_name", registration.DisplayName));
        }

        Internal.OAuthResponse resp = await _transport.PostFormAsync(url, form, null, retryTransient: false, null, ct).ConfigureAwait(false);
        if (!resp.IsSuccess)
        {
            throw resp.ToException();
        }

        return await LoginWithPasswordAsync(registration.Username, registration.Password, registration.Scope, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Browser sign-in: authorization code flow with PKCE, redirected to a listener on
    /// 127.0.0.1. Throws <see cref="TimeoutException"/> when the browser never comes back.
    /// </summary>
    public async Task<TokenSet> LoginWithBrowserAsync(AuthorizationOptions? options = null, CancellationToken ct = default)
    {
        DiscoveryDocument doc = await Discovery.GetAsync(ct).ConfigureAwait(false);
        string endpoint = doc.AuthorizationEndpoint
            ?? throw new BeltaRenException(ErrorCodes.InvalidResponse, "The discovery document has no authorization_endpoint.");
        DPoPKey? key = await GetDPoPKeyAsync(ct).ConfigureAwait(false);

        PkceCodes pkce = Pkce.Create();
        string state = Pkce.RandomValue();
        string nonce = Pkce.RandomValue();

        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        string redirectUri = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/callback";

        var query = new List<KeyValuePair<string, string>>
        {
            new("response_type", "code"),
            new("client_id", Options.ClientId),
            new("redirect_uri", redirectUri),
            new("scope", options?.Scope ?? Options.Scope),
            new("state", state),
            new("nonce", nonce),
            new("code_challenge", pkce.CodeChallenge),
            new("code_challenge_method", pkce.CodeChallengeMethod),
        };
        AddIfSet(query, "prompt", options?.Prompt);
        AddIfSet(query, "login_hint", options?.LoginHint);
        AddIfSet(query, "max_age", options?.MaxAge?.ToString(CultureInfo.InvariantCulture));
        AddIfSet(query, "id_token_hint", options?.IdTokenHint);
        AddIfSet(query, "resource", options?.Resource);
        AddIfSet(query, "dpop_jkt", key?.Thumbprint);
        foreach (KeyValuePair<string, string> extra in options?.ExtraParameters ?? new Dictionary<string, string>())
        {
            query.Add(extra);
        }

        string url = endpoint + (endpoint.Contains('?') ? "&" : "?") + QueryString.Build(query);
        // Logged so the address can be opened by hand when no browser comes up.
        _log.Info("Browser sign-in: " + url);
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or PlatformNotSupportedException or FileNotFoundException)
        {
            // No browser to start (on Linux: no xdg-open). The listener keeps waiting, so the
            // address logged above can still be opened by hand until the timeout.
            _log.Warning($"Could not open the system browser ({ex.Message}); open the browser sign-in address by hand.");
        }

        IReadOnlyDictionary<string, string> result;
        using (var timeout = new CancellationTokenSource(BrowserTimeout, Options.TimeProvider))
        using (var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token))
        {
            try
            {
                result = await WaitForCallbackAsync(listener, linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new TimeoutException("The browser sign-in did not complete in time.");
            }
        }

        if (!result.TryGetValue("state", out string? returnedState) || !TokenValidator.FixedEquals(returnedState, state))
        {
            throw new BeltaRenException(ErrorCodes.InvalidState, "The authorization response state does not match.");
        }

        if (result.TryGetValue("error", out string? error))
        {
            throw new BeltaRenException(error, result.GetValueOrDefault("error_description"));
        }

        // RFC 9207: the issuer is checked whenever the server announces it or sends it.
        bool hasIss = result.TryGetValue("iss", out string? iss);
        if ((hasIss || doc.AuthorizationResponseIssParameterSupported) && iss?.TrimEnd('/') != Discovery.Issuer)
        {
            throw new BeltaRenException(ErrorCodes.InvalidIssuer, "The authorization response issuer does not match.");
        }

        string code = result.GetValueOrDefault("code") is { Length: > 0 } c
            ? c
            : throw new BeltaRenException(ErrorCodes.InvalidResponse, "The authorization response has no code.");
        return await ExchangeCodeAsync(doc, code, pkce.CodeVerifier, redirectUri, nonce, key, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Clears the local session, then revokes the refresh token on a best-effort basis.
    /// </summary>
    public async Task LogoutAsync(CancellationToken ct = default)
    {
        TokenSet? previous = await Tokens.ClearAsync(ct).ConfigureAwait(false);
        if (previous?.RefreshToken is not { } refreshToken)
        {
            return;
        }

        try
        {
            DiscoveryDocument doc = await Discovery.GetAsync(ct).ConfigureAwait(false);
            if (doc.RevocationEndpoint is { } endpoint)
            {
                Internal.OAuthResponse resp = await _transport.PostFormAsync(endpoint,
                    [new("token", refreshToken), new("token_type_hint", "refresh_token")], null, retryTransient: false, null, ct).ConfigureAwait(false);
                if (!resp.IsSuccess)
                {
                    _log.Warning($"Token revocation failed ({resp.ToException().Error}).");
                }
            }
        }
        catch (BeltaRenException ex)
        {
            // The local session is already gone; a failed revocation only leaves the token to expire.
            _log.Warning($"Token revocation failed ({ex.Error}).");
        }
    }

    public async ValueTask DisposeAsync()
    {
        await Tokens.DisposeAsync().ConfigureAwait(false);
        RawHttp.Dispose();
    }

    /// <summary>The refresh_token grant that <see cref="TokenManager"/> runs when a refresh is due.</summary>
    private async Task<(TokenSet Tokens, UserProfile? Profile)> RefreshGrantAsync(TokenSet current, DPoPKey? key, CancellationToken ct)
    {
        DiscoveryDocument doc = await Discovery.GetAsync(ct).ConfigureAwait(false);
        // No transient retry: a rotated refresh token whose response was lost cannot be replayed.
        Internal.OAuthResponse resp = await _transport.PostFormAsync(doc.TokenEndpoint,
            [new("grant_type", "refresh_token"), new("refresh_token", current.RefreshToken!)], key, retryTransient: false, null, ct).ConfigureAwait(false);
        if (!resp.IsSuccess)
        {
            if (resp.Error == ErrorCodes.InvalidGrant)
            {
                throw new SessionExpiredException(Internal.Json.GetString(resp.Body, "error_description"), resp.Status);
            }

            throw resp.ToException();
        }

        return await ParseTokensAsync(resp.Body, null, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// One step on the authorization challenge endpoint. An authorization code is exchanged with
    /// <paramref name="codeVerifier"/>; an OTP request becomes <see cref="OtpRequiredException"/>.
    /// </summary>
    private async Task<TokenSet> ChallengeAsync(List<KeyValuePair<string, string>> form, string codeVerifier, string? scope, CancellationToken ct)
    {
        DiscoveryDocument doc = await Discovery.GetAsync(ct).ConfigureAwait(false);
        string endpoint = doc.AuthorizationChallengeEndpoint
            ?? throw new BeltaRenException("unauthorized_client", "The issuer does not offer in-app sign-in.");
        DPoPKey? key = await GetDPoPKeyAsync(ct).ConfigureAwait(false);

        Internal.OAuthResponse resp = await _transport.PostFormAsync(endpoint, form, key, retryTransient: false, null, ct).ConfigureAwait(false);
        if (resp.IsSuccess && Internal.Json.GetString(resp.Body, "authorization_code") is { Length: > 0 } code)
        {
            return await ExchangeCodeAsync(doc, code, codeVerifier, null, null, key, ct).ConfigureAwait(false);
        }

        string? description = Internal.Json.GetString(resp.Body, "error_description");
        if (resp.Error == ErrorCodes.InsufficientAuthorization && Internal.Json.GetString(resp.Body, "auth_session") is { Length: > 0 } authSession)
        {
            throw new OtpRequiredException(new OtpChallenge(authSession, codeVerifier, scope), description, resp.Status);
        }

        if (resp.Error == ErrorCodes.PasswordChangeRequired)
        {
            // Only an absolute URL is passed on; anything else would make the exception's constructor throw.
            string? changeUrl = Internal.Json.GetString(resp.Body, "password_change_url");
            throw new PasswordChangeRequiredException(Uri.TryCreate(changeUrl, UriKind.Absolute, out _) ? changeUrl : null, description, resp.Status);
        }

        if (resp.IsSuccess)
        {
            throw new BeltaRenException(ErrorCodes.InvalidResponse, "The challenge response has no authorization_code.", resp.Status);
        }

        throw resp.ToException();
    }

    /// <summary>The authorization_code grant, then the session is validated and stored.</summary>
    private async Task<TokenSet> ExchangeCodeAsync(DiscoveryDocument doc, string code, string codeVerifier, string? redirectUri,
        string? nonce, DPoPKey? key, CancellationToken ct)
    {
        var form = new List<KeyValuePair<string, string>>
        {
            new("grant_type", "authorization_code"),
            new("code", code),
            new("code_verifier", codeVerifier),
        };
        AddIfSet(form, "redirect_uri", redirectUri);

        Internal.OAuthResponse resp = await _transport.PostFormAsync(doc.TokenEndpoint, form, key, retryTransient: false, null, ct).ConfigureAwait(false);
        if (!resp.IsSuccess)
        {
            throw resp.ToException();
        }

        (TokenSet tokens, UserProfile? profile) = await ParseTokensAsync(resp.Body, nonce, ct).ConfigureAwait(false);
        await Tokens.SetSessionAsync(tokens, profile, key, ct).ConfigureAwait(false);
        return tokens;
    }

    private async Task<DPoPKey?> GetDPoPKeyAsync(CancellationToken ct) =>
        Options.DPoPEnabled ? await Tokens.GetOrCreateDPoPKeyAsync(ct).ConfigureAwait(false) : null;

    /// <summary>
    /// A token endpoint response as a <see cref="TokenSet"/>, with the profile from its ID token
    /// (validated against <paramref name="nonce"/>) when one came. The expiry is computed from
    /// expires_in; an absent one is taken as one hour.
    /// </summary>
    private async Task<(TokenSet Tokens, UserProfile? Profile)> ParseTokensAsync(JsonElement body, string? nonce, CancellationToken ct)
    {
        if (Internal.Json.GetString(body, "access_token") is not { Length: > 0 })
        {
            throw new BeltaRenException(ErrorCodes.InvalidResponse, "The token response has no access_token.");
        }

        DateTimeOffset now = Options.TimeProvider.GetUtcNow();
        TokenSet tokens = Internal.Json.Deserialize<TokenSet>(body) with
        {
            IssuedAt = now,
            ExpiresAt = now + TimeSpan.FromSeconds(Internal.Json.GetInt64(body, "expires_in") ?? 3600),
        };
        UserProfile? profile = null;
        if (tokens.IdToken is { } idToken)
        {
            profile = (await Validator.ValidateIdTokenAsync(idToken, Options.ClientId, nonce, tokens.AccessToken, ct).ConfigureAwait(false)).ToProfile();
        }

        return (tokens, profile);
    }

    private static void AddIfSet(List<KeyValuePair<string, string>> list, string name, string? value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            list.Add(new(name, value));
        }
    }

    /// <summary>
    /// Serves the loopback redirect: answers every request, and returns the query of the first one
    /// to <c>/callback</c>. A connection that sends nothing within a few seconds (a browser's
    /// speculative preconnect) or breaks off is dropped, so it cannot hold up the real request.
    /// </summary>
    private static async Task<IReadOnlyDictionary<string, string>> WaitForCallbackAsync(TcpListener listener, CancellationToken ct)
    {
        while (true)
        {
            using TcpClient client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
            using var perConnection = CancellationTokenSource.CreateLinkedTokenSource(ct);
            perConnection.CancelAfter(TimeSpan.FromSeconds(3));
            try
            {
                if (await ServeCallbackAsync(client, perConnection.Token).ConfigureAwait(false) is { } query)
                {
                    return query;
                }
            }
            catch (Exception ex) when (ex is IOException || (ex is OperationCanceledException && !ct.IsCancellationRequested))
            {
            }
        }
    }

    /// <summary>Answers one request; returns its query when it is the <c>/callback</c> redirect.</summary>
    private static async Task<IReadOnlyDictionary<string, string>?> ServeCallbackAsync(TcpClient client, CancellationToken ct)
    {
        await using NetworkStream stream = client.GetStream();
        using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, leaveOpen: true);

        // Request line, e.g. "GET /callback?code=...&state=... HTTP/1.1"; the headers are skipped.
        string? requestLine = await reader.ReadLineAsync(ct).ConfigureAwait(false);
        while (!string.IsNullOrEmpty(await reader.ReadLineAsync(ct).ConfigureAwait(false)))
        {
        }

        string[] parts = (requestLine ?? "").Split(' ');
        string target = parts.Length >= 2 ? parts[1] : "";
        int queryStart = target.IndexOf('?');
        bool isCallback = (queryStart < 0 ? target : target[..queryStart]) == "/callback";

        byte[] page = Encoding.UTF8.GetBytes(isCallback
            ? "<!doctype html><meta charset=\"utf-8\"><title>BeltaRen</title><p>Sign-in finished. You can close this window.</p>"
            : "Not found");
        string head = $"HTTP/1.1 {(isCallback ? "200 OK" : "404 Not Found")}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {page.Length}\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head), ct).ConfigureAwait(false);
        await stream.WriteAsync(page, ct).ConfigureAwait(false);

        return isCallback ? QueryString.Parse(queryStart < 0 ? "" : target[(queryStart + 1)..]) : null;
    }
}
