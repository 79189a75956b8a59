/*
 * Runs on a device that is already signed in and sends the account key to a new device that is
 * being added. The user pastes the new device's pairing code, the E2E service checks it and
 * prepares an approval, and that step can also encrypt and upload this computer's chat history. A
 * confirmation code is then shown for the user to compare, and approving sends the key. Each step
 * clears and refills the shared `_body` panel, while the header and close button stay in place.
 * The steps run in order: input, then preparation, then confirmation, then the result.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Lumen.UI.Controls;
using VelbeTor.Desktop.Services;
using VelbeTor.Desktop.Services.E2E;

namespace VelbeTor.Desktop.Views;

/// <summary>
/// Signed-in device: offer the account key to a new device.
/// </summary>
internal sealed class ApproveDeviceView : UserControl
{
    private readonly ChatHub _hub;
    /// <summary>
    /// Single container that every step clears and refills; the header built in the constructor
    /// sits outside it and never changes.
    /// </summary>
    private readonly StackPanel _body = new() { Spacing = 14 };
    /// <summary>
    /// Holds the history choice across redraws: `ShowInput` seeds the checkbox from this field, so
    /// going back keeps the user's last choice.
    /// </summary>
    private bool _includeHistory = true;

    /// <summary>
    /// `code` pre-fills the input box; null leaves it empty.
    /// </summary>
    public ApproveDeviceView(ChatHub hub, string? code = null)
    {
        _hub = hub;
        Width = 440;

        Content = new StackPanel { Spacing = 14 }.Also(root =>
        {
            root.Children.Add(new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") }.Also(row =>
            {
                row.Children.Add(new StackPanel { Spacing = 2 }.Also(col =>
                {
                    col.Children.Add(E2EUi.Text("已登录设备 · 这台电脑", "caption", "tertiary"));
                    col.Children.Add(E2EUi.Text("添加新设备", "title"));
                }));
                var close = E2EUi.CloseButton(() => Dialog.Close(this));
                Grid.SetColumn(close, 1);
                row.Children.Add(close);
            }));
            root.Children.Add(_body);
        });
        // Runs after `_body` is attached to the root panel, so the first step shows as soon as the
        // view is displayed.
        ShowInput(code);
    }

    private void ShowInput(string? code)
    {
        _body.Children.Clear();
        _body.Children.Add(E2EUi.Text(
            "在新设备上选择“用已登录的设备扫码”，把它显示的绑定码（daldara-link:v1:…）复制到这里。",
            "body", "secondary"));

        var input = new TextBox
        {
            Text = code ?? "",
            AcceptsReturn = false,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 64,
            PlaceholderText = "daldara-link:v1:…",
        };
        input.Classes.Add("mono");
        AutomationProperties.SetName(input, "新设备的绑定码");
        _body.Children.Add(input);

        var history = new CheckBox
        {
            IsChecked = _includeHistory,
            Content = "同时传输聊天记录",
        };
        AutomationProperties.SetName(history, "同时传输聊天记录");
        // An indeterminate (null) check state counts as false.
        history.IsCheckedChanged += (_, _) => _includeHistory = history.IsChecked == true;
        _body.Children.Add(new StackPanel { Spacing = 2 }.Also(s =>
        {
            s.Children.Add(history);
            s.Children.Add(E2EUi.Text("把这台电脑上已解密的加密消息加密后传给新设备（附件按需下载）。新设备确认绑定后才能解开。", "caption", "tertiary"));
        }));

        // The box's text is read when the button is clicked, not when the button is built; the
        // task is discarded, so `PrepareAsync` must handle its own failures.
        var continueButton = E2EUi.Button("下一步", () => _ = PrepareAsync(input.Text ?? ""), "primary");
        continueButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        _body.Children.Add(continueButton);
    }

    private async Task PrepareAsync(string code)
    {
        // An invalid code is rejected before `_body` is cleared, so the input step and its text
        // stay on screen and only a warning appears.
        if (!E2EService.TryParseLinkCode(code, out _, out _))
        {
            Toast.Warning("这不是 DaldaRa 设备绑定码", parent: this);
            return;
        }
        _body.Children.Clear();
        // Kept in a variable so the progress callback below can overwrite its text.
        var busy = E2EUi.Text(_includeHistory ? "正在核对新设备的公钥并加密聊天记录…" : "正在核对新设备的公钥…", "secondary");
        _body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 }.Also(s =>
        {
            s.Children.Add(new Spinner { Size = 16 });
            s.Children.Add(busy);
        }));

        // Progress for the history upload.
        var progress = new Progress<double>(p => busy.Text = $"正在上传加密的聊天记录… {p:P0}");
        // A `Progress<double>` created here posts its callbacks to the UI context, so updating
        // `busy.Text` is safe; P0 shows 0.42 as a whole-number percentage such as 42%.
        E2ELinkApproval approval;
        try { approval = await _hub.E2E.PrepareLinkApprovalAsync(code, _includeHistory, progress); }
        catch (Exception ex) when (ex is E2EException or ApiException or E2EEngineException or NullReferenceException)
        {
            _body.Children.Clear();
            _body.Children.Add(new InfoBar { Severity = Severity.Error, Title = "无法添加这台设备", Message = ex.Message });
            // Going back rebuilds the input step with the same code, and `_includeHistory` keeps
            // its value.
            _body.Children.Add(E2EUi.Button("返回", () => ShowInput(code), "outline"));
            return;
        }
        ShowSas(approval);
    }

    private void ShowSas(E2ELinkApproval approval)
    {
        _body.Children.Clear();
        _body.Children.Add(E2EUi.Sas("确认码", approval.Sas, "发送后新设备会显示确认码：两边一致，新设备才会完成绑定；不一致说明有人在中间替换了密钥"));
        _body.Children.Add(E2EUi.Panel(E2EUi.Text(
            "绑定后新设备会获得你的账户密钥并登记到设备列表，你的联系人会看到“新增了一台设备”，但安全码不变。",
            "caption", "secondary"), "Lumen.Brush.SurfaceSubtle", 14));

        var cancel = E2EUi.Button("取消", () => Dialog.Close(this), "soft");
        // The approval built in preparation is carried through unchanged to the sending step.
        var approve = E2EUi.Button("发送到新设备", () => _ = ApproveAsync(approval), "primary");
        cancel.HorizontalAlignment = approve.HorizontalAlignment = HorizontalAlignment.Stretch;
        _body.Children.Add(new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 12 }.Also(g =>
        {
            g.Children.Add(cancel);
            g.Children.Add(approve);
            Grid.SetColumn(approve, 1);
        }));
    }

    private async Task ApproveAsync(E2ELinkApproval approval)
    {
        // On failure only a toast appears, and the confirmation step stays on screen so the user
        // can press send again with the same approval.
        try { await _hub.E2E.ApproveLinkAsync(approval); }
        catch (Exception ex) when (ex is E2EException or ApiException or NullReferenceException)
        {
            Toast.Error("发送失败", ex.Message, this);
            return;
        }
        _body.Children.Clear();
        // The message splits `Sas` after its third character, for example "123456" becomes "123
        // 456", so it needs at least three characters.
        _body.Children.Add(new InfoBar
        {
            Severity = Severity.Success,
            Title = "已发送到新设备",
            Message = $"请在新设备上核对确认码 {approval.Sas[..3]} {approval.Sas[3..]}，一致后它会出现在“我的设备”里。",
        });
        // Passes `true` to `Dialog.Close`, unlike the close and cancel buttons, which pass no
        // result.
        var done = E2EUi.Button("完成", () => Dialog.Close(this, true), "primary");
        done.HorizontalAlignment = HorizontalAlignment.Stretch;
        _body.Children.Add(done);
    }
}
