using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace VelbeTor.Desktop.Services;

/// <summary>TLS 证书校验：先要求系统证书链校验通过；为某个主机登记了公钥指纹时，证书链里还必须有一把
/// 公钥（SubjectPublicKeyInfo 的 SHA-256，base64）与之相符。用于 API、图片与 WebSocket 连接。</summary>
public static class CertificatePinning
{
    /// <summary>
    /// Host → accepted SPKI pins. No pin of the production host ships in this repository, so every
    /// host currently gets the system chain validation only; the loopback and dev hosts that
    /// DALDARA_API permits are never pinned.
    /// </summary>
    private static readonly Dictionary<string, string[]> s_pins = new(StringComparer.OrdinalIgnoreCase);

    public static HttpMessageHandler CreateHandler() => new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) =>
            Validate(request.RequestUri?.Host ?? "", certificate, chain, errors),
    };

    public static RemoteCertificateValidationCallback ForHost(string host) =>
        (_, certificate, chain, errors) => Validate(host, certificate as X509Certificate2, chain, errors);

    private static bool Validate(string host, X509Certificate2? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        if (errors != SslPolicyErrors.None || certificate is null) return false;
        if (!s_pins.TryGetValue(host, out var pins)) return true;
        // Any certificate in the validated chain may carry the pinned key (leaf or an
        // intermediate).
        IEnumerable<X509Certificate2> certificates = chain is { ChainElements.Count: > 0 }
            ? chain.ChainElements.Select(element => element.Certificate)
            : [certificate];
        return certificates.Any(c =>
            pins.Contains(Convert.ToBase64String(SHA256.HashData(c.PublicKey.ExportSubjectPublicKeyInfo()))));
    }
}
