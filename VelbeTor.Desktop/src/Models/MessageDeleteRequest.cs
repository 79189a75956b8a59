/*
 * One conversation plus several message ids to delete together; JSON names follow the serializer
 * options.
 */
namespace VelbeTor.Desktop.Models;

/// <summary>删除消息请求体。</summary>
public sealed class MessageDeleteRequest
{
    public int TalkMode { get; set; }
    public int ToFromId { get; set; }
    public List<string> MsgIds { get; set; } = [];
}
