using System.Buffers;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BeltaRen.Internal;

namespace BeltaRen;

/// <summary>Thrown when a webhook delivery fails verification.</summary>
public sealed class WebhookVerificationException : Exception
{
    public WebhookVerificationException(string message)
        : base(message)
    {
    }
}

/// <summary>Verifies webhook deliveries signed with the shared secret.</summary>
public sealed class WebhookVerifier
{
    private const string Prefix = "whsec_";

    private readonly byte[] key;
    private readonly TimeProvider time;

    /// <summary>How far the delivery timestamp may drift from the local clock (default five minutes).</summary>
    public TimeSpan Tolerance { get; init; } = TimeSpan.FromMinutes(5);

    public WebhookVerifier(string secret, TimeProvider? timeProvider = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(secret);
        // The "whsec_" prefix is optional. The remainder must be base64, and its decoded bytes are
        // the HMAC key.
        var material = secret.StartsWith(Prefix, StringComparison.Ordinal) ? secret[Prefix.Length..] : secret;
        try { key = Convert.FromBase64String(material); }
        catch (FormatException ex) { throw new ArgumentException("Webhook secret is not valid base64.", nameof(secret), ex); }
        time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>The signature a sender holding the same secret computes for the delivery.</summary>
    public string Sign(string webhookId, long timestamp, ReadOnlySpan<byte> body)
    {
        // The signing input is "id.timestamp." in UTF-8 followed by the raw body bytes, e.g.
        // "msg_1.1700000000." plus the body. The invariant culture keeps the digits unlocalized.
        var prefix = Encoding.UTF8.GetBytes($"{webhookId}.{timestamp.ToString(CultureInfo.InvariantCulture)}.");
        var signingInput = new byte[prefix.Length + body.Length];
        prefix.CopyTo(signingInput, 0);
        body.CopyTo(signingInput.AsSpan(prefix.Length));
        return "v1," + Convert.ToBase64String(HMACSHA256.HashData(key, signingInput));
    }

    /// <summary>
    /// Verifies a delivery. Throws <see cref="WebhookVerificationException"/> on any failure.
    /// </summary>
    public void Verify(string webhookId, string webhookTimestamp, string webhookSignature, ReadOnlySpan<byte> body)
    {
        if (string.IsNullOrEmpty(webhookId) || string.IsNullOrEmpty(webhookTimestamp) || string.IsNullOrEmpty(webhookSignature))
        {
            throw new WebhookVerificationException("Missing webhook-id, webhook-timestamp or webhook-signature header.");
        }

        // NumberStyles.None rejects signs, spaces and decimal points, so only plain digits such as
        // "1700000000" parse.
        if (!long.TryParse(webhookTimestamp, NumberStyles.None, CultureInfo.InvariantCulture, out var timestamp))
        {
            throw new WebhookVerificationException("Invalid webhook-timestamp.");
        }

        // Drift counts in both directions and Tolerance truncates to whole seconds. With the
        // default, 300 seconds passes, while 301 seconds in the past or future fails.
        var age = Math.Abs(time.GetUtcNow().ToUnixTimeSeconds() - timestamp);
        if (age > (long)Tolerance.TotalSeconds)
        {
            throw new WebhookVerificationException("Webhook timestamp is outside the allowed tolerance.");
        }

        var expected = Encoding.ASCII.GetBytes(Sign(webhookId, timestamp, body));
        // The header may carry several space-separated signatures, and any matching "v1," entry
        // accepts the delivery. Candidates of a different length simply fail the fixed-time
        // compare.
        foreach (var candidate in webhookSignature.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (candidate.StartsWith("v1,", StringComparison.Ordinal) &&
                CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(candidate), expected))
            {
                return;
            }
        }

        throw new WebhookVerificationException("No matching webhook signature.");
    }

    /// <summary>Verifies a delivery whose body is kept as a string (signature is computed over the raw UTF-8 bytes).</summary>
    public void Verify(string webhookId, string webhookTimestamp, string webhookSignature, string body) =>
        Verify(webhookId, webhookTimestamp, webhookSignature, Encoding.UTF8.GetBytes(body ?? ""));

    /// <summary>Returns whether the delivery verifies instead of throwing on a verification failure.</summary>
    public bool TryVerify(string webhookId, string webhookTimestamp, string webhookSignature, ReadOnlySpan<byte> body)
    {
        try
        {
            Verify(webhookId, webhookTimestamp, webhookSignature, body);
            return true;
        }
        catch (WebhookVerificationException)
        {
            return false;
        }
    }

    /// <summary>Verifies the delivery and deserializes the <see cref="ProfileEvent"/>.</summary>
    public ProfileEvent VerifyAndParse(Func<string, string?> headers, byte[] body)
    {
        ArgumentNullException.ThrowIfNull(headers);
        ArgumentNullException.ThrowIfNull(body);
        // Verification runs on the raw bytes before any parsing, so an unverified body is never
        // deserialized.
        Verify(headers("webhook-id"), headers("webhook-timestamp"), headers("webhook-signature"), body);
        try
        {
            // A JSON null becomes "Empty event", and malformed JSON is rethrown as a verification
            // failure, so callers catch a single exception type.
            return JsonSerializer.Deserialize<ProfileEvent>(body, Json.Options)
                ?? throw new WebhookVerificationException("Empty event.");
        }
        catch (JsonException ex)
        {
            throw new WebhookVerificationException("Webhook body is not a valid event: " + ex.Message);
        }
    }
}
