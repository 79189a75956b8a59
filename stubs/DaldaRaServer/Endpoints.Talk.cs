// Stands in for the DaldaRa chat server (the app's backend, which can't be had here): the
// conversation list, messages (history, send, revoke, edit, delete), search, context, the sync log
// and favorites.
using System.Globalization;
using System.Text.Json.Nodes;

namespace DaldaRaServer;

record TalkReq(int TalkMode, int ToFromId, int Action = 0);
record RecordsReq(int TalkMode, int ToFromId, long Cursor, string? CursorToken, int Limit);
record SendReq(int TalkMode, int ToFromId, JsonObject? Body, string? QuoteId, string? ClientRequestId, string? MsgId);
record MsgReq(int TalkMode, int ToFromId, string? MsgId, string? Content);
record DeleteReq(int TalkMode, int ToFromId, List<string>? MsgIds);
record SearchReq(int TalkMode, int ToFromId, string? Query, string? CursorToken);
record SyncReq(string? Cursor);
record FavoriteQuery(string? Query, string? Cursor);

public sealed partial class Store
{
    readonly Dictionary<int, List<(Message Msg, DateTimeOffset At)>> Favorites = [];

    /// <summary>The caller's visible messages of a conversation, newest first.</summary>
    static IEnumerable<Message> Seen(Conversation? c, int uid)
    {
        if (c == null) yield break;
        for (int i = c.Messages.Count - 1; i >= 0; i--)
            if (!c.Messages[i].DeletedBy.Contains(uid)) yield return c.Messages[i];
    }

    static long SeqToken(string? token, long fallback) =>
        token is { } t && t.StartsWith("seq:", StringComparison.Ordinal) && long.TryParse(t[4..], out var v) ? v : fallback;

    Session? FindSession(int uid, int mode, int peer) =>
        Sessions.TryGetValue(uid, out var all) ? all.GetValueOrDefault((mode, peer)) : null;

    object EditOf(Message m, int viewer) => new
    {
        TalkMode = m.Conv.Mode, ToFromId = PeerOf(m.Conv, viewer), MsgId = m.Id, Content = Str(m, "content"), m.EditRevision,
    };

    string ConvName(int uid, Conversation c) => c.Mode == 2
        ? Groups.GetValueOrDefault(c.A)?.Name ?? ""
        : RemarkOf(uid, PeerOf(c, uid)) is { Length: > 0 } remark ? remark : Users[PeerOf(c, uid)].Nickname;

