/*
 * Splits a compact JWS into three base64url segments and parses the header and payload, which must
 * both be JSON objects. It also keeps the exact signing input and the raw signature bytes for a
 * later signature check. Parse is the only way to build an instance, and every rejection it raises
 * is a BeltaRenException with code invalid_token. Alg, Kid and Typ read the header on each access.
 */
using System.Text;
using System.Text.Json;
using BeltaRen.Internal;

namespace BeltaRen;

/// <summary>A compact JWS, fully parsed. The signature is NOT yet verified.</summary>
public sealed class JwsToken
{
    private JwsToken(JsonElement header, JsonElement payload, byte[] signingInput, byte[] signature)
    {
        Header = header;
        Payload = payload;
        SigningInput = signingInput;
        Signature = signature;
    }

    public JsonElement Header { get; }
    public JsonElement Payload { get; }
    internal byte[] SigningInput { get; }
    internal byte[] Signature { get; }

    /// <summary>
    /// A null lookup result becomes an empty string, which the verifier's supported-algorithm check
    /// rejects.
    /// </summary>
    public string Alg => Json.GetString(Header, "alg") ?? "";
    public string? Kid => Json.GetString(Header, "kid");
    public string? Typ => Json.GetString(Header, "typ");

    public static JwsToken Parse(string compact)
    {
        // The cap is 16 * 1024 = 16384 characters, and it is checked before any splitting or
        // decoding.
        if (string.IsNullOrEmpty(compact) || compact.Length > 16 * 1024)
        {
            throw Invalid("Token is empty or too large.");
        }

        var parts = compact.Split('.');
        if (parts.Length != 3)
        {
            throw Invalid("Token is not a compact JWS.");
        }

        if (!Base64Url.TryDecode(parts[0], out var headerBytes)
            || !Base64Url.TryDecode(parts[1], out var payloadBytes)
            || !Base64Url.TryDecode(parts[2], out var sig))
        {
            throw Invalid("Token segments are not base64url.");
        }

        JsonElement header;
        JsonElement payload;
        try
        {
            using var h = JsonDocument.Parse(headerBytes);
            // Cloning detaches the element from the JsonDocument, which the using statement
            // disposes when this block ends.
            header = h.RootElement.Clone();
            using var p = JsonDocument.Parse(payloadBytes);
            payload = p.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            throw Invalid("Token header or payload is not JSON.", ex);
        }

        if (header.ValueKind != JsonValueKind.Object || payload.ValueKind != JsonValueKind.Object)
        {
            throw Invalid("Token header and payload must be JSON objects.");
        }

        // The signing input is the two segments as received, not re-encoded from the parsed JSON,
        // because the signature covers those exact characters.
        return new JwsToken(header, payload, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), sig);
    }

    private static BeltaRenException Invalid(string detail, Exception? inner = null) =>
        new("invalid_token", detail, innerException: inner);
}
