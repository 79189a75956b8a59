/*
 * Members have no explicit values, so Plain is 0 and is the default for an uninitialised value.
 */
namespace VelbeTor.Desktop.Services.E2E;

/// <summary>
/// 会话的端到端加密状态。
/// </summary>
public enum E2EChatMode
{
    Plain,
    PeerNotUpgraded,
    Encrypted,
    WaitingJoin,
    NeedsLink,
    LogError,
    Off,
}
