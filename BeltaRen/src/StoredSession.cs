using System;
using System.Text.Json.Serialization;

namespace BeltaRen;

/// <summary>Everything retained locally so the library can resolve tokens non-interactively after a process restart.</summary>
public sealed record StoredSession
{
    /// <summary>
    /// A file without "version" keeps the initializer value 1, because missing JSON properties
    /// leave defaults in place.
    /// </summary>
    [JsonPropertyName("version")] public int Version { get; init; } = 1;

    [JsonPropertyName("tokens")] public TokenSet? Tokens { get; init; }
    [JsonPropertyName("profile")] public UserProfile? Profile { get; init; }
    [JsonPropertyName("profile_etag")] public string? ProfileETag { get; init; }
    /// <summary>
    /// The DPoP key is stored alongside the tokens so it can be used again after a restart.
    /// </summary>
    [JsonPropertyName("dpop_key")] public DPoPKeyData? DPoPKey { get; init; }

    /// <summary>Describes the session without any token material.</summary>
    public override string ToString() => $"StoredSession {{ SignedIn = {Tokens is not null}, Sub = {Profile?.Sub} }}";
}
