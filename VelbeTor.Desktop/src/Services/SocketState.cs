namespace VelbeTor.Desktop.Services;

/// <summary>
/// WebSocket 连接状态。
/// </summary>
public enum SocketState
{
    /// <summary>
    /// Disconnected is first (value 0), so an unset SocketState reads Disconnected.
    /// </summary>
    Disconnected,
    Connecting,
    Connected,
}
