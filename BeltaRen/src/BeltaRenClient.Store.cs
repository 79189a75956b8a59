using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BeltaRen.Internal;

namespace BeltaRen;

/// <summary>An in-process token store, suited to tests and short-lived hosts.</summary>
public sealed class InMemoryTokenStore : ITokenStore
{
    /// <summary>
    /// Each operation replaces the whole reference, so Volatile reads and writes suffice and no
    /// lock is taken.
    /// </summary>
    private StoredSession? _session;

    public Task<StoredSession?> LoadAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(Volatile.Read(ref _session));

    public Task SaveAsync(StoredSession session, CancellationToken cancellationToken = default)
    {
        Volatile.Write(ref _session, session);
        return Task.CompletedTask;
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        Volatile.Write(ref _session, null);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Persists the session as JSON in a single file. Unreadable, empty or undecryptable data is treated as "no session".
/// </summary>
public partial class FileTokenStore : ITokenStore
{
    /// <summary>Creates a store reading and writing the session JSON at <paramref name="path"/> (made absolute).</summary>
    public FileTokenStore(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        // Resolved once, so a later change of the current directory does not move the file.
        FilePath = Path.GetFullPath(path);
    }

    /// <summary>The absolute session file path.</summary>
    public string FilePath { get; }

    /// <summary>
    /// Encrypts the plaintext before it is written. The default is the identity; override this and
    /// <see cref="Unprotect"/> to add at-rest protection.
    /// </summary>
    protected virtual byte[] Protect(byte[] plaintext) => plaintext;

    /// <summary>
    /// Decrypts data returned by <see cref="Protect"/>. A <see cref="System.Security.Cryptography.CryptographicException"/>
    /// or <see cref="FormatException"/> thrown here makes <see cref="FileTokenStore.LoadAsync"/> report "no session".
    /// </summary>
    protected virtual byte[] Unprotect(byte[] data) => data;

    public virtual async Task<StoredSession?> LoadAsync(CancellationToken cancellationToken = default)
    {
        byte[] data;
        // Each retry waits 25 ms. After 20 retries (about half a second) the next IOException
        // propagates to the caller.
        int attempt = 0; // a concurrent save's rename can briefly make the read fail, so reads retry.
        while (true)
        {
            try
            {
                data = await File.ReadAllBytesAsync(FilePath, cancellationToken).ConfigureAwait(false);
                break;
            }
            catch (FileNotFoundException)
            {
                // A missing file or directory means nobody has signed in yet, not an error.
                return null;
            }
            catch (DirectoryNotFoundException)
            {
                return null;
            }
            catch (IOException) when (attempt < 20)
            {
                await Task.Delay(25, cancellationToken).ConfigureAwait(false);
            }

            attempt++;
        }

        // An empty file counts as no session before Unprotect or the deserializer ever sees it.
        if (data.Length == 0)
        {
            return null;
        }

        try
        {
            // May also return null when the file holds the JSON literal null.
            return JsonSerializer.Deserialize<StoredSession>(Unprotect(data), Json.Options);
        }
        catch (Exception ex) when (ex is JsonException or System.Security.Cryptography.CryptographicException or FormatException)
        {
            return null; // unreadable / truncated / undecryptable: treat as empty rather than crashing the client.
        }
    }

    public virtual async Task SaveAsync(StoredSession session, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);

        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(session, Json.Options);
        byte[] payload = Protect(plain);
        if (!ReferenceEquals(payload, plain))
        {
            // The default-protection path returns the buffer as-is; wiping it then would destroy the data to write. Only a
            // real (replaced) plaintext is wiped.
            Array.Clear(plain);
        }

        await WriteAtomicAsync(FilePath, payload, cancellationToken).ConfigureAwait(false);
    }

    public virtual Task ClearAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // File.Delete does not throw for a missing file, but it does for a missing directory,
            // hence the catch.
            File.Delete(FilePath);
        }
        catch (DirectoryNotFoundException)
        {
            // Already absent.
        }

