/*
 * Seals session bytes with AES-GCM under a key held by an ISecretKeyProvider rather than in the
 * file. LoadAsync and SaveAsync put the key into _key before calling the base class, and Protect
 * and Unprotect throw if that has not happened. Loading never creates a key, while saving does.
 * Clearing removes the file and then the key, so the next save generates a new one.
 */
using System.Security.Cryptography;

namespace BeltaRen.Desktop;

/// <summary>
/// File store that encrypts with AES-GCM, using a 256-bit key obtained from an <see cref="ISecretKeyProvider"/>
/// (OS keyring). The key is loaded once and cached; clearing the store also deletes the key.
/// </summary>
public class KeyWrappedFileTokenStore : FileTokenStore
{
    private readonly ISecretKeyProvider _keyProvider;
    private byte[]? _key;

    public KeyWrappedFileTokenStore(string path, ISecretKeyProvider keys) : base(path)
    {
        ArgumentNullException.ThrowIfNull(keys);
        _keyProvider = keys;
    }

    public override async Task<StoredSession?> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(FilePath)) return null;
        // create: false means reading never makes a key; if the key is gone, the file cannot be
        // decrypted and reads as no session.
        _key ??= await _keyProvider.GetKeyAsync(create: false, cancellationToken).ConfigureAwait(false);
        if (_key is null) return null;
        return await base.LoadAsync(cancellationToken).ConfigureAwait(false);
    }

    public override async Task SaveAsync(StoredSession session, CancellationToken cancellationToken = default)
    {
        _key ??= await _keyProvider.GetKeyAsync(create: true, cancellationToken).ConfigureAwait(false)
            ?? throw new SecureStorageUnavailableException("Secure storage did not return a key.");
        await base.SaveAsync(session, cancellationToken).ConfigureAwait(false);
    }

    public override async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        await base.ClearAsync(cancellationToken).ConfigureAwait(false);
        await _keyProvider.DeleteKeyAsync(cancellationToken).ConfigureAwait(false);
        _key = null;
    }

    // Layout: "MSS1" ++ 12-byte nonce ++ 16-byte tag ++ ciphertext.
    private static readonly byte[] Magic = "MSS1"u8.ToArray();

    protected override byte[] Protect(byte[] plaintext)
    {
        var key = _key ?? throw new InvalidOperationException("Key not loaded.");
        // A new random 12-byte nonce on every save avoids reusing one under the same key. Magic is
        // passed as associated data, so a changed header fails authentication.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[16];
        using (var aesGcm = new AesGcm(key, 16))
            aesGcm.Encrypt(nonce, plaintext, ciphertext, tag, Magic);
        // For a 100-byte session: 4 + 12 + 16 + 100 = 132 bytes.
        var output = new byte[Magic.Length + nonce.Length + tag.Length + ciphertext.Length];
        Magic.CopyTo(output, 0);
        nonce.CopyTo(output, Magic.Length);
        tag.CopyTo(output, Magic.Length + nonce.Length);
        ciphertext.CopyTo(output, Magic.Length + nonce.Length + tag.Length);
        return output;
    }

    protected override byte[] Unprotect(byte[] data)
    {
        var key = _key ?? throw new CryptographicException("Key not loaded.");
        // 32 bytes (header, nonce, tag and an empty ciphertext) is the shortest valid file.
        if (data.Length < Magic.Length + 12 + 16 || !data.AsSpan(0, Magic.Length).SequenceEqual(Magic))
        {
            throw new CryptographicException("Unknown session file format.");
        }

        var nonce = data.AsSpan(Magic.Length, 12);
        var tag = data.AsSpan(Magic.Length + 12, 16);
        // Ciphertext starts at offset 4 + 12 + 16 = 32; a wrong key or an altered byte makes
        // Decrypt throw.
        var ciphertext = data.AsSpan(Magic.Length + 28);
        var plaintext = new byte[ciphertext.Length];
        using var aesGcm = new AesGcm(key, 16);
        aesGcm.Decrypt(nonce, ciphertext, tag, plaintext, Magic);
        return plaintext;
    }
}
