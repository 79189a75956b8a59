// Stands in for the DaldaRa chat server (the app's backend, which can't be had here): the in-memory
// store of users, tokens, friendships, groups, conversations, sessions and the per-user sync log.
// Everything is guarded by one lock (Gate); pushes are queued to the WebSocket connections.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DaldaRaServer;

sealed class User
{
    public int Id;
    public string Mobile = "", Nickname = "", Avatar = "", Motto = "", Birthday = "";
    public int Gender;
    public byte[] Salt = [], Hash = [];
}

/// <summary>Salted PBKDF2-SHA256 password hashes, for the chat users and the Moon users alike.</summary>
static class PasswordHash
{
    public static (byte[] Salt, byte[] Hash) Of(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return (salt, Derive(password, salt));
    }

    public static bool Matches(string password, byte[] salt, byte[] hash) =>
        CryptographicOperations.FixedTimeEquals(Derive(password, salt), hash);

    static byte[] Derive(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
}

sealed class Token
{
    public int Uid;
    public DateTimeOffset Expires;
    public string Partner = "";        // the other half of the pair (access ↔ refresh)
    public DateTimeOffset? RotatedAt;  // refresh tokens only
}

sealed class Group
{
    public int Id, OwnerId;
    public string Name = "", Profile = "", Avatar = "";
    public List<int> Members = [];     // join order
}

/// <summary>One row of a user's conversation list; Peer is the user (private) or group id.</summary>
sealed class Session
{
    public int Id, Mode, Peer, IsTop, IsDisturb, Unread;
    public bool Hidden;
    public DateTimeOffset UpdatedAt;
}

/// <summary>Private: users A ≤ B; group: A is the group id.</summary>
sealed class Conversation
{
    public int Mode, A, B;
    public List<Message> Messages = [];   // never shrinks: Messages[i] has seq i + 1
}

sealed class Message
{
    public string Id = "";
    public long Seq;
    public Conversation Conv = null!;
    public int FromId, Type;
    public int EditRevision => Extra["edit_revision"]?.GetValue<int>() ?? 0;   // kept in Extra, as the wire carries it
    public DateTimeOffset SendTime;
    public JsonObject Extra = [];
    public string? QuoteId;
    public bool Revoked;
    public HashSet<int> DeletedBy = [];
    public StoredFile? File;
}

sealed record StoredFile(string Name, string ContentType, byte[] Data);

sealed class Apply
{
    public int Id, From, To, Status;   // 0 pending, 1 accepted, 2 declined
    public string Remark = "";
    public DateTimeOffset CreatedAt;
    public bool Seen;
}

/// <summary>Append-only per-user event log; Base is the absolute index of Events[0].</summary>
sealed class SyncLog
{
    public int Base;
    public List<(string Kind, Message Msg)> Events = [];
}

public sealed partial class Store
{
    public readonly Lock Gate = new();
    public readonly CancellationTokenSource Stopping = new();
    readonly RSA _rsa = RSA.Create();
    readonly int _accessTtl;
    const int RefreshTtl = 30 * 86_400;

    readonly Dictionary<int, User> Users = [];
    readonly Dictionary<string, Token> Access = [], Refresh = [];
    readonly Dictionary<int, Dictionary<int, string>> Friends = [];   // uid → friend → remark
    readonly HashSet<(int By, int Whom)> Blocks = [];
    readonly Dictionary<int, Group> Groups = [];
    readonly Dictionary<(int, int, int), Conversation> Convs = [];
    readonly Dictionary<string, Message> Messages = [];
    readonly Dictionary<int, Dictionary<(int, int), Session>> Sessions = [];
    readonly Dictionary<int, SyncLog> Logs = [];
    readonly Dictionary<(int, string), string> Sent = [];             // (uid, client_request_id) → msg id
    readonly List<Apply> Applies = [];
    readonly Dictionary<int, List<SocketHub.Conn>> Conns = [];
    int _nextUser = 1, _nextGroup = 10, _nextSession = 1, _nextApply = 1;

    public Store(string privateKeyPem, int accessTtl, bool voice)
    {
        _rsa.ImportFromPem(privateKeyPem);
        _accessTtl = accessTtl;
        VoiceEnabled = voice;
    }

    // === Helpers ===

    public static DateTimeOffset Now => DateTimeOffset.Now;
    public static string Time(DateTimeOffset t) => t.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
    static string NewId() => Guid.NewGuid().ToString("N");
    static string Escape(string s) => WebUtility.HtmlEncode(s);
    static string Unescape(string? s) => WebUtility.HtmlDecode(s ?? "");
    public static ApiError Bad(string m) => new(400, m);
    public static ApiError Forbidden(string m) => new(403, m);
    public static ApiError NotFound(string m) => new(404, m);

