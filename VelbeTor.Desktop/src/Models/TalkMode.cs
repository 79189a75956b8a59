namespace VelbeTor.Desktop.Models;

/// <summary>
/// 会话类型常量（单聊 / 群聊）。
/// </summary>
public static class TalkMode
{
    /// <summary>单聊。</summary>
    public const int Private = 1;

    /// <summary>群聊。</summary>
    public const int Group = 2;
}
