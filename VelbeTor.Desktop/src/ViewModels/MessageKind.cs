namespace VelbeTor.Desktop.ViewModels;

/// <summary>
/// 消息类型枚举，用于 DataTemplate 匹配。
/// </summary>
public enum MessageKind
{
    /// <summary>
    /// Values are implicit, Text = 0 to Other = 8; reordering renumbers them.
    /// </summary>
    Text,
    Image,
    File,
    Code,
    Media,
    Mixed,
    System,
    Revoked,
    Other,
}
