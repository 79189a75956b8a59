/*
 * Keeps this device's end-to-end encryption in step with the server. E2EEngine turns stored device
 * and conversation state into results plus new state, E2EStore persists that state with related
 * data, and IE2EServer carries requests. Most public entry points run through RunAsync's single
 * gate, and methods ending in Locked assume it is held. Engine calls only stage state in a Batch
 * until Commit writes it in one store commit. BootstrapLocked registers the device in its verified
 * account log. Sending syncs events, refreshes device logs, then starts, commits or seals, queuing
 * each signed request under pending/ before delivery.
 */
using System.Globalization;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelbeTor.Desktop.Services.E2E;

/// <summary>
/// 端到端加密客户端。它在本机调用 OpenMLS，并与现有聊天服务并行验证密文日志。
/// </summary>
public sealed class E2EService : IDisposable
{
    /// <summary>
    /// Label given to the engine's export action when deriving call keys. Together with the call id
    /// as context it selects which key is exported, so a different label yields different keys.
    /// </summary>
    public const string CallKeyLabel = "daldara-voice-v1";
    /// <summary>
    /// Page size the log endpoint is assumed to use: a log/get reply with fewer entries ends paging
    /// in RefreshLogLocked. ImportHistory also commits imported records in groups of this size.
    /// </summary>
    private const int LogPage = 200;
    /// <summary>
    /// Key-package top-up: when the server reports fewer than MinPackages unused packages,
    /// MaintainKeyPackagesLocked asks for TargetPackages minus the reported count. For example, 2
    /// left gives 8 new ones.
    /// </summary>
    private const int TargetPackages = 10;
    private const int MinPackages = 3;
    /// <summary>
    /// Fixed start of a device link code. CreateLinkOfferAsync prepends it, and TryParseLinkCode
    /// rejects text without it.
    /// </summary>
    private const string LinkPrefix = "daldara-link:v1:";
    private readonly IE2EServer _server;
    /// <summary>
    /// Clock in Unix milliseconds, replaceable through the constructor. It is used for log entry
    /// times, notices, payload send times and pending-request ordering.
    /// </summary>
    private readonly Func<long> _now;
    /// <summary>
    /// Single-permit gate held by RunAsync around every multi-step operation. It is not reentrant,
    /// so code inside a RunAsync delegate has to call Locked helpers rather than RunAsync again.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Cancelled by Dispose and linked into every RunAsync token, so shutting down cancels queued
    /// and running gated work.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    private E2EStore _store;
    /// <summary>
    /// Last verified log state per user id, mirrored on disk under log/{id}. It is read and written
    /// under lock(_logs), which also guards _logErrors.
    /// </summary>
    private readonly Dictionary<int, JsonObject> _logs = [];
    /// <summary>
    /// Users whose most recent log verification failed. RefreshLogLocked adds a user on failure and
    /// removes the user on the next success. HasLogError treats an entry for this user as affecting
    /// every peer.
    /// </summary>
    private readonly HashSet<int> _logErrors = [];
    /// <summary>
    /// Private-chat map from conversation id to peer user id. This and the next five maps are
    /// guarded by lock(_peerOf). All of them except _membersOf are rebuilt from meta/ records by
    /// LoadLocal.
    /// </summary>
    private readonly Dictionary<long, int> _peerOf = [];
    /// <summary>
    /// Reverse of _peerOf: peer user id to conversation id.
    /// </summary>
    private readonly Dictionary<int, long> _conversationOf = [];
    /// <summary>
    /// Group conversation id to group id; the next line holds the reverse.
    /// </summary>
    private readonly Dictionary<long, int> _groupOf = [];
    private readonly Dictionary<int, long> _conversationOfGroup = [];
    /// <summary>
    /// Group owner per conversation id, 0 when unknown. It is passed to the engine as part of the
    /// group kind.
    /// </summary>
    private readonly Dictionary<long, int> _ownerOf = [];
    /// <summary>
    /// Member user ids from the latest group envelope. Participants uses them to decide whose
    /// devices belong in the session.
    /// </summary>
    private readonly Dictionary<long, int[]> _membersOf = [];
    /// <summary>
    /// Messages whose queued request the server rejected with 409 during FlushPendingLocked.
    /// DrainResendAsync re-sends them through SendAsync after the gate is released. Guarded by
    /// lock(_resend).
    /// </summary>
    private readonly List<(E2ETarget Target, E2EPayload Payload)> _resend = [];
    /// <summary>
    /// UI rows for messages being sent or failed, keyed by payload id. Guarded by _outgoingGate
    /// together with _failedPayloads.
    /// </summary>
    private readonly Dictionary<string, E2EOutgoing> _outgoing = [];
    private readonly Lock _outgoingGate = new();
    /// <summary>
    /// Result of the engine's identity action; device, signing_key and account_key are read from
    /// it. Null until BootstrapLocked runs, and again after ResetLocal.
    /// </summary>
    private JsonObject? _identity;
    /// <summary>
    /// Serialized engine device state as last committed. Empty means no device has been created
    /// yet, which makes BootstrapLocked create one.
    /// </summary>
    private string _device = "";
    private bool _disposed;
    /// <summary>
    /// Message of the most recent non-transient append rejection. Enable paths clear it before
    /// StartLocked and show it when StartLocked returns 0.
    /// </summary>
    private string? _lastRejection;
    /// <summary>
    /// Payloads of sends that failed, kept in memory so RetryOutgoingAsync can resend them under
    /// the same id. They do not survive a restart.
    /// </summary>
    private readonly Dictionary<string, E2EPayload> _failedPayloads = [];

    /// <summary>
    /// With no directory given, the store also receives the legacy per-user directory, and media
    /// goes under the app-wide media directory by user id. An explicit directory holds both the
    /// store and a media subfolder.
    /// </summary>
    public E2EService(IE2EServer server, int userId, string? directory = null,
        Func<long>? clock = null, E2EMediaCache? media = null)
    {
        _server = server;
        UserId = userId;
        Directory = directory ?? E2EStore.DirectoryFor(userId);
        _store = new(Directory, directory == null ? E2EStore.LegacyDirectoryFor(userId) : null);
        Media = media ?? new(directory == null
            ? Path.Combine(AppInfo.MediaDirectory, userId.ToString(CultureInfo.InvariantCulture))
            : Path.Combine(Directory, "media"));
        _now = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>附件只以密文保存。媒体服务先交付缓存，失败时再下载并校验密文。</summary>
    public E2EMediaCache Media { get; }

    public int UserId { get; }
    public string Directory { get; }
    public E2EDeviceState State { get; private set; }
    public string? LastError { get; private set; }
    /// <summary>
    /// Null until the engine's identity has been read.
    /// </summary>
    public string? DeviceId => _identity?["device"]?.GetValue<string>();
    /// <summary>本机持有账户密钥 — 只有它才能校验日志并添加设备。</summary>
    public bool HoldsAccountKey
    {
        // True only when the identity carries an account key that equals, ignoring case, the
        // account key in this user's verified log. A missing identity key or a missing own log
        // gives false.
        get
        {
            var ownKey = (_identity?["account_key"] as JsonValue)?.GetValue<string>();
            var logKey = OwnLog?["account_key"]?.GetValue<string>();
            return ownKey is not null
                && string.Equals(ownKey, logKey, StringComparison.OrdinalIgnoreCase);
        }
    }

    private JsonObject? OwnLog => GetLog(UserId);

    public event Action? StateChanged;
    /// <summary>
    /// The arguments are the conversation id and the sequence numbers whose local records were
    /// written or changed.
    /// </summary>
    public event Action<long, IReadOnlyList<long>>? MessagesStored;
    public event Action<long>? ConversationSynced;
    public event Action<int>? PeerChanged;
    public event Action<int>? GroupChanged;
    public event Action<int>? PrivateChanged;
    public event Action? DevicesChanged;
    /// <summary>发送中 / 失败的消息。OutgoingChanged 提醒界面重新拉列表。</summary>
    public event Action? OutgoingChanged;

    /// <summary>
    /// Only flags disposal and cancels the lifetime token, so later RunAsync calls fail on the
    /// cancelled token. The gate itself stays usable, so ShutdownAsync can still wait on it.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _life.Cancel();
    }

