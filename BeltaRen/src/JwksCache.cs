using System.Net.Http.Headers;
using System.Text.Json;
using BeltaRen.Internal;

namespace BeltaRen;

/// <summary>JWKS cache. Concurrent callers with an expired set share one fetch; a stale set is served on errors; one-shot refresh on "kid" miss.</summary>
public sealed class JwksCache
{
    /// <summary>
    /// A normal read refetches once the set is an hour old; forced refreshes skip this age check
    /// but are spaced at least 30 seconds apart.
    /// </summary>
    private static readonly TimeSpan Ttl = TimeSpan.FromHours(1);
    private static readonly TimeSpan MinForcedInterval = TimeSpan.FromSeconds(30);

    private readonly Func<CancellationToken, Task<JsonWebKeySet>> _fetch;
    private readonly TimeProvider _time;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private JsonWebKeySet? _keys;
    private DateTimeOffset _fetchedAt;
    /// <summary>
    /// MinValue lets the first forced refresh always proceed.
    /// </summary>
    private DateTimeOffset _lastForced = DateTimeOffset.MinValue;

    public JwksCache(HttpClient http, DiscoveryCache discovery, TimeProvider? timeProvider = null)
        : this(ct => FetchAsync(http, discovery, ct), timeProvider)
    {
    }

    public JwksCache(Func<CancellationToken, Task<JsonWebKeySet>> fetch, TimeProvider? timeProvider = null)
    {
        _fetch = fetch ?? throw new ArgumentNullException(nameof(fetch));
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>A cache over a known set, for offline or test use.</summary>
    public static JwksCache FromKeys(JsonWebKeySet keys, TimeProvider? timeProvider = null) =>
        new(_ => Task.FromResult(keys), timeProvider);

    /// <summary>
    /// Returns null when no key matches even after one forced refresh.
    /// </summary>
    public async Task<JsonWebKey?> GetKeyAsync(string? kid, string alg, CancellationToken cancellationToken = default)
    {
        var set = await GetSetAsync(false, cancellationToken).ConfigureAwait(false);
        var key = Find(set, kid, alg);
        if (key is not null)
        {
            return key;
        }

        // A signature key may have been rotated in since the last fetch.
        set = await GetSetAsync(true, cancellationToken).ConfigureAwait(false);
        return Find(set, kid, alg);
    }

    private static JsonWebKey? Find(JsonWebKeySet? set, string? kid, string alg)
    {
        if (set is null)
        {
            return null;
        }

        // RS* and PS* both map to RSA keys.
        var kty = alg.StartsWith("ES", StringComparison.Ordinal) ? "EC" : "RSA";
        var candidates = set.Keys.Where(k => k.Kty == kty && (k.Use is null or "sig") && (k.Alg is null || k.Alg == alg));
        // Without a kid, a key is chosen only when exactly one candidate fits; two or more give
        // null rather than a guess.
        return kid is not null
            ? candidates.FirstOrDefault(k => k.Kid == kid)
            : candidates.ToList() is { Count: 1 } one ? one[0] : null;
    }

    private async Task<JsonWebKeySet?> GetSetAsync(bool force, CancellationToken ct)
    {
        var now = _time.GetUtcNow();
        // Lock-free fast path; the check is repeated under the gate because the set may change
        // while waiting.
        if (!force && _keys is not null && now - _fetchedAt < Ttl)
        {
            return _keys;
        }

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Another caller may have completed a fetch while we waited.
            now = _time.GetUtcNow();
            if (force)
            {
                // Forced refreshes are rate-limited; concurrent forced callers share one attempt.
                if (now - _lastForced < MinForcedInterval)
                {
                    // Within the 30 seconds this returns whatever is cached, which is null if
                    // nothing was ever fetched.
                    return _keys;
                }

                // Stamped before the fetch, so a failed forced attempt still counts against the
                // interval.
                _lastForced = now;
            }
            else if (_keys is not null && now - _fetchedAt < Ttl)
            {
                return _keys;
            }

            // Only BeltaRenException with a set already held is swallowed; other exceptions and
            // caller cancellation propagate, and with no set the error surfaces.
            try
            {
                _keys = await _fetch(ct).ConfigureAwait(false);
                // The time was read after acquiring the gate, not after the fetch, so the hour
                // counts from the start of the request.
                _fetchedAt = now;
            }
            catch (BeltaRenException) when (_keys is not null && !ct.IsCancellationRequested)
            {
                // Serve the stale set rather than failing verification of valid tokens.
            }

            return _keys;
        }
        finally
        {
            _gate.Release();
        }
    }

    private static async Task<JsonWebKeySet> FetchAsync(
        HttpClient http,
        DiscoveryCache discovery,
        CancellationToken ct)
    {
        var doc = await discovery.GetAsync(ct).ConfigureAwait(false);
        using var req = new HttpRequestMessage(HttpMethod.Get, doc.JwksUri);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        try
        {
            using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                throw new BeltaRenException("network", "JWKS request failed.", (int)resp.StatusCode);
            }

            await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            var parsed = await JsonSerializer
                .DeserializeAsync<JsonWebKeySet>(stream, Json.Options, ct)
                .ConfigureAwait(false);
            return parsed ?? throw new BeltaRenException("invalid_response", "Empty JWKS.");
        }
        catch (JsonException ex)
        {
            throw new BeltaRenException("invalid_response", "Malformed JWKS.", innerException: ex);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
                                   || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            throw new BeltaRenException("network", "JWKS request failed.", innerException: ex);
        }
    }
}
