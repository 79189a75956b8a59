namespace VelbeTor.Desktop.Services.E2E;

/// <summary>
/// 本机端到端加密设备状态。
/// </summary>
public enum E2EDeviceState
{
    /// <summary>
    /// Starting is 0, the default; NeedsLink here is 2, not E2EChatMode's 4.
    /// </summary>
    Starting,
    Ready,
    NeedsLink,
    Unavailable,
    Error,
    /// <summary>
    /// Other names used for the initial state (Starting): E2EService says Off, the chat view
    /// Preparing.
    /// </summary>
    Off = Starting,
    Preparing = Starting,
}
