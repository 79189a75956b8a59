/*
 * Notice text and timestamps kept as strings; with no attributes, JSON names follow the serializer
 * options.
 */
namespace VelbeTor.Desktop.Models;

/// <summary>群公告（消息 extra.notice）。</summary>
public sealed class GroupNoticeInfo
{
    public string Content { get; set; } = "";

    public string CreatedAt { get; set; } = "";

    public string UpdatedAt { get; set; } = "";
}
