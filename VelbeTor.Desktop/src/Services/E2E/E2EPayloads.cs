/*
 * Builds, checks and summarises end-to-end message bodies. Serialize refuses anything over the
 * size cap. Parse returns null instead of throwing for any body whose JSON, version, id, type or
 * type-specific fields are out of shape, so callers only need a null check. The size helpers give
 * the ciphertext length an attachment record must carry. The head helpers encode per-user
 * "seq:hash" seeds and compare a peer's seeds with the local ones to decide whether to send,
 * refresh first or stop.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace VelbeTor.Desktop.Services.E2E;

/// <summary>消息正文对象（后端当成不透明密文）。</summary>
public static class E2EPayloads
{
    /// <summary>
    /// Serialize and Parse both use this cap, so a body of exactly 65536 bytes is still accepted.
    /// </summary>
    public const int MaxBytes = 64 * 1024;
    public const string Text = "text";
    public const string Image = "image";
    public const string File = "file";
    public const string Voice = "voice";
    public const string Video = "video";
    /// <summary>撤回。</summary>
    public const string Revoke = "revoke";

    /// <summary>
    /// Parse drops any type missing from this set, and the switch below adds shape checks per type,
    /// so a new type needs an entry here and usually a case there.
    /// </summary>
    private static readonly HashSet<string> s_types =
        new() { Text, Image, File, Voice, Video, Revoke };

    /// <summary>会话 AAD：两边都能自行算出，服务端改会话也改不出。</summary>
    public static string Aad(long conversationId, bool group = false)
        => (group ? "daldara/v2/group/" : "daldara/v2/private/")
           + conversationId.ToString(CultureInfo.InvariantCulture);

    /// <summary>消息 id：用十六进制，消息体和封装元组里各放一份。</summary>
    public static string NewId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    /// <summary>序列化并卡住 64 KiB 上限——超了的必须改走文件，不能硬发正文消息。</summary>
    public static byte[] Serialize(E2EPayload payload)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, E2EJson.Default.E2EPayload);
        if (bytes.Length > MaxBytes)
            throw new InvalidOperationException("消息太长，请分成几条发送");
        return bytes;
    }

    /// <summary>解析对端发来的正文。完整性以 AEAD 认证通过为前提；格式和业务形状不符的正文
    /// 一律当损坏跳过，不显示原始 JSON，也不出现「未知消息类型」这种给用户的话。
    /// 数字必须落在正整数的 long 里：e2e 目标序号、蓝票序号都按 long 用，不能让超范围值摔成异常。</summary>
    public static E2EPayload? Parse(ReadOnlySpan<byte> bytes)
    {
        // Empty or oversized input is rejected before any JSON parsing.
        if (bytes.Length > MaxBytes || bytes.Length == 0)
            return null;
        E2EPayload? payload;
        // Only JsonException is turned into null; other exceptions still propagate.
        try { payload = JsonSerializer.Deserialize(bytes, E2EJson.Default.E2EPayload); }
        catch (JsonException) { return null; }
        // The id must be exactly 32 hex characters, the length NewId produces from 16 random
        // bytes.
        if (payload is null || payload.V != 1 || !IsHex(payload.Id, 32) || !s_types.Contains(payload.Type))
            return null;
        switch (payload.Type)
        {
            case Text:
                if (payload.Text is null)
                    return null;
                break;
            case Image or File or Voice or Video:
                var f = payload.File;
                // The declared cipher size must match CipherSize; an empty file still counts as
                // one chunk, so size 0 requires CipherSize 16.
                if (f is null || f.BlobId is not { Length: > 0 } || f.Key is not { Length: > 0 }
                    || f.Prefix is not { Length: > 0 } || f.Size < 0 || f.CipherSize != CipherSize(f.Size))
                    return null;
                break;
            case Revoke:
                if (payload.TargetSeq is not > 0)
                    return null;
                break;
        }
        // A missing Heads map becomes empty, so callers can iterate it without a null check.
        payload.Heads ??= [];
        return payload;
    }

    /// <summary>密文总长 = 原文 + 每分块 16 字节。</summary>
    public static long CipherSize(long size) => size + 16L * ChunkCount(size);

    /// <summary>分块数（64 KiB 一块，零字节文件取 1）。</summary>
    public static long ChunkCount(long size) => Math.Max(1L, (size + E2EAttachments.ChunkSize - 1L) / E2EAttachments.ChunkSize);

    // ---- 离线多设备一致性 ----
    // 纯函数：种子集合的算法的编码，以及蓝票按设备算出的哈希链。不碰网络和本地库，测试直接覆盖。

    /// <summary>种子编码：「序号:哈希」。</summary>
    public static string FormatHead(long seq, string head)
        => seq.ToString(CultureInfo.InvariantCulture) + ":" + head;

    /// <summary>把对端带来的种子和本地已知的逐个比较，只看会话参与者；返回判定和涉及的用户。</summary>
    public static (HeadsVerdict Verdict, IReadOnlyList<int> Users) CheckHeads(
        IReadOnlyDictionary<string, string>? heads,
        IReadOnlyCollection<int> participants,
        Func<int, (long Seq, string Head)?> known,
        bool final = false)
    {
        var stale = new List<int>();
        var bad = new List<int>();
        // No seeds at all means nothing to compare, so the verdict is Ok.
        if (heads is null)
            return (HeadsVerdict.Ok, Array.Empty<int>());
        foreach (var (key, value) in heads)
        {
            // Keys that are not plain unsigned digits, or that name a non-participant, are skipped
            // silently rather than marked bad.
            if (!int.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out var user)
                || !participants.Contains(user))
                continue;
            // A missing or leading colon, a non-numeric sequence or a hash that is not 64 hex
            // characters marks that user bad.
            var colon = value.IndexOf(':');
            if (colon <= 0
                || !long.TryParse(value.AsSpan(0, colon), NumberStyles.None, CultureInfo.InvariantCulture, out var seq)
                || !IsHex(value[(colon + 1)..], 64))
            {
                bad.Add(user);
                continue;
            }
            var head = value[(colon + 1)..];
            var local = known(user);
            // A user with no local record counts as sequence 0, so any positive peer sequence is
            // newer.
            var localSeq = local?.Seq ?? 0L;
            // A newer sequence normally only asks for a refresh, but with final set it is a
            // mismatch; an equal non-zero sequence whose hash differs (case ignored) is always a
            // mismatch.
            if (seq > localSeq)
                (final ? bad : stale).Add(user);
            else if (seq == localSeq && seq > 0 && !string.Equals(head, local!.Value.Head, StringComparison.OrdinalIgnoreCase))
                bad.Add(user);
        }
        // Mismatches outrank refreshes, and only the mismatched users are returned.
        if (bad.Count > 0)
            return (HeadsVerdict.Mismatch, bad);
        return stale.Count > 0
            ? (HeadsVerdict.NeedsRefresh, stale)
            : (HeadsVerdict.Ok, new List<int>());
    }

    /// <summary>会话列表和通知里显示的一行摘要。</summary>
    public static string Preview(E2EPayload payload) => payload.Type switch
    {
        Text => MessageText.OneLine(payload.Text, 80),
        Image => "[图片]",
        File => "[文件] " + payload.File?.Name,
        Voice => "[语音]",
        Video => "[视频]",
        Revoke => "撤回了一条消息",
        _ => "[加密消息]",
    };

    public enum HeadsVerdict
    {
        /// <summary>没有可比较的种子，正常发送。</summary>
        Ok,
        /// <summary>比本地已知的序号新：先刷新记录再传输。</summary>
        NeedsRefresh,
        /// <summary>同序号不同哈希等：按攻击处理——原地停止、带着词组与号码把消息作废，不卡队列。</summary>
        Mismatch,
    }

    /// <summary>固定长度的 hex 字符串（大小写都接受）。</summary>
    internal static bool IsHex(string? value, int length)
        => value is not null && value.Length == length && value.All(char.IsAsciiHexDigit);
}
