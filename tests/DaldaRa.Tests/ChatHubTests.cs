/*
 * Exercises ChatHub message flow between the seeded users. Each test signs users in through the
 * fixture, acts on one hub, then polls the other with Until until the state settles. Every test
 * body runs through Ui.RunAsync on the dispatcher thread. A test simulates network loss by
 * stopping a hub's socket and later calling Start again. DisposeAsync stops all hubs with the
 * sign-out wipe before the server goes down, so outbox files and cursors from one test do not
 * reach the next.
 */
using Avalonia.Threading;
using VelbeTor.Desktop.Models;
using VelbeTor.Desktop.Services;
using static DaldaRa.Tests.ChatServerFixture;

namespace DaldaRa.Tests;

/// <summary>
/// The hub with the real ApiClient and SocketService against the chat stand-in (seeded: alice 1 and
/// bob 2 are friends, carol 3 is not alice's friend). Each test gets a fresh server and runs on a
/// thread that pumps Avalonia's UI dispatcher, as the app's hub does.
/// </summary>
public sealed class ChatHubTests : IAsyncLifetime
{
    private const int Carol = 3;
    /// <summary>
    /// xUnit builds a new instance per test, so each test starts its own server.
    /// </summary>
    private readonly ChatServerFixture _server = new();

    public Task InitializeAsync() => _server.InitializeAsync();

    public async Task DisposeAsync()
    {
        // Hubs are stopped and their account data wiped while the server is still running.
        await _server.StopHubsAsync();
        await _server.DisposeAsync();
    }

    [Fact]
    public Task PeerMessageMovesItsSessionToTheTopUntilRead() => Ui.RunAsync(async () =>
    {
        var alice = await _server.SignInAsync("alice");
        var bob = await _server.SignInAsync("bob");
        // A note to himself makes another session bob's newest.
        bob.QueueText(TalkMode.Private, bob.MyId, "note");
        await Until(() => bob.Sessions[0].Matches(TalkMode.Private, bob.MyId));
        // Taken as a baseline, since earlier traffic may have left unread messages.
        var unread = bob.Find(TalkMode.Private, alice.MyId)!.Unread;
        WsImMessagePayload? received = null;
        bob.IncomingMessage += payload => { if (payload.Body.FromId == alice.MyId) received = payload; };

        alice.QueueText(TalkMode.Private, bob.MyId, "hello bob");

        await Until(() => received != null);
        Assert.Equal((TalkMode.Private, alice.MyId), (received!.TalkMode, received.ToFromId));
        var session = bob.Sessions[0];
        Assert.True(session.Matches(TalkMode.Private, alice.MyId));
        // For example, a baseline of 2 must now read 3, with the new text as the preview.
        Assert.Equal((unread + 1, "hello bob"), (session.Unread, session.Preview));
        // Other sessions may add to the total, so the check is at least rather than equal.
        Assert.True(bob.TotalUnread >= session.Unread);

        await bob.MarkReadAsync(session, clearIndicators: false);
        Assert.Equal(0, session.Unread);
        // Reloading from the server shows the read state was stored there, not only on the local
        // row.
        await bob.LoadSessionsAsync();
        Assert.Equal(0, bob.Find(TalkMode.Private, alice.MyId)!.Unread);
    });

    [Fact]
    public Task QueuedTextSurvivesARestartAndIsSentOnce() => Ui.RunAsync(async () =>
    {
        var bob = await _server.SignInAsync("bob");
        var alice = await _server.SignInAsync("alice");
        // Stopping only the socket keeps the hub alive but offline, so the text below stays
        // queued.
        await alice.Socket.StopAsync();
        await Until(() => !alice.IsConnected);

        alice.QueueText(TalkMode.Private, bob.MyId, "sent after restart");
        var queued = Assert.Single(alice.OutgoingTextFor(TalkMode.Private, bob.MyId));
        Assert.Null(queued.FailureReason);
        // The hub stops without the sign-out wipe, so the queued text stays on disk for the next
        // sign-in.
        await alice.StopAsync();

        var restarted = await _server.SignInAsync("alice");
        await Until(() => restarted.OutgoingTextFor(TalkMode.Private, bob.MyId).Count == 0);
        var records = (await bob.Api.RecordsAsync(TalkMode.Private, restarted.MyId, 0, 30)).Items;
        var sent = Assert.Single(records, r => MessageText.ParseExtra(r.Extra).Content == "sent after restart");
        // The single match shows the text went out once, and it carries the queued row's Id as its
        // MsgId.
        Assert.Equal(queued.Id, sent.MsgId);
    });

