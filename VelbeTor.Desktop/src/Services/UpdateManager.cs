using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Lumen.UI.Controls;

namespace VelbeTor.Desktop.Services;

/// <summary>
/// Owns the update lifecycle and its UI (toasts and a dialog): it checks shortly after
/// startup, then every six hours, and whenever an interactive check is requested. An
/// update found while no window is active waits until the next activation.
/// </summary>
public sealed partial class UpdateManager : ObservableObject, IDisposable
{
    /// <summary>How long a person waits after starting up before the first check.</summary>
    private static readonly TimeSpan s_firstCheckDelay = TimeSpan.FromSeconds(20);
    /// <summary>How often a running client re-checks for an update.</summary>
    private static readonly TimeSpan s_interval = TimeSpan.FromHours(6);

    private readonly UpdateService _service;
    private readonly Func<Avalonia.Visual?> _activeWindow;
    private readonly Action<string, string> _notify;
    private readonly Action _exitApp;

    /// <summary>
    /// One source cancels the background loop, a running check and a download when the manager is
    /// disposed.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private UpdateInfo? _pending;
    /// <summary>
    /// VersionCode of the last tray notice, so each version is announced at most once; it starts at
    /// 0.
    /// </summary>
    private long _notifiedVersion;
    private bool _prompting;

    /// <param name="service">The update API client.</param>
    /// <param name="activeWindow">The window toasts and the update dialog attach to.</param>
    /// <param name="notify">
    /// Announces an update nobody is here to accept yet.
    /// </param>
    /// <param name="exitApp">
    /// Quits the client, used when a mandatory update is declined or an update was handed
    /// to the installer.
    /// </param>
    public UpdateManager(
        UpdateService service,
        Func<Avalonia.Visual?> activeWindow,
        Action<string, string> notify,
        Action exitApp)
    {
        _service = service;
        _activeWindow = activeWindow;
        _notify = notify;
        _exitApp = exitApp;
    }

    /// <summary>The version this copy of the client is running.</summary>
    public string CurrentVersion => AppInfo.Version;

    /// <summary>
    /// Also raises a change for CanCheck, so bindings to the check button refresh when busy flips.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCheck))]
    private bool _isBusy;
    [ObservableProperty]
    private string _status = "";

    /// <summary>Whether the 检查更新 button is usable right now.</summary>
    public bool CanCheck => !IsBusy;

    /// <summary>Starts the background loop. Call once the window is up.</summary>
    public void Start() => LoopAsync(_cts.Token);

    private async Task LoopAsync(CancellationToken ct)
    {
        try
        {
            // Cancelling during either delay throws OperationCanceledException, which ends the
            // loop below.
            await Task.Delay(s_firstCheckDelay, ct);
            while (!ct.IsCancellationRequested)
            {
                await CheckAsync(interactive: false);
                await Task.Delay(s_interval, ct);
            }
        }
        catch (OperationCanceledException)
        {
            // The manager was disposed.
        }
    }

    /// <summary>
    /// Asks the server whether a newer release exists. Interactive checks always toast
    /// the result and offer the download, while the background ones keep quiet about
    /// 已是最新版本 and, when no window is active, wait until the next activation.
    /// </summary>
    public async Task CheckAsync(bool interactive)
    {
        // A check requested during another check or a download returns silently, with no toast
        // even when interactive.
        if (IsBusy) return;

        IsBusy = true;
        Status = "正在检查更新…";
        UpdateInfo? update;
        try
        {
            update = await _service.CheckAsync(_cts.Token);
        }
        catch (UpdateException ex)
        {
            AppLog.Error("update check", ex);
            Status = ex.Message;
            if (interactive) Toast.Error("检查更新失败", ex.Message, _activeWindow());
            return;
        }
        finally
        {
            // Busy covers only the request. The dialog wait below is not busy, and InstallAsync
            // sets it again for the download.
            IsBusy = false;
        }

        Status = update is null
            ? $"已是最新版本（{DateTime.Now:HH:mm} 检查）"
            : "发现新版本 " + update.VersionName;

        if (update is null)
        {
            if (interactive)
                Toast.Success("已是最新版本", "DaldaRa " + AppInfo.Version, _activeWindow());
            return;
        }

        // Kept so OnWindowActivated can offer it later; a background check with a window open
        // prompts at once.
        _pending = update;
        if (interactive || _activeWindow() is not null)
        {
            await PromptAsync();
        }
        else if (_notifiedVersion != update.VersionCode)
        {
            // Nobody is watching; announce it once per version, and wait for the next
            // activation to offer the download.
            _notifiedVersion = update.VersionCode;
            _notify("DaldaRa 有新版本 " + update.VersionName, "打开 DaldaRa 即可更新。");
        }
    }

