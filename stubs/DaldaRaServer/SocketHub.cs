// Stands in for the DaldaRa chat server (the app's backend, which can't be had here): the
// WebSocket at /wss/default.io — bearer handshake, {event, payload} frames, ping/pong, typing.
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;

namespace DaldaRaServer;

static class SocketHub
{
    const int PingInterval = 30;   // seconds, announced in the connect frame

    /// <summary>One open socket; Out is drained by its send loop so pushes never block the store.</summary>
    internal sealed class Conn(int uid, string token)
    {
        public readonly int Uid = uid;
        public readonly string Token = token;
        public readonly Channel<byte[]> Out = Channel.CreateUnbounded<byte[]>();
        public readonly CancellationTokenSource Closing = new();
    }

    public static void Map(WebApplication app, Store store) => app.Map("/wss/default.io", async (HttpContext ctx) =>
    {
        if (!ctx.WebSockets.IsWebSocketRequest)
        {
            ctx.Response.StatusCode = 400;
            return;
        }
        var header = ctx.Request.Headers.Authorization.ToString();
        int? uid;
        lock (store.Gate) uid = store.TokenUser(header);
        if (uid == null)
        {
            // Refused before the 101, so the client refreshes its token.
            await Api.Write(ctx, 401, new { Code = 401, Message = "登录已失效，请重新登录" });
            return;
        }
        // Registered before the 101 (pushes wait in the queue, after the connect frame), so
        // presence and messages are live once the client sees the handshake succeed.
        var conn = new Conn(uid.Value, Store.BearerToken(header));
        conn.Out.Writer.TryWrite(JsonSerializer.SerializeToUtf8Bytes(new { Event = "connect", Payload = new { PingInterval } }, ChatServer.Json));
        lock (store.Gate) store.Connect(conn);
        using var life = CancellationTokenSource.CreateLinkedTokenSource(conn.Closing.Token, store.Stopping.Token, ctx.RequestAborted);
        WebSocket? ws = null;
        Task sender = Task.CompletedTask;
        try
        {
            ws = await ctx.WebSockets.AcceptWebSocketAsync();
            sender = SendLoop(ws, conn, life.Token);
            await ReceiveLoop(ws, conn, store, life.Token);
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException) { }
        finally
        {
            lock (store.Gate) store.Disconnect(conn);
            conn.Out.Writer.TryComplete();
            await life.CancelAsync();
            try { await sender; } catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
            if (ws?.State == WebSocketState.Open)
                try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); }
                catch (WebSocketException) { }
            ws?.Dispose();
        }
    });

    static async Task SendLoop(WebSocket ws, Conn conn, CancellationToken ct)
    {
        await foreach (var frame in conn.Out.Reader.ReadAllAsync(ct))
            await ws.SendAsync(frame, WebSocketMessageType.Text, true, ct);
    }

    /// <summary>Answers pings, forwards typing; a socket silent for three ping intervals is dropped.</summary>
    static async Task ReceiveLoop(WebSocket ws, Conn conn, Store store, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (ws.State == WebSocketState.Open)
        {
            using var silence = CancellationTokenSource.CreateLinkedTokenSource(ct);
            silence.CancelAfter(TimeSpan.FromSeconds(PingInterval * 3));
            message.SetLength(0);
            ValueWebSocketReceiveResult result;
            do
            {
                result = await ws.ReceiveAsync(buffer.AsMemory(), silence.Token);
                if (result.MessageType == WebSocketMessageType.Close) return;
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            Handle(message.ToArray(), conn, store);
        }
    }

    static void Handle(byte[] frame, Conn conn, Store store)
    {
        try
        {
            using var doc = JsonDocument.Parse(frame);
            var root = doc.RootElement;
            var evt = root.TryGetProperty("event", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
            if (evt == "ping")
                conn.Out.Writer.TryWrite("{\"event\":\"pong\"}"u8.ToArray());
            else if (evt == "im.message.keyboard"
                && (root.TryGetProperty("payload", out var p) || root.TryGetProperty("data", out p))
                && p.ValueKind == JsonValueKind.Object && p.TryGetProperty("to_from_id", out var to)
                && int.TryParse(to.ToString(), out var peer))
                lock (store.Gate) store.Typing(conn.Uid, peer);
        }
        catch (JsonException) { }   // unparseable frames only count as liveness
    }
}
