namespace VelbeTor.Desktop.Services;

/// <summary>
/// 磁盘缓存条目优先级。
/// </summary>
public enum CachePriority
{
    /// <summary>
    /// No member is 0, so default(CachePriority) names no priority.
    /// </summary>
    Media = 1,
    Other = 2,
}
