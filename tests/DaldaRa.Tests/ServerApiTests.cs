/*
 * Runs the desktop client's ApiClient, socket pushes and VoiceCalls end to end against the chat
 * server that ChatServerFixture starts once and shares with every test in the class. Tests sign in
 * the fixture users alice and bob, whose ids come in as Alice and Bob through the static using, or
 * register fresh users. They then drive REST calls and check both the replies and the events
 * raised on a socket from ConnectAsync. Server state lasts across tests, so texts carry a random
 * Tag and counts allow for earlier data. Next must be set up before the action that causes a push,
 * and voice tests poll with Until, since call state only changes on RefreshAsync.
 */
using System.Security.Cryptography;
using VelbeTor.Desktop.Models;
using VelbeTor.Desktop.Services;
using static DaldaRa.Tests.ChatServerFixture;

namespace DaldaRa.Tests;

/// <summary>The app's ApiClient, SocketService and VoiceCalls against the chat stand-in.</summary>
public sealed class ServerApiTests(ChatServerFixture server) : IClassFixture<ChatServerFixture>
{
    // === Sign-in ===

    [Fact]
    public async Task SignInChecksThePasswordAndRefreshesBeforeTheTokenExpires()
    {
        // A client with no session. Unauthorized is watched only to prove that a refused sign-in
        // never raises it.
        using var anonymous = new ApiClient(server.BaseUri);
        var unauthorized = false;
        anonymous.Unauthorized += () => unauthorized = true;
        // The password goes out RSA-encrypted by PasswordCipher, as the sign-in form sends it; the
        // refusal arrives as an ApiException that carries the status and the server's message.
        var refused = await Assert.ThrowsAsync<ApiException>(() => anonymous.LoginAsync("alice", PasswordCipher.Encrypt("wrong1")));
        // Shown verbatim in the form; an anonymous 401 never starts a refresh or a sign-out.
        Assert.Equal((401, "用户名或密码错误"), (refused.Status, refused.Message));
        Assert.False(unauthorized);

        // The fixture's LoginAsync returns an ApiClient already holding alice's session.
        using var alice = await server.LoginAsync("alice");
        Assert.Equal(Alice, (await alice.UserSettingAsync()).UserInfo.Uid);
        // The old pair is kept so both halves can be checked as replaced after the rotation.
        var (token, refresh) = (alice.Token, alice.RefreshToken);
        SessionTokens? persisted = null;
        // TokensRefreshed hands out the new pair for storing; the assert below checks that it is
        // the pair the client now uses.
        alice.TokensRefreshed += tokens => persisted = tokens;
        // Inside the last minute the next call first rotates the pair.
        alice.Clock = () => DateTimeOffset.FromUnixTimeSeconds(alice.TokenExpiresAt - 30);
        // The call still returns alice's settings, so the refresh happens inside the call and is
        // not seen by the caller.
        Assert.Equal(Alice, (await alice.UserSettingAsync()).UserInfo.Uid);
        Assert.Equal(persisted?.AccessToken, alice.Token);
        Assert.NotEqual(token, alice.Token);
        Assert.NotEqual(refresh, alice.RefreshToken);
    }

    [Fact]
    public async Task RegistrationSignsInAtOnceAndRefusesATakenName()
    {
        // The fixture registers a new unique user and returns its signed-in client, id and name;
        // the using block disposes the client.
        var (api, id, name) = await server.RegisterAsync();
        using (api)
        {
            var me = await api.UserDetailAsync();
            Assert.Equal((id, name), (me.Id, me.Nickname));
            // The same name a second time is refused with 409 even from a signed-in client.
            var taken = await Assert.ThrowsAsync<ApiException>(() => api.RegisterAsync(name, "again", PasswordCipher.Encrypt("secret1")));
            Assert.Equal(409, taken.Status);
        }
    }

