using System.Security.Cryptography;
using System.Text.Json;
using VelbeTor.Desktop.Models;

namespace VelbeTor.Desktop.Services;

/// <summary>
/// 待发送 / 发送失败的文本，显示在聊天末尾。按值比较：列表没变时界面不重建。
/// </summary>
public sealed record OutgoingText(string Id, string Text, string? FailureReason, string? FailureHint,
    bool CanRetry, bool CanRestoreToInput);

/// <summary>
/// Plain-text sending through <see cref="MessageOutbox"/>: a text is on disk before it is sent, and
/// its id is both the idempotency key and the message id, so a resend after a crash or restart
/// never makes a second message.
/// </summary>
public sealed partial class ChatHub
{
    /// <summary>
    /// Decrypted outbox entries by id; the files never change once written.
    /// </summary>
    private readonly Dictionary<string, SendTextRequest> _texts = [];
    /// <summary>
    /// Server refusal texts by id. After a restart a failed row shows the generic reason.
    /// </summary>
    private readonly Dictionary<string, string> _reasons = [];
    /// <summary>
    /// The queue's files, oldest first, for the user they were listed for; listed again only after
    /// the queue changes.
    /// </summary>
    private (int Uid, List<string> Paths)? _queue;
    private bool _flushing;

    public event Action? TextDeliveryChanged;
    /// <summary>服务器拒收明文：这个会话已是端到端加密（talkMode, toFromId）。</summary>
    public event Action<int, int>? E2ERequired;

    /// <summary>先加密落盘再发送；离线时留在队列里，连上后按入队顺序补发。</summary>
    /// <exception cref="IOException">写不进发送队列。</exception>
    public void QueueText(int talkMode, int toFromId, string text, string? quoteId = null,
        IReadOnlyList<int>? mentions = null)
    {
        MessageOutbox.Add(MyId, ApiClient.TextRequest(talkMode, toFromId, text, quoteId, mentions));
        OnTextsChanged();
        _ = FlushTextsAsync();
    }

    /// <summary>该会话里还没被服务器确认的文本，按入队顺序。</summary>
    public IReadOnlyList<OutgoingText> OutgoingTextFor(int talkMode, int toFromId)
    {
        if (MyId <= 0) return [];
        if (_queue?.Uid != MyId)
            _queue = (MyId, [.. MessageOutbox.Pending(MyId).Concat(MessageOutbox.Failed(MyId)).Order(StringComparer.Ordinal)]);
        return _queue.Value.Paths
            .Select(path => (Path: path, Request: TryRead(path)))
            .Where(row => row.Request?.TalkMode == talkMode && row.Request.ToFromId == toFromId)
            .Select(row => Describe(row.Path, row.Request!))
            .ToList();
    }

    /// <summary>把发送失败的文本放回队列重发。</summary>
    public void RetryText(string id)
    {
        if (FailedPath(id) is not { } path) return;
        // The name keeps its original ticks, so the text keeps its place in the queue.
        File.Move(path, Path.ChangeExtension(path, ".dat"));
        _reasons.Remove(id);
        OnTextsChanged();
        _ = FlushTextsAsync();
    }

    /// <summary>取回被拒收的文本并从队列删除；找不到时为空。</summary>
    public string? RestoreRejectedText(string id)
    {
        if (FailedPath(id) is not { } path) return null;
        var text = MessageOutbox.Read(path).Body?.Content;
        File.Delete(path);
        _texts.Remove(id);
        _reasons.Remove(id);
        OnTextsChanged();
        return text;
    }

    /// <summary>
    /// Sends pending texts oldest first while connected. A network failure or an expired login
    /// stops the pass and leaves the text pending for the next connect; a server fault marks it
    /// failed (retry), a refusal marks it rejected (restore to the composer).
    /// </summary>
    private async Task FlushTextsAsync()
    {
        var uid = MyId;
        if (_flushing || uid <= 0) return;
        _flushing = true;
        try
        {
            while (uid == MyId && IsConnected && MessageOutbox.Pending(uid).FirstOrDefault() is { } path)
            {
                SendTextRequest request;
                try { request = Read(path); }
                catch (Exception ex) when (ex is CryptographicException or JsonException or IOException)
                {
                    // An unreadable file is set aside as failed, so it does not hold up the texts after it.
                    AppLog.Error("outbox", ex);
                    File.Move(path, Path.ChangeExtension(path, ".failed"));
                    OnTextsChanged();
                    continue;
                }
                try
                {
                    await Api.SendTextAsync(request);
                    File.Delete(path);
                    _texts.Remove(request.ClientRequestId);
                }
                catch (ApiException ex) when (ex.Status is 0 or 401)
                {
                    return;
                }
                catch (ApiException ex)
                {
                    var transient = ex.Status is 408 or 429 or >= 500;
                    File.Move(path, Path.ChangeExtension(path, transient ? ".failed" : ".rejected"));
                    _reasons[request.ClientRequestId] = ex.Message;
                    // 409: the conversation is end-to-end and takes no plain text.
                    if (ex.Status == 409) E2ERequired?.Invoke(request.TalkMode, request.ToFromId);
                }
                finally
                {
                    OnTextsChanged();
                }
            }
        }
        catch (IOException ex)
        {
            // The queue folder can't be changed: the pass stops and the rest waits for the next connect.
            AppLog.Error("outbox", ex);
        }
        finally
        {
            _flushing = false;
        }
    }

    private OutgoingText Describe(string path, SendTextRequest request)
    {
        var id = request.ClientRequestId;
        var text = request.Body?.Content ?? "";
        return Path.GetExtension(path) switch
        {
            ".failed" => new OutgoingText(id, text, _reasons.GetValueOrDefault(id) ?? "发送失败",
                "可以稍后重试", CanRetry: true, CanRestoreToInput: false),
            ".rejected" => new OutgoingText(id, text, _reasons.GetValueOrDefault(id) ?? "服务器拒收了这条消息",
                "可以恢复到输入框，修改后重新发送", CanRetry: false, CanRestoreToInput: true),
            _ => new OutgoingText(id, text, null, null, CanRetry: false, CanRestoreToInput: false),
        };
    }

    /// <summary>The queue changed on disk: it is listed again on the next look.</summary>
    private void OnTextsChanged()
    {
        _queue = null;
        TextDeliveryChanged?.Invoke();
    }

    /// <summary>Null for a file that can't be read; the chat leaves it out.</summary>
    private SendTextRequest? TryRead(string path)
    {
        try { return Read(path); }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException) { return null; }
    }

    private SendTextRequest Read(string path)
    {
        var id = IdOf(path);
        if (!_texts.TryGetValue(id, out var request)) _texts[id] = request = MessageOutbox.Read(path);
        return request;
    }

    private string? FailedPath(string id)
        => MyId <= 0 ? null : MessageOutbox.Failed(MyId).FirstOrDefault(path => IdOf(path) == id);

    /// <summary>"0638000000000000000-&lt;id&gt;.dat" gives "&lt;id&gt;".</summary>
    private static string IdOf(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        return name[(name.IndexOf('-') + 1)..];
    }
}
