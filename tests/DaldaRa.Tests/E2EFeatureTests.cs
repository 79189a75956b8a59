/*
 * Runs the encrypted features through the E2EService objects of signed-in hubs, using setup
 * helpers from the E2EHubTests base. Server signs users in, StartEncryptedChatAsync gives alice
 * and bob an encrypted private chat, and SecondDeviceAsync adds another device for a user. The
 * E2ETests collection keeps these tests from running in parallel with each other. Sends return a
 * sequence number, and tests poll with Until and the Text helper until the other side has
 * decrypted that message. The Wire handler sits under a hub's HTTP traffic, so a test can count,
 * rewrite or fail requests, or alter responses, to simulate server faults and network drops.
 */
using System.Text.Json.Nodes;
using SkiaSharp;
using VelbeTor.Desktop.Services;
using VelbeTor.Desktop.Services.E2E;
using static DaldaRa.Tests.ChatServerFixture;

namespace DaldaRa.Tests;

/// <summary>
/// End-to-end encryption through the users' hubs, as the app's views call it: group
/// encryption (GroupEncryptionView), attachments (the chat), linking and revoking devices
/// (LinkThisDeviceView, ApproveDeviceView, E2EDevicesPanel), safety numbers (SafetyNumberView),
/// local search (the conversation search dialog) and the voice call key.
/// </summary>
[Collection(nameof(E2ETests))]
public sealed class E2EFeatureTests : E2EHubTests
{
    /// <summary>
    /// The seeded group that alice, bob and carol all belong to.
    /// </summary>
    private const int Demo = 10;
    private static readonly E2ETarget Group = E2ETarget.OfGroup(Demo);

    [Fact]
    public Task TheOwnerEncryptsAGroupThatRekeysWhenAMemberLeaves() => Ui.RunAsync(async () =>
    {
        ChatHub[] hubs = [await Server.SignInAsync("alice"), await Server.SignInAsync("bob"), await Server.SignInAsync("carol")];
        var (alice, bob, carol) = (hubs[0].E2E!, hubs[1].E2E!, hubs[2].E2E!);
        // Each device must finish its setup before the group can be opened.
        await Until(() => hubs.All(h => h.E2E!.State == E2EDeviceState.Ready));
        // Every member has the group open, so the pushes reach its conversation.
        foreach (var hub in hubs) Assert.Equal(E2EChatMode.Plain, (await hub.E2E!.OpenGroupAsync(Demo)).Mode);
        // bob is a member but not the owner, so enabling fails with this message.
        Assert.Equal("只有群主可以开启端到端加密",
            (await Assert.ThrowsAsync<E2EException>(() => bob.EnableGroupAsync(Demo))).Message);

        var status = await alice.EnableGroupAsync(Demo);

        // All three seeded members are counted.
        Assert.Equal((E2EChatMode.Encrypted, true, 3), (status.Mode, status.GroupActive, status.GroupMembers));
        var cid = status.ConversationId;
        var hello = await alice.SendTextAsync(Group, "hello group");
        var reply = await carol.SendTextAsync(Group, "hi from carol");
        // One condition covers both senders, so the test waits until every other member has
        // decrypted both messages.
        await Until(() => Text(bob, cid, hello) == "hello group" && Text(carol, cid, hello) == "hello group"
            && Text(alice, cid, reply) == "hi from carol" && Text(bob, cid, reply) == "hi from carol");

        // carol leaves: bob's next message first commits a roster without her devices.
        await hubs[2].Api.GroupSecedeAsync(Demo);
        var after = await bob.SendTextAsync(Group, "just us now");
        await Until(() => Text(alice, cid, after) == "just us now");
        // Reads the conversation's raw event log from the server, from the start, to inspect the
        // commit.
        var events = (await new E2EServerApi(hubs[0].Api).PostAsync("conversation/events",
            new JsonObject { ["conversation_id"] = cid, ["after"] = 0 }))["events"]!.AsArray();
        // The last commit is the one bob's send made after carol left.
        var commit = events.Last(e => e!["kind"]!.GetValue<string>() == "commit")!;
        Assert.Equal(Bob, commit["user_id"]!.GetValue<int>());
        // Order() sorts the roster's user ids, so the check ignores roster order.
        Assert.Equal([Alice, Bob], commit["roster"]!.AsArray().Select(d => d!["user_id"]!.GetValue<int>()).Order());
        // Now that she is out of the roster, carol's sync is refused with 403.
        Assert.Equal(403, (await Assert.ThrowsAsync<ApiException>(() => carol.SyncConversationAsync(cid))).Status);

        status = await alice.DisableGroupAsync(Demo);

        Assert.Equal((E2EChatMode.Plain, false), (status.Mode, status.GroupActive));
        // Once encryption is disabled, an encrypted send is refused with E2EPlaintextException.
        await Assert.ThrowsAsync<E2EPlaintextException>(() => bob.SendTextAsync(Group, "plain again"));
    });