    [Fact]
    public async Task ARotatedRefreshTokenIsARaceWithinTheGraceAndDeadAfterIt()
    {
        using var first = await server.LoginAsync("alice");
        // The refresh token before rotation, which the three instances below still hold.
        var rotated = first.RefreshToken!;
        // Treating its own access token as rejected makes this client rotate, so
        // first.RefreshToken now differs from rotated.
        Assert.True(await first.RecoverRejectedTokenAsync(first.Token!));

        // Two other instances still hold the rotated token, and their access token is refused.
        // This one finds no newer stored token, so it retries the same one after the grace (1 s).
        using var late = Instance(rotated, TimeSpan.FromMilliseconds(1500));
        var signedOut = false;
        late.Unauthorized += () => signedOut = true;
        // Not awaited yet: it runs during the steps below, and its 1.5 s wait carries it past the
        // 1 s grace. It is awaited further down.
        var lateCall = late.SessionListAsync();
        // This one gets 409 and retries with the pair the first instance stored.
        using var racing = Instance(rotated, TimeSpan.Zero);
        // LoadStoredRefreshToken is where the client looks for a token saved by another instance;
        // here it returns the pair first just stored.
        racing.LoadStoredRefreshToken = () => first.RefreshToken;
        Assert.NotEmpty((await racing.SessionListAsync()).Items);
        // Retrying with first's token rotates once more, so racing ends up with its own newer
        // pair.
        Assert.NotEqual(first.RefreshToken, racing.RefreshToken);
        // This one finds nothing stored and gets 409 twice: a blob download fails, retryable, and
        // the session stays.
        using var stuck = Instance(rotated, TimeSpan.Zero);
        var stuckSignedOut = false;
        stuck.Unauthorized += () => stuckSignedOut = true;
        // The failure surfaces as Status 0 rather than 401, so Unauthorized is not raised and the
        // old refresh token is kept for a later try.
        var failed = await Assert.ThrowsAsync<ApiException>(() => stuck.E2EGetBlobAsync("any"));
        Assert.Equal((0, false, rotated), (failed.Status, stuckSignedOut, stuck.RefreshToken));

        // After the grace the same rotated token is refused outright: 401, a sign-out through
        // Unauthorized, and the refresh token is cleared.
        var dead = await Assert.ThrowsAsync<ApiException>(() => lateCall);
        Assert.Equal(401, dead.Status);
        Assert.True(signedOut);
        Assert.Null(late.RefreshToken);
    }

    /// <summary>
    /// Builds a client whose access token the server refuses, so its first call always goes through
    /// the refresh path. RaceRetryDelay sets how long it waits before retrying the same refresh
    /// token after a 409.
    /// </summary>
    private ApiClient Instance(string refreshToken, TimeSpan raceRetryDelay)
    {
        var api = new ApiClient(server.BaseUri) { RaceRetryDelay = raceRetryDelay };
        api.SetSession(new StoredSession { Token = "refused", RefreshToken = refreshToken });
        return api;
    }

    // === Messages ===

    [Fact]
    public async Task TextIsPushedToThePeerListedAndPagedBack()
    {
        using var alice = await server.LoginAsync("alice");
        using var bob = await server.LoginAsync("bob");
        // await using disposes the socket when the test ends.
        await using var bobSocket = await ConnectAsync(bob);
        var tag = Tag();
        // Subscribed before sending because Next only sees later events; it completes on the push
        // of the third text.
        var pushed = Next<WsImMessagePayload>(h => bobSocket.Message += h, p => Text(p.Body) == tag + " 3");

        // Sent one after another, so the server orders them 1, 2, 3.
        for (var i = 1; i <= 3; i++) await alice.SendTextAsync(TalkMode.Private, Bob, $"{tag} {i}");

        var push = await pushed;
        // From bob's side both the conversation peer and the sender are Alice.
        Assert.Equal((TalkMode.Private, Alice, Alice), (push.TalkMode, push.ToFromId, push.Body.FromId));
        var session = (await bob.SessionListAsync()).Items.Single(s => s.TalkMode == TalkMode.Private && s.ToFromId == Alice);
        Assert.Equal((tag + " 3", "Alice"), (session.MsgText, session.Name));
        // At least 3, not exactly 3: earlier tests may have left unread messages from alice in the
        // same conversation.
        Assert.True(session.UnreadNum >= 3);
        // Newest first, two a page, the next page from the cursor token.
        var first = await bob.RecordsAsync(TalkMode.Private, Alice, 0, 2);
        Assert.True(first.HasNextPage(2));
        var second = await bob.RecordsAsync(TalkMode.Private, Alice, first.Cursor, 2, cursorToken: first.CursorToken);
        // Two pages give four records, and the fourth is older, from earlier tests; the first
        // three are this test's texts, newest first.
        Assert.Equal(new[] { $"{tag} 3", $"{tag} 2", $"{tag} 1" }, first.Items.Concat(second.Items).Take(3).Select(Text));
    }

