using System.Collections.Generic;

namespace VelbeTor.Desktop.Services.E2E;

/// <summary>端到端加密未能完成。</summary>
public class E2EException(string message) : Exception(message);

/// <summary>消息日志一致性断开：本地明文投影已按判定清空、自动发送与 Worker 一并
/// 暂停。带 <see cref="UserId"/> 供调用方悬挂对应插入等待。</summary>
public sealed class E2ELogException(int userId, string message) : E2EException(message)
{
    /// <summary>
    /// Names the user whose log broke, so the caller can hold that user's pending inserts.
    /// </summary>
    public int UserId { get; } = userId;
}

/// <summary>只允许明文时遇到加密会话：拒发，且不泄漏是不是端到端。</summary>
public sealed class E2EPlaintextException(string message) : E2EException(message);

/// <summary>设置里关着端到端加密又遇到加密会话。</summary>
public sealed class E2EDisabledException()
    : E2EException("端到端加密已关闭，消息没有发送");

/// <summary>对端安全码已改变：未确认继续前不发送。消息模型见 README.md「安全模型」。</summary>
public sealed class E2EPausedException()
    : E2EException("对方的安全码已变化，确认后才能继续发送");

/// <summary>本会话的会话密钥尚未建立（种子还没收齐，或本端的登录密钥没拿到），消息已经进队列按序等种子到配齐。
/// 属于正常排队，不是故障：UI 应显示「消息在等安全密钥，会自动发出去」，不弹红色错误。</summary>
public sealed class E2EQueuedException(string message) : E2EException(message);

/// <summary>这条群消息的成员信任根尚未准备好。系统在等新成员端到端待命密钥，区分离线对象与服务异常。</summary>
public sealed class E2EMembersNotReadyException(IReadOnlyList<int> users, string message) : E2EException(message)
{
    /// <summary>
    /// These are the members the send is waiting on, so the UI can tell who is not ready yet.
    /// </summary>
    public IReadOnlyList<int> Users { get; } = users;
}

/// <summary>会话的安全状态（头部字段的解码结果）。</summary>
/// <param name="Mode">服务器认识的会话模式。</param>
/// <param name="ConversationId">宿主会话的真实编号；调用方不再从字符串 key 猜。</param>
/// <param name="Paused">对端安全码改变后暂停发送。</param>
/// <param name="Verified">对端安全码已由本地确认。</param>
public sealed record E2EChatStatus(
    E2EChatMode Mode,
    long ConversationId,
    bool Paused,
    bool Verified,
    string? Error = null,
    int GroupOwner = 0,
    int GroupMembers = 0,
    bool GroupActive = false,
    int OffBy = 0)
{
    /// <summary>
    /// A working encrypted chat, and one this device is still waiting to join, count as encrypted;
    /// no other mode does.
    /// </summary>
    public bool IsEncrypted => Mode is E2EChatMode.Encrypted or E2EChatMode.WaitingJoin;
}

/// <summary>上屏的 E2E 消息：宿主消息记录与解出的正文，供会话层与 UI 使用。</summary>
public sealed record E2EMessageView(E2EMessageRecord Record, E2EPayload Payload);

/// <summary>两人会话的安全码：数字、二维码内容、是否已验证，以及对端账号密钥。</summary>
public sealed record E2ESafetyNumber(
    string Digits,
    string Qr,
    bool Verified,
    string PeerAccountKey);

/// <summary>一台已配对设备的身份，供设置里的设备列表展示。</summary>
public sealed record E2EDeviceInfo(string DeviceId, string SigningKey, bool IsCurrent, long AddedAt)
{
    /// <summary>展示用：签名密钥前 8 位，四位一组；不足 8 位原样显示。</summary>
    public string Fingerprint => SigningKey.Length < 8
        ? SigningKey
        : $"{SigningKey[..4]} {SigningKey[4..8]}";
}
