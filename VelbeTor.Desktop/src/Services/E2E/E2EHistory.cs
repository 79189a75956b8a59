/*
 * Converts migrated message records to and from a versioned JSON archive, and a history reference
 * to and from the small extra JSON that carries it. Pack filters records, groups them by
 * conversation and orders them before serializing. Unpack reverses this: it rejects the whole
 * archive only when the root or version is bad, drops each malformed entry on its own, and marks
 * the records it keeps as imported. Count gives a tolerant entry total without checking entries,
 * and ParseExtra is the inverse of Extra, enforcing non-empty strings and the MaxSize bound.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelbeTor.Desktop.Services.E2E;

/// <summary>端到端加密会话迁移记录的归档处理：打包、解包、计数。
/// 归档 JSON 为
/// {"v":1,"conversations":{"<conversation_id>":[{"seq":n,"payload":{…},"sender":{"user":u,"device":"<32 小写 hex>"}},…]}}。</summary>
public static class E2EHistory
{
    /// <summary>迁移归档大小上限（200 MB）。</summary>
    public const long MaxSize = 200 * 1024 * 1024;

    /// <summary>不带 history 的 extra（{"v":1}）。</summary>
    public static byte[] EmptyExtra => "{\"v\":1}"u8.ToArray();

    /// <summary>把（会话, 本地消息记录）打成归档 JSON。
    /// 撤回墓碑、失败发件、Payload 为空或无法解析的一律不带。按会话、seq 升序写出；
    /// 没有消息的会话不写出。</summary>
    public static byte[] Pack(IEnumerable<(long ConversationId, E2EMessageRecord Record)> items)
    {
        // Keys are conversation IDs as invariant decimal strings, the only form Unpack accepts
        // when it parses them with NumberStyles.None.
        var conversations = new JsonObject();
        // Bad IDs or seq values, failed or revoked flags and empty payloads are dropped before
        // grouping, and groups are ordered by ID so identical input always yields identical bytes.
        foreach (var group in items
            .Where(i => i.ConversationId > 0 && i.Record is { Seq: > 0, Failed: false, Revoked: false, Payload.Length: > 0 })
            .GroupBy(i => i.ConversationId)
            .OrderBy(g => g.Key))
        {
            var array = new JsonArray();
            foreach (var (_, record) in group.OrderBy(i => i.Record.Seq))
            {
                // 无法解析的载荷与撤回墓碑都不带入归档
                if (E2EPayloads.Parse(Encoding.UTF8.GetBytes(record.Payload)) is not E2EPayload p || p.Type == "revoke")
                    continue;
                // The payload is embedded as a JSON object, not a string, which is why Unpack
                // insists that payload be an object.
                array.Add(new JsonObject
                {
                    ["seq"] = record.Seq,
                    ["payload"] = JsonNode.Parse(record.Payload),
                    ["sender"] = new JsonObject { ["user"] = record.SenderUser, ["device"] = record.SenderDevice },
                });
            }
            // A conversation whose messages were all filtered out leaves no empty array behind.
            if (array.Count > 0)
                conversations[group.Key.ToString(CultureInfo.InvariantCulture)] = array;
        }
        return Encoding.UTF8.GetBytes(new JsonObject { ["v"] = 1, ["conversations"] = conversations }.ToJsonString());
    }

    /// <summary>归档里的条目数：各会话消息数组长度之和；畸形数据一律按 0 条算（仅用于 UI 展示）。</summary>
    public static int Count(ReadOnlySpan<byte> packed)
    {
        try
        {
            // A missing level or a node of the wrong type yields null and then 0, so only parse
            // errors need the catch.
            var conversations = (JsonNode.Parse(packed) as JsonObject)?["conversations"] as JsonObject;
            // Raw array lengths are summed, so entries Unpack would skip still count: arrays of 3
            // and 2 give 5, and a non-array value adds 0.
            return conversations?.Sum(c => (c.Value as JsonArray)?.Count ?? 0) ?? 0;
        }
        catch (JsonException) { return 0; }
    }

    /// <summary>解包归档 JSON。整体格式或版本不对就抛（按「畸形消息」处理）；
    /// 会话 ID、序列、发送者或 payload 不合法的条目跳过；撤回墓碑不带入。</summary>
    public static List<(long ConversationId, E2EMessageRecord Record)> Unpack(ReadOnlySpan<byte> packed)
    {
        JsonObject root;
        // Valid JSON that is not an object, such as an array, fails the same way as unparseable
        // bytes.
        try { root = JsonNode.Parse(packed) as JsonObject ?? throw new E2EException("聊天记录格式不对"); }
        catch (JsonException) { throw new E2EException("聊天记录格式不对"); }
        // The version must read as the integer 1; a string or any other number rejects the
        // archive.
        if (root["v"] is not JsonValue { } v || !v.TryGetValue(out int version) || version != 1
            || root["conversations"] is not JsonObject conversations)
            throw new E2EException("聊天记录格式不对");

        var list = new List<(long ConversationId, E2EMessageRecord Record)>();
        foreach (var (key, node) in conversations)
        {
            // 整串都是会话 ID 的数字形式（无空格/正负号），且为正数
            if (!long.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out var conversationId) || conversationId <= 0)
                continue;
            if (node is not JsonArray messages)
                continue;
            foreach (var entry in messages.OfType<JsonObject>())
            {
                // Seq must be positive, the same rule Pack applies when writing.
                if (entry["seq"] is not JsonValue sv || !sv.TryGetValue(out long seq) || seq <= 0)
                    continue;
                // A missing sender makes the null-conditional yield null, so the entry is skipped;
                // user must fit an int and be positive.
                if (entry["sender"]?["user"] is not JsonValue uv || !uv.TryGetValue(out int user) || user <= 0)
                    continue;
                if (entry["sender"]?["device"] is not JsonValue d || !d.TryGetValue(out string? device) || !E2EPayloads.IsHex(device, 32))
                    continue;
                if (entry["payload"] is not JsonObject payloadNode)
                    continue;
                // The object is reserialized and run through E2EPayloads.Parse, so the parse and
                // revoke-tombstone rules match those in Pack.
                var payload = payloadNode.ToJsonString();
                E2EPayload? parsed = E2EPayloads.Parse(Encoding.UTF8.GetBytes(payload));
                if (parsed is null || parsed.Type == "revoke")
                    continue;
                list.Add((conversationId, new E2EMessageRecord
                {
                    Seq = seq, SenderUser = user, SenderDevice = device!.ToLowerInvariant(), Payload = payload, Imported = true
                }));
            }
        }
        return list;
    }

    /// <summary>迁移记录的 extra：{"v":1,"history":{"blob_id":…,"key":…,"prefix":…,"size":…}}。</summary>
    public static byte[] Extra(E2EHistoryRef history)
    {
        // The key names here are the ones ParseExtra reads back.
        return Encoding.UTF8.GetBytes(new JsonObject
        {
            ["v"] = 1,
            ["history"] = new JsonObject
            {
                ["blob_id"] = history.BlobId, ["key"] = history.Key, ["prefix"] = history.Prefix, ["size"] = history.Size
            }
        }.ToJsonString());
    }

    /// <summary>解析迁移记录的 extra：不是迁移记录（无 history）返回 null；畸形返回 null；
    /// 大小超 200 MB 也视为畸形。</summary>
    public static E2EHistoryRef? ParseExtra(ReadOnlySpan<byte> extra)
    {
        try
        {
            // A v that is not a number makes GetValue throw, and the catch turns that into null,
            // the same result as a missing history.
            if (JsonNode.Parse(extra) is not JsonObject root || root["v"]?.GetValue<int>() != 1
                || root["history"] is not JsonObject h)
                return null;
            var blobId = h["blob_id"]?.GetValue<string>();
            var key = h["key"]?.GetValue<string>();
            var prefix = h["prefix"]?.GetValue<string>();
            // A missing size becomes -1 and so fails the range check.
            var size = h["size"]?.GetValue<long>() ?? -1;
            // At the limit, 209,715,200 bytes is accepted and 209,715,201 is rejected.
            return blobId is { Length: > 0 } && key is { Length: > 0 } && prefix is { Length: > 0 }
                   && size is >= 0 and <= MaxSize ? new E2EHistoryRef(blobId, key, prefix, size) : null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }
}