    [Fact]
    public Task AttachmentsGoUpSealedInPartsAndOpenOnTheOtherSide() => Ui.RunAsync(async () =>
    {
        var aliceWire = new Wire();
        var (aliceHub, bobHub) = await StartEncryptedChatAsync(aliceHandler: aliceWire);
        var (alice, bob) = (aliceHub.E2E!, bobHub.E2E!);
        var cid = alice.ConversationFor(Bob);
        using var bitmap = new SKBitmap(300, 200);
        bitmap.Erase(SKColors.Teal);
        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        var image = E2EAttachments.PrepareImage(png.ToArray(), "photo.png");
        // This is 4,194,305 bytes, one byte over 4 MiB.
        var document = new byte[4 * 1024 * 1024 + 1];
        Random.Shared.NextBytes(document);
        var parts = 0;
        // Counts uploads, where each PUT carries one part of a sealed blob.
        aliceWire.Before = request => { if (request.Method == HttpMethod.Put) parts++; };

        var imageSeq = await alice.SendAttachmentAsync(Bob, "image", image.Data, image.Name, image.Mime,
            image.Width, image.Height, image.Thumb);
        // The file needs at least two parts, so a total of three means two for the file and one
        // for the image.
        var fileSeq = await alice.SendAttachmentAsync(Bob, "file", document, "report.bin",
            E2EAttachments.GuessMime("report.bin"));

        // The 4 MiB + 1 byte file seals to more than the stand-in's 4 MiB part.
        Assert.Equal(3, parts);
        await Until(() => bob.GetMessage(cid, fileSeq)?.Payload is not null && bob.GetMessage(cid, imageSeq)?.Payload is not null);
        var shown = bob.GetMessage(cid, imageSeq)!.Payload!;
        // The image name PrepareImage produced reads photo.jpg, and it arrives with its 300 by 200
        // size and a thumbnail.
        Assert.Equal(("image", "photo.jpg", 300, 200, true), (shown.Type, shown.File!.Name, shown.File.Width, shown.File.Height, shown.File.Thumb != null));
        // Two views asking at once share one download of the blob.
        var both = await Task.WhenAll(bob.GetAttachmentAsync(shown.File, cid), bob.GetAttachmentAsync(shown.File, cid));
        Assert.Equal(both[0], both[1]);
        using var decoded = SKBitmap.Decode(both[0]);
        // Decoding shows the bytes form a valid image with the original dimensions.
        Assert.Equal((300, 200), (decoded.Width, decoded.Height));
        var destination = Path.Combine(TestEnvironment.NewDirectory(), "report.bin");
        await bob.SaveAttachmentAsync(bob.GetMessage(cid, fileSeq)!.Payload!.File!, cid, destination);
        // The saved file must match the random bytes byte for byte.
        Assert.Equal(document, await File.ReadAllBytesAsync(destination));
    });

