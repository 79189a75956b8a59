using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using VelbeTor.Desktop.Models;
using VelbeTor.Desktop.Services;
using VelbeTor.Desktop.Services.E2E;
using VelbeTor.Desktop.ViewModels;
using static DaldaRa.Tests.ChatServerFixture;

namespace DaldaRa.Tests;

/// <summary>alice and bob keep their E2E stores and outboxes under their user ids, which other
/// classes' hubs use too, so these tests run alone.</summary>
[CollectionDefinition(nameof(E2ETests), DisableParallelization = true)]
public sealed class E2ECollection;

/// <summary>
/// End-to-end encryption as the app runs it: each user's hub starts its E2EService with the native
/// engine stand-in against a fresh chat stand-in; alice turns the private chat with bob encrypted.
/// </summary>
[Collection(nameof(E2ETests))]
public sealed class E2ETests : E2EHubTests
{
    [Fact]
    public Task TextInAnEncryptedPrivateChatArrivesDecrypted() => Ui.RunAsync(async () =>
    {
        var (alice, bob) = await StartEncryptedChatAsync();
        var device = Assert.Single(await alice.E2E!.MyDevicesAsync());
        Assert.Equal((alice.E2E.DeviceId, true), (device.DeviceId, device.IsCurrent));
        WsImMessagePayload? placeholder = null;
        bob.IncomingMessage += payload => { if (payload.Body.MsgType == MsgType.E2E) placeholder = payload; };
        var stored = new List<long>();
        bob.E2EMessagesStored += (_, seqs) => stored.AddRange(seqs);

        var seq = await alice.E2E.SendTextAsync(Bob, "meet at noon");

        await Until(() => placeholder != null && stored.Contains(seq));
        var extra = JsonSerializer.Deserialize(placeholder!.Body.Extra, E2EJson.Default.E2EPlaceholderExtra)!;
        Assert.Equal((Alice, alice.E2E.ConversationFor(Bob), seq), (placeholder.Body.FromId, extra.ConversationId, extra.Seq));
        var view = bob.E2E!.GetMessage(extra.ConversationId, extra.Seq)!;
        Assert.Equal(("text", "meet at noon", Alice), (view.Payload!.Type, view.Payload.Text, view.Record.SenderUser));
        await Until(() => bob.Find(TalkMode.Private, Alice)!.Preview == "meet at noon");
    });

    [Fact]
    public Task AFrameAlteredOnTheServerIsReportedAsFailed() => Ui.RunAsync(async () =>
    {
        var tamper = new TamperingHandler();
        var (alice, bob) = await StartEncryptedChatAsync(tamper);
        var stored = new List<long>();
        bob.E2EMessagesStored += (_, seqs) => stored.AddRange(seqs);
        tamper.Armed = true;

        var seq = await alice.E2E!.SendTextAsync(Bob, "pay 100 to carol");

        await Until(() => stored.Contains(seq));
        var view = bob.E2E!.GetMessage(alice.E2E.ConversationFor(Bob), seq)!;
        Assert.True(view.Record.Failed);
        Assert.Null(view.Payload);
        Assert.Null(bob.E2E.PreviewFor(Alice));
    });

    [Fact]
    public Task ARowANewDeviceCannotDecryptSaysSoOnceSynced() => Ui.RunAsync(async () =>
    {
        var (alice, bob) = await StartEncryptedChatAsync();
        await alice.E2E!.SendTextAsync(Bob, "before the reinstall");
        // bob's app starts over on an empty store: a new device, not linked yet, whose sync ends early.
        await bob.StopAsync();
        E2EService.WipeUser(Bob);
        var reinstalled = await Server.SignInAsync("bob");
        await Until(() => reinstalled.E2E?.State == E2EDeviceState.NeedsLink);
        using var chat = new ChatViewModel(reinstalled, reinstalled.Find(TalkMode.Private, Alice)!);

        await chat.LoadAsync();

        await Until(() => chat.Messages.Any(m => m.IsE2E && m.Text == "此设备加入前的加密消息，无法在这台设备上查看"));
    });

    /// <summary>Stands for a server that alters what it relays: once armed, every message frame in
    /// conversation/events has one character changed.</summary>
    private sealed class TamperingHandler() : DelegatingHandler(new HttpClientHandler())
    {
        public volatile bool Armed;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var response = await base.SendAsync(request, ct);
            if (!Armed || request.RequestUri?.AbsolutePath.EndsWith("/e2e/conversation/events") != true) return response;
            var page = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct))!;
            foreach (var e in page["events"]!.AsArray())
                if (e!["kind"]!.GetValue<string>() == "message" && e["frame"]!.GetValue<string>() is var frame)
                {
                    var at = frame.Length / 4;
                    e["frame"] = frame[..at] + (frame[at] == 'A' ? 'B' : 'A') + frame[(at + 1)..];
                }
            response.Content = new StringContent(page.ToJsonString(), Encoding.UTF8, "application/json");
            return response;
        }
    }
}

/// <summary>Hubs of the seeded users started as the app starts them, against a fresh chat stand-in
/// per test, with the users' E2E stores wiped first and the hubs stopped and cleared after.</summary>
public abstract class E2EHubTests : IAsyncLifetime
{
    protected const int Carol = 3;
    protected readonly ChatServerFixture Server = new();
    private readonly List<E2EService> _devices = [];

    public Task InitializeAsync()
    {
        // Sign-out's wipe: other classes' hubs leave devices of their own servers in these stores.
        E2EService.WipeUser(Alice);
        E2EService.WipeUser(Bob);
        E2EService.WipeUser(Carol);
        return Server.InitializeAsync();
    }

    public async Task DisposeAsync()
    {
        await Server.StopHubsAsync();
        _devices.ForEach(device => device.Dispose());
        await Server.DisposeAsync();
    }

    /// <summary>Both devices start; bob has the chat open (its view loads the E2E status); alice
    /// turns encryption on from hers.</summary>
    protected async Task<(ChatHub Alice, ChatHub Bob)> StartEncryptedChatAsync(HttpMessageHandler? bobHandler = null,
        HttpMessageHandler? aliceHandler = null)
    {
        var alice = await Server.SignInAsync("alice", aliceHandler);
        var bob = await Server.SignInAsync("bob", bobHandler);
        await Until(() => alice.E2E?.State == E2EDeviceState.Ready && bob.E2E?.State == E2EDeviceState.Ready);
        Assert.Equal(E2EChatMode.Encrypted, (await bob.E2E!.OpenPrivateAsync(Alice)).Mode);
        var status = await alice.E2E!.EnablePrivateAsync(Bob);
        Assert.Equal((E2EChatMode.Encrypted, alice.E2E.ConversationFor(Bob)), (status.Mode, status.ConversationId));
        return (alice, bob);
    }

    /// <summary>A second copy of the app for a signed-in user. AppInfo fixes the data folders once per
    /// process (DALDARA_INSTANCE is read at start), so this copy gets its own store the way the service
    /// takes one: through its directory.</summary>
    protected async Task<E2EService> SecondDeviceAsync(string username, int uid, HttpMessageHandler? handler = null)
    {
        var device = new E2EService(new E2EServerApi(await Server.LoginAsync(username, handler: handler)), uid, TestEnvironment.NewDirectory());
        _devices.Add(device);
        await device.StartAsync();
        return device;
    }
}
