using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace BeltaRen.Desktop;

/// <summary>
/// Windows store: the session file encrypted for the current user with DPAPI. Data that does not
/// decrypt reads as "no session".
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiTokenStore(string path) : FileTokenStore(path)
{
    private static readonly byte[] Entropy = "BeltaRen.Desktop.session"u8.ToArray();

    protected override byte[] Protect(byte[] plaintext) =>
        ProtectedData.Protect(plaintext, Entropy, DataProtectionScope.CurrentUser);

    protected override byte[] Unprotect(byte[] data) =>
        ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);
}