    [Fact]
    public async Task AResentClientRequestIdIsStoredOnce()
    {
        using var alice = await server.LoginAsync("alice");
        var id = Guid.NewGuid().ToString("N");
        // ClientRequestId and MsgId share the fresh id, so the records can be searched by it
        // afterwards.
        var request = new SendTextRequest
        {
            TalkMode = TalkMode.Private, ToFromId = Bob, Body = new TextBody { Content = id }, ClientRequestId = id, MsgId = id,
        };

        await alice.SendTextAsync(request);
        // The second send is an exact repeat with the same ClientRequestId.
        await alice.SendTextAsync(request);

        // The ten newest records are enough, since this message was just sent.
        Assert.Single((await alice.RecordsAsync(TalkMode.Private, Bob, 0, 10)).Items, r => r.MsgId == id);
    }

    [Fact]
    public async Task AnUploadedImageIsSentAndServedBack()
    {
        using var alice = await server.LoginAsync("alice");
        using var bob = await server.LoginAsync("bob");
        var png = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGNgYGD4DwABBAEAcCBlCwAAAABJRU5ErkJggg==");

        // Width and height 1 are passed with the upload; the reply's Src is the URL that the image
        // message refers to.
        var uploaded = await alice.UploadImageAsync(new MemoryStream(png), "dot.png", 1, 1);
        await alice.SendImageAsync(TalkMode.Private, Bob, new ImageBody { Url = uploaded.Src!, Width = 1, Height = 1, Size = png.Length });

        var record = (await bob.RecordsAsync(TalkMode.Private, Alice, 0, 1)).Items.Single();
        Assert.Equal(MsgType.Image, record.MsgType);
        using var http = new HttpClient();
        // The record's Extra JSON holds the image URL. AbsoluteUrl resolves it against the server,
        // and a plain HttpClient must get back the uploaded bytes unchanged.
        Assert.Equal(png, await http.GetByteArrayAsync(bob.AbsoluteUrl(MessageText.ParseExtra(record.Extra).Url)));
    }

    [Fact]
    public async Task AChunkedFileIsSentAndDownloadedWhole()
    {
        using var alice = await server.LoginAsync("alice");
        using var bob = await server.LoginAsync("bob");
        // 5,242,980 bytes. With a 1 MiB shard size the loop sends six parts, the last one only 100
        // bytes long.
        var data = RandomNumberGenerator.GetBytes(5 * 1024 * 1024 + 100);

        // As the chat view sends a file: the server's shard size, parts numbered from 1.
        var init = await alice.UploadInitAsync("notes.bin", data.Length);
        // Ceiling division: (5,242,980 + 1,048,575) / 1,048,576 = 6 when the shard size is
        // 1,048,576.
        var count = (data.Length + init.ShardSize - 1) / init.ShardSize;
        for (var index = 1; index <= count; index++)
        {
            // Part index 1 starts at offset 0; the final part's length is cut to what remains.
            var offset = (index - 1) * init.ShardSize;
            await alice.UploadPartAsync(init.UploadId, index, count, "notes.bin",
                data.AsMemory(offset, Math.Min(init.ShardSize, data.Length - offset)));
        }
        // The message refers to the upload by its id instead of carrying the file data.
        await alice.SendFileAsync(TalkMode.Private, Bob, init.UploadId);

        var record = (await bob.RecordsAsync(TalkMode.Private, Alice, 0, 1)).Items.Single();
        Assert.Equal((MsgType.File, "notes.bin"), (record.MsgType, MessageText.ParseExtra(record.Extra).Name));
        var path = Path.Combine(TestEnvironment.NewDirectory(), "notes.bin");
        // The download is found by message id and written to a path in a fresh directory.
        await bob.DownloadFileAsync(record.MsgId, TalkMode.Private, path);
        var downloaded = await File.ReadAllBytesAsync(path);
        Assert.True(data.AsSpan().SequenceEqual(downloaded));
    }