        return Task.CompletedTask;
    }

    /// <summary>Creates the directory if it is missing; on Unix with owner-only permission bits.</summary>
    protected internal static void CreatePrivateDirectory(string dir)
    {
        // An existing directory is left with whatever permissions it already has.
        if (Directory.Exists(dir))
        {
            return;
        }

        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(dir);
        }
        else
        {
            Directory.CreateDirectory(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
    }

    /// <summary>True when not running on Windows.</summary>
    internal static bool IsUnix => !RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    /// <summary>
    /// Writes a uniquely named temp file beside <paramref name="path"/> (mode 0600 on Unix), flushes
    /// it to disk and renames it over the target, so readers see the old or the new file, never a
    /// partial one. The temp file is deleted on failure.
    /// </summary>
    private static async Task WriteAtomicAsync(string path, byte[] data, CancellationToken cancellationToken)
    {
        string dir = Path.GetDirectoryName(path)!;
        CreatePrivateDirectory(dir);
        string tmp = Path.Combine(dir, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            FileStreamOptions options = new()
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                Share = FileShare.None,
            };
            if (!OperatingSystem.IsWindows())
            {
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            }

            await using (FileStream fs = new(tmp, options))
            {
                await fs.WriteAsync(data, cancellationToken).ConfigureAwait(false);
                fs.Flush(flushToDisk: true);
            }

            // On Windows a reader holding the target open blocks the replace, so it is retried briefly.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    File.Move(tmp, path, overwrite: true);
                    break;
                }
                catch (Exception ex) when (!IsUnix && attempt < 20 && ex is IOException or UnauthorizedAccessException)
                {
                    await Task.Delay(25, cancellationToken).ConfigureAwait(false);
                }
            }
        }
        catch
        {
            try
            {
                File.Delete(tmp);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }

            throw;
        }
    }
}

/// <summary>A refresh lock that does nothing.</summary>
public sealed class NoRefreshLock : IRefreshLock
{
    /// <summary>The single shared instance.</summary>
    public static readonly NoRefreshLock Instance = new();

    /// <summary>
    /// Every acquisition returns the same releaser; disposing it any number of times does nothing.
    /// </summary>
    public Task<IAsyncDisposable> AcquireAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IAsyncDisposable>(Releaser.Instance);

    private sealed class Releaser : IAsyncDisposable
    {
        public static readonly Releaser Instance = new();

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}

/// <summary>
/// A file-based cross-process lock using an exclusive lock file (<see cref="FileShare.None"/>, owner-only bits on Unix).
/// Meant for processes on a single host.
/// </summary>
public sealed class FileRefreshLock : IRefreshLock
{
    /// <param name="lockFilePath">The lock file to acquire, made absolute.</param>
    /// <param name="timeout">How long to keep retrying before throwing <c>lock_timeout</c>; default two minutes.</param>
    public FileRefreshLock(string lockFilePath, TimeSpan? timeout = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(lockFilePath);
        // Made absolute once, so all holders contend on one path regardless of later
        // current-directory changes.
        LockFilePath = Path.GetFullPath(lockFilePath);
        Timeout = timeout ?? TimeSpan.FromMinutes(2);
    }

    /// <summary>The lock file path being acquired.</summary>
    public string LockFilePath { get; }

    /// <summary>How long to keep retrying before throwing <c>lock_timeout</c>.</summary>
    public TimeSpan Timeout { get; }

    public async Task<IAsyncDisposable> AcquireAsync(CancellationToken cancellationToken = default)
    {
        FileTokenStore.CreatePrivateDirectory(Path.GetDirectoryName(LockFilePath)!);

        // The deadline is checked only after a failed attempt, so even a zero timeout makes one
        // attempt before lock_timeout.
        DateTime deadline = DateTime.UtcNow + Timeout;
        int delay = 10;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // OpenOrCreate with FileShare.None means the lock is the open handle, not the
                // file's existence; the file is never deleted and is reused by later holders.
                FileStreamOptions options = new()
                {
                    Mode = FileMode.OpenOrCreate,
                    Access = FileAccess.ReadWrite,
                    Share = FileShare.None
                };
                if (!OperatingSystem.IsWindows())
                {
                    // UnixCreateMode takes effect only when the file is created, and it is not set
                    // on Windows, where it is unsupported.
                    options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                }

                // While another holder has the file open, this throws IOException (or
                // UnauthorizedAccessException). Both are retried until the deadline and then
                // wrapped as lock_timeout.
                FileStream fs = new(LockFilePath, options);
                return new Holder(fs); // holding the exclusive share mode IS the lock
            }
            catch (IOException) when (DateTime.UtcNow < deadline) { }
            catch (UnauthorizedAccessException) when (DateTime.UtcNow < deadline) { }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new BeltaRenException("lock_timeout", "Timed out waiting for the token refresh lock.", innerException: ex);
            }

            // Cancellation during the wait surfaces as TaskCanceledException rather than a
            // lock_timeout error.
            await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            delay = Math.Min(delay * 2, 100); // 10,20,40,80,100,100,...
        }
    }

    private sealed class Holder : IAsyncDisposable
    {
        private FileStream? _fs;

        public Holder(FileStream fs) => _fs = fs;

        public ValueTask DisposeAsync()
        {
            // The exchange makes release happen once; repeated or concurrent DisposeAsync calls
            // find null and do nothing.
            FileStream? fs = Interlocked.Exchange(ref _fs, null);
            fs?.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