    static string OneLine(string text, int max = 80)
    {
        var line = text.ReplaceLineEndings(" ").Trim();
        return line.Length <= max ? line : line[..max] + "…";
    }

    User UserOf(int id) => Users.TryGetValue(id, out var u) ? u : throw NotFound("用户不存在");
    Group GroupOf(int id) => Groups.TryGetValue(id, out var g) ? g : throw NotFound("群聊不存在");
    Dictionary<int, string> FriendsOf(int uid) => Friends.TryGetValue(uid, out var f) ? f : Friends[uid] = [];
    bool IsFriend(int a, int b) => FriendsOf(a).ContainsKey(b);
    string RemarkOf(int uid, int other) => FriendsOf(uid).GetValueOrDefault(other) ?? "";
    bool Blocked(int a, int b) => Blocks.Contains((a, b)) || Blocks.Contains((b, a));
    bool IsOnline(int uid) => Conns.TryGetValue(uid, out var c) && c.Count > 0;

    // === Passwords and tokens ===

    /// <summary>base64(RSA-PKCS#1 v1.5(UTF-8 password)) → the password.</summary>
    string Decrypt(string? cipher)
    {
        try { return Encoding.UTF8.GetString(_rsa.Decrypt(Convert.FromBase64String(cipher ?? ""), RSAEncryptionPadding.Pkcs1)); }
        catch (Exception e) when (e is FormatException or CryptographicException) { throw Bad("密码解密失败，请更新客户端"); }
    }

    static void SetPassword(User u, string password) => (u.Salt, u.Hash) = PasswordHash.Of(password);

    static bool CheckPassword(User u, string password) => PasswordHash.Matches(password, u.Salt, u.Hash);

    static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    object IssueTokens(int uid)
    {
        string access = NewToken(), refresh = NewToken();
        Access[access] = new Token { Uid = uid, Expires = Now.AddSeconds(_accessTtl), Partner = refresh };
        Refresh[refresh] = new Token { Uid = uid, Expires = Now.AddSeconds(RefreshTtl), Partner = access };
        return new { Type = "Bearer", AccessToken = access, ExpiresIn = _accessTtl, RefreshToken = refresh, RefreshExpiresIn = RefreshTtl };
    }

    /// <summary>The token of "Bearer &lt;token&gt;"; empty for any other header.</summary>
    internal static string BearerToken(string? header) =>
        header is { } h && h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h[7..].Trim() : "";

    /// <summary>The user behind "Bearer &lt;token&gt;", or 401.</summary>
    public int Authenticate(string? header)
    {
        if (Access.TryGetValue(BearerToken(header), out var t) && t.Expires > Now) return t.Uid;
        throw new ApiError(401, "登录已失效，请重新登录");
    }

    // === Conversations ===

    /// <summary>The conversation the caller names with (talk_mode, to_from_id); checks that the
    /// caller belongs to it.</summary>
    (int, int, int) Key(int uid, int mode, int target)
    {
        if (mode == 1) { UserOf(target); return (1, Math.Min(uid, target), Math.Max(uid, target)); }
        if (mode != 2) throw Bad("talk_mode 无效");
        if (!GroupOf(target).Members.Contains(uid)) throw Forbidden("你不是该群成员");
        return (2, target, 0);
    }

    Conversation? FindConv(int uid, int mode, int target) => Convs.GetValueOrDefault(Key(uid, mode, target));

    Conversation ConvOf(int uid, int mode, int target)
    {
        var key = Key(uid, mode, target);
        return Convs.TryGetValue(key, out var c) ? c : Convs[key] = new Conversation { Mode = key.Item1, A = key.Item2, B = key.Item3 };
    }

    IEnumerable<int> Participants(Conversation c) =>
        c.Mode == 2 ? Groups.GetValueOrDefault(c.A)?.Members.ToArray() ?? [] : c.A == c.B ? [c.A] : [c.A, c.B];

    /// <summary>The conversation's peer as viewer sees it: the group id, or the other user of a private chat.</summary>
    static int PeerOf(Conversation c, int viewer) => c.Mode == 2 ? c.A : c.A == viewer ? c.B : c.A;

    /// <summary>A message of the named conversation that the caller still sees, or 404.</summary>
    Message Visible(int uid, int mode, int target, string? msgId)
    {
        var c = FindConv(uid, mode, target);
        if (c == null || msgId == null || !Messages.TryGetValue(msgId, out var m) || m.Conv != c || m.DeletedBy.Contains(uid))
            throw NotFound("消息不存在");
        return m;
    }

