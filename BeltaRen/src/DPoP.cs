using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BeltaRen.Internal;

namespace BeltaRen;

/// <summary>Serializable ES256/P-256 private key material; keep it secret (it is the DPoP proof-of-possession key).</summary>
public sealed record DPoPKeyData
{
    [JsonPropertyName("kty")] public string Kty { get; init; } = "EC";
    [JsonPropertyName("crv")] public string Crv { get; init; } = "P-256";
    [JsonPropertyName("x")] public string X { get; init; } = "";
    [JsonPropertyName("y")] public string Y { get; init; } = "";
    [JsonPropertyName("d")] public string D { get; init; } = "";

    /// <summary>
    /// Prints no coordinates, so logging the record never exposes d.
    /// </summary>
    public override string ToString() => "DPoPKeyData { kty = EC, crv = P-256 }";
}

/// <summary>An ES256/P-256 DPoP proof-of-possession key: generates, imports, exports, and signs RFC 9449 proof JWTs by hand
/// (JCS-canonical JWK thumbprint, minimal-length base64url — nothing depends on default `JsonSerializer` ordering). Use
/// <see cref="Import"/>/<see cref="Export"/> to persist and restore across processes.</summary>
public sealed class DPoPKey : IDisposable
{
    private readonly ECDsa _ec;
    private DPoPKey(ECDsa ec)
    {
        _ec = ec;
        var p = ec.ExportParameters(false);
        X = Base64Url.Encode(p.Q.X!);
        Y = Base64Url.Encode(p.Q.Y!);
        // Members are in lexicographic order with no whitespace, as thumbprint input requires.
        // Reordering or adding spacing changes Thumbprint.
        // The jwk, already in thumbprint-input form.
        var publicJwkJson = "{\"crv\":\"P-256\",\"kty\":\"EC\",\"x\":\"" + X + "\",\"y\":\"" + Y + "\"}";
        Thumbprint = Base64Url.Encode(SHA256.HashData(Encoding.UTF8.GetBytes(publicJwkJson)));
    }

    internal string X { get; }
    internal string Y { get; }

    /// <summary>The RFC 7638 JWK thumbprint of the public key.</summary>
    public string Thumbprint { get; }

    /// <summary>Generates a fresh P-256 key pair.</summary>
    public static DPoPKey Generate() => new(ECDsa.Create(ECCurve.NamedCurves.nistP256));

    /// <summary>Imports serialized key material back into a usable key.</summary>
    public static DPoPKey Import(DPoPKeyData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Only kty and crv are checked here, and DPoPKeyData defaults both, so data built without
        // setting them passes.
        if (data.Kty != "EC" || data.Crv != "P-256")
        {
            throw new ArgumentException("Only EC P-256 DPoP keys are supported.", nameof(data));
        }
        var ec = ECDsa.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            D = Base64Url.Decode(data.D),
            Q = new ECPoint { X = Base64Url.Decode(data.X), Y = Base64Url.Decode(data.Y) },
        });
        return new DPoPKey(ec);
    }

    /// <summary>Exports this key for serialization and later <see cref="Import"/>.</summary>
    public DPoPKeyData Export()
    {
        // Includes the private scalar d, so the result must be kept as secret as the key.
        var p = _ec.ExportParameters(true);
        return new DPoPKeyData
        {
            X = Base64Url.Encode(p.Q.X!),
            Y = Base64Url.Encode(p.Q.Y!),
            D = Base64Url.Encode(p.D!),
        };
    }

    public string CreateProof(string method, string url, string? nonce, DateTimeOffset now, string? accessToken = null)
    {
        // The htu claim drops query and fragment: "/token?a=1#f" becomes "/token".
        url = url.Split(['?', '#'])[0];
        using var payloadStream = new MemoryStream();
        using (var w = new Utf8JsonWriter(payloadStream))
        {
            w.WriteStartObject();
            w.WriteString("jti", Base64Url.Random(16));
            w.WriteString("htm", method.ToUpperInvariant());
            w.WriteString("htu", url);
            w.WriteNumber("iat", now.ToUnixTimeSeconds());
            // An empty nonce is omitted exactly like null.
            if (!String.IsNullOrEmpty(nonce)) w.WriteString("nonce", nonce);
            // ath binds the proof to the access token as base64url of SHA-256 over its ASCII
            // bytes. Null omits the claim.
            if (accessToken is not null)
            {
                w.WriteString("ath", Base64Url.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(accessToken))));
            }
            w.WriteEndObject();
        }
        // Member order here differs from the thumbprint JSON. The header carries only the public x
        // and y and is signed exactly as written.
        var header = "{\"typ\":\"dpop+jwt\",\"alg\":\"ES256\",\"jwk\":{\"kty\":\"EC\",\"crv\":\"P-256\",\"x\":\"" + X + "\",\"y\":\"" + Y + "\"}}";
        var signingInput = Base64Url.Encode(Encoding.UTF8.GetBytes(header)) + "." + Base64Url.Encode(payloadStream.ToArray());
        // JWS ES256 needs the raw fixed-length r||s form, 64 bytes for P-256, not DER.
        var signature = _ec.SignData(Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return signingInput + "." + Base64Url.Encode(signature);
    }

    public void Dispose() => _ec.Dispose();

    public override string ToString() => $"DPoPKey {{ Thumbprint = {Thumbprint} }}";
}