    /// <summary>The blob altered by the server fails its hash; the cached copy altered on disk fails a
    /// chunk in attachment_open_chunk; a blob the server no longer has reads as expired. Saving leaves
    /// no partial file behind.</summary>
    [Theory]
    [InlineData("server", typeof(E2EException), "附件校验失败")]
    [InlineData("cache", typeof(E2EEngineException), null)]
    [InlineData("gone", typeof(E2EBlobExpiredException), "已过期，无法重新下载")]
    public Task AnAttachmentThatCannotBeOpenedSaysWhy(string where, Type error, string? message) => Ui.RunAsync(async () =>
    {
        var bobWire = new Wire();
        // bobWire lets each case below alter the blob traffic.
        var (aliceHub, bobHub) = await StartEncryptedChatAsync(bobWire);
        var bob = bobHub.E2E!;
        var cid = bob.ConversationFor(Alice);
        // The file holds 100,000 zero bytes and is sent as plain text.
        var seq = await aliceHub.E2E!.SendAttachmentAsync(Bob, "file", new byte[100_000], "notes.txt", "text/plain");
        await Until(() => bob.GetMessage(cid, seq)?.Payload is not null);
        var file = bob.GetMessage(cid, seq)!.Payload!.File!;
        // Matches only blob downloads, so other API calls pass through untouched.
        static bool IsBlob(HttpRequestMessage r) => r.Method == HttpMethod.Get && r.RequestUri!.AbsolutePath.Contains("/e2e/blob/");
        switch (where)
        {
            case "server":
                bobWire.After = async response =>
                {
                    if (!IsBlob(response.RequestMessage!)) return;
                    var bytes = await response.Content.ReadAsByteArrayAsync();
                    // Flips the lowest bit of the last byte, which the blob's hash check must
                    // catch.
                    bytes[^1] ^= 1;
                    // The content has already been read, so a new ByteArrayContent replaces it.
                    response.Content = new ByteArrayContent(bytes);
                };
                break;
            case "cache":
                // Fetches once so that a cached copy exists on disk.
                await bob.GetAttachmentAsync(file, cid);
                // The cached file is found by its blob id anywhere under the media folder; Single
                // fails if there is none or more than one.
                var cached = Directory.EnumerateFiles(bob.Media.Directory, file.BlobId, SearchOption.AllDirectories).Single();
                var sealedBytes = await File.ReadAllBytesAsync(cached);
                // The offset ChunkSize + 20 lies past the first ChunkSize bytes of the sealed
                // copy, so the first chunk is left intact; the copy must be longer than that
                // offset.
                sealedBytes[E2EAttachments.ChunkSize + 20] ^= 1;
                await File.WriteAllBytesAsync(cached, sealedBytes);
                break;
            case "gone":
                // Resolving the relative gone against .../e2e/blob/<id> replaces the last segment,
                // giving .../e2e/blob/gone, a blob the server does not have.
                bobWire.Before = request => { if (IsBlob(request)) request.RequestUri = new Uri(request.RequestUri!, "gone"); };
                break;
        }
        var destination = Path.Combine(TestEnvironment.NewDirectory(), "notes.txt");

        // This overload requires the exact exception type, not a subclass.
        var thrown = await Assert.ThrowsAsync(error, () => bob.SaveAttachmentAsync(file, cid, destination));

        // The cache case checks only the type.
        if (message != null) Assert.Equal(message, thrown.Message);
        // A failed save must leave no file at the destination.
        Assert.False(File.Exists(destination));
    });

