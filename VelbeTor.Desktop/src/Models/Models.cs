/*
 * Records for voice calls: call input, state, credentials, history and call entries, plus a bridge
 * command that serializes itself to JSON. A connect command can carry an optional end-to-end key.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace VelbeTor.Desktop.Models;

public sealed record VoiceInput
(
    string Device,
    string Id = "",
    int Peer = 0
);

public sealed record VoiceState
(
    bool Enabled,
    VoiceCall Call
);

public sealed record VoiceCredentials
(
    string Url,
    string Token
);

public sealed record VoiceHistory
(
    IReadOnlyList<VoiceCall> Items
);

/// <summary>
/// The two key fields are written as "e2ee_key" and "e2ee_key_index" and are left out of the JSON
/// when null.
/// </summary>
public sealed record VoiceBridge
(
    string Action,
    string? Url = null,
    string? Token = null,
    bool Muted = false,
    int Gain = 100,
    [property: JsonPropertyName("e2ee_key")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? E2eeKey = null,
    [property: JsonPropertyName("e2ee_key_index")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? E2eeKeyIndex = null
)
{
    /// <summary>
    /// A null key leaves both key fields null, so a connect command without encryption carries no
    /// key properties.
    /// </summary>
    public static VoiceBridge Connect(string url, string token, int gain,
        Services.E2E.E2ECallKey? key)
        => new("connect", url, token, Gain: gain, E2eeKey: key?.Key, E2eeKeyIndex: key?.KeyIndex);

    public string ToJson()
        => System.Text.Json.JsonSerializer.Serialize(this, ApiJson.Default.VoiceBridge);
}

public sealed record VoiceCall
(
    string Id,
    int Caller,
    int Callee,
    string Peer,
    string Status,
    bool Owns,
    long CreatedAt,
    long Deadline,
    long Duration
)
{
    /// <summary>
    /// Only these three statuses count as open.
    /// </summary>
    public bool IsOpen => Status is "ringing" or "connecting" or "active";

    /// <summary>
    /// Any unlisted status, including an open one, falls to "连接失败" (connection failed); an ended
    /// call with Duration 42 reads "已结束 · 42 秒".
    /// </summary>
    public string ResultText => Status switch
    {
        "missed" => "未接听",
        "canceled" => "已取消",
        "declined" => "已拒接",
        "ended" => $"已结束 · {Duration} 秒",
        _ => "连接失败"
    };
}
