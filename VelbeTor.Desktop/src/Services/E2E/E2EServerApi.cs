/*
 * Gives the E2E engine a small server interface for JSON posts and blob upload and download, so a
 * fake server can stand in for tests. E2EServerApi passes each call straight to ApiClient. Blob
 * download has a default that fetches the whole ciphertext, then writes it.
 */
using System.IO;
using System.Text.Json.Nodes;

namespace VelbeTor.Desktop.Services.E2E;

/// <summary>E2E 引擎用得到的服务器读写能力。接口而不是直接依赖 <see cref="ApiClient"/>，
/// 让用假服务端就能把加密往返和离线多设备一致性覆盖到。</summary>
public interface IE2EServer
{
    /// <summary>简单 JSON 端点（e2e、device、revocation、login/e2e）。</summary>
    Task<JsonNode> PostAsync(string path, JsonNode? body, CancellationToken ct = default);
    /// <summary>从指定偏移写入临时附件的一段密文。</summary>
    Task<JsonNode> PutBlobAsync(string blobId, long offset, ReadOnlyMemory<byte> data, CancellationToken ct = default);
    /// <summary>临时附件的密文整体：小密文的快路径。</summary>
    Task<byte[]> GetBlobAsync(string blobId, CancellationToken ct = default);
    /// <summary>把临时附件的密文写进目标流；默认整体读取后再写入。</summary>
    async Task DownloadBlobAsync(string blobId, System.IO.Stream destination, CancellationToken ct = default)
    {
        // The default keeps the whole ciphertext in memory before writing it, which suits only
        // small blobs.
        var bytes = await GetBlobAsync(blobId, ct).ConfigureAwait(false);
        await destination.WriteAsync(bytes, ct).ConfigureAwait(false);
    }
}

/// <summary>真实服务器时用的 <see cref="IE2EServer"/>：把 <see cref="ApiClient"/> 的
/// e2e 方法适配为接口。</summary>
public sealed class E2EServerApi(ApiClient api) : IE2EServer
{
    /// <summary>
    /// Each member forwards its arguments and cancellation token unchanged.
    /// </summary>
    public Task<JsonNode> PostAsync(string path, JsonNode? body, CancellationToken ct = default)
        => api.E2EPostAsync(path, body, ct);
    public Task<JsonNode> PutBlobAsync(string blobId, long offset, ReadOnlyMemory<byte> data, CancellationToken ct = default)
        => api.E2EPutBlobAsync(blobId, offset, data, ct);
    public Task<byte[]> GetBlobAsync(string blobId, CancellationToken ct = default)
        => api.E2EGetBlobAsync(blobId, ct);
    /// <summary>
    /// This public member replaces the interface's default body, so downloads use ApiClient's own
    /// method instead of GetBlobAsync.
    /// </summary>
    public Task DownloadBlobAsync(string blobId, System.IO.Stream destination, CancellationToken ct = default)
        => api.E2EDownloadBlobAsync(blobId, destination, ct);
}
