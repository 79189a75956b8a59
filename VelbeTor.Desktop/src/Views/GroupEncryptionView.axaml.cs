using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Lumen.UI.Controls;
using VelbeTor.Desktop.Services;
using VelbeTor.Desktop.Services.E2E;

namespace VelbeTor.Desktop.Views;

/// <summary>
/// The group chat's end-to-end encryption management surface.
///
/// Three standing facts shape this:
///   - turning the feature on needs this device's encryption to be ready and every member to have a
///     device able to receive group keys — anyone blocking it is named;
///   - turning it off lets the server read later messages, so it is a two-step confirmation;
///   - only the group owner may change it, and may not transfer ownership while it is on.
/// </summary>
internal sealed class GroupEncryptionView : UserControl
{
    private readonly ChatHub _hub;
    private readonly int _group;
    private readonly StackPanel _body = new StackPanel { Spacing = 14 };
    private E2EChatStatus? _status;
    private bool _busy;

    public GroupEncryptionView(ChatHub hub, int group, string name)
    {
        _hub = hub;
        _group = group;
        Width = 440;
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Children.Add(new StackPanel { Spacing = 2 }.Also(s =>
        {
            s.Children.Add(E2EUi.Text($"群聊 · {name}", "caption", "tertiary"));
            s.Children.Add(E2EUi.Text("端到端加密", "title"));
        }));
        // Closing hands the dialog a null result. No outcome is returned to the caller; the server
        // holds the state.
        var close = E2EUi.CloseButton(() => Dialog.Close(this, null));
        Grid.SetColumn(close, 1);
        header.Children.Add(close);
        Content = new StackPanel { Spacing = 14 }.Also(s =>
        {
            s.Children.Add(header);
            s.Children.Add(_body);
        });
        ShowBusy("正在读取加密状态…");
        // The load runs without being awaited. The listed failure types are caught inside it and
        // shown with a retry button. Any other exception is not observed here.
        _ = LoadAsync();
    }

    /// <summary>Whether this device's own account owns the group — the server is the authority on that.</summary>
    private bool IsOwner => _status is { } s && s.GroupOwner > 0 && s.GroupOwner == _hub.MyId;

