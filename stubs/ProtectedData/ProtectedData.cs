// Stands in for the Windows DPAPI package System.Security.Cryptography.ProtectedData on systems
// without DPAPI. Data is sealed with AES-256-GCM under a random per-user key kept in a 0600 file
// ($XDG_DATA_HOME or ~/.local/share, then protecteddata/user.key); the entropy and scope are
// bound in as associated data, so tampered data or a wrong entropy throws CryptographicException.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
}

public static class ProtectedData
{
    // Layout: "PDS1" ++ 12-byte nonce ++ 16-byte tag ++ ciphertext.
    private static readonly byte[] Magic = "PDS1"u8.ToArray();
    private const int Header = 4 + 12 + 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        byte[] output = new byte[Header + userData.Length];
        Magic.CopyTo(output, 0);
        Span<byte> nonce = output.AsSpan(4, 12);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(GetKey(), 16);
        aes.Encrypt(nonce, userData, output.AsSpan(Header), output.AsSpan(16, 16), Aad(optionalEntropy, scope));
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < Header || !encryptedData.AsSpan(0, 4).SequenceEqual(Magic))
        {
            throw new CryptographicException("The data is not protected data.");
        }

        byte[] plain = new byte[encryptedData.Length - Header];
        using var aes = new AesGcm(GetKey(), 16);
        // Throws AuthenticationTagMismatchException (a CryptographicException) on any change.
        aes.Decrypt(encryptedData.AsSpan(4, 12), encryptedData.AsSpan(Header), encryptedData.AsSpan(16, 16), plain, Aad(optionalEntropy, scope));
        return plain;
    }

    private static byte[] Aad(byte[]? entropy, DataProtectionScope scope)
    {
        byte[] aad = new byte[1 + 32];
        aad[0] = (byte)scope;
        SHA256.HashData(entropy ?? [], aad.AsSpan(1));
        return aad;
    }

    /// <summary>Reads the key file, creating it with a fresh random key on first use.</summary>
    private static byte[] GetKey()
    {
        string? xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        string dataHome = string.IsNullOrEmpty(xdg) || !Path.IsPathRooted(xdg)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share")
            : xdg;
        string dir = Path.Combine(dataHome, "protecteddata");
        string file = Path.Combine(dir, "user.key");

        if (!File.Exists(file))
        {
            Directory.CreateDirectory(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            // Written whole under a unique name, then moved in place, so no reader sees a part-written key.
            string tmp = Path.Combine(dir, $"user.key.{Guid.NewGuid():N}.tmp");
            var options = new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            };
            using (var fs = new FileStream(tmp, options))
            {
                fs.Write(RandomNumberGenerator.GetBytes(32));
                fs.Flush(flushToDisk: true);
            }

            try
            {
                File.Move(tmp, file, overwrite: false);
            }
            catch (IOException) when (File.Exists(file))
            {
                // Another thread or process moved its key in first; use that key.
                File.Delete(tmp);
            }
        }

        byte[] key = File.ReadAllBytes(file);
        return key.Length == 32 ? key : throw new CryptographicException("The protection key file is damaged.");
    }
}
