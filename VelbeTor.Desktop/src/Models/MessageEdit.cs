/*
 * One entry of a message's edit history, tying the new content and its time to a message in a
 * conversation; EditRevision reads as 0 when absent.
 */
using System.Text.Json.Serialization;

namespace VelbeTor.Desktop.Models;

/// <summary>已编辑消息历史（extra.edit）。</summary>
public sealed class MessageEdit
{
    [JsonPropertyName("content")]
    public string Content { get; set; } = "";

    [JsonPropertyName("updated_at")]
    public string UpdatedAt { get; set; } = "";

    [JsonPropertyName("talk_mode")]
    public int TalkMode { get; set; }

    [JsonPropertyName("to_from_id")]
    public int ToFromId { get; set; }

    [JsonPropertyName("msg_id")]
    public string MsgId { get; set; } = "";

    [JsonPropertyName("edit_revision")]
    public int EditRevision { get; set; }
}
