/*
 * Encrypts a password with an RSA public key and returns Base64 text. By default the key is a PEM
 * resource embedded in the assembly, read once on first use; callers may pass their own PEM
 * instead.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace VelbeTor.Desktop.Services;

/// <summary>Encrypt password with server's public key.</summary>
public static class PasswordCipher
{
    public static string PublicKeyPem => s_publicKeyPem.Value;

    public static string Encrypt(string password) => Encrypt(password, PublicKeyPem);

    public static string Encrypt(string password, string publicKeyPem)
    {
        using var rsa = RSA.Create();
        // A new RSA object is created and disposed for each call.
        rsa.ImportFromPem(publicKeyPem);
        // PKCS#1 v1.5 padding limits the UTF-8 password to the key's modulus size minus 11 bytes;
        // longer input makes Encrypt throw.
        return Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(password), RSAEncryptionPadding.Pkcs1));
    }

    // Embedded rsa_public.pem, loaded on first use.
    private static readonly Lazy<string> s_publicKeyPem = new(LoadEmbeddedKey);

    private static string LoadEmbeddedKey()
    {
        // A missing resource throws here, and Lazy caches that exception for every later access.
        using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("rsa_public.pem")
            ?? throw new InvalidOperationException("缺少嵌入资源 rsa_public.pem");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
