/*
 * Gets or creates the session key in the macOS Keychain by running the security tool through
 * ProcessRunner. A lookup prints the stored value, and KeyCodec accepts it only as Base64 of
 * exactly 32 bytes. When no usable value exists and create is true, a new random key is written
 * and returned. KeyCodec is also used by the Secret Service provider.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace BeltaRen.Desktop;

/// <summary>
/// Keeps a 256-bit AES key in the user's Keychain via <c>/usr/bin/security</c>.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class KeychainKeyProvider : ISecretKeyProvider
{
    private const string Security = "/usr/bin/security";
    private readonly string _service;
    private readonly string _account;

    public KeychainKeyProvider(string service, string account = "session-key")
    {
        _service = service;
        _account = account;
    }

    public async Task<byte[]?> GetKeyAsync(bool create, CancellationToken cancellationToken)
    {
        var found = await ProcessRunner.RunAsync(Security,
            ["find-generic-password", "-s", _service, "-a", _account, "-w"], null, cancellationToken).ConfigureAwait(false);
        // If the lookup exits with 0 but the value does not decode, control falls through, and
        // with create true the item is overwritten, since -U replaces an existing item.
        if (found.ExitCode == 0 && KeyCodec.TryDecode(found.StdOut.Trim(), out var existing))
        {
            return existing;
        }

        // -1 is what ProcessRunner returns when the tool could not be started.
        if (found.ExitCode == -1)
        {
            throw new SecureStorageUnavailableException("The macOS security tool is not available.");
        }

        if (!create)
        {
            return null;
        }

        var key = RandomNumberGenerator.GetBytes(32);
        // Sent through `security -i` on stdin so the key does not appear on the command line.
        var script = $"add-generic-password -U -s {Quote(_service)} -a {Quote(_account)} -l {Quote(_service)} -w {Convert.ToBase64String(key)}\n";
        // Quote escapes backslashes first and then quotes, so a service named my"app is written as
        // "my\"app".
        var stored = await ProcessRunner.RunAsync(Security, ["-i"], script, cancellationToken).ConfigureAwait(false);
        if (stored.ExitCode != 0)
        {
            throw new SecureStorageUnavailableException($"Could not store the key in the Keychain (exit {stored.ExitCode}).");
        }

        return key;
    }

    public async Task DeleteKeyAsync(CancellationToken cancellationToken)
    {
        // The exit code is ignored, so deleting an item that does not exist does not throw.
        await ProcessRunner.RunAsync(Security,
            ["delete-generic-password", "-s", _service, "-a", _account], null, cancellationToken).ConfigureAwait(false);
    }

    // "security -i" reads one command per line; parameters in double quotes with backslash escapes.
    private static string Quote(string s) => $"\"{s.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal)}\"";
}

internal static class KeyCodec
{
    /// <summary>
    /// A 32-byte key is 44 Base64 characters. Other lengths or malformed input return false, and
    /// key may then hold bytes of the wrong length.
    /// </summary>
    public static bool TryDecode(string s, out byte[] key)
    {
        key = [];
        try
        {
            key = Convert.FromBase64String(s);
            return key.Length == 32;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
