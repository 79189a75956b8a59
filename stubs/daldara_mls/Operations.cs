// Stand-in for the native end-to-end engine daldara_mls (an MLS library that can't be had): every
// `action` E2EService/E2EAttachments send through mc_operate_v2. Not MLS, but the same shape:
//  * device state: user, 32-hex device id, ECDSA signing key, the account key when held, and the
//    private halves of uploaded key packages;
//  * account log: a hash chain of entries signed by the account key (an "add" also by the added
//    device's key), checked by verify_log;
//  * conversation state: session id, epoch, members (each with a leaf ECDH key), one secret per epoch;
//    welcomes carry the secret to each joiner's key package, commits carry the next epoch's secret to
//    each remaining member's leaf, frames are AES-GCM under the epoch secret and signed by the sender.
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace DaldaraMls;

internal sealed partial class Call
{
    private JsonNode? Dispatch(string action) => action switch
    {
        "attachment_key" => new JsonObject { ["key"] = RandomHex(32), ["prefix"] = RandomHex(7) },
        "attachment_seal_chunk" => Chunk(seal: true),
        "attachment_open_chunk" => Chunk(seal: false),
        "verify_log" => VerifyLog(),
        "safety_number" => SafetyNumber(),
        "verify_safety_qr" => SafetyNumber()["qr"]!.GetValue<string>() == Str("scanned"),
        "link_offer" => LinkOffer(),
        "create_device" => CreateDevice(),
        "identity" => Identity(),
        "account_genesis" => NewAccount(0, Zero64, "genesis"),
        "account_reset" => NewAccount(Long("head_seq"), Str("head"), "reset"),
        "log_add" => LogEntry("add"),
        "log_revoke" => LogEntry("revoke"),
        "key_packages" => KeyPackages(),
        "sign_request" => B64(Sign(Dev("sk"), Bytes64("payload"))),
        "link_seal" => LinkSeal(),
        "link_open" => LinkOpen(),
        "start" => Start(),
        "join" => Join(),
        "conversation_info" => new JsonObject { ["session_id"] = Conv("session_id"), ["epoch"] = Epoch },
        "seal" => Seal(),
        "open" => Open(),
        "prepare_commit" => PrepareCommit(),
        "resolve_commit" => ResolveCommit(),
        "apply_commit" => ApplyCommit(),
        "prepare_disable" => SignedBlob(FrameBody("d", Epoch), Dev("sk")),
        "apply_disable" => ApplyDisable(),
        "resolve_disable" => null,
        "export" => Export(),
        _ => throw Fail($"unknown action '{action}'"),
    };

    // ---- device ----
    private JsonObject Device => _dev ?? throw Fail("no device state");
    private string Dev(string name) => Text(Device, name);
    private long Me => Num(Device["user"], "user");
    private JsonObject Self => new() { ["user"] = Me, ["device"] = Dev("device"), ["signing_key"] = Dev("pk") };

    private JsonNode CreateDevice()
    {
        var (sk, pk) = NewKey();
        _dev = new JsonObject
        {
            ["user"] = Long("user_id"), ["device"] = RandomHex(16), ["sk"] = sk, ["pk"] = pk, ["kps"] = new JsonObject(),
        };
        _devChanged = true;
        return Identity();
    }

    private JsonNode Identity()
    {
        var identity = new JsonObject { ["device"] = Dev("device"), ["signing_key"] = Dev("pk") };
        if (Device["ak"] is JsonValue ak) identity["account_key"] = ak.GetValue<string>();
        return identity;
    }

    private JsonNode KeyPackages()
    {
        var count = Long("count");
        if (count is < 1 or > 100) throw Fail("count must be 1..100");
        var packages = new JsonArray();
        for (var i = 0; i < count; i++) packages.Add((JsonNode)NewPackage(false));
        return new JsonObject { ["packages"] = packages, ["last_resort"] = Bool("last_resort") ? NewPackage(true) : null };
    }