    internal void MapTalk(Api api)
    {
        // === Sessions ===
        api.Post<object>("talk/session-list", (uid, _) => new
        {
            Items = (Sessions.GetValueOrDefault(uid)?.Values ?? Enumerable.Empty<Session>())
                .Where(s => !s.Hidden).OrderByDescending(s => s.IsTop).ThenByDescending(s => s.UpdatedAt)
                .Select(s => SessionItem(uid, s)).ToList(),
        });

        api.Post<TalkReq>("talk/session-create", (uid, r) =>
        {
            Key(uid, r.TalkMode, r.ToFromId);
            var s = FindSession(uid, r.TalkMode, r.ToFromId);
            if (s == null && r.TalkMode == 1 && r.ToFromId != uid && !IsFriend(uid, r.ToFromId))
                throw Forbidden("对方还不是你的好友");
            s ??= SessionOf(uid, r.TalkMode, r.ToFromId);
            s.Hidden = false;
            return SessionItem(uid, s);
        });

        api.Post<TalkReq>("talk/session-clear-unread-num", (uid, r) =>
        {
            if (FindSession(uid, r.TalkMode, r.ToFromId) is { } s) s.Unread = 0;
            return Api.Empty;
        });

        api.Post<TalkReq>("talk/session-delete", (uid, r) =>
        {
            if (FindSession(uid, r.TalkMode, r.ToFromId) is { } s) (s.Hidden, s.Unread) = (true, 0);
            return Api.Empty;
        });

        api.Post<TalkReq>("talk/session-top", (uid, r) =>
        {
            var s = FindSession(uid, r.TalkMode, r.ToFromId) ?? throw NotFound("会话不存在");
            s.IsTop = r.Action switch { 1 => 1, 2 => 0, _ => throw Bad("action 无效") };
            return Api.Empty;
        });

        api.Post<TalkReq>("talk/session-disturb", (uid, r) =>
        {
            var s = FindSession(uid, r.TalkMode, r.ToFromId) ?? throw NotFound("会话不存在");
            s.IsDisturb = r.Action switch { 1 => 1, 2 => 0, _ => throw Bad("action 无效") };
            return Api.Empty;
        });

        // === Messages ===
        api.Post<RecordsReq>("message/records", (uid, r) =>
        {
            var cursor = SeqToken(r.CursorToken, r.Cursor);
            int limit = r.Limit is > 0 and <= 200 ? r.Limit : 30;
            var page = Seen(FindConv(uid, r.TalkMode, r.ToFromId), uid).Where(m => cursor <= 0 || m.Seq < cursor).Take(limit + 1).ToList();
            bool more = page.Count > limit;
            if (more) page.RemoveAt(limit);
            long next = page.Count > 0 ? page[^1].Seq : cursor;
            return new
            {
                Items = page.Select(m => Record(m, uid)).ToList(), Cursor = next,
                CursorToken = "seq:" + next.ToString(CultureInfo.InvariantCulture), HasNextPage = more, HasMore = more,
            };
        });

        api.Post<SendReq>("message/send", (uid, r) =>
        {
            var request = r.ClientRequestId ?? "";
            if (request.Length > 0 && Sent.ContainsKey((uid, request))) return Api.Empty;   // a replay
            CheckCanSend(uid, r.TalkMode, r.ToFromId);
            // An end-to-end conversation takes no plain text; the app answers 409 with E2ERequired.
            if (E2EConvs.GetValueOrDefault(Key(uid, r.TalkMode, r.ToFromId)) is { Active: true, Off: false })
                throw new ApiError(409, "该会话已开启端到端加密");
            var c = ConvOf(uid, r.TalkMode, r.ToFromId);
            var body = r.Body ?? throw Bad("消息内容为空");
            Message m;
            if (body["content"] is { } content)
            {
                var text = content.ToString();
                if (string.IsNullOrWhiteSpace(text)) throw Bad("消息内容不能为空");
                var extra = new JsonObject { ["content"] = Escape(text), ["edit_revision"] = 0 };
                if (body["mentions"] is JsonArray mentions) extra["mentions"] = mentions.DeepClone();
                // Text keeps the client's id, so its pending row matches the stored message.
                var id = !string.IsNullOrEmpty(r.MsgId) ? r.MsgId : request.Length > 0 ? request : null;
                if (id != null && Messages.ContainsKey(id)) throw new ApiError(409, "消息 ID 已被使用");
                m = Post(c, uid, 1, extra, uid, id, r.QuoteId);
            }
            else if (body["url"] is { } url && url.ToString().Length > 0)
            {
                m = Post(c, uid, 3, new JsonObject
                {
                    ["url"] = url.ToString(), ["width"] = LongOf(body["width"]), ["height"] = LongOf(body["height"]),
                    ["size"] = LongOf(body["size"]), ["name"] = body["name"]?.ToString() ?? Path.GetFileName(url.ToString()),
                }, uid, quoteId: r.QuoteId);
            }
            else if (body["upload_id"] is { } uploadId)
            {
                var file = TakeUpload(uid, uploadId.ToString());
                m = Post(c, uid, 6, new JsonObject { ["name"] = file.Name, ["size"] = file.Data.LongLength }, uid, quoteId: r.QuoteId, file: file);
            }
            else throw Bad("不支持的消息类型");
            if (request.Length > 0) Sent[(uid, request)] = m.Id;
            return Api.Empty;
        });

        api.Post<MsgReq>("message/revoke", (uid, r) =>
        {
            var m = Visible(uid, r.TalkMode, r.ToFromId, r.MsgId);
            if (m.FromId != uid) throw Forbidden("只能撤回自己发送的消息");
            if (m.Type >= 1000 && m.Type != 1200) throw Bad("系统消息不能撤回");
            if (m.Revoked) return Api.Empty;
            m.Revoked = true;
            foreach (var u in Participants(m.Conv))
            {
                Log(u, "revoke", m);
                Push(u, "im.message.revoke", new { TalkMode = m.Conv.Mode, FromId = uid, ToFromId = PeerOf(m.Conv, u), MsgId = m.Id });
            }
            return Api.Empty;
        });

        api.Post<MsgReq>("message/edit", (uid, r) =>
        {
            var m = Visible(uid, r.TalkMode, r.ToFromId, r.MsgId);
            if (m.FromId != uid) throw Forbidden("只能编辑自己发送的消息");
            if (m.Type != 1 || m.Revoked) throw Bad("该消息不能编辑");
            if (string.IsNullOrWhiteSpace(r.Content)) throw Bad("消息内容不能为空");
            m.Extra["content"] = Escape(r.Content);
            m.Extra["edit_revision"] = m.EditRevision + 1;
            foreach (var u in Participants(m.Conv))
            {
                Log(u, "edit", m);
                Push(u, "im.message.edit", EditOf(m, u));
            }
            return EditOf(m, uid);
        });

        // "仅为我删除": hidden for the caller only; the caller's other devices resync.
        api.Post<DeleteReq>("message/delete", (uid, r) =>
        {
            var c = FindConv(uid, r.TalkMode, r.ToFromId);
            bool any = false;
            foreach (var id in r.MsgIds ?? [])
                if (c != null && Messages.TryGetValue(id, out var m) && m.Conv == c && m.DeletedBy.Add(uid))
                {
                    Log(uid, "delete", m);
                    any = true;
                }
            if (any) Push(uid, "im.message.sync", Api.Empty);
            return Api.Empty;
        });

        // === Search, context, sync ===
        api.Post<SearchReq>("message/search", (uid, r) =>
        {
            var query = (r.Query ?? "").Trim();
            var before = SeqToken(r.CursorToken, long.MaxValue);
            var hits = query.Length == 0 ? new List<Message>() : Seen(FindConv(uid, r.TalkMode, r.ToFromId), uid)
                .Where(m => m.Seq < before && m.Type == 1 && !m.Revoked && Unescape(Str(m, "content")).Contains(query, StringComparison.CurrentCultureIgnoreCase))
                .Take(31).ToList();
            bool more = hits.Count > 30;
            if (more) hits.RemoveAt(30);
            return new { Items = hits.Select(m => Record(m, uid)).ToList(), CursorToken = more ? "seq:" + hits[^1].Seq : "" };
        });

        api.Post<MsgReq>("message/context", (uid, r) =>
        {
            Message m;
            try { m = Visible(uid, r.TalkMode, r.ToFromId, r.MsgId); }
            catch (ApiError e) when (e.Status == 404) { throw NotFound("原消息不可用"); }
            var list = Seen(m.Conv, uid).Reverse().ToList();
            int at = list.IndexOf(m), from = Math.Max(0, at - 15);
            return new { Items = list.Skip(from).Take(at - from + 16).Select(x => Record(x, uid)).ToList() };
        });

        api.Post<SyncReq>("message/sync", (uid, r) =>
        {
            var log = Logs.GetValueOrDefault(uid) ?? new SyncLog();
            int head = log.Base + log.Events.Count;
            var headText = head.ToString(CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(r.Cursor))
                return new { Items = new List<object>(), Cursor = headText, NextCursor = headText, HasMore = false, Reset = false };
            if (!int.TryParse(r.Cursor, out var at) || at < log.Base || at > head)
                return new { Items = new List<object>(), Cursor = headText, NextCursor = headText, HasMore = false, Reset = true };
            var events = log.Events.Skip(at - log.Base).Take(200).ToList();
            var next = (at + events.Count).ToString(CultureInfo.InvariantCulture);
            return new
            {
                Items = events.Select(e => new
                {
                    e.Kind, TalkMode = e.Msg.Conv.Mode, ToFromId = PeerOf(e.Msg.Conv, uid), MsgId = e.Msg.Id,
                    Record = e.Kind is "new" or "edit" ? Record(e.Msg, uid) : null,
                }).ToList(),
                Cursor = next, NextCursor = next, HasMore = at + events.Count < head, Reset = false,
            };
        });

        // === Favorites ===
        api.Post<FavoriteQuery>("message/favorites/list", (uid, r) =>
        {
            var query = (r.Query ?? "").Trim();
            var items = (Favorites.GetValueOrDefault(uid) ?? []).AsEnumerable().Reverse().Select(f => new
            {
                TalkMode = f.Msg.Conv.Mode, ToFromId = PeerOf(f.Msg.Conv, uid), MsgId = f.Msg.Id,
                Conversation = ConvName(uid, f.Msg.Conv), Sender = Users.GetValueOrDefault(f.Msg.FromId)?.Nickname ?? "",
                SavedAt = Time(f.At), Preview = OneLine(Preview(f.Msg), 200),
                Available = !f.Msg.Revoked && !f.Msg.DeletedBy.Contains(uid),
            }).Where(f => query.Length == 0 || f.Preview.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || f.Conversation.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || f.Sender.Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToList();
            int offset = int.TryParse(r.Cursor, out var o) && o > 0 ? o : 0;
            var page = items.Skip(offset).Take(20).ToList();
            return new { Items = page, Cursor = offset + page.Count < items.Count ? (offset + page.Count).ToString(CultureInfo.InvariantCulture) : "" };
        });

        api.Post<MsgReq>("message/favorites/save", (uid, r) =>
        {
            var m = Visible(uid, r.TalkMode, r.ToFromId, r.MsgId);
            if (m.Type is < 1 or > 13 || m.FromId <= 0 || m.Revoked) throw Bad("该消息不能收藏");
            if (!Favorites.TryGetValue(uid, out var list)) Favorites[uid] = list = [];
            if (!list.Any(f => f.Msg == m)) list.Add((m, Now));
            return Api.Empty;
        });

        api.Post<MsgReq>("message/favorites/remove", (uid, r) =>
        {
            Favorites.GetValueOrDefault(uid)?.RemoveAll(f => f.Msg.Id == r.MsgId);
            return Api.Empty;
        });
    }
}