    /// <summary>
    /// Offers a pending update when the window comes to the front. A second activation
    /// while the dialog is already open is ignored.
    /// </summary>
    public void OnWindowActivated()
    {
        if (_pending is not null && !_prompting)
            _ = PromptAsync();
    }

    /// <summary>
    /// Shows the version and release notes and offers 立即更新 / 稍后 (退出 when the
    /// update is mandatory).
    /// </summary>
    private async Task PromptAsync()
    {
        var update = _pending;
        // Reached from both CheckAsync and activation; the flag keeps a second dialog from opening
        // over the first.
        if (update is null || _prompting) return;

        _prompting = true;
        // Captured once, so the dialog and the install toasts stay on the same window if focus
        // moves.
        var anchor = _activeWindow();
        try
        {
            // Blank notes add nothing; otherwise the trimmed notes and an empty line come before
            // the version line.
            var body = string.IsNullOrWhiteSpace(update.Notes)
                ? ""
                : update.Notes.Trim() + "\n\n";

            // Size is in bytes; 52428800 shows as "50.0 MB".
            var size = $"{update.Size / 1024.0 / 1024.0:F1} MB";

            if (!UpdateService.CanSelfUpdate)
            {
                // This copy cannot update itself, so point it at a site download
                // instead of offering an install that cannot work.
                await Dialog.AlertAsync(
                    "发现新版本 " + update.VersionName,
                    body + "当前是开发版本，不能自动更新，请到 updates.example 下载。",
                    "知道了", anchor);
                // Cleared so later activations don't repeat the alert until a check finds the
                // release again.
                _pending = null;
                return;
            }

            var ok = await Dialog.ConfirmAsync(
                "发现新版本 " + update.VersionName,
                body + $"当前版本 {AppInfo.Version}，下载约 {size}，更新后会自动重启 DaldaRa。"
                    + (update.Mandatory ? "\n\n这是必需的更新，旧版本将无法继续使用。" : ""),
                "立即更新",
                update.Mandatory ? "退出" : "稍后",
                destructive: false,
                anchor);

            if (!ok)
            {
                // _pending is left set here, since the app is quitting.
                if (update.Mandatory) _exitApp();
                else _pending = null;  // offered again on the next check
                return;
            }

            await InstallAsync(update, anchor);
        }
        finally
        {
            // Reset even if the dialog or install throws, so later activations can prompt again.
            _prompting = false;
        }
    }

    /// <summary>
    /// Downloads the package, hands it to the installer and quits. Failures toast and
    /// leave the window open.
    /// </summary>
    private async Task InstallAsync(UpdateInfo update, Avalonia.Visual? anchor)
    {
        IsBusy = true;
        try
        {
            Status = "正在下载更新…";
            Toast.Info("正在下载更新", "DaldaRa " + update.VersionName, anchor);

            // Starts at -1 so the first report, even 0%, updates the status.
            var lastShown = -1;
            var progress = new Progress<double>(p =>
            {
                // Truncates, so 0.999 shows 99 and 100 only at 1.0; status changes only when the
                // whole percent moves.
                var percent = (int)(p * 100);
                if (percent != lastShown)
                {
                    lastShown = percent;
                    Status = $"正在下载更新… {percent}%";
                }
            });

            var zip = await _service.DownloadAsync(update, progress, _cts.Token);

            Status = "正在安装更新…";
            // Must run before _exitApp, which ends this process.
            UpdateService.ApplyAndRestart(zip, update.VersionName);

            _pending = null;
            // The installer restarts the client; this process steps aside.
            _exitApp();
        }
        catch (UpdateException ex)
        {
            AppLog.Error("update install", ex);
            Status = ex.Message;
            // _pending stays set, so the next activation offers this update again.
            Toast.Error("更新失败", ex.Message, anchor);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }
}
