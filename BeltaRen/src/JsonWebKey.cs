/*
 * Builds and carries the public part of an RSA or EC key in JWK form. JSON member names are fixed
 * by attributes, so the records read and write standard JWK and JWKS documents. Both factory
 * methods base64url-encode exported public parameters and mark the key for signatures. The EC
 * factory uses CurveName to get the crv value. JsonWebKeySet wraps a list of these keys.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using BeltaRen.Internal;

namespace BeltaRen;

/// <summary>A JSON Web Key, only the public members (RSA or EC).</summary>
public sealed record JsonWebKey
{
    /// <summary>
    /// Defaults to an empty string rather than null, so a key without kty matches neither "RSA" nor
    /// "EC" in later type checks.
    /// </summary>
    [JsonPropertyName("kty")] public string Kty { get; init; } = "";
    [JsonPropertyName("kid")] public string? Kid { get; init; }
    [JsonPropertyName("alg")] public string? Alg { get; init; }
    [JsonPropertyName("use")] public string? Use { get; init; }
    [JsonPropertyName("n")] public string? N { get; init; }
    [JsonPropertyName("e")] public string? E { get; init; }
    [JsonPropertyName("crv")] public string? Crv { get; init; }
    [JsonPropertyName("x")] public string? X { get; init; }
    [JsonPropertyName("y")] public string? Y { get; init; }

    public static JsonWebKey FromRsa(RSA rsa, string? kid = null, string alg = "RS256")
    {
        // Passing false exports only the modulus and exponent, so no private material reaches the
        // JWK.
        var p = rsa.ExportParameters(false);
        return new JsonWebKey
        {
            Kty = "RSA", Kid = kid, Alg = alg, Use = "sig",
            N = Base64Url.Encode(p.Modulus!),
            E = Base64Url.Encode(p.Exponent!),
        };
    }

    public static JsonWebKey FromECDsa(ECDsa ec, string? kid = null, string? alg = null)
    {
        var p = ec.ExportParameters(false);
        var crv = CurveName(p.Curve);
        return new JsonWebKey
        {
            Kty = "EC", Kid = kid, Alg = alg, Use = "sig",
            Crv = crv,
            X = Base64Url.Encode(p.Q.X!),
            Y = Base64Url.Encode(p.Q.Y!),
        };
    }

    internal static string CurveName(ECCurve curve)
    {
        // The OID value is matched first. The friendly name is tried only when that value is
        // absent or not one of the three. A curve that matches neither throws
        // NotSupportedException, so FromECDsa fails instead of returning a key without crv.
        var oid = curve.Oid?.Value;
        var friendly = curve.Oid?.FriendlyName;
        return oid switch
        {
            "1.2.840.10045.3.1.7" => "P-256",
            "1.3.132.0.34" => "P-384",
            "1.3.132.0.35" => "P-521",
            _ => friendly switch
            {
                "nistP256" or "ECDSA_P256" => "P-256",
                "nistP384" or "ECDSA_P384" => "P-384",
                "nistP521" or "ECDSA_P521" => "P-521",
                _ => throw new NotSupportedException("Unsupported EC curve.")
            }
        };
    }
}

/// <summary>A JWK Set (JSON Web Key Set, or JWKS).</summary>
public sealed record JsonWebKeySet
{
    [JsonPropertyName("keys")] public IReadOnlyList<JsonWebKey> Keys { get; init; } = Array.Empty<JsonWebKey>();
}
