using System.Text.Json.Serialization;

namespace BeltaRen;

/// <summary>
/// Dynamic client registration payload.
/// </summary>
/// <param name="ClientName">Display name.</param>
/// <param name="RedirectUris">OIDC callback URLs.</param>
/// <param name="PostLogoutRedirectUris">Logout callback URLs.</param>
/// <param name="GrantTypes">OAuth grant types.</param>
/// <param name="TokenEndpointAuthMethod">Authentication method for the token endpoint.</param>
/// <param name="ApplicationType">web or native.</param>
/// <param name="Scope">Requested client scopes.</param>
/// <param name="IdTokenSignedResponseAlg">Required ID token signing algorithm.</param>
/// <param name="BackchannelLogoutUri">HTTPS URI receiving logout_token POSTs.</param>
/// <param name="DPoPBoundAccessTokens">Whether sender-constrained DPoP tokens are required.</param>
/// <param name="WebhookUrl">Server-to-server events endpoint.</param>
/// <param name="WebhookEvents">Event names to deliver.</param>
/// <param name="LogoUri">Logo URL.</param>
/// <param name="ClientUri">Website URL.</param>
/// <param name="PolicyUri">Privacy policy URL.</param>
/// <param name="TosUri">Terms URL.</param>
public sealed record ClientRegistrationRequest
{
    /// <summary>
    /// Initializes a new instance.
    /// </summary>
    public ClientRegistrationRequest()
    {
        // Only these two members get non-null defaults. Every other member stays null unless set.
        ClientName = "";
        RedirectUris = [];
    }

    /// <summary>
    /// The wire names come from these attributes, so renaming a property does not change the JSON
    /// payload.
    /// </summary>
    [JsonPropertyName("client_name")]
    public string ClientName { get; init; }

    [JsonPropertyName("redirect_uris")]
    public IReadOnlyList<string> RedirectUris { get; init; }

    [JsonPropertyName("post_logout_redirect_uris")]
    public IReadOnlyList<string>? PostLogoutRedirectUris { get; init; }

    [JsonPropertyName("grant_types")]
    public IReadOnlyList<string>? GrantTypes { get; init; }

    [JsonPropertyName("token_endpoint_auth_method")]
    public string? TokenEndpointAuthMethod { get; init; }

    [JsonPropertyName("application_type")]
    public string? ApplicationType { get; init; }

    /// <summary>
    /// This is one string, and OAuth registration expects scopes separated by spaces.
    /// </summary>
    [JsonPropertyName("scope")]
    public string? Scope { get; init; }

    [JsonPropertyName("id_token_signed_response_alg")]
    public string? IdTokenSignedResponseAlg { get; init; }

    [JsonPropertyName("backchannel_logout_uri")]
    public string? BackchannelLogoutUri { get; init; }

    /// <summary>
    /// This is nullable, so leaving the preference unstated is a different value from sending
    /// false.
    /// </summary>
    [JsonPropertyName("dpop_bound_access_tokens")]
    public bool? DPoPBoundAccessTokens { get; init; }

    [JsonPropertyName("webhook_url")]
    public string? WebhookUrl { get; init; }

    [JsonPropertyName("webhook_events")]
    public IReadOnlyList<string>? WebhookEvents { get; init; }

    [JsonPropertyName("logo_uri")]
    public string? LogoUri { get; init; }

    [JsonPropertyName("client_uri")]
    public string? ClientUri { get; init; }

    [JsonPropertyName("policy_uri")]
    public string? PolicyUri { get; init; }

    [JsonPropertyName("tos_uri")]
    public string? TosUri { get; init; }
}

/// <summary>
/// Registered client response.
/// </summary>
public sealed record ClientRegistrationResponse
{
    /// <summary>
    /// This stays an empty string when the response has no client_id member.
    /// </summary>
    [JsonPropertyName("client_id")]
    public string ClientId { get; init; } = "";

    /// <summary>
    /// This, the registration access token and the webhook secret are credentials. The ToString
    /// override prints only ClientId and Status, so none of them appear in the text form a record
    /// would otherwise produce with every property.
    /// </summary>
    [JsonPropertyName("client_secret")]
    public string? ClientSecret { get; init; }

    [JsonPropertyName("registration_access_token")]
    public string? RegistrationAccessToken { get; init; }

    [JsonPropertyName("registration_client_uri")]
    public string? RegistrationClientUri { get; init; }

    [JsonPropertyName("webhook_secret")]
    public string? WebhookSecret { get; init; }

    [JsonPropertyName("status")]
    public string? Status { get; init; }

    [JsonPropertyName("client_name")]
    public string? ClientName { get; init; }

    [JsonPropertyName("redirect_uris")]
    public IReadOnlyList<string>? RedirectUris { get; init; }

    [JsonPropertyName("token_endpoint_auth_method")]
    public string? TokenEndpointAuthMethod { get; init; }

    [JsonPropertyName("scope")]
    public string? Scope { get; init; }

    /// <summary>
    /// Returns a description that leaves out the secrets.
    /// </summary>
    /// <returns>Client id and status.</returns>
    public override string ToString() => $"ClientRegistrationResponse {{ ClientId = {ClientId}, Status = {Status} }}";
}
