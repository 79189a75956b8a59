/*
 * Sends one form POST and returns the status and JSON body, leaving error handling to callers
 * through ToException. Each attempt rebuilds the request with client authentication, an optional
 * DPoP proof carrying the nonce last cached for the URI, and its own timeout. A failed send or a
 * 502/503/504 is retried once only when retryTransient is set, and a use_dpop_nonce error is
 * retried once.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using BeltaRen;

namespace BeltaRen.Internal;

/// <summary>
/// Posts forms to the server's endpoints over HttpClient with a CancellationToken everywhere.
/// One transient retry on network failure or 502/503/504, and one DPoP-nonce retry.
/// </summary>
internal sealed class OAuthTransport
{
    private readonly HttpClient _http;
    private readonly BeltaRenOptions _options;
    private readonly DPoPNonceCache _nonces;
    private readonly Logger _log;

    public OAuthTransport(HttpClient http, BeltaRenOptions options, DPoPNonceCache nonces, Logger log)
    {
        _http = http;
        _options = options;
        _nonces = nonces;
        _log = log;
    }

    public async Task<OAuthResponse> PostFormAsync(
        string url,
        IReadOnlyList<KeyValuePair<string, string>> form,
        DPoPKey? dpop,
        bool retryTransient,
        string? htu,
        CancellationToken ct)
    {
        var uri = new Uri(url);
        // One shared budget: a network failure and a gateway status together get a single retry,
        // not one each.
        var networkRetries = retryTransient ? 1 : 0;
        var nonceRetries = 1;

        while (true)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, uri);
            // The caller's form is copied on every attempt, so client_id is not added twice across
            // retries and the caller's list stays unchanged.
            var body = new List<KeyValuePair<string, string>>(form);

            if (string.IsNullOrEmpty(_options.ClientSecret))
            {
                if (!body.Any(f => f.Key == "client_id"))
                {
                    body.Add(new KeyValuePair<string, string>("client_id", _options.ClientId));
                }
            }
            else
            {
                // Both parts are escaped before joining, so a colon inside either one cannot move
                // the split point.
                var credentials = $"{Uri.EscapeDataString(_options.ClientId)}:{Uri.EscapeDataString(_options.ClientSecret)}";
                req.Headers.Authorization = new AuthenticationHeaderValue(
                    "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
            }

            req.Content = new FormUrlEncodedContent(body);
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            if (dpop is not null)
            {
                req.Headers.TryAddWithoutValidation(
                    "DPoP", dpop.CreateProof("POST", htu ?? url, _nonces.Get(uri), _options.TimeProvider.GetUtcNow()));
            }

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout is per attempt, so a retry starts a fresh HttpTimeout window.
            timeout.CancelAfter(_options.HttpTimeout);

            HttpResponseMessage resp;
            try
            {
                resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, timeout.Token)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (IsNetworkFailure(ex, ct))
            {
                // Post-decrement: with a budget of 1 the first failure retries and the next one
                // throws; with 0 the first throws.
                if (networkRetries-- > 0)
                {
                    _log.Warning($"POST {uri.AbsolutePath} failed ({ex.GetType().Name}); retrying once.");
                    await Task.Delay(RetryDelay(null), ct).ConfigureAwait(false);
                    continue;
                }

                throw new BeltaRenException(ErrorCodes.Network, $"Request to {uri.AbsolutePath} failed: {ex.Message}", null, null, ex);
            }

            using (resp)
            {
                // The nonce is recorded before any retry decision, so the nonce retry below and
                // later requests to this URI send the server's newest nonce.
                _nonces.Update(uri, resp);
                var status = (int)resp.StatusCode;

                // Once the budget is spent, the gateway response falls through and is returned
                // like any other status.
                if (retryTransient && status is 502 or 503 or 504)
                {
                    if (networkRetries-- > 0)
                    {
                        _log.Warning($"POST {uri.AbsolutePath} returned {status}; retrying once.");
                        await Task.Delay(RetryDelay(resp.Headers.RetryAfter), ct).ConfigureAwait(false);
                        continue;
                    }
                }

                var payload = await ReadJsonAsync(resp, ct).ConfigureAwait(false);
                var result = new OAuthResponse(status, payload);

                // Without a DPoP key there is no proof to redo, so the error is returned
                // unchanged.
                if (!result.IsSuccess && result.Error == ErrorCodes.UseDPoPNonce && dpop is not null)
                {
                    if (nonceRetries-- > 0)
                    {
                        _log.Debug($"POST {uri.AbsolutePath}: server requested a DPoP nonce; retrying with it.");
                        continue;
                    }
                }

                return result;
            }
        }
    }

    /// <summary>
    /// A cancellation the caller did not request comes from a timeout, so it is treated as a
    /// network failure.
    /// </summary>
    internal static bool IsNetworkFailure(Exception ex, CancellationToken callerToken) =>
        ex is HttpRequestException or IOException ||
        (ex is OperationCanceledException && !callerToken.IsCancellationRequested);

    /// <summary>
    /// Example: Retry-After of 2 seconds waits 2 seconds; zero, over 5 seconds, or a date form
    /// falls back to 250 to 499 ms.
    /// </summary>
    private static TimeSpan RetryDelay(RetryConditionHeaderValue? retryAfter)
    {
        // Bounded and jittered so an attacker-controlled Retry-After cannot stall every caller.
        if (retryAfter?.Delta is { } delta && delta > TimeSpan.Zero && delta <= TimeSpan.FromSeconds(5))
        {
            return delta;
        }

        return TimeSpan.FromMilliseconds(250 + Random.Shared.Next(250));
    }

    /// <summary>
    /// A 204, missing or empty content, or a non-JSON body all yield a default element with
    /// ValueKind Undefined, so Error reads null.
    /// </summary>
    internal static async Task<JsonElement> ReadJsonAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        if (resp.StatusCode == HttpStatusCode.NoContent || resp.Content is null)
        {
            return default;
        }

        var bytes = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        if (bytes.Length == 0)
        {
            return default;
        }

        try
        {
            using var doc = JsonDocument.Parse(bytes);
            // Cloned because the document's memory is released when it is disposed at the end of
            // this block.
            return doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            return default;
        }
    }
}

/// <summary>A parsed JSON response from the server (HTTP status plus body, undefined when the body was not JSON).</summary>
internal readonly record struct OAuthResponse(int Status, JsonElement Body)
{
    public bool IsSuccess => Status is >= 200 and < 300;

    public string? Error => Json.GetString(Body, "error");

    public BeltaRenException ToException()
    {
        var code = Error;
        var description = Json.GetString(Body, "error_description");
        if (code is null)
        {
            // Example: a 503 with an HTML body gives server_error and the fixed description; a 400
            // with an "error" of invalid_grant keeps that code and the body's description.
            code = Status >= 500 ? "server_error" : ErrorCodes.InvalidResponse;
            description ??= "Unexpected HTTP status from the server.";
        }

        return new BeltaRenException(code, description, Status, Json.GetString(Body, "field"));
    }
}
