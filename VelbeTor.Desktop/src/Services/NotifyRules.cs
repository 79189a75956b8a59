/*
 * Decides whether an incoming message raises a desktop notification, checking mute, sender, type
 * and visibility in order.
 */
namespace VelbeTor.Desktop.Services;

/// <summary>
/// 桌面通知的前台规则。会话静音优先，自己发的消息和系统消息不提醒，
/// 窗口激活且正在看该会话时也不提醒。
/// </summary>
public static class NotifyRules
{
    public static bool ShouldNotify(bool enabled, int myUserId, int fromUserId, int msgType,
        bool sessionMuted, bool windowActive, bool isCurrentChat)
    {
        if (!enabled || sessionMuted) return false;
        if (fromUserId == myUserId) return false;
        if (MsgType.IsSystem(msgType)) return false;
        // Notification is shown unless the window is active and showing this chat.
        return !(windowActive && isCurrentChat);
    }
}