    [Fact]
    public Task AnUnreadableQueuedTextIsSetAsideAndTheNextIsSent() => Ui.RunAsync(async () =>
    {
        var bob = await _server.SignInAsync("bob");
        var alice = await _server.SignInAsync("alice");
        await alice.Socket.StopAsync();
        await Until(() => !alice.IsConnected);
        var outbox = Directory.CreateDirectory(Path.Combine(AppInfo.DataDirectory, "outbox", alice.MyId.ToString())).FullName;
        // {0:D19} pads zero to nineteen digits, so this name sorts ahead of any queued file named
        // by a larger number; its three bytes cannot be read as a queued text.
        await File.WriteAllBytesAsync(Path.Combine(outbox, $"{0:D19}-damaged.dat"), [1, 2, 3]);
        alice.QueueText(TalkMode.Private, bob.MyId, "after the damaged one");

        alice.Socket.Start();

        await Until(() => alice.OutgoingTextFor(TalkMode.Private, bob.MyId).Count == 0);
        // The damaged file is renamed to .failed rather than deleted, and the text queued behind
        // it still goes out.
        Assert.True(File.Exists(Path.Combine(outbox, $"{0:D19}-damaged.failed")));
    });

    [Fact]
    public Task RefusedTextCanOnlyBeRestoredToTheComposer() => Ui.RunAsync(async () =>
    {
        var alice = await _server.SignInAsync("alice");

        alice.QueueText(TalkMode.Private, Carol, "hello stranger");

        // The list pattern waits for exactly one row that carries a failure reason.
        await Until(() => alice.OutgoingTextFor(TalkMode.Private, Carol) is [{ FailureReason: not null }]);
        var row = alice.OutgoingTextFor(TalkMode.Private, Carol)[0];
        Assert.Equal(("对方还不是你的好友", false, true), (row.FailureReason, row.CanRetry, row.CanRestoreToInput));
        // Restoring returns the text for the composer and drops the row.
        Assert.Equal("hello stranger", alice.RestoreRejectedText(row.Id));
        Assert.Empty(alice.OutgoingTextFor(TalkMode.Private, Carol));
    });

    [Fact]
    public Task ReconnectCatchesUpOnWhatWasMissed() => Ui.RunAsync(async () =>
    {
        var alice = await _server.SignInAsync("alice");
        var bob = await _server.SignInAsync("bob");
        var resynced = 0;
        bob.Resynced += () => resynced++;
        var synced = new List<MessageSyncEvent>();
        bob.MessageSynchronized += synced.Add;
        await bob.Socket.StopAsync();
        await Until(() => !bob.IsConnected);
        var unread = bob.Find(TalkMode.Private, alice.MyId)!.Unread;
        alice.QueueText(TalkMode.Private, bob.MyId, "while you were away");
        // Waiting for alice's outbox to empty means the server already holds the message before
        // bob reconnects.
        await Until(() => alice.OutgoingTextFor(TalkMode.Private, bob.MyId).Count == 0);

        bob.Socket.Start();

        // Resynced fires once for the reconnect, and the missed message arrives as a
        // MessageSynchronized event.
        await Until(() => resynced == 1 && synced.Count > 0);
        var session = bob.Find(TalkMode.Private, alice.MyId)!;
        Assert.Equal((unread + 1, "while you were away"), (session.Unread, session.Preview));
        var missed = Assert.Single(synced);
        Assert.Equal(("new", 1, alice.MyId), (missed.Kind, missed.TalkMode, missed.ToFromId));
        Assert.Equal("while you were away", MessageText.ParseExtra(missed.Record!.Extra).Content);
    });
}

/// <summary>A thread that pumps Avalonia's UI dispatcher, standing in for the app's UI thread.</summary>
internal static class Ui
{
    /// <summary>
    /// Lazy creates the UI thread once for the whole test run, on first use.
    /// </summary>
    private static readonly Lazy<Dispatcher> s_dispatcher = new(() =>
    {
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            // The first thread to touch Dispatcher.UIThread becomes the UI thread.
            var mine = Dispatcher.UIThread.CheckAccess();
            // This is set before MainLoop, because MainLoop with no cancellation keeps running and
            // would never reach a later signal.
            ready.Set();
            // A thread that did not get the dispatcher ends here, and the check below then throws.
            if (mine) Dispatcher.UIThread.MainLoop(CancellationToken.None);
        }) { IsBackground = true, Name = "UI" };
        thread.Start();
        ready.Wait();
        return Dispatcher.UIThread.Thread == thread ? Dispatcher.UIThread
            : throw new InvalidOperationException("Dispatcher.UIThread was bound to another thread first");
    });

    /// <summary>
    /// The returned task completes when the body's own task does, and faults with its exception.
    /// </summary>
    public static Task RunAsync(Func<Task> body) => s_dispatcher.Value.InvokeAsync(body);
}