    [Fact]
    public async Task RevokeEditAndDeleteReachThePeerAndItsSyncLog()
    {
        using var alice = await server.LoginAsync("alice");
        using var bob = await server.LoginAsync("bob");
        await using var bobSocket = await ConnectAsync(bob);
        // The sync cursor is taken before any action, so the page read later starts after it.
        var cursor = (await bob.SyncMessagesAsync(null)).Cursor;
        var tag = Tag();
        await alice.SendTextAsync(TalkMode.Private, Bob, tag + " edit me");
        await alice.SendTextAsync(TalkMode.Private, Bob, tag + " revoke me");
        // Records come newest first, so sent[0] is the "revoke me" text and sent[1] is the "edit
        // me" text.
        var sent = (await alice.RecordsAsync(TalkMode.Private, Bob, 0, 2)).Items;
        var (revokeId, editId) = (sent[0].MsgId, sent[1].MsgId);
        // Both listeners are set up before revoking and editing, or the pushes could be missed.
        var revoked = Next<WsRevokePayload>(h => bobSocket.Revoked += h, p => p.MsgId == revokeId);
        var edited = Next<MessageEdit>(h => bobSocket.Edited += h, e => e.MsgId == editId);

        await alice.RevokeAsync(TalkMode.Private, Bob, revokeId);
        var edit = await alice.EditMessageAsync(TalkMode.Private, Bob, editId, tag + " edited");
        // Bob deletes from his own side of the conversation, naming alice as the peer.
        await bob.DeleteMessagesAsync(TalkMode.Private, Alice, [editId]);

        // Every party gets the conversation named from its own side.
        Assert.Equal((Bob, 1), (edit.ToFromId, edit.EditRevision));
        Assert.Equal(Alice, (await revoked).ToFromId);
        Assert.Equal((Alice, tag + " edited"), ((await edited).ToFromId, (await edited).Content));
        // Deleting hides the message for bob only.
        Assert.DoesNotContain((await bob.RecordsAsync(TalkMode.Private, Alice, 0, 5)).Items, r => r.MsgId == editId);
        Assert.Contains((await alice.RecordsAsync(TalkMode.Private, Bob, 0, 5)).Items, r => r.MsgId == editId);
        // Bob's other devices catch up on all of it from the sync log.
        var page = await bob.SyncMessagesAsync(cursor);
        // The log keeps the order of events: the two sends, then the revoke, the edit and the
        // delete.
        Assert.Equal(new[] { "new", "new", "revoke", "edit", "delete" }, page.Items.Select(e => e.Kind));
        Assert.All(page.Items, e => Assert.Equal((TalkMode.Private, Alice), (e.TalkMode, e.ToFromId)));
        // The edit entry carries the updated record, while the revoke entry at index 2 carries
        // none.
        Assert.Equal(tag + " edited", Text(page.Items[3].Record!));
        Assert.Null(page.Items[2].Record);
    }

    [Fact]
    public async Task SearchFindsTextInTheConversation()
    {
        using var alice = await server.LoginAsync("alice");
        var tag = Tag();
        await alice.SendTextAsync(TalkMode.Private, Bob, $"lunch at {tag}?");
        await alice.SendTextAsync(TalkMode.Private, Bob, "something else");

        // The search term is the random tag, so only this test's message can match.
        var hits = await alice.SearchMessagesAsync(TalkMode.Private, Bob, tag, null, default);

        Assert.Equal($"lunch at {tag}?", Text(Assert.Single(hits.Items)));
    }

    [Fact]
    public async Task FavoritesAreSavedFoundAndRemoved()
    {
        using var alice = await server.LoginAsync("alice");
        using var bob = await server.LoginAsync("bob");
        var tag = Tag();
        await alice.SendTextAsync(TalkMode.Private, Bob, tag + " keep this");
        var id = (await bob.RecordsAsync(TalkMode.Private, Alice, 0, 1)).Items.Single().MsgId;

        await bob.SetFavoriteAsync(TalkMode.Private, Alice, id, true);
        // Favorites are filtered by the tag; Preview holds the text and Sender holds the peer's
        // display name.
        var saved = Assert.Single((await bob.ListFavoritesAsync(tag, null, default)).Items);
        Assert.Equal((id, TalkMode.Private, Alice, "Alice", tag + " keep this", true),
            (saved.MsgId, saved.TalkMode, saved.ToFromId, saved.Sender, saved.Preview, saved.Available));

        await bob.SetFavoriteAsync(TalkMode.Private, Alice, id, false);
        // After unsetting the favorite, the same filter finds nothing.
        Assert.Empty((await bob.ListFavoritesAsync(tag, null, default)).Items);
    }

