using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using DaldaRaServer;
using Microsoft.AspNetCore.Builder;
using VelbeTor.Desktop.Models;
using VelbeTor.Desktop.Services;
using VelbeTor.Desktop.ViewModels;

namespace DaldaRa.Tests;

/// <summary>The chat stand-in started with Moon sign-in on (<c>--moon true</c>).</summary>
public sealed class MoonServerFixture : IAsyncLifetime
{
    public WebApplication Server { get; private set; } = null!;

    public async Task InitializeAsync() => Server = await ChatServer.StartAsync(["--port", "0", "--moon", "true"]);

    public async Task DisposeAsync() => await Server.DisposeAsync();
}

/// <summary>Moon account sign-in as the app runs it: the login window's and Settings' view models
/// (built as App.cs builds them, on the UI dispatcher thread) over MoonAccount, through the SDK against
/// the Moon stand-in, then api/v1/auth/sso/* on the chat stand-in. Moon users alice/bob/carol
/// (password moonpass1, bob with one-time codes). The SDK's session store lives under the tests'
/// XDG_DATA_HOME (TestEnvironment); the app's session and settings files are shared with
/// ViewModelTests, hence its collection.</summary>
[Collection(nameof(E2ETests))]
public sealed class MoonTests(MoonServerFixture fixture) : IClassFixture<MoonServerFixture>
{
    private const string Password = "moonpass1";

    private static async Task<(ApiClient Api, MoonAccount Moon)> LoadAsync(WebApplication server)
    {
        var api = new ApiClient(new Uri(ChatServer.BaseAddress(server) + "/"));
        var moon = new MoonAccount(api);
        Assert.True(await moon.LoadAsync());
        return (api, moon);
    }

    /// <summary>The login window's view model as App.ShowLogin builds it; LoggedIn counts the
    /// hand-overs to the chat window.</summary>
    private static async Task<(ApiClient Api, MoonAccount Moon, LoginViewModel Vm, Func<int> LoggedIn)> LoginWindowAsync(WebApplication server)
    {
        var (api, moon) = await LoadAsync(server);
        var handedOver = 0;
        var vm = new LoginViewModel(api, moon, new SessionStore(), new SettingsStore(), () => { handedOver++; return Task.CompletedTask; });
        return (api, moon, vm, () => handedOver);
    }

    /// <summary>Installs the chat session the exchange answered and reads who it belongs to.</summary>
    private static async Task<UserInfo> SignedInAsAsync(ApiClient api, AuthResponse? auth)
    {
        Assert.NotNull(auth);
        api.SetSession(StoredSession.From(auth, "", DateTimeOffset.UtcNow));
        return (await api.UserSettingAsync()).UserInfo;
    }