    [Fact]
    public Task ANewDeviceIsLinkedWithHistoryAndCanBeRevoked() => Ui.RunAsync(async () =>
    {
        var (aliceHub, bobHub) = await StartEncryptedChatAsync();
        var (alice, bob) = (aliceHub.E2E!, bobHub.E2E!);
        var cid = alice.ConversationFor(Bob);
        var before = await alice.SendTextAsync(Bob, "sent before the laptop");
        var devicesChanged = false;
        aliceHub.E2EDevicesChanged += () => devicesChanged = true;
        var laptop = await SecondDeviceAsync("alice", Alice);
        // A second device of an existing account starts out unlinked.
        Assert.Equal(E2EDeviceState.NeedsLink, laptop.State);

        // The laptop shows its code; the first device takes it, with the history, and sends the key.
        var offer = await laptop.CreateLinkOfferAsync();
        var approval = await alice.PrepareLinkApprovalAsync(offer.Code, includeHistory: true);
        // Before approval, polling yields nothing.
        Assert.Null(await laptop.PollLinkAsync(offer));
        await alice.ApproveLinkAsync(approval);
        // The laptop receives the same Sas value that the approving device computed.
        Assert.Equal(approval.Sas, await laptop.AwaitLinkApprovalAsync(offer, CancellationToken.None));
        // CompleteLinkAsync returns 1 here, where exactly one message was sent before linking.
        Assert.Equal(1, await laptop.CompleteLinkAsync());

        Assert.Equal(E2EDeviceState.Ready, laptop.State);
        var imported = laptop.GetMessage(cid, before)!;
        // The earlier message is readable on the laptop and marked Imported.
        Assert.Equal(("sent before the laptop", true), (imported.Payload!.Text, imported.Record.Imported));
        await Until(() => devicesChanged);
        // The account now lists both devices.
        Assert.Equal(2, (await alice.MyDevicesAsync()).Count);
        // bob's next message adds the laptop to the conversation; what it sends reaches both sides.
        Assert.Equal(E2EChatMode.WaitingJoin, (await laptop.OpenPrivateAsync(Bob)).Mode);
        var welcome = await bob.SendTextAsync(Alice, "welcome, laptop");
        // Syncing pulls bob's message, which the laptop can now decrypt.
        await laptop.SyncConversationAsync(cid);
        Assert.Equal("welcome, laptop", Text(laptop, cid, welcome));
        var typed = await laptop.SendTextAsync(Bob, "typed on the laptop");
        await Until(() => Text(bob, cid, typed) == "typed on the laptop" && Text(alice, cid, typed) == "typed on the laptop");

        var laptopId = laptop.DeviceId!;
        // Revoking the device that is making the call is refused.
        await Assert.ThrowsAsync<E2EException>(() => alice.RevokeDeviceAsync(alice.DeviceId!));
        await alice.RevokeDeviceAsync(laptopId);

        Assert.Equal(alice.DeviceId, Assert.Single(await alice.MyDevicesAsync()).DeviceId);
        // The laptop's own push: out of the log, it starts over as a new, unlinked device.
        await laptop.RefreshLogAsync(Alice);
        Assert.Equal(E2EDeviceState.NeedsLink, laptop.State);
        // The laptop starts over with a new device id.
        Assert.NotEqual(laptopId, laptop.DeviceId);
    });

    /// <summary>A message held offline is rejected once bob links a laptop; its resend meets a network drop,
    /// which leaves it queued without breaking the chat's opening, and it goes out on the next resume.</summary>
    [Fact]
    public Task AHeldMessageRejectedAfterALinkIsResentAndADropDoesNotBreakOpeningTheChat() => Ui.RunAsync(async () =>
    {
        var wire = new Wire();
        // Offline fails every append; otherwise the append that brings passAppends to -1 fails.
        var (offline, passAppends) = (false, -1);
        wire.Before = request =>
        {
            // Only the append endpoint is affected, and the throw happens before the request is
            // sent, as a network failure would.
            if (request.RequestUri!.AbsolutePath.EndsWith("/conversation/append") && (offline || passAppends-- == 0))
                throw new HttpRequestException("network down");
        };
        var alice = await SecondDeviceAsync("alice", Alice, wire);
        var bob = await SecondDeviceAsync("bob", Bob);
        Assert.Equal(E2EChatMode.Encrypted, (await bob.OpenPrivateAsync(Alice)).Mode);
        await alice.EnablePrivateAsync(Bob);
        offline = true;
        // While offline, the send is held, and E2EQueuedException reports that it is queued.
        await Assert.ThrowsAsync<E2EQueuedException>(() => alice.SendTextAsync(Bob, "held while offline"));
        offline = false;
        var laptop = await SecondDeviceAsync("bob", Bob);
        var offer = await laptop.CreateLinkOfferAsync();
        await bob.ApproveLinkAsync(await bob.PrepareLinkApprovalAsync(offer.Code, includeHistory: false));
        await laptop.AwaitLinkApprovalAsync(offer, CancellationToken.None);
        await laptop.CompleteLinkAsync();

        // The held message goes out and is refused (the laptop is not in the roster); the resend's
        // commit then meets the drop.
        passAppends = 1;
        // Opening still reports Encrypted with the drop armed.
        Assert.Equal(E2EChatMode.Encrypted, (await alice.OpenPrivateAsync(Bob)).Mode);
        // Sends the held text again, and by now the counter lets later appends through.
        await alice.ResumePendingAsync();

        var cid = alice.ConversationFor(Bob);
        // bob's first device syncs and must find the held text among its local messages.
        await bob.SyncConversationAsync(cid);
        Assert.Contains("held while offline", bob.LocalMessagesFor(E2ETarget.Private(Alice), CancellationToken.None).Select(m => m.Payload?.Text));
    });

