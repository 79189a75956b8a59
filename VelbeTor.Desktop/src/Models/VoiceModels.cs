/*
 * Defines the voice call input, state, call snapshot, credentials and history, plus the control
 * message sent to the audio bridge. VoiceCall.Empty gives a zeroed call, and VoiceBridge leaves
 * out its encryption key fields when they are null.
 */
using System.Text.Json.Serialization;

namespace VelbeTor.Desktop.Models;

/// <summary>
/// Only CallType and ReceiverId are required; GroupId defaults to 0 and LocalDescription to null.
/// </summary>
public sealed record VoiceInput(
    int CallType,
    int ReceiverId,
    int GroupId = 0,
    string? LocalDescription = null);

public sealed record VoiceState(
    bool Muted,
    int Gain,
    bool Preview = false);

public sealed record VoiceCall(
    string Status,
    int CallType,
    int ReceiverId,
    string RealtimeUrl,
    string RealtimeToken,
    bool Muted,
    long StartedAtTimestamp,
    long TimeoutSeconds,
    long HistoryId)
{
    /// <summary>
    /// A single shared, immutable idle value with empty strings, zero ids and counters, and Muted
    /// set to false.
    /// </summary>
    public static VoiceCall Empty { get; } = new(
        string.Empty,
        0,
        0,
        string.Empty,
        string.Empty,
        false,
        0,
        0,
        0);
}

/// <summary>Bridge 控制消息；<see cref="E2eeKey"/> 为 base64，仅内存中保留。</summary>
public sealed record VoiceBridge(
    string Action,
    string? Url = null,
    string? Token = null,
    bool Muted = false,
    int Gain = 100,
    [property: JsonPropertyName("e2ee_key")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? E2eeKey = null,
    [property: JsonPropertyName("e2ee_key_index")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? E2eeKeyIndex = null);

public sealed record VoiceCredentials(
    string RealtimeUrl,
    string RealtimeToken);

public sealed record VoiceHistory(
    int Id,
    int CallType,
    int Status,
    string StartTime,
    string EndTime);