    /// <summary>切换账户前等待正在进行的多步提交结束，避免新窗口读到半写状态。</summary>
    public async Task ShutdownAsync()
    {
        // After cancelling, waits up to 10 seconds for the gate and simply returns on timeout. The
        // permit taken here is never released, so no further gated work starts on this instance.
        Dispose();
        try { await _gate.WaitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Deletes both the current and the legacy directory for the user. It does not touch any
    /// running instance's in-memory state.
    /// </summary>
    public static void WipeUser(int userId)
    {
        E2EStore.Wipe(E2EStore.DirectoryFor(userId));
        E2EStore.Wipe(E2EStore.LegacyDirectoryFor(userId));
    }

    /// <summary>应用启动后后台调用。引擎不可用时不会启动。</summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        // Engine availability is checked before taking the gate. When the engine is missing, the
        // reason becomes LastError, the state becomes Unavailable, and nothing else runs.
        if (!E2EEngine.IsAvailable(out var unavailable))
        {
            LastError = unavailable;
            SetState(E2EDeviceState.Unavailable);
            return;
        }
        try
        {
            // LoadLocal and BootstrapLocked run under the gate, so no send or sync sees
            // half-loaded maps.
            await RunAsync(async token =>
            {
                LoadLocal();
                await BootstrapLocked(token).ConfigureAwait(false);
                return 0;
            }, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is ApiException or E2EException or IOException or E2EStoreTamperedException)
        {
            LastError = ex.Message;
            AppLog.Error("e2e start", ex);
            // 与服务器或日志的暂时通信问题不应覆盖本地可用状态。
            if (State == E2EDeviceState.Off) SetState(E2EDeviceState.Error);
            return;
        }
        // Follow-up work runs only once Ready, and outside the gate; ResumePendingAsync takes the
        // gate per conversation. Linked history is imported only while a linkextra reference is
        // stored.
        if (State == E2EDeviceState.Ready)
        {
            await ResumePendingAsync(ct).ConfigureAwait(false);
            if (_store.Contains("linkextra")) await ImportLinkedHistoryAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Rebuilds the conversation maps from meta/ records and the log cache from log/ records
    /// without contacting the server. A meta record with Group above 0 fills the group maps; any
    /// other fills the private maps.
    /// </summary>
    private void LoadLocal()
    {
        _device = _store.GetString("device") ?? "";
        foreach (var key in _store.Keys("meta/"))
        {
            var meta = Read(key, E2EJson.Default.E2EConversationMeta);
            if (meta is null) continue;
            lock (_peerOf)
            {
                if (meta.Group > 0)
                {
                    _groupOf[meta.Id] = meta.Group;
                    _conversationOfGroup[meta.Group] = meta.Id;
                    _ownerOf[meta.Id] = meta.Owner;
                    continue;
                }
                _peerOf[meta.Id] = meta.Peer;
                _conversationOf[meta.Peer] = meta.Id;
            }
        }
        foreach (var key in _store.Keys("log/"))
        {
            // Strips the four-character log/ prefix. NumberStyles.None rejects signs and spaces,
            // so log/42 yields user 42 while malformed keys are skipped.
            if (!int.TryParse(key[4..], NumberStyles.None, CultureInfo.InvariantCulture, out var user)) continue;
            var raw = _store.GetString(key);
            if (raw is null) continue;
            // These states were verified by RefreshLogLocked before being stored, so they are
            // cached as they are. A value that is not a JSON object is skipped.
            if (JsonNode.Parse(raw) is JsonObject log)
                lock (_logs) _logs[user] = log;
        }
    }

    /// <summary>
    /// Brings the device to Ready or NeedsLink. It creates device state if absent, reads the
    /// identity, fetches the verified own log, appends a genesis or log_add entry when the log
    /// lacks this device, and finally tops up key packages. Several mismatches wipe local state and
    /// recurse to start again as a new device.
    /// </summary>
    private async Task BootstrapLocked(CancellationToken ct)
    {
        // 绑定码只能使用一次。上次绑定中途退出时，本机回到未绑定状态重新开始。
        if (_store.Contains("linkpending")) ResetLocal();
        // No stored device state means a first run or a wiped store. create_device runs, and
        // Commit saves the returned device state.
        if (_device.Length == 0)
        {
            var batch = new Batch();
            Engine(new JsonObject { ["action"] = "create_device", ["user_id"] = UserId }, batch);
            Commit(batch);
        }
        // This batch is never committed, so identity only reads the current device state.
        _identity = Engine(new JsonObject { ["action"] = "identity" }, new Batch()) as JsonObject;

        // Null when neither the server nor this device has a log for the account.
        var head = await RefreshLogLocked(UserId, ct).ConfigureAwait(false);
        // 恢复已知账户时优先复用已有日志；本地失败后，可能存在已经计算此初始状态的内容相同条目。线性日志会拒绝任何另一份开头。
        if (head is null)
        {
            // A pendinglog left by an earlier run is sent again unchanged, so the same genesis
            // reaches the server rather than a second, different one.
            var pending = _store.GetString("pendinglog");
            var entries = pending is null ? null : JsonNode.Parse(pending) as JsonArray;
            if (entries is null)
            {
                // 服务器上没有日志、本机却已持有账户密钥时，这份密钥属于已删除或已重置的历史。
                if (_identity?["account_key"] is JsonValue)
                {
                    ResetLocal();
                    await BootstrapLocked(ct).ConfigureAwait(false);
                    return;
                }

                // Genesis entries are saved as pendinglog in the same commit as the device state
                // they created. A crash before the append therefore replays identical entries on
                // the next start.
                var genesis = new Batch();
                entries = (JsonArray)Engine(new JsonObject { ["action"] = "account_genesis", ["now_ms"] = _now() },
                    genesis)["entries"]!.DeepClone();
                genesis.Put("pendinglog", entries.ToJsonString());
                Commit(genesis);
            }
            await AppendLogLocked(entries, ct).ConfigureAwait(false);
            // Identity is read again because the genesis commit may have changed the device state.
            // The log is then refreshed to pick up the newly appended entries.
            _identity = Engine(new JsonObject { ["action"] = "identity" }, new Batch()) as JsonObject;
            head = await RefreshLogLocked(UserId, ct).ConfigureAwait(false);
        }
        if (head is not null && !ContainsDevice(head, MyIdentity()))
        {
            // The log exists but does not list this device, so a pendinglog from an interrupted
            // log_add is retried first.
            var pending = _store.GetString("pendinglog");
            if (pending is not null && JsonNode.Parse(pending) is JsonArray entries)
            {
                await AppendLogLocked(entries, ct).ConfigureAwait(false);
                head = await RefreshLogLocked(UserId, ct).ConfigureAwait(false);
            }
        }
        if (head is not null && !ContainsDevice(head, MyIdentity()))
        {
            // 本地撤销标记是一方面的证据。如果所有设备都被撤销，其他仍持有账户密钥的成员可以清除历史并从头开始。
            var dates = Read($"dates/{UserId}", E2EJson.Default.E2EDeviceDates);
            var deviceId = DeviceId;
            // The device dates record every device ever seen added to this account's log. If this
            // device appears there while it is absent from the log, it was revoked, so local state
            // is wiped and bootstrap restarts.
            if (deviceId is not null && dates?.Added.ContainsKey(deviceId) == true)
            {
                ResetLocal();
                await BootstrapLocked(ct).ConfigureAwait(false);
                return;
            }
            // Without an account key this device cannot sign a log_add for itself and has to be
            // linked from another device.
            if (_identity?["account_key"] is not JsonValue key)
            {
                SetState(E2EDeviceState.NeedsLink);
                return;
            }
            // The local account key differs from the one in the log, so the old keys are discarded
            // and bootstrap restarts.
            if (!string.Equals(key.GetValue<string>(), head["account_key"]?.GetValue<string>(),
                StringComparison.OrdinalIgnoreCase))
            {
                ResetLocal();
                await BootstrapLocked(ct).ConfigureAwait(false);
                return;
            }
            // log_add extends the current head with this device's identity. The entry is stored as
            // pendinglog in the same commit as the device state before posting, so an interrupted
            // append is resent.
            var batch = new Batch();
            var entry = Engine(new JsonObject
            {
                ["action"] = "log_add",
                ["head_seq"] = head["seq"]!.GetValue<long>(),
                ["head"] = head["head"]!.GetValue<string>(),
                ["device"] = MyIdentity(),
                ["now_ms"] = _now()
            }, batch).DeepClone();
            var entries = new JsonArray(entry);
            batch.Put("pendinglog", entries.ToJsonString());
            Commit(batch);
            await AppendLogLocked(entries, ct).ConfigureAwait(false);
            head = await RefreshLogLocked(UserId, ct).ConfigureAwait(false);
            // After the append and refresh the device has to appear in the log. Otherwise the
            // state is left unchanged and the error reaches StartAsync.
            if (head is null || !ContainsDevice(head, MyIdentity()))
                throw new E2EException("无法登记这台设备，请稍后重试");
        }
        // DevicesChanged fires on every successful bootstrap so device lists refresh. The
        // key-package upload follows, and its failures propagate to the caller.
        SetState(E2EDeviceState.Ready);
        DevicesChanged?.Invoke();
        await MaintainKeyPackagesLocked(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Posts entries to the account log. Success clears pendinglog. A non-transient rejection also
    /// clears it and is only logged. Transient errors propagate and leave pendinglog for the next
    /// bootstrap to resend.
    /// </summary>
    private async Task AppendLogLocked(JsonArray entries, CancellationToken ct)
    {
        try
        {
            await _server.PostAsync("log/append", new JsonObject { ["entries"] = entries.DeepClone() }, ct).ConfigureAwait(false);
            _store.Delete("pendinglog");
        }
        catch (ApiException ex) when (!IsTransient(ex))
        {
            // 拒绝后清掉重试标记，避免每次启动都回到这里。
            _store.Delete("pendinglog");
            AppLog.Info($"e2e log append rejected: {ex.Status} {ex.Message}");
        }
    }

    /// <summary>
    /// Asks the server how many unused packages this device has and whether a last-resort package
    /// is live. Nothing happens when at least MinPackages remain and the last-resort package
    /// exists.
    /// </summary>
    private async Task MaintainKeyPackagesLocked(CancellationToken ct)
    {
        var count = await _server.PostAsync("key-packages/count", new JsonObject { ["device_id"] = DeviceId }, ct)
            .ConfigureAwait(false);
        var available = count["count"]?.GetValue<int>() ?? 0;
        var lastResortLive = count["last_resort"]?.GetValue<bool>() == true;
        if (available >= MinPackages && lastResortLive) return;
        var batch = new Batch();
        var package = Engine(new JsonObject
        {
            ["action"] = "key_packages",
            ["count"] = Math.Clamp(TargetPackages - available, 1, 100),
            ["last_resort"] = !lastResortLive
        }, batch);
        // New private keys are committed before anything is uploaded, so packages the server hands
        // out have their keys saved locally.
        Commit(batch);
        // Sign reuses the emptied batch. Signing may change device state, which the second Commit
        // stores.
        var upload = Sign(new JsonObject
        {
            ["user_id"] = UserId,
            ["device_id"] = DeviceId,
            ["packages"] = package["packages"]!.DeepClone(),
            ["last_resort"] = package["last_resort"]?.DeepClone()
        }, batch);
        Commit(batch);
        await _server.PostAsync("key-packages/upload", upload, ct).ConfigureAwait(false);
    }

    /// <summary>重置账户：在日志尾部追加新的账户，再重新登记当前设备。</summary>
    public Task ResetAccountAsync(CancellationToken ct = default) => RunAsync(async token =>
    {
        // Reads the current head. With no log on the server, the reset is built on sequence 0 and
        // a fixed head string.
        var head = await RefreshLogLocked(UserId, token).ConfigureAwait(false);
        var batch = new Batch();
        var entries = (JsonArray)Engine(new JsonObject
        {
            ["action"] = "account_reset",
            ["head_seq"] = head?["seq"]?.GetValue<long>() ?? 0,
            ["head"] = head?["head"]?.GetValue<string>() ?? new string('0', 64),
            ["now_ms"] = _now()
        }, batch)["entries"]!.DeepClone();
        // The entries are stored as pendinglog before posting. The identity is then reread because
        // the reset changes device state, and BootstrapLocked registers this device again.
        batch.Put("pendinglog", entries.ToJsonString());
        Commit(batch);
        await AppendLogLocked(entries, token).ConfigureAwait(false);
        _identity = Engine(new JsonObject { ["action"] = "identity" }, new Batch()) as JsonObject;
        await BootstrapLocked(token).ConfigureAwait(false);
        return 0;
    }, ct);

    public Task RefreshLogAsync(int userId, CancellationToken ct = default) => RunAsync(async token =>
    {
        // 刷新前记下是否已就绪；只有已就绪的设备从自己的日志里消失时才重新登记。
        var wasReady = State == E2EDeviceState.Ready;
        await RefreshLogLocked(userId, token).ConfigureAwait(false);
        // Only a refresh of this user's own log, on a device that was Ready, can trigger
        // BootstrapLocked. That call may re-register or reset the device when it has vanished from
        // the log.
        if (userId == UserId && wasReady && OwnLog is { } own && !ContainsDevice(own, MyIdentity()))
            await BootstrapLocked(token).ConfigureAwait(false);
        return 0;
    }, ct);

    /// <summary>
    /// Returns the verified log for the user, or null when none exists locally or on the server.
    /// Starting from the last trusted state, it pages through log/get and lets the engine verify
    /// that each page extends that state. It commits the result page by page, then updates the
    /// cache and raises events.
    /// </summary>
    private async Task<JsonObject?> RefreshLogLocked(int userId, CancellationToken ct)
    {
        // 全新日志之间不存在渐进式确认。只有明确接受过这份日志，才允许丢弃新内容。
        var trusted = GetLog(userId);
        // The disk copy is used when the cache has nothing, so a restart continues from the
        // accepted state instead of accepting a brand-new log.
        if (trusted is null && _store.GetString($"log/{userId}") is { } raw)
            trusted = JsonNode.Parse(raw) as JsonObject;
        // Records whether an accepted state existed before. Notices for other users are only
        // recorded when it did, so a first fetch produces none.
        var hadHistory = trusted is not null;
        var events = new List<JsonNode>();
        var refreshedDates = Read($"dates/{userId}", E2EJson.Default.E2EDeviceDates) ?? new E2EDeviceDates();
        while (true)
        {
            // after is the trusted sequence number, or 0, so only entries beyond the accepted
            // state are requested.
            var response = await _server.PostAsync("log/get", new JsonObject
            {
                ["user_id"] = userId,
                ["after"] = trusted?["seq"]?.GetValue<long>() ?? 0
            }, ct).ConfigureAwait(false);
            if (response["entries"] is not JsonArray entries || entries.Count == 0) break;

            JsonNode verified;
            try
            {
                // verify_log runs without device state. It returns the new state and the events
                // (device added, revoked, account reset) the entries carry.
                verified = E2EEngine.Stateless(new JsonObject
                {
                    ["action"] = "verify_log",
                    ["user_id"] = userId,
                    ["trusted"] = trusted?.DeepClone(),
                    ["entries"] = entries.DeepClone()
                });
            }
            catch (E2EEngineException ex)
            {
                // 验证失败的条目不能替换可信日志。坏日志只会阻止发送和信任变更。
                lock (_logs) _logErrors.Add(userId);
                AppLog.Info($"e2e log of {userId} rejected: {ex.Message}");
                PeerChanged?.Invoke(userId);
                throw new E2ELogException(userId, "无法验证对方的设备列表，可能有人在冒充");
            }
            // The verified state becomes the base for the next page.
            trusted = (JsonObject)verified["state"]!.DeepClone();
            if (verified["events"] is JsonArray incoming)
                events.AddRange(incoming.Where(e => e is not null).Select(e => e!.DeepClone()));
            // Records when each added device was created, keyed by device id. ListDevices sorts by
            // it, and BootstrapLocked uses it to recognise a revoked device.
            foreach (var entry in entries)
            {
                if (entry?["op"]?.GetValue<string>() == "add"
                    && entry["device"]?.GetValue<string>() is { } addedDevice)
                    refreshedDates.Added[addedDevice] = entry["created"]?.GetValue<long>() ?? 0;
            }
            // 日志信任状态和设备登记日期作为一个本地批次保存，两者不会不一致。
            _store.Commit([
                ($"log/{userId}", Encoding.UTF8.GetBytes(trusted.ToJsonString())),
                ($"dates/{userId}", JsonSerializer.SerializeToUtf8Bytes(
                    refreshedDates, E2EJson.Default.E2EDeviceDates))
            ]);
            // A full page of 200 means more may follow, so the loop asks again after the new
            // sequence number. A page of 37 entries ends the loop.
            if (entries.Count < LogPage) break;
        }
        bool wasInvalid;
        // A successful refresh clears any earlier verification failure for this user.
        lock (_logs)
        {
            wasInvalid = _logErrors.Remove(userId);
            _logs[userId] = trusted;
        }
        // With no new events, PeerChanged still fires when the user had been marked invalid, so
        // the warning disappears.
        if (events.Count > 0) HandleLogEvents(userId, events, trusted, hadHistory);
        else if (wasInvalid) PeerChanged?.Invoke(userId);
        return trusted;
    }

    /// <summary>
    /// Turns log events into notices. For this user it only raises DevicesChanged. For other users
    /// nothing is recorded unless notify is set.
    /// </summary>
    private void HandleLogEvents(int userId, List<JsonNode> events, JsonObject? state, bool notify)
    {
        if (userId == UserId) { DevicesChanged?.Invoke(); return; }
        if (!notify) return;
        var notices = Read($"notices/{userId}", E2EJson.Default.E2ENoticeList) ?? new();
        var batch = new List<(string, byte[]?)>();
        foreach (var item in events)
        {
            switch (item["kind"]?.GetValue<string>())
            {
                case "device_added": notices.Items.Add(new() { Kind = "device", At = _now() }); break;
                case "device_revoked": notices.Items.Add(new() { Kind = "revoked", At = _now() }); break;
                case "account_reset":
                    notices.Items.Add(new() { Kind = "reset", At = _now() });
                    // state is the log after the refresh, so this is the new account key. If the
                    // user had been verified under a different key, sending to them is paused
                    // until MarkVerified or ResumeSending.
                    var replaced = state?["account_key"]?.GetValue<string>();
                    var verified = _store.GetString($"verified/{userId}");
                    if (verified is not null && !string.Equals(verified, replaced, StringComparison.OrdinalIgnoreCase))
                        batch.Add(($"paused/{userId}", "1"u8.ToArray()));
                    break;
            }
        }
        // Keeps the newest 30 notices; with 33, the oldest three are dropped.
        if (notices.Items.Count > 30) notices.Items.RemoveRange(0, notices.Items.Count - 30);
        batch.Add(($"notices/{userId}", JsonSerializer.SerializeToUtf8Bytes(
            notices, E2EJson.Default.E2ENoticeList)));
        // Pause flags and notices land in one commit. With no reset event, the batch holds only
        // the notices.
        _store.Commit(batch);
        PeerChanged?.Invoke(userId);
    }

    /// <summary>
    /// Flattens the devices of each distinct user's verified log into engine format; users without
    /// a log contribute none. The result is the device set a session has to contain.
    /// </summary>
    private JsonArray Expected(IEnumerable<int> users)
    {
        var array = new JsonArray();
        foreach (var user in users.Distinct())
            if (GetLog(user)?["devices"] is JsonArray devices)
                foreach (var device in devices) array.Add(ToEngine(device!));
        return array;
    }

    /// <summary>
    /// Maps each distinct user id, as an invariant string, to the formatted sequence and head of
    /// that user's verified log. Users without a log are left out. The map is embedded in outgoing
    /// payloads so receivers can check it.
    /// </summary>
    private Dictionary<string, string> Heads(IEnumerable<int> users)
    {
        var heads = new Dictionary<string, string>();
        foreach (var user in users.Distinct())
        {
            var log = GetLog(user);
            if (log is not null)
                heads[user.ToString(CultureInfo.InvariantCulture)]
                    = E2EPayloads.FormatHead(log["seq"]!.GetValue<long>(), log["head"]!.GetValue<string>());
        }
        return heads;
    }

    /// <summary>应用启动和打开会话后提供联系人，使未验证状态即使离线也能显示。</summary>
    public void RememberConversation(long conversationId, int peer)
    {
        // Returns early when the mapping is already known, so the store is not rewritten.
        // Otherwise the meta record is saved for LoadLocal.
        lock (_peerOf)
        {
            if (_peerOf.TryGetValue(conversationId, out var existingPeer) && existingPeer == peer) return;
            _peerOf[conversationId] = peer;
            _conversationOf[peer] = conversationId;
        }
        _store.Put($"meta/{conversationId}", JsonSerializer.SerializeToUtf8Bytes(
            new E2EConversationMeta { Id = conversationId, Peer = peer }, E2EJson.Default.E2EConversationMeta));
    }

    /// <summary>
    /// 0 when the peer has no known conversation.
    /// </summary>
    public long ConversationFor(int peer)
        { lock (_peerOf) return _conversationOf.GetValueOrDefault(peer); }
    public int PeerOf(long conversationId)
        { lock (_peerOf) return _peerOf.GetValueOrDefault(conversationId); }

    public void RememberGroupConversation(long conversationId, int groupId, int owner = 0)
    {
        lock (_peerOf)
        {
            // No write is needed when the group matches and the owner is either unspecified (0) or
            // unchanged. For example, a known owner 7 with owner 0 returns here, while owner 9
            // updates.
            if (_groupOf.TryGetValue(conversationId, out var existing)
                && existing == groupId
                && (owner == 0 || _ownerOf.GetValueOrDefault(conversationId) == owner))
                return;
            // Owner 0 keeps whatever owner was already known.
            owner = owner == 0 ? _ownerOf.GetValueOrDefault(conversationId) : owner;
            _groupOf[conversationId] = groupId;
            _conversationOfGroup[groupId] = conversationId;
            _ownerOf[conversationId] = owner;
        }
        _store.Put($"meta/{conversationId}", JsonSerializer.SerializeToUtf8Bytes(
            new E2EConversationMeta { Id = conversationId, Group = groupId, Owner = owner },
            E2EJson.Default.E2EConversationMeta));
    }

    public long ConversationForGroup(int groupId)
        { lock (_peerOf) return _conversationOfGroup.GetValueOrDefault(groupId); }

    public int GroupOf(long conversationId)
        { lock (_peerOf) return _groupOf.GetValueOrDefault(conversationId); }

    /// <summary>目标对应的会话编号，未知时为 0。群聊只认群编号。</summary>
    public long ConversationFor(E2ETarget target)
        => target.IsGroup ? ConversationForGroup(target.Group) : ConversationFor(target.Peer);

    /// <summary>会话编号反查目标，群会话也能识别。附件缓存与发送路径要用它。</summary>
    public E2ETarget? TargetOf(long conversationId)
    {
        // A conversation is checked as private first. A value of 0, or no entry in either map,
        // gives null.
        lock (_peerOf)
        {
            if (_peerOf.TryGetValue(conversationId, out var peer) && peer > 0)
                return E2ETarget.Private(peer);
            if (_groupOf.TryGetValue(conversationId, out var group) && group > 0)
                return E2ETarget.OfGroup(group);
            return null;
        }
    }

    /// <summary>目标参加会话的设备所属用户。私聊只有双方。</summary>
    private int[] Participants(long cid, E2ETarget target)
    {
        // A private chat is always this user and the peer. A group uses the members cached by
        // FetchGroupAsync plus this user, deduplicated. With no cached members, only this user is
        // returned.
        if (!target.IsGroup) return [UserId, target.Peer];
        lock (_peerOf)
        {
            return _membersOf.TryGetValue(cid, out var members)
                ? members.Append(UserId).Distinct().ToArray()
                : [UserId];
        }
    }

    /// <summary>群会话的群主用户编号。</summary>
    private int OwnerOf(long cid)
        { lock (_peerOf) return _ownerOf.GetValueOrDefault(cid); }

    public async Task<E2EChatStatus> OpenPrivateAsync(int peer, CancellationToken ct = default)
    {
        // Without usable engine state, or for a chat with oneself, only the envelope is read and
        // no gate is taken. An active conversation then reports NeedsLink, with a preparing
        // message while Off and the last error otherwise.
        if (State is E2EDeviceState.Unavailable or E2EDeviceState.Off or E2EDeviceState.Error || peer == UserId)
        {
            var (overview, enabled) = await FetchConversationAsync(peer, ct).ConfigureAwait(false);
            if (!enabled) return new(E2EChatMode.Plain, 0, false, false, null);
            var id = overview["id"]!.GetValue<long>();
            return overview["active"]?.GetValue<bool>() == true
                ? new(E2EChatMode.NeedsLink, id, false, false,
                    State == E2EDeviceState.Off ? "正在准备端到端加密…" : LastError)
                : PlainOrOff(id, overview);
        }
        // 详情页打开时对方可能正在切换加密。先读一份最新信封，再据此选模式或加入会话。
        var status = await RunAsync(async token =>
        {
            var (conv, enabled) = await FetchConversationAsync(peer, token).ConfigureAwait(false);
            if (!enabled) return new E2EChatStatus(E2EChatMode.Plain, 0, false, false, null);
            long cid = conv["id"]!.GetValue<long>();
            bool serverActive = conv["active"]?.GetValue<bool>() == true;
            // A device that is not Ready can only read: an active session needs linking; otherwise
            // the chat is plain or off.
            if (State != E2EDeviceState.Ready)
                return serverActive
                    ? new E2EChatStatus(E2EChatMode.NeedsLink, cid, false, false, null)
                    : PlainOrOff(cid, conv);
            // 会话已关闭时先追平本机事件，再按最新信封判断。
            if (IsOff(conv))
            {
                // Catching up may replay a later start event, so the envelope is fetched again
                // before deciding.
                await SyncLocked(cid, token).ConfigureAwait(false);
                (conv, enabled) = await FetchConversationAsync(peer, token).ConfigureAwait(false);
                if (!enabled) return new E2EChatStatus(E2EChatMode.Plain, 0, false, false, null);
                if (IsOff(conv)) return PlainOrOff(cid, conv);
            }
            try
            {
                // Refreshes the own log first, then the peer's. A peer without any log is reported
                // as not upgraded. A failed verification becomes a LogError status rather than an
                // exception.
                await RefreshLogLocked(UserId, token).ConfigureAwait(false);
                if (await RefreshLogLocked(peer, token).ConfigureAwait(false) is null)
                    return new E2EChatStatus(E2EChatMode.PeerNotUpgraded, cid, false, false, null);
            }
            catch (E2ELogException ex) { return new(E2EChatMode.LogError, cid, false, false, ex.Message); }
            // 刷新日志期间会话可能已经推进，再同步一次。
            await SyncLocked(cid, token).ConfigureAwait(false);
            return BuildStatus(cid, peer, conv);
        }, ct).ConfigureAwait(false);

        // 同步成功后广播会话，界面据此刷新加密状态。
        if (status.ConversationId > 0)
            ConversationSynced?.Invoke(status.ConversationId);
        // Runs after the gate is released, because each resend takes the gate through SendAsync.
        await DrainResendAsync(ct).ConfigureAwait(false);
        return status;
    }

    /// <summary>打开群聊：读取群会话信封，追平事件并刷新成员日志后给出加密状态。</summary>
    public async Task<E2EChatStatus> OpenGroupAsync(int groupId, CancellationToken ct = default)
    {
        // As with private chats, a device without usable state only reads the envelope. Owner,
        // member count and the active flag are reported from that envelope.
        if (State is E2EDeviceState.Unavailable or E2EDeviceState.Off or E2EDeviceState.Error)
        {
            var (overview, enabled) = await FetchGroupAsync(groupId, ct).ConfigureAwait(false);
            if (!enabled) return new(E2EChatMode.Plain, 0, false, false, null);
            var id = overview["id"]!.GetValue<long>();
            return overview["active"]?.GetValue<bool>() == true
                ? GroupStatus(E2EChatMode.NeedsLink, id, overview, State == E2EDeviceState.Off ? "正在准备端到端加密…" : LastError)
                : GroupStatus(E2EChatMode.Plain, id, overview);
        }
        // 与私聊同理：先读一份最新信封，再决定模式。
        var status = await RunAsync(async token =>
        {
            var (conv, enabled) = await FetchGroupAsync(groupId, token).ConfigureAwait(false);
            if (!enabled) return new E2EChatStatus(E2EChatMode.Plain, 0, false, false, null);
            var cid = conv["id"]!.GetValue<long>();
            if (State != E2EDeviceState.Ready)
                return GroupStatus(conv["active"]?.GetValue<bool>() == true
                    ? E2EChatMode.NeedsLink : E2EChatMode.Plain, cid, conv);
            // 先把这个会话追平，再按新信封建状态。
            await SyncLocked(cid, token).ConfigureAwait(false);
            (conv, _) = await FetchGroupAsync(groupId, token).ConfigureAwait(false);
            // 同步之后逐个刷新每位成员的设备日志。
            try
            {
                // Refreshes every participant's log in turn. The first verification failure stops
                // the loop and becomes LogError, worded differently when it is this user's own
                // log.
                foreach (var uid in Participants(cid, E2ETarget.OfGroup(groupId)))
                    await RefreshLogLocked(uid, token).ConfigureAwait(false);
            }
            catch (E2ELogException ex)
            {
                return GroupStatus(E2EChatMode.LogError, cid, conv, ex.UserId == UserId
                    ? "无法验证自己的设备列表" : "无法验证某位成员的设备列表，可能有人在冒充");
            }
            return BuildGroupStatus(cid, conv);
        }, ct).ConfigureAwait(false);
        if (status.ConversationId > 0)
            ConversationSynced?.Invoke(status.ConversationId);
        await DrainResendAsync(ct).ConfigureAwait(false);
        return status;
    }

    // 会话未激活且服务器标记了 off，表示有人关闭了端到端加密。
    private static bool IsOff(JsonObject conv) =>
        conv["active"]?.GetValue<bool>() != true && conv["off"]?.GetValue<bool>() == true;

    /// <summary>
    /// Off status carries the user who turned encryption off, or 0 when the envelope does not say.
    /// </summary>
    private static E2EChatStatus PlainOrOff(long cid, JsonObject conv) => IsOff(conv)
        ? new(E2EChatMode.Off, cid, false, false, null, 0, 0, false,
            conv["off_by"]?.GetValue<int>() ?? 0)
        : new(E2EChatMode.Plain, cid, false, false, null);

    private E2EChatStatus BuildStatus(long cid, int peer, JsonObject conv)
    {
        if (IsOff(conv)) return PlainOrOff(cid, conv);
        var active = conv["active"]?.GetValue<bool>() == true;
        var hasSession = _store.Contains($"conv/{cid}");
        var inRoster = RosterContainsMe(conv["roster"]);
        // Encrypted whenever a local session exists, the server is not active, or the roster lists
        // this device. WaitingJoin only when the server is active, the roster lacks this device
        // and no local state exists. For example, active with no conv/ record and not in the
        // roster gives WaitingJoin. A log error for the peer or for this user overrides either
        // mode.
        var mode = hasSession || !active || inRoster
            ? E2EChatMode.Encrypted : E2EChatMode.WaitingJoin;
        if (HasLogError(peer)) mode = E2EChatMode.LogError;
        return new E2EChatStatus(mode, cid, IsPaused(peer), IsVerified(peer),
            mode == E2EChatMode.LogError ? "无法验证设备列表，可能有人在冒充" : null);
    }

    /// <summary>
    /// Throws when the reply has no conversation object, and remembers a positive id for the peer.
    /// Called both inside and outside the gate.
    /// </summary>
    private async Task<(JsonObject Conversation, bool Enabled)> FetchConversationAsync(
        int peer, CancellationToken ct)
    {
        var result = await _server.PostAsync("conversation/private", new JsonObject { ["peer_id"] = peer }, ct)
            .ConfigureAwait(false);
        var conv = result["conversation"] as JsonObject
            ?? throw new E2EException("服务器没有返回加密会话");
        var enabled = result["enabled"]?.GetValue<bool>() == true;
        if (conv["id"]?.GetValue<long>() is { } id and > 0) RememberConversation(id, peer);
        return (conv, enabled);
    }

    /// <summary>
    /// Besides remembering the group, this caches the owner and members, so Participants and
    /// OwnerOf follow the latest envelope. Null member entries are skipped, and a missing array
    /// means no members.
    /// </summary>
    private async Task<(JsonObject Conversation, bool Enabled)> FetchGroupAsync(
        int groupId, CancellationToken ct)
    {
        var result = await _server.PostAsync("conversation/group", new JsonObject { ["group_id"] = groupId }, ct)
            .ConfigureAwait(false);
        var conv = result["conversation"] as JsonObject
            ?? throw new E2EException("服务器没有返回加密会话");
        var enabled = result["enabled"]?.GetValue<bool>() == true;
        if (conv["id"]?.GetValue<long>() is { } id and > 0)
        {
            var owner = conv["owner_id"]?.GetValue<int>() ?? 0;
            RememberGroupConversation(id, groupId, owner);
            var members = (conv["members"] as JsonArray ?? new JsonArray())
                .Where(m => m != null).Select(m => m!.GetValue<int>()).ToArray();
            // 成员变化会连带更换会话密钥。范围必须跟着缓存更新，离开的人才进不了 Expected。
            lock (_peerOf) _membersOf[id] = members;
        }
        return (conv, enabled);
    }

    /// <summary>
    /// The member count comes from the envelope's members array, 0 when absent.
    /// </summary>
    private static E2EChatStatus GroupStatus(E2EChatMode mode, long cid, JsonObject conv,
        string? error = null)
        => new(mode, cid, false, false, error, conv["owner_id"]?.GetValue<int>() ?? 0,
            (conv["members"] as JsonArray)?.Count ?? 0, conv["active"]?.GetValue<bool>() is true);

    private E2EChatStatus BuildGroupStatus(long cid, JsonObject conv)
    {
        if (conv["active"]?.GetValue<bool>() != true)
        {
            // A group that is inactive on the server and has no local session is a plain group.
            if (!_store.Contains($"conv/{cid}")) return GroupStatus(E2EChatMode.Plain, cid, conv);
            // 本机还有旧会话，却在服务器看来已经结束。不能当作没开过端到端发送明文。
            return GroupStatus(E2EChatMode.LogError, cid, conv,
                "无法确认群主已结束端到端加密，可能有人在冒充，已停止发送");
        }
        var inRoster = RosterContainsMe(conv["roster"]);
        return GroupStatus(inRoster ? E2EChatMode.Encrypted : E2EChatMode.WaitingJoin, cid, conv);
    }

    /// <summary>对会话做一次常规追赶同步，不进行发送，也不探测自助加入。</summary>
    public async Task SyncConversationAsync(long conversationId, CancellationToken ct = default)
    {
        // Returns without syncing when the device is not Ready or the conversation id is not
        // mapped to a peer or group.
        if (State != E2EDeviceState.Ready || TargetOf(conversationId) is null) return;
        await RunAsync(async token =>
        {
            await SyncLocked(conversationId, token).ConfigureAwait(false);
            return 0;
        }, ct).ConfigureAwait(false);
        // The event is raised after the gate is released.
        ConversationSynced?.Invoke(conversationId);
        await DrainResendAsync(ct).ConfigureAwait(false);
    }

    /// <summary>本机访问密文日志的序列号，用于判断会话切换时旧同步已经完成。</summary>
    public long CursorOf(long conversationId) => ReadLong($"cursor/{conversationId}");

    /// <summary>
    /// Delivers this conversation's queued requests, then pages through events after the stored
    /// cursor, applying each event and advancing the cursor one event at a time.
    /// </summary>
    private async Task SyncLocked(long cid, CancellationToken ct)
    {
        // Conversations not mapped to a target are ignored.
        if (TargetOf(cid) is not { } target) return;
        // 先补发。否则远端先推进序列号，原本的等待消息会丢。
        if (target.IsGroup)
        {
            // FetchGroupAsync 会重建 _ownerOf；群主换人后这里必须重读，避免继续按旧群主处理事件。
            await FetchGroupAsync(target.Group, ct).ConfigureAwait(false);
        }
        await FlushPendingLocked(cid, target, ct).ConfigureAwait(false);
        // Queued requests have gone out by now. A transient failure there throws
        // E2EQueuedException out of this sync, leaving the cursor where it was. Events are
        // requested after the stored cursor, or from 0 when none is stored.
        var cursor = CursorOf(cid);
        var users = Participants(cid, target);
        // One context per sync, so each user's log is refreshed at most once however many events
        // need it.
        var context = new SyncContext(target, users, OwnerOf(cid));
        var stored = new List<long>();
        var groupChanged = false;
        var privateChanged = false;
        // Keeps paging until the server returns no events.
        while (true)
        {
            var response = await _server.PostAsync("conversation/events", new JsonObject
            {
                ["conversation_id"] = cid,
                ["after"] = cursor
            }, ct).ConfigureAwait(false);
            if (response["events"] is not JsonArray events || events.Count == 0) break;
            foreach (var node in events.OfType<JsonObject>())
            {
                var seq = node["seq"]!.GetValue<long>();
                // Events at or below the cursor were already handled and are skipped.
                if (seq <= cursor) continue;
                // Each event gets its own batch. Engine state changes, the message record and the
                // new cursor are committed together, so after a crash an event is either applied
                // or replayed.
                var batch = new Batch();
                if (await ProcessEventLocked(cid, node, batch, context, ct).ConfigureAwait(false)) stored.Add(seq);
                // Start, commit and disable change group membership or mode, so the group view is
                // told to refresh.
                groupChanged |= target.IsGroup && node["kind"]?.GetValue<string>() is "start" or "commit" or "disable";
                // 私聊用同一事件流通知用户详情页刷新胶囊，不开第二条轮询。
                privateChanged |= !target.IsGroup && node["kind"]?.GetValue<string>() is "start" or "disable";
                batch.Put($"cursor/{cid}", seq.ToString(CultureInfo.InvariantCulture));
                Commit(batch);
                cursor = seq;
            }
        }
        // Notifications fire once after all pages, not once per event.
        if (stored.Count > 0) MessagesStored?.Invoke(cid, stored);
        if (groupChanged) GroupChanged?.Invoke(target.Group);
        if (privateChanged) PrivateChanged?.Invoke(target.Peer);
    }

    /// <summary>一次同步里可能要验证上百条消息，把每位用户的日志只刷新一遍。</summary>
    private async Task RefreshOnce(SyncContext context, IEnumerable<int> users, CancellationToken ct)
    {
        // Refreshed records the users already refreshed in this sync. For example, users 3, 5, 3
        // followed by a later call with 5 refresh 3 and 5 once each.
        foreach (var user in users.Distinct())
            if (context.Refreshed.Add(user))
                await RefreshLogLocked(user, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Refreshes every participant once, then computes the device set from their verified logs.
    /// </summary>
    private async Task<JsonArray> ExpectedFresh(SyncContext context, CancellationToken ct)
    {
        await RefreshOnce(context, context.Users, ct).ConfigureAwait(false);
        return Expected(context.Users);
    }

    /// <summary>群事件自带名册时，名册里每台设备都在其所属用户的日志中，才按名册作为应加入的设备；否则用本地计算的设备集合。</summary>
    private async Task<JsonArray> ExpectedForEvent(JsonObject e, SyncContext context,
        CancellationToken ct)
    {
        // Private chats, and group events without a roster, use the locally computed set.
        var expected = await ExpectedFresh(context, ct).ConfigureAwait(false);
        if (!context.Target.IsGroup || e["roster"] is not JsonArray roster || roster.Count == 0)
            return expected;
        // Roster entries may be in server format, so they are normalised first and their users'
        // logs refreshed.
        var devices = roster.Where(d => d != null).Select(d => ToEngine(d!)).ToList();
        await RefreshOnce(context, devices.Select(d => d["user"]!.GetValue<int>()),
            ct).ConfigureAwait(false);
        // If a single roster device is missing from its owner's verified log, or a user has no
        // log, the local set is used instead.
        return devices.All(d => GetLog(d["user"]!.GetValue<int>()) is { } log
            && ContainsDevice(log, d))
            ? new JsonArray([.. devices.Cast<JsonNode?>()]) : expected;
    }

    /// <summary>
    /// Applies one conversation event inside the caller's batch and returns true only when a
    /// message record was written. Guards are evaluated top to bottom, so their order matters. For
    /// commit, the own-device case wins over the no-session case, which wins over applying the
    /// commit.
    /// </summary>
    private async Task<bool> ProcessEventLocked(long cid, JsonObject e, Batch batch,
        SyncContext context, CancellationToken ct)
    {
        var seq = e["seq"]!.GetValue<long>();
        var kind = e["kind"]?.GetValue<string>();
        var sender = e["user_id"]?.GetValue<int>() ?? 0;
        var senderDevice = e["device_id"]?.GetValue<string>() ?? "";
        // An event counts as mine only when both user and device match; another device of the same
        // user counts as foreign.
        var mine = sender == UserId
            && string.Equals(senderDevice, DeviceId, StringComparison.OrdinalIgnoreCase);
        // Looks at this batch first, so a session dropped or created earlier in the same batch is
        // seen.
        var hasSession = HasSession(cid, batch);

        switch (kind)
        {
            // Own start events are skipped because StartLocked already stored the session.
            case "start" when mine:
                return false;
            case "start":
                // 名册包含本机时由 OpenMLS 验证 Welcome 后加入；否则丢弃本机残留的旧会话。
                if (RosterContainsMe(e["roster"])) await JoinLocked(cid, e, batch, context, ct).ConfigureAwait(false);
                else if (hasSession) batch.Conversations[cid] = null;
                return false;
            // Own commits are settled by DeliverLocked through resolve_commit.
            case "commit" when mine:
                return false;
            // Without a session, a commit is usable only as a way in, when it carries a Welcome
            // and the roster lists this device.
            case "commit" when !hasSession:
                if (RosterContainsMe(e["roster"]) && e["welcome"] is JsonValue)
                    await JoinLocked(cid, e, batch, context, ct).ConfigureAwait(false);
                return false;
            case "commit":
            {
                // The expected set from ExpectedForEvent is passed along, so the engine has the
                // device set taken from verified logs.
                var expected = await ExpectedForEvent(e, context, ct).ConfigureAwait(false);
                try
                {
                    Engine(new JsonObject
                    {
                        ["action"] = "apply_commit",
                        ["frame"] = e["frame"]?.DeepClone(),
                        ["expected"] = expected
                    }, batch, cid);
                }
                catch (E2EEngineException ex)
                {
                    AppLog.Info($"e2e apply_commit {cid}#{seq} failed: {ex.Message}");
                    // 提交应用失败时，若这次提交带有给本机的 Welcome，改用它重新加入；否则丢弃会话。
                    if (RosterContainsMe(e["roster"]) && e["welcome"] is JsonValue &&
                        await TryJoin(cid, e, batch, context, ct).ConfigureAwait(false)) return false;
                    // Neither applying nor rejoining worked, so the local session is dropped and
                    // later messages are recorded as not joined.
                    batch.Conversations[cid] = null;
                }
                return false;
            }
            // Private chats drop the session on any disable event, without applying a frame.
            case "disable" when !context.Target.IsGroup:
                batch.Conversations[cid] = null;
                return false;
            case "disable" when mine:
                batch.Conversations[cid] = null;
                return false;
            // Another member's disable is applied first. The session is dropped only if the engine
            // accepts the frame; a failure leaves it in place.
            case "disable" when hasSession:
                try
                {
                    Engine(new JsonObject { ["action"] = "apply_disable", ["frame"] = e["frame"]?.DeepClone() }, batch, cid);
                    batch.Conversations[cid] = null;
                }
                catch (E2EEngineException ex)
                {
                    AppLog.Info($"e2e apply_disable {cid}#{seq} failed: {ex.Message}");
                }
                return false;
            case "disable":
                return false;
            // Own messages are skipped because DeliverLocked wrote their record when the append
            // succeeded.
            case "message" when mine:
                return false;
            case "message":
                break;
            // Unknown kinds are ignored but still advance the cursor in SyncLocked.
            default:
                return false;
        }

        var record = new E2EMessageRecord { Seq = seq, SenderUser = sender, SenderDevice = senderDevice };
        // Without a session the message is stored as Failed and marked NotJoined.
        if (!hasSession)
        {
            record.Failed = true;
            record.NotJoined = true;
        }
        else await OpenMessageLocked(cid, e, record, batch, context, ct).ConfigureAwait(false);
        // 成功解密后绝不能写回失败标记；重启时重新解密可能再次瞬时失败，
        // 进而把原本精确的信封和结构化正文覆盖成不可恢复的解密失败。
        if (record.Failed && GetMessage(cid, seq) is { Record.Payload.Length: > 0 }) return false;
        // Stored under msg/{cid}/{seq} in the event's batch and committed together with the
        // cursor.
        batch.Put($"msg/{cid}/{seq}", JsonSerializer.SerializeToUtf8Bytes(
            record, E2EJson.Default.E2EMessageRecord));
        return true;
    }

    /// <summary>
    /// Join failures are only logged; the event still counts as handled and the cursor moves on.
    /// </summary>
    private async Task JoinLocked(long cid, JsonObject e, Batch batch, SyncContext context,
        CancellationToken ct)
    {
        if (!await TryJoin(cid, e, batch, context, ct).ConfigureAwait(false))
            AppLog.Info($"e2e join {cid}#{e["seq"]} failed");
    }

    /// <summary>
    /// join: true makes Engine start from empty conversation state, so a successful join replaces
    /// any stale session. Returns false when the engine rejects the Welcome.
    /// </summary>
    private async Task<bool> TryJoin(long cid, JsonObject e, Batch batch, SyncContext context,
        CancellationToken ct)
    {
        var expected = await ExpectedForEvent(e, context, ct).ConfigureAwait(false);
        try
        {
            Engine(new JsonObject
            {
                ["action"] = "join",
                ["kind"] = Kind(context.Target, context.Owner),
                ["session_id"] = e["session_id"]?.DeepClone(),
                ["welcome"] = e["welcome"]?.DeepClone(),
                ["expected"] = expected
            }, batch, cid, join: true);
            return true;
        }
        catch (E2EEngineException ex)
        {
            AppLog.Info("e2e join failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Decrypts a message using the conversation id and chat type as associated data, then checks
    /// the sender and the log heads the payload quotes. Decryption and sender mismatches mark the
    /// record Failed rather than throwing.
    /// </summary>
    private async Task OpenMessageLocked(long cid, JsonObject e, E2EMessageRecord record,
        Batch batch, SyncContext context, CancellationToken ct)
    {
        var group = context.Target.IsGroup;
        JsonNode opened;
        try
        {
            opened = Engine(new JsonObject
            {
                ["action"] = "open",
                ["frame"] = e["frame"]?.DeepClone(),
                ["aad"] = E2EPayloads.Aad(cid, group)
            }, batch, cid);
        }
        catch (E2EEngineException ex)
        {
            AppLog.Info($"e2e open {cid}#{record.Seq} failed: {ex.Message}");
            record.Failed = true;
            return;
        }
        // The sender identity comes from the decrypted content, not from the envelope.
        var sender = opened["sender"]?["user"]?.GetValue<int>() ?? 0;
        var senderDevice = opened["sender"]?["device"]?.GetValue<string>() ?? "";
        // The engine returns the plaintext as base64.
        var plain = Convert.FromBase64String(opened["payload"]!.GetValue<string>());
        var payload = E2EPayloads.Parse(plain);
        // 解密出的发送者必须与信封一致；私聊只接受双方自己发出的消息。
        if (payload is null || sender != record.SenderUser ||
            (!group && sender != UserId && sender != context.Target.Peer) ||
            !string.Equals(senderDevice, record.SenderDevice, StringComparison.OrdinalIgnoreCase))
        {
            record.Failed = true;
            return;
        }

        // Kept as the exact UTF-8 text so GetMessage can parse it again later.
        record.Payload = Encoding.UTF8.GetString(plain);
        // 线性日志只在有人追加时才扩展。先追上每一位参加方的日志，新的撤销行才会被看到；
        // 再取日志头去核对这条消息绑定的序列号和哈希。追平后仍不一致，说明内容确实被动过。
        var participants = context.Users.Append(sender).Distinct().ToArray();
        // The first check uses cached heads. Users whose logs look behind are refreshed once and
        // the check runs again. A verification failure during that refresh counts as a mismatch.
        var (verdict, lagging) = E2EPayloads.CheckHeads(payload.Heads, participants, KnownHead);
        if (verdict == E2EPayloads.HeadsVerdict.NeedsRefresh)
        {
            try
            {
                foreach (var user in lagging) await RefreshLogLocked(user, ct).ConfigureAwait(false);
                (verdict, lagging) = E2EPayloads.CheckHeads(payload.Heads, participants, KnownHead, true);
            }
            catch (E2ELogException) { verdict = E2EPayloads.HeadsVerdict.Mismatch; }
        }
        if (verdict == E2EPayloads.HeadsVerdict.Mismatch)
        {
            // 不直接把消息标为失败，只标记日志头不一致；私聊另记一条提示。
            record.HeadsMismatch = true;
            if (!group) AddNotice(context.Target.Peer, "mismatch");
        }

        // A revoke marks its target record and leaves the preview alone. Any other message
        // replaces the chat preview with itself.
        if (payload.Type == "revoke" && payload.TargetSeq is { } target)
            MarkRevoked(cid, target, sender, batch);
        else
            batch.Put(PreviewKey(context.Target), JsonSerializer.SerializeToUtf8Bytes(new E2EPreview
            {
                Seq = record.Seq,
                Text = E2EPayloads.Preview(payload)
            }, E2EJson.Default.E2EPreview));
    }

    private static string PreviewKey(E2ETarget target) => target.IsGroup
        ? $"gpreview/{target.Group}" : $"preview/{target.Peer}";

    /// <summary>
    /// Null for users without a verified log.
    /// </summary>
    private (long Seq, string Head)? KnownHead(int uid)
    {
        var log = GetLog(uid);
        return log is null ? null : (log["seq"]!.GetValue<long>(), log["head"]!.GetValue<string>());
    }

    private void MarkRevoked(long cid, long target, int sender, Batch batch)
    {
        // Uncommitted writes in the batch take precedence over the stored record.
        var key = $"msg/{cid}/{target}";
        var raw = batch.Find(key) ?? _store.Get(key);
        if (raw is null) return;
        E2EMessageRecord? record;
        try { record = JsonSerializer.Deserialize(raw, E2EJson.Default.E2EMessageRecord); }
        catch (JsonException) { return; }
        // Only the original sender can revoke a record. Missing or unreadable records are left
        // alone.
        if (record is null || record.SenderUser != sender) return;
        record.Revoked = true;
        batch.Put(key, JsonSerializer.SerializeToUtf8Bytes(record, E2EJson.Default.E2EMessageRecord));
    }

    private void AddNotice(int peer, string kind)
    {
        var notices = Read($"notices/{peer}", E2EJson.Default.E2ENoticeList) ?? new();
        var last = notices.Items.LastOrDefault();
        // Repeats of the same kind within 60 seconds are dropped. Mismatch notices at 0 s and 30 s
        // give one entry, and a third at 61 s gives another. Notices are written straight to the
        // store, outside any batch.
        if (last?.Kind == kind && _now() - last.At < 60000) return;
        notices.Items.Add(new E2ENotice { Kind = kind, At = _now() });
        _store.Put($"notices/{peer}", JsonSerializer.SerializeToUtf8Bytes(notices, E2EJson.Default.E2ENoticeList));
        PeerChanged?.Invoke(peer);
    }

    public Task<long> SendTextAsync(int peer, string text, E2EQuote? quote = null, CancellationToken ct = default)
        => SendTextAsync(E2ETarget.Private(peer), text, quote, ct);

    public Task<long> SendTextAsync(E2ETarget target, string text, E2EQuote? quote = null,
        CancellationToken ct = default)
        => SendAsync(target, new E2EPayload { Type = "text", Text = text, Quote = quote }, ct);

    public Task<long> RevokeAsync(int peer, long targetSeq, CancellationToken ct = default)
        => RevokeAsync(E2ETarget.Private(peer), targetSeq, ct);

    /// <summary>
    /// A revoke is sent as its own encrypted payload that names the target sequence.
    /// </summary>
    public Task<long> RevokeAsync(E2ETarget target, long targetSeq, CancellationToken ct = default)
        => SendAsync(target, new E2EPayload { Type = "revoke", TargetSeq = targetSeq }, ct);

    /// <summary>发给私聊对端。消息在发到服务器前先落盘。</summary>
    public async Task<long> SendAsync(int peer, E2EPayload payload, CancellationToken ct = default) =>
        await SendAsync(E2ETarget.Private(peer), payload, ct).ConfigureAwait(false);

    /// <summary>统一发送入口。目标可以是私聊对端或群。</summary>
    public async Task<long> SendAsync(E2ETarget target, E2EPayload payload, CancellationToken ct = default)
    {
        // Id and send time are filled in once, so a retry of the same payload keeps both.
        if (payload.Id.Length == 0) payload.Id = E2EPayloads.NewId();
        if (payload.SentAt == 0) payload.SentAt = _now();
        var label = payload.Type == "text" ? payload.Text ?? "" : E2EPayloads.Preview(payload);
        // 撤销不是一条会显示的消息，记下来反而会多出一层失败提示。
        var track = payload.Type != "revoke";
        if (track) SetOutgoing(new(payload.Id, target.Peer, label, "发送中", false, target.Group));
        // 本地暂存连载荷一起的目标，这样重启后撤销消息也能送到对端。
        var outbox = OutboxKey(payload.Id);
        // The outbox record is written before the gate is taken. A crash or cancellation before
        // encryption therefore leaves it for ResumePendingAsync to resend.
        _store.Put(outbox, JsonSerializer.SerializeToUtf8Bytes(new E2EOutboxItem
        {
            Peer = target.Peer,
            Group = target.Group,
            Payload = Encoding.UTF8.GetString(
                JsonSerializer.SerializeToUtf8Bytes(payload, E2EJson.Default.E2EPayload))
        }, E2EJson.Default.E2EOutboxItem));
        try
        {
            // SendLocked runs under the gate; on success it returns the server sequence number.
            var seq = await RunAsync(token => SendLocked(target, payload, token), ct)
                .ConfigureAwait(false);
            _store.Delete(outbox);
            if (track) RemoveOutgoing(payload.Id);
            // Messages parked in _resend during the sync go out after this one.
            await DrainResendAsync(ct).ConfigureAwait(false);
            return seq;
        }
        catch (E2EQueuedException)
        {
            // Network failure: the request or the outbox entry stays on disk, and the row shows
            // that it is waiting for the network.
            if (track) SetOutgoing(new(payload.Id, target.Peer, label, "等待联网", false, target.Group));
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other failure except cancellation discards the outbox entry; cancellation leaves
            // it for the next start.
            _store.Delete(outbox);
            if (!track) throw;
            if (ex is E2EPlaintextException or E2EPausedException or E2EDisabledException)
            {
                // 未开启、发送暂停和会话已关闭都是预期内的拒绝，不是发送失败，不留失败行。
                RemoveOutgoing(payload.Id);
            }
            else
            {
                SetOutgoing(new(payload.Id, target.Peer, label, "发送失败", true, target.Group));
                // The payload is kept only in memory, for RetryOutgoingAsync.
                lock (_outgoingGate) _failedPayloads[payload.Id] = payload;
            }
            throw;
        }
    }

    /// <summary>把发送失败的消息用同一个编号重试一次。服务器已收下时按幂等返回原编号。</summary>
    public Task<long> RetryOutgoingAsync(string id, CancellationToken ct = default)
    {
        // Returns 0 without sending when the row or its failed payload is unknown. The payload is
        // removed before resending, so a second failure puts it back through SendAsync.
        E2EOutgoing? row;
        E2EPayload? payload;
        lock (_outgoingGate)
        {
            _outgoing.TryGetValue(id, out row);
            _failedPayloads.Remove(id, out payload);
        }
        return row is null || payload is null ? Task.FromResult(0L) : SendAsync(row.Target, payload, ct);
    }

    /// <summary>放弃发送：清掉暂存，免得下次登录又把它重发出去。</summary>
    public void DiscardOutgoing(string id)
    {
        lock (_outgoingGate) _failedPayloads.Remove(id);
        RemoveOutgoing(id);
    }

    /// <summary>聊天窗口打开时把进行中的消息补进列表（私聊和群聊共用）。</summary>
    public IReadOnlyList<E2EOutgoing> OutgoingFor(int peer)
        => OutgoingFor(E2ETarget.Private(peer));

    /// <summary>按目标取进行中的消息。群会话不会吸收私聊行。</summary>
    public IReadOnlyList<E2EOutgoing> OutgoingFor(E2ETarget target)
    {
        // Returns a copy built under the lock, so callers can enumerate while sends update rows.
        lock (_outgoingGate)
        {
            var rows = new List<E2EOutgoing>();
            rows.AddRange(_outgoing.Values.Where(o => o.Target == target));
            return rows.AsReadOnly();
        }
    }

    /// <summary>这条消息是否真的由发送流程追踪。关闭加密、群阻拒等预期拒绝不会在此列出，界面用它判断要不要删行。</summary>
    public bool HasOutgoing(string id) { lock (_outgoingGate) return _outgoing.ContainsKey(id); }

    private void SetOutgoing(E2EOutgoing row)
    {
        lock (_outgoingGate) _outgoing[row.Id] = row;
        // Raised after the lock is released.
        OutgoingChanged?.Invoke();
    }

    private void RemoveOutgoing(string id)
    {
        bool removed;
        lock (_outgoingGate) removed = _outgoing.Remove(id);
        // Raised only when a row was actually removed.
        if (removed) OutgoingChanged?.Invoke();
    }

    /// <summary>按目标取会话信封。群会话返回群会话；其余走私聊查询。</summary>
    private Task<(JsonObject Conversation, bool Enabled)> FetchAsync(
        E2ETarget target, CancellationToken ct)
        => target.IsGroup ? FetchGroupAsync(target.Group, ct)
                          : FetchConversationAsync(target.Peer, ct);

    /// <summary>
    /// Loops up to 6 times. Each attempt re-resolves the conversation, syncs, re-reads the envelope
    /// and refreshes logs, then starts, commits, seals or throws. Start and commit do not return,
    /// so the following attempt sends. For example, an inactive private chat starts in attempt 0
    /// and sends in attempt 1. A 409 on the message append also loops.
    /// </summary>
    private async Task<long> SendLocked(E2ETarget target, E2EPayload payload, CancellationToken ct)
    {
        if (State != E2EDeviceState.Ready)
            throw new E2EException(State == E2EDeviceState.NeedsLink
                ? "这台设备还没有绑定，暂时不能发送加密消息" : "端到端加密还没准备好，请稍后重试");
        // 自愈循环：服务器可能在操作途中拒绝过时的请求。
        // 每次失败后重新抓信封，再决定开启、提交还是发送。
        for (var attempt = 0; attempt < 6; attempt++)
        {
            var cid = ConversationFor(target);
            // An unknown conversation is fetched to learn its id.
            if (cid == 0)
            {
                var (fetched, fetchedEnabled) = await FetchAsync(target, ct).ConfigureAwait(false);
                if (!fetchedEnabled) throw new E2EPlaintextException("端到端加密尚未开放");
                cid = fetched["id"]!.GetValue<long>();
            }
            // 先追平远端事件，再判断目标是否已关闭。
            await SyncLocked(cid, ct).ConfigureAwait(false);
            // 同步后再取一次信封；私聊已被关闭时不再发密文。
            var (conv, enabled) = await FetchAsync(target, ct).ConfigureAwait(false);
            if (!enabled) throw new E2EPlaintextException("端到端加密尚未开放");
            // Only private chats become E2EDisabledException here; inactive groups are handled
            // below.
            if (!target.IsGroup && IsOff(conv)) throw new E2EDisabledException();
            var users = Participants(cid, target);
            // Groups refresh every participant's log. Private chats refresh both sides and stop
            // when the peer has no log or sending to them is paused.
            if (target.IsGroup)
                foreach (var user in users) await RefreshLogLocked(user, ct).ConfigureAwait(false);
            else
            {
                await RefreshLogLocked(UserId, ct).ConfigureAwait(false);
                if (await RefreshLogLocked(target.Peer, ct).ConfigureAwait(false) is null)
                    throw new E2EPlaintextException("对方尚未升级，消息未端到端加密");
                if (IsPaused(target.Peer)) throw new E2EPausedException();
            }
            // Computed from the freshly refreshed logs.
            var expected = Expected(users);
            var serverActive = conv["active"]?.GetValue<bool>() == true;
            var inRoster = RosterContainsMe(conv["roster"]);
            // 必须用本机是否保存了会话状态判断本机是否在会话中，不能只看服务器名册。
            var hasSession = _store.Contains($"conv/{cid}");
            // 群聊：未开启端到端的群不能自行开启，只有群主可以。
            if (target.IsGroup && !serverActive)
                throw hasSession
                    ? new E2EException("无法确认群主已结束端到端加密，可能有人在冒充，已停止发送")
                    : new E2EPlaintextException("本群未开启端到端加密");
            // && binds tighter than ||. The session is started when the server has no active
            // session, or when the roster lists this device but no local state exists.
            if (!serverActive || inRoster && !hasSession)
                await StartLocked(cid, target, conv, expected, ct).ConfigureAwait(false);
            // 已在会话中：只有当服务器要求提交，或设备集合确实不同时才提交，否则直接发送。
            else if (!inRoster || !hasSession) throw new E2EException(
                target.IsGroup ? "正在等待加入加密会话，其他成员下次发送消息后即可加入"
                               : "正在等待加入加密会话，对方下次发送消息后即可加入");
            else if (conv["needs_commit"]?.GetValue<bool>() == true || !SameDevices(
                     conv["roster"] as JsonArray, expected))
                    await CommitLocked(cid, conv, expected, target.IsGroup, ct).ConfigureAwait(false);
            else
            {
                // rejected means a 409 on the append, so another attempt follows.
                var (messageSeq, rejected) = await AppendMessageLocked(cid, target, users, payload, ct)
                    .ConfigureAwait(false);
                // 服务器拒绝表示这个会话状态已过期，重新循环。
                if (!rejected) return messageSeq;
            }
        }
        throw new E2EException("加密会话一直在变化，请稍后重试");
    }

    /// <summary>
    /// Creates a session from scratch; join: true gives the engine empty conversation state. Every
    /// expected device except this one is invited with freshly claimed key packages. The new
    /// session state, the signed request and the pending record share one commit before delivery.
    /// Returns DeliverLocked's result: -1 on success, 0 on 409.
    /// </summary>
    private async Task<long> StartLocked(long cid, E2ETarget target, JsonObject conv,
        JsonArray expected, CancellationToken ct)
    {
        var claims = new List<JsonNode?>();
        // Groups claim for each other user in the expected set, with this user last. Private chats
        // claim for the peer and for this user.
        var users = target.IsGroup
            ? expected.Select(d => d!["user"]!.GetValue<int>())
                      .Where(u => u != UserId).Distinct().Append(UserId).ToArray()
            : [target.Peer, UserId];
        foreach (var user in users)
        {
            // This user is claimed for only when the expected set holds another of this user's
            // devices.
            if (user == UserId && !expected.Any(d => d!["user"]!.GetValue<int>() == UserId && !IsMe(d!))) continue;
            var claim = await _server.PostAsync("key-packages/claim", new JsonObject { ["user_id"] = user }, ct)
                .ConfigureAwait(false);
            if (claim["packages"] is JsonArray packages)
                claims.AddRange(packages.Where(p => p != null && !IsMe(p!)));
        }

        // Every other expected device needs a claimed package; PackagesFor throws if one is
        // missing.
        var added = expected.Where(d => !IsMe(d!))
            .ToArray();
        var owner = target.IsGroup
            ? (conv["owner_id"]?.GetValue<int>() ?? OwnerOf(cid))
            : 0;
        var batch = new Batch();
        var package = Engine(new JsonObject
        {
            ["action"] = "start",
            ["kind"] = Kind(target, owner),
            ["packages"] = PackagesFor(claims, added, target.IsGroup),
            ["expected"] = expected.DeepClone()
        }, batch, cid, true);
        // cursor is the envelope's position at start, and a new session begins at epoch 1.
        var request = new JsonObject
        {
            ["conversation_id"] = cid,
            ["user_id"] = UserId,
            ["device_id"] = DeviceId,
            ["request_id"] = E2EPayloads.NewId(),
            ["kind"] = "start",
            ["session_id"] = package["session_id"]!.DeepClone(),
            ["cursor"] = conv["cursor"]?.GetValue<long>() ?? 0L,
            ["epoch"] = 1,
            ["welcome"] = package["welcome"]!.DeepClone(),
            ["roster"] = ToServerList(expected)
        };
        var pending = QueueRequest(cid, request, "start", null, batch);
        Commit(batch);
        return await DeliverLocked(cid, pending, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Diffs the server roster against the verified device set by user, device and signing key. For
    /// example, roster {A, B} with expected {A, C} adds C and removes B. Key packages are claimed
    /// only for the users of added devices.
    /// </summary>
    private async Task CommitLocked(long cid, JsonObject conv, JsonArray expected, bool group,
        CancellationToken ct)
    {
        var roster = conv["roster"] as JsonArray ?? new JsonArray();
        var current = roster.Where(d => d != null).Select(d => ToEngine(d!)).ToList();
        var rosterKeys = current.Select(DeviceKey).ToHashSet();
        var expectedKeys = expected.Select(d => DeviceKey(d!)).ToHashSet();
        var added = expected.Where(d => !rosterKeys.Contains(DeviceKey(d!))).ToList();
        var removed = new JsonArray([.. current.Where(d => !expectedKeys.Contains(DeviceKey(d)))]);
        var claims = new List<JsonNode?>();
        foreach (var user in added.Select(d => d!["user"]!.GetValue<int>()).Distinct())
        {
            var claim = await _server.PostAsync("key-packages/claim", new JsonObject { ["user_id"] = user }, ct)
                .ConfigureAwait(false);
            if (claim["packages"] is JsonArray claimed)
                claims.AddRange(claimed.Where(p => p != null));
        }
        var packages = PackagesFor(claims, added, group);
        var batch = new Batch();
        // Session id and epoch are read before prepare_commit, so the request names the state the
        // commit builds on.
        var info = Engine(new JsonObject { ["action"] = "conversation_info" }, batch, cid);
        var package = Engine(new JsonObject
        {
            ["action"] = "prepare_commit",
            ["packages"] = packages,
            ["removed"] = removed,
            ["expected"] = expected.DeepClone()
        }, batch, cid);
        var request = new JsonObject
        {
            ["conversation_id"] = cid,
            ["user_id"] = UserId,
            ["device_id"] = DeviceId,
            ["request_id"] = E2EPayloads.NewId(),
            ["kind"] = "commit",
            ["session_id"] = info["session_id"]!.DeepClone(),
            ["cursor"] = CursorOf(cid),
            ["epoch"] = info["epoch"]!.DeepClone(),
            ["frame"] = package["frame"]!.DeepClone(),
            ["roster"] = ToServerList(expected)
        };
        // A Welcome is attached only when the engine returns one.
        if (package["welcome"] is JsonValue welcome) request["welcome"] = welcome.DeepClone();
        var pending = QueueRequest(cid, request, "commit", null, batch);
        Commit(batch);
        await DeliverLocked(cid, pending, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Binds the payload to the current log heads, seals it, and queues the signed request together
    /// with the plaintext, so DeliverLocked can write this device's own record. Returns (seq,
    /// false) on success and (0, true) on a 409.
    /// </summary>
    private async Task<(long Seq, bool Rejected)> AppendMessageLocked(long cid, E2ETarget target, int[] users,
        E2EPayload payload, CancellationToken ct)
    {
        // 必须引用发送瞬间的日志头。稍后某设备被撤销，并不能擅自改写已发出的消息。
        payload.Heads = Heads(users);
        // Serialized once; the same bytes are sealed and later stored as the local record.
        var serializedPayload = E2EPayloads.Serialize(payload);
        var batch = new Batch();
        var info = Engine(new JsonObject { ["action"] = "conversation_info" }, batch, cid);
        var sealed_ = Engine(new JsonObject
        {
            ["action"] = "seal",
            ["payload"] = Convert.ToBase64String(serializedPayload),
            ["aad"] = E2EPayloads.Aad(cid, target.IsGroup)
        }, batch, cid);
        var request = new JsonObject
        {
            ["conversation_id"] = cid,
            ["user_id"] = UserId,
            ["device_id"] = DeviceId,
            ["request_id"] = E2EPayloads.NewId(),
            ["kind"] = "message",
            ["session_id"] = info["session_id"]!.DeepClone(),
            ["cursor"] = CursorOf(cid),
            ["epoch"] = info["epoch"]!.DeepClone(),
            ["frame"] = sealed_.DeepClone()
        };
        var pending = QueueRequest(cid, request, "message", Encoding.UTF8.GetString(serializedPayload), batch);
        // 出箱删除与待发请求同批写入。一旦写入后进程退出，登录后会接着重发，而不是永久丢失。
        batch.Put(OutboxKey(payload.Id), (byte[]?)null);
        Commit(batch);
        var seq = await DeliverLocked(cid, pending, ct).ConfigureAwait(false);
        return (seq, seq == 0);
    }

    /// <summary>关闭端到端会话。消息改为明文发送；任一参与方都可关闭并重新开启。</summary>
    public async Task<E2EChatStatus> DisablePrivateAsync(int peer, CancellationToken ct = default)
    {
        // Self and non-positive ids are refused. The server call runs outside the gate, and sync
        // failures of the listed kinds are only logged, so the server-side disable stands.
        if (peer <= 0 || peer == UserId) throw new E2EException("这个会话不能关闭端到端加密");
        var response = await _server.PostAsync("conversation/private/disable", new JsonObject
        {
            ["peer_id"] = peer,
            ["device_id"] = DeviceId ?? ""
        }, ct).ConfigureAwait(false);
        var conv = response["conversation"] as JsonObject ?? throw new E2EException("服务器没有返回加密会话");
        var cid = conv["id"]?.GetValue<long>() ?? 0;
        if (cid > 0)
        {
            RememberConversation(cid, peer);
            // 关闭后先让本机会话追平到关闭事件，丢掉旧会话状态。
            if (State == E2EDeviceState.Ready)
            {
                try
                {
                    await RunAsync(async token =>
                    {
                        await SyncLocked(cid, token).ConfigureAwait(false);
                        return 0;
                    }, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is ApiException or E2EException or E2EEngineException or IOException)
                {
                    AppLog.Info("e2e disable sync: " + ex.Message);
                }
                // Raised even when the sync failed.
                ConversationSynced?.Invoke(cid);
            }
        }
        PrivateChanged?.Invoke(peer);
        return cid > 0 ? PlainOrOff(cid, conv) : new(E2EChatMode.Plain, 0, false, false, null);
    }

    /// <summary>重新开启私聊的端到端加密。对方必须已有可用的加密设备。</summary>
    public async Task<E2EChatStatus> EnablePrivateAsync(int peer, CancellationToken ct = default)
    {
        // Requires Ready before taking the gate.
        if (State != E2EDeviceState.Ready)
            throw new E2EException(State == E2EDeviceState.NeedsLink
                ? "这台设备还没有绑定，暂时不能开启端到端加密" : "端到端加密还没准备好，请稍后重试");
        if (peer <= 0 || peer == UserId) throw new E2EException("这个会话不能开启端到端加密");
        var target = E2ETarget.Private(peer);
        var status = await RunAsync(async token =>
        {
            var (conv, enabled) = await FetchConversationAsync(peer, token).ConfigureAwait(false);
            if (!enabled) throw new E2EPlaintextException("服务器还没有开放端到端加密");
            var cid = conv["id"]!.GetValue<long>();
            // 开启前先追平远端关闭 / 重启事件，避免重用已过期的会话。
            await SyncLocked(cid, token).ConfigureAwait(false);
            (conv, _) = await FetchConversationAsync(peer, token).ConfigureAwait(false);
            await RefreshLogLocked(UserId, token).ConfigureAwait(false);
            if (await RefreshLogLocked(peer, token).ConfigureAwait(false) is null)
                throw new E2EPlaintextException("对方还没有可用的加密设备，暂时无法开启端到端加密");
            if (conv["active"]?.GetValue<bool>() != true)
            {
                // Cleared so that only a rejection from this start is shown.
                _lastRejection = null;
                // 0 means a 409 from the server; other rejections throw from DeliverLocked.
                if (await StartLocked(cid, target, conv, Expected(Participants(cid, target)), token).ConfigureAwait(false) == 0)
                    throw new E2EException(_lastRejection ?? "无法开启端到端加密，请稍后重试");
                // Catching up and refetching lets the returned status reflect the new session.
                await SyncLocked(cid, token).ConfigureAwait(false);
                (conv, _) = await FetchConversationAsync(peer, token).ConfigureAwait(false);
            }
            return BuildStatus(cid, peer, conv);
        }, ct).ConfigureAwait(false);
        ConversationSynced?.Invoke(status.ConversationId);
        PrivateChanged?.Invoke(peer);
        await DrainResendAsync(ct).ConfigureAwait(false);
        return status;
    }

    /// <summary>群主开启端到端。需要全员都有可用的加密设备，否则列出还没有设备的成员。只有群主可以。</summary>
    public async Task<E2EChatStatus> EnableGroupAsync(int groupId, CancellationToken ct = default)
    {
        // Only the group owner may enable. Every member needs a verified log with at least one
        // device before a session is started.
        if (State != E2EDeviceState.Ready)
            throw new E2EException(State == E2EDeviceState.NeedsLink
                ? "这台设备还没有绑定，暂时不能开启端到端加密" : "端到端加密还没准备好，请稍后重试");
        var target = E2ETarget.OfGroup(groupId);
        var status = await RunAsync(async token =>
        {
            var (conv, enabled) = await FetchGroupAsync(groupId, token).ConfigureAwait(false);
            if (!enabled) throw new E2EException("服务器还没有开放端到端加密");
            var cid = conv["id"]!.GetValue<long>();
            if (conv["owner_id"]?.GetValue<int>() != UserId)
                throw new E2EException("只有群主可以开启端到端加密");
            await SyncLocked(cid, token).ConfigureAwait(false);
            // 同步之后再判断会话是否已经开启。
            (conv, _) = await FetchGroupAsync(groupId, token).ConfigureAwait(false);
            // If the session is already active after catching up, the current status is returned
            // without starting.
            if (conv["active"]?.GetValue<bool>() == true) return BuildGroupStatus(cid, conv);
            var users = Participants(cid, target);
            var missing = new List<int>();
            foreach (var uid in users)
            {
                // A member with no log or an empty device list is reported as missing.
                var log = await RefreshLogLocked(uid, token).ConfigureAwait(false);
                if (log is not null && log["devices"] is JsonArray { Count: > 0 }) continue;
                missing.Add(uid);
            }
            if (missing.Count > 0) throw new E2EMembersNotReadyException(missing,
                "有成员还没有可用的加密设备，请等对方升级客户端");
            _lastRejection = null;
            if (await StartLocked(cid, target, conv, Expected(users), token).ConfigureAwait(false) == 0)
            {
                var message = _lastRejection ?? "无法开启端到端加密，请稍后重试";
                // 服务器指出有成员缺少加密设备时，按成员未就绪报告。
                throw message.Contains("没有可用的加密设备", StringComparison.Ordinal)
                    ? new E2EMembersNotReadyException([], message)
                    : new E2EException(message);
            }
            (conv, _) = await FetchGroupAsync(groupId, token).ConfigureAwait(false);
            return BuildGroupStatus(cid, conv);
        }, ct).ConfigureAwait(false);
        GroupChanged?.Invoke(groupId);
        return status;
    }

    /// <summary>结束群聊的端到端加密。只有群主可以；结束后群聊改为明文。</summary>
    public async Task<E2EChatStatus> DisableGroupAsync(int groupId, CancellationToken ct = default)
    {
        // Owner only, and only with a local session. Each of up to 4 attempts syncs, refetches and
        // sends a signed disable frame. A non-zero delivery result ends the loop; a 409 retries.
        if (State != E2EDeviceState.Ready) throw new E2EException("端到端加密还没准备好，请稍后重试");
        var target = E2ETarget.OfGroup(groupId);
        var status = await RunAsync(async token =>
        {
            var (conv, _) = await FetchGroupAsync(groupId, token).ConfigureAwait(false);
            var cid = conv["id"]!.GetValue<long>();
            if (conv["owner_id"]?.GetValue<int>() != UserId)
                throw new E2EException("只有群主可以结束端到端加密");
            for (var attempt = 0; attempt < 4; attempt++)
            {
                await SyncLocked(cid, token).ConfigureAwait(false);
                (conv, _) = await FetchGroupAsync(groupId, token).ConfigureAwait(false);
                // Inactive after catching up means another disable already landed.
                if (conv["active"]?.GetValue<bool>() != true) break;
                if (!_store.Contains($"conv/{cid}"))
                    throw new E2EException("这台设备不在加密会话里，暂时不能结束加密，请稍后重试");
                var batch = new Batch();
                var info = Engine(new JsonObject { ["action"] = "conversation_info" }, batch, cid);
                var frame = Engine(new JsonObject { ["action"] = "prepare_disable" }, batch, cid);
                var request = new JsonObject
                {
                    ["conversation_id"] = cid,
                    ["user_id"] = UserId,
                    ["device_id"] = DeviceId,
                    ["request_id"] = E2EPayloads.NewId(),
                    ["kind"] = "disable",
                    ["session_id"] = info["session_id"]!.DeepClone(),
                    ["cursor"] = CursorOf(cid),
                    ["epoch"] = info["epoch"]!.DeepClone(),
                    ["frame"] = frame.DeepClone()
                };
                var pending = QueueRequest(cid, request, "disable", null, batch);
                Commit(batch);
                // DeliverLocked 在冲突被拒绝时返回 0，此时重新同步后再试。
                if (await DeliverLocked(cid, pending, token).ConfigureAwait(false) != 0) break;
            }
            // 循环结束后再读一次最新状态；仍在加密就报告最后一次拒绝原因。
            (conv, _) = await FetchGroupAsync(groupId, token).ConfigureAwait(false);
            if (conv["active"]?.GetValue<bool>() == true)
                throw new E2EException(_lastRejection ?? "群聊加密一直在变化，请稍后重试");
            return BuildGroupStatus(cid, conv);
        }, ct).ConfigureAwait(false);
        GroupChanged?.Invoke(groupId);
        return status;
    }

    /// <summary>为会话取一把通话密钥。每通通话一把 32 字节，经 MLS 的密钥导出接口取得。
    /// 条件不齐或取不到时返回空，通话退化为非加密。</summary>
    public async Task<E2ECallKey?> CallKeyAsync(int peer, string callId, CancellationToken ct = default)
    {
        // Returns null instead of throwing for unusable state, bad arguments, a disabled server,
        // an inactive session, a roster without this device, or no local session.
        if (State != E2EDeviceState.Ready || peer <= 0 || peer == UserId || string.IsNullOrEmpty(callId)) return null;
        return await RunAsync(async token =>
        {
            var (conv, enabled) = await FetchConversationAsync(peer, token).ConfigureAwait(false);
            if (!enabled) return null;
            var cid = conv["id"]!.GetValue<long>();
            await SyncLocked(cid, token).ConfigureAwait(false);
            (conv, _) = await FetchConversationAsync(peer, token).ConfigureAwait(false);
            if (conv["active"]?.GetValue<bool>() != true || !RosterContainsMe(conv["roster"])
                || !_store.Contains($"conv/{cid}")) return null;
            // The key is used only when the engine's epoch equals the envelope's, so it comes from
            // the epoch the server currently reports.
            return DeriveCallKeyLocked(cid, callId, out var epoch) is { } key
                && epoch == conv["epoch"]?.GetValue<long>() ? key : null;
        }, ct).ConfigureAwait(false);
    }

    // 导出后保存引擎返回的会话状态。
    private E2ECallKey? DeriveCallKeyLocked(long cid, string callId, out long epoch)
    {
        // Exports 32 bytes for the call id. The returned key carries the epoch modulo 256; for
        // example, epoch 300 gives 44.
        var batch = new Batch();
        var info = Engine(new JsonObject { ["action"] = "conversation_info" }, batch, cid);
        epoch = info["epoch"]!.GetValue<long>();
        var key = Engine(new JsonObject
        {
            ["action"] = "export",
            ["label"] = CallKeyLabel,
            ["context"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(callId)),
            ["length"] = 32
        }, batch, cid).GetValue<string>();
        Commit(batch);
        return new E2ECallKey(key, (int)(epoch % 256));
    }

    /// <summary>
    /// Signs the request JSON and stores it as pending/{cid}/{request id} in the caller's batch. It
    /// is therefore written with the state change it belongs to and can be redelivered with the
    /// same bytes and signature.
    /// </summary>
    private E2EPendingRequest QueueRequest(long cid, JsonObject request, string kind, string? payload, Batch batch)
    {
        var (signedPayload, signature) = SignParts(request, batch);
        var pending = new E2EPendingRequest
        {
            RequestId = request["request_id"]!.GetValue<string>(),
            Kind = kind,
            SignedPayload = signedPayload,
            Signature = signature,
            Payload = payload,
            CreatedAt = _now()
        };
        batch.Put(PendingKey(cid, pending.RequestId),
            JsonSerializer.SerializeToUtf8Bytes(pending, E2EJson.Default.E2EPendingRequest));
        return pending;
    }

    private static string PendingKey(long cid, string requestId) => $"pending/{cid}/{requestId}";
    private static string OutboxKey(string payloadId) => "outbox/" + payloadId;

    /// <summary>
    /// Posts one signed request and settles local state from the reply. A transient error keeps the
    /// pending record and throws E2EQueuedException. A 409 drops the pending record, rolls the
    /// engine back and returns 0, except one message text that throws E2EPlaintextException. Other
    /// rejections do the same cleanup and throw. Success returns the new sequence for messages and
    /// -1 for other kinds.
    /// </summary>
    private async Task<long> DeliverLocked(long cid, E2EPendingRequest pending, CancellationToken ct)
    {
        JsonNode appended;
        try
        {
            appended = await _server.PostAsync("conversation/append", new JsonObject
            {
                ["payload"] = pending.SignedPayload,
                ["signature"] = pending.Signature
            }, ct).ConfigureAwait(false);
        }
        catch (ApiException ex) when (IsTransient(ex))
        {
            // 保留待发请求，由应用、Socket 或下一次操作重试。
            // 超时响应可能表示记录已经写入，因此不能据此丢弃操作。
            throw new E2EQueuedException("网络不可用，恢复后会自动发送");
        }
        catch (ApiException ex)
        {
            AppLog.Info($"e2e append {pending.Kind} rejected: {ex.Status} {ex.Message}");
            _lastRejection = ex.Message;
            // 明确的服务器拒绝时清掉暂存，否则会无限重试。开启请求被拒时同时丢掉悬空的会话状态。
            var batch = new Batch();
            batch.Put(PendingKey(cid, pending.RequestId), (byte[]?)null);
            try
            {
                switch (pending.Kind)
                {
                    // A rejected start leaves no session. A rejected commit or disable asks the
                    // engine to discard the prepared change.
                    case "start":
                        batch.Conversations[cid] = null;
                        break;
                    case "commit":
                        Engine(new JsonObject { ["action"] = "resolve_commit", ["delivered"] = false }, batch, cid);
                        break;
                    case "disable":
                        Engine(new JsonObject { ["action"] = "resolve_disable", ["delivered"] = false }, batch, cid);
                        break;
                }
            }
            catch (E2EEngineException resolveError)
            {
                AppLog.Info($"e2e resolve {pending.Kind} after rejection: {resolveError.Message}");
            }
            // Committed even when the engine rollback failed, so the pending record is gone either
            // way.
            Commit(batch);
            if (ex.Status == 409 && ex.Message.Contains("尚未开放", StringComparison.Ordinal))
                throw new E2EPlaintextException(ex.Message);
            if (ex.Status == 409) return 0; // 过时会话或竞争冲突。调用方会重新拉取信封并继续。
            // 其余拒绝是真发送失败，交给调用方显示并提供重试。
            throw new E2EException(ex.Message);
        }
        // Sequence assigned by the server, or 0 if the reply lacks one.
        var cursor = appended["seq"]?.GetValue<long>() ?? 0;
        var deliveredBatch = new Batch();
        deliveredBatch.Put(PendingKey(cid, pending.RequestId), (byte[]?)null);
        switch (pending.Kind)
        {
            case "start":
                // Max keeps the cursor from moving backwards: stored 40 with appended 38 stays 40,
                // while stored 30 with appended 38 becomes 38.
                deliveredBatch.Put($"cursor/{cid}",
                    Math.Max(CursorOf(cid), cursor).ToString(CultureInfo.InvariantCulture));
                break;
            case "commit":
                Engine(new JsonObject { ["action"] = "resolve_commit", ["delivered"] = true }, deliveredBatch, cid);
                deliveredBatch.Put($"cursor/{cid}",
                    Math.Max(CursorOf(cid), cursor).ToString(CultureInfo.InvariantCulture));
                break;
            case "disable":
                try
                {
                    Engine(new JsonObject { ["action"] = "resolve_disable", ["delivered"] = true }, deliveredBatch, cid);
                }
                catch (E2EEngineException ex)
                {
                    AppLog.Info("e2e resolve_disable: " + ex.Message);
                }
                // The session is dropped even if resolve_disable fails.
                deliveredBatch.Conversations[cid] = null;
                deliveredBatch.Put($"cursor/{cid}",
                    Math.Max(CursorOf(cid), cursor).ToString(CultureInfo.InvariantCulture));
                break;
            // Messages do not move the cursor; the next sync skips the event as this device's own.
            case "message" when pending.Payload is { } plain:
            {
                // The own record is written here because ProcessEventLocked skips own messages.
                var record = new E2EMessageRecord { Seq = cursor, SenderUser = UserId, SenderDevice = DeviceId ?? "", Payload = plain };
                deliveredBatch.Put($"msg/{cid}/{cursor}", JsonSerializer.SerializeToUtf8Bytes(
                    record, E2EJson.Default.E2EMessageRecord));
                if (E2EPayloads.Parse(Encoding.UTF8.GetBytes(plain)) is { } sent &&
                    TargetOf(cid) is { } target)
                {
                    if (sent.Type == "revoke" && sent.TargetSeq is { } targetSeq)
                        MarkRevoked(cid, targetSeq, UserId, deliveredBatch);
                    else deliveredBatch.Put(PreviewKey(target), JsonSerializer.SerializeToUtf8Bytes(
                        new E2EPreview { Seq = cursor, Text = E2EPayloads.Preview(sent) }, E2EJson.Default.E2EPreview));
                    RemoveOutgoing(sent.Id);
                }
                break;
            }
        }
        Commit(deliveredBatch);
        // Raised after the commit, so listeners read the stored records.
        if (pending.Kind == "message")
        {
            // 带目标序号的消息（撤销）还要广播被撤销的原消息，否则它要重开会话才会在界面上更新。
            MessagesStored?.Invoke(cid, [cursor]);
            if (pending.Payload is { } sentPlain && E2EPayloads.Parse(Encoding.UTF8.GetBytes(sentPlain)) is
                { TargetSeq: { } toSeq })
                MessagesStored?.Invoke(cid, [toSeq]);
        }
        return pending.Kind == "message" ? cursor : -1;
    }

    /// <summary>
    /// Delivers this conversation's queued requests, oldest first. A queued message refused with
    /// 409 is parsed back into its payload and parked in _resend, so DrainResendAsync seals it
    /// again in the current session.
    /// </summary>
    private async Task FlushPendingLocked(long cid, E2ETarget target, CancellationToken ct)
    {
        List<E2EPendingRequest> pending = [.. _store.Keys($"pending/{cid}/")
            .Select(key => Read(key, E2EJson.Default.E2EPendingRequest))
            .OfType<E2EPendingRequest>().OrderBy(p => p.CreatedAt)];
        foreach (var request in pending)
        {
            if (await DeliverLocked(cid, request, ct).ConfigureAwait(false) == 0
                && request.Kind == "message" && request.Payload is { } text
                && E2EPayloads.Parse(Encoding.UTF8.GetBytes(text)) is { } payload)
                lock (_resend) _resend.Add((target, payload));
        }
    }

    /// <summary>把曾等待加入会话的消息按顺序送走。</summary>
    private async Task DrainResendAsync(CancellationToken ct)
    {
        List<(E2ETarget Target, E2EPayload Payload)> items;
        // Takes a snapshot and empties the list under the lock. Each item then goes through
        // SendAsync, which takes the gate.
        lock (_resend) { items = [.. _resend]; _resend.Clear(); }
        for (var i = 0; i < items.Count; i++)
        {
            try { await SendAsync(items[i].Target, items[i].Payload, ct).ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                // Items not yet sent go back to the front of the list for the next drain.
                lock (_resend) _resend.InsertRange(0, items.Skip(i));
                throw;
            }
            catch (Exception ex)
            {
                // Other failures are logged and the item is dropped; SendAsync has already set or
                // cleared the outgoing row for tracked messages.
                AppLog.Info("e2e resend: " + ex.Message);
            }
        }
    }

    /// <summary>把离线期间暂存的密文请求投递出去。恢复后按创建顺序推进。</summary>
    public async Task ResumePendingAsync(CancellationToken ct = default)
    {
        // Works in three passes. First it syncs each conversation with pending requests, which
        // flushes them. Then it resends outbox entries that never reached encryption. Finally it
        // shows a waiting row for each message request still pending. E2E and API failures in the
        // first two passes are logged per item.
        if (State != E2EDeviceState.Ready) return;
        // Keys look like pending/{cid}/{request id}; each conversation id is collected once.
        var conversations = _store.Keys("pending/")
            .Select(key => key.Split('/'))
            .Where(parts => parts.Length == 3 && long.TryParse(parts[1], NumberStyles.None,
                CultureInfo.InvariantCulture, out _))
            .Select(parts => long.Parse(parts[1], CultureInfo.InvariantCulture)).Distinct().ToList();
        foreach (var cid in conversations)
        {
            try { await SyncConversationAsync(cid, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is E2EException or ApiException)
            {
                AppLog.Info($"e2e resume {cid}: {ex.Message}");
            }
        }
        // 出箱里尚未加密发出的消息重新走一遍发送流程。
        foreach (var key in _store.Keys("outbox/"))
        {
            var item = Read(key, E2EJson.Default.E2EOutboxItem);
            // Entries that cannot be read or parsed are deleted.
            if (item is not { Payload: { } raw } || E2EPayloads.Parse(Encoding.UTF8.GetBytes(raw)) is not { } p)
            { _store.Delete(key); continue; }
            // SendAsync writes a fresh outbox record under the same payload id.
            try { await SendAsync(new E2ETarget(item.Peer, item.Group), p, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is E2EException or ApiException)
            { AppLog.Info("e2e outbox resend: " + ex.Message); }
        }
        foreach (var key in _store.Keys("pending/"))
        {
            var p = Read(key, E2EJson.Default.E2EPendingRequest);
            // Revokes get no row, matching SendAsync.
            if (p is { Kind: "message", Payload: { } raw } &&
                E2EPayloads.Parse(Encoding.UTF8.GetBytes(raw)) is { } payload &&
                long.TryParse(key.Split('/')[1], out var cid) &&
                TargetOf(cid) is { } target && payload.Type != "revoke")
                SetOutgoing(new(payload.Id, target.Peer, payload.Type == "text" ? payload.Text ?? "" : E2EPayloads.Preview(payload),
                    "等待联网", false, target.Group));
        }
    }

    public Task<long> SendAttachmentAsync(int peer, string type, byte[] plain, string name, string mime,
        int width = 0, int height = 0, string? thumb = null, int duration = 0,
        IProgress<double>? progress = null, CancellationToken ct = default)
        => SendAttachmentAsync(E2ETarget.Private(peer), type, plain, name, mime,
            width, height, thumb, duration, progress, ct);

    /// <summary>附件先加密上传，再发送只含 ID 与密钥的加密消息。</summary>
    public async Task<long> SendAttachmentAsync(E2ETarget target, string type, byte[] plain,
        string name, string mime,
        int width = 0, int height = 0, string? thumb = null, int duration = 0,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // The conversation id is needed up front because the upload is tied to it.
        var cid = ConversationFor(target);
        if (cid == 0)
        {
            var (fetched, enabled) = await FetchAsync(target, ct).ConfigureAwait(false);
            if (!enabled) throw new E2EPlaintextException("端到端加密尚未开放");
            cid = fetched["id"]!.GetValue<long>();
        }
        // Encryption runs on the thread pool. The key and prefix go into the message so the
        // receiver can decrypt the blob.
        var (cipher, key, prefix) = await Task.Run(() => E2EAttachments.Seal(plain), ct)
            .ConfigureAwait(false);
        var blob = await UploadBlobAsync(cid, cipher, progress, ct).ConfigureAwait(false);
        // 密文写入本机媒体缓存，之后打开附件不用再下载。
        try { Media.Put(blob, cid, cipher); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or E2EException)
        {
            AppLog.Info("e2e media cache put: " + ex.Message);
        }
        // The file record carries the SHA-256 of the ciphertext as lowercase hex, plus both the
        // plain and cipher sizes.
        var file = new E2EFile {
            BlobId = blob, Key = key, Prefix = prefix, Size = plain.Length, CipherSize = cipher.Length,
            Name = name, Mime = mime, Width = width, Height = height, Thumb = thumb, Duration = duration,
            CipherSha256 = Convert.ToHexStringLower(SHA256.HashData(cipher))
        };
        // The attachment message then follows the normal send path, including outbox and retries;
        // the uploaded blob is not retried with it.
        return await SendAsync(target, new E2EPayload { Type = type, File = file }, ct).ConfigureAwait(false);
    }

    /// <summary>分块上传密文。块大小取服务器给出的值，至少 64 KiB，默认 4 MiB。</summary>
    private async Task<string> UploadBlobAsync(long cid, byte[] cipher,
        IProgress<double>? progress, CancellationToken ct)
    {
        // Block sizes: with no part_size from the server, parts are 4 MiB, and a server value of
        // 16 KiB is raised to 64 KiB.
        var init = await _server.PostAsync("blob/init", new JsonObject { ["conversation_id"] = cid, ["size"] = cipher.Length }, ct)
            .ConfigureAwait(false);
        var blobId = init["blob_id"]?.GetValue<string>() ?? throw new E2EException("服务器没有返回附件编号");
        var partSize = Math.Max(64 * 1024, init["part_size"]?.GetValue<int>() ?? 4 * 1024 * 1024);
        var offset = 0;
        // offset == 0 forces one PUT even for an empty ciphertext. A 10 MiB blob with 4 MiB parts
        // uploads at offsets 0, 4 and 8 MiB, with a last part of 2 MiB.
        while (offset < cipher.Length || offset == 0)
        {
            var length = Math.Min(partSize, cipher.Length - offset);
            await _server.PutBlobAsync(blobId, offset, cipher.AsMemory(offset, length), ct).ConfigureAwait(false);
            // Progress is the fraction of bytes sent so far.
            progress?.Report(Math.Min(1, (double)(offset + length) / cipher.Length));
            if (offset + length >= cipher.Length) break;
            offset += partSize;
        }
        return blobId;
    }

    /// <summary>解密附件并整体读入内存。</summary>
    public async Task<byte[]> GetAttachmentAsync(E2EFile file, long conversationId = 0,
        CancellationToken ct = default)
    {
        // Makes sure the ciphertext is cached, downloading it if needed, then decrypts it into
        // memory on the thread pool. The capacity hint is capped at int.MaxValue.
        var path = await Media.EnsureAsync(_server, file, conversationId, ct).ConfigureAwait(false);
        using var stream = Media.OpenDecrypted(file, path);
        using var plain = new MemoryStream((int)Math.Min(file.Size, int.MaxValue));
        await Task.Run(() => stream.CopyTo(plain), ct).ConfigureAwait(false);
        return plain.ToArray();
    }

    public Task<byte[]> GetAttachmentAsync(E2EFile file, CancellationToken ct)
        => GetAttachmentAsync(file, 0, ct);

    /// <summary>确保附件已缓存，再打开一份解密流。</summary>
    public async Task<Stream> OpenAttachmentAsync(E2EFile file, long conversationId = 0,
        CancellationToken ct = default)
    {
        // The caller owns and has to dispose the returned stream.
        var path = await Media.EnsureAsync(_server, file, conversationId, ct).ConfigureAwait(false);
        return Media.OpenDecrypted(file, path);
    }

    /// <summary>把明文分块写到选定的位置，进度按已写入的字节计算。
    /// 写入或解密中途失败都删掉未完成的目标文件，不留截断的半成品。</summary>
    public async Task SaveAttachmentAsync(E2EFile file, long conversationId, string destination,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // FileMode.Create replaces an existing file. Any exception, cancellation included, deletes
        // the destination before rethrowing; failures of that delete are ignored.
        await using var source = await OpenAttachmentAsync(file, conversationId, ct).ConfigureAwait(false);
        try
        {
            await Task.Run(() =>
            {
                using var target = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);
                var buffer = new byte[64 * 1024];
                long done = 0;
                int n;
                while ((n = source.Read(buffer)) > 0)
                {
                    // Cancellation is checked once per 64 KiB block.
                    ct.ThrowIfCancellationRequested();
                    target.Write(buffer, 0, n);
                    done += n;
                    // An empty file reports 1, so progress completes.
                    progress?.Report(file.Size == 0 ? 1 : (double)done / file.Size);
                }
            }, ct).ConfigureAwait(false);
        }
        catch
        {
            try { File.Delete(destination); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }

    public E2EMessageView? GetMessage(long conversationId, long seq)
    {
        try
        {
            // Missing or malformed records give null. A record failing the store's integrity check
            // comes back as a failed view without a payload.
            if (Read($"msg/{conversationId}/{seq}", E2EJson.Default.E2EMessageRecord) is not { } record)
                return null;
            E2EPayload? payload = null;
            // Payload stays null when the stored text no longer parses.
            if (record.Payload is { } raw) payload = E2EPayloads.Parse(Encoding.UTF8.GetBytes(raw));
            return new E2EMessageView(record, payload);
        }
        catch (E2EStoreTamperedException)
        {
            return new E2EMessageView(new E2EMessageRecord { Seq = seq, Failed = true }, null);
        }
    }

    /// <summary>本地已解密的消息，供本地搜索逐条扫描；读不出或解不开的记录跳过。</summary>
    public IEnumerable<E2ELocalMessage> LocalMessagesFor(E2ETarget target, CancellationToken ct)
    {
        // Lazily walks the stored records of the target's conversation; with no known conversation
        // it yields nothing.
        var cid = ConversationFor(target);
        if (cid == 0) yield break;
        var prefix = $"msg/{cid}/";
        foreach (var key in _store.Keys(prefix))
        {
            ct.ThrowIfCancellationRequested();
            // A record failing the integrity check comes back from GetMessage without a payload.
            if (long.TryParse(key.AsSpan(prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out var seq)
                && GetMessage(cid, seq) is { Payload: { } payload } view)
                yield return new E2ELocalMessage(cid, view.Record, payload);
        }
    }

    /// <summary>会话列表里的消息摘要。本地记录损坏时返回空。</summary>
    public string? PreviewFor(int peer) => PreviewFor(E2ETarget.Private(peer));

    public string? PreviewFor(E2ETarget target)
    {
        // Null for missing, malformed or tampered previews.
        try { return Read(PreviewKey(target), E2EJson.Default.E2EPreview)?.Text; }
        catch (E2EStoreTamperedException) { return null; }
    }

    public IReadOnlyList<E2ENotice> NoticesFor(int peer)
    {
        // Empty when none are stored or the record fails the integrity check.
        try { return Read($"notices/{peer}", E2EJson.Default.E2ENoticeList)?.Items ?? new(); }
        catch (E2EStoreTamperedException) { return Array.Empty<E2ENotice>(); }
    }
    public void DismissNotices(int peer)
    {
        // Removes every notice for the peer at once.
        _store.Delete($"notices/{peer}");
        PeerChanged?.Invoke(peer);
    }

    /// <summary>
    /// Paused while the key exists. HandleLogEvents sets it after an account reset of a verified
    /// peer, and MarkVerified and ResumeSending clear it.
    /// </summary>
    public bool IsPaused(int peer) => _store.Contains($"paused/{peer}");

    /// <summary>
    /// A failed check of this user's own log counts as an error for every peer.
    /// </summary>
    public bool HasLogError(int peer)
    { lock (_logs) return _logErrors.Contains(peer) || _logErrors.Contains(UserId); }

    private JsonObject? GetLog(int uid)
        { lock (_logs) return _logs.GetValueOrDefault(uid); }

    /// <summary>
    /// Verified only while the stored key equals the peer's current account key, ignoring case. A
    /// new account key ends verification without deleting the stored value.
    /// </summary>
    public bool IsVerified(int peer)
    {
        var accountKey = GetLog(peer)?["account_key"]?.GetValue<string>();
        return accountKey is not null && string.Equals(
            _store.GetString($"verified/{peer}"), accountKey, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both logs are refreshed under the gate first, and a missing log on either side throws. The
    /// engine computes the safety number, without device state, from both user ids and account
    /// keys.
    /// </summary>
    public async Task<E2ESafetyNumber> SafetyNumberAsync(int peer, CancellationToken ct = default)
    {
        return await RunAsync(async token =>
        {
            var own = await RefreshLogLocked(UserId, token).ConfigureAwait(false)
                ?? throw new E2EException("这台设备还没有启用端到端加密");
            var remote = await RefreshLogLocked(peer, token).ConfigureAwait(false)
                ?? throw new E2EException("对方尚未启用端到端加密");
            var remoteKey = remote["account_key"]!.GetValue<string>();
            var number = E2EEngine.Stateless(new JsonObject
            {
                ["action"] = "safety_number",
                ["a"] = new JsonObject { ["user_id"] = UserId, ["account_key"] = own["account_key"]!.GetValue<string>() },
                ["b"] = new JsonObject { ["user_id"] = peer, ["account_key"] = remoteKey }
            });
            return new E2ESafetyNumber(number["digits"]!.GetValue<string>(),
                number["qr"]!.GetValue<string>(), IsVerified(peer), remoteKey);
        }, ct).ConfigureAwait(false);
    }

    public async Task<bool> VerifySafetyQrAsync(int peer, string scanned, CancellationToken ct = default)
    {
        var number = await SafetyNumberAsync(peer, ct).ConfigureAwait(false);
        // SafetyNumberAsync would have thrown if this user had no log, so OwnLog is set here.
        var own = OwnLog!;
        var result = E2EEngine.Stateless(new JsonObject
        {
            ["action"] = "verify_safety_qr",
            ["scanned"] = scanned.Trim(),
            ["a"] = new JsonObject { ["user_id"] = UserId, ["account_key"] = own["account_key"]!.GetValue<string>() },
            ["b"] = new JsonObject { ["user_id"] = peer, ["account_key"] = number.PeerAccountKey }
        });
        // A match records the account key shown in the safety number, which also lifts any pause.
        if (result?.GetValue<bool>() == true) MarkVerified(peer, number.PeerAccountKey);
        return result?.GetValue<bool>() == true;
    }

    public void MarkVerified(int peer, string accountKey)
    {
        // Verification and pause removal share one commit.
        _store.Commit([
            ($"verified/{peer}", Encoding.UTF8.GetBytes(accountKey)),
            ($"paused/{peer}", null)
        ]);
        PeerChanged?.Invoke(peer);
    }

    /// <summary>
    /// Lifts the pause without marking the peer verified.
    /// </summary>
    public void ResumeSending(int peer)
    {
        _store.Delete($"paused/{peer}");
        PeerChanged?.Invoke(peer);
    }

    public async Task<IReadOnlyList<E2EDeviceInfo>> MyDevicesAsync(CancellationToken ct = default)
    {
        // Unavailable engines list nothing. Other states that are not Ready or NeedsLink list the
        // cached log without refreshing.
        if (State == E2EDeviceState.Unavailable) return [];
        if (State is E2EDeviceState.Ready or E2EDeviceState.NeedsLink)
            await RunAsync(token => RefreshLogLocked(UserId, token), ct).ConfigureAwait(false);
        return ListDevices();
    }

    private List<E2EDeviceInfo> ListDevices()
    {
        // Lists this device first, then the newest additions. Devices without a recorded date
        // count as 0 and sort last.
        var dates = Read($"dates/{UserId}", E2EJson.Default.E2EDeviceDates) ?? new();
        var devices = OwnLog?["devices"] as JsonArray ?? new JsonArray();
        return [.. devices.Where(d => d != null).Select(d => ToEngine(d!))
            .Select(d => new E2EDeviceInfo(d["device"]!.GetValue<string>(),
                d["signing_key"]!.GetValue<string>(), IsMe(d),
                dates.Added.GetValueOrDefault(d["device"]!.GetValue<string>())))
            .OrderByDescending(d => d.IsCurrent).ThenByDescending(d => d.AddedAt)];
    }

    public string? AccountFingerprint
    {
        get
        {
            var key = OwnLog?["account_key"]?.GetValue<string>();
            // Keys shorter than 20 characters give null. Otherwise the first 20 characters are
            // shown in five groups of four; for example, a key starting 0123456789abcdef0123 gives
            // 0123 4567 89ab cdef 0123.
            return key is { Length: >= 20 }
                ? string.Join(" ", Enumerable.Range(0, 5).Select(i => key.Substring(i * 4, 4)))
                : null;
        }
    }

    public Task RevokeDeviceAsync(string deviceId, CancellationToken ct = default) => RunAsync(async token =>
    {
        // Needs the account key, a fresh own log, and a matching device (ignoring case) that is
        // not this one. The signed revoke entry is posted directly rather than through pendinglog,
        // and the log is refreshed so the device disappears.
        if (!HoldsAccountKey) throw new E2EException("这台设备没有账户密钥，不能移除设备");
        var log = await RefreshLogLocked(UserId, token).ConfigureAwait(false)
            ?? throw new E2EException("设备列表为空");
        var devices = log["devices"] as JsonArray ?? [];
        var target = devices.FirstOrDefault(d =>
            string.Equals(d?["device"]?.GetValue<string>(), deviceId, StringComparison.OrdinalIgnoreCase))
            ?? throw new E2EException("没有这台设备");
        if (IsMe(target)) throw new E2EException("不能移除当前设备");
        var batch = new Batch();
        var entries = Engine(new JsonObject
        {
            ["action"] = "log_revoke",
            ["head_seq"] = log["seq"]!.GetValue<long>(),
            ["head"] = log["head"]!.GetValue<string>(),
            ["device"] = ToEngine(target),
            ["now_ms"] = _now()
        }, batch);
        // Device state from log_revoke is committed before posting.
        Commit(batch);
        await _server.PostAsync("log/append", new JsonObject { ["entries"] = new JsonArray(entries.DeepClone()) }, token).ConfigureAwait(false);
        await RefreshLogLocked(UserId, token).ConfigureAwait(false);
        DevicesChanged?.Invoke();
        return 0;
    }, ct);

    public async Task<E2ELinkOffer> CreateLinkOfferAsync(CancellationToken ct = default)
    {
        // The key pair comes from the engine without device state. The private half stays in the
        // returned offer and is not written to the store.
        var native = E2EEngine.Stateless(new JsonObject { ["action"] = "link_offer" });
        var publicKey = native["public"]!.GetValue<string>();
        var mailbox = (await _server.PostAsync("link/create", new JsonObject { ["public"] = publicKey }, ct)
            .ConfigureAwait(false))["mailbox_id"]!.ToString();
        var commitment = native["commitment"]!.GetValue<string>();
        // The code is "daldara-link:v1:" + mailbox + ":" + commitment. TryParseLinkCode splits at
        // the last colon.
        return new E2ELinkOffer(LinkPrefix + mailbox + ":" + commitment, mailbox, publicKey,
            native["private"]!.GetValue<string>(), commitment);
    }

    public async Task<string?> PollLinkAsync(E2ELinkOffer offer, CancellationToken ct = default)
    {
        var polled = await _server.PostAsync("link/poll", new JsonObject { ["mailbox_id"] = offer.MailboxId }, ct)
            .ConfigureAwait(false);
        // Null until the server reports that material has been delivered to the mailbox.
        if (polled["ready"]?.GetValue<bool>() != true) return null;
        return await RunAsync(async token =>
        {
            var log = await RefreshLogLocked(UserId, token).ConfigureAwait(false)
                ?? throw new E2EException("账户还没有设备");
            var batch = new Batch();
            // link_open checks the delivered material against the account key of this user's
            // verified log. Its device-state change is committed below.
            var opened = Engine(new JsonObject
            {
                ["action"] = "link_open",
                ["public"] = offer.Public,
                ["private"] = offer.Private,
                ["kem_output"] = polled["kem_output"]!.DeepClone(),
                ["ciphertext"] = polled["ciphertext"]!.DeepClone(),
                ["expected_account_key"] = log["account_key"]!.DeepClone()
            }, batch);
            // linkpending marks the link as unfinished: if the app stops before CompleteLinkAsync,
            // the next BootstrapLocked wipes local state. linkextra keeps the history reference,
            // or is removed when none came.
            batch.Put("linkpending", "1");
            batch.Put("linkextra", opened["extra"] is JsonValue { } extra
                ? Convert.FromBase64String(extra.GetValue<string>()) : null);
            Commit(batch);
            // The identity is reread because link_open may have changed the device state it
            // reflects.
            _identity = Engine(new JsonObject { ["action"] = "identity" }, new Batch()) as JsonObject;
            // The returned string is for comparison with the approving device.
            return opened["sas"]!.GetValue<string>();
        }, ct).ConfigureAwait(false);
    }

    /// <summary>等已登录设备批准绑定：批准后返回核对词组；还没批准时稍等后抛 <see cref="E2EException"/>，
    /// 调用方据此接着等。绑定码过期时服务器返回 404（<see cref="ApiException"/>）。</summary>
    public async Task<string> AwaitLinkApprovalAsync(E2ELinkOffer offer, CancellationToken ct)
    {
        // Built for a caller loop: after approval it returns the comparison string; otherwise it
        // waits 2 seconds and throws.
        if (await PollLinkAsync(offer, ct).ConfigureAwait(false) is { } sas) return sas;
        await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
        throw new E2EException("还在等待另一台设备确认");
    }

    public async Task<int> CompleteLinkAsync(CancellationToken ct = default)
    {
        // 确认绑定：清掉未完成标记，在服务器上登记本机。
        await RunAsync(async token =>
        {
            // Clearing linkpending first keeps BootstrapLocked from wiping the state just
            // imported. Bootstrap then adds this device to the account log.
            _store.Delete("linkpending");
            await BootstrapLocked(token).ConfigureAwait(false);
            return 0;
        }, ct).ConfigureAwait(false);
        // 绑定完成后再导入随绑定带来的聊天记录。
        return await ImportLinkedHistoryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>导入设备绑定时随附的聊天记录。下载暂时失败时保留引用，下次启动再试；
    /// 记录无效时丢弃。返回导入条数，失败时为 -1。</summary>
    public async Task<int> ImportLinkedHistoryAsync(CancellationToken ct = default)
    {
        // Nothing to do unless the device is Ready, the link is finished and a reference is
        // stored. An unparsable reference is deleted.
        if (State != E2EDeviceState.Ready || _store.Contains("linkpending") || _store.Get("linkextra") is not { } pending) return 0;
        var history = E2EHistory.ParseExtra(pending);
        if (history is null) { _store.Delete("linkextra"); return 0; }
        byte[] cipher;
        byte[] packed;
        try
        {
            // A transient download failure keeps the reference for the next start; other API,
            // engine or format failures delete it. Both paths return -1.
            cipher = await _server.GetBlobAsync(history.BlobId, ct).ConfigureAwait(false);
            packed = await Task.Run(() => E2EAttachments.Open(cipher, history.Key, history.Prefix, history.Size), ct).ConfigureAwait(false);
        }
        catch (ApiException ex) when (IsTransient(ex))
        { AppLog.Info("e2e history download: " + ex.Message); return -1; }
        catch (Exception ex) when (ex is ApiException or E2EEngineException or FormatException)
        { AppLog.Info("e2e history rejected: " + ex.Message); _store.Delete("linkextra"); return -1; }

        List<(long Cid, E2EMessageRecord Record)> items;
        // A malformed package also deletes the reference.
        try { items = E2EHistory.Unpack(packed); }
        catch (E2EException ex) { AppLog.Info("e2e history format: " + ex.Message); _store.Delete("linkextra"); return -1; }
        return ImportHistory(items);
    }

    /// <summary>把导入的消息记录写入本机存储，本机已有的记录保持不变。</summary>
    internal int ImportHistory(IReadOnlyList<(long Cid, E2EMessageRecord Record)> items)
    {
        // Existing keys are skipped, so local records win. Writes commit in groups of 200, and the
        // final commit also removes linkextra; for example, 450 new records commit as 200, 200,
        // then 50 with the removal.
        var imported = new Dictionary<long, List<long>>();
        var batch = new List<(string Key, byte[]? Value)>();
        foreach (var item in items)
        {
            var cid = item.Cid;
            var record = item.Record;
            var key = $"msg/{cid}/{record.Seq}";
            if (_store.Contains(key)) continue;
            record.Imported = true;
            batch.Add((key, JsonSerializer.SerializeToUtf8Bytes(record, E2EJson.Default.E2EMessageRecord)));
            if (!imported.TryGetValue(cid, out var list)) imported[cid] = list = [];
            list.Add(record.Seq);
            if (batch.Count >= LogPage)
            {
                _store.Commit(batch);
                batch.Clear();
            }
        }
        // 最后清掉绑定附带的历史引用，避免重复导入。
        batch.Add(("linkextra", null));
        _store.Commit(batch);
        // One MessagesStored per conversation, raised after everything is written.
        foreach (var (cid, seqs) in imported)
            MessagesStored?.Invoke(cid, seqs);
        return imported.Sum(i => i.Value.Count);
    }

    /// <summary>取消绑定并删除本机加密材料，使下次登录可以生成新密钥。</summary>
    public Task AbandonLinkAsync(CancellationToken ct = default) => RunAsync(async token =>
    {
        // Does nothing unless a link is pending. Otherwise it wipes all local state and bootstraps
        // a fresh device.
        if (_store.Contains("linkpending"))
        {
            ResetLocal();
            await BootstrapLocked(token).ConfigureAwait(false);
        }
        return 0;
    }, ct);

    public static bool TryParseLinkCode(string text, out string mailbox, out string commitment)
    {
        mailbox = commitment = "";
        text = text.Trim();
        if (!text.StartsWith(LinkPrefix, StringComparison.Ordinal)) return false;
        var body = text[LinkPrefix.Length..];
        // Splits at the last colon, so the mailbox may itself contain colons. The part after it
        // has to be 64 hex characters, and the mailbox has to be non-empty; for example, the
        // prefix followed by a:b: and 64 hex characters gives mailbox a:b.
        var separator = body.LastIndexOf(':');
        if (separator <= 0 || !E2EPayloads.IsHex(body[(separator + 1)..], 64)) return false;
        mailbox = body[..separator];
        // Lowercased so the commitment compares consistently.
        commitment = body[(separator + 1)..].ToLowerInvariant();
        return true;
    }

    public Task<E2ELinkApproval> PrepareLinkApprovalAsync(string code, CancellationToken ct)
        => PrepareLinkApprovalAsync(code, false, null, ct);

    /// <summary>批准新设备绑定：核对绑定码，可选打包本机聊天记录，再封存账户密钥。</summary>
    public async Task<E2ELinkApproval> PrepareLinkApprovalAsync(string code,
        bool includeHistory = false, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // Parsing and the account-key check happen before any network call.
        if (!TryParseLinkCode(code, out var mailbox, out var commitment))
            throw new E2EException("这不是 DaldaRa 设备绑定码");
        if (!HoldsAccountKey) throw new E2EException("这台设备没有账户密钥，不能添加新设备");
        // The server supplies the new device's public key, and link_seal checks it against the
        // commitment from the code.
        var polled = await _server.PostAsync("link/public", new JsonObject { ["mailbox_id"] = mailbox }, ct)
            .ConfigureAwait(false);
        var publicKey = polled["public"]!.GetValue<string>();
        // 聊天记录先加密再上传，服务器只见到密文。
        var history = includeHistory ? await PackHistoryAsync(progress, ct).ConfigureAwait(false) : null;
        var extra = history is null ? E2EHistory.EmptyExtra : E2EHistory.Extra(history);
        return await RunAsync(token =>
        {
            var batch = new Batch();
            JsonNode sealed_;
            try
            {
                sealed_ = Engine(new JsonObject
                {
                    ["action"] = "link_seal",
                    ["public"] = publicKey,
                    ["commitment"] = commitment,
                    ["extra"] = Convert.ToBase64String(extra)
                }, batch);
            }
            catch (E2EEngineException)
            {
                throw new E2EException("绑定码与服务器上的公钥不一致，可能有人在中间替换，已停止绑定");
            }
            // The caller compares the returned string with the new device, then calls
            // ApproveLinkAsync to deliver.
            return Task.FromResult(new E2ELinkApproval(mailbox,
                sealed_["kem_output"]!.GetValue<string>(), sealed_["ciphertext"]!.GetValue<string>(),
                sealed_["sas"]!.GetValue<string>()));
        }, ct).ConfigureAwait(false);
    }

    /// <summary>把本机消息记录打包、加密后上传，总大小上限 200 MiB。没有记录时返回空。</summary>
    private async Task<E2EHistoryRef?> PackHistoryAsync(IProgress<double>? progress, CancellationToken ct)
    {
        // Reads every msg/ record on the thread pool. Keys that are not msg/{cid}/{seq}, and
        // records failing the integrity check, are skipped.
        var (packed, count) = await Task.Run(() =>
        {
            List<(long, E2EMessageRecord)> items = [];
            foreach (var key in _store.Keys("msg/"))
            {
                var parts = key.Split('/');
                if (parts.Length != 3 || !long.TryParse(parts[1], NumberStyles.None,
                    CultureInfo.InvariantCulture, out var cid)) continue;
                try
                {
                    if (Read(key, E2EJson.Default.E2EMessageRecord) is { } record)
                        items.Add((cid, record));
                }
                catch (E2EStoreTamperedException ex) { AppLog.Info("e2e history pack skip: " + ex.Message); }
            }
            var bytes = E2EHistory.Pack(items);
            return (bytes, E2EHistory.Count(bytes));
        }, ct).ConfigureAwait(false);
        // With no records, nothing is uploaded and null is returned.
        if (count == 0) return null;
        if (packed.Length > E2EHistory.MaxSize)
            throw new E2EException("聊天记录太多，暂时无法一次传输");
        var (cipher, key, prefix) = await Task.Run(() => E2EAttachments.Seal(packed), ct).ConfigureAwait(false);
        // Uploaded with conversation id 0, since the blob belongs to no conversation.
        return new E2EHistoryRef(await UploadBlobAsync(0, cipher, progress, ct).ConfigureAwait(false), key, prefix, packed.Length);
    }

    /// <summary>
    /// Delivers the sealed material to the mailbox, where PollLinkAsync on the new device picks it
    /// up.
    /// </summary>
    public Task ApproveLinkAsync(E2ELinkApproval approval, CancellationToken ct = default)
        => _server.PostAsync("link/deliver", new JsonObject
        {
            ["mailbox_id"] = approval.MailboxId,
            ["kem_output"] = approval.KemOutput,
            ["ciphertext"] = approval.Ciphertext
        }, ct);

    /// <summary>
    /// An entry in the batch wins even when it is null, which means the session was dropped in this
    /// batch.
    /// </summary>
    private bool HasSession(long cid, Batch batch)
        => batch.Conversations.TryGetValue(cid, out var value) ? value != null : _store.Contains($"conv/{cid}");

    /// <summary>
    /// Runs one engine step against the newest staged state. Device state comes from the batch or
    /// the committed copy. Conversation state comes from the batch or the store, unless join is set
    /// or cid is 0. The returned state is staged in the batch, and nothing is written until Commit.
    /// </summary>
    private JsonNode Engine(JsonObject operation, Batch batch, long cid = 0, bool join = false)
    {
        var device = batch.Device ?? _device;
        var conversation = "";
        if (cid > 0 && !join)
            conversation = (batch.Conversations.TryGetValue(cid, out var pending)
                ? pending : _store.GetString($"conv/{cid}")) ?? "";
        var output = E2EEngine.Operate(device, conversation, operation);
        if (output.Device is { } changedDevice) batch.Device = changedDevice;
        if (output.Conversation is { } changedConversation && cid > 0)
            batch.Conversations[cid] = changedConversation;
        return output.Result;
    }

    /// <summary>
    /// Writes device state (only when changed), conversation states (null deletes) and the other
    /// writes in a single store commit. It then adopts the new device state and empties the batch
    /// so the batch can be reused.
    /// </summary>
    private void Commit(Batch batch)
    {
        var writes = new List<(string Key, byte[]? Value)>();
        if (batch.Device is { } device && device != _device)
            writes.Add(("device", Encoding.UTF8.GetBytes(device)));
        foreach (var (cid, value) in batch.Conversations)
            writes.Add(($"conv/{cid}", value is null ? null : Encoding.UTF8.GetBytes(value)));
        writes.AddRange(batch.Writes);
        _store.Commit(writes);
        // _device changes only after the store commit has returned.
        if (batch.Device is { } committedDevice) _device = committedDevice;
        batch.Device = null;
        batch.Conversations.Clear();
        batch.Writes.Clear();
    }

    private (string Payload, string Signature) SignParts(JsonObject request, Batch batch)
    {
        // The request is signed as base64 of its JSON text. The same encoded string is stored and
        // sent, so redelivery carries identical bytes.
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(request.ToJsonString()));
        var signature = Engine(new JsonObject { ["action"] = "sign_request", ["payload"] = encoded }, batch).GetValue<string>();
        // 返回签名时所用的原始字节，重发时原样使用。
        return (encoded, signature);
    }

    private JsonObject Sign(JsonObject request, Batch batch)
    {
        var (encoded, signature) = SignParts(request, batch);
        return new JsonObject { ["payload"] = encoded, ["signature"] = signature };
    }

    /// <summary>
    /// Staged writes for one Commit: device state, per-conversation state (null means delete), and
    /// raw key writes.
    /// </summary>
    private sealed class Batch
    {
        public string? Device { get; set; }
        public Dictionary<long, string?> Conversations { get; } = [];
        public List<(string Key, byte[]? Value)> Writes { get; } = [];
        public void Put(string key, string? value) => Writes.Add((key, value is null ? null : Encoding.UTF8.GetBytes(value)));
        public void Put(string key, byte[]? value) => Writes.Add((key, value));
        /// <summary>事务内读取最新写入，供一个批次需要多次推进同一会话状态使用。</summary>
        public byte[]? Find(string key) => Writes.LastOrDefault(w => w.Key == key).Value;
    }

    /// <summary>一次会话追赶的上下文。用户清单里的设备数各异，日志刷新必须按人去重。</summary>
    private sealed class SyncContext(E2ETarget target, int[] users, int owner)
    {
        /// <summary>
        /// Users and Owner are fixed for the sync, while Refreshed grows as logs are refreshed.
        /// </summary>
        public E2ETarget Target { get; } = target;
        public int[] Users { get; } = users;
        public int Owner { get; } = owner;
        public HashSet<int> Refreshed { get; } = [];
    }

    /// <summary>
    /// Deletes every key in the store in one commit and clears the in-memory identity, logs, and
    /// the peer, group and owner maps. BootstrapLocked then creates a new device.
    /// </summary>
    private void ResetLocal()
    {
        var writes = _store.Keys("").Select(key => (key, (byte[]?)null)).ToList();
        _store.Commit(writes);
        _device = "";
        _identity = null;
        lock (_logs)
        {
            _logs.Clear();
            _logErrors.Clear();
        }
        lock (_peerOf)
        {
            _peerOf.Clear();
            _conversationOf.Clear();
            _groupOf.Clear();
            _conversationOfGroup.Clear();
            _ownerOf.Clear();
        }
    }

    /// <summary>
    /// Cancellation comes from either the caller or Dispose. The disposed check after taking the
    /// gate stops work that acquired the gate just as Dispose ran, and the permit is released even
    /// on failure.
    /// </summary>
    private async Task<T> RunAsync<T>(Func<CancellationToken, Task<T>> work, CancellationToken ct)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _life.Token);
        await _gate.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return await work(linked.Token).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private void SetState(E2EDeviceState state)
    {
        // StateChanged is raised only on an actual change.
        if (State == state) return;
        State = state;
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Null for missing or malformed JSON. Errors from the store itself pass through, which is why
    /// several callers catch E2EStoreTamperedException.
    /// </summary>
    private T? Read<T>(string key, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> info) where T : class
    {
        var raw = _store.Get(key);
        if (raw is null) return null;
        try { return JsonSerializer.Deserialize(raw, info); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// 0 when the value is missing or not a plain non-negative integer.
    /// </summary>
    private long ReadLong(string key)
    {
        var value = _store.GetString(key);
        return value is not null && long.TryParse(value, NumberStyles.None,
            CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
    }

    /// <summary>
    /// No response (0), 408, 429 and any 5xx count as retryable; for example, 409 does not and 503
    /// does.
    /// </summary>
    internal static bool IsTransient(ApiException ex)
    {
        var status = ex.Status;
        return status >= 500 || status is 0 or 408 or 429;
    }
    /// <summary>
    /// This device in engine format; device and signing key are null before the identity is read.
    /// </summary>
    private JsonObject MyIdentity() => new()
    {
        ["user"] = UserId,
        ["device"] = DeviceId,
        ["signing_key"] = _identity?["signing_key"]?.GetValue<string>()
    };
    /// <summary>
    /// Matches user and device id only; the signing key is not compared.
    /// </summary>
    private bool IsMe(JsonNode device)
    {
        var value = ToEngine(device);
        return value["user"]!.GetValue<int>() == UserId
            && string.Equals(value["device"]?.GetValue<string>(), DeviceId, StringComparison.OrdinalIgnoreCase);
    }
    private bool RosterContainsMe(JsonNode? roster)
        => roster is JsonArray devices && devices.Any(d => d is not null && IsMe(d));
    /// <summary>
    /// Compares full triples, so a device listed with another signing key does not match.
    /// </summary>
    private static bool ContainsDevice(JsonObject state, JsonObject device)
    {
        return state["devices"] is JsonArray devices &&
            devices.Any(d => d is not null && DeviceKey(ToEngine(d)) == DeviceKey(device));
    }
    private static bool SameDevices(JsonArray? roster, JsonArray expected)
    {
        // A null roster counts as empty.
        roster ??= [];
        // 只比较设备三元组，不依赖顺序。
        var current = roster.Where(d => d is not null).Select(d => DeviceKey(ToEngine(d!))).ToHashSet();
        var expectedKeys = expected.Where(d => d is not null).Select(d => DeviceKey(d!)).ToHashSet();
        return current.SetEquals(expectedKeys);
    }

    /// <summary>
    /// Indexes claims by device triple, with the last claim winning, then returns each target with
    /// its package in engine format. A target without a package throws.
    /// </summary>
    private static JsonArray PackagesFor(List<JsonNode?> claims, IEnumerable<JsonNode?> targets, bool group = false)
    {
        var byDevice = new Dictionary<string, JsonNode?>();
        foreach (var claim in claims)
            byDevice[DeviceKey(ToEngine(claim!))] = claim;
        var packages = new JsonArray();
        foreach (var device in targets)
        {
            if (!byDevice.TryGetValue(DeviceKey(device!), out var claim))
                throw new E2EException(group ? "有成员的某台设备暂时无法加入，稍后重试" : "对方某台设备暂时无法加入，稍后重试");
            var engine = ToEngine(claim!);
            engine["package"] = claim!["package"]!.DeepClone();
            packages.Add(engine);
        }
        return packages;
    }

    /// <summary>引擎用的会话类型：群聊带群主，私聊带按大小排列的双方编号。</summary>
    private JsonObject Kind(E2ETarget target, int owner)
        => target.IsGroup
            ? new() { ["type"] = "group", ["owner"] = owner }
            : new() { ["type"] = "private", ["users"] = new JsonArray(
                (JsonNode)Math.Min(UserId, target.Peer), Math.Max(UserId, target.Peer)) };

    /// <summary>把服务器或引擎格式的设备统一成引擎格式（user / device / signing_key，后两者小写）。</summary>
    internal static JsonObject ToEngine(JsonNode d) => new()
    {
        ["user"] = (d["user"] ?? d["user_id"])!.GetValue<int>(),
        ["device"] = (d["device"] ?? d["device_id"])!.GetValue<string>().ToLowerInvariant(),
        ["signing_key"] = d["signing_key"]!.GetValue<string>().ToLowerInvariant()
    };

    /// <summary>
    /// Converts devices to the server's user_id, device_id and signing_key fields, skipping nulls.
    /// </summary>
    private static JsonArray ToServerList(JsonArray devices) =>
        new([.. devices.Where(d => d is not null).Select(d =>
        {
            var e = ToEngine(d!);
            return (JsonNode)new JsonObject
            {
                ["user_id"] = e["user"]!.GetValue<int>(),
                ["device_id"] = e["device"]!.GetValue<string>(),
                ["signing_key"] = e["signing_key"]!.GetValue<string>()
            };
        })]);

    /// <summary>
    /// Accepts either format and builds user:device:signing_key in lowercase; for example, user 7
    /// with device ABC and key Def gives 7:abc:def.
    /// </summary>
    private static string DeviceKey(JsonNode d)
    {
        var value = d["user"] is not null ? d : ToEngine(d);
        return $"{value["user"]!.GetValue<int>()}:{value["device"]!.GetValue<string>().ToLowerInvariant()}:{value["signing_key"]!.GetValue<string>().ToLowerInvariant()}";
    }
}