    /// <summary>Private sends need a friendship and no block either way; group sends membership
    /// (checked by Key).</summary>
    void CheckCanSend(int uid, int mode, int target)
    {
        if (mode != 1 || target == uid) return;
        UserOf(target);
        if (Blocks.Contains((uid, target))) throw Forbidden("你已将对方拉黑，无法发送消息");
        if (Blocks.Contains((target, uid))) throw Forbidden("对方已将你拉黑，无法发送消息");
        if (!IsFriend(uid, target)) throw Forbidden("对方还不是你的好友");
    }

    Session SessionOf(int uid, int mode, int peer)
    {
        if (!Sessions.TryGetValue(uid, out var all)) Sessions[uid] = all = [];
        if (!all.TryGetValue((mode, peer), out var s))
            all[(mode, peer)] = s = new Session { Id = _nextSession++, Mode = mode, Peer = peer, UpdatedAt = Now };
        return s;
    }

    /// <summary>Stores a message, bumps sessions and unread counts (all participants but actor),
    /// logs it and pushes im.message to every participant, the sender included.</summary>
    Message Post(Conversation c, int from, int type, JsonObject extra, int actor,
        string? id = null, string? quoteId = null, StoredFile? file = null, bool push = true)
    {
        var m = new Message
        {
            Id = id ?? NewId(), Seq = c.Messages.Count + 1, Conv = c, FromId = from, Type = type, Extra = extra,
            SendTime = Now, QuoteId = string.IsNullOrEmpty(quoteId) ? null : quoteId, File = file,
        };
        c.Messages.Add(m);
        Messages[m.Id] = m;
        foreach (var u in Participants(c))
        {
            var s = SessionOf(u, c.Mode, PeerOf(c, u));
            s.Hidden = false;
            s.UpdatedAt = m.SendTime;
            if (u != actor) s.Unread++;
            Log(u, "new", m);
            if (push) Push(u, "im.message", new { TalkMode = c.Mode, FromId = from, ToFromId = PeerOf(c, u), Body = Record(m, u) });
        }
        return m;
    }

    /// <summary>The MessageRecord wire shape as viewer sees it.</summary>
    object Record(Message m, int viewer)
    {
        var u = Users.GetValueOrDefault(m.FromId);
        return new
        {
            MsgId = m.Id, Sequence = m.Seq, SequenceToken = m.Seq.ToString(CultureInfo.InvariantCulture),
            MsgType = m.Type, FromId = m.FromId, Nickname = u?.Nickname ?? "", Avatar = u?.Avatar ?? "",
            IsRevoked = m.Revoked ? 1 : 0, SendTime = Time(m.SendTime), Extra = m.Extra, Quote = Quote(m, viewer),
        };
    }

    object? Quote(Message m, int viewer)
    {
        if (m.QuoteId == null) return null;
        if (!Messages.TryGetValue(m.QuoteId, out var q) || q.Conv != m.Conv || q.DeletedBy.Contains(viewer))
            return new { QuoteId = m.QuoteId, Nickname = "", MsgType = 0, Content = "", State = "unavailable", EditRevision = 0 };
        return new
        {
            QuoteId = q.Id, Nickname = Escape(Users.GetValueOrDefault(q.FromId)?.Nickname ?? ""), MsgType = q.Type,
            Content = q.Revoked ? "" : Escape(OneLine(Preview(q))), State = q.Revoked ? "revoked" : "available",
            EditRevision = q.EditRevision,
        };
    }

    string Str(Message m, string key) => m.Extra[key]?.GetValue<string>() ?? "";

    /// <summary>Plain-text one-line description of a message (previews, favorites, quotes).</summary>
    string Preview(Message m)
    {
        var nick = Users.GetValueOrDefault(m.FromId)?.Nickname ?? "";
        if (m.Revoked) return nick + " 撤回了一条消息";
        return m.Type switch
        {
            1 => Unescape(Str(m, "content")),
            3 => "[图片]",
            6 => "[文件] " + Str(m, "name"),
            1101 => Str(m, "owner_name") + " 创建了群聊",
            1103 => Str(m, "owner_name") + " 退出了群聊",
            1113 => Str(m, "old_owner_name") + " 将群主转让给 " + Str(m, "new_owner_name"),
            _ => "[消息]",
        };
    }

    // === Sessions ===

