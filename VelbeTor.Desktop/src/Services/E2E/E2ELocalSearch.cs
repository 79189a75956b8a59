/*
 * Searches already-decrypted local messages by scanning them one by one, then pages the results.
 * Match keeps the searchable messages whose text or attachment file name contains the trimmed
 * query, builds a snippet for each and sorts the hits newest first. Page slices that sorted list
 * by offset. IsSearchable, IsMatch and Snippet are public and usable on their own, and FormatTime
 * turns a hit's SentAt into local display text.
 */
using System.Globalization;

namespace VelbeTor.Desktop.Services.E2E;

/// <summary>本地已解密消息：会话、存储记录、已校验的载荷。</summary>
public sealed record E2ELocalMessage(long ConversationId, E2EMessageRecord Record, E2EPayload Payload);

/// <summary>一条搜索命中：落在哪个会话、哪条消息，加一小段命中摘要。</summary>
public sealed record E2ESearchHit(long ConversationId, long Seq, int SenderUser, long SentAt, string Snippet);

/// <summary>搜索某一页的结果：本页命中与下一页偏移（没有下一页时为空）。</summary>
public sealed record E2ESearchPage(IReadOnlyList<E2ESearchHit> Items, int? NextOffset);

/// <summary>对当前设备已解密历史做的纯本地搜索：不联网、不索引，每次查询逐条扫已解码、校验过的载荷。</summary>
public static class E2ELocalSearch
{
    /// <summary>每页命中条数。</summary>
    public const int PageSize = 30;

    /// <summary>
    /// Snippets show at most 80 characters, with up to 20 kept before the match.
    /// </summary>
    private const int SnippetLength = 80;
    private const int SnippetLead = 20;

    /// <summary>接受的最大 UNIX 毫秒时间戳（9999-12-31），超出视为无时间。</summary>
    private const long MaxUnixMilliseconds = 253_402_300_799_999;

    /// <summary>全量匹配：只算未撤回、未失败、非「对方没解密此设备」的可搜文本/文件名；
    /// 按发送时间倒序，再按会话、序列递减定序。</summary>
    public static IReadOnlyList<E2ESearchHit> Match(IEnumerable<E2ELocalMessage> messages, string? query)
    {
        // A whitespace-only query trims to empty and returns no hits instead of matching
        // everything.
        var term = query?.Trim() ?? "";
        if (term.Length == 0)
            return [];
        return messages.Where(m => IsSearchable(m) && IsMatch(m.Payload, term))
            .Select(m => new E2ESearchHit(
                m.ConversationId, m.Record.Seq, m.Record.SenderUser, m.Payload.SentAt, Snippet(m.Payload, term)))
            .OrderByDescending(hit => hit.SentAt)
            .ThenByDescending(hit => hit.ConversationId)
            .ThenByDescending(hit => hit.Seq)
            .ToList();
    }

    /// <summary>截取某一页（偏移与页大小钳进合法范围；末页的下一页偏移为空）。</summary>
    public static E2ESearchPage Page(IReadOnlyList<E2ESearchHit> hits, int offset, int size = PageSize)
    {
        // With 65 hits, offset 60 gives 5 items and next 65, which is not below 65, so NextOffset
        // is null; offset 0 gives 30 items and next 30.
        offset = Math.Clamp(offset, 0, hits.Count);
        // A size of zero or less becomes 1, so each page advances.
        size = Math.Max(1, size);
        var items = hits.Skip(offset).Take(size).ToList();
        var next = offset + items.Count;
        return new E2ESearchPage(items, next < hits.Count ? next : null);
    }

    /// <summary>可搜的消息：带载荷、未撤回、未失败、非「对方没解密此设备」，且不是撤回墓碑。</summary>
    public static bool IsSearchable(E2ELocalMessage message)
    {
        var payload = message.Payload;
        // The payload is null-checked even though the record type declares it non-null.
        return payload is not null && !message.Record.Revoked && !message.Record.Failed
               && !message.Record.NotJoined && payload.Type != "revoke";
    }

    /// <summary>文本正文或附件文件名含查询串（不分大小写的包含匹配）；空查询串不匹配。</summary>
    public static bool IsMatch(E2EPayload payload, string term)
    {
        if (term.Length == 0)
            return false;
        // Only text and the four attachment types can match; any other type never does.
        return payload.Type switch
        {
            "text" => Contains(payload.Text, term),
            "image" or "file" or "voice" or "video" => Contains(payload.File?.Name, term),
            _ => false,
        };
    }

    /// <summary>命中摘要：文本的换行替换为空格后展示，
    /// 附件类先带「[图片] / [文件] / [语音] / [视频]」前缀再截文件名；超 80 字则以命中点居前 20 字截取，两端加 …。</summary>
    public static string Snippet(E2EPayload payload, string term)
    {
        var prefix = payload.Type switch
        {
            "image" => "[图片] ",
            "file" => "[文件] ",
            "voice" => "[语音] ",
            "video" => "[视频] ",
            _ => "",
        };
        // Every non-text type, including unknown ones with an empty prefix, shows its flattened
        // file name capped at 80 characters.
        if (payload.Type != "text")
            return prefix + MessageText.PlainOneLine(payload.File?.Name, SnippetLength);
        var text = (payload.Text ?? "").ReplaceLineEndings(" ").Trim();
        if (text.Length <= SnippetLength)
            return text;
        var at = text.IndexOf(term, StringComparison.OrdinalIgnoreCase);
        // With 200 characters and a match at 150, start is min(130, 120) = 120 and length is 80,
        // giving a leading … only; a miss (-1) starts at 0.
        var start = at <= SnippetLead ? 0 : Math.Min(at - SnippetLead, text.Length - SnippetLength);
        var length = Math.Min(SnippetLength, text.Length - start);
        return (start > 0 ? "…" : "") + text.Substring(start, length) + (start + length < text.Length ? "…" : "");
    }

    /// <summary>发送时间的毫秒时间戳 → 本地可读时间（yyyy-MM-dd HH:mm:ss）；无效时间返回空串。</summary>
    public static string FormatTime(long sentAt)
    {
        // FromUnixTimeMilliseconds throws past the year 9999, so the guard returns an empty
        // string, and zero or negative values also count as no time.
        if (sentAt <= 0 || sentAt > MaxUnixMilliseconds)
            return "";
        return DateTimeOffset.FromUnixTimeMilliseconds(sentAt).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A null or empty value never matches.
    /// </summary>
    private static bool Contains(string? value, string term) =>
        !string.IsNullOrEmpty(value) && value.Contains(term, StringComparison.OrdinalIgnoreCase);
}

/// <summary>解密附件时云端存储空间已被清理（404）。</summary>
public sealed class E2EBlobExpiredException : E2EException
{
    public E2EBlobExpiredException() : base("已过期，无法重新下载") { }
}
