namespace VelbeTor.Desktop.Services;

/// <summary>Ed25519 签名校验（RFC 8032），交给 BouncyCastle；.NET 自带库里没有 Ed25519。</summary>
public static class Ed25519
{
    /// <summary>
    /// A key that is not 32 bytes or a signature that is not 64 bytes fails instead of throwing.
    /// </summary>
    public static bool Verify(byte[] publicKey, byte[] message, byte[] signature) =>
        publicKey.Length == Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.PublicKeySize
        && signature.Length == Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.SignatureSize
        && Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Verify(signature, 0, publicKey, 0, message, 0, message.Length);
}