    // === Contacts and groups ===

    [Fact]
    public async Task AnAcceptedFriendRequestMakesFriendsWhoCanTalk()
    {
        // Fresh users have no earlier requests or contacts, which the exact counts below rely on.
        var (ann, annId, annName) = await server.RegisterAsync();
        var (ben, benId, benName) = await server.RegisterAsync();
        using (ann)
        using (ben)
        {
            await using var benSocket = await ConnectAsync(ben);
            // ContactApply passes no value, so the handler is adapted to a bool that always
            // matches.
            var notified = Next<bool>(h => benSocket.ContactApply += () => h(true), _ => true);
            // The search by name gives the user id that the request is sent to.
            var found = await ann.ContactSearchAsync(benName);
            await ann.ContactApplyCreateAsync(found.UserId, "hi");

            await notified;
            Assert.Equal(1, (await ben.ContactApplyUnreadAsync()).UnreadNum);
            var apply = Assert.Single((await ben.ContactApplyListAsync()).Items);
            Assert.Equal((annName, "hi"), (apply.Nickname, apply.Remark));
            // The contacts page accepts with the requester's name as the remark.
            await ben.ContactApplyAcceptAsync(apply.Id, apply.Nickname);

            // Acceptance adds the friendship on both sides; ann's list holds only ben.
            Assert.Equal(benId, Assert.Single((await ann.ContactListAsync()).Items!).UserId);
            var friend = Assert.Single((await ben.ContactListAsync()).Items!);
            // The remark is ann's name, because acceptance passed apply.Nickname.
            Assert.Equal((annId, annName), (friend.UserId, friend.Remark));
            // Sending a private message now succeeds.
            await ann.SendTextAsync(TalkMode.Private, benId, "hello friend");
        }
    }

    [Fact]
    public async Task BlockingStopsPrivateMessagesBothWays()
    {
        using var alice = await server.LoginAsync("alice");
        using var bob = await server.LoginAsync("bob");
        // The finally block below unblocks even if an assert fails, so the shared users alice and
        // bob are left able to message each other.
        await bob.SetContactBlockedAsync(Alice, true, default);
        try
        {
            Assert.Equal(Alice, Assert.Single((await bob.BlockedContactsAsync(default)).Items!).UserId);
            // Blocking refuses both directions with 403, the blocked sender's and the blocker's.
            Assert.Equal(403, (await Assert.ThrowsAsync<ApiException>(() => alice.SendTextAsync(TalkMode.Private, Bob, "there?"))).Status);
            Assert.Equal(403, (await Assert.ThrowsAsync<ApiException>(() => bob.SendTextAsync(TalkMode.Private, Alice, "no"))).Status);
        }
        finally
        {
            await bob.SetContactBlockedAsync(Alice, false, default);
        }
        // After unblocking, private messages go through again.
        await alice.SendTextAsync(TalkMode.Private, Bob, "there now?");
    }

    [Fact]
    public async Task AGroupIsCreatedWithAFriendAndLeft()
    {
        using var alice = await server.LoginAsync("alice");
        using var bob = await server.LoginAsync("bob");
        var name = "G" + Tag();

        // The group is created with bob as its only invited member.
        var group = (await alice.GroupCreateAsync(name, [Bob])).GroupId;
        Assert.Contains((await bob.GroupListAsync()).Items, g => g.GroupId == group && g.GroupName == name);
        // Members are listed creator first.
        Assert.Equal(new[] { Alice, Bob }, (await bob.GroupMembersAsync(group)).Items.Select(m => m.UserId));
        await bob.GroupSecedeAsync(group);

        Assert.DoesNotContain((await bob.GroupListAsync()).Items, g => g.GroupId == group);
        // Group records come newest first: bob's quit, then the creation notice.
        Assert.Equal(new[] { MsgType.SysGroupMemberQuit, MsgType.SysGroupCreate },
            (await alice.RecordsAsync(TalkMode.Group, group, 0, 5)).Items.Select(r => r.MsgType));
    }

