/*
 * Checks client-side rules that need no server. The cases are RSA password encryption against the
 * private key file in the repo's stubs folder, the notification URI parser and its round trip, and
 * the table of when to alert. They also cover MessageText's unescaping, parsing, previews,
 * truncation, sizes and times, and update-manifest checking with Ed25519 signatures made through
 * BouncyCastle.
 */
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using VelbeTor.Desktop.Models;
using VelbeTor.Desktop.Services;

namespace DaldaRa.Tests;

public class ServiceRuleTests
{
    [Fact]
    public void PasswordCipherOutputDecryptsWithTheServerKey()
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(File.ReadAllText(Path.Combine(TestEnvironment.RepoRoot(), "stubs", "DaldaRaServer", "rsa_private.pem")));
        var first = PasswordCipher.Encrypt("密码 p@ss");
        // The ciphertext is base64 and decrypts with PKCS#1 v1.5 padding back to the exact UTF-8
        // text.
        Assert.Equal("密码 p@ss", Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(first), RSAEncryptionPadding.Pkcs1)));
        // Random padding: the same password never encrypts the same way twice.
        Assert.NotEqual(first, PasswordCipher.Encrypt("密码 p@ss"));
    }

    /// <summary>
    /// The URI is the scheme, the host "message", then user, mode, peer and message id as path
    /// segments; an empty message id is allowed.
    /// </summary>
    [Theory]
    [InlineData("daldara-notification://message/7/2/15/abc-1", 7, 2, 15, "abc-1")]
    [InlineData("daldara-notification://message/7/1/15/", 7, 1, 15, "")]
    public void NotificationTargetReadsItsOwnUri(string uri, int user, int mode, int peer, string msg)
    {
        // Parse returns null on failure, so the ! is only for the valid inputs here.
        var target = NotificationTarget.Parse(uri)!;
        Assert.Equal(new NotificationTarget(user, mode, peer, msg), target);
        // ToUri must give back the same string that was parsed.
        Assert.Equal(uri, target.ToUri());
    }

    /// <summary>
    /// Each case is refused: null, another scheme, another host, mode 3, user 0, an extra segment,
    /// an encoded slash in the id, and a query string.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("https://message/7/2/15/abc")]
    [InlineData("daldara-notification://other/7/2/15/abc")]
    [InlineData("daldara-notification://message/7/3/15/abc")]
    [InlineData("daldara-notification://message/0/2/15/abc")]
    [InlineData("daldara-notification://message/7/2/15/abc/extra")]
    [InlineData("daldara-notification://message/7/2/15/a%2Fb")]
    [InlineData("daldara-notification://message/7/2/15/abc?x=1")]
    public void NotificationTargetRefusesOffSchemaInput(string? arg) => Assert.Null(NotificationTarget.Parse(arg));

    /// <summary>
    /// The arguments are: alerts enabled, own user id (fixed at 1), sender, message type, chat
    /// muted, window active, and chat currently shown. An alert comes only when every one of these
    /// allows it.
    /// </summary>
    [Theory]
    [InlineData(true, 2, MsgType.Text, false, false, false, true)]
    [InlineData(false, 2, MsgType.Text, false, false, false, false)]   // notifications off
    [InlineData(true, 2, MsgType.Text, true, false, false, false)]     // muted chat
    [InlineData(true, 1, MsgType.Text, false, false, false, false)]    // own message
    [InlineData(true, 2, MsgType.SysGroupMessageRevoke, false, false, false, false)] // system message
    [InlineData(true, 2, MsgType.E2E, false, false, false, true)]  // encrypted placeholder still notifies
    [InlineData(true, 2, MsgType.Text, false, true, true, false)]      // looking at this chat
    [InlineData(true, 2, MsgType.Text, false, true, false, true)]      // window active, other chat
    public void NotifyRulesDecideWhenToAlert(bool enabled, int from, int type, bool muted, bool active, bool current, bool expected)
        => Assert.Equal(expected, NotifyRules.ShouldNotify(enabled, 1, from, type, muted, active, current));

    [Fact]
    public void MessageTextDecodesParsesAndPreviews()
    {
        // HTML entities are unescaped, &amp; included.
        Assert.Equal("<b>&", MessageText.Unescape("&lt;b&gt;&amp;"));
        // A quote with an empty quote_id counts as no quote.
        Assert.Null(MessageText.ParseQuote("""{"quote_id":""}"""));
        // Quoted nickname and content are unescaped too.
        var quote = MessageText.ParseQuote("""{"quote_id":"m1","nickname":"A&amp;B","content":"x &lt; y"}""")!;
        Assert.Equal(("m1", "A&B", "x < y"), (quote.QuoteId, quote.Nickname, quote.Content));

        // Invalid JSON and null both return the same shared empty instance.
        Assert.Same(MessageText.ParseExtra("not json"), MessageText.ParseExtra(null));
        var extra = MessageText.ParseExtra("""{"owner_name":"Ann","members":[{"nickname":"Bo"},{"nickname":"Cy"}]}""");
        // The join preview is built from owner_name and the members' nicknames.
        Assert.Equal("Ann 邀请 Bo、Cy 加入了群聊", MessageText.Preview(MsgType.SysGroupMemberJoin, extra));
        Assert.Equal("[图片消息]", MessageText.Preview(MsgType.Image, extra));
        // Newlines in text become spaces in the preview.
        Assert.Equal("a b", MessageText.Preview(MsgType.Text, MessageText.ParseExtra("""{"content":"a\nb"}""")));
        // Text longer than 80 characters is cut to 80 and followed by an ellipsis.
        Assert.Equal(new string('x', 80) + "…", MessageText.OneLine(new string('x', 100)));
        // Sizes below 1024 are shown in bytes.
        Assert.Equal("1023 B", MessageText.FormatSize(1023));

        var now = new DateTime(2024, 5, 15, 12, 0, 0); // a Wednesday
        // On the same day the time is shown as HH:mm.
        Assert.Equal("09:30", MessageText.ShortTime("2024-05-15 09:30:00", now));
        // Two days earlier in the same week gives the weekday name.
        Assert.Equal("星期一", MessageText.ShortTime("2024-05-13 09:30:00", now));
        // A time from another year gives the full date.
        Assert.Equal("2023年1月2日", MessageText.ShortTime("2023-01-02 09:30:00", now));
    }

    [Fact]
    public void UpdateManifestNeedsTheTrustedSignature()
    {
        // A fresh key pair, so only the public key passed below can verify the signature.
        var key = new Ed25519PrivateKeyParameters(new Org.BouncyCastle.Security.SecureRandom());
        var publicKey = key.GeneratePublicKey().GetEncoded();
        var manifest = new ReleaseManifest
        {
            App = "daldara", Platform = "win-x64", Channel = "stable", VersionCode = 10203, VersionName = "1.2.3",
            File = "daldara.zip", Size = 10, Sha256 = new string('a', 64), PublishedAt = "2024-01-01", Notes = "n",
        };
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        // SignedPayload gives the exact bytes that are signed.
        var payload = UpdateService.SignedPayload(manifest);
        signer.BlockUpdate(payload, 0, payload.Length);
        var signature = signer.GenerateSignature();
        manifest.Signature = Convert.ToBase64String(signature);
        // The extra public key is accepted for this check.
        Assert.True(UpdateService.VerifyManifest(manifest, "daldara", "win-x64", "stable", [publicKey]));

        // The built-in key did not sign it, a flipped bit breaks it, and so does another channel.
        Assert.False(UpdateService.VerifyManifest(manifest, "daldara", "win-x64", "stable"));
        // Channel is part of the check, so "beta" fails even with a valid signature.
        Assert.False(UpdateService.VerifyManifest(manifest, "daldara", "win-x64", "beta", [publicKey]));
        // Flipping one bit of the signature makes it fail.
        signature[0] ^= 1;
        manifest.Signature = Convert.ToBase64String(signature);
        Assert.False(UpdateService.VerifyManifest(manifest, "daldara", "win-x64", "stable", [publicKey]));
        // An unreadable signature gives false rather than an exception.
        manifest.Signature = "not base64!";
        Assert.False(UpdateService.VerifyManifest(manifest, "daldara", "win-x64", "stable", [publicKey]));
    }
}
