/*
 * Downloads images over HTTP into one flat cache directory and decodes them into Avalonia bitmaps.
 * GetFileAsync turns a key into a file name and returns an existing file at once. Otherwise it
 * joins or starts a download task shared per path. DownloadAsync writes to a .tmp file and moves
 * it into place, so a partial download never sits under the final name. GetAsync decodes on a
 * thread-pool thread. Failed downloads and undecodable files come back as null instead of the
 * listed exceptions.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Avalonia.Media.Imaging;

namespace VelbeTor.Desktop.Services;

/// <summary>图片下载与磁盘缓存。私聊图片的地址是会过期的签名地址，按调用方给的私有键
/// （账号:引用:是否缩略图）缓存，作为媒体保留；头像等公开图片按地址缓存，优先被清理。</summary>
public sealed class ImageCache(HttpClient http, StorageManager? storage = null)
{
    /// <summary>
    /// Taken from the default storage layout, not from the constructor.
    /// </summary>
    private readonly string _directory = StorageLayout.Default.ImageCacheDirectory;
    /// <summary>
    /// One download per cache file at a time; concurrent requests for the same image share it.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<string?>> _downloads = new();

    /// <summary>按显示宽度解码（decodeWidth ≤ 0 时按原尺寸）；下载或解码失败时返回 null。</summary>
    public async Task<Bitmap?> GetAsync(string url, int decodeWidth, string? privateCacheKey = null)
    {
        var path = await GetFileAsync(url, privateCacheKey).ConfigureAwait(false);
        if (path == null) return null;
        try
        {
            return await Task.Run(() =>
            {
                using var stream = File.OpenRead(path);
                return decodeWidth > 0 ? Bitmap.DecodeToWidth(stream, decodeWidth) : new Bitmap(stream);
            }).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A file that does not decode is dropped, so the next request downloads it again.
            AppLog.Info("image decode failed: " + ex.Message);
            TryDelete(path);
            return null;
        }
    }

    /// <summary>图片的本机缓存文件路径；下载失败时返回 null。</summary>
    public async Task<string?> GetFileAsync(string url, string? privateCacheKey)
    {
        if (string.IsNullOrEmpty(url)) return null;
        // A private key marks the file as media; without one the URL itself is the key and the
        // file counts as other.
        var priority = privateCacheKey != null ? CachePriority.Media : CachePriority.Other;
        // The name is the priority prefix plus 64 lowercase hex characters of the SHA-256 of the
        // key's UTF-8 bytes, so any URL or key yields a flat, valid file name.
        var path = Path.Combine(_directory, FileName(privateCacheKey ?? url, priority));
        if (File.Exists(path)) return path;
        var download = _downloads.GetOrAdd(path, p => DownloadAsync(url, p));
        // The entry is removed only while it still holds this task, so a newer download for the
        // same path is not evicted; later callers check the file on disk first.
        try { return await download.ConfigureAwait(false); }
        finally { _downloads.TryRemove(KeyValuePair.Create(path, download)); }
    }

    /// <summary>退出登录时删掉全部私聊图片缓存。</summary>
    public void ClearPrivateEntries()
    {
        if (!Directory.Exists(_directory)) return;
        // Only files carrying the media prefix match; public images stay cached.
        foreach (var file in Directory.EnumerateFiles(_directory, Prefix(CachePriority.Media) + "*"))
            TryDelete(file);
    }

    /// <summary>
    /// The file name starts with the priority number, e.g. "1-…" for media; names without one
    /// count as other.
    /// </summary>
    internal static CachePriority PriorityOf(string fileName) =>
        fileName.StartsWith(Prefix(CachePriority.Media), StringComparison.Ordinal) ? CachePriority.Media : CachePriority.Other;

    private static string Prefix(CachePriority priority) => ((int)priority).ToString(CultureInfo.InvariantCulture) + "-";

    private static string FileName(string key, CachePriority priority) =>
        Prefix(priority) + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key)));

    private async Task<string?> DownloadAsync(string url, string path)
    {
        try
        {
            Directory.CreateDirectory(_directory);
            using (var response = await http.GetAsync(url).ConfigureAwait(false))
            {
                // A non-success status returns before any .tmp file is created.
                if (!response.IsSuccessStatusCode) return null;
                await using var output = File.Create(path + ".tmp");
                await response.Content.CopyToAsync(output).ConfigureAwait(false);
            }
            // The move runs after the output stream is disposed, so the file is complete and
            // closed when it appears under its final name.
            File.Move(path + ".tmp", path, overwrite: true);
            // Skipped when no StorageManager was passed in.
            storage?.ReconcileIfStale(TimeSpan.FromMinutes(5));
            return path;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException
            or UnauthorizedAccessException or InvalidOperationException or UriFormatException)
        {
            AppLog.Info("image download failed: " + ex.Message);
            // Only the partial temp file is removed; an existing final file is left alone.
            TryDelete(path + ".tmp");
            return null;
        }
    }

    private static void TryDelete(string path)
    {
        // A file that cannot be deleted is left in place without error.
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
