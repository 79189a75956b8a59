namespace BeltaRen.Internal;

/// <summary>Forwards to the host-supplied log sink; never writes anywhere itself.</summary>
internal sealed class Logger
{
    private readonly Action<BeltaRenLogLevel, string>? _sink;

    public Logger(Action<BeltaRenLogLevel, string>? sink) => _sink = sink;

    public void Debug(string message) => Write(BeltaRenLogLevel.Debug, message);

    public void Info(string message) => Write(BeltaRenLogLevel.Information, message);

    public void Warning(string message) => Write(BeltaRenLogLevel.Warning, message);

    public void Error(string message) => Write(BeltaRenLogLevel.Error, message);

    /// <summary>
    /// Without a sink, messages are dropped. Sink exceptions are swallowed, so logging never
    /// changes the outcome of an SDK call.
    /// </summary>
    private void Write(BeltaRenLogLevel level, string message)
    {
        if (_sink is null)
        {
            return;
        }

        try
        {
            _sink(level, message);
        }
        catch
        {
            // A logging sink must never break the SDK.
        }
    }
}
