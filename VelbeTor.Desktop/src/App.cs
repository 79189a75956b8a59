/*
 * Runs the desktop application's startup and window lifecycle. StartupAsync builds the settings,
 * session, API, account, notification, storage, chat hub, tray and update services in a fixed
 * order. It then restores a saved session, tries a silent sign-in, or falls back to the login
 * window. The login and main windows take turns, and the process ends only through Exit because
 * shutdown is explicit. Fields such as _main, _mainVm, _login and _pendingNotification carry state
 * between startup, forwarded activations, token expiry and logout, and most service callbacks are
 * posted to the UI thread before they touch windows.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.DependencyInjection;
using VelbeTor.Desktop.Models;
using VelbeTor.Desktop.Services;
using VelbeTor.Desktop.Services.E2E;
using VelbeTor.Desktop.ViewModels;
using VelbeTor.Desktop.Views;
using Lumen.UI.Controls;
using AppInfo = VelbeTor.Desktop.Services.AppInfo;

namespace VelbeTor.Desktop;

public class App : Application
{
    private IClassicDesktopStyleApplicationLifetime? _desktop;
    private ApiClient _api = null!;
    private ChatHub _hub = null!;
    private SessionStore _sessions = null!;
    private MoonAccount _moon = null!;
    /// <summary>
    /// Guards OnUnauthorizedAsync so that overlapping unauthorized events start only one silent
    /// re-sign-in; the finally block there resets it.
    /// </summary>
    private bool _reauthenticating;
    private SettingsStore _settings = null!;
    private StorageManager _storage = null!;
    private NotificationService _notifications = null!;
    private UpdateManager _updates = null!;
    /// <summary>
    /// Holds the version given after --updated; ShowUpdatedToast clears it on first use, so
    /// whichever window shows first gets the toast and later windows do not.
    /// </summary>
    private string? _updatedTo;
    private TrayIcon? _tray;
    private NativeMenuItem? _autoStartItem;
    private MainWindow? _main;
    private MainWindowViewModel? _mainVm;
    private LoginWindow? _login;
    /// <summary>
    /// Set by Exit; it stops the login window's Closed handler from calling Exit again and makes
    /// ShowCurrentWindow do nothing.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// Records an activation request that arrived before any window existed; EnterMainAsync ORs it
    /// into its show flag and clears it.
    /// </summary>
    private bool _showWhenReady;
    /// <summary>
    /// Limits the device-link dialog to one prompt per signed-in session; LogoutAsync resets it.
    /// </summary>
    private bool _linkPrompted;
    /// <summary>
    /// A notification target from the command line or another instance, kept until a main view
    /// model and a positive user id exist.
    /// </summary>
    private NotificationTarget? _pendingNotification;

    /// <summary>
    /// When this is null, the two listeners for other instances in StartupAsync are never
    /// registered.
    /// </summary>
    public static SingleInstance? Instance { get; set; }

    public override void Initialize() { MoonIcons.Register(); AvaloniaXamlLoader.Load(this); }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            _desktop = desktop;
            // 窗口在登录与主窗口之间切换，关闭任一窗口不能结束整个程序。
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // The task is discarded, so startup continues after this method returns;
            // SafeStartupAsync catches every exception it raises.
            _ = SafeStartupAsync(desktop.Args ?? Array.Empty<string>());
        }
        base.OnFrameworkInitializationCompleted();
    }

    private async Task SafeStartupAsync(string[] args)
    {
        // If the main window already exists, the failure is only logged. Otherwise the login page
        // is shown when _api and _moon were built, and the app exits when they were not.
        try { await StartupAsync(args); }
        catch (Exception ex)
        {
            AppLog.Error("startup", ex);
            // 已经显示的聊天界面不拆掉；若 _api/_moon 已经建好而主窗口尚未显示，才退回登录页。
            if (_main == null && _api != null && _moon != null)
            {
                ShowLogin("启动时出错，请重新登录");
            }
            else if (_main == null)
            {
                Exit();
            }
        }
    }

    private async Task StartupAsync(string[] args)
    {
        // Arguments are matched exactly. --minimized only hides the main window after a restored
        // or silent sign-in; the login window is still shown.
        var minimized = args.Contains("--minimized");
        // NotificationTarget.Parse returns null for arguments it rejects, and FirstOrDefault keeps
        // the first non-null target.
        _pendingNotification = args.Select(NotificationTarget.Parse).FirstOrDefault(x => x != null);
        Instance?.ListenForActivation(() =>
            Dispatcher.UIThread.Post(ShowCurrentWindow, DispatcherPriority.Send));
        // A forwarded target replaces any pending one. If it cannot be opened yet, the current
        // window is brought forward instead; when the reason is a missing view model or user id,
        // the target stays pending.
        Instance?.ListenForNotificationsAsync(target =>
            Dispatcher.UIThread.Post(() =>
            {
                _pendingNotification = target;
                if (!OpenPendingNotification()) ShowCurrentWindow();
            }, DispatcherPriority.Send));

        _settings = new SettingsStore();
        _settings.Load();
        // Applied before any window is created, so the first window is built with the saved
        // appearance.
        SettingsPageViewModel.ApplySavedAppearance(_settings.Current);
        _sessions = new SessionStore();
        _api = new ApiClient();
        // Posted because OnUnauthorizedAsync shows and closes windows and resets view models.
        _api.Unauthorized += () => Dispatcher.UIThread.Post(() => _ = OnUnauthorizedAsync());
        _api.TokensRefreshed += PersistRefreshedTokens;
        // The lambda reads the session file each time it is invoked, so it picks up tokens written
        // by PersistRefreshedTokens.
        _api.LoadStoredRefreshToken = () => _sessions.Load()?.RefreshToken;
        _moon = new MoonAccount(_api);
        // Loaded here because the silent sign-in further down this method uses _moon.
        await _moon.LoadAsync();
        _notifications = new NotificationService();
        // ExtractIcon returns its target path even when writing the image failed.
        _notifications.Initialize(ExtractIcon());
        _notifications.Activated += (talkMode, toFromId, msgId) =>
            Dispatcher.UIThread.Post(() => OnNotificationActivated(talkMode, toFromId, msgId));
        var socket = new SocketService(_api, action => Dispatcher.UIThread.Post(action));
        // 先清理旧版遗留的文件，再打开本地存储。
        StorageManager.RemoveLegacyArtifacts(AppInfo.DataDirectory);
        _storage = new StorageManager(_settings);
        _storage.Start();
        var images = new ImageCache(new HttpClient(CertificatePinning.CreateHandler())
        {
            Timeout = TimeSpan.FromSeconds(30)
        }, storage: _storage);
        _hub = new ChatHub(_api, socket, images, _notifications, _settings, _storage)
        {
            IsWindowActive = () =>
                _main is { IsVisible: true, IsActive: true, WindowState: not WindowState.Minimized }
        };
        _hub.AttentionRequested += FlashTaskbar;
        _hub.E2EStateChanged += OnE2EStateChanged;
        // Runs on the thread pool and is not awaited.
        Task.Run(ChatViewModel.CleanupE2EViewCache);
        _hub.PropertyChanged += OnHubPropertyChanged;
        _hub.ConversationsLoaded += items =>
        {
            if (_hub.Me is not { } user)
            {
                return;
            }
            // The list is materialized once, outside the Update callback. That callback writes
            // nothing when the stored token no longer matches the client's current token.
            var conversations = items.ToList();
            // 这份缓存只用于下次启动先显示会话，写入失败时记录日志即可。
            try
            {
                _sessions.Update(saved =>
                {
                    if (!string.Equals(saved.Token, _api.Token, StringComparison.Ordinal))
                    {
                        return false;
                    }
                    saved.CachedUser = user;
                    saved.CachedConversations = conversations;
                    return true;
                });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or System.Security.Cryptography.CryptographicException)
            {
                AppLog.Error("cache conversations", ex);
            }
        };
        CreateTray();
        var updateHttp = new HttpClient
        {
            // 下载整个安装包不是一条简短请求。给当前平台声明一个独立 User-Agent，便于排查更新 API 或 CDN 的请求日志。
            Timeout = TimeSpan.FromMinutes(5)
        };
        updateHttp.DefaultRequestHeaders.UserAgent.ParseAdd("DaldaRa-Windows/" + AppInfo.Version);
        // The window provider prefers the active, visible main window, then the active, visible
        // login window, and otherwise returns null. Update notices go through the notification
        // service, and the exit request is posted to the UI thread.
        _updates = new UpdateManager(new UpdateService(updateHttp),
            () => _main is { IsVisible: true, IsActive: true } ? _main : _login is { IsVisible: true, IsActive: true } ? _login : null,
            (title, body) => _notifications.Show(title, body, 0, 0, null, 0),
            () => Dispatcher.UIThread.Post(Exit));
        _updates.Start();

        // 更新原位替换后会带 --updated 重启，用一次性提示确认「更新真的落地了」。
        var updatedFlag = Array.IndexOf(args, "--updated");
        _updatedTo = updatedFlag >= 0 && updatedFlag + 1 < args.Length ? args[updatedFlag + 1] : null;

        if (args.Contains("--self-test-notification"))
        {
            _notifications.Show("DaldaRa 通知测试",
                "看到这条通知，说明 Windows 通知工作正常。点击可打开 DaldaRa。", 0, 0, null, 0);
        }

        var saved = _sessions.Load();
        if (saved != null)
        {
            // The session is applied to the API and the cached conversations are restored before
            // EnterMainAsync starts the hub.
            _api.SetSession(saved);
            _hub.RestoreConversations(saved);
            await EnterMainAsync(show: !minimized);
            return;
        }
        // Reached only when no session is stored. A successful result is persisted before the main
        // window is entered; otherwise the login window is shown.
        var auth = await _moon.TrySilentSignInAsync();
        if (auth != null)
        {
            SaveSession(auth, "");
            await EnterMainAsync(show: !minimized);
        }
        else ShowLogin();
    }

    private void ShowLogin(string? notice = null)
    {
        // An existing login window is only brought forward, and in that case the notice is not
        // shown.
        if (_login != null)
        {
            RestoreWindow(_login);
            return;
        }
        _login = new LoginWindow { DataContext = new LoginViewModel(_api, _moon, _sessions, _settings, OnLoggedInAsync) };
        _login.Activated += (_, _) => _updates?.OnWindowActivated();
        _login.Closed += (_, _) =>
        {
            // 登录成功后关闭的窗口不算；只有用户主动关掉登录页时才退出。
            var intentionalClose = _login?.ClosedByLogin == true;
            _login = null;
            // Exits only if the user closed the window, no main window exists, and Exit is not
            // already running.
            if (!intentionalClose && _main == null && !_exiting)
            {
                Exit();
            }
        };
        _login.Show();
        // 主窗口要到登录完成才出现，所以更新结果绑到实际显示的登录窗口上。
        ShowUpdatedToast(_login);
        if (notice != null)
        {
            Toast.Warning(notice, owner: _login);
        }
    }

    private async Task OnLoggedInAsync()
    {
        if (_login != null)
        {
            // Must be set before Close, because the Closed handler reads it to decide whether to
            // exit.
            _login.ClosedByLogin = true;
            _login.Close();
        }
        await EnterMainAsync(true);
    }

    private async Task EnterMainAsync(bool show)
    {
        show |= _showWhenReady;
        _showWhenReady = false;
        // Each sign-in builds a new view model and window. The logout callback passes expired
        // false, which is the explicit-logout path.
        _mainVm = new MainWindowViewModel(_hub, _moon, _updates, () => LogoutAsync(false));
        _main = new MainWindow { DataContext = _mainVm };
        _main.BindVoice(_hub.Voice, _settings);
        _main.Activated += (_, _) =>
        {
            StopFlash();
            _mainVm?.Messages.OnWindowActivated();
            // 用户回到窗口时检查更新，并在本地存储过期时重新核对。
            _updates?.OnWindowActivated();
            _storage.ReconcileIfStale(TimeSpan.FromMinutes(5));
        };
        if (_desktop != null)
        {
            _desktop.MainWindow = _main;
        }
        if (show)
        {
            _main.Show();
            ShowUpdatedToast(_main);
        }
        // OpenPendingNotification needs a positive MyId, so it runs only after the hub has
        // started.
        await _hub.StartAsync();
        OpenPendingNotification();
        UpdateTray();
        // Not awaited. CheckWebIntegrityAsync catches its own exceptions, so a failed check never
        // reaches this method.
        CheckWebIntegrityAsync();
        // 连不上服务器且还没有用户信息时提示，网络恢复后会自动重连。
        if (!_hub.IsConnected && _hub.Me == null && show)
        {
            Toast.Warning("暂时连不上服务器", "网络恢复后会自动重连", owner: _main);
        }
    }

    /// <summary>
    /// 把网站上发布的构建清单和本机网页实际在用的文件比对，只在不一致时亮一个非模态
    /// Toast。网络错误、拿不到清单不当作失败处理。
    /// </summary>
    private async Task CheckWebIntegrityAsync()
    {
        try
        {
            // A fresh pinned client is created for each check and disposed when the method
            // returns. The warning is posted to the UI thread and is skipped when there is no main
            // window.
            using var http = new HttpClient(CertificatePinning.CreateHandler()) { Timeout = TimeSpan.FromSeconds(30) };
            var result = await WebIntegrity.CheckAsync(http, _api.BaseUri, CancellationToken.None, "rlRctGmicli0ZLNDOcJtedgxT6wTVV8uQmIMSXxWsLc=");
            if (result.State == WebIntegrity.State.Mismatch && _main != null)
            {
                Dispatcher.UIThread.Post(() => Toast.Warning(
                    "网页版代码与发布签名不一致",
                    "可能有人篡改了网页版。在确认之前，请不要在浏览器里使用 DaldaRa。" + result.Detail,
                    owner: _main));
            }
        }
        catch (Exception)
        {
            // 检查本身出问题（离线、TLS、清单被撤）一律不报警
        }
    }

    private async Task LogoutAsync(bool expired)
    {
        // A second call after logout, with only the login window open, returns here.
        if (_mainVm == null && _login != null) return;
        var uid = _hub.MyId;
        await _hub.StopAsync();
        _linkPrompted = false;
        // Only an explicit logout wipes the user's E2E data. Both paths clear account storage and
        // private image entries when a user id is known.
        if (!expired && uid > 0)
        {
            E2EService.WipeUser(uid);
        }
        if (uid > 0)
        {
            _storage.ClearAccount(uid);
            _hub.Images.ClearPrivateEntries();
        }
        // The server and account logouts run only for an explicit logout; an expired session skips
        // both calls.
        if (!expired) await _api.LogoutAsync();
        _sessions.Clear();
        _api.ClearSession();
        if (!expired) await _moon.LogoutAsync();
        _mainVm?.Reset();
        if (_main != null)
        {
            // AllowClose must be true before Close, or the main window would not close.
            _main.AllowClose = true;
            _main.Close();
        }
        _main = null;
        _mainVm = null;
        UpdateTray();
        ShowLogin(expired ? "登录已失效，请重新登录" : null);
    }

    private async Task OnUnauthorizedAsync()
    {
        if (_reauthenticating || _mainVm == null)
        {
            return;
        }
        _reauthenticating = true;
        try
        {
            var auth = await _moon.TrySilentSignInAsync();
            // _mainVm is checked again after the await because a logout may have run in the
            // meantime. The socket is restarted after SaveSession so it reconnects once the new
            // session is applied.
            if (auth != null && _mainVm != null)
            {
                SaveSession(auth, "");
                await _hub.Socket.StopAsync();
                _hub.Socket.Start();
                await _hub.LoadSessionsAsync();
            }
            else
            {
                await LogoutAsync(expired: true);
            }
        }
        catch (ApiException)
        {
            await LogoutAsync(expired: true);
        }
        finally
        {
            _reauthenticating = false;
        }
    }

    private void SaveSession(AuthResponse auth, string username)
    {
        // The session is saved to disk first and then applied to the API client.
        var stored = StoredSession.From(auth, username, DateTimeOffset.UtcNow);
        _sessions.Save(stored);
        _api.SetSession(stored);
    }

    private void PersistRefreshedTokens(SessionTokens tokens)
    {
        // The callback returns true every time, so all four token fields are always overwritten.
        _sessions.Update(saved =>
        {
            saved.Token = tokens.AccessToken;
            saved.ExpiresAt = tokens.AccessExpiresAt;
            saved.RefreshToken = tokens.RefreshToken;
            saved.RefreshExpiresAt = tokens.RefreshExpiresAt;
            return true;
        });
    }

    private void OnE2EStateChanged()
    {
        // 本设备需要关联时，只在主窗口可见时提示一次。
        if (!_linkPrompted && _main is { IsVisible: true }
            && _hub.E2E is { State: E2EDeviceState.NeedsLink })
        {
            _linkPrompted = true;
            // The window is captured now, and the dialog is posted at Background priority.
            var window = _main;
            Dispatcher.UIThread.Post(() => E2EDialogs.ShowLinkThisDeviceAsync(window, _hub),
                DispatcherPriority.Background);
        }
    }

    private void ShowCurrentWindow()
    {
        if (_exiting)
        {
            return;
        }
        // The main window takes precedence over the login window.
        Window? window = _main ?? (Window?)_login;
        if (window != null)
        {
            RestoreWindow(window);
            return;
        }
        // 窗口尚未创建；保留这次激活，等身份检查完成后再决定进入主窗口或登录页。
        _showWhenReady = true;
    }

    private static void RestoreWindow(Window window)
    {
        if (!window.IsVisible)
        {
            window.Show();
        }
        // Windows 上拿得到原生句柄时直接恢复并激活窗口，否则（含其他系统）退回 Activate。
        if (OperatingSystem.IsWindows() && window.TryGetPlatformHandle() is { Handle: nint handle } && handle != 0)
        {
            Win32.RestoreAndActivate(handle);
        }
        else
        {
            window.Activate();
        }
    }

    /// <summary>以 owner 为所有者显示子窗口；子窗口激活后经原生句柄恢复两者的所有关系。</summary>
    internal static void ShowOwnedWindow(Window child, Window owner)
    {
        // Subscribed before Show so the first activation is caught. Each activation posts the
        // native call at Input priority, and only when both handles are non-zero.
        child.Activated += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            if (owner.TryGetPlatformHandle() is { Handle: nint ownerHandle } && ownerHandle != 0 &&
                child.TryGetPlatformHandle() is { Handle: nint childHandle } && childHandle != 0)
            {
                Win32.RestoreOwnerForActiveWindow(ownerHandle, childHandle);
            }
        }, DispatcherPriority.Input);
        child.Show(owner);
    }

    private void OnNotificationActivated(int talkMode, int toFromId, string msgId)
    {
        ShowCurrentWindow();
        // A talk opens only when both ids are positive and a main view model exists; otherwise the
        // window is only brought forward.
        if (talkMode > 0 && toFromId > 0 && _mainVm != null)
        {
            _ = _mainVm.OpenTalkAsync(talkMode, toFromId, msgId);
        }
    }

    private bool OpenPendingNotification()
    {
        var target = _pendingNotification;
        // Returns false and keeps the target when nothing is pending or the app is not ready. Once
        // ready, the target is consumed; for example, UserId 7 while MyId is 9 clears it and
        // returns false.
        if (target == null || _mainVm == null || _hub.MyId <= 0) return false;
        _pendingNotification = null;
        if (target.UserId != _hub.MyId) return false;
        OnNotificationActivated(target.TalkMode, target.PeerId, target.MessageId);
        return true;
    }

    private void ShowUpdatedToast(Window window)
    {
        var version = _updatedTo;
        if (version == null) return;
        _updatedTo = null;
        // Posted at Loaded priority, so the toast is queued behind the window's loading work.
        Dispatcher.UIThread.Post(
            () => Toast.Success($"已更新到 DaldaRa {version}", "更新内容见 设置 → 版本与更新", owner: window),
            DispatcherPriority.Loaded);
    }

    private void Exit()
    {
        // Set first so that window Closed handlers and ShowCurrentWindow see the shutdown.
        // Null-conditional calls cover Exit running from SafeStartupAsync before services exist.
        _exiting = true;
        if (_main != null)
        {
            _main.AllowClose = true;
        }
        // Both asynchronous stops are discarded and not awaited before Shutdown.
        _ = _hub?.Socket.StopAsync();
        _ = _moon?.DisposeAsync().AsTask();
        _tray?.Dispose();
        _updates?.Dispose();
        _desktop?.Shutdown();
    }

    private void CreateTray()
    {
        var open = new NativeMenuItem("打开 DaldaRa");
        open.Click += (_, _) => Dispatcher.UIThread.Post(ShowCurrentWindow, DispatcherPriority.Input);
        _autoStartItem = new NativeMenuItem("开机启动") { ToggleType = MenuItemToggleType.CheckBox, IsChecked = AutoStart.IsEnabled };
        _autoStartItem.Click += (_, _) =>
        {
            // Exceptions from Set are ignored, and the checkbox is then re-read from
            // AutoStart.IsEnabled, so it shows the actual setting even if the change failed.
            var enabled = !AutoStart.IsEnabled;
            try { AutoStart.Set(enabled); }
            catch (Exception ex) when (ex is UnauthorizedAccessException
                or System.Security.SecurityException or IOException) { }
            _autoStartItem.IsChecked = AutoStart.IsEnabled;
        };
        var quit = new NativeMenuItem("退出");
        quit.Click += (_, _) => Exit();
        _tray = new TrayIcon
        {
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://DaldaRa/Assets/app.ico"))),
            ToolTipText = "DaldaRa",
            Menu = new NativeMenu { open, _autoStartItem, new NativeMenuItemSeparator(), quit },
            IsVisible = true
        };
        _tray.Clicked += (_, _) => ShowCurrentWindow();
        // Registers the tray icon with the application so it is displayed.
        TrayIcon.SetIcons(this, new TrayIcons { _tray });
    }

    private void UpdateTray()
    {
        if (_tray == null)
        {
            return;
        }
        // Unread count also drives the main window title below.
        var unread = _hub.TotalUnread;
        // E.g. 3 unread gives the tooltip "DaldaRa（3 条未读）" and the window title "DaldaRa (3)".
        // With no main view model the tooltip says signed out regardless of the count.
        _tray.ToolTipText = _mainVm == null ? "DaldaRa（未登录）"
            : unread > 0 ? $"DaldaRa（{unread} 条未读）" : "DaldaRa";
        if (_autoStartItem != null)
        {
            _autoStartItem.IsChecked = AutoStart.IsEnabled;
        }
        if (_main != null)
        {
            _main.Title = unread > 0 ? $"DaldaRa ({unread})" : "DaldaRa";
        }
    }

    private void OnHubPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Any change to either property recomputes the tooltip, checkbox and title.
        if (e.PropertyName is nameof(ChatHub.TotalUnread) or nameof(ChatHub.SocketState))
        {
            UpdateTray();
        }
    }

    private void FlashTaskbar()
    {
        // Flashes only a visible main window that has a platform handle.
        if (_main?.TryGetPlatformHandle() is { Handle: var handle } && _main.IsVisible)
        {
            Win32.FlashTaskbar(handle);
        }
    }

    private void StopFlash()
    {
        if (_main?.TryGetPlatformHandle() is { Handle: var handle })
        {
            Win32.StopFlash(handle);
        }
    }

    private static string ExtractIcon()
    {
        // The image is written to app.png in the parent directory of the cache directory, and
        // File.Create overwrites it on each start. An IOException is swallowed and the path is
        // still returned.
        var target = Path.Combine(Path.GetDirectoryName(AppInfo.CacheDirectory)!, "app.png");
        try
        {
            using var source = AssetLoader.Open(new Uri("avares://DaldaRa/Assets/app.png"));
            using var destination = File.Create(target);
            source.CopyTo(destination);
        }
        catch (IOException)
        {
        }
        return target;
    }
}
