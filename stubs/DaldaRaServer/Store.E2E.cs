// Stands in for the DaldaRa chat server (the app's backend, which can't be had here): the in-memory
// state of end-to-end encryption — per-user account logs, key packages per device, encrypted
// conversations with their event streams, ciphertext blobs and device-link mailboxes — and the
// checks on signed requests. The server never sees plaintext; it relays what the engine produced.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace DaldaRaServer;

/// <summary>A device as a roster lists it.</summary>
sealed record E2EDevice(int UserId, string DeviceId, string SigningKey)
{
    public string Key => $"{UserId}:{DeviceId.ToLowerInvariant()}:{SigningKey.ToLowerInvariant()}";
}

/// <summary>One device's uploaded key packages: one-time ones first, then the last-resort one.</summary>
sealed class E2EPackages
{
    public readonly Queue<string> OneTime = new();
    public string? LastResort;
}

/// <summary>The encrypted side of a private chat (A &lt; B) or a group (A = group id, B = 0).</summary>
sealed class E2EConv
{
    public long Id;
    public int Mode, A, B;
    public bool Active, Off;
    public int OffBy;
    public long Epoch;
    public string SessionId = "";
    public List<E2EDevice> Roster = [];
    public readonly List<JsonObject> Events = [];          // Events[i] has seq i + 1
    public readonly Dictionary<string, long> Requests = [];  // request_id → seq
    public long Cursor => Events.Count;
}

sealed class E2EBlob
{
    public int Owner;
    public long ConversationId;
    public byte[] Data = [];
}

sealed class E2EMailbox
{
    public int Owner;
    public string Public = "";
    public string? KemOutput, Ciphertext;
    public DateTimeOffset Expires;
}

public sealed partial class Store
{
    static readonly TimeSpan MailboxLifetime = TimeSpan.FromMinutes(10);

    readonly Dictionary<int, List<JsonObject>> E2ELogs = [];
    readonly Dictionary<(int, string), E2EPackages> KeyPackages = [];
    readonly Dictionary<(int, int, int), E2EConv> E2EConvs = [];
    readonly Dictionary<long, E2EConv> E2EConvById = [];
    readonly Dictionary<string, E2EBlob> Blobs = [];
    readonly Dictionary<string, E2EMailbox> Mailboxes = [];
    long _nextE2EConv = 1;

    List<JsonObject> LogOf(int uid) => E2ELogs.TryGetValue(uid, out var log) ? log : E2ELogs[uid] = [];

    /// <summary>The devices a user's log lists now: genesis/reset start over, add and revoke edit.</summary>
    List<E2EDevice> DevicesOf(int uid)
    {
        var devices = new List<E2EDevice>();
        foreach (var e in LogOf(uid))
        {
            var device = e["device"]?.GetValue<string>() ?? "";
            switch (e["op"]?.GetValue<string>())
            {
                case "genesis" or "reset": devices.Clear(); break;
                case "add": devices.Add(new E2EDevice(uid, device.ToLowerInvariant(), e["signing_key"]?.GetValue<string>()?.ToLowerInvariant() ?? "")); break;
                case "revoke": devices.RemoveAll(d => d.DeviceId == device.ToLowerInvariant()); break;
            }
        }
        return devices;
    }

