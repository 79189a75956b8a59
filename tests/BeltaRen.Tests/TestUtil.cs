using System.Security.Cryptography;
using System.Text;

namespace BeltaRen.Tests;

internal static class B64
{
    public static string Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] FromUrl(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    /// <summary>A compact RS256 JWS over the given header and payload JSON.</summary>
    public static string SignRs256(RSA rsa, string headerJson, string payloadJson)
    {
        string input = Url(Encoding.UTF8.GetBytes(headerJson)) + "." + Url(Encoding.UTF8.GetBytes(payloadJson));
        return input + "." + Url(rsa.SignData(Encoding.ASCII.GetBytes(input), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }
}

/// <summary>A fresh directory under the temp path, deleted on dispose.</summary>
internal sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("beltaren-test-").FullName;

    public void Dispose() => Directory.Delete(Path, recursive: true);
}
