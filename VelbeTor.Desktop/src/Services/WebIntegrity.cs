/*
 * Checks that the web build served from an origin matches a signed release manifest. CheckAsync
 * wraps RunAsync, turns network, parse and format errors into an Unavailable result, stores the
 * result in Last and raises Checked. RunAsync fetches the manifest and verifies its signature over
 * the bytes that SignedPayload rebuilds. Only after that does it download each listed file to
 * compare SHA-256 hashes.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelbeTor.Desktop.Services;

/// <summary>网页版完整性核对：取网页源发布的构建清单，用发布公钥（Ed25519）验签，再逐个比对网页源
/// 实际提供的文件的 SHA-256。清单格式：{"version":…,"files":{"相对路径":"sha256 hex",…},"signature":"base64"}。</summary>
public static class WebIntegrity
{
    /// <summary>
    /// Verified means the signature is valid and every file matched. Mismatch means a bad signature
    /// or at least one differing file. Unsigned means the manifest has no signature, and
    /// Unavailable means the manifest or a file could not be fetched or read.
    /// </summary>
    public enum State
    {
        NotChecked,
        Verified,
        Mismatch,
        Unsigned,
        Unavailable,
    }

    /// <param name="Detail">给用户看的一句补充说明。</param>
    public sealed record Result(State State, string Detail, string? Version = null);

    /// <summary>Relative to the web origin, like every file the manifest lists.</summary>
    private const string ManifestPath = "web-manifest.json";

    /// <summary>最近一次核对的结果；启动后尚未核对时为 NotChecked。</summary>
    public static Result Last { get; private set; } = new(State.NotChecked, "");

    /// <summary>每次核对结束时触发（可能不在界面线程）。</summary>
    public static event Action<Result>? Checked;

    /// <summary>
    /// Cancellation through ct is rethrown, which leaves Last unchanged and raises no event. A
    /// TaskCanceledException while ct is not cancelled is handled like any other failure.
    /// </summary>
    public static async Task<Result> CheckAsync(HttpClient http, Uri baseUri, CancellationToken ct, string publicKeyBase64)
    {
        Result result;
        // A key or signature that is not valid base64 throws FormatException, which ends as
        // Unavailable.
        try { result = await RunAsync(http, baseUri, ct, Convert.FromBase64String(publicKeyBase64)).ConfigureAwait(false); }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or FormatException or InvalidOperationException
            || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            // Offline, a timeout or a malformed manifest: nothing can be said about the web build.
            result = new(State.Unavailable, "暂时无法取得网页版的发布清单");
        }
        Last = result;
        Checked?.Invoke(result);
        return result;
    }

    private static async Task<Result> RunAsync(HttpClient http, Uri baseUri, CancellationToken ct, byte[] publicKey)
    {
        // The path resolves against baseUri by standard URI rules: a base path of /app/ gives
        // /app/web-manifest.json, while /app without the slash gives /web-manifest.json.
        using var response = await http.GetAsync(new Uri(baseUri, ManifestPath), ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            return new(State.Unavailable, $"网页版没有提供发布清单（{(int)response.StatusCode}）");
        var manifest = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false)) as JsonObject;
        if (manifest?["version"]?.GetValue<string>() is not { } version || manifest["files"] is not JsonObject files)
            return new(State.Unavailable, "网页版的发布清单格式不对");
        if (manifest["signature"]?.GetValue<string>() is not { Length: > 0 } signature)
            return new(State.Unsigned, "网页版的发布清单没有签名", version);
        if (!Ed25519.Verify(publicKey, SignedPayload(version, files), Convert.FromBase64String(signature)))
            return new(State.Mismatch, "（发布清单的签名无效）", version);

        var changed = new List<string>();
        // Files are downloaded one at a time, and a failed download throws, which makes the whole
        // check Unavailable.
        foreach (var (path, hash) in files.OrderBy(f => f.Key, StringComparer.Ordinal))
        {
            var served = await http.GetByteArrayAsync(new Uri(baseUri, path), ct).ConfigureAwait(false);
            // Hex is compared case-insensitively, and a null hash never equals a computed one, so
            // that path counts as changed.
            if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(served)), hash?.GetValue<string>(),
                StringComparison.OrdinalIgnoreCase))
                changed.Add(path);
        }
        return changed.Count == 0
            ? new(State.Verified, $"已核对 {files.Count} 个文件", version)
            : new(State.Mismatch, "（不一致的文件：" + string.Join("、", changed) + "）", version);
    }

    /// <summary>
    /// The signer builds these exact bytes: "daldara-web-v1\n", "version=…\n", then one
    /// "path=sha256\n" line per file in ordinal path order, UTF-8 without BOM.
    /// </summary>
    internal static byte[] SignedPayload(string version, JsonObject files)
    {
        var s = new StringBuilder("daldara-web-v1\n").Append("version=").Append(version).Append('\n');
        // Hashes are lowercased so that a manifest with uppercase hex signs the same bytes. A null
        // hash leaves an empty value after '='.
        foreach (var (path, hash) in files.OrderBy(f => f.Key, StringComparer.Ordinal))
            s.Append(path).Append('=').Append(hash?.GetValue<string>().ToLower(CultureInfo.InvariantCulture)).Append('\n');
        return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(s.ToString());
    }
}