    private string NewPackage(bool lastResort)
    {
        var (init, initPublic) = NewKey();
        var id = RandomHex(16);
        var kps = Device["kps"] as JsonObject ?? (JsonObject)(Device["kps"] = new JsonObject());
        kps[id] = new JsonObject { ["key"] = init, ["last_resort"] = lastResort };
        _devChanged = true;
        var body = Self;
        body["id"] = id;
        body["init"] = initPublic;
        body["last_resort"] = lastResort;
        return SignedBlob(body, Dev("sk"));
    }

    // ---- account log ----
    private static byte[] EntryBody(JsonNode e) => Utf8(string.Join('|', "daldara-log/v1",
        Num(e["user"], "user"), Num(e["seq"], "seq"), Text(e, "op"), Text(e, "prev"), Num(e["created"], "created"),
        e["account_key"]?.GetValue<string>(), e["device"]?.GetValue<string>(), e["signing_key"]?.GetValue<string>()));

    private static string EntryHash(JsonNode e) => Hex(SHA256.HashData(Utf8(string.Join('|',
        Convert.ToBase64String(EntryBody(e)), Text(e, "sig"), e["device_sig"]?.GetValue<string>()))));

    private JsonObject Entry(long seq, string prev, string op, string signer, string? accountKey, JsonObject? device)
    {
        var entry = new JsonObject { ["seq"] = seq, ["user"] = Me, ["op"] = op, ["prev"] = prev, ["created"] = Long("now_ms") };
        if (accountKey is not null) entry["account_key"] = accountKey;
        if (device is not null)
        {
            entry["device"] = Text(device, "device").ToLowerInvariant();
            entry["signing_key"] = Text(device, "signing_key").ToLowerInvariant();
        }
        var body = EntryBody(entry);
        entry["sig"] = B64(Sign(signer, body));
        // An added device proves it holds its signing key.
        if (op == "add") entry["device_sig"] = B64(Sign(Dev("sk"), body));
        return entry;
    }

    private JsonNode NewAccount(long headSeq, string head, string op)
    {
        var (akp, ak) = NewKey();
        Device["akp"] = akp;
        Device["ak"] = ak;
        _devChanged = true;
        var first = Entry(headSeq + 1, head, op, akp, ak, null);
        return new JsonObject { ["entries"] = new JsonArray(first, Entry(headSeq + 2, EntryHash(first), "add", akp, null, Self)) };
    }

    private JsonNode LogEntry(string op)
    {
        var akp = Device["akp"]?.GetValue<string>() ?? throw Fail("this device does not hold the account key");
        var device = _op["device"] as JsonObject ?? throw Fail("missing device");
        if (Num(device["user"], "user") != Me) throw Fail("device belongs to another user");
        if (op == "add" && DevKey(device) != DevKey(Self)) throw Fail("only this device can add itself");
        return Entry(Long("head_seq") + 1, Str("head"), op, akp, null, device);
    }