    // === Voice ===

    [Fact]
    public Task AVoiceCallIsStartedAnsweredAndEnded() => RingingCallAsync(async (alice, bob, id) =>
    {
        // Answering makes this device of bob's the owner and moves the call to connecting.
        await bob.AnswerAsync(id);
        Assert.Equal(("connecting", true), (bob.Call!.Status, bob.Call.Owns));
        // Alice sees the change only on a refresh, so the test polls.
        await Until(alice, () => alice.Call?.Status == "connecting");

        // Ending clears alice's call at once; bob only learns of it by polling.
        await alice.EndAsync(id);
        Assert.Null(alice.Call);
        await Until(bob, () => bob.Call == null);
        // History is newest first, so entry 0 is this call.
        Assert.Equal("ended", (await bob.HistoryAsync(Alice))[0].Status);
    });

    [Theory]
    [InlineData(true, "canceled", "已取消")]
    [InlineData(false, "declined", "已拒接")]
    public Task ARingingCallEndedByEitherSideIsListedAsSuch(bool callerEnds, string status, string shown) => RingingCallAsync(async (alice, bob, id) =>
    {
        // The call window's 取消 (caller) or 拒接 (callee) button.
        await (callerEnds ? alice : bob).EndAsync(id);

        // The side that did not end the call must see it cleared.
        var other = callerEnds ? bob : alice;
        await Until(other, () => other.Call == null);
        // History is read from alice's side in both cases, so one call is listed the same way for
        // the caller and the callee.
        var last = (await alice.HistoryAsync(Bob))[0];
        Assert.Equal((id, status, shown), (last.Id, last.Status, last.ResultText));
    });

    /// <summary>alice calls bob and waits until it rings on bob's side, then goes on with <paramref name="then"/>.</summary>
    private Task RingingCallAsync(Func<VoiceCalls, VoiceCalls, string, Task> then) => Ui.RunAsync(async () =>
    {
        using var aliceApi = await server.LoginAsync("alice");
        using var bobApi = await server.LoginAsync("bob");
        // Each VoiceCalls gets the signed-in API and a function that returns its own user id.
        var alice = new VoiceCalls(aliceApi, () => Alice);
        var bob = new VoiceCalls(bobApi, () => Bob);
        try
        {
            // Starting the call sets Call on alice's side with the new id.
            await alice.StartAsync(Bob);
            Assert.Null(alice.Error);
            var id = alice.Call!.Id;
            Assert.Equal(("ringing", true), (alice.Call.Status, alice.Call.Owns));
            // Ringing is shown to the callee, not owned by any of its devices yet.
            await Until(bob, () => bob.Call?.Id == id);
            Assert.False(bob.Call!.Owns);

            await then(alice, bob, id);
        }
        finally
        {
            // Runs whether or not the body failed.
            alice.Clear();
            bob.Clear();
        }
    });

    /// <summary>Polls the call state until the condition holds (a refresh already in flight skips a turn).</summary>
    private static async Task Until(VoiceCalls calls, Func<bool> condition)
    {
        // The delay sits in the loop step, so the first check runs at once and later ones every 50
        // ms, for up to 10 seconds.
        for (var deadline = DateTime.UtcNow.AddSeconds(10); ; await Task.Delay(50))
        {
            await calls.RefreshAsync();
            if (condition()) return;
            // Checked only after a failed condition, so the last poll before the deadline still
            // counts.
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting for the call state");
        }
    }

    // === Helpers ===

    private static string Tag() => Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Text content is kept inside the record's Extra JSON.
    /// </summary>
    private static string? Text(MessageRecord record) => MessageText.ParseExtra(record.Extra).Content;

    /// <summary>The first event value that matches, raised after this call.</summary>
    private static Task<T> Next<T>(Action<Action<T>> subscribe, Func<T, bool> match)
    {
        // RunContinuationsAsynchronously stops the awaiting test code from running inline on the
        // thread that raises the socket event.
        var next = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler stays subscribed; later matches do nothing, because TrySetResult only takes
        // effect once.
        subscribe(value => { if (match(value)) next.TrySetResult(value); });
        // If no match arrives within 10 seconds, the task fails with a timeout.
        return next.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
