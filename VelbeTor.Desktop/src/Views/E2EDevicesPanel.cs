/*
 * Shows the end-to-end encryption devices of the account that the attached hub's E2E service
 * reports. Attach subscribes to the hub's device and state events, and each event, or each attach
 * to the visual tree, runs RefreshAsync. RefreshAsync fetches the device list and hands it to
 * Render, which clears and rebuilds every child of the root panel. The service state picks what
 * Render builds: Starting, null, Unavailable and Error stop after a banner, NeedsLink shows a
 * banner above the list, and Ready adds a toolbar before the device rows. Removing a device asks
 * for confirmation, revokes it and then refreshes.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Lumen.UI.Controls;
using VelbeTor.Desktop.Services;
using VelbeTor.Desktop.Services.E2E;

namespace VelbeTor.Desktop.Views;

/// <summary>
/// “已绑定的设备”面板：列出账户下登记过的每台设备，能把新设备登记进来，
/// 也能撤销一台。它只是引擎 <see cref="E2EService"/> 状态的投影。
/// </summary>
public sealed class E2EDevicesPanel : UserControl
{
    /// <summary>
    /// Holds all rendered content; Render empties it on every pass, so nothing added here survives
    /// a refresh.
    /// </summary>
    private readonly StackPanel _root = new()
    {
        Spacing = Spacings.md,
        MaxWidth = 560,
        Margin = new Thickness(Spacings.xl)
    };

    public E2EDevicesPanel()
    {
        Content = _root;
        // Refreshes on every attach, so a panel shown again picks up changes it skipped while
        // detached; the task is discarded.
        AttachedToVisualTree += (_, _) => _ = RefreshAsync();
    }

    private ChatHub? _hub;

    internal void Attach(ChatHub hub)
    {
        // Unhooks the previous hub so its events no longer refresh this panel; the same OnChanged
        // method is removed from both events.
        if (_hub != null)
        {
            _hub.E2EDevicesChanged -= OnChanged;
            _hub.E2EStateChanged -= OnChanged;
        }

        _hub = hub;
        hub.E2EDevicesChanged += OnChanged;
        hub.E2EStateChanged += OnChanged;
        _ = RefreshAsync();
    }

    private void OnChanged()
    {
        // Skips work while the panel is not in a visual tree; the AttachedToVisualTree handler
        // catches up later.
        if (TopLevel.GetTopLevel(this) != null)
        {
            _ = RefreshAsync();
        }
    }

    private async Task RefreshAsync()
    {
        var e2e = _hub?.E2E;
        // With no hub or no E2E service, Render gets a null service and shows the same spinner as
        // the Starting state.
        if (e2e == null)
        {
            Render(null, []);
            return;
        }

        IReadOnlyList<E2EDeviceInfo> devices;
        // Only the listed exception types are logged and turned into an empty list, so the state
        // banners still render; any other exception escapes into the discarded task and nothing is
        // rendered.
        try
        {
            devices = await e2e.MyDevicesAsync();
        }
        catch (Exception ex) when (ex is E2EException or ApiException
                                   or E2EEngineException or System.IO.IOException
                                   or OperationCanceledException or ObjectDisposedException)
        {
            AppLog.Info($"e2e devices: {ex.Message}");
            devices = [];
        }

        Render(e2e, devices);
    }

    private void Render(E2EService? e2e, IReadOnlyList<E2EDeviceInfo> devices)
    {
        _root.Children.Clear();

        _root.Children.Add(E2EUi.Text(
            "每台设备都有自己的密钥，由你的账户密钥签名登记。登记记录只增不改，所有客户端都会自己验证，服务器无法偷偷替你添加设备。",
            "body", "secondary"));

        switch (e2e?.State)
        {
            case E2EDeviceState.Starting:
            case null:
                _root.Children.Add(new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        new Spinner { Size = 14 },
                        E2EUi.Text("正在准备端到端加密…", "caption", "secondary")
                    }
                });
                return;
            case E2EDeviceState.Unavailable:
                _root.Children.Add(new InfoBar
                {
                    Severity = Severity.Error,
                    Title = "这台电脑无法启用端到端加密",
                    Message = e2e.LastError ?? "加密引擎无法加载"
                });
                return;
            case E2EDeviceState.Error:
                // Retry restarts the engine through ChatHub.RunE2EAsync, then posts the refresh to
                // the UI thread, because Render touches controls.
                var retry = new Button { Content = "重试", Classes = { "sm" } };
                retry.Click += (_, _) => _ = ChatHub.RunE2EAsync(async () =>
                {
                    await e2e.StartAsync();
                    Dispatcher.UIThread.Post(() => _ = RefreshAsync());
                });
                _root.Children.Add(new InfoBar
                {
                    Severity = Severity.Warning,
                    Title = "端到端加密暂时不可用",
                    Message = e2e.LastError ?? "",
                    Actions = retry
                });
                return;
            // Breaks instead of returning, so the registered devices are still listed under the
            // banner; the Ready check below is false here, so no toolbar appears.
            case E2EDeviceState.NeedsLink:
                var link = new Button { Content = "绑定这台设备", Classes = { "sm", "primary" } };
                link.Click += (_, _) => E2EDialogs.ShowLinkThisDeviceAsync(this, _hub!);
                _root.Children.Add(new InfoBar
                {
                    Severity = Severity.Warning,
                    Title = "这台设备还没有启用端到端加密",
                    Message = "你的账户已经有其他设备。用已登录的设备扫码绑定后，才能在这台电脑上收发加密消息。",
                    Actions = link
                });
                break;
        }

        // e2e cannot be null here, because a null state returned in the switch above.
        if (e2e!.State == E2EDeviceState.Ready)
        {
            var add = E2EUi.Button("添加新设备", () => E2EDialogs.ShowApproveDeviceAsync(this, _hub!), "primary");
            // Only a device holding the account key can approve new devices; otherwise the button
            // stays visible but disabled, with a tooltip saying why.
            add.IsEnabled = e2e.HoldsAccountKey;
            if (!e2e.HoldsAccountKey)
            {
                ToolTip.SetTip(add, "这台设备没有账户密钥，请在绑定过它的设备上添加");
            }

            var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
            toolbar.Children.Add(add);
            if (e2e.AccountFingerprint is { } fp)
            {
                toolbar.Children.Add(E2EUi.Text($"账户指纹：{fp} …", "caption", "tertiary", "mono")
                    .Apply(t => t.VerticalAlignment = VerticalAlignment.Center));
            }

            _root.Children.Add(toolbar);
        }

        // An empty list, for example after a failed fetch, leaves only the description and the
        // state block.
        foreach (var device in devices)
        {
            _root.Children.Add(DeviceRow(e2e, device));
        }
    }

    /// <summary>
    /// Builds a three-column row: the icon in the first Auto column, name and details in the star
    /// column, and an optional remove button in the last column.
    /// </summary>
    private Control DeviceRow(E2EService e2e, E2EDeviceInfo device)
    {
        var icon = new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(10),
            Child = new Icon
            {
                NameKey = device.IsCurrent ? "monitor" : "smartphone",
                Size = 18,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        }.Apply(b => b.Bind(Border.BackgroundProperty,
            b.GetResourceObservable(device.IsCurrent ? "Lumen.Brush.AccentSubtle" : "Lumen.Brush.Surface")));
        // The cast holds because Child was set to an Icon just above; only the current device gets
        // the accent foreground.
        if (device.IsCurrent)
        {
            ((Icon)icon.Child!).Bind(Icon.ForegroundProperty, icon.GetResourceObservable("Lumen.Brush.Accent"));
        }

        var name = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        name.Children.Add(E2EUi.Text(device.IsCurrent ? "这台电脑" : $"设备 {device.Fingerprint}", "body", "strong"));
        if (device.IsCurrent)
        {
            name.Children.Add(new Badge { Content = "当前设备" }
                .Apply(b => b.VerticalAlignment = VerticalAlignment.Center)
                .Apply(b => b.Classes.Add("accent")));
        }

        // For the current device with AddedAt > 0 this reads "Windows · DaldaRa {version} · 登记于
        // {date} · 设备指纹 {fp}". If AddedAt is 0 or less, the date part is dropped.
        var detail = $"{(device.IsCurrent ? $"Windows · DaldaRa {AppInfo.Version} · " : "")}" +
                     $"{(device.AddedAt > 0 ? $"登记于 {E2EUi.FormatDate(device.AddedAt)} · " : "")}" +
                     $"设备指纹 {device.Fingerprint}";
        var text = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center }
            .Apply(s => s.Children.Add(name))
            .Apply(s => s.Children.Add(E2EUi.Text(detail, "caption", "tertiary")));

        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 14
        };
        row.Children.Add(icon);
        row.Children.Add(text);
        Grid.SetColumn(text, 1);

        // A row gets a remove button only when it is not this device and this device holds the
        // account key, so the current device can never remove itself here.
        if (!device.IsCurrent && e2e.HoldsAccountKey)
        {
            var remove = E2EUi.Button("移除", () => _ = RemoveAsync(e2e, device), "danger-soft", "sm")
                .Apply(button => button.VerticalAlignment = VerticalAlignment.Center)
                .Apply(button => AutomationProperties.SetName(button, $"移除设备 {device.Fingerprint}"));
            Grid.SetColumn(remove, 2);
            row.Children.Add(remove);
        }

        return E2EUi.Panel(row, "Lumen.Brush.SurfaceSubtle", 14);
    }

    private async Task RemoveAsync(E2EService e2e, E2EDeviceInfo device)
    {
        // Declining the dialog returns without a refresh.
        if (!await Dialog.ConfirmAsync("移除这台设备？",
                $"设备 {device.Fingerprint} 将无法再收发加密消息，你的联系人会在下次发送时把它移出会话。",
                "移除", "取消", destructive: true, owner: this))
        {
            return;
        }

        try
        {
            await e2e.RevokeDeviceAsync(device.DeviceId);
            Toast.Success("已移除设备", owner: this);
        }
        catch (Exception ex) when (ex is E2EException or ApiException or E2EEngineException or System.IO.IOException)
        {
            Toast.Error("移除失败", ex.Message, owner: this);
        }

        // Refreshes after a success or a handled failure, so the list shows what the service
        // reports now.
        await RefreshAsync();
    }
}
