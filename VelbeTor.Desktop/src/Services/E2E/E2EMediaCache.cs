using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;

namespace VelbeTor.Desktop.Services.E2E;

/// <summary>端到端附件的本机缓存：只存密文（每个会话一个子目录），打开时按 64 KiB 分块逐块解密，
/// 原文不落盘。</summary>
public sealed class E2EMediaCache(string directory)
{
    public string Directory { get; } = directory;
    /// <summary>
    /// One download per blob at a time; a second request for the same blob waits, then finds it cached.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _downloads = new();

    /// <summary>自己刚上传的密文直接放进缓存。</summary>
    public void Put(string blobId, long conversationId, byte[] cipher)
    {
        var path = PathFor(blobId, conversationId);
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path + ".tmp", cipher);
        File.Move(path + ".tmp", path, overwrite: true);
    }

    /// <summary>缓存里没有时下载密文，并核对长度和 SHA-256；返回缓存文件的路径。服务器上已清理（404/410）时抛
    /// <see cref="E2EBlobExpiredException"/>。</summary>
    public async Task<string> EnsureAsync(IE2EServer server, E2EFile file, long conversationId, CancellationToken ct)
    {
        var gate = _downloads.GetOrAdd(file.BlobId, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var path = PathFor(file.BlobId, conversationId);
            // The conversation's own folder is tried before the whole tree.
            if ((conversationId != 0 && File.Exists(path) ? path : Find(file.BlobId)) is { } cached)
            {
                if (new FileInfo(cached).Length == file.CipherSize) return cached;
                // A truncated copy is fetched again.
                File.Delete(cached);
            }
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temporary = path + ".tmp";
            try
            {
                await using (var output = new FileStream(temporary, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                {
                    try { await server.DownloadBlobAsync(file.BlobId, output, ct).ConfigureAwait(false); }
                    catch (ApiException ex) when (ex.Status is 404 or 410) { throw new E2EBlobExpiredException(); }
                    output.Position = 0;
                    var hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(output, ct).ConfigureAwait(false));
                    // An empty CipherSha256 (older senders) leaves the length as the only check.
                    if (output.Length != file.CipherSize
                        || (file.CipherSha256.Length > 0 && !string.Equals(hash, file.CipherSha256, StringComparison.OrdinalIgnoreCase)))
                        throw new E2EException("附件校验失败");
                }
                File.Move(temporary, path, overwrite: true);
            }
            catch
            {
                File.Delete(temporary);
                throw;
            }
            return path;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>已缓存附件（<paramref name="path"/> 是 <see cref="EnsureAsync"/> 返回的路径）的解密流。密文被改动时读取中抛
    /// <see cref="E2EEngineException"/>。</summary>
    public Stream OpenDecrypted(E2EFile file, string path)
    {
        var cipher = File.OpenRead(path);
        if (cipher.Length != E2EPayloads.CipherSize(file.Size))
        {
            cipher.Dispose();
            throw new E2EEngineException("附件密文长度不符");
        }
        return new DecryptingStream(cipher, file);
    }

    /// <summary>
    /// Blob ids come from the server, so they are escaped into a single file name; an unknown
    /// conversation (0) gets its own folder.
    /// </summary>
    private string PathFor(string blobId, long conversationId) =>
        Path.Combine(Directory, conversationId.ToString(CultureInfo.InvariantCulture), Uri.EscapeDataString(blobId));

    /// <summary>
    /// Looks in every conversation folder, because callers may not know the conversation.
    /// </summary>
    private string? Find(string blobId) =>
        System.IO.Directory.Exists(Directory)
            ? System.IO.Directory.EnumerateFiles(Directory, Uri.EscapeDataString(blobId), SearchOption.AllDirectories).FirstOrDefault()
            : null;

    /// <summary>Read-only plaintext view over the sealed chunks, opened one chunk at a time.</summary>
    private sealed class DecryptingStream(FileStream cipher, E2EFile file) : Stream
    {
        private readonly byte[] _sealed = new byte[E2EAttachments.ChunkSize + 16];
        private byte[] _plain = [];
        private int _offset;
        private long _index;
        private long _produced;

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => file.Size;
        public override long Position { get => _produced - (_plain.Length - _offset); set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

        public override int Read(Span<byte> buffer)
        {
            if (_offset == _plain.Length && !NextChunk()) return 0;
            var n = Math.Min(buffer.Length, _plain.Length - _offset);
            _plain.AsSpan(_offset, n).CopyTo(buffer);
            _offset += n;
            return n;
        }

        private bool NextChunk()
        {
            if (cipher.Position >= cipher.Length) return false;
            var length = (int)Math.Min(_sealed.Length, cipher.Length - cipher.Position);
            cipher.ReadExactly(_sealed, 0, length);
            _plain = E2EAttachments.OpenChunk(_sealed.AsSpan(0, length), file.Key, file.Prefix, _index++,
                cipher.Position >= cipher.Length);
            _offset = 0;
            _produced += _plain.Length;
            // Same final check as E2EAttachments.Open: the plaintext must add up to the size the
            // payload promised.
            if (cipher.Position >= cipher.Length && _produced != file.Size)
                throw new E2EEngineException("附件解密后的长度不符");
            return true;
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing) cipher.Dispose();
            base.Dispose(disposing);
        }
    }
}