    /// <summary>Bob's current one-time code (RFC 6238 over moon-seed.json's base32 secret).</summary>
    private static string BobsCode()
    {
        using var seed = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "moon-seed.json")));
        var secret = seed.RootElement.GetProperty("users").EnumerateArray()
            .First(u => u.GetProperty("username").GetString() == "bob").GetProperty("totp_secret").GetString()!;
        var bits = string.Concat(secret.Select(c => Convert.ToString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c), 2).PadLeft(5, '0')));
        var key = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
        var step = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(step, DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        var h = HMACSHA1.HashData(key, step);
        return ((BinaryPrimitives.ReadInt32BigEndian(h.AsSpan(h[^1] & 0xf)) & 0x7fffffff) % 1_000_000).ToString("D6");
    }

    /// <summary>Runs <paramref name="body"/> with <paramref name="script"/> as <c>xdg-open</c>, the
    /// program .NET starts to open a URL on Linux.</summary>
    private static async Task WithXdgOpenAsync(string script, Func<Task> body)
    {
        var dir = TestEnvironment.NewDirectory();
        var shim = Path.Combine(dir, "xdg-open");
        await File.WriteAllTextAsync(shim, "#!/bin/sh\n" + script + "\n");
        File.SetUnixFileMode(shim, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
        try { await body(); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    /// <summary>A browser: loads the sign-in page, posts <paramref name="username"/>'s password and
    /// follows the redirect back to the app.</summary>
    private static string Browser(string username) =>
        $"curl -sf -o /dev/null \"$1\" && curl -sfL -o /dev/null -d username={username} -d password={Password} \"$1\"";

    [Fact]
    public Task PasswordSignInFromTheLoginWindowReachesTheChat() => Ui.RunAsync(async () =>
    {
        var (api, moon, vm, loggedIn) = await LoginWindowAsync(fixture.Server);
        await using var _ = moon;
        Assert.Equal(LoginMode.MoonLogin, vm.Mode);
        (vm.Username, vm.Password) = ("alice", Password);

        await vm.SubmitCommand.ExecuteAsync(null);

        Assert.Equal((1, null), (loggedIn(), vm.Error));
        // The chat user of its own, created on first use (the chat name alice is taken locally).
        var me = (await api.UserSettingAsync()).UserInfo;
        Assert.Equal(("alice2", "Alice"), (me.Mobile, me.Nickname));
        Assert.Equal(api.Token, new SessionStore().Load()?.Token);
    });

    [Fact]
    public Task OneTimeCodeStepCompletesTheSignIn() => Ui.RunAsync(async () =>
    {
        var (api, moon, vm, loggedIn) = await LoginWindowAsync(fixture.Server);
        await using var _ = moon;
        (vm.Username, vm.Password) = ("bob", Password);

        await vm.SubmitCommand.ExecuteAsync(null);
        Assert.True(vm.IsOtpStep);
        vm.OtpCode = BobsCode();
        await vm.SubmitCommand.ExecuteAsync(null);

        Assert.Equal(1, loggedIn());
        Assert.Equal("Bob", (await api.UserSettingAsync()).UserInfo.Nickname);
    });

    [Fact]
    public Task BrowserSignInWithoutABrowserCanBeOpenedByHandFromTheLog() => Ui.RunAsync(async () =>
    {
        var (api, moon, vm, loggedIn) = await LoginWindowAsync(fixture.Server);
        await using var _ = moon;
        var logStart = File.Exists(AppLog.FilePath) ? new FileInfo(AppLog.FilePath).Length : 0;
        // xdg-open finds no browser ("exit 3", as xdg-utils does).
        await WithXdgOpenAsync("exit 3", async () =>
        {
            var signIn = vm.BrowserLoginCommand.ExecuteAsync(null);

            // The user copies the address from the log into a browser on this machine.
            string? url = null;
            for (var deadline = DateTime.UtcNow.AddSeconds(10); url == null; await Task.Delay(20))
            {
                Assert.True(DateTime.UtcNow < deadline && !signIn.IsCompleted, "no sign-in address logged");
                using var log = new FileStream(AppLog.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite) { Position = logStart };
                url = (await new StreamReader(log).ReadToEndAsync()).Split('\n')
                    .FirstOrDefault(l => l.Contains("Browser sign-in: "))?.Split("Browser sign-in: ")[1].Trim();
            }
            using var browser = new HttpClient();
            (await browser.PostAsync(url, new FormUrlEncodedContent(new Dictionary<string, string>
                { ["username"] = "alice", ["password"] = Password }))).EnsureSuccessStatusCode();
            await signIn;
        });

        Assert.Equal((1, null), (loggedIn(), vm.Error));
        Assert.Equal("Alice", (await api.UserSettingAsync()).UserInfo.Nickname);
    });

    [Fact]
    public Task RegistrationCreatesTheMoonAccountAndSignsIn() => Ui.RunAsync(async () =>
    {
        var (api, moon, vm, loggedIn) = await LoginWindowAsync(fixture.Server);
        await using var _ = moon;
        vm.SwitchRegisterCommand.Execute(null);
        (vm.Username, vm.Nickname, vm.Password, vm.ConfirmPassword) = ("moon.newbie", "新来的", "long-enough", "long-enough");

        await vm.SubmitCommand.ExecuteAsync(null);

        Assert.Equal((LoginMode.MoonRegister, 1), (vm.Mode, loggedIn()));
        var me = (await api.UserSettingAsync()).UserInfo;
        Assert.Equal(("moon.newbie", "新来的"), (me.Mobile, me.Nickname));
    });

    [Fact]
    public Task RestartSignsInSilentlyUntilLoggedOut() => Ui.RunAsync(async () =>
    {
        int uid;
        var (api, first) = await LoadAsync(fixture.Server);
        await using (first)
            uid = (await SignedInAsAsync(api, await first.LoginWithPasswordAsync("alice", Password))).Uid;

        var (api2, second) = await LoadAsync(fixture.Server);
        await using (second)
        {
            Assert.Equal(uid, (await SignedInAsAsync(api2, await second.TrySilentSignInAsync())).Uid);
            await second.LogoutAsync();
        }

        var (_, third) = await LoadAsync(fixture.Server);
        await using (third)
            Assert.Null(await third.TrySilentSignInAsync());
    });

    [Fact]
    public Task SettingsBindsTheSignedInUserToTheMoonAccount() => Ui.RunAsync(async () =>
    {
        var (api, moon) = await LoadAsync(fixture.Server);
        await using var _ = moon;
        await moon.LogoutAsync();
        api.SetSession(StoredSession.From(await api.LoginAsync("carol", PasswordCipher.Encrypt("secret1")), "carol", DateTimeOffset.UtcNow));
        var page = new SettingsPageViewModel(ChatServerFixture.NewHub(api).Hub, moon,
            new UpdateManager(new UpdateService(new HttpClient()), () => null, (_, _) => { }, () => { }), () => Task.CompletedTask);
        // The bind button follows CanBindMoon's change notifications.
        var canBind = false;
        page.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(page.CanBindMoon)) canBind = page.CanBindMoon; };
        await page.LoadAsync();
        await ChatServerFixture.Until(() => canBind);

        // No Moon session yet: binding signs in in the browser first.
        await WithXdgOpenAsync(Browser("carol"), () => page.BindMoonCommand.ExecuteAsync(null));

        Assert.True(page.MoonBound);
        Assert.True((await api.SsoStatusAsync()).Bound);
        // From now on the Moon account signs in as that chat user.
        Assert.Equal("carol", (await SignedInAsAsync(api, await moon.LoginWithPasswordAsync("carol", Password))).Mobile);
    });

    [Theory]
    [InlineData("alice", "wrong-pass", "", "用户名或密码错误")]
    [InlineData("bob", Password, "", "验证码错误或已过期，请重新登录")]
    [InlineData("moon.closed", Password, "--moon-registration false", "暂未开放注册")]
    [InlineData("alice", Password, "--moon-in-app false", "这个应用还没有开通应用内登录，请用“在浏览器中登录”")]
    [InlineData("alice", Password, "--moon-issuer http://127.0.0.1:9/moon", "无法连接 Moon 账号服务，请检查网络")]
    public async Task LoginWindowShowsWhySignInFailed(string username, string password, string options, string message)
    {
        await using var server = await ChatServer.StartAsync(["--port", "0", "--moon", "true", .. options.Split(' ', StringSplitOptions.RemoveEmptyEntries)]);
        await Ui.RunAsync(async () =>
        {
            var (_, moon, vm, loggedIn) = await LoginWindowAsync(server);
            await using var _ = moon;
            if (username.StartsWith("moon.")) vm.SwitchRegisterCommand.Execute(null);
            (vm.Username, vm.Nickname, vm.Password, vm.ConfirmPassword) = (username, username, password, password);

            await vm.SubmitCommand.ExecuteAsync(null);
            if (vm.IsOtpStep)
            {
                var code = BobsCode();
                vm.OtpCode = (code[0] == '0' ? "1" : "0") + code[1..];
                await vm.SubmitCommand.ExecuteAsync(null);
            }

            // A refused code sends the user back to the password step, with the reason shown.
            Assert.Equal((message, false, 0), (vm.Error, vm.IsOtpStep, loggedIn()));
        });
    }
}
