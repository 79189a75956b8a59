using Avalonia.Threading;
using DaldaRaServer;
using Microsoft.AspNetCore.Builder;
using VelbeTor.Desktop.Models;
using VelbeTor.Desktop.Services;

namespace DaldaRa.Tests;

/// <summary>
/// The hub with the real ApiClient and SocketService against the chat stand-in (seeded: alice 1 and
/// bob 2 are friends, carol 3 is not alice's friend). Each test gets a fresh server and runs on a
/// thread that pumps Avalonia's UI dispatcher, as the app's hub does.
/// </summary>
public sealed class ChatHubTests : IAsyncLifetime
{
    private const int Carol = 3;
    private WebApplication _server = null!;
    private Uri _base = null!;
    private readonly List<(ChatHub Hub, StorageManager Storage)> _signedIn = [];

    public async Task InitializeAsync()
    {
        _server = await ChatServer.StartAsync(["--port", "0"]);
        _base = new Uri(ChatServer.BaseAddress(_server) + "/");
    }

    public async Task DisposeAsync()
    {
        await Ui.RunAsync(async () =>
        {
            foreach (var (hub, storage) in _signedIn)
            {
                var uid = hub.MyId;
                await hub.StopAsync();
                // Sign-out's wipe, so the next test's server starts from an empty outbox and cursor.
                if (uid > 0) storage.ClearAccount(uid);
            }
        });
        await _server.StopAsync();
        await _server.DisposeAsync();
    }

    [Fact]
    public Task PeerMessageMovesItsSessionToTheTopUntilRead() => Ui.RunAsync(async () =>
    {
        var alice = await SignInAsync("alice");
        var bob = await SignInAsync("bob");
        // A note to himself makes another session bob's newest.
        bob.QueueText(1, bob.MyId, "note");
        await Until(() => bob.Sessions[0].Matches(1, bob.MyId));
        var unread = bob.Find(1, alice.MyId)!.Unread;
        WsImMessagePayload? received = null;
        bob.IncomingMessage += payload => { if (payload.Body.FromId == alice.MyId) received = payload; };

        alice.QueueText(1, bob.MyId, "hello bob");

        await Until(() => received != null);
        Assert.Equal((1, alice.MyId), (received!.TalkMode, received.ToFromId));
        var session = bob.Sessions[0];
        Assert.True(session.Matches(1, alice.MyId));
        Assert.Equal((unread + 1, "hello bob"), (session.Unread, session.Preview));
        Assert.True(bob.TotalUnread >= session.Unread);

        await bob.MarkReadAsync(session, clearIndicators: false);
        Assert.Equal(0, session.Unread);
        await bob.LoadSessionsAsync();
        Assert.Equal(0, bob.Find(1, alice.MyId)!.Unread);
    });

    [Fact]
    public Task QueuedTextSurvivesARestartAndIsSentOnce() => Ui.RunAsync(async () =>
    {
        var bob = await SignInAsync("bob");
        var alice = await SignInAsync("alice");
        await alice.Socket.StopAsync();
        await Until(() => !alice.IsConnected);

        alice.QueueText(1, bob.MyId, "sent after restart");
        var queued = Assert.Single(alice.OutgoingTextFor(1, bob.MyId));
        Assert.Null(queued.FailureReason);
        await alice.StopAsync();

        var restarted = await SignInAsync("alice");
        await Until(() => restarted.OutgoingTextFor(1, bob.MyId).Count == 0);
        var records = (await bob.Api.RecordsAsync(1, restarted.MyId, 0, 30)).Items;
        var sent = Assert.Single(records, r => MessageText.ParseExtra(r.Extra).Content == "sent after restart");
        Assert.Equal(queued.Id, sent.MsgId);
    });

    [Fact]
    public Task RefusedTextCanOnlyBeRestoredToTheComposer() => Ui.RunAsync(async () =>
    {
        var alice = await SignInAsync("alice");

        alice.QueueText(1, Carol, "hello stranger");

        await Until(() => alice.OutgoingTextFor(1, Carol) is [{ FailureReason: not null }]);
        var row = alice.OutgoingTextFor(1, Carol)[0];
        Assert.Equal(("对方还不是你的好友", false, true), (row.FailureReason, row.CanRetry, row.CanRestoreToInput));
        Assert.Equal("hello stranger", alice.RestoreRejectedText(row.Id));
        Assert.Empty(alice.OutgoingTextFor(1, Carol));
    });

    [Fact]
    public Task ReconnectCatchesUpOnWhatWasMissed() => Ui.RunAsync(async () =>
    {
        var alice = await SignInAsync("alice");
        var bob = await SignInAsync("bob");
        var resynced = 0;
        bob.Resynced += () => resynced++;
        var synced = new List<MessageSyncEvent>();
        bob.MessageSynchronized += synced.Add;
        await bob.Socket.StopAsync();
        await Until(() => !bob.IsConnected);
        var unread = bob.Find(1, alice.MyId)!.Unread;
        alice.QueueText(1, bob.MyId, "while you were away");
        await Until(() => alice.OutgoingTextFor(1, bob.MyId).Count == 0);

        bob.Socket.Start();

        await Until(() => resynced == 1 && synced.Count > 0);
        var session = bob.Find(1, alice.MyId)!;
        Assert.Equal((unread + 1, "while you were away"), (session.Unread, session.Preview));
        var missed = Assert.Single(synced);
        Assert.Equal(("new", 1, alice.MyId), (missed.Kind, missed.TalkMode, missed.ToFromId));
        Assert.Equal("while you were away", MessageText.ParseExtra(missed.Record!.Extra).Content);
    });

    private async Task<ChatHub> SignInAsync(string username)
    {
        var api = new ApiClient(_base);
        var auth = await api.LoginAsync(username, PasswordCipher.Encrypt("secret1"));
        api.SetSession(StoredSession.From(auth, username, DateTimeOffset.UtcNow));
        var settings = new SettingsStore();
        var storage = new StorageManager(settings);
        // Built as App builds it: socket events are posted to the UI thread.
        var hub = new ChatHub(api, new SocketService(api, action => Dispatcher.UIThread.Post(action)),
            new ImageCache(new HttpClient()), new NotificationService(), settings, storage);
        _signedIn.Add((hub, storage));
        await hub.StartAsync();
        await Until(() => hub.IsConnected);
        return hub;
    }

    private static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting for the hub");
            await Task.Delay(20);
        }
    }
}

/// <summary>A thread that pumps Avalonia's UI dispatcher, standing in for the app's UI thread.</summary>
internal static class Ui
{
    private static readonly Lazy<Dispatcher> s_dispatcher = new(() =>
    {
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            // The first thread to touch Dispatcher.UIThread becomes the UI thread.
            var mine = Dispatcher.UIThread.CheckAccess();
            ready.Set();
            if (mine) Dispatcher.UIThread.MainLoop(CancellationToken.None);
        }) { IsBackground = true, Name = "UI" };
        thread.Start();
        ready.Wait();
        return Dispatcher.UIThread.Thread == thread ? Dispatcher.UIThread
            : throw new InvalidOperationException("Dispatcher.UIThread was bound to another thread first");
    });

    public static Task RunAsync(Func<Task> body) => s_dispatcher.Value.InvokeAsync(body);
}
