/*
 * Defines the WebSocket frame envelope, the typed payloads read from it, and the event names that
 * pick them. A frame is first read as WsFrame; its Event string is matched against the DaldaRaWs
 * constants, and the matching JsonElement is then deserialized into that event's payload class.
 * The element properties stay unparsed until then.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelbeTor.Desktop.Models;

/// <summary>
/// 服务端 WebSocket 帧体，结构为 <c>{event, data}</c>。
/// event 字符串见 <see cref="DaldaRaWs"/> 常量。
/// </summary>
public sealed class WsFrame
{
    [JsonPropertyName("event")]
    public string Event { get; set; } = "";

    /// <summary>载荷按 <see cref="Event"/> 反序列化为 <c>*Payload</c>。</summary>
    [JsonPropertyName("data")]
    public JsonElement Data { get; set; }

    /// <summary>
    /// A second raw element beside Data; whichever key a frame lacks is left as a default element
    /// with ValueKind Undefined, so ValueKind needs checking before either is read.
    /// </summary>
    [JsonPropertyName("payload")]
    public JsonElement Payload { get; set; }
}

/// <summary>连接建立时服务端下发的设备标识（event: <c>connect</c>）。</summary>
public sealed class WsConnectPayload
{
    /// <summary>
    /// Fd and ServerId are kept as strings and default to "" when missing.
    /// </summary>
    [JsonPropertyName("fd")]
    public string Fd { get; set; } = "";

    [JsonPropertyName("serverId")]
    public string ServerId { get; set; } = "";

    /// <summary>
    /// Reads as 0 when absent; ToTimeSpan turns it into a usable interval.
    /// </summary>
    [JsonPropertyName("ping_interval")]
    public int PingInterval { get; set; }

    /// <summary>
    /// Returns the given seconds as a TimeSpan when positive and the fallback otherwise, so 25
    /// gives 25 seconds while 0 or -5 gives the fallback. It is static and does not read
    /// PingInterval by itself.
    /// </summary>
    public static TimeSpan ToTimeSpan(int seconds, TimeSpan fallback) =>
        seconds > 0 ? TimeSpan.FromSeconds(seconds) : fallback;
}

/// <summary>新聊天消息（event: <c>im.message</c>）。</summary>
public sealed class WsImMessagePayload
{
    /// <summary>
    /// Carries both the flat message fields and a nested Body; Body starts as a new MessageRecord,
    /// so it is null only if the JSON sets it to null.
    /// </summary>
    [JsonPropertyName("user_id")]
    public int UserId { get; set; }

    [JsonPropertyName("receiver_id")]
    public int ReceiverId { get; set; }

    [JsonPropertyName("talk_type")]
    public int TalkType { get; set; }

    [JsonPropertyName("msg_id")]
    public string MsgId { get; set; } = "";

    [JsonPropertyName("sequence")]
    public int Sequence { get; set; }

    [JsonPropertyName("msg_type")]
    public int MsgType { get; set; }

    [JsonPropertyName("nickname")]
    public string Nickname { get; set; } = "";

    [JsonPropertyName("avatar")]
    public string? Avatar { get; set; }

    [JsonPropertyName("quote")]
    public string? Quote { get; set; }

    [JsonPropertyName("at_user_ids")]
    public List<string>? AtUserIds { get; set; }

    [JsonPropertyName("at_user_id_list")]
    public List<int>? AtUserIdList { get; set; }

    /// <summary>消息载荷（按 msg_type 解读）。</summary>
    [JsonPropertyName("content")]
    public JsonElement Content { get; set; }

    [JsonPropertyName("created_at")]
    public string CreatedAt { get; set; } = "";

    [JsonPropertyName("talk_mode")]
    public int TalkMode { get; set; }

    [JsonPropertyName("to_from_id")]
    public int ToFromId { get; set; }

    [JsonPropertyName("body")]
    public MessageRecord Body { get; set; } = new();
}

/// <summary>某会话内某条消息被撤回（event: <c>im.message.revoke</c>）。</summary>
public sealed class WsRevokePayload
{
    /// <summary>
    /// Has no talk_type field; the conversation comes from TalkMode with FromId and ToFromId, and
    /// MsgId names the withdrawn message.
    /// </summary>
    [JsonPropertyName("user_id")]
    public int UserId { get; set; }

    [JsonPropertyName("receiver_id")]
    public int ReceiverId { get; set; }

    [JsonPropertyName("msg_id")]
    public string MsgId { get; set; } = "";

    [JsonPropertyName("talk_mode")]
    public int TalkMode { get; set; }

    [JsonPropertyName("from_id")]
    public int FromId { get; set; }

    [JsonPropertyName("to_from_id")]
    public int ToFromId { get; set; }
}

/// <summary>「对方正在输入」通知（event: <c>im.keyboard</c>）。</summary>
public sealed class WsKeyboardPayload
{
    /// <summary>
    /// All four ids are plain ints that read as 0 when missing.
    /// </summary>
    [JsonPropertyName("user_id")]
    public int UserId { get; set; }

    [JsonPropertyName("receiver_id")]
    public int ReceiverId { get; set; }

    [JsonPropertyName("talk_type")]
    public int TalkType { get; set; }

    [JsonPropertyName("from_id")]
    public int FromId { get; set; }
}

/// <summary>好友上下线通知（event: <c>contact.status.sync</c>）。</summary>
public sealed class WsContactStatusPayload
{
    /// <summary>Status=1 上线 / 2 下线。</summary>
    [JsonPropertyName("status")]
    public int Status { get; set; }

    [JsonPropertyName("user_id")]
    public int UserId { get; set; }

    /// <summary>
    /// Kept as a nullable raw string, not parsed as a time here.
    /// </summary>
    [JsonPropertyName("last_active_time")]
    public string? LastActiveTime { get; set; }
}

/// <summary>服务端下发的 event 字符串。</summary>
public static class DaldaRaWs
{
    public const string Connect = "connect";
    public const string TalkMessage = "im.message";
    public const string Revoke = "im.message.revoke";
    public const string Keyboard = "im.keyboard";
    public const string Heartbeat = "im.heartbeat";
    public const string LastPing = "im.last.pong";
    public const string ContactStatus = "contact.status.sync";
    public const string GroupDisbanded = "im.group.disbanded";
    public const string ContactAccepted = "contact.accepted";
}
