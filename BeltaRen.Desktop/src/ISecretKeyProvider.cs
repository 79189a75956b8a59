namespace BeltaRen.Desktop;

/// <summary>Fetches (and optionally creates) a 256-bit key kept by the OS keyring/Keychain.</summary>
public interface ISecretKeyProvider
{
    /// <summary>Null if no key exists and <paramref name="create"/> is false.</summary>
    Task<byte[]?> GetKeyAsync(bool create, CancellationToken cancellationToken);
    /// <summary>
    /// Must not fail when no key exists; ClearAsync calls it after the file has been removed.
    /// </summary>
    Task DeleteKeyAsync(CancellationToken cancellationToken);
}