    [Theory]
    [InlineData("prefix", "这不是 DaldaRa 设备绑定码")]
    [InlineData("commitment", "绑定码与服务器上的公钥不一致，可能有人在中间替换，已停止绑定")]
    [InlineData("mailbox", "绑定码已过期")]
    public Task AWrongLinkCodeIsRefused(string wrong, string message) => Ui.RunAsync(async () =>
    {
        var alice = await Server.SignInAsync("alice");
        // alice's first device must be ready before it can approve a link.
        await Until(() => alice.E2E?.State == E2EDeviceState.Ready);
        var laptop = await SecondDeviceAsync("alice", Alice);
        var offer = await laptop.CreateLinkOfferAsync();
        // Three corruptions are tried: a changed version prefix, the last 64 characters (which
        // this case calls the commitment) overwritten, and the mailbox id swapped for gone.
        var code = wrong switch
        {
            "prefix" => offer.Code.Replace("daldara-link:v1:", "daldara-link:v2:"),
            "commitment" => offer.Code[..^64] + new string('0', 64),
            _ => offer.Code.Replace(offer.MailboxId, "gone"),
        };

        // ThrowsAnyAsync also accepts derived exception types, so only the message is compared.
        var thrown = await Assert.ThrowsAnyAsync<Exception>(() => alice.E2E!.PrepareLinkApprovalAsync(code, CancellationToken.None));

        Assert.Equal(message, thrown.Message);
        // The laptop still has no approval after the refusal.
        Assert.Null(await laptop.PollLinkAsync(offer));
    });

    [Fact]
    public Task SafetyNumbersMatchAndAVerifiedPeersResetPausesSending() => Ui.RunAsync(async () =>
    {
        var (aliceHub, bobHub) = await StartEncryptedChatAsync();
        var (alice, bob) = (aliceHub.E2E!, bobHub.E2E!);
        var cid = alice.ConversationFor(Bob);
        var mine = await alice.SafetyNumberAsync(Bob);
        var theirs = await bob.SafetyNumberAsync(Alice);
        // Both sides compute the same digits and QR text, and neither starts out verified.
        Assert.Equal((mine.Digits, mine.Qr, false), (theirs.Digits, theirs.Qr, theirs.Verified));
        Assert.Equal(60, mine.Digits.Length);
        // A QR string that is not alice's is rejected and leaves bob unverified.
        Assert.False(await bob.VerifySafetyQrAsync(Alice, "daldara-safety:v1:1:00"));
        Assert.False(bob.IsVerified(Alice));
        Assert.True(await bob.VerifySafetyQrAsync(Alice, mine.Qr));
        // alice marks bob's account key as verified herself, while bob was verified by scanning.
        alice.MarkVerified(Bob, mine.PeerAccountKey);
        Assert.True(alice.IsVerified(Bob) && bob.IsVerified(Alice));

        // alice has no other device left and resets her account key.
        await alice.ResetAccountAsync();

        // After the reset reaches bob, his sending to alice is paused.
        await Until(() => bob.IsPaused(Alice));
        // The notices come in this order: a reset, then a device notice.
        Assert.Equal(["reset", "device"], bob.NoticesFor(Alice).Select(n => n.Kind));
        Assert.False(bob.IsVerified(Alice));
        // The new account key yields different digits.
        Assert.NotEqual(theirs.Digits, (await bob.SafetyNumberAsync(Alice)).Digits);
        await Assert.ThrowsAsync<E2EPausedException>(() => bob.SendTextAsync(Alice, "is it still you?"));
        // Sending resumes only after bob explicitly resumes it.
        bob.ResumeSending(Alice);
        var seq = await bob.SendTextAsync(Alice, "is it still you?");
        await Until(() => Text(alice, cid, seq) == "is it still you?");
    });

