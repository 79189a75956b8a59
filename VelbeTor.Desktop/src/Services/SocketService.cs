/*
 * Keeps one WebSocket connection to the server open in the background. Start runs RunAsync, which
 * fetches a fresh token for each attempt, connects with a bearer header and a certificate check,
 * and runs ReceiveLoopAsync until the socket closes, fails or is cancelled, then waits a backoff
 * delay and tries again. ReceiveLoopAsync rebuilds fragmented messages, parses each into an event
 * name and JSON payload, handles connect and ping frames itself, and passes the rest to Dispatch,
 * which raises typed events through the dispatch callback. A heartbeat task sends pings and aborts
 * silent sockets, and every write goes through SendRawAsync under one lock. StopAsync cancels,
 * waits for the loop and sets the state to Disconnected.
 */
using System;
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;
using VelbeTor.Desktop.Models;
using VelbeTor.Desktop.Services.E2E;

namespace VelbeTor.Desktop.Services;

/// <summary>Real-time socket over WSS (/wss/default.io): bearer token handshake, ping/pong heartbeat, reconnect with backoff.</summary>
public sealed class SocketService : IAsyncDisposable
{
    /// <summary>
    /// Indexed by the count of consecutive failed attempts; once that count passes the last entry,
    /// the 10 second delay repeats.
    /// </summary>
    private static readonly TimeSpan[] s_backoff =
    {
        TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3),
        TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10),
    };
    private static readonly TimeSpan s_defaultPing = TimeSpan.FromSeconds(30);

    private readonly Uri _baseUri;
    private readonly Func<CancellationToken, Task<string?>> _token; // re-read before every connect
    /// <summary>
    /// Receives the rejected token after a 401 handshake; null when the plain constructors are
    /// used.
    /// </summary>
    private readonly Func<string, CancellationToken, Task>? _rejected;
    private readonly Action<Action> _dispatch; // socket thread → UI thread

    /// <summary>
    /// A one-slot lock, so pings, pong replies and outgoing frames never overlap, because
    /// ClientWebSocket allows only one send in progress at a time.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    private CancellationTokenSource? _cts;
    private Task? _loop;
    /// <summary>
    /// The live socket for SendFrameAsync and StopAsync; null between attempts.
    /// </summary>
    private ClientWebSocket? _socket;
    private SocketState _state;

    public SocketService(ApiClient api, Action<Action>? dispatch = null)
        : this(api.BaseUri, api.GetAccessTokenAsync, dispatch,
            (token, ct) => api.RecoverRejectedTokenAsync(token, ct)) { }

    /// <summary>
    /// A synchronous token getter with no rejection handler, so a 401 just leads to the normal
    /// backoff.
    /// </summary>
    public SocketService(Uri baseUri, Func<string?> token, Action<Action>? dispatch = null)
        : this(baseUri, _ => Task.FromResult(token()), dispatch, null) { }

    public SocketService(Uri baseUri, Func<CancellationToken, Task<string?>> token, Action<Action>? dispatch = null,
        Func<string, CancellationToken, Task>? rejected = null)
    {
        _baseUri = baseUri;
        _token = token;
        _rejected = rejected;
        // Without a dispatcher, event handlers run inline on the receive thread.
        _dispatch = dispatch ?? (a => a());
    }

    public SocketState State
    {
        get => _state;
        private set
        {
            // Assigning the current value raises nothing, so StateChanged fires only on real
            // transitions.
            if (_state == value) return;
            _state = value;
            Raise(StateChanged, value);
        }
    }

    public event Action<SocketState>? StateChanged;
    public event Action<WsImMessagePayload>? Message;
    public event Action<WsRevokePayload>? Revoked;
    public event Action<MessageEdit>? Edited;
    public event Action? SyncRequested;
    public event Action? VoiceCallChanged;
    public event Action<WsKeyboardPayload>? Keyboard;
    public event Action<WsContactStatusPayload>? ContactStatus;
    public event Action? ContactApply;
    public event Action? GroupApply;
    public event Action<WsE2EEventPayload>? E2EEvent;
    public event Action<WsE2ELogPayload>? E2ELog;

    // Diagnostics: last connect exception's own + inner message.
    public string? LastError { get; private set; }

    // Raw frames (event name, JSON text) as they arrive.
    public event Action<string, string>? FrameReceived;

    /// <summary>
    /// Example: attempt 0 gives 1s, attempt 2 gives 3s, attempt 7 clamps to index 4 and gives 10s;
    /// negative values clamp to 0.
    /// </summary>
    public static TimeSpan BackoffDelay(int attempt)
        => s_backoff[Math.Clamp(attempt, 0, s_backoff.Length - 1)];

    /// <summary>wss://host/wss/default.io</summary>
    public Uri BuildUri()
    {
        return new UriBuilder(new Uri(_baseUri, "wss/default.io"))
        {
            Scheme = _baseUri.Scheme == "http" ? "ws" : "wss",
            Query = ""
        }.Uri;
    }

    /// <summary>Access Token in <b>Authorization header</b>.</summary>
    internal static void ConfigureHandshake(ClientWebSocketOptions options, string token)
    {
        options.SetRequestHeader("User-Agent", "DaldaRa-Windows/" + AppInfo.Version);
        options.SetRequestHeader("Authorization", "Bearer " + token);
        options.CollectHttpResponseDetails = true; // HttpStatusCode readable on pre-101 handshake rejection
    }

    public void Start()
    {
        if (_loop is { IsCompleted: false }) return; // second call is no-op
        // Each start gets a new token source, and the loop runs on the thread pool.
        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => RunAsync(_cts.Token));
    }

    public async Task StopAsync()
    {
        if (_cts is null) return;
        await _cts.CancelAsync().ConfigureAwait(false);
        _socket?.Abort(); // cancel any connect/receive in flight
        if (_loop is not null)
        {
            // Waiting for the loop lets its finally blocks return the buffer and stop the
            // heartbeat before the token source is disposed.
            try { await _loop.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        _cts.Dispose();
        _cts = null;
        _loop = null;
        // Needed because the loop can exit by cancellation while the state still reads Connected.
        State = SocketState.Disconnected;
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        _sendLock.Dispose();
    }

    /// <summary>
    /// Dropped silently when no socket is open.
    /// </summary>
    public Task SendKeyboardAsync(int toFromId) => SendFrameAsync(new WsOutFrame
    {
        Event = "im.message.keyboard",
        Payload = new WsKeyboardOut { ToFromId = toFromId },
    });

    private async Task RunAsync(CancellationToken ct)
    {
        // Counts consecutive failures; it is reset after each successful handshake, so a dropped
        // long session waits only 1s.
        int attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            string? token;
            try
            {
                token = await _token(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            // A missing token ends the loop for good; only another Start reconnects.
            if (string.IsNullOrEmpty(token)) { State = SocketState.Disconnected; return; }

            State = SocketState.Connecting;

            // A new socket for every attempt, because a ClientWebSocket cannot connect twice; it
            // is disposed when the iteration ends.
            using var socket = new ClientWebSocket();
            ConfigureHandshake(socket.Options, token);
            socket.Options.RemoteCertificateValidationCallback = CertificatePinning.ForHost(_baseUri.Host);
            // Published so StopAsync can abort it and SendFrameAsync can write to it.
            _socket = socket;
            try
            {
                await socket.ConnectAsync(BuildUri(), ct).ConfigureAwait(false);
                attempt = 0;
                State = SocketState.Connected;
                await ReceiveLoopAsync(socket, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex) when (ex is WebSocketException or IOException or OperationCanceledException or HttpRequestException)
            {
                // LastError = "class: message <- inner message" (token values are never included).
                LastError = ex.GetType().Name + ": " + ex.Message + (ex.InnerException is { } inner ? " <- " + inner.Message : "");
            }
            finally
            {
                _socket = null;
            }

            // A handshake rejected as unauthorized asks for a token refresh before the next attempt.
            if (socket.HttpStatusCode == HttpStatusCode.Unauthorized && _rejected is not null)
            {
                // A failed refresh is only logged, and the retry still goes ahead after the
                // backoff.
                try
                {
                    await _rejected(token, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    AppLog.Error("socket token refresh", ex);
                }
            }

            // Reached after every ended connection, including a normal server close.
            State = SocketState.Disconnected;
            try
            {
                // The delay uses the current count, which is then increased for the next failure.
                await Task.Delay(BackoffDelay(attempt++), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken ct)
    {
        TimeSpan pingInterval = s_defaultPing;
        // Shared with the heartbeat closure and updated after each complete message.
        DateTime lastReceived = DateTime.UtcNow;
        // Linked to ct, so Stop ends the heartbeat, while cancelling it here ends the heartbeat
        // when receiving stops.
        using var heartbeatCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // Sends pings and aborts the socket when nothing has arrived for three intervals.
        Task heartbeat = Task.Run(async () =>
        {
            while (!heartbeatCts.IsCancellationRequested)
            {
                await Task.Delay(pingInterval, heartbeatCts.Token).ConfigureAwait(false);
                // Example: with a 28s interval and nothing received for over 84s, the abort makes
                // the pending ReceiveAsync throw and ends the attempt.
                if (DateTime.UtcNow - lastReceived > pingInterval * 3)
                {
                    socket.Abort();
                    return;
                }
                // Pings use the same lock as all other sends.
                await SendRawAsync(socket, "{\"event\":\"ping\"}"u8.ToArray(), heartbeatCts.Token).ConfigureAwait(false);
            }
        }, heartbeatCts.Token);

        // One 16 KB pooled buffer takes every fragment and is returned in the finally block.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(16 * 1024);
        try
        {
            using var message = new MemoryStream();
            while (socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                message.SetLength(0);
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                    // A close frame ends the loop without a close reply; RunAsync then backs off
                    // and reconnects.
                    if (result.MessageType == WebSocketMessageType.Close)
                        return;
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                lastReceived = DateTime.UtcNow;
                // GetBuffer avoids a copy; the segment is valid only until the next SetLength, and
                // the string and parsed frame below are built before that.
                var data = new ArraySegment<byte>(message.GetBuffer(), 0, (int)message.Length);
                WsFrame? frame = ParseFrame(data);
                // Fires for every message, even one that fails to parse (event ""), and is raised
                // on this thread, not through _dispatch.
                FrameReceived?.Invoke(frame?.Event ?? "", Encoding.UTF8.GetString(data));
                if (frame is null)
                    continue;

                if (frame.Event == "connect" && TryPayload(frame, ApiJson.Default.WsConnectPayload, out WsConnectPayload? connect))
                {
                    // The closure reads pingInterval, so the heartbeat uses the new value from its
                    // next delay.
                    pingInterval = WsConnectPayload.ToTimeSpan(connect.PingInterval, s_defaultPing);
                    // Example: a 30s server interval becomes 28s, so pings arrive ahead of the
                    // server's deadline; 5s or less is used unchanged.
                    if (pingInterval > TimeSpan.FromSeconds(5))
                        pingInterval -= TimeSpan.FromSeconds(2);
                }
                else if (frame.Event == "ping")
                {
                    // A server ping is answered at once, under the send lock.
                    await SendRawAsync(socket, "{\"event\":\"pong\"}"u8.ToArray(), ct).ConfigureAwait(false);
                }
                else
                {
                    Dispatch(frame);
                }
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
            // Errors the heartbeat ends with are ignored in the catch below.
            await heartbeatCts.CancelAsync().ConfigureAwait(false);
            try
            {
                await heartbeat.ConfigureAwait(false);
            }
            catch (Exception e) when (e is OperationCanceledException or WebSocketException or ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Returns null for invalid JSON and for a frame whose event is missing or empty.
    /// </summary>
    internal static WsFrame? ParseFrame(ReadOnlySpan<byte> json)
    {
        try
        {
            WsFrame? frame = JsonSerializer.Deserialize(json, ApiJson.Default.WsFrame);
            return string.IsNullOrEmpty(frame?.Event) ? null : frame;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// False unless the payload is a JSON object that deserializes to a non-null value; arrays,
    /// strings or a missing payload all fail.
    /// </summary>
    internal static bool TryPayload<T>(WsFrame frame, JsonTypeInfo<T> info, [MaybeNullWhen(false)] out T value)
    {
        value = default;
        if (frame.Payload.ValueKind != JsonValueKind.Object)
            return false;
        try
        {
            T? payload = JsonSerializer.Deserialize(frame.Payload, info);
            if (payload is null)
                return false;
            value = payload;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private void Dispatch(WsFrame frame)
    {
        // Unknown event names are ignored, and a known event with a bad payload is dropped without
        // notice.
        switch (frame.Event)
        {
            case "im.message":
                if (TryPayload(frame, ApiJson.Default.WsImMessagePayload, out var message))
                    Raise(Message, message);
                break;
            case "im.message.revoke":
                if (TryPayload(frame, ApiJson.Default.WsRevokePayload, out var revoke))
                    Raise(Revoked, revoke);
                break;
            case "im.message.edit":
                if (TryPayload(frame, ApiJson.Default.MessageEdit, out var edit))
                    Raise(Edited, edit);
                break;
            case "im.message.sync":
                RaiseSimple(SyncRequested);
                break;
            case "im.voice.call":
                RaiseSimple(VoiceCallChanged);
                break;
            case "im.message.keyboard":
                if (TryPayload(frame, ApiJson.Default.WsKeyboardPayload, out var keyboard))
                    Raise(Keyboard, keyboard);
                break;
            case "im.contact.status":
                if (TryPayload(frame, ApiJson.Default.WsContactStatusPayload, out var status))
                    Raise(ContactStatus, status);
                break;
            case "im.contact.apply":
                RaiseSimple(ContactApply);
                break;
            case "im.group.apply":
                RaiseSimple(GroupApply);
                break;
            case "im.e2e.event":
                if (TryPayload(frame, E2EJson.Default.WsE2EEventPayload, out var e2eEvent))
                    Raise(E2EEvent, e2eEvent);
                break;
            case "im.e2e.log":
                if (TryPayload(frame, E2EJson.Default.WsE2ELogPayload, out var e2eLog))
                    Raise(E2ELog, e2eLog);
                break;
        }
    }

    /// <summary>
    /// The handler is captured when the event is raised, so later subscription changes do not
    /// affect queued calls.
    /// </summary>
    private void Raise<T>(Action<T>? handler, T value)
    {
        if (handler is not null)
            _dispatch(() => handler(value));
    }

    private void RaiseSimple(Action? handler)
    {
        if (handler is not null)
            _dispatch(handler);
    }

    private Task SendFrameAsync(WsOutFrame frame)
    {
        // A local copy, because RunAsync may set _socket to null at the same moment.
        ClientWebSocket? socket = _socket;
        if (socket is null || socket.State != WebSocketState.Open)
            return Task.CompletedTask;
        // CancellationToken.None: the frame waits for the lock without any way to cancel.
        return SendRawAsync(socket, JsonSerializer.SerializeToUtf8Bytes(frame, ApiJson.Default.WsOutFrame), CancellationToken.None);
    }

    private async Task SendRawAsync(ClientWebSocket socket, byte[] data, CancellationToken ct)
    {
        // The wait can be cancelled, so a stopped heartbeat does not stay blocked here.
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The state is checked again inside the lock, because the socket may close while
            // waiting for it.
            if (socket.State == WebSocketState.Open)
                await socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException)
        {
        }
        finally
        {
            _sendLock.Release();
        }
    }
}
