/*
 * Checks the token stores and the refresh lock. The in-memory store must keep only the latest
 * session. The file store must write atomically with owner-only permissions, and an unreadable
 * file must count as no session. The Linux store must fall back to a plain file when secret-tool
 * is not on PATH, and the DPAPI store must keep no plaintext token. The file lock must be
 * exclusive and time out. Each store test saves sessions built by the Session helper, loads them
 * back and, where the store supports it, clears them.
 */
using BeltaRen.Desktop;

namespace BeltaRen.Tests;

// Changes PATH for a moment, like the Moon sign-in tests' browser shim: not run in parallel with them.
[Collection(nameof(Environment))]
public class TokenStoreTests
{
    /// <summary>
    /// ExpiresAt is a fixed time and ProfileVersion is 2, so a round trip can check a nested
    /// profile field as well as the token.
    /// </summary>
    private static StoredSession Session(string accessToken) => new()
    {
        Tokens = new TokenSet { AccessToken = accessToken, RefreshToken = "rt", ExpiresAt = DateTimeOffset.UnixEpoch.AddHours(1) },
        Profile = new UserProfile { Sub = "u1", ProfileVersion = 2 },
    };

    [Fact]
    public async Task InMemoryStoreKeepsTheLastSessionUntilCleared()
    {
        var store = new InMemoryTokenStore();
        await store.SaveAsync(Session("a1"));
        // The second save must replace the first, not add to it.
        await store.SaveAsync(Session("a2"));

        Assert.Equal("a2", (await store.LoadAsync())?.Tokens?.AccessToken);
        await store.ClearAsync();
        Assert.Null(await store.LoadAsync());
    }

    [Fact]
    public async Task FileStoreWritesAtomicallyWithOwnerOnlyMode()
    {
        using var tmp = new TempDir();
        // The "sub" directory does not exist yet, so the first SaveAsync has to create it.
        var store = new FileTokenStore(Path.Combine(tmp.Path, "sub", "session.json"));

        await store.SaveAsync(Session("a1"));
        await store.SaveAsync(Session("a2"));

        StoredSession? loaded = await store.LoadAsync();
        Assert.Equal("a2", loaded?.Tokens?.AccessToken);
        Assert.Equal(2, loaded?.Profile?.ProfileVersion);
        // The temp file was renamed over the target; nothing else is left behind.
        Assert.Equal([store.FilePath], Directory.GetFiles(Path.GetDirectoryName(store.FilePath)!));
        if (!OperatingSystem.IsWindows())
        {
            // The session file must be 0600 and its directory 0700, so only the owner can read
            // them.
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(store.FilePath));
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute,
                File.GetUnixFileMode(Path.GetDirectoryName(store.FilePath)!));
        }

        await store.ClearAsync();
        Assert.Null(await store.LoadAsync());
    }

    [Theory]
    [InlineData("{not json")]
    [InlineData("")]
    public async Task UnreadableStoreFileMeansNoSession(string content)
    {
        using var tmp = new TempDir();
        string path = Path.Combine(tmp.Path, "session.json");
        // Malformed JSON and an empty file must both load as null rather than throw.
        await File.WriteAllTextAsync(path, content);

        Assert.Null(await new FileTokenStore(path).LoadAsync());
    }

    [Fact]
    public async Task LinuxStoreFallsBackToPlainFileWithoutSecretTool()
    {
        if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS())
        {
            return;
        }

        using var tmp = new TempDir();
        string? path = Environment.GetEnvironmentVariable("PATH");
        var warnings = new List<string>();
        LinuxTokenStore store;
        try
        {
            // An empty PATH hides secret-tool, whether installed or not.
            Environment.SetEnvironmentVariable("PATH", Directory.CreateDirectory(Path.Combine(tmp.Path, "bin")).FullName);
            // PATH is changed only while the store is built, so this test relies on the store
            // deciding about secret-tool at construction. The callback collects warning messages.
            store = new LinuxTokenStore(Path.Combine(tmp.Path, "app"), "beltaren.test", (_, m) => warnings.Add(m));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }

        await store.SaveAsync(Session("a1"));

        Assert.True(store.IsUsingFallback);
        // Construction and one save together must produce exactly one warning.
        Assert.Single(warnings);
        string file = Path.Combine(tmp.Path, "app", "session.json");
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(file));
        Assert.Equal("a1", (await store.LoadAsync())?.Tokens?.AccessToken);
        await store.ClearAsync();
        // Clearing must delete the fallback file, not just empty it.
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task FileRefreshLockIsExclusiveUntilReleased()
    {
        using var tmp = new TempDir();
        string lockPath = Path.Combine(tmp.Path, "refresh.lock");
        var first = new FileRefreshLock(lockPath);
        // The second lock gives up after 100 ms, while the first uses its default timeout.
        var second = new FileRefreshLock(lockPath, TimeSpan.FromMilliseconds(100));

        IAsyncDisposable held = await first.AcquireAsync();
        var ex = await Assert.ThrowsAsync<BeltaRenException>(() => second.AcquireAsync());
        // While the first lock is held, the second must time out with ErrorCodes.LockTimeout.
        Assert.Equal(ErrorCodes.LockTimeout, ex.Error);

        await held.DisposeAsync();
        // After release, the second lock can be acquired, and the empty block releases it again.
        await using (await second.AcquireAsync())
        {
        }
    }

    [Fact]
    public async Task DpapiStoreKeepsNoPlaintextTokenAndLoadsTheSessionBack()
    {
        using var tmp = new TempDir();
#pragma warning disable CA1416 // Off Windows, BeltaRen.Desktop builds against the ProtectedData stand-in.
        var store = new DpapiTokenStore(Path.Combine(tmp.Path, "session.dat"));
#pragma warning restore CA1416
        // Long enough that random ciphertext does not hold it by chance.
        await store.SaveAsync(Session("plaintext-access-token"));

        // The file is read as text and must not contain the token string; the token is long enough
        // that random ciphertext will not contain it by chance.
        Assert.DoesNotContain("plaintext-access-token", await File.ReadAllTextAsync(store.FilePath));
        Assert.Equal("plaintext-access-token", (await store.LoadAsync())?.Tokens?.AccessToken);
    }
}