    [Fact]
    public Task ConversationSearchFindsDecryptedTextsAndFileNamesLocally() => Ui.RunAsync(async () =>
    {
        var (aliceHub, bobHub) = await StartEncryptedChatAsync();
        var (alice, bob) = (aliceHub.E2E!, bobHub.E2E!);
        var cid = alice.ConversationFor(Bob);
        var lunch = await alice.SendTextAsync(Bob, "Lunch at noon?");
        await alice.SendTextAsync(Bob, "dinner at eight");
        var menu = await alice.SendAttachmentAsync(Bob, "file", "soup"u8.ToArray(), "lunch-menu.txt", "text/plain");
        // This text is revoked afterwards, so it must no longer match.
        var revoked = await alice.SendTextAsync(Bob, "lunch is off");
        await alice.RevokeAsync(Bob, revoked);
        // Waits for both the revocation and the file to reach bob before searching.
        await Until(() => bob.GetMessage(cid, revoked)?.Record.Revoked == true && bob.GetMessage(cid, menu) != null);

        foreach (var (e2e, peer) in new[] { (alice, Bob), (bob, Alice) })
        {
            // The padded, upper-case query still finds Lunch and lunch-menu.txt, so matching trims
            // and ignores case; dinner at eight and the revoked text do not match.
            var hits = E2ELocalSearch.Match(e2e.LocalMessagesFor(E2ETarget.Private(peer), CancellationToken.None), " LUNCH ");
            // The file, sent later, comes first, and its snippet is the file name with a label.
            Assert.Equal([(menu, "[文件] lunch-menu.txt"), (lunch, "Lunch at noon?")], hits.Select(h => (h.Seq, h.Snippet)));
        }
    });

    [Fact]
    public Task BothSidesOfACallInAnEncryptedChatGetTheSameKey() => Ui.RunAsync(async () =>
    {
        var (alice, bob) = await StartEncryptedChatAsync();
        await alice.Voice.StartAsync(Bob);
        // bob's hub sees the incoming call.
        await Until(() => bob.Voice.Call != null);
        var id = alice.Voice.Call!.Id;

        var key = await alice.Voice.CallKeyAsync(id);

        Assert.NotNull(key);
        // Both ends get the same key for the call id.
        Assert.Equal(key, await bob.Voice.CallKeyAsync(id));
        await alice.E2E!.DisablePrivateAsync(Bob);
        // With the chat's encryption disabled, no key is given.
        Assert.Null(await alice.Voice.CallKeyAsync(id));
    });

    /// <summary>
    /// Returns null until that message is stored and decrypted, which is what Until polls for.
    /// </summary>
    private static string? Text(E2EService e2e, long cid, long seq) => e2e.GetMessage(cid, seq)?.Payload?.Text;

    /// <summary>Stands for the network between a hub and the stand-in: it may change a request on
    /// its way out or a response on its way back.</summary>
    private sealed class Wire() : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// Runs before sending. It may rewrite the request, for example its URI, or throw to
        /// simulate a drop, in which case nothing is sent.
        /// </summary>
        public Action<HttpRequestMessage>? Before;
        /// <summary>
        /// Runs on the response before the caller sees it, and may replace its Content.
        /// </summary>
        public Func<HttpResponseMessage, Task>? After;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Both hooks are read on every request, so a test can set them after the hub is built.
            Before?.Invoke(request);
            var response = await base.SendAsync(request, ct);
            if (After != null) await After(response);
            return response;
        }
    }
}
