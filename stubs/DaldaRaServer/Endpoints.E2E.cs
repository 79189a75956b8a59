// Stands in for the DaldaRa chat server (the app's backend, which can't be had here): the
// api/v1/e2e/* endpoints E2EService calls through IE2EServer — account logs, key packages,
// conversation state and events, signed appends with their 409 rules and msg_type 1200 placeholders,
// ciphertext blobs (PUT/GET) and device-link mailboxes — plus the im.e2e.event / im.e2e.log pushes.
using System.Text.Json.Nodes;

namespace DaldaRaServer;

record E2ELogGetReq(int UserId, long After);
record E2ELogAppendReq(List<JsonObject>? Entries);
record E2EDeviceReq(string? DeviceId);
record E2EUserReq(int UserId);
record E2ESignedReq(string? Payload, string? Signature);
record E2EPeerReq(int PeerId, string? DeviceId);
record E2EGroupReq(int GroupId);
record E2EEventsReq(long ConversationId, long After);
record E2EBlobInitReq(long ConversationId, long Size);
record E2EMailboxReq(string? MailboxId, string? Public, string? KemOutput, string? Ciphertext);

public sealed partial class Store
{
    const int E2EPage = 200;
    const int BlobPartSize = 4 * 1024 * 1024;

    static ApiError Conflict(string m) => new(409, m);

    static int After(long after) => (int)Math.Clamp(after, 0, int.MaxValue);

    /// <summary>Appends an event with the next seq and tells every participant.</summary>
    long AppendEvent(E2EConv c, JsonObject e)
    {
        var seq = c.Cursor + 1;
        e["seq"] = seq;
        c.Events.Add(e);
        foreach (var u in E2EParticipants(c)) Push(u, "im.e2e.event", new { ConversationId = c.Id, Seq = seq });
        return seq;
    }

    E2EMailbox MailboxOf(int uid, string? id) =>
        id != null && Mailboxes.TryGetValue(id, out var m) && m.Expires > Now && m.Owner == uid ? m : throw NotFound("绑定码已过期");

    /// <summary>start / commit: the roster must be exactly the participants' current devices.</summary>
    void CheckRoster(E2EConv c, List<E2EDevice> roster)
    {
        if (E2EParticipants(c).Any(u => DevicesOf(u).Count == 0))
            throw Conflict(c.Mode == 2 ? "有成员还没有可用的加密设备" : "对方还没有可用的加密设备");
        if (!ExpectedDevices(c).SetEquals(roster.Select(d => d.Key))) throw Conflict("设备列表已变化，请重新同步");
    }

    /// <summary>One signed conversation request under the append rules.</summary>
    object Append(int uid, E2ESignedReq r)
    {
        var (req, device) = OpenSigned(uid, r.Payload, r.Signature);
        var c = E2EConvFor(uid, LongOf(req["conversation_id"]));
        var requestId = req["request_id"]?.GetValue<string>() ?? "";
        if (requestId.Length == 0) throw Bad("缺少 request_id");
        if (c.Requests.TryGetValue(requestId, out var done)) return new { Seq = done };
        if (!E2EEnabled(c)) throw Conflict("端到端加密尚未开放");
        var kind = req["kind"]?.GetValue<string>() ?? "";
        var session = req["session_id"]?.GetValue<string>() ?? "";
        var inRoster = c.Roster.Any(d => d.Key == device.Key);
        var current = c.Active && session == c.SessionId && LongOf(req["epoch"]) == c.Epoch && inRoster;
        var roster = RosterOf(req["roster"]);
        switch (kind)
        {
            case "start":
                if (c.Mode == 2 && Groups[c.A].OwnerId != uid) throw Forbidden("只有群主可以开启端到端加密");
                if (c.Active && !inRoster || LongOf(req["cursor"]) != c.Cursor) throw Conflict("加密会话已变化，请重新同步");
                CheckRoster(c, roster);
                (c.Active, c.Off, c.OffBy, c.Epoch, c.SessionId, c.Roster) = (true, false, 0, 1, session, roster);
                break;
            case "commit":
                if (!current) throw Conflict("加密会话已变化，请重新同步");
                CheckRoster(c, roster);
                (c.Epoch, c.Roster) = (c.Epoch + 1, roster);
                break;
            case "message":
                if (!current || NeedsCommit(c)) throw Conflict("加密会话已变化，请重新同步");
                break;
            case "disable":
                if (c.Mode != 2) throw Bad("私聊请用 conversation/private/disable");
                if (Groups[c.A].OwnerId != uid) throw Forbidden("只有群主可以结束端到端加密");
                if (!current) throw Conflict("加密会话已变化，请重新同步");
                c.Active = false;
                break;
            default:
                throw Bad("不支持的请求类型");
        }
        var e = new JsonObject
        {
            ["kind"] = kind, ["user_id"] = uid, ["device_id"] = device.DeviceId, ["session_id"] = session,
        };
        foreach (var key in new[] { "welcome", "frame", "roster" })
            if (req[key] is { } value) e[key] = value.DeepClone();
        var seq = c.Cursor + 1;
        c.Requests[requestId] = seq;
        // The talk gets a placeholder record the clients fill from their local store.
        if (kind == "message")
            Post(c.Mode == 2 ? ConvOf(uid, 2, c.A) : ConvOf(uid, 1, c.A == uid ? c.B : c.A), uid, 1200,
                new JsonObject { ["conversation_id"] = c.Id, ["seq"] = seq }, uid, Messages.ContainsKey(requestId) ? null : requestId);
        AppendEvent(c, e);
        return new { Seq = seq };
    }

