/*
 * Drives the SDK's sign-in flows end to end against two in-process DaldaRaServer instances held by
 * the MoonServers fixture. It covers password sign-in, the one-time-code step, browser sign-in
 * through a loopback redirect, registration, silent restore of a stored desktop session,
 * refresh-token rotation and logout revocation. Each test builds its own BeltaRenClient from a
 * server's issuer and client id. To show that an old refresh token is refused, a test snapshots
 * the store's session first and gives that snapshot to a second client through StoreWith. The
 * collection attribute runs these tests serially with others that change process-wide PATH.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using BeltaRen.Desktop;
using DaldaRaServer;
using Microsoft.AspNetCore.Builder;

namespace BeltaRen.Tests;

/// <summary>The server stand-in twice: as seeded, and with registration closed and 2-second access tokens.</summary>
public sealed class MoonServers : IAsyncLifetime
{
    /// <summary>
    /// Open runs with default arguments. Strict has registration closed and a 2-second access-token
    /// lifetime, which the closed-registration and refresh tests depend on.
    /// </summary>
    public WebApplication Open { get; private set; } = null!;
    public WebApplication Strict { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system choose a free port, so both servers run at once.
        // Clients take the issuer from MoonServer.Of rather than a fixed URL.
        Open = await ChatServer.StartAsync(["--port", "0"]);
        Strict = await ChatServer.StartAsync(["--port", "0", "--moon-registration", "false", "--moon-access-ttl", "2"]);
    }

    public async Task DisposeAsync()
    {
        await Open.DisposeAsync();
        await Strict.DisposeAsync();
    }
}

/// <summary>The SDK's sign-in jobs against the Moon stand-in (users from moon-seed.json).</summary>
[Collection(nameof(Environment))]
public class MoonSignInTests(MoonServers servers) : IClassFixture<MoonServers>
{
    private const string Password = "moonpass1";

    /// <summary>
    /// AutoRefresh is off. The refresh test renews by waiting out the token and then calling
    /// GetAccessTokenAsync. A null store is passed to the options as is.
    /// </summary>
    private static BeltaRenClient Client(WebApplication server, ITokenStore? store = null) => new(new BeltaRenOptions
    {
        Issuer = MoonServer.Of(server).Issuer,
        ClientId = MoonServer.Of(server).ClientId,
        TokenStore = store,
        AutoRefresh = false,
    });

    /// <summary>
    /// Seeds a fresh in-memory store with an earlier session snapshot. The null-forgiving operator
    /// lets a null snapshot reach SaveAsync unchanged.
    /// </summary>
    private static async Task<ITokenStore> StoreWith(StoredSession? session)
    {
        var store = new InMemoryTokenStore();
        await store.SaveAsync(session!);
        return store;
    }

    /// <summary>Bob's current one-time code: RFC 6238 (HMAC-SHA1, 30 s, 6 digits) over the seed's base32 secret.</summary>
    private static string BobsCode()
    {
        using var seed = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "moon-seed.json")));
        string secret = seed.RootElement.GetProperty("users").EnumerateArray()
            .First(u => u.GetProperty("username").GetString() == "bob").GetProperty("totp_secret").GetString()!;
        // Base32 decoding turns each character's index in the alphabet into 5 bits, so 'A' gives
        // 00000 and '7', at index 31, gives 11111.
        string bits = string.Concat(secret.Select(c => Convert.ToString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c), 2).PadLeft(5, '0')));
        // The bit string is cut into bytes of 8. A 16-character secret gives 80 bits and 10 key
        // bytes, and any trailing bits short of a full byte are dropped.
        byte[] key = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
        byte[] step = new byte[8];
        // The counter is the number of whole 30-second steps since the Unix epoch, written as an
        // 8-byte big-endian value.
        BinaryPrimitives.WriteInt64BigEndian(step, DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        byte[] h = HMACSHA1.HashData(key, step);
        // In dynamic truncation, the low 4 bits of the last hash byte pick an offset from 0 to 15.
        // Four bytes from there are read big-endian, the sign bit is masked off and the value is
        // taken modulo 1,000,000. The result is padded to six digits, so 42 becomes "000042".
        return ((BinaryPrimitives.ReadInt32BigEndian(h.AsSpan(h[^1] & 0xf)) & 0x7fffffff) % 1_000_000).ToString("D6");
    }

    [Fact]
    public async Task PasswordSignInStoresAValidatedDPoPSession()
    {
        await using var client = Client(servers.Open);

        TokenSet tokens = await client.LoginWithPasswordAsync("alice", Password);

        Assert.Equal("DPoP", tokens.TokenType);
        Assert.NotNull(tokens.RefreshToken);
        Assert.Equal(("alice", "Alice"), (client.Tokens.Profile?.PreferredUsername, client.Tokens.Profile?.Name));
        // GetAccessTokenAsync must hand back the token from sign-in, not a renewed one.
        Assert.Equal(tokens.AccessToken, await client.GetAccessTokenAsync());
    }

    [Fact]
    public async Task OneTimeCodeStepCompletesTheSignIn()
    {
        await using var client = Client(servers.Open);

        // bob's account needs a second factor. The password step throws with a challenge, which
        // SubmitOtpAsync redeems with the current code.
        var otp = await Assert.ThrowsAsync<OtpRequiredException>(() => client.LoginWithPasswordAsync("bob", Password));
        await client.SubmitOtpAsync(otp.Challenge, BobsCode());

        Assert.Equal("bob", client.Tokens.Profile?.PreferredUsername);
    }

    [Theory]
    [InlineData("alice", "wrong-password", "access_denied")]
    [InlineData("bob", Password, "invalid_grant")] // right password, wrong one-time code
    public async Task WrongPasswordOrCodeIsRefused(string username, string password, string error)
    {
        await using var client = Client(servers.Open);

        // ThrowsAnyAsync also accepts subclasses of BeltaRenException. alice fails at the password
        // step. bob passes it, his OtpRequiredException is caught inside the lambda, and
        // SubmitOtpAsync then throws for the wrong code.
        var ex = await Assert.ThrowsAnyAsync<BeltaRenException>(async () =>
        {
            try
            {
                await client.LoginWithPasswordAsync(username, password);
            }
            catch (OtpRequiredException otp)
            {
                string code = BobsCode();
                // The first digit is replaced by "0", or by "1" when it is already "0", so the
                // code is always wrong. For example, "123456" becomes "023456".
                await client.SubmitOtpAsync(otp.Challenge, (code[0] == '0' ? "1" : "0") + code[1..]);
            }
        });

        Assert.Equal(error, ex.Error);
        // A refused attempt must leave no session behind.
        Assert.False(client.Tokens.IsSignedIn);
    }

    [Fact]
    public async Task BrowserSignInReturnsThroughTheLoopbackRedirect()
    {
        // The xdg-open shim is a POSIX shell script, so on other systems the test returns at once
        // and passes.
        if (!OperatingSystem.IsLinux())
        {
            return;
        }

        using var tmp = new TempDir();
        // The "browser": loads the sign-in page, posts the form back to it and follows the redirect.
        string shim = Path.Combine(tmp.Path, "xdg-open");
        // The first curl loads the sign-in page. Only if that succeeds (-f fails on HTTP errors)
        // does the second curl post carol's credentials and follow redirects (-L) back to the
        // client's loopback listener.
        await File.WriteAllTextAsync(shim,
            $"#!/bin/sh\ncurl -sf -o /dev/null \"$1\" && curl -sfL -o /dev/null -d username=carol -d password={Password} \"$1\"\n");
        // Without the execute bit the script could not be launched.
        File.SetUnixFileMode(shim, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        string? path = Environment.GetEnvironmentVariable("PATH");
        // The temp dir is put first on PATH so this xdg-open shadows any installed one. The
        // finally block restores PATH for the other tests in the collection.
        Environment.SetEnvironmentVariable("PATH", tmp.Path + ":" + path);
        try
        {
            await using var client = Client(servers.Open);
            // The wait for the redirect is limited to 30 seconds, so a stuck script fails the test
            // instead of hanging it.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));

            await client.LoginWithBrowserAsync(null, timeout.Token);

            Assert.Equal("carol", client.Tokens.Profile?.PreferredUsername);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public async Task RegistrationCreatesTheAccountAndSignsIn()
    {
        await using var client = Client(servers.Open);

        // The third argument is the display name, which is read back as the profile's Name.
        await client.RegisterAsync(new NativeRegistration("new.user-1", "long-enough", "新用户"));

        Assert.Equal(("new.user-1", "新用户"), (client.Tokens.Profile?.PreferredUsername, client.Tokens.Profile?.Name));
    }

    [Theory]
    [InlineData(false, "-bad", "long-enough", "invalid_request", "username")]
    [InlineData(false, "good.name", "short", "invalid_request", "password")]
    [InlineData(true, "good.name", "long-enough", "registration_closed", null)]
    public async Task RegistrationRefusesBadInputAndWhenClosed(bool closed, string username, string password, string error, string? field)
    {
        await using var client = Client(closed ? servers.Strict : servers.Open);

        var ex = await Assert.ThrowsAsync<BeltaRenException>(() => client.RegisterAsync(new NativeRegistration(username, password)));

        // Closed registration must answer 403 with no field. Bad input must answer 422 and name
        // the field at fault: the username "-bad" or the five-character password "short".
        Assert.Equal((error, field, closed ? 403 : 422), (ex.Error, ex.Field, ex.StatusCode));
        Assert.False(client.Tokens.IsSignedIn);
    }

    [Fact]
    public async Task StoredSessionIsRestoredSilentlyByANewDesktopClient()
    {
        using var tmp = new TempDir();
        string? dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // If the store keeps its data under XDG_DATA_HOME, it writes into a fresh temp dir. The
        // original value is restored afterwards.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", tmp.Path);
        try
        {
            MoonServer moon = MoonServer.Of(servers.Open);
            // Both clients use the same application name, "beltaren.tests", so the second client
            // opens the store the first one wrote. The offline_access scope asks for a refresh
            // token.
            BeltaRenClient Desktop() => BeltaRenDesktop.CreateClient(moon.Issuer, moon.ClientId, "beltaren.tests", o => o.Scope = "openid profile offline_access");
            string accessToken;
            // The first client is disposed before the second is created, so the session can reach
            // the second client only through the store.
            await using (BeltaRenClient first = Desktop())
            {
                accessToken = (await first.LoginWithPasswordAsync("alice", Password)).AccessToken;
            }

            await using BeltaRenClient second = Desktop();

            // InitializeAsync returns true when it restores a stored session. The matching access
            // token shows the session was reused, not renewed.
            Assert.True(await second.InitializeAsync());
            Assert.Equal("alice", second.Tokens.Profile?.PreferredUsername);
            Assert.Equal(accessToken, await second.GetAccessTokenAsync());
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        }
    }

    [Fact]
    public async Task ExpiredAccessTokenIsRefreshedAndTheOldRefreshTokenIsSpent()
    {
        var store = new InMemoryTokenStore();
        await using var client = Client(servers.Strict, store);
        TokenSet first = await client.LoginWithPasswordAsync("alice", Password);
        // This snapshot holds the refresh token that the coming refresh will rotate out.
        StoredSession? before = await store.LoadAsync();

        // Strict issues 2-second tokens. Waiting until ExpiresAt plus 200 ms puts the token past
        // its expiry before GetAccessTokenAsync runs.
        await Task.Delay(first.ExpiresAt - DateTimeOffset.UtcNow + TimeSpan.FromMilliseconds(200));
        string renewed = await client.GetAccessTokenAsync();

        Assert.NotEqual(first.AccessToken, renewed);
        Assert.NotEqual(first.RefreshToken, client.Tokens.Current?.RefreshToken);
        // The refresh token rotated out is refused: a client still holding it must sign in again.
        await using var stale = Client(servers.Strict, await StoreWith(before));
        await Assert.ThrowsAsync<SessionExpiredException>(() => stale.Tokens.RefreshAsync());
    }

    [Fact]
    public async Task LogoutRevokesTheRefreshToken()
    {
        var store = new InMemoryTokenStore();
        await using var client = Client(servers.Open, store);
        await client.LoginWithPasswordAsync("alice", Password);
        // This snapshot, taken before logout, holds the refresh token that logout must revoke.
        StoredSession? session = await store.LoadAsync();

        await client.LogoutAsync();

        Assert.False(client.Tokens.IsSignedIn);
        await using var stale = Client(servers.Open, await StoreWith(session));
        await Assert.ThrowsAsync<SessionExpiredException>(() => stale.Tokens.RefreshAsync());
    }
}
