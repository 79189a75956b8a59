/*
 * Gets or creates the session key in the Secret Service by running secret-tool with service and
 * account attributes, finding the tool on PATH at each call. A looked-up value is accepted only if
 * KeyCodec decodes it to 32 bytes. Otherwise, with create true, a new random key is stored as
 * Base64 sent on stdin and then returned.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace BeltaRen.Desktop;

/// <summary>
/// Keeps a 256-bit AES key in the user's Secret Service (GNOME Keyring / KWallet / ...) via <c>secret-tool</c>,
/// which takes the attributes as arguments, reads the secret to store from stdin and writes a looked-up secret to stdout.
/// </summary>
[SupportedOSPlatform("linux")]
[SupportedOSPlatform("freebsd")]
public sealed class SecretToolKeyProvider : ISecretKeyProvider
{
    private readonly string _service;
    private readonly string _account;

    public SecretToolKeyProvider(string service, string account = "session-key")
    {
        _service = service;
        _account = account;
    }

    /// <summary>
    /// LinuxTokenStore checks this once at construction, while GetKeyAsync looks the tool up again
    /// on each call.
    /// </summary>
    public static bool IsInstalled => ProcessRunner.FindOnPath("secret-tool") is not null;

    public async Task<byte[]?> GetKeyAsync(bool create, CancellationToken cancellationToken)
    {
        var tool = ProcessRunner.FindOnPath("secret-tool")
            ?? throw new SecureStorageUnavailableException("secret-tool is not installed.");
        var lookup = await ProcessRunner.RunAsync(tool, ["lookup", "service", _service, "account", _account], null, cancellationToken).ConfigureAwait(false);
        if (lookup.ExitCode == 0 && KeyCodec.TryDecode(lookup.StdOut.Trim(), out var existing))
        {
            return existing;
        }

        // A failed lookup with error text means the service did not answer; a failed lookup with
        // empty stderr is taken to mean no key is stored.
        if (lookup.ExitCode != 0 && lookup.StdErr.Length > 0)
        {
            throw new SecureStorageUnavailableException("Secret Service is not available: " + lookup.StdErr.Trim());
        }

        if (!create)
        {
            return null;
        }

        var key = RandomNumberGenerator.GetBytes(32);
        // The Base64 text is sent on stdin without a trailing newline.
        var stored = await ProcessRunner.RunAsync(tool,
            ["store", "--label", _service, "service", _service, "account", _account],
            Convert.ToBase64String(key), cancellationToken).ConfigureAwait(false);
        if (stored.ExitCode != 0)
        {
            throw new SecureStorageUnavailableException("Could not store the key with secret-tool: " + stored.StdErr.Trim());
        }

        return key;
    }

    public async Task DeleteKeyAsync(CancellationToken cancellationToken)
    {
        // If the tool is missing, deletion does nothing instead of raising an error.
        var tool = ProcessRunner.FindOnPath("secret-tool");
        if (tool is not null)
        {
            await ProcessRunner.RunAsync(tool, ["clear", "service", _service, "account", _account], null, cancellationToken).ConfigureAwait(false);
        }
    }
}