    internal void MapE2E(Api api)
    {
        // === Account logs ===
        api.Post<E2ELogGetReq>("e2e/log/get", (_, r) =>
        {
            UserOf(r.UserId);
            return new { Entries = LogOf(r.UserId).Skip(After(r.After)).Take(E2EPage).ToList() };
        });

        // Entries continue the caller's log in seq order; a replay of stored entries is accepted.
        api.Post<E2ELogAppendReq>("e2e/log/append", (uid, r) =>
        {
            var log = LogOf(uid);
            var added = new List<JsonObject>();
            foreach (var e in r.Entries ?? [])
            {
                if (LongOf(e["user"]) != uid) throw Forbidden("只能追加自己的设备日志");
                var seq = LongOf(e["seq"]);
                if (seq >= 1 && seq <= log.Count && added.Count == 0)
                {
                    if (log[(int)seq - 1].ToJsonString() != e.ToJsonString()) throw Conflict("设备日志已变化");
                    continue;
                }
                if (seq != log.Count + added.Count + 1) throw Conflict("设备日志已变化");
                added.Add(e);
            }
            log.AddRange(added);
            if (added.Count > 0) PushLog(uid);
            return Api.Empty;
        });

        // === Key packages ===
        api.Post<E2EDeviceReq>("e2e/key-packages/count", (uid, r) =>
        {
            var p = KeyPackages.GetValueOrDefault((uid, (r.DeviceId ?? "").ToLowerInvariant()));
            return new { Count = p?.OneTime.Count ?? 0, LastResort = p?.LastResort != null };
        });

        api.Post<E2ESignedReq>("e2e/key-packages/upload", (uid, r) =>
        {
            var (body, device) = OpenSigned(uid, r.Payload, r.Signature);
            if (!KeyPackages.TryGetValue((uid, device.DeviceId), out var p)) KeyPackages[(uid, device.DeviceId)] = p = new E2EPackages();
            foreach (var package in body["packages"] as JsonArray ?? [])
                if (package?.GetValue<string>() is { Length: > 0 } text) p.OneTime.Enqueue(text);
            if (body["last_resort"] is JsonValue lastResort) p.LastResort = lastResort.GetValue<string>();
            return Api.Empty;
        });

        // One package per current device: a one-time one while any is left, else the last-resort one.
        api.Post<E2EUserReq>("e2e/key-packages/claim", (_, r) =>
        {
            UserOf(r.UserId);
            var packages = new List<object>();
            foreach (var d in DevicesOf(r.UserId))
            {
                if (!KeyPackages.TryGetValue((r.UserId, d.DeviceId), out var p)) continue;
                if ((p.OneTime.Count > 0 ? p.OneTime.Dequeue() : p.LastResort) is { } package)
                    packages.Add(new { d.UserId, d.DeviceId, d.SigningKey, Package = package });
            }
            return new { Packages = packages };
        });

        // === Conversations ===
        api.Post<E2EPeerReq>("e2e/conversation/private", (uid, r) =>
        {
            UserOf(r.PeerId);
            return r.PeerId == uid
                ? new { Enabled = false, Conversation = new { Id = 0 } }
                : ConvWire(E2EConvOf(Key(uid, 1, r.PeerId)));
        });

        api.Post<E2EGroupReq>("e2e/conversation/group", (uid, r) => ConvWire(E2EConvOf(Key(uid, 2, r.GroupId))));

        api.Post<E2EEventsReq>("e2e/conversation/events", (uid, r) =>
            new { Events = E2EConvFor(uid, r.ConversationId).Events.Skip(After(r.After)).Take(E2EPage).ToList() });

        api.Post<E2ESignedReq>("e2e/conversation/append", Append);

        // Either side turns a private chat back to plain text; the stream records who did.
        api.Post<E2EPeerReq>("e2e/conversation/private/disable", (uid, r) =>
        {
            UserOf(r.PeerId);
            if (r.PeerId == uid) throw Bad("这个会话不能关闭端到端加密");
            var c = E2EConvOf(Key(uid, 1, r.PeerId));
            if (c.Active || !c.Off)
            {
                (c.Active, c.Off, c.OffBy) = (false, true, uid);
                AppendEvent(c, new JsonObject
                {
                    ["kind"] = "disable", ["user_id"] = uid, ["device_id"] = r.DeviceId ?? "", ["session_id"] = c.SessionId,
                });
            }
            return ConvWire(c);
        });

        // === Blobs: ciphertext only; conversation 0 holds history for the owner's other devices ===
        api.Post<E2EBlobInitReq>("e2e/blob/init", (uid, r) =>
        {
            if (r.ConversationId != 0) E2EConvFor(uid, r.ConversationId);
            if (r.Size < 0 || r.Size > Array.MaxLength) throw Bad("附件大小不正确");
            var id = E2EId();
            Blobs[id] = new E2EBlob { Owner = uid, ConversationId = r.ConversationId, Data = new byte[r.Size] };
            return new { BlobId = id, PartSize = BlobPartSize };
        });

        api.App.MapPut("/api/v1/e2e/blob/{id}", async (HttpContext ctx, string id) =>
        {
            using var body = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(body);
            var data = body.ToArray();
            var hasOffset = long.TryParse(ctx.Request.Query["offset"], out var offset);
            await api.Run(ctx, false, uid =>
            {
                var blob = Blobs.GetValueOrDefault(id) ?? throw NotFound("附件已过期");
                if (blob.Owner != uid) throw Forbidden("只能上传自己的附件");
                if (!hasOffset || offset < 0 || offset + data.Length > blob.Data.Length) throw Bad("分片位置不正确");
                data.CopyTo(blob.Data.AsSpan((int)offset));
                return Api.Empty;
            });
        });

        api.App.MapGet("/api/v1/e2e/blob/{id}", async (HttpContext ctx, string id) =>
        {
            byte[] data = [];
            ApiError? error = null;
            lock (Gate)
            {
                try
                {
                    var uid = Authenticate(ctx.Request.Headers.Authorization);
                    var blob = Blobs.GetValueOrDefault(id) ?? throw NotFound("附件已过期");
                    var allowed = blob.ConversationId == 0 ? blob.Owner == uid
                        : E2EParticipants(E2EConvById[blob.ConversationId]).Contains(uid);
                    data = allowed ? blob.Data : throw Forbidden("不能下载这个附件");
                }
                catch (ApiError e) { error = e; }
            }
            if (error != null)
            {
                await Api.Write(ctx, error.Status, new { Code = error.Status, error.Message });
                return;
            }
            ctx.Response.ContentType = "application/octet-stream";
            ctx.Response.ContentLength = data.Length;
            await ctx.Response.Body.WriteAsync(data);
        });

        // === Device-link mailboxes: between two devices of one account, for ten minutes ===
        api.Post<E2EMailboxReq>("e2e/link/create", (uid, r) =>
        {
            var id = E2EId();
            Mailboxes[id] = new E2EMailbox
            {
                Owner = uid, Public = r.Public is { Length: > 0 } key ? key : throw Bad("缺少公钥"), Expires = Now + MailboxLifetime,
            };
            return new { MailboxId = id };
        });

        api.Post<E2EMailboxReq>("e2e/link/public", (uid, r) => new { MailboxOf(uid, r.MailboxId).Public });

        api.Post<E2EMailboxReq>("e2e/link/deliver", (uid, r) =>
        {
            var m = MailboxOf(uid, r.MailboxId);
            if (string.IsNullOrEmpty(r.KemOutput) || string.IsNullOrEmpty(r.Ciphertext)) throw Bad("绑定数据不完整");
            (m.KemOutput, m.Ciphertext) = (r.KemOutput, r.Ciphertext);
            return Api.Empty;
        });

        api.Post<E2EMailboxReq>("e2e/link/poll", (uid, r) =>
        {
            var m = MailboxOf(uid, r.MailboxId);
            return m.Ciphertext == null ? new { Ready = false } : (object)new { Ready = true, m.KemOutput, m.Ciphertext };
        });
    }
}