    object SessionItem(int uid, Session s)
    {
        string name = "", avatar = "", remark = "";
        int online = 0;
        Conversation? c = null;
        if (s.Mode == 1 && Users.TryGetValue(s.Peer, out var u))
        {
            (name, avatar, remark, online) = (u.Nickname, u.Avatar, RemarkOf(uid, s.Peer), IsOnline(s.Peer) ? 1 : 0);
            c = Convs.GetValueOrDefault(Key(uid, 1, s.Peer));
        }
        else if (s.Mode == 2 && Groups.TryGetValue(s.Peer, out var g))
        {
            (name, avatar) = (g.Name, g.Avatar);
            c = Convs.GetValueOrDefault((2, s.Peer, 0));
        }
        var last = c?.Messages.LastOrDefault(m => !m.DeletedBy.Contains(uid));
        return new
        {
            s.Id, TalkMode = s.Mode, ToFromId = s.Peer, s.IsTop, s.IsDisturb, IsOnline = online, IsRobot = 0,
            UnreadNum = s.Unread, Name = name, Avatar = avatar, Remark = remark,
            MsgText = last == null ? "" : Escape(OneLine(Preview(last))), UpdatedAt = Time(s.UpdatedAt),
        };
    }

    // === Sync log ===

    void Log(int uid, string kind, Message m)
    {
        if (!Logs.TryGetValue(uid, out var log)) Logs[uid] = log = new SyncLog();
        log.Events.Add((kind, m));
        if (log.Events.Count > 1000) { log.Events.RemoveRange(0, 500); log.Base += 500; }
    }

    // === Push ===

    /// <summary>Queues {event, payload} to every connection of uid.</summary>
    public void Push(int uid, string evt, object payload)
    {
        if (!Conns.TryGetValue(uid, out var list) || list.Count == 0) return;
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new { Event = evt, Payload = payload }, ChatServer.Json);
        foreach (var conn in list) conn.Out.Writer.TryWrite(bytes);
    }

    IEnumerable<int> FriendIdsOf(int uid) => FriendsOf(uid).Keys.ToArray();

    /// <summary>Registers a connection; the first one of a user announces them online.</summary>
    internal void Connect(SocketHub.Conn conn)
    {
        if (!Conns.TryGetValue(conn.Uid, out var list)) Conns[conn.Uid] = list = [];
        list.Add(conn);
        if (list.Count == 1)
            foreach (var f in FriendIdsOf(conn.Uid)) Push(f, "im.contact.status", new { UserId = conn.Uid, Status = 1 });
    }

    internal void Disconnect(SocketHub.Conn conn)
    {
        if (!Conns.TryGetValue(conn.Uid, out var list) || !list.Remove(conn) || list.Count > 0) return;
        foreach (var f in FriendIdsOf(conn.Uid)) Push(f, "im.contact.status", new { UserId = conn.Uid, Status = 2 });
    }

    /// <summary>Typing: forwarded to a friend's connections, private chats only, never across a block.</summary>
    internal void Typing(int from, int to)
    {
        if (to != from && IsFriend(from, to) && !Blocked(from, to))
            Push(to, "im.message.keyboard", new { FromId = from, ToFromId = to });
    }

    internal int? TokenUser(string? header)
    {
        try { return Authenticate(header); } catch (ApiError) { return null; }
    }

    // === Seed ===

    sealed record SeedUser(int Id, string Username, string Password, string Nickname, string Motto = "");
    sealed record SeedMessage(int From, int To, string Text, int Group = 0);
    sealed record SeedGroup(int Id, string Name, int Owner, int[] Members, string Profile = "");
    sealed record SeedFile(SeedUser[] Users, int[][] Friends, SeedGroup[] Groups, SeedMessage[] Messages);

    /// <summary>Loads the demo data through the same paths the endpoints use (no pushes: nobody is
    /// connected yet).</summary>
    public void LoadSeed(string path)
    {
        var seed = JsonSerializer.Deserialize<SeedFile>(File.ReadAllText(path), ChatServer.Json)!;
        foreach (var s in seed.Users)
        {
            var u = new User { Id = s.Id, Mobile = s.Username, Nickname = s.Nickname, Motto = s.Motto };
            SetPassword(u, s.Password);
            Users[u.Id] = u;
            _nextUser = Math.Max(_nextUser, u.Id + 1);
        }
        foreach (var pair in seed.Friends) { FriendsOf(pair[0])[pair[1]] = ""; FriendsOf(pair[1])[pair[0]] = ""; }
        foreach (var g in seed.Groups)
        {
            CreateGroup(g.Owner, g.Name, g.Members, g.Id, push: false);
            Groups[g.Id].Profile = g.Profile;
            _nextGroup = Math.Max(_nextGroup, g.Id + 1);
        }
        foreach (var m in seed.Messages)
        {
            var c = m.Group > 0 ? ConvOf(m.From, 2, m.Group) : ConvOf(m.From, 1, m.To);
            Post(c, m.From, 1, new JsonObject { ["content"] = Escape(m.Text), ["edit_revision"] = 0 }, m.From, push: false);
        }
    }
}
