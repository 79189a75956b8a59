/*
 * Links this new device to an account: it creates a one-time link offer, shows its code, and polls
 * until a signed-in device approves it. It then shows the confirmation code for the user to
 * compare. A match completes the link and imports chat history. A mismatch abandons the received
 * key and starts over with a fresh offer. A destructive reset of the account key is offered for
 * when no other device exists. `_offer` marks the current offer, so polling stops once it is
 * replaced or cleared, and `_cts` stops pending service calls when the view is closed or detached.
 * Every step redraws the shared `_body` panel.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Lumen.UI.Controls;
using VelbeTor.Desktop.Services;
using VelbeTor.Desktop.Services.E2E;

namespace VelbeTor.Desktop.Views;

/// <summary>
/// New device: pair with an already signed-in device and pull the account key.
/// </summary>
internal sealed class LinkThisDeviceView : UserControl
{
    private readonly ChatHub _hub;
    private readonly StackPanel _body = new() { Spacing = 14 };
    /// <summary>
    /// One token source serves the whole view and is never replaced, so once it is cancelled by
    /// closing, detaching or a successful reset, it stays cancelled for this instance.
    /// </summary>
    private readonly System.Threading.CancellationTokenSource _cts = new();
    /// <summary>
    /// The offer currently being polled; `PollAsync` compares against it by reference and stops
    /// when it no longer matches, and `AbandonAsync` clears it.
    /// </summary>
    private E2ELinkOffer? _offer;
    private bool _busy;

    public LinkThisDeviceView(ChatHub hub)
    {
        _hub = hub;
        Width = 440;

        Content = new StackPanel { Spacing = 14 }.Also(root =>
        {
            root.Children.Add(new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") }.Also(row =>
            {
                row.Children.Add(new StackPanel { Spacing = 2 }.Also(col =>
                {
                    col.Children.Add(E2EUi.Text("新设备 · 这台电脑", "caption", "tertiary"));
                    col.Children.Add(E2EUi.Text("绑定这台设备", "title"));
                }));
                var close = E2EUi.CloseButton(Close);
                Grid.SetColumn(close, 1);
                row.Children.Add(close);
            }));
            root.Children.Add(_body);
        });
        // Started without awaiting, because a constructor can't await; `StartAsync` catches its
        // own expected failures and shows them in the view.
        _ = StartAsync();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // Cancels pending offer creation and polling when the view leaves the visual tree by any
        // route, not only through the close button.
        _cts.Cancel();
        base.OnDetachedFromVisualTree(e);
    }

    private void Close()
    {
        _cts.Cancel();
        Dialog.Close(this);
    }

    private async Task StartAsync()
    {
        ShowBusy("正在生成绑定码…");
        // The token lets closing the view abort offer creation.
        try { _offer = await _hub.E2E.CreateLinkOfferAsync(_cts.Token); }
        catch (Exception ex) when (ex is E2EException or ApiException or E2EEngineException or NullReferenceException or OperationCanceledException)
        {
            // Cancellation is caught together with real errors; if the view was closed, nothing is
            // drawn and no error is shown.
            if (_cts.IsCancellationRequested) return;
            ShowError("无法生成绑定码", ex.Message);
            return;
        }
        // The waiting step is drawn before polling starts, because polling can take minutes and
        // only redraws once it ends.
        ShowWaiting(_offer);
        await PollAsync(_offer);
    }

    private void ShowBusy(string text)
    {
        _body.Children.Clear();
        _body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 }.Also(s =>
        {
            s.Children.Add(new Spinner { Size = 16 });
            s.Children.Add(E2EUi.Text(text, "secondary"));
        }));
    }

    private void ShowError(string title, string message)
    {
        _body.Children.Clear();
        _body.Children.Add(new InfoBar { Severity = Severity.Error, Title = title, Message = message });
        // Retry runs the full start again, so a new offer replaces `_offer` and the old polling
        // loop exits when its reference check fails.
        _body.Children.Add(E2EUi.Button("重试", () => _ = StartAsync(), "outline"));
    }

    private void ShowWaiting(E2ELinkOffer offer)
    {
        _body.Children.Clear();
        _body.Children.Add(E2EUi.Text(
            "在手机上打开 DaldaRa › 我 › 我的设备 › 扫码添加新设备；或在已登录的电脑上打开 设置 › 我的设备 › 添加新设备，粘贴下面的绑定码。",
            "body", "secondary"));
        var code = new SelectableTextBlock
        {
            Text = offer.Code,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12.5,
        };
        code.Classes.Add("mono");
        AutomationProperties.SetHelpText(code, "绑定码");
        _body.Children.Add(E2EUi.Panel(new StackPanel { Spacing = 10 }.Also(col =>
        {
            col.Children.Add(code);
            // The copy task is discarded; `CopyAsync` returns quietly when no clipboard is
            // available.
            col.Children.Add(E2EUi.Button("复制绑定码", () => _ = CopyAsync(offer.Code), "soft", "sm"));
        }), "Lumen.Brush.SurfaceSubtle", 16));
        var facts = E2EUi.Text("绑定码 10 分钟内有效，只包含一次性公钥的指纹。扫码后两台设备会显示同一个确认码。", "caption", "tertiary");
        facts.TextAlignment = TextAlignment.Center;
        _body.Children.Add(facts);

        _body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center }.Also(s =>
        {
            s.Children.Add(new Spinner { Size = 14 });
            s.Children.Add(E2EUi.Text("等待已登录设备确认…", "caption", "secondary"));
        }));
        // Way out for when no signed-in device is left.
        _body.Children.Add(E2EUi.Button("我没有其他设备了", ShowResetConfirm, "link", "sm")
            .Also(b => b.HorizontalAlignment = HorizontalAlignment.Center));
    }

    private async Task PollAsync(E2ELinkOffer offer)
    {
        // Twelve minutes from the start of polling; it is checked only when an `ApiException`
        // arrives, where passing it counts as expiry.
        var deadline = DateTime.UtcNow.AddMinutes(12);
        // Looping stops when the offer is replaced or cleared, or when the view is cancelled.
        while (ReferenceEquals(_offer, offer) && !_cts.IsCancellationRequested)
        {
            try
            {
                // Outcomes: a 404, or any API error after the deadline, ends with an expiry error.
                // A confirmation-pending `E2EException` loops again at once. Other API, HTTP and
                // IO errors wait three seconds first. `ContinueWith` swallows the delay's own
                // cancellation, so the loop condition decides when to exit.
                var sas = await _hub.E2E.AwaitLinkApprovalAsync(offer, _cts.Token);
                // UI changes are queued on the UI thread with `Post`, rather than depending on
                // which thread the continuation runs on.
                Dispatcher.UIThread.Post(() => ShowSas(sas));
                return;
            }
            catch (ApiException ex) when (ex.Status == 404 || DateTime.UtcNow >= deadline)
            {
                Dispatcher.UIThread.Post(() => ShowError("绑定已过期", "请重新生成绑定码"));
                return;
            }
            catch (E2EException)
            {
                // still waiting — keep polling
            }
            catch (ApiException) { await Task.Delay(TimeSpan.FromSeconds(3), _cts.Token).ContinueWith(_ => { }); }
            catch (HttpRequestException) { await Task.Delay(TimeSpan.FromSeconds(3), _cts.Token).ContinueWith(_ => { }); }
            catch (OperationCanceledException) { return; }
            catch (IOException) { await Task.Delay(TimeSpan.FromSeconds(3), _cts.Token).ContinueWith(_ => { }); }
        }
    }

    private void ShowSas(string sas)
    {
        _body.Children.Clear();
        _body.Children.Add(E2EUi.Sas("已登录设备上显示的确认码应该是", sas, "两边一致才点“一致，完成绑定”；不一致说明有人在中间替换了密钥"));

        // Abandon and complete both run without awaiting; each one handles its own failures.
        var notMatching = E2EUi.Button("不一致，取消", () => _ = AbandonAsync(), "soft");
        var matching = E2EUi.Button("一致，完成绑定", () => _ = CompleteAsync(), "primary");
        matching.HorizontalAlignment = notMatching.HorizontalAlignment = HorizontalAlignment.Stretch;
        _body.Children.Add(new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 12 }.Also(g =>
        {
            g.Children.Add(notMatching);
            g.Children.Add(matching);
            Grid.SetColumn(matching, 1);
        }));
    }

    private async Task CompleteAsync()
    {
        try
        {
            // The busy step is shown inside the `try`, so a failure replaces it with the error
            // panel.
            ShowBusy("正在登记这台设备并导入聊天记录…");
            var imported = await _hub.E2E.CompleteLinkAsync();
            // `imported` decides the toast: a positive count reports how many records came in, a
            // negative value gives a warning that import will be retried on the next start, and
            // zero gives plain success.
            if (imported > 0) Toast.Success("这台设备已启用端到端加密", $"已从其他设备导入 {imported} 条聊天记录", this);
            else if (imported < 0) Toast.Warning("这台设备已启用端到端加密", "聊天记录导入失败，下次启动会重试", this);
            else Toast.Success("这台设备已启用端到端加密", parent: this);
            Dialog.Close(this, true);
        }
        catch (Exception ex) when (ex is E2EException or ApiException or E2EEngineException or IOException)
        {
            // The error panel's retry button calls `StartAsync`, which creates a fresh offer
            // rather than retrying the completion.
            ShowError("绑定失败", ex.Message);
        }
    }

    private async Task AbandonAsync()
    {
        ShowBusy("正在取消…");
        // Abandon errors are only logged; the view still warns the user and starts a new offer.
        try { await _hub.E2E.AbandonLinkAsync(); }
        catch (Exception ex) when (ex is E2EException or ApiException or E2EEngineException or IOException)
        {
            AppLog.Info($"abandon link: {ex.Message}");
        }
        Toast.Warning("已取消绑定", "确认码不一致，这次收到的密钥已丢弃", this);
        // `_offer` is cleared before restarting, and `StartAsync` stores the new offer.
        _offer = null;
        _ = StartAsync();
    }

    /// <summary>Destructive escape hatch: only for when no signed-in device remains.</summary>
    private void ShowResetConfirm()
    {
        _busy = true;
        _body.Children.Clear();
        _body.Children.Add(new InfoBar
        {
            Severity = Severity.Warning,
            Title = "重置账户密钥？",
            Message = "只有在你已经没有任何能登录的设备时才这样做。"
                + "重置后，你的联系人会看到你的安全码变化；之前的加密消息在这台设备上无法查看。",
        });
        var back = E2EUi.Button("返回", () =>
        {
            _busy = false;
            // Returns to the waiting step only while an offer exists. Polling keeps running behind
            // this screen, so an approval that arrives meanwhile replaces it with the confirmation
            // step.
            if (_offer is { } offer) ShowWaiting(offer);
        }, "soft");
        var reset = E2EUi.Button("重置并启用", () => _ = ResetAsync(), "danger");
        back.HorizontalAlignment = reset.HorizontalAlignment = HorizontalAlignment.Stretch;
        _body.Children.Add(new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 12 }.Also(g =>
        {
            g.Children.Add(back);
            g.Children.Add(reset);
            Grid.SetColumn(reset, 1);
        }));
    }

    private async Task ResetAsync()
    {
        ShowBusy("正在重置账户密钥…");
        try
        {
            await _hub.E2E.ResetAccountAsync();
            Toast.Success("这台设备已启用端到端加密", "联系人会看到你的安全码变化", this);
            // Cancelling here stops the polling loop still waiting on the old offer before the
            // dialog closes with a true result.
            _cts.Cancel();
            Dialog.Close(this, true);
        }
        catch (Exception ex) when (ex is E2EException or ApiException or E2EEngineException or IOException)
        {
            _busy = false;
            ShowError("重置失败", ex.Message);
        }
    }

    // ── actions ────────────────────────────────────────────────────

    private async Task CopyAsync(string text)
    {
        // With no top-level window or clipboard, the method returns without copying and shows no
        // toast.
        if (TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard) return;
        await clipboard.SetTextAsync(text);
        Toast.Success("已复制绑定码", parent: this);
    }
}