    private JsonNode VerifyLog()
    {
        var user = Long("user_id");
        var state = _op["trusted"]?.DeepClone() as JsonObject ?? new JsonObject
        {
            ["seq"] = 0L, ["head"] = Zero64, ["account_key"] = null, ["devices"] = new JsonArray(),
        };
        var devices = state["devices"] as JsonArray ?? (JsonArray)(state["devices"] = new JsonArray());
        var events = new JsonArray();
        foreach (var e in _op["entries"] as JsonArray ?? throw Fail("missing entries"))
        {
            if (e is not JsonObject) throw Fail("log entry is not an object");
            var seq = Num(e["seq"], "seq");
            if (Num(e["user"], "user") != user) throw Fail("log entry belongs to another user");
            if (seq != Num(state["seq"], "seq") + 1) throw Fail($"log entry {seq} is out of order");
            if (Text(e, "prev") != Text(state, "head")) throw Fail($"log entry {seq} does not follow the head");
            var body = EntryBody(e);
            var sig = B64(Text(e, "sig"), "sig");
            var op = Text(e, "op");
            if (op is "genesis" or "reset")
            {
                if (op == "genesis" && seq != 1) throw Fail("genesis after the first entry");
                var ak = Text(e, "account_key").ToLowerInvariant();
                if (!Verify(ak, body, sig)) throw Fail($"log entry {seq}: bad account signature");
                if (op == "reset" && state["account_key"] is JsonValue) events.Add((JsonNode)new JsonObject { ["kind"] = "account_reset" });
                state["account_key"] = ak;
                devices.Clear();
            }
            else if (op is "add" or "revoke")
            {
                var ak = state["account_key"]?.GetValue<string>() ?? throw Fail("log has no account key");
                if (!Verify(ak, body, sig)) throw Fail($"log entry {seq}: bad account signature");
                var device = Text(e, "device").ToLowerInvariant();
                var signingKey = Text(e, "signing_key").ToLowerInvariant();
                if (!IsHex(device, 32)) throw Fail($"log entry {seq}: bad device id");
                var existing = devices.FirstOrDefault(d => Text(d, "device") == device);
                if (op == "add")
                {
                    if (!Verify(signingKey, body, B64(Text(e, "device_sig"), "device_sig")))
                        throw Fail($"log entry {seq}: bad device signature");
                    if (existing is not null) throw Fail($"log entry {seq}: device already present");
                    devices.Add((JsonNode)new JsonObject { ["user"] = user, ["device"] = device, ["signing_key"] = signingKey });
                    events.Add((JsonNode)new JsonObject { ["kind"] = "device_added" });
                }
                else
                {
                    devices.Remove(existing ?? throw Fail($"log entry {seq}: revokes an unknown device"));
                    events.Add((JsonNode)new JsonObject { ["kind"] = "device_revoked" });
                }
            }
            else throw Fail($"log entry {seq}: unknown op '{op}'");
            state["seq"] = seq;
            state["head"] = EntryHash(e);
        }
        return new JsonObject { ["state"] = state, ["events"] = events };
    }

