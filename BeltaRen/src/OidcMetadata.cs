/*
 * Maps the OpenID provider metadata JSON into a record and keeps one copy per issuer in memory for
 * an hour. GetAsync returns the cached document without locking while it is fresh; otherwise it
 * takes a one-slot semaphore, rechecks, and fetches, so concurrent callers share one request.
 * FetchAsync reads the well-known configuration path under the normalized issuer, maps transport,
 * HTTP and JSON failures to BeltaRenException codes, and rejects documents whose issuer differs or
 * that lack token or JWKS endpoints. A failed refresh falls back to the previous document and
 * schedules a retry.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BeltaRen;

/// <summary>RFC 8414 OpenID Connect discovery document, projected to the fields this SDK uses. Extension members are ignored.</summary>
public sealed record DiscoveryDocument
{
    [JsonPropertyName("issuer")] public string Issuer { get; init; } = "";
    [JsonPropertyName("authorization_endpoint")] public string? AuthorizationEndpoint { get; init; }
    /// <summary>
    /// Absent required endpoints deserialize to empty strings, which FetchAsync rejects rather than
    /// returning a document with them.
    /// </summary>
    [JsonPropertyName("token_endpoint")] public string TokenEndpoint { get; init; } = "";
    [JsonPropertyName("userinfo_endpoint")] public string? UserinfoEndpoint { get; init; }
    [JsonPropertyName("jwks_uri")] public string JwksUri { get; init; } = "";
    [JsonPropertyName("registration_endpoint")] public string? RegistrationEndpoint { get; init; }
    [JsonPropertyName("revocation_endpoint")] public string? RevocationEndpoint { get; init; }
    [JsonPropertyName("introspection_endpoint")] public string? IntrospectionEndpoint { get; init; }
    [JsonPropertyName("end_session_endpoint")] public string? EndSessionEndpoint { get; init; }
    [JsonPropertyName("authorization_challenge_endpoint")] public string? AuthorizationChallengeEndpoint { get; init; }
    [JsonPropertyName("moon_events_endpoint")] public string? EventsEndpoint { get; init; }
    [JsonPropertyName("moon_api_audience")] public string? ApiAudience { get; init; }
    [JsonPropertyName("scopes_supported")] public IReadOnlyList<string>? ScopesSupported { get; init; }
    [JsonPropertyName("dpop_signing_alg_values_supported")] public IReadOnlyList<string>? DPoPSigningAlgValuesSupported { get; init; }
    [JsonPropertyName("id_token_signing_alg_values_supported")] public IReadOnlyList<string>? IdTokenSigningAlgValuesSupported { get; init; }
    [JsonPropertyName("authorization_response_iss_parameter_supported")] public bool AuthorizationResponseIssParameterSupported { get; init; }

    /// <summary>
    /// Not bound to JSON; derived from the issuer with trailing slashes removed, so an issuer
    /// ending in '/' gives the same base as one without, with /api/v1 appended.
    /// </summary>
    [JsonIgnore] public string ApiBase => Issuer.TrimEnd('/') + "/api/v1";
}

/// <summary>
/// Fetches and caches the discovery document for one issuer. Concurrent fetches coalesce onto a single in-flight request; on
/// fetch failure the last good document keeps serving (stale-while-error) rather than failing every caller downstream.
/// </summary>
public sealed class DiscoveryCache(HttpClient http, string issuer, TimeProvider? timeProvider = null)
{
    private static readonly TimeSpan Ttl = TimeSpan.FromHours(1);

    private readonly HttpClient _http = http ?? throw new ArgumentNullException(nameof(http));
    private readonly string _issuer = NormalizeIssuer(issuer);
    private readonly TimeProvider _time = timeProvider ?? TimeProvider.System;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private DiscoveryDocument? _doc;
    /// <summary>
    /// Only meaningful while _doc is set; GetAsync compares its age against Ttl.
    /// </summary>
    private DateTimeOffset _fetchedAt;

    public string Issuer => _issuer;

    internal static string NormalizeIssuer(string issuer)
    {
        if (string.IsNullOrWhiteSpace(issuer) || !Uri.TryCreate(issuer, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            throw new ArgumentException("Issuer must be an absolute http(s) URL.", nameof(issuer));
        }
        // The original string is returned with trailing slashes trimmed, not Uri's normalized
        // form, so the issuer check in FetchAsync compares case and spelling exactly.
        return issuer.TrimEnd('/');
    }

    public async Task<DiscoveryDocument> GetAsync(CancellationToken cancellationToken = default)
    {
        var cached = _doc;
        if (cached is not null && _time.GetUtcNow() - _fetchedAt < Ttl)
        {
            return cached;
        }
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Rechecked under the gate so callers that queued behind a successful fetch return its
            // result instead of fetching again.
            cached = _doc;
            if (cached is not null && _time.GetUtcNow() - _fetchedAt < Ttl)
            {
                return cached;
            }
            try
            {
                // An BeltaRenException from the fetch is absorbed only when a prior document exists
                // and the caller has not cancelled; otherwise it propagates.
                var fresh = await FetchAsync(cancellationToken).ConfigureAwait(false);
                _doc = fresh;
                _fetchedAt = _time.GetUtcNow();
                return fresh;
            }
            catch (BeltaRenException) when (_doc is not null && !cancellationToken.IsCancellationRequested)
            {
                // Backdating the fetch time makes the stale document look 59 minutes old, so it
                // stays fresh for one more minute before the next caller retries the fetch.
                _fetchedAt = _time.GetUtcNow() - Ttl + TimeSpan.FromMinutes(1); // retry soon, keep serving
                return _doc;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<DiscoveryDocument> FetchAsync(CancellationToken ct)
    {
        var url = _issuer + "/.well-known/openid-configuration";
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        HttpResponseMessage sent;
        try
        {
            sent = await _http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            throw new BeltaRenException("network", "Discovery request failed.", null, innerException: ex);
        }
        using var resp = sent;
        if (!resp.IsSuccessStatusCode)
        {
            // A 503 maps to network and a 404 to invalid_response; either is a BeltaRenException,
            // so GetAsync serves the previous document for both.
            throw new BeltaRenException((int)resp.StatusCode >= 500 ? "network" : "invalid_response",
                "Discovery request failed.", (int)resp.StatusCode);
        }
        DiscoveryDocument? doc;
        try
        {
            await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            doc = await JsonSerializer.DeserializeAsync<DiscoveryDocument>(stream, Internal.Json.Options, ct).ConfigureAwait(false);
        }
        catch (JsonException ex)
        {
            throw new BeltaRenException("invalid_response", "Malformed discovery document.", (int)resp.StatusCode, innerException: ex);
        }
        // The document's issuer is compared after trimming trailing slashes, so a trailing-slash
        // difference still matches; a JSON null body gives a null doc and is rejected here.
        if (doc is null || doc.Issuer.TrimEnd('/') != _issuer || String.IsNullOrEmpty(doc.TokenEndpoint) || String.IsNullOrEmpty(doc.JwksUri))
        {
            throw new BeltaRenException("invalid_response", "Discovery document issuer mismatch or missing endpoints.", (int)resp.StatusCode);
        }
        return doc;
    }
}
