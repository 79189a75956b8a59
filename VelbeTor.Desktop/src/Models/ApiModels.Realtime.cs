/*
 * Frames for the websocket channel, where every frame is an object with an integer type and a data
 * member. Incoming frames keep data as a raw JsonElement, so it can be decoded into one of the
 * payload classes once the type is known. Outgoing frames take any object as data. The payload
 * classes name their JSON keys explicitly through attributes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelbeTor.Desktop.Models;

public sealed class WsFrame
{
    [JsonPropertyName("type")]
    public int Type { get; set; }

    [JsonPropertyName("data")]
    public JsonElement Data { get; set; }
}

public sealed class WsOutFrame(int type, object data)
{
    [JsonPropertyName("type")]
    public int Type { get; init; } = type;

    /// <summary>
    /// Declared as object, so System.Text.Json writes it using the members of its runtime type; a
    /// WsConnectPayload, for example, becomes {"token": ...}.
    /// </summary>
    [JsonPropertyName("data")]
    public object Data { get; init; } = data;
}

public sealed class WsConnectPayload
{
    [JsonPropertyName("token")]
    public string Token { get; init; } = "";
}

public sealed class WsImMessagePayload
{
    [JsonPropertyName("talk_type")]
    public int TalkType { get; init; } = 0;

    [JsonPropertyName("from_id")]
    public int FromId { get; init; } = 0;

    [JsonPropertyName("receive_id")]
    public int ReceiveId { get; init; } = 0;

    [JsonPropertyName("msg_type")]
    public int MsgType { get; init; } = 0;

    [JsonPropertyName("content")]
    public string? Content { get; init; }

    [JsonPropertyName("media_id")]
    public string? MediaId { get; init; }
}

public sealed class WsRevokePayload
{
    [JsonPropertyName("talk_type")]
    public int TalkType { get; init; }

    [JsonPropertyName("receive_id")]
    public int ReceiveId { get; init; }

    [JsonPropertyName("msg_id")]
    public string MsgId { get; init; } = "";
}

public sealed class WsKeyboardPayload
{
    [JsonPropertyName("talk_type")]
    public int TalkType { get; init; }

    [JsonPropertyName("from_id")]
    public int FromId { get; init; }

    [JsonPropertyName("receive_id")]
    public int ReceiveId { get; init; }
}

public sealed class WsContactStatusPayload
{
    [JsonPropertyName("friend_id")]
    public int FriendId { get; init; }
}
