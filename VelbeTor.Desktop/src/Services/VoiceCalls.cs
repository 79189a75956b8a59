/*
 * Keeps this client's view of the current voice call in step with the server: each action posts a
 * VoiceInput carrying a per-instance device id to an api/v1/voice endpoint, and Apply filters the
 * returned call before raising Changed. A 4-second timer calls RefreshAsync while the server
 * reports voice as enabled. ChangeAsync runs start, answer and end one at a time. _revision is
 * bumped by every change and by Clear, so a response that arrives after a newer action or a Clear
 * is dropped.
 */
using System.IO;
using System.IO.Compression;
using VelbeTor.Desktop.Models;
using VelbeTor.Desktop.Services.E2E;

namespace VelbeTor.Desktop.Services;

public sealed class VoiceCalls
{
    readonly ApiClient _api;
    readonly Func<int> _uid;
    readonly string _device = Guid.NewGuid().ToString();
    readonly Avalonia.Threading.DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(4) };
    bool _refreshing;
    bool _mediaReady;
    long _lastReady;
    string? _localEnd;
    int _revision;

    public VoiceCalls(ApiClient api, Func<int> uid)
    {
        _api = api; _uid = uid;
        _poll.Tick += (_, _) => { if (Enabled) RefreshAsync(); };
    }

    public event Action? Changed;
    public VoiceCall? Call { get; private set; }
    public bool Enabled { get; private set; }
    public bool Busy { get; private set; }
    public int UserId => _uid();
    public string? Error { get; private set; }

    public async Task RefreshAsync()
    {
        // No overlapping refreshes and none while a change is in flight, so a stale poll cannot
        // overwrite the call a change is about to apply.
        if (_uid() <= 0 || _refreshing || Busy) return;
        _refreshing = true;
        var attempt = _revision;
        try
        {
            var state = await PostAsync("state", new VoiceInput(_device, "", 0), ApiJson.Default.VoiceState);
            if (attempt != _revision || Busy) return;
            Enabled = state.Enabled;
            if (Enabled) _poll.Start(); else _poll.Stop();
            Apply(state.Call);
            // While media is ready on an owned call, ready is sent at most once every 7.5 seconds.
            if (Call is { Owns: true } c && _mediaReady && Environment.TickCount64 - _lastReady >= 7500)
            {
                await PostAsync("ready", new VoiceInput(_device, c.Id, 0), ApiJson.Default.VoiceCall);
                _lastReady = Environment.TickCount64;
            }
        }
        catch (ApiException) { }
        finally { _refreshing = false; }
    }

    public Task StartAsync(int peer) => ChangeAsync("start", new VoiceInput(_device, Guid.NewGuid().ToString(), peer));
    public Task AnswerAsync(string id) => ChangeAsync("answer", new VoiceInput(_device, id, 0));
    public Task EndAsync(string id)
    {
        if (Busy) return Task.CompletedTask;
        // The ended id is remembered so Apply hides that call at once and keeps hiding it if a
        // later poll still reports it open.
        _localEnd = id; Apply(null);
        return ChangeAsync("end", new VoiceInput(_device, id, 0));
    }

    public async Task<IReadOnlyList<VoiceCall>> HistoryAsync(int peer) => (await PostAsync("history", new VoiceInput(_device, "", peer), ApiJson.Default.VoiceHistory)).Items;
    public Task<VoiceCredentials> CredentialsAsync(string id) => PostAsync("credentials", new VoiceInput(_device, id, 0), ApiJson.Default.VoiceCredentials);

    public Func<int, string, Task<E2ECallKey?>>? CallKeyProvider { get; set; }

    public async Task<E2ECallKey?> CallKeyAsync(string id)
    {
        var provider = CallKeyProvider;
        if (provider is null || Call is not { } c || c.Id != id) return null;
        var peer = c.Caller == _uid() ? c.Callee : c.Caller;
        // The key is requested for the other party of the current call only; on timeout after 10
        // seconds or any listed error, null is returned and the reason logged.
        try { return await provider(peer, id).WaitAsync(TimeSpan.FromSeconds(10)); }
        catch (Exception e) when (e is TimeoutException or ApiException or E2EException or E2EEngineException
            or E2EStoreTamperedException or IOException or OperationCanceledException or ObjectDisposedException)
        {
            AppLog.Info("voice e2ee key: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// long.MinValue / 2 makes the next refresh send ready at once; halving keeps TickCount64 minus
    /// it from overflowing.
    /// </summary>
    public void SetMediaReady(bool ready) { _mediaReady = ready; if (ready) { _lastReady = long.MinValue / 2; RefreshAsync(); } }
    public void Clear() { _revision++; Enabled = false; Error = null; _poll.Stop(); Apply(null); }

    Task<T> PostAsync<T>(string action, VoiceInput input, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type) =>
        _api.PostAsync("api/v1/voice/" + action, input, ApiJson.Default.VoiceInput, type, CancellationToken.None);

    async Task ChangeAsync(string action, VoiceInput input)
    {
        if (Busy) return;
        var attempt = ++_revision;
        Busy = true; Error = null; Changed?.Invoke();
        // The result or error is used only if no newer change or Clear happened meanwhile;
        // RefreshAsync in finally resyncs with the server.
        try { var c = await PostAsync(action, input, ApiJson.Default.VoiceCall); if (attempt == _revision) Apply(c); }
        catch (ApiException e) { if (attempt == _revision) Error = e.Message; }
        finally { Busy = false; Changed?.Invoke(); RefreshAsync(); }
    }

    void Apply(VoiceCall? call)
    {
        // Kept only if open, not ended locally, and either owned by this client or ringing with
        // this user as callee; otherwise Call becomes null.
        var next = call is { IsOpen: true } && call.Id != _localEnd && (call.Owns || call is { Status: "ringing" } && call.Callee == _uid()) ? call : null;
        // A different call, or none, resets media readiness until SetMediaReady is called again.
        if (next?.Id != Call?.Id) _mediaReady = false;
        Call = next;
        Changed?.Invoke();
    }
}
