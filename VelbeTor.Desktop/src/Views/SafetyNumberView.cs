/*
 * Builds a dialog sheet that asks the hub's end-to-end engine for the safety number shared with
 * one peer, then shows either the grouped digits with verification controls or an error bar. The
 * constructor shows a spinner and starts LoadAsync. LoadAsync stores either _number or _loadError
 * and then calls Render, which rebuilds the sheet from those fields and the engine's current
 * verified flag. Render, ConfirmDisable and DisableAsync each clear and refill the same _body
 * panel, so the sheet switches between result, confirmation and progress states in place while the
 * header row stays fixed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using VelbeTor.Desktop.Services;
using VelbeTor.Desktop.Services.E2E;
using Lumen.UI.Controls;

namespace VelbeTor.Desktop.Views;

/// <summary>
/// The Safety Number sheet for a 1:1 chat: a 60-digit code that is identical on both
/// devices, and which changes if either contact resets their account.
///
/// Shown as twelve groups of five digits in a four-column grid. Users compare it out of
/// band — reading it aloud on a call, or meeting in person — to rule out someone
/// impersonating the other side.
/// </summary>
internal sealed class SafetyNumberView : UserControl
{
    private readonly ChatHub _hub;
    private readonly int _peer;
    private readonly string _name;

    /// <summary>
    /// The only region that changes. Every state swap clears and refills this panel, leaving the
    /// title and close button untouched.
    /// </summary>
    private readonly StackPanel _body = new() { Spacing = 14 };

    /// <summary>
    /// Stays null until SafetyNumberAsync completes. _loadError is set only when one of the
    /// filtered exceptions is caught.
    /// </summary>
    private E2ESafetyNumber? _number;
    private string? _loadError;
    /// <summary>
    /// Set for the duration of DisableAsync so that a second confirm click while the call is in
    /// flight does nothing.
    /// </summary>
    private bool _busy;

    public SafetyNumberView(ChatHub hub, int peer, string name)
    {
        _hub = hub;
        _peer = peer;
        _name = name;

        Width = 420;

        var header = E2EUi.Text("核对安全码", "title");
        var headerRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children = { header },
        };
        var close = E2EUi.CloseButton(() => Dialog.Close(this));
        Grid.SetColumn(close, 1);
        headerRow.Children.Add(close);

        Content = new StackPanel
        {
            Spacing = 16,
            Children = { headerRow, _body },
        };

        _body.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new Spinner { Size = 16 },
                E2EUi.Text("正在计算安全码…", "secondary"),
            },
        });

        // The task is discarded because a constructor cannot await. The spinner added above stays
        // visible until LoadAsync calls Render.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            // A missing engine is turned into an E2EException by the throw expression, so the
            // filter catches it and shows it as an ordinary load error. ConfigureAwait(true)
            // resumes on the captured context so that Render can touch the controls.
            _number = await (_hub.E2E
                ?? throw new E2EException("端到端加密还没准备好"))
                .SafetyNumberAsync(_peer).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is E2EException or ApiException or E2EEngineException or System.IO.IOException or OperationCanceledException)
        {
            _loadError = ex.Message;
        }

        Render();
    }

    // ---- rendering --------------------------------------------------------

    private void Render()
    {
        var number = _number;
        if (number is null)
        {
            // When neither a number nor an error is stored, the body is left unchanged rather than
            // cleared.
            if (_loadError is null) return;
            _body.Children.Clear();
            _body.Children.Add(new InfoBar
            {
                Severity = Severity.Error,
                Title = "无法计算安全码",
                Message = _loadError,
            });
            // The disable link is offered even when the number could not be computed.
            AddDisableEntry();
            return;
        }

        // Read fresh on every render, so the re-render after MarkVerified shows the new badge and
        // disables the button. A null engine counts as unverified.
        var verified = _hub.E2E?.IsVerified(_peer) == true;

        _body.Children.Clear();

        var badge = new Badge { Content = verified ? "已核对" : "未核对" };
        badge.Classes.Add(verified ? "success" : "warning");
        _body.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Children =
            {
                new Avatar { Size = 40, DisplayName = _name },
                new StackPanel
                {
                    Spacing = 4,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        E2EUi.Text("你与 " + _name, "body", "strong"),
                        badge,
                    },
                },
            },
        });

        var code = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            RowSpacing = 8,
        };
        // Stops at twelve groups, or earlier if the next five digits would run past the end. For
        // example, 60 digits give 12 groups, while 23 digits give 4 groups and leave 3 digits
        // unshown.
        for (var i = 0; i < 12 && (i + 1) * 5 <= number.Digits.Length; i++)
        {
            var group = new TextBlock
            {
                Text = number.Digits.Substring(i * 5, 5),
                FontSize = 18,
                FontWeight = FontWeight.SemiBold,
                LetterSpacing = 1.5,
            };
            group.Classes.Add("mono");
            // Group i sits at row i / 4 and column i % 4. For example, i = 6 lands in row 1,
            // column 2, and the three rows hold all twelve groups.
            Grid.SetRow(group, i / 4);
            Grid.SetColumn(group, i % 4);
            code.Children.Add(group);
        }
        // Gives screen readers the whole digit string as one name instead of twelve separate text
        // blocks.
        AutomationProperties.SetName(code, "安全码 " + number.Digits);

        _body.Children.Add(new StackPanel
        {
            Spacing = 6,
            Children =
            {
                E2EUi.Text("安全码", "caption", "strong", "secondary"),
                E2EUi.Panel(code, "Lumen.Brush.SurfaceSubtle", 18),
            },
        });

        _body.Children.Add(E2EUi.Text("当面或通过电话逐组念给对方，两边一致即可确认。安全码只由你们两人的账户密钥决定，新增或移除设备不会改变它；如果变了，说明对方重置了账户，或者有人在冒充。", "caption", "secondary"));

        // The lambda captures this render's number, so Copy uses the digits that are currently
        // shown.
        var copy = E2EUi.Button("复制安全码", () => _ = CopyAsync(number.Digits), "soft");
        copy.HorizontalAlignment = HorizontalAlignment.Stretch;

        var apply = E2EUi.Button(verified ? "已核对" : "标记为已核对", () =>
        {
            // Stores the peer's account key with the verification. Render then re-reads IsVerified
            // to refresh the badge and button.
            _hub.E2E?.MarkVerified(_peer, number.PeerAccountKey);
            Toast.Success("已标记为已核对", "此人的安全码一旦变化，你会在聊天中收到提示", this);
            Render();
        }, "primary");
        apply.HorizontalAlignment = HorizontalAlignment.Stretch;
        apply.IsEnabled = !verified;

        // Copy stays in the default column 0, so the two buttons sit side by side.
        Grid.SetColumn(apply, 1);
        _body.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 12,
            Children = { copy, apply },
        });

        var advisory = E2EUi.Text("核对后，此人安全码一旦变化，你会在聊天中收到醒目提示。", "caption", "tertiary");
        advisory.TextAlignment = TextAlignment.Center;
        _body.Children.Add(advisory);

        AddDisableEntry();
    }

    /// <summary>
    /// Offers turning encryption off for this conversation, behind a confirmation step.
    /// </summary>
    private void AddDisableEntry()
    {
        var link = E2EUi.Button("关闭端到端加密", ConfirmDisable, "link", "sm");
        link.HorizontalAlignment = HorizontalAlignment.Center;
        _body.Children.Add(link);
    }

    private void ConfirmDisable()
    {
        // Replaces the whole result view. The back button calls Render, which rebuilds from the
        // stored fields without fetching the number again.
        _body.Children.Clear();
        _body.Children.Add(new InfoBar
        {
            Severity = Severity.Warning,
            Title = "关闭端到端加密？",
            Message = "关闭后，之后的消息服务器可以读取。双方都会看到提示，任一方可以随时重新开启。",
        });

        var cancel = E2EUi.Button("返回", Render, "soft");
        var confirm = E2EUi.Button("关闭加密", () => _ = DisableAsync(), "danger");
        cancel.HorizontalAlignment = confirm.HorizontalAlignment = HorizontalAlignment.Stretch;

        Grid.SetColumn(confirm, 1);
        _body.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 12,
            Children = { cancel, confirm },
        });
    }

    private async Task DisableAsync()
    {
        var engine = _hub.E2E;
        // If there is no engine, this returns without feedback and leaves the confirmation view on
        // screen.
        if (_busy || engine is null) return;
        _busy = true;

        _body.Children.Clear();
        _body.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new Spinner { Size = 16 },
                E2EUi.Text("正在关闭端到端加密…", "secondary"),
            },
        });

        try
        {
            await engine.DisablePrivateAsync(_peer).ConfigureAwait(true);
            Toast.Info("已关闭端到端加密", "之后的消息按普通方式发送，任一方可以随时重新开启", null);
            // The dialog is closed only after the engine call succeeds.
            Dialog.Close(this);
        }
        catch (Exception ex) when (ex is E2EException or ApiException or System.IO.IOException or OperationCanceledException or ObjectDisposedException)
        {
            // Rebuilds the previous result or error view, then puts the failure bar at index 0 so
            // it appears above everything else.
            Render();
            _body.Children.Insert(0, new InfoBar
            {
                Severity = Severity.Error,
                Title = "无法关闭端到端加密",
                Message = ex.Message,
            });
        }
        finally
        {
            // Cleared on success and on every exit path, so a later attempt is not blocked.
            _busy = false;
        }
    }

    private async Task CopyAsync(string digits)
    {
        // Does nothing, and shows no toast, when the view has no top level or that top level has
        // no clipboard.
        if (TopLevel.GetTopLevel(this)?.Clipboard is not IClipboard clipboard) return;
        // Copied in groups of five, as shown on screen.
        var grouped = string.Join(" ", System.Linq.Enumerable.Range(0, digits.Length / 5)
            .Select(i => digits.Substring(i * 5, 5)));
        await clipboard.SetTextAsync(grouped).ConfigureAwait(true);
        Toast.Success("已复制安全码", null, this);
    }
}
