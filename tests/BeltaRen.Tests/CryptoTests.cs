/*
 * Checks the client-side crypto helpers against values computed by hand. A DPoP proof must verify
 * under the public JWK in its own header and carry the normalised method, the URL without query or
 * fragment, the nonce, a hash of the access token and a token id. Its thumbprint and its export
 * and import round trip are checked too. PKCE codes must use S256, with a verifier of legal length
 * and a challenge equal to the verifier's base64url SHA-256.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BeltaRen.Tests;

public class CryptoTests
{
    [Fact]
    public void DPoPProofIsSignedByItsKeyAndCarriesTheRequest()
    {
        using DPoPKey key = DPoPKey.Generate();
        var now = DateTimeOffset.FromUnixTimeSeconds(1_700_000_000);

        string proof = key.CreateProof("post", "https://as.test/token?x=1#f", "n-1", now, accessToken: "at-1");

        JwsToken jws = JwsToken.Parse(proof);
        Assert.Equal("dpop+jwt", jws.Typ);
        Assert.Equal("ES256", jws.Alg);
        var jwk = jws.Header.GetProperty("jwk").Deserialize<JsonWebKey>()!;
        Assert.True(JwsVerifier.Verify(jws, jwk));

        JsonElement claims = jws.Payload;
        Assert.Equal("POST", claims.GetProperty("htm").GetString());
        Assert.Equal("https://as.test/token", claims.GetProperty("htu").GetString());
        Assert.Equal(1_700_000_000, claims.GetProperty("iat").GetInt64());
        Assert.Equal("n-1", claims.GetProperty("nonce").GetString());
        // ath is the base64url SHA-256 of the access token's ASCII bytes.
        Assert.Equal(B64.Url(SHA256.HashData(Encoding.ASCII.GetBytes("at-1"))), claims.GetProperty("ath").GetString());
        Assert.False(string.IsNullOrEmpty(claims.GetProperty("jti").GetString()));

        // RFC 7638 thumbprint over the required members in lexicographic order.
        string canonical = $$"""{"crv":"P-256","kty":"EC","x":"{{jwk.X}}","y":"{{jwk.Y}}"}""";
        Assert.Equal(B64.Url(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))), key.Thumbprint);

        // A key restored from its export signs proofs the same public key verifies.
        using DPoPKey restored = DPoPKey.Import(key.Export());
        // This proof has no nonce and no access token, and it is checked against the original
        // key's JWK, so a pass shows the import restored the same key pair.
        Assert.True(JwsVerifier.Verify(JwsToken.Parse(restored.CreateProof("GET", "https://rs.test/me", null, now)), jwk));
    }

    [Fact]
    public void PkceChallengeIsS256OfTheVerifier()
    {
        PkceCodes codes = Pkce.Create();

        Assert.Equal("S256", codes.CodeChallengeMethod);
        Assert.InRange(codes.CodeVerifier.Length, 43, 128);
        Assert.Equal(B64.Url(SHA256.HashData(Encoding.ASCII.GetBytes(codes.CodeVerifier))), codes.CodeChallenge);
        // Two Create calls returning different verifiers shows that each verifier is freshly
        // generated.
        Assert.NotEqual(codes.CodeVerifier, Pkce.Create().CodeVerifier);
    }

    /// <summary>
    /// "too-short" has 9 characters, below the minimum of 43. The second string has 50 characters,
    /// within range, so it is refused for its spaces.
    /// </summary>
    [Theory]
    [InlineData("too-short")]
    [InlineData("contains a space contains a space contains a space")]
    public void PkceRejectsInvalidVerifiers(string verifier) =>
        Assert.Throws<ArgumentException>(() => Pkce.ComputeChallenge(verifier));
}