    private void ShowBusy(string text)
    {
        _body.Children.Clear();
        _body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 }.Also(s =>
        {
            s.Children.Add(new Spinner { Size = 16 });
            s.Children.Add(E2EUi.Text(text, "secondary"));
        }));
    }

    private async System.Threading.Tasks.Task LoadAsync()
    {
        var e2e = _hub.E2E;
        // No encryption engine yet: show the error and a retry button rather than an empty body.
        if (e2e is null) { ShowError("端到端加密还没准备好", "请稍后再试"); return; }
        try
        {
            _status = await e2e.OpenGroupAsync(_group);
        }
        catch (Exception ex) when (
            ex is E2EException || ex is ApiException || ex is E2EEngineException ||
            ex is IOException || ex is OperationCanceledException || ex is ObjectDisposedException)
        {
            ShowError("无法读取加密状态", ex.Message);
            return;
        }
        Render();
    }

    private void ShowError(string title, string message)
    {
        _body.Children.Clear();
        _body.Children.Add(new InfoBar { Severity = Severity.Danger, Title = title, Message = message });
        // Retry reruns the full load, which replaces the error with the spinner and then the fresh
        // state.
        _body.Children.Add(E2EUi.Button("重试", () => { ShowBusy("正在读取加密状态…"); _ = LoadAsync(); }, "outline"));
    }

    private void Render()
    {
        var s = _status;
        if (s is null) return;
        _body.Children.Clear();
        // The group counts as on when this device's mode is anything but Plain or Off (the service
        // reports an inactive group as Plain), or the server marks the group active. So NeedsLink,
        // WaitingJoin and LogError all count as enabled here, and LogError is split out below.
        var enabled = s.Mode is not (E2EChatMode.Plain or E2EChatMode.Off) || s.GroupActive;

        var pill = new Badge
        {
            Content = s.Mode == E2EChatMode.LogError ? "状态异常" : enabled ? "已开启" : "未开启",
        }.Also(b =>
        {
            if (s.Mode == E2EChatMode.LogError || enabled)
                b.Classes.Add(s.Mode == E2EChatMode.LogError ? "danger" : "success");
        });
        var status = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        status.Children.Add(new Icon { NameKey = enabled ? "shield-check" : "lock", Size = 18, VerticalAlignment = VerticalAlignment.Center });
        status.Children.Add(E2EUi.Text(s.GroupMembers > 0 ? $"{s.GroupMembers} 名成员" : "群聊", "body", "strong"));
        status.Children.Add(pill);
        // Index 1 is the member-count text, so reordering the Add calls above changes which child
        // gets centred.
        status.Children[1].VerticalAlignment = VerticalAlignment.Center;
        pill.VerticalAlignment = VerticalAlignment.Center;
        _body.Children.Add(status);

        // This check runs before the mode switch, so with no conversation none of the per-device
        // banners or owner actions are shown.
        if (s.ConversationId == 0)
        {
            // Without a conversation the server does not offer end-to-end encryption for this
            // group. This is not a situation the user can resolve — say what it means and stop.
            _body.Children.Add(new InfoBar
            {
                Severity = Severity.Info,
                Title = "服务器还没有开放端到端加密",
                Message = "本群消息按普通方式发送。",
            });
            return;
        }
        switch (s.Mode)
        {
            case E2EChatMode.LogError:
                // The encryption state could not be verified, so sending stops here.
                _body.Children.Add(new InfoBar
                {
                    Severity = Severity.Danger,
                    Title = "已停止发送",
                    Message = s.Error ?? "无法验证群聊加密状态，可能有人在冒充",
                });
                break;
            case E2EChatMode.NeedsLink:
                _body.Children.Add(new InfoBar
                {
                    Severity = Severity.Warning,
                    Title = "这台设备还没有启用端到端加密",
                    Message = "本群已开启端到端加密。用已登录的设备扫码绑定这台电脑后，才能在这里收发群消息。",
                });
                break;
            case E2EChatMode.WaitingJoin:
                _body.Children.Add(new InfoBar
                {
                    Severity = Severity.Info,
                    Title = "正在等待加入加密会话",
                    Message = "群里的其他成员下次发送消息时会把这台设备加进来。",
                });
                break;
        }
        // Show the active state regardless of this device's own state — a member whose device
        // cannot receive the sender keys is STILL in an encrypted group.
        if (enabled && s.Mode != E2EChatMode.LogError)
        {
            _body.Children.Add(E2EUi.Panel(
                E2EUi.Text("只有群成员的设备能读取消息、图片和文件，服务器无法解密。成员或设备变化时，任一成员发消息前会自动更新密钥；新成员只能看到加入之后的消息。开启期间不能移交群主。",
                    "caption", "secondary"),
                "Lumen.Brush.SurfaceSubtle", 14));
            if (IsOwner)
            {
                var disable = E2EUi.Button("结束端到端加密", ConfirmDisable, "danger-soft");
                disable.HorizontalAlignment = HorizontalAlignment.Left;
                _body.Children.Add(disable);
                return;
            }
            _body.Children.Add(E2EUi.Text("只有群主可以结束端到端加密。", "caption", "tertiary"));
            return;
        }
        // Only mode Plain or Off with the group inactive reaches this branch.
        if (!enabled)
        {
            _body.Children.Add(E2EUi.Panel(
                E2EUi.Text("开启后，群消息、图片和文件只有群成员的设备能解密，服务器会拒绝本群的明文消息。每位成员都需要使用支持端到端加密的新版客户端；之前的消息不受影响。",
                    "caption", "secondary"),
                "Lumen.Brush.SurfaceSubtle", 14));
            if (IsOwner)
            {
                var enable = E2EUi.Button("开启端到端加密", () => _ = EnableAsync(), "primary");
                enable.HorizontalAlignment = HorizontalAlignment.Left;
                // The owner still sees the button when this device is not Ready, but it is
                // disabled and carries a tooltip explaining why.
                enable.IsEnabled = _hub.E2E?.State == E2EDeviceState.Ready;
                if (!enable.IsEnabled) ToolTip.SetTip(enable, "这台设备的端到端加密还没准备好");
                _body.Children.Add(enable);
                return;
            }
            _body.Children.Add(E2EUi.Text("本群未开启端到端加密，只有群主可以开启。", "caption", "tertiary"));
        }
    }

    private async System.Threading.Tasks.Task EnableAsync()
    {
        // This guard stops a second click from starting a parallel request while one is in flight.
        // The finally block clears the flag even when an exception escapes the filters.
        if (_busy) return;
        var e2e = _hub.E2E;
        if (e2e is null) return;
        _busy = true;
        ShowBusy("正在开启端到端加密…");
        try
        {
            // _status is replaced only on success. On failure the previous status stays, and
            // Render redraws the view as it was before the attempt.
            _status = await e2e.EnableGroupAsync(_group);
            Toast.Success("已开启端到端加密", "本群之后的消息只有成员的设备能读取", this);
            Render();
        }
        catch (E2EMembersNotReadyException ex)
        {
            // Name the members who keep it from being turned on.
            await ShowMembersNotReadyAsync(ex);
        }
        catch (Exception ex) when (
            ex is E2EException || ex is ApiException || ex is E2EEngineException ||
            ex is IOException || ex is OperationCanceledException || ex is ObjectDisposedException)
        {
            // The server did not confirm it — the UI never claims it and never leaves the action spinning.
            Render();
            // A request the engine has queued for later is reported as pending with an info bar,
            // not as a failure.
            if (ex is E2EQueuedException)
                _body.Children.Insert(1, new InfoBar { Severity = Severity.Info, Title = "网络不可用", Message = "请求已保存，恢复联网后会自动完成" });
            else
                _body.Children.Insert(1, new InfoBar
                {
                    Severity = Severity.Danger,
                    Title = "无法开启端到端加密",
                    Message = ex.Message,
                });
        }
        finally { _busy = false; }
    }

    private async System.Threading.Tasks.Task ShowMembersNotReadyAsync(E2EMembersNotReadyException ex)
    {
        // Resolve the uids to names from the group's member list; fall back to the uid.
        var names = new List<string>();
        // If the exception names no users, no lookup is made, and the bar falls back to the
        // exception's own message.
        if (ex.Users.Count > 0)
        {
            try
            {
                // Only the items on the returned page are used. Uids not found there are shown as
                // "用户 {uid}".
                var page = await _hub.Api.GroupMembersAsync(_group);
                var byId = page.Items.ToDictionary(m => m.UserId);
                // A non-blank remark is preferred over the nickname.
                names.AddRange(ex.Users.Select(uid =>
                    byId.TryGetValue(uid, out var m) ? (string.IsNullOrWhiteSpace(m.Remark) ? m.Nickname : m.Remark) : $"用户 {uid}"));
            }
            catch (ApiException)
            {
                names.AddRange(ex.Users.Select(uid => $"用户 {uid}"));
            }
        }
        // Render restores the normal view before the warning is inserted, so the owner can retry
        // enabling from it.
        Render();
        _body.Children.Insert(1, new InfoBar
        {
            Severity = Severity.Warning,
            Title = "有成员还没有可用的加密设备",
            Message = names.Count > 0
                ? string.Join("、", names) + " 还没有支持端到端加密的设备。请提醒他们升级客户端并登录一次，然后再开启。"
                : ex.Message,
        });
    }

    private void ConfirmDisable()
    {
        // Two steps: after this the server can read the group's new messages. Saying that
        // plainly is the whole point of the step.
        _body.Children.Clear();
        _body.Children.Add(new InfoBar
        {
            Severity = Severity.Warning,
            Title = "结束端到端加密？",
            Message = "结束后，本群之后的消息会按普通方式发送，服务器可以看到内容。已经发送的加密消息仍然只能在成员的设备上查看。",
        });
        // Going back redraws from the cached _status without asking the server again.
        var goBack = E2EUi.Button("返回", Render, "soft");
        var confirm = E2EUi.Button("结束加密", () => _ = DisableAsync(), "danger");
        goBack.HorizontalAlignment = confirm.HorizontalAlignment = HorizontalAlignment.Left;
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 12 }.Also(g =>
        {
            g.Children.Add(goBack);
            g.Children.Add(confirm);
        });
        Grid.SetColumn(confirm, 1);
        _body.Children.Add(row);
    }

    private async System.Threading.Tasks.Task DisableAsync()
    {
        if (_busy) return;
        var e2e = _hub.E2E;
        if (e2e is null) return;
        _busy = true;
        ShowBusy("正在结束端到端加密…");
        try
        {
            _status = await e2e.DisableGroupAsync(_group);
            Toast.Info("已结束端到端加密", "本群恢复普通消息", this);
            Render();
        }
        catch (Exception ex) when (
            ex is E2EException || ex is ApiException || ex is E2EEngineException ||
            ex is IOException || ex is OperationCanceledException || ex is ObjectDisposedException)
        {
            // The failed call did not touch _status, so this redraws the enabled view, and the
            // error is placed under the status row.
            Render();
            _body.Children.Insert(1, new InfoBar
            {
                Severity = Severity.Danger,
                Title = "无法结束端到端加密",
                Message = ex.Message,
            });
        }
        finally { _busy = false; }
    }
}

/// <summary>Small static doors: build the view and hand it to the app in a dialog.</summary>
internal static class E2EDialogs
{
    public static System.Threading.Tasks.Task ShowGroupEncryptionAsync(Avalonia.Visual anchor, ChatHub hub, int group, string name)
        => Dialog.ShowAsync(new GroupEncryptionView(hub, group, name), anchor);

    public static System.Threading.Tasks.Task ShowSafetyNumberAsync(Avalonia.Visual anchor, ChatHub hub, int peer, string name)
        => Dialog.ShowAsync(new SafetyNumberView(hub, peer, name), anchor);

    public static System.Threading.Tasks.Task ShowLinkThisDeviceAsync(Avalonia.Visual anchor, ChatHub hub)
        => Dialog.ShowAsync(new LinkThisDeviceView(hub), anchor);

    public static System.Threading.Tasks.Task ShowApproveDeviceAsync(Avalonia.Visual anchor, ChatHub hub)
        => Dialog.ShowAsync(new ApproveDeviceView(hub, null), anchor);
}
