/*
 * Plain data classes for end-to-end messaging. They cover the payload carried inside the
 * ciphertext with its quote and attachment parts, the records kept on this machine, and the shapes
 * of server placeholders and websocket events. None of them holds logic. Non-nullable strings and
 * collections start as empty values, so an object deserialized without those fields still has ""
 * or an empty list rather than null.
 */
namespace VelbeTor.Desktop.Services.E2E;

/// <summary>消息正文对象（随密文传给其他客户端，字段名按 <see cref="E2EJson"/> 的 snake_case）。</summary>
public sealed class E2EPayload
{
    /// <summary>
    /// Defaults to 1, the only version Parse accepts; senders never set it.
    /// </summary>
    public int V { get; set; } = 1;
    /// <summary>32 位十六进制消息 id；空串时 SendAsync 补上。</summary>
    public string Id { get; set; } = "";
    public string Type { get; set; } = "";
    /// <summary>发送时间（UNIX 毫秒）。</summary>
    public long SentAt { get; set; }
    public string? Text { get; set; }
    public E2EQuote? Quote { get; set; }
    /// <summary>撤回的目标序号。</summary>
    public long? TargetSeq { get; set; }
    public E2EFile? File { get; set; }
    /// <summary>用户 id → 「序号:哈希」（发送时各参与方的日志头）。</summary>
    public Dictionary<string, string>? Heads { get; set; }
}

/// <summary>引用：被引用消息的序号（非加密消息为 0）和一行摘要。</summary>
public sealed class E2EQuote
{
    public long Seq { get; set; }
    public string Preview { get; set; } = "";
}

/// <summary>附件：只含密文编号、密钥与校验值，原文不经过服务器。</summary>
public sealed class E2EFile
{
    /// <summary>
    /// E2EMediaCache escapes this id into the cache file name and uses it as the key of its
    /// per-blob download lock.
    /// </summary>
    public string BlobId { get; set; } = "";
    /// <summary>
    /// Key and Prefix are passed unchanged to E2EAttachments.OpenChunk for every chunk when the
    /// cached ciphertext is decrypted.
    /// </summary>
    public string Key { get; set; } = "";
    public string Prefix { get; set; } = "";
    /// <summary>整段密文的 SHA-256（小写十六进制）。</summary>
    public string CipherSha256 { get; set; } = "";
    /// <summary>原文字节数；密文长度见 <see cref="E2EPayloads.CipherSize"/>。</summary>
    public long Size { get; set; }
    /// <summary>
    /// E2EMediaCache compares a cached or downloaded file's length against this value; a cached
    /// file of any other length is deleted and downloaded again.
    /// </summary>
    public long CipherSize { get; set; }
    public string? Name { get; set; }
    public string? Mime { get; set; }
    /// <summary>内嵌缩略图（base64 JPEG）。</summary>
    public string? Thumb { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int Duration { get; set; }
}

/// <summary>本机保存的一条会话消息（msg/{cid}/{seq}）。</summary>
public sealed class E2EMessageRecord
{
    public long Seq { get; set; }
    public int SenderUser { get; set; }
    public string SenderDevice { get; set; } = "";
    /// <summary>解出的正文 JSON；解密失败时为空。</summary>
    public string? Payload { get; set; }
    public bool Failed { get; set; }
    /// <summary>本设备加入会话前的消息。</summary>
    public bool NotJoined { get; set; }
    public bool HeadsMismatch { get; set; }
    public bool Revoked { get; set; }
    /// <summary>随设备绑定导入的历史。</summary>
    public bool Imported { get; set; }
}

/// <summary>已签名、尚未送达服务器的会话请求（pending/{cid}/{requestId}）。</summary>
public sealed class E2EPendingRequest
{
    public string RequestId { get; set; } = "";
    public string Kind { get; set; } = "";
    /// <summary>签名覆盖的原样 base64 串。</summary>
    public string SignedPayload { get; set; } = "";
    public string Signature { get; set; } = "";
    /// <summary>消息的明文正文，送达后据此写本地记录。</summary>
    public string? Payload { get; set; }
    public long CreatedAt { get; set; }
}

/// <summary>尚未加密发出的消息（outbox/{payloadId}）：目标与正文。</summary>
public sealed class E2EOutboxItem
{
    public int Peer { get; set; }
    public int Group { get; set; }
    public string? Payload { get; set; }
}

/// <summary>会话编号与私聊对端或群的对应（meta/{cid}）。</summary>
public sealed class E2EConversationMeta
{
    public long Id { get; set; }
    public int Peer { get; set; }
    public int Group { get; set; }
    public int Owner { get; set; }
}

/// <summary>
/// Wrapper so the notices can be stored as one object; the list starts empty.
/// </summary>
public sealed class E2ENoticeList
{
    public List<E2ENotice> Items { get; set; } = [];
}

/// <summary>私聊里的安全提示。Kind：device / revoked / reset / mismatch；At 为 UNIX 毫秒。</summary>
public sealed class E2ENotice
{
    public string Kind { get; set; } = "";
    public long At { get; set; }
}

/// <summary>设备 id → 登记时间（UNIX 毫秒）。</summary>
public sealed class E2EDeviceDates
{
    /// <summary>
    /// Keyed by device id, starting empty.
    /// </summary>
    public Dictionary<string, long> Added { get; set; } = [];
}

/// <summary>会话列表里最后一条加密消息的摘要。</summary>
public sealed class E2EPreview
{
    public long Seq { get; set; }
    public string Text { get; set; } = "";
}

/// <summary>服务器上 msg_type 1200 占位消息的 extra。</summary>
public sealed class E2EPlaceholderExtra
{
    public long ConversationId { get; set; }
    public long Seq { get; set; }
}

/// <summary>im.e2e.event：某个加密会话有新事件。</summary>
public sealed class WsE2EEventPayload
{
    /// <summary>
    /// Only the conversation id is carried, so a listener learns which conversation changed, not
    /// what changed.
    /// </summary>
    public long ConversationId { get; set; }
}

/// <summary>im.e2e.log：某位用户的设备日志有新条目。</summary>
public sealed class WsE2ELogPayload
{
    /// <summary>
    /// Likewise names only the user whose log grew.
    /// </summary>
    public int UserId { get; set; }
}
