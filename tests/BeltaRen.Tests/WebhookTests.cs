/*
 * Checks that WebhookVerifier accepts its own signatures and rejects bad ones. A delivery signed
 * with Sign over a message id, a Unix timestamp and the body passes VerifyAndParse and yields the
 * typed event. A changed body, or a timestamp 301 seconds off in either direction, makes Verify
 * throw WebhookVerificationException.
 */
using System.Text;

namespace BeltaRen.Tests;

public class WebhookTests
{
    private const string Secret = "whbha_o3BbewF9GGkunM8cf9JjrUZboMTpSKFgXxI9Gxo0RH==";
    /// <summary>
    /// Kept as raw bytes because the signature is checked over exactly these bytes; the tampered
    /// case relies on a one-character change to them.
    /// </summary>
    private static readonly byte[] Body = Encoding.UTF8.GetBytes(
        """{"id":"evt_1","seq":7,"type":"user.updated","occurred_at":"2025-01-01T00:00:00Z","data":{"sub":"u1","profile_version":3}}""");

    [Fact]
    public void ValidDeliveryIsVerifiedAndParsed()
    {
        var verifier = new WebhookVerifier(Secret);
        long ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var headers = new Dictionary<string, string>
        {
            ["webhook-id"] = "msg_1",
            ["webhook-timestamp"] = ts.ToString(),
            // Several signatures may be sent; one match is enough.
            ["webhook-signature"] = "v1,AAAA " + verifier.Sign("msg_1", ts, Body),
        };

        // Headers are read through a lookup delegate, and GetValueOrDefault yields null for any
        // name the dictionary lacks.
        ProfileEvent evt = verifier.VerifyAndParse(h => headers.GetValueOrDefault(h), Body);

        Assert.Equal(EventTypes.UserUpdated, evt.Type);
        Assert.Equal(7, evt.Seq);
        Assert.Equal("u1", evt.Data?.Sub);
        Assert.Equal(3, evt.Data?.ProfileVersion);
    }

    [Theory]
    [InlineData("tampered", 0)]
    [InlineData("expired", -301)]
    [InlineData("future", 301)]
    public void BadDeliveryIsRejected(string kind, int skewSeconds)
    {
        var verifier = new WebhookVerifier(Secret);
        // For example, a skew of -301 puts the timestamp 301 seconds in the past and 301 puts it
        // 301 seconds ahead. The tampered case keeps the current time, so only the body differs.
        long ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + skewSeconds;
        string signature = verifier.Sign("msg_1", ts, Body);
        // The signature is made over the original body before u1 becomes u2, so it no longer
        // matches the bytes that are checked.
        byte[] body = kind == "tampered" ? Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Body).Replace("u1", "u2")) : Body;

        Assert.Throws<WebhookVerificationException>(() => verifier.Verify("msg_1", ts.ToString(), signature, body));
    }
}
