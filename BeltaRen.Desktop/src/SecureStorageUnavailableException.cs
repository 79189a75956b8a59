namespace BeltaRen.Desktop;

/// <summary>
/// The OS keyring or Keychain cannot be used (tool missing, service unreachable, keyring locked).
/// LinuxTokenStore switches to its fallback file on this exception alone.
/// </summary>
public sealed class SecureStorageUnavailableException(string message)
    : BeltaRenException("secure_storage_unavailable", message);