    /// <summary>ECDSA P-256 / SHA-256 over data; the key is hex 04‖X‖Y, the signature base64 r‖s.</summary>
    static bool VerifySignature(string publicKey, byte[] data, string? signature)
    {
        try
        {
            var q = Convert.FromHexString(publicKey);
            if (q.Length != 65 || q[0] != 4) return false;
            using var key = ECDsa.Create(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = q[1..33], Y = q[33..] },
            });
            return key.VerifyData(data, Convert.FromBase64String(signature ?? ""), HashAlgorithmName.SHA256);
        }
        catch (Exception e) when (e is FormatException or CryptographicException) { return false; }
    }

    /// <summary>Opens {payload, signature}: the payload must be the caller's, signed by one of the
    /// caller's devices in its log. Returns the payload object and that device.</summary>
    (JsonObject Body, E2EDevice Device) OpenSigned(int uid, string? payload, string? signature)
    {
        byte[] bytes;
        JsonObject? body;
        try
        {
            bytes = Convert.FromBase64String(payload ?? "");
            body = JsonNode.Parse(bytes) as JsonObject;
        }
        catch (Exception e) when (e is FormatException or System.Text.Json.JsonException) { throw Bad("请求格式错误"); }
        if (body == null) throw Bad("请求格式错误");
        if (LongOf(body["user_id"]) != uid) throw Forbidden("不能替其他用户签名");
        var deviceId = body["device_id"]?.GetValue<string>() ?? "";
        var device = DevicesOf(uid).FirstOrDefault(d => d.DeviceId.Equals(deviceId, StringComparison.OrdinalIgnoreCase))
            ?? throw Forbidden("这台设备没有登记");
        if (!VerifySignature(device.SigningKey, bytes, signature)) throw Forbidden("请求签名无效");
        return (body, device);
    }

    /// <summary>The encrypted conversation of a private pair or group, created on first use with a stable id.</summary>
    E2EConv E2EConvOf((int Mode, int A, int B) key)
    {
        if (E2EConvs.TryGetValue(key, out var c)) return c;
        c = new E2EConv { Id = _nextE2EConv++, Mode = key.Mode, A = key.A, B = key.B };
        E2EConvs[key] = c;
        E2EConvById[c.Id] = c;
        return c;
    }

    IEnumerable<int> E2EParticipants(E2EConv c) =>
        c.Mode == 2 ? Groups.GetValueOrDefault(c.A)?.Members.ToArray() ?? [] : [c.A, c.B];

    /// <summary>A conversation the caller takes part in, or 404/403.</summary>
    E2EConv E2EConvFor(int uid, long id)
    {
        var c = E2EConvById.GetValueOrDefault(id) ?? throw NotFound("加密会话不存在");
        return E2EParticipants(c).Contains(uid) ? c : throw Forbidden("你不在这个加密会话里");
    }

    /// <summary>Private chats are open to E2E between friends that have not blocked each other; groups to their members.</summary>
    bool E2EEnabled(E2EConv c) => c.Mode == 2 ? Groups.ContainsKey(c.A) : IsFriend(c.A, c.B) && !Blocked(c.A, c.B);

    /// <summary>Every current device of every participant (what a roster must hold).</summary>
    HashSet<string> ExpectedDevices(E2EConv c) =>
        E2EParticipants(c).SelectMany(DevicesOf).Select(d => d.Key).ToHashSet();

    bool NeedsCommit(E2EConv c) => c.Active && !ExpectedDevices(c).SetEquals(c.Roster.Select(d => d.Key));

    /// <summary>The encrypted conversation object as the caller sees it.</summary>
    object ConvWire(E2EConv c)
    {
        var conv = new JsonObject
        {
            ["id"] = c.Id, ["active"] = c.Active, ["off"] = c.Off, ["off_by"] = c.OffBy,
            ["roster"] = new JsonArray([.. c.Roster.Select(d => new JsonObject
            {
                ["user_id"] = d.UserId, ["device_id"] = d.DeviceId, ["signing_key"] = d.SigningKey,
            })]),
            ["needs_commit"] = NeedsCommit(c), ["cursor"] = c.Cursor, ["epoch"] = c.Epoch,
        };
        if (c.Mode == 2 && Groups.TryGetValue(c.A, out var g))
        {
            conv["owner_id"] = g.OwnerId;
            conv["members"] = new JsonArray([.. g.Members]);
        }
        return new { Enabled = E2EEnabled(c), Conversation = conv };
    }

    static List<E2EDevice> RosterOf(JsonNode? roster) =>
        (roster as JsonArray ?? []).Where(d => d != null).Select(d => new E2EDevice((int)LongOf(d!["user_id"]),
            (d["device_id"]?.GetValue<string>() ?? "").ToLowerInvariant(),
            (d["signing_key"]?.GetValue<string>() ?? "").ToLowerInvariant())).ToList();

    /// <summary>Tells a user, their friends and the members of their groups that the user's log grew.</summary>
    void PushLog(int uid)
    {
        var payload = new { UserId = uid, Seq = LogOf(uid).Count };
        var watchers = FriendIdsOf(uid).Concat(Groups.Values.Where(g => g.Members.Contains(uid)).SelectMany(g => g.Members)).Append(uid);
        foreach (var u in watchers.Distinct()) Push(u, "im.e2e.log", payload);
    }

    static string E2EId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    /// <summary>A JSON number, or a number sent as a string, as a long; 0 for anything else.</summary>
    static long LongOf(JsonNode? n) => n is JsonValue v && (v.TryGetValue(out long l) || long.TryParse(v.ToString(), out l)) ? l : 0;
}
