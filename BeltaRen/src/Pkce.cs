using System;
using System.Security.Cryptography;
using System.Text;
using BeltaRen.Internal;

namespace BeltaRen;

/// <summary>
/// A PKCE verifier plus its S256 challenge (RFC 7636).
/// </summary>
public sealed record PkceCodes(string CodeVerifier, string CodeChallenge)
{
    /// <summary>Always <c>"S256"</c>.</summary>
    public string CodeChallengeMethod => "S256";
}

/// <summary>PKCE primitives: random verifier/state values and the S256 challenge.</summary>
public static class Pkce
{
    /// <summary>Creates a fresh code verifier and its S256 challenge.</summary>
    public static PkceCodes Create()
    {
        string verifier = CreateCodeVerifier();
        return new PkceCodes(verifier, ComputeChallenge(verifier));
    }

    /// <summary>
    /// A random code verifier: the base64url of <paramref name="randomBytes"/> random bytes
    /// (32–96 accepted, 48 default).
    /// </summary>
    public static string CreateCodeVerifier(int randomBytes = 48)
    {
        // Base64url turns n bytes into ceil(4n/3) unpadded characters: 32 gives 43, 48 gives 64,
        // 96 gives 128, which matches the verifier length limits.
        if (randomBytes is < 32 or > 96)
        {
            throw new ArgumentOutOfRangeException(nameof(randomBytes),
                "Must be between 32 and 96 bytes (43–128 characters).");
        }

        return Base64Url.Random(randomBytes);
    }

    /// <summary>Computes the S256 code challenge for a code verifier.</summary>
    public static string ComputeChallenge(string codeVerifier)
    {
        ArgumentNullException.ThrowIfNull(codeVerifier);
        // Checked before hashing, so the ASCII encoding below is lossless; non-ASCII characters
        // would otherwise be silently replaced.
        if (codeVerifier.Length is < 43 or > 128)
        {
            throw new ArgumentException("code_verifier must be 43–128 characters.", nameof(codeVerifier));
        }

        foreach (char ch in codeVerifier)
        {
            bool allowed = ch is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9')
                or '-' or '.' or '_' or '~';
            if (!allowed)
            {
                throw new ArgumentException("code_verifier contains invalid characters.", nameof(codeVerifier));
            }
        }

        // S256 is base64url(SHA-256(ASCII verifier)); the 32-byte digest always encodes to 43
        // characters.
        byte[] digest = SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier));
        return Base64Url.Encode(digest);
    }

    /// <summary>A random base64url value, e.g. for the authorization request's <c>state</c>.</summary>
    public static string RandomValue() => Base64Url.Random(32);
}
