/*
 * Registers a client by reading the issuer's discovery document through a new DiscoveryCache,
 * picking its registration endpoint or a fallback under the issuer, and POSTing the metadata as
 * JSON with the initial access token as a bearer credential. Send failures that OAuthTransport
 * counts as network errors become a BeltaRenException with code "network". The response body is
 * decoded once, thrown as an exception when not successful, and otherwise deserialized as the
 * registration response. The extension overload forwards the client's raw HttpClient and
 * configured issuer.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using BeltaRen.Internal;

namespace BeltaRen;

/// <summary>RFC 7591 Dynamic Client Registration: registers a client with the provider's registration endpoint, presenting an
/// <c>initial_access_token</c> as the bearer credential.</summary>
public static class DynamicClientRegistration
{
    /// <summary>Registers this deployment with the given provider issuer using <paramref name="initialAccessToken"/>.</summary>
    public static async Task<ClientRegistrationResponse> RegisterClientAsync(
        HttpClient http, string issuer, string initialAccessToken,
        ClientRegistrationRequest metadata, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentException.ThrowIfNullOrEmpty(initialAccessToken);
        ArgumentNullException.ThrowIfNull(metadata);
        // The cache is built per call, so each registration fetches discovery anew; its
        // constructor rejects an issuer that is blank or not an absolute http(s) URL.
        var discovery = new DiscoveryCache(http, issuer);
        var doc = await discovery.GetAsync(cancellationToken).ConfigureAwait(false);
        // The fallback uses the normalized issuer, whose trailing slashes are trimmed, so an
        // issuer ending in '/' still yields one slash before oauth/register.
        var endpoint = doc.RegistrationEndpoint ?? discovery.Issuer + "/oauth/register";
        using var req = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(metadata, Json.Options)),
        };
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", initialAccessToken);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // The library User-Agent is added only when the HttpClient has no default one, so a
        // caller-configured User-Agent is not doubled.
        if (req.Headers.UserAgent.Count == 0 && http.DefaultRequestHeaders.UserAgent.Count == 0)
        {
            req.Headers.UserAgent.ParseAdd(BeltaRenClient.UserAgent);
        }
        HttpResponseMessage sent;
        try
        {
            sent = await http.SendAsync(req, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (OAuthTransport.IsNetworkFailure(ex, cancellationToken))
        {
            throw new BeltaRenException("network", "Client registration request failed.", null, innerException: ex);
        }
        using var resp = sent;
        var json = await OAuthTransport.ReadJsonAsync(resp, cancellationToken).ConfigureAwait(false);
        var decoded = new OAuthResponse((int)resp.StatusCode, json);
        if (!decoded.IsSuccess)
        {
            throw decoded.ToException();
        }
        return Json.Deserialize<ClientRegistrationResponse>(json);
    }

    /// <summary>Registers this deployment using the client's <c>Issuer</c>.</summary>
    public static Task<ClientRegistrationResponse> RegisterClientAsync(
        this BeltaRenClient client, string initialAccessToken,
        ClientRegistrationRequest metadata, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(client);
        return RegisterClientAsync(client.RawHttp, client.Options.Issuer, initialAccessToken, metadata, cancellationToken);
    }
}
