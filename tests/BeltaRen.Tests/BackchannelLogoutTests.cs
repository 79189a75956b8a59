/*
 * Tests that the back-channel logout verifier accepts an RS256 logout token signed by the key in
 * its JWKS, reports its subject, session and token id, and refuses the same token a second time.
 * Each token comes from LogoutToken, whose optional arguments change one property at a time, so
 * every rejected case differs from a valid token in only one way.
 */
using System.Security.Cryptography;

namespace BeltaRen.Tests;

public class BackchannelLogoutTests
{
    private const string Issuer = "https://issuer.test";
    private readonly RSA _rsa = RSA.Create(2048);

    private BackchannelLogoutVerifier CreateVerifier()
    {
        var keys = new JsonWebKeySet { Keys = [JsonWebKey.FromRsa(_rsa, "k1")] };
        return new BackchannelLogoutVerifier(new TokenValidator(JwksCache.FromKeys(keys), Issuer), "app1");
    }

    /// <summary>
    /// extra is spliced into the payload just before its closing brace, so it must begin with a
    /// comma, as the nonce case's value does.
    /// </summary>
    private string LogoutToken(string aud = "app1", string jti = "j1", string extra = "", string typ = "logout+jwt")
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // exp is set 120 seconds after iat. The $$ and $$$ raw strings use doubled and tripled
        // braces for holes, so the JSON's own braces, including the empty events object, stay
        // literal.
        return B64.SignRs256(_rsa, $$"""{"alg":"RS256","kid":"k1","typ":"{{typ}}"}""",
            $$$"""{"iss":"{{{Issuer}}}","aud":"{{{aud}}}","iat":{{{now}}},"exp":{{{now + 120}}},"jti":"{{{jti}}}","sub":"u1","sid":"s1","events":{"http://schemas.openid.net/event/backchannel-logout":{}}{{{extra}}}}""");
    }

    [Fact]
    public async Task ValidTokenNamesTheSessionAndCannotBeReplayed()
    {
        var verifier = CreateVerifier();
        string token = LogoutToken();

        BackchannelLogoutRequest req = await verifier.ValidateAsync(token);

        Assert.Equal("u1", req.Subject);
        Assert.Equal("s1", req.SessionId);
        Assert.Equal("j1", req.JwtId);
        // The second call presents the same jti "j1" to the same verifier.
        var replay = await Assert.ThrowsAsync<BeltaRenException>(() => verifier.ValidateAsync(token));
        Assert.Equal("invalid_request", replay.Error);
    }

    [Theory]
    [InlineData("audience")]
    [InlineData("nonce")]
    [InlineData("typ")]
    [InlineData("signature")]
    public async Task InvalidTokenIsRejected(string fault)
    {
        // "audience" uses "other-app" instead of the verifier's "app1", "nonce" adds a nonce
        // claim, and "typ" swaps logout+jwt for plain JWT.
        string token = fault switch
        {
            "audience" => LogoutToken(aud: "other-app"),
            "nonce" => LogoutToken(extra: ",\"nonce\":\"n\""),
            "typ" => LogoutToken(typ: "JWT"),
            _ => B64.SignRs256(RSA.Create(2048), """{"alg":"RS256","kid":"k1","typ":"logout+jwt"}""", "{}"),
        };

        // Every case must fail with the same error code, whatever the cause.
        var ex = await Assert.ThrowsAsync<BeltaRenException>(() => CreateVerifier().ValidateAsync(token));
        Assert.Equal("invalid_request", ex.Error);
    }
}
