/*
 * Checks a parsed JWS signature against one JWK, for the RS, PS and ES families at 256, 384 and
 * 512 bits. The token's alg must be in the supported set and must agree with the key's alg. The
 * code then branches on the first letter to rebuild an ECDsa or RSA public key from the JWK
 * members. A wrong key type, curve, signature length or modulus size returns false, as do
 * cryptographic and format exceptions.
 */
using System.Collections.Frozen;
using System.Security.Cryptography;

namespace BeltaRen;

/// <summary>Verifies JWS signatures. Only asymmetric algorithms; "none" and HMAC are refused outright.</summary>
public static class JwsVerifier
{
    public static readonly IReadOnlySet<string> SupportedAlgorithms = new HashSet<string>(StringComparer.Ordinal)
    {
        "RS256", "RS384", "RS512", "PS256", "PS384", "PS512", "ES256", "ES384", "ES512",
    };

    /// <summary>Verifies the token signature against a key. Does not cover the claims.</summary>
    /// <returns>True when the signature is valid. Any malformation returns false rather than throwing.</returns>
    public static bool Verify(JwsToken token, JsonWebKey key)
    {
        ArgumentNullException.ThrowIfNull(token);
        ArgumentNullException.ThrowIfNull(key);

        var alg = token.Alg;
        // The key's alg must not contradict the token's algorithm.
        if (!SupportedAlgorithms.Contains(alg) || (key.Alg is not null && key.Alg != alg))
        {
            return false;
        }

        HashAlgorithmName hash;
        try
        {
            // The supported-set check above guarantees a 256, 384 or 512 suffix, so HashFor cannot
            // throw here. For ES512 it gives SHA-512 with curve P-521.
            hash = HashFor(alg);
            if (alg[0] == 'E')
            {
                if (key.Kty != "EC" || key.X is null || key.Y is null)
                {
                    return false;
                }

                // Size is the byte length of one coordinate and of each signature half. P-521
                // needs 66 bytes, so an ES512 signature must be 132 bytes, and an ES256 signature
                // 64.
                var (curve, size) = alg switch
                {
                    "ES256" => (ECCurve.NamedCurves.nistP256, 32),
                    "ES384" => (ECCurve.NamedCurves.nistP384, 48),
                    _ => (ECCurve.NamedCurves.nistP521, 66),
                };
                var expectedCrv = alg switch { "ES256" => "P-256", "ES384" => "P-384", _ => "P-521" };
                if (key.Crv != expectedCrv || token.Signature.Length != size * 2)
                {
                    return false;
                }

                // Import the public point only.
                using var ec = ECDsa.Create(new ECParameters
                {
                    Curve = curve,
                    Q = new ECPoint { X = Pad(Internal.Base64Url.Decode(key.X), size), Y = Pad(Internal.Base64Url.Decode(key.Y), size) },
                });
                // The fixed-field format reads the signature as r and s concatenated, each size
                // bytes long, which matches the length check above.
                return ec.VerifyData(token.SigningInput, token.Signature, hash, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            }
            else
            {
                if (key.Kty != "RSA" || key.N is null || key.E is null)
                {
                    return false;
                }

                // Refuse small moduli.
                byte[] modulus = Internal.Base64Url.Decode(key.N);
                // This requires at least 255 bytes. A 256-byte modulus gives 2048 and passes, 255
                // bytes gives 2040 and passes, and 254 bytes gives 2032 and is refused.
                if (modulus.Length * 8 < 2040)
                {
                    return false;
                }

                using var rsa = RSA.Create(new RSAParameters
                {
                    Modulus = modulus,
                    Exponent = Internal.Base64Url.Decode(key.E),
                });
                // PS algorithms use PSS padding, and RS algorithms use PKCS #1 v1.5.
                var padding = alg[0] == 'P' ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1;
                return rsa.VerifyData(token.SigningInput, token.Signature, hash, padding);
            }
        }
        catch (CryptographicException)
        {
            return false;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    internal static HashAlgorithmName HashFor(string alg) => alg[^3..] switch
    {
        "256" => HashAlgorithmName.SHA256,
        "384" => HashAlgorithmName.SHA384,
        "512" => HashAlgorithmName.SHA512,
        _ => throw new NotSupportedException("Unsupported algorithm."),
    };

    /// <summary>
    /// Left-pads a decoded coordinate with zeros to the curve's field size. For example, a 31-byte
    /// X becomes 32 bytes with one leading zero. A longer value throws, and Verify turns that into
    /// false.
    /// </summary>
    private static byte[] Pad(byte[] b, int size)
    {
        if (b.Length == size)
        {
            return b;
        }

        if (b.Length > size)
        {
            throw new CryptographicException("EC coordinate too long.");
        }

        var padded = new byte[size];
        Buffer.BlockCopy(b, 0, padded, size - b.Length, b.Length);
        return padded;
    }
}