    // ---- attachments: AES-256-GCM, nonce = prefix(7) || index(4, big endian) || last(1) ----
    private JsonNode Chunk(bool seal)
    {
        var key = Unhex(Str("key"), "key");
        var prefix = Unhex(Str("prefix"), "prefix");
        var index = Long("index");
        if (key.Length != 32 || prefix.Length != 7 || index is < 0 or > uint.MaxValue) throw Fail("bad attachment key");
        var nonce = new byte[12];
        prefix.CopyTo(nonce, 0);
        BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(7), (uint)index);
        nonce[11] = Bool("last") ? (byte)1 : (byte)0;
        var data = Bytes64("data");
        using var gcm = new AesGcm(key, 16);
        if (seal)
        {
            var output = new byte[data.Length + 16];
            gcm.Encrypt(nonce, data, output.AsSpan(0, data.Length), output.AsSpan(data.Length));
            return B64(output);
        }
        if (data.Length < 16) throw Fail("attachment chunk is too short");
        var plain = new byte[data.Length - 16];
        try { gcm.Decrypt(nonce, data.AsSpan(0, plain.Length), data.AsSpan(plain.Length), plain); }
        catch (CryptographicException) { throw Fail("attachment chunk failed authentication"); }
        return B64(plain);
    }

    // ---- safety numbers: per user 5200 rounds of SHA-512 over the account key, lower user id first ----
    private JsonObject SafetyNumber()
    {
        var sides = new[] { _op["a"], _op["b"] }
            .Select(s => (User: Num(s?["user_id"], "user_id"), Key: Text(s, "account_key").ToLowerInvariant()))
            .OrderBy(s => s.User).ThenBy(s => s.Key, StringComparer.Ordinal).ToArray();
        var digits = "";
        var qr = "daldara-safety:v1";
        foreach (var (user, key) in sides)
        {
            var keyBytes = Unhex(key, "account_key");
            var hash = SHA512.HashData([0, 0, .. keyBytes, .. Utf8(user.ToString(CultureInfo.InvariantCulture))]);
            for (var i = 0; i < 5200; i++) hash = SHA512.HashData([.. hash, .. keyBytes]);
            for (var i = 0; i < 6; i++)
            {
                var chunk = 0UL;
                for (var j = 0; j < 5; j++) chunk = chunk << 8 | hash[i * 5 + j];
                digits += (chunk % 100000).ToString("D5", CultureInfo.InvariantCulture);
            }
            qr += $":{user}:{Hex(hash.AsSpan(0, 32))}";
        }
        return new JsonObject { ["digits"] = digits, ["qr"] = qr };
    }

    // ---- device linking: ECDH to the offer key, commitment = SHA-256(offer public key) ----
    private static JsonNode LinkOffer()
    {
        var (privateKey, publicKey) = NewKey();
        return new JsonObject
        {
            ["public"] = publicKey, ["private"] = privateKey,
            ["commitment"] = Hex(SHA256.HashData(Unhex(publicKey, "public"))),
        };
    }

    private static (byte[] Key, string Sas) LinkKeys(byte[] shared, string kemOutput, string offerPublic)
    {
        var salt = Utf8(kemOutput + offerPublic);
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, salt, Utf8("daldara-link/key"));
        var sas = BinaryPrimitives.ReadUInt32BigEndian(HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 4, salt, Utf8("daldara-link/sas")));
        return (key, (sas % 1_000_000).ToString("D6", CultureInfo.InvariantCulture));
    }

    private JsonNode LinkSeal()
    {
        var offerPublic = Str("public").ToLowerInvariant();
        if (Hex(SHA256.HashData(Unhex(offerPublic, "public"))) != Str("commitment").ToLowerInvariant())
            throw Fail("public key does not match the link code");
        var akp = Device["akp"]?.GetValue<string>() ?? throw Fail("this device does not hold the account key");
        var (ephemeral, kemOutput) = NewKey();
        var (key, sas) = LinkKeys(Agree(ephemeral, offerPublic), kemOutput, offerPublic);
        var secret = new JsonObject { ["account_key"] = Dev("ak"), ["account_private"] = akp, ["extra"] = B64(Bytes64("extra")) };
        return new JsonObject
        {
            ["kem_output"] = kemOutput,
            ["ciphertext"] = B64(Encrypt(key, Utf8(secret.ToJsonString()), Utf8("daldara-link"))),
            ["sas"] = sas,
        };
    }

    private JsonNode LinkOpen()
    {
        var privateKey = Str("private");
        var offerPublic = Str("public").ToLowerInvariant();
        if (PublicOf(privateKey) != offerPublic) throw Fail("link keys do not belong together");
        var kemOutput = Str("kem_output").ToLowerInvariant();
        var (key, sas) = LinkKeys(Agree(privateKey, kemOutput), kemOutput, offerPublic);
        var secret = JsonNode.Parse(Decrypt(key, Bytes64("ciphertext"), Utf8("daldara-link"), "link ciphertext"))!;
        var ak = Text(secret, "account_key");
        var akp = Text(secret, "account_private");
        if (!string.Equals(ak, Str("expected_account_key"), StringComparison.OrdinalIgnoreCase) || PublicOf(akp) != ak)
            throw Fail("the delivered account key is not the one in the log");
        Device["ak"] = ak;
        Device["akp"] = akp;
        _devChanged = true;
        return new JsonObject { ["sas"] = sas, ["extra"] = Text(secret, "extra") };
    }

    // ---- conversations ----
    private JsonObject Conversation => _conv ?? throw Fail("no conversation state");
    private string Conv(string name) => Text(Conversation, name);
    private long Epoch => Num(Conversation["epoch"], "epoch");
    private JsonArray Members => Conversation["members"] as JsonArray ?? throw Fail("no members");

    private static JsonNode? Find(JsonArray members, long user, string device)
        => members.FirstOrDefault(m => Num(m!["user"], "user") == user
            && string.Equals(Text(m, "device"), device, StringComparison.OrdinalIgnoreCase));

    private byte[] Secret(long epoch)
        => Unhex(Conversation["secrets"]?[epoch.ToString(CultureInfo.InvariantCulture)]?.GetValue<string>()
            ?? throw Fail($"no secret for epoch {epoch}"), "secret");

    /// <summary>Every member must be a device of a verified log (the caller's <c>expected</c>).</summary>
    private void CheckExpected(JsonArray members)
    {
        if (_op["expected"] is not JsonArray expected) return;
        var known = expected.Where(d => d is not null).Select(d => DevKey(d!)).ToHashSet();
        foreach (var m in members)
            if (!known.Contains(DevKey(m!))) throw Fail($"device {Text(m, "device")} of user {Num(m!["user"], "user")} is not in a verified log");
    }

    /// <summary>Verifies a key package and turns it into a member whose leaf is the package's init key.</summary>
    private static JsonObject PackageMember(JsonNode claim)
    {
        var (body, bytes, signature) = OpenBlob(claim["package"]?.GetValue<string>(), "key package");
        if (DevKey(body) != DevKey(claim)) throw Fail("key package does not belong to its device");
        if (!Verify(Text(body, "signing_key"), bytes, signature)) throw Fail("key package signature is bad");
        return new JsonObject
        {
            ["user"] = Num(body["user"], "user"), ["device"] = Text(body, "device").ToLowerInvariant(),
            ["signing_key"] = Text(body, "signing_key").ToLowerInvariant(), ["leaf"] = Text(body, "init"),
            ["package"] = Text(body, "id"),
        };
    }

    private static string WelcomeContext(string session, string package) => $"daldara/welcome|{session}|{package}";
    private static string CommitContext(string session, long epoch, JsonNode to)
        => $"daldara/commit|{session}|{epoch}|{Num(to["user"], "user")}|{Text(to, "device").ToLowerInvariant()}";

    /// <summary>The session id, epoch, kind, members and secret, sealed to each new member's key package.</summary>
    private string Welcome(string session, long epoch, JsonNode kind, JsonArray members, byte[] secret, List<JsonObject> joiners)
    {
        var info = Utf8(new JsonObject
        {
            ["session_id"] = session, ["epoch"] = epoch, ["kind"] = kind.DeepClone(),
            ["members"] = members.DeepClone(), ["secret"] = Hex(secret),
        }.ToJsonString());
        var to = new JsonArray();
        foreach (var joiner in joiners)
        {
            var sealedTo = SealTo(Text(joiner, "leaf"), info, WelcomeContext(session, Text(joiner, "package")));
            sealedTo["id"] = Text(joiner, "package");
            to.Add((JsonNode)sealedTo);
        }
        var body = FrameBody("w", epoch, session);
        body["to"] = to;
        return SignedBlob(body, Dev("sk"));
    }

    private JsonObject FrameBody(string type, long epoch, string? session = null) => new()
    {
        ["t"] = type, ["session_id"] = session ?? Conv("session_id"), ["epoch"] = epoch, ["user"] = Me, ["device"] = Dev("device"),
    };

    private static JsonArray WithoutPackageIds(JsonArray members)
    {
        foreach (var m in members) (m as JsonObject)?.Remove("package");
        return members;
    }

    private JsonNode Start()
    {
        var kind = _op["kind"] as JsonObject ?? throw Fail("missing kind");
        var session = RandomHex(16);
        var secret = RandomNumberGenerator.GetBytes(32);
        var (leaf, leafPublic) = NewKey();
        var me = Self;
        me["leaf"] = leafPublic;
        var joiners = (_op["packages"] as JsonArray ?? []).Select(p => PackageMember(p!)).ToList();
        var members = new JsonArray([me, .. joiners.Select(j => j.DeepClone())]);
        WithoutPackageIds(members);
        CheckExpected(members);
        var welcome = Welcome(session, 1, kind, members, secret, joiners);
        _conv = new JsonObject
        {
            ["session_id"] = session, ["epoch"] = 1L, ["kind"] = kind.DeepClone(), ["members"] = members,
            ["secrets"] = new JsonObject { ["1"] = Hex(secret) }, ["leaf"] = leaf,
        };
        _convChanged = true;
        return new JsonObject { ["session_id"] = session, ["welcome"] = welcome };
    }

    private JsonNode? Join()
    {
        var session = Str("session_id");
        var (welcome, bytes, signature) = OpenBlob(_op["welcome"]?.GetValue<string>(), "welcome");
        if (Text(welcome, "t") != "w" || Text(welcome, "session_id") != session) throw Fail("welcome is for another session");
        var kps = Device["kps"] as JsonObject ?? throw Fail("no key packages");
        var to = (welcome["to"] as JsonArray ?? []).FirstOrDefault(t => kps.ContainsKey(Text(t, "id")))
            ?? throw Fail("welcome is not for this device");
        var id = Text(to, "id");
        var package = kps[id]!;
        var info = JsonNode.Parse(OpenFrom(Text(package, "key"), to, WelcomeContext(session, id), "welcome")) as JsonObject
            ?? throw Fail("malformed welcome");
        var epoch = Num(info["epoch"], "epoch");
        if (Text(info, "session_id") != session || epoch != Num(welcome["epoch"], "epoch")) throw Fail("welcome is inconsistent");
        var members = info["members"] as JsonArray ?? throw Fail("welcome has no members");
        var sender = Find(members, Num(welcome["user"], "user"), Text(welcome, "device")) ?? throw Fail("welcome sender is not a member");
        if (!Verify(Text(sender, "signing_key"), bytes, signature)) throw Fail("welcome signature is bad");
        var me = Find(members, Me, Dev("device"));
        if (me is null || Text(me, "signing_key") != Dev("pk") || Text(me, "leaf") != PublicOf(Text(package, "key")))
            throw Fail("welcome does not list this device");
        var kind = info["kind"] as JsonObject ?? throw Fail("welcome has no kind");
        var asked = _op["kind"] as JsonObject ?? throw Fail("missing kind");
        var sameKind = Text(kind, "type") == Text(asked, "type") && (Text(kind, "type") == "private"
            ? kind["users"]?.ToJsonString() == asked["users"]?.ToJsonString()
            : Num(asked["owner"], "owner") is 0 || Num(asked["owner"], "owner") == Num(kind["owner"], "owner"));
        if (!sameKind) throw Fail("welcome is for another kind of conversation");
        CheckExpected(members);
        _conv = new JsonObject
        {
            ["session_id"] = session, ["epoch"] = epoch, ["kind"] = kind.DeepClone(), ["members"] = members.DeepClone(),
            ["secrets"] = new JsonObject { [epoch.ToString(CultureInfo.InvariantCulture)] = Text(info, "secret") },
            ["leaf"] = Text(package, "key"),
        };
        _convChanged = true;
        // One-time key packages are used up; the last-resort one stays.
        if (package["last_resort"]?.GetValue<bool>() != true)
        {
            kps.Remove(id);
            _devChanged = true;
        }
        return null;
    }

    private static byte[] FrameAad(string aad, JsonObject frame)
        => Utf8(string.Join('|', aad, Text(frame, "session_id"), Num(frame["epoch"], "epoch"), Num(frame["user"], "user"), Text(frame, "device")));

    private JsonNode Seal()
    {
        var body = FrameBody("m", Epoch);
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, Secret(Epoch), 32, null, Utf8("daldara/message"));
        body["c"] = B64(Encrypt(key, Bytes64("payload"), FrameAad(Str("aad"), body)));
        return SignedBlob(body, Dev("sk"));
    }

    /// <summary>A frame of this session, signed by a current member.</summary>
    private (JsonObject Frame, JsonNode Sender) CheckFrame(string type)
    {
        var (frame, bytes, signature) = OpenBlob(_op["frame"]?.GetValue<string>(), "frame");
        if (Text(frame, "t") != type) throw Fail("frame is of another type");
        if (Text(frame, "session_id") != Conv("session_id")) throw Fail("frame belongs to another session");
        var sender = Find(Members, Num(frame["user"], "user"), Text(frame, "device")) ?? throw Fail("frame sender is not a member");
        if (!Verify(Text(sender, "signing_key"), bytes, signature)) throw Fail("frame signature is bad");
        return (frame, sender);
    }

    private JsonNode Open()
    {
        var (frame, _) = CheckFrame("m");
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, Secret(Num(frame["epoch"], "epoch")), 32, null, Utf8("daldara/message"));
        var plain = Decrypt(key, B64(Text(frame, "c"), "frame"), FrameAad(Str("aad"), frame), "frame");
        return new JsonObject
        {
            ["sender"] = new JsonObject { ["user"] = Num(frame["user"], "user"), ["device"] = Text(frame, "device") },
            ["payload"] = B64(plain),
        };
    }

    private JsonNode PrepareCommit()
    {
        var removed = (_op["removed"] as JsonArray ?? []).Select(d => DevKey(d!)).ToHashSet();
        var members = new JsonArray([.. Members.Where(m => !removed.Contains(DevKey(m!))).Select(m => m!.DeepClone())]);
        var epoch = Epoch + 1;
        var secret = RandomNumberGenerator.GetBytes(32);
        var to = new JsonArray();
        foreach (var m in members.Where(m => DevKey(m!) != DevKey(Self)))
        {
            var sealedTo = SealTo(Text(m, "leaf"), secret, CommitContext(Conv("session_id"), epoch, m!));
            sealedTo["user"] = Num(m!["user"], "user");
            sealedTo["device"] = Text(m, "device");
            to.Add((JsonNode)sealedTo);
        }
        var joiners = (_op["packages"] as JsonArray ?? []).Select(p => PackageMember(p!)).ToList();
        foreach (var joiner in joiners) members.Add(joiner.DeepClone());
        WithoutPackageIds(members);
        CheckExpected(members);
        var body = FrameBody("c", epoch);
        body["members"] = members.DeepClone();
        body["to"] = to;
        var result = new JsonObject { ["frame"] = SignedBlob(body, Dev("sk")) };
        if (joiners.Count > 0)
            result["welcome"] = Welcome(Conv("session_id"), epoch, Conversation["kind"]!, members, secret, joiners);
        Conversation["pending"] = new JsonObject { ["epoch"] = epoch, ["secret"] = Hex(secret), ["members"] = members };
        _convChanged = true;
        return result;
    }

    private void Advance(long epoch, string secret, JsonNode members)
    {
        var secrets = Conversation["secrets"] as JsonObject ?? throw Fail("no secrets");
        secrets[epoch.ToString(CultureInfo.InvariantCulture)] = secret;
        // Frames of the last few epochs can still be opened.
        foreach (var old in secrets.Select(s => s.Key).Where(k => long.Parse(k, CultureInfo.InvariantCulture) <= epoch - 5).ToList())
            secrets.Remove(old);
        Conversation["epoch"] = epoch;
        Conversation["members"] = members.DeepClone();
        Conversation.Remove("pending");
        _convChanged = true;
    }

    private JsonNode? ResolveCommit()
    {
        if (Conversation["pending"] is not JsonObject pending) return null;
        if (Bool("delivered")) Advance(Num(pending["epoch"], "epoch"), Text(pending, "secret"), pending["members"]!);
        else
        {
            Conversation.Remove("pending");
            _convChanged = true;
        }
        return null;
    }

    private JsonNode? ApplyCommit()
    {
        var (frame, _) = CheckFrame("c");
        var epoch = Num(frame["epoch"], "epoch");
        if (epoch != Epoch + 1) throw Fail($"commit is for epoch {epoch}, not {Epoch + 1}");
        var members = frame["members"] as JsonArray ?? throw Fail("commit has no members");
        if (Find(members, Me, Dev("device")) is null) throw Fail("this device was removed from the conversation");
        var to = (frame["to"] as JsonArray ?? []).FirstOrDefault(t => Num(t!["user"], "user") == Me
            && string.Equals(Text(t, "device"), Dev("device"), StringComparison.OrdinalIgnoreCase))
            ?? throw Fail("commit carries no secret for this device");
        var secret = OpenFrom(Conv("leaf"), to, CommitContext(Conv("session_id"), epoch, to), "commit");
        CheckExpected(members);
        Advance(epoch, Hex(secret), members);
        return null;
    }

    private JsonNode? ApplyDisable()
    {
        var (frame, _) = CheckFrame("d");
        var kind = Conversation["kind"];
        if (kind?["type"]?.GetValue<string>() == "group" && Num(frame["user"], "user") != Num(kind["owner"], "owner"))
            throw Fail("only the group owner can end the session");
        return null;
    }

    private JsonNode Export()
    {
        var length = Long("length");
        if (length is < 1 or > 255) throw Fail("bad export length");
        byte[] info = [.. Utf8($"daldara/export|{Str("label")}|"), .. Bytes64("context")];
        return B64(HKDF.DeriveKey(HashAlgorithmName.SHA256, Secret(Epoch), (int)length, Utf8(Conv("session_id")), info));
    }
}
