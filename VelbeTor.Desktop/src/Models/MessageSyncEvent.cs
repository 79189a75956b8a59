/*
 * One sync event, where Kind decides whether Record carries a full message, an edited one, or
 * nothing.
 */
namespace VelbeTor.Desktop.Models;

/// <summary>message/sync 的一条事件："new" 带完整记录，"delete" / "revoke" 只有消息编号，编辑类事件带改后的记录。</summary>
public sealed class MessageSyncEvent
{
    public string Kind { get; set; } = "";
    public int TalkMode { get; set; }
    public int ToFromId { get; set; }
    public string MsgId { get; set; } = "";
    public MessageRecord? Record { get; set; }
}
