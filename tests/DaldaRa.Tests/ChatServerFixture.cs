using Avalonia.Threading;
using DaldaRaServer;
using Microsoft.AspNetCore.Builder;
using VelbeTor.Desktop.Models;
using VelbeTor.Desktop.Services;

namespace DaldaRa.Tests;

/// <summary>One chat stand-in per test class, in-process on a free loopback port. Seeded: alice 1
/// and bob 2 are friends; carol 3 shares only the group Demo 10 with them; password "secret1".</summary>
public sealed class ChatServerFixture : IAsyncLifetime
{
    public const int Alice = 1, Bob = 2;

    public WebApplication Server { get; private set; } = null!;
    public Uri BaseUri { get; private set; } = null!;
    private readonly List<(ChatHub Hub, StorageManager Storage)> _hubs = [];

    public async Task InitializeAsync()
    {
        // A one-second rotation grace lets a test see a rotated refresh token go from 409 to 401.
        Server = await ChatServer.StartAsync(["--port", "0", "--refresh-grace", "1"]);
        BaseUri = new Uri(ChatServer.BaseAddress(Server) + "/");
    }

    public async Task DisposeAsync()
    {
        await Server.StopAsync();
        await Server.DisposeAsync();
    }

    /// <summary>Signs a user in as the login window does: RSA password, session installed.</summary>
    public async Task<ApiClient> LoginAsync(string username, string password = "secret1", HttpMessageHandler? handler = null)
    {
        var api = new ApiClient(BaseUri, handler);
        var auth = await api.LoginAsync(username, PasswordCipher.Encrypt(password));
        api.SetSession(StoredSession.From(auth, username, DateTimeOffset.UtcNow));
        return api;
    }

    /// <summary>Registers a fresh user (signed in at once); the name is also the nickname.</summary>
    public async Task<(ApiClient Api, int Id, string Name)> RegisterAsync()
    {
        var name = "u" + Guid.NewGuid().ToString("N")[..10];
        var api = new ApiClient(BaseUri);
        var auth = await api.RegisterAsync(name, name, PasswordCipher.Encrypt("secret1"));
        api.SetSession(StoredSession.From(auth, name, DateTimeOffset.UtcNow));
        return (api, (await api.UserSettingAsync()).UserInfo.Uid, name);
    }

    /// <summary>The app's socket for this session, once its handshake has succeeded.</summary>
    public static async Task<SocketService> ConnectAsync(ApiClient api)
    {
        var socket = new SocketService(api);
        socket.Start();
        for (var deadline = DateTime.UtcNow.AddSeconds(10); socket.State != SocketState.Connected; await Task.Delay(20))
            Assert.True(DateTime.UtcNow < deadline, "socket did not connect: " + socket.LastError);
        return socket;
    }

    /// <summary>A hub built as App builds it: socket events are posted to the UI thread.</summary>
    public static (ChatHub Hub, StorageManager Storage) NewHub(ApiClient api)
    {
        var settings = new SettingsStore();
        var storage = new StorageManager(settings);
        return (new ChatHub(api, new SocketService(api, action => Dispatcher.UIThread.Post(action)),
            new ImageCache(new HttpClient()), new NotificationService(), settings, storage), storage);
    }

    /// <summary>Signs a user in and starts its hub, once connected; <paramref name="beforeStart"/> runs
    /// where App builds the main window's view model. StopHubsAsync stops it.</summary>
    public async Task<ChatHub> SignInAsync(string username, HttpMessageHandler? handler = null, Action<ChatHub>? beforeStart = null)
    {
        var (hub, storage) = NewHub(await LoginAsync(username, handler: handler));
        _hubs.Add((hub, storage));
        beforeStart?.Invoke(hub);
        await hub.StartAsync();
        await Until(() => hub.IsConnected);
        return hub;
    }

    /// <summary>Stops the hubs SignInAsync started, with sign-out's wipe, so the next test starts from an
    /// empty outbox and cursor.</summary>
    public Task StopHubsAsync() => Ui.RunAsync(async () =>
    {
        foreach (var (hub, storage) in _hubs)
        {
            var uid = hub.MyId;
            await hub.StopAsync();
            if (uid > 0) storage.ClearAccount(uid);
        }
        _hubs.Clear();
    });

    public static async Task Until(Func<bool> condition)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(20); !condition(); await Task.Delay(20))
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting for the hub");
    }
}
