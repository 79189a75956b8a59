// Stands in for the DaldaRa chat server (the app's backend, which can't be had here): voice-call
// signalling (state machine, history). No media server is rebuilt, so voice/credentials refuses.

namespace DaldaRaServer;

record VoiceReq(string? Device, string? Id, int Peer);

sealed class Call
{
    public string Id = "", CallerDevice = "", CalleeDevice = "", Status = "ringing";
    public int Caller, Callee;
    public DateTimeOffset Created, Deadline;
    public DateTimeOffset? Connected, Active, Ended;
    public DateTimeOffset CallerReady = DateTimeOffset.MinValue, CalleeReady = DateTimeOffset.MinValue;
    public bool IsOpen => Status is "ringing" or "connecting" or "active";
}

public sealed partial class Store
{
    static readonly TimeSpan RingTimeout = TimeSpan.FromSeconds(45);
    static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(20);

    readonly bool VoiceEnabled;
    readonly List<Call> Calls = [];

    /// <summary>The VoiceCall wire shape for viewer on device; owns = this device carries the media.</summary>
    object CallOf(Call c, int viewer, string device)
    {
        int other = viewer == c.Caller ? c.Callee : c.Caller;
        var since = c.Active ?? c.Connected;
        return new
        {
            c.Id, c.Caller, c.Callee,
            Peer = RemarkOf(viewer, other) is { Length: > 0 } remark ? remark : Users[other].Nickname,
            c.Status,
            Owns = device.Length > 0 && (viewer == c.Caller ? device == c.CallerDevice : device == c.CalleeDevice),
            CreatedAt = c.Created.ToUnixTimeMilliseconds(), Deadline = c.Deadline.ToUnixTimeMilliseconds(),
            Duration = c.Status == "ended" && since != null && c.Ended != null ? (long)(c.Ended.Value - since.Value).TotalSeconds : 0,
        };
    }

    void Move(Call c, string status)
    {
        c.Status = status;
        if (!c.IsOpen) c.Ended = Now;
        Push(c.Caller, "im.voice.call", Api.Empty);
        Push(c.Callee, "im.voice.call", Api.Empty);
    }

    Call CallFor(int uid, string? id)
    {
        var c = Calls.FirstOrDefault(x => x.Id == id);
        return c != null && (c.Caller == uid || c.Callee == uid) ? c : throw NotFound("通话不存在");
    }

    /// <summary>Times out unanswered calls and fails calls whose media heartbeat stopped.</summary>
    public void VoiceTick()
    {
        lock (Gate)
        {
            var now = Now;
            foreach (var c in Calls.Where(x => x.IsOpen).ToList())
            {
                if (c.Status == "ringing") { if (now > c.Deadline) Move(c, "missed"); continue; }
                var from = c.Connected ?? c.Created;
                if (now - Max(from, c.CallerReady) > ReadyTimeout || now - Max(from, c.CalleeReady) > ReadyTimeout) Move(c, "failed");
            }
        }
    }

    static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a > b ? a : b;

    internal void MapVoice(Api api)
    {
        api.Post<VoiceReq>("voice/state", (uid, r) =>
        {
            var c = VoiceEnabled ? Calls.LastOrDefault(x => x.IsOpen && (x.Caller == uid || x.Callee == uid)) : null;
            return new { Enabled = VoiceEnabled, Call = c == null ? null : CallOf(c, uid, r.Device ?? "") };
        });

        api.Post<VoiceReq>("voice/start", (uid, r) =>
        {
            if (!VoiceEnabled) throw Forbidden("语音通话未开启");
            UserOf(r.Peer);
            if (r.Peer == uid) throw Bad("不能呼叫自己");
            if (!IsFriend(uid, r.Peer)) throw Forbidden("对方还不是你的好友");
            if (Blocked(uid, r.Peer)) throw Forbidden("无法呼叫对方");
            if (string.IsNullOrEmpty(r.Id) || Calls.Any(x => x.Id == r.Id)) throw Bad("通话 ID 无效");
            if (Calls.Any(x => x.IsOpen && (x.Caller == uid || x.Callee == uid))) throw new ApiError(409, "你正在通话中");
            if (Calls.Any(x => x.IsOpen && (x.Caller == r.Peer || x.Callee == r.Peer))) throw new ApiError(409, "对方正在通话中");
            var c = new Call { Id = r.Id, Caller = uid, Callee = r.Peer, CallerDevice = r.Device ?? "", Created = Now, Deadline = Now + RingTimeout };
            Calls.Add(c);
            Move(c, "ringing");
            return CallOf(c, uid, r.Device ?? "");
        });

        api.Post<VoiceReq>("voice/answer", (uid, r) =>
        {
            var c = CallFor(uid, r.Id);
            if (c.Callee != uid) throw Forbidden("只有被叫方可以接听");
            if (c.Status != "ringing") throw new ApiError(409, c.IsOpen ? "已在其他设备接听" : "通话已结束");
            (c.CalleeDevice, c.Connected) = (r.Device ?? "", Now);
            Move(c, "connecting");
            return CallOf(c, uid, r.Device ?? "");
        });

        api.Post<VoiceReq>("voice/end", (uid, r) =>
        {
            var c = CallFor(uid, r.Id);
            if (c.IsOpen) Move(c, c.Status != "ringing" ? "ended" : uid == c.Caller ? "canceled" : "declined");
            return CallOf(c, uid, r.Device ?? "");
        });

        // Media heartbeat from an owning device; both sides ready turns connecting into active.
        api.Post<VoiceReq>("voice/ready", (uid, r) =>
        {
            var c = CallFor(uid, r.Id);
            var device = r.Device ?? "";
            if (!c.IsOpen) return CallOf(c, uid, device);
            if (uid == c.Caller && device == c.CallerDevice) c.CallerReady = Now;
            else if (uid == c.Callee && device == c.CalleeDevice) c.CalleeReady = Now;
            else throw Forbidden("此设备不负责该通话");
            if (c.Status == "connecting" && c.CallerReady >= c.Connected && c.CalleeReady >= c.Connected)
            {
                c.Active = Now;
                Move(c, "active");
            }
            return CallOf(c, uid, device);
        });

        api.Post<VoiceReq>("voice/history", (uid, r) => new
        {
            Items = Calls.Where(c => (c.Caller == uid && c.Callee == r.Peer) || (c.Callee == uid && c.Caller == r.Peer))
                .Reverse().Take(50).Select(c => CallOf(c, uid, r.Device ?? "")).ToList(),
        });

        api.Post<VoiceReq>("voice/credentials", (uid, r) =>
        {
            CallFor(uid, r.Id);
            throw Bad("服务器未配置语音媒体服务器，无法建立通话音频");
        });
    }
}
