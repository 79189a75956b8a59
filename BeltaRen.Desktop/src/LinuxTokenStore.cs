/*
 * Chooses on each call between an encrypted store keyed through secret-tool and a plain file store
 * in the same directory. The secure path is tried while _useFallback is false. A
 * SecureStorageUnavailableException sets that flag, and the same call then continues on the plain
 * file. The flag is never reset, and clearing targets both files when the secure store exists.
 */
namespace BeltaRen.Desktop;

/// <summary>
/// Linux store: AES-GCM-protected session file whose key lives in the Secret Service
/// (GNOME Keyring / KWallet) via <c>secret-tool</c>. If secret-tool is missing or no keyring answers — headless
/// servers, CI, containers — falls back to a plaintext file with mode 0600 and warns once.
/// </summary>
public sealed class LinuxTokenStore : ITokenStore
{
    private readonly KeyWrappedFileTokenStore? _secure;
    private readonly FileTokenStore _fallback;
    private readonly Action<BeltaRenLogLevel, string>? _log;
    /// <summary>
    /// Only ever changes from false to true; volatile makes that write visible to other threads
    /// without a lock.
    /// </summary>
    private volatile bool _useFallback;

    public LinuxTokenStore(string directory, string service, Action<BeltaRenLogLevel, string>? logger = null)
    {
        _log = logger;
        _fallback = new FileTokenStore(Path.Combine(directory, "session.json"));
        // The secure store is built only off Windows and macOS, and only when secret-tool is on
        // PATH; otherwise the fallback is chosen here.
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS() && SecretToolKeyProvider.IsInstalled)
        {
            _secure = new KeyWrappedFileTokenStore(Path.Combine(directory, "session.dat"),
                new SecretToolKeyProvider(service));
        }
        else
        {
            UseFallback("secret-tool (libsecret) is not installed");
        }
    }

    public bool IsUsingFallback => _useFallback;

    public async Task<StoredSession?> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!_useFallback && _secure is not null)
        {
            try
            {
                return await _secure.LoadAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (SecureStorageUnavailableException e)
            {
                // Only an unavailable keyring switches to fallback; an undecryptable file reads as
                // "no session" (FileTokenStore.LoadAsync) and stays on the secure store.
                UseFallback(e.Message);
            }
        }

        return await _fallback.LoadAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task SaveAsync(StoredSession session, CancellationToken cancellationToken = default)
    {
        if (!_useFallback && _secure is not null)
        {
            try
            {
                await _secure.SaveAsync(session, cancellationToken).ConfigureAwait(false);
                return;
            }
            catch (SecureStorageUnavailableException e)
            {
                UseFallback(e.Message);
            }
        }

        // After a switch, saves go to session.json, so this instance no longer reads a session
        // saved earlier in session.dat.
        await _fallback.SaveAsync(session, cancellationToken).ConfigureAwait(false);
    }

    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        // Both files are cleared whatever _useFallback says, so a session left in either place
        // after a switch is removed, and an unavailable keyring does not stop the plain file from
        // being cleared.
        if (_secure is not null)
        {
            try
            {
                await _secure.ClearAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (SecureStorageUnavailableException)
            {
            }
        }

        await _fallback.ClearAsync(cancellationToken).ConfigureAwait(false);
    }

    private void UseFallback(string reason)
    {
        // Returning after the first switch keeps the warning to one per instance.
        if (_useFallback)
        {
            return;
        }

        _useFallback = true;
        var message = $"Secure storage unavailable ({reason}); storing the BeltaRen session in {_fallback.FilePath} with mode 0600. " +
                      "Install libsecret-tools (secret-tool) and a Secret Service provider for encrypted storage.";
        if (_log is not null)
        {
            _log(BeltaRenLogLevel.Warning, message);
        }
        else
        {
            // Without a logger, the warning goes to the Trace listeners.
            System.Diagnostics.Trace.TraceWarning(message);
        }
    }
}
