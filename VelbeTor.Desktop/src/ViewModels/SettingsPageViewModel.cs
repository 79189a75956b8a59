/*
 * Backs the settings page. It reads the user's profile and Moon account status through the hub's
 * API, lets the user edit their profile, avatar and password, and applies appearance, notification
 * and auto-start choices. The property-change hooks write each toggle to the hub's settings store
 * as soon as it changes. Profile edits stay local until SaveProfileAsync sends them. IsSaving is
 * shared by the avatar upload, profile save and password change, and the first two refuse to start
 * while it is set. LoadAsync has to run first, because avatar picking and saving return early
 * until it has stored the user detail.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security;
using Avalonia;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lumen.UI.Controls;
using Lumen.UI.Services;
using VelbeTor.Desktop.Models;
using VelbeTor.Desktop.Services;
using BeltaRen;

namespace VelbeTor.Desktop.ViewModels;

public partial class SettingsPageViewModel : ViewModelBase
{
    private readonly ChatHub _hub;
    private readonly Func<Task> _logout;
    private readonly MoonAccount _moon;

    public static readonly global::Avalonia.Media.Color MoonBrandAccent
        = global::Avalonia.Media.Color.Parse("#3B6CF6");

    [ObservableProperty] private int _themeIndex;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanBindMoon))] private bool _moonEnabled;
    /// <summary>
    /// CanBindMoon and the status text are computed, so each flag they read raises change
    /// notifications for them. That keeps the bind button and the status text in step with
    /// whichever flag changed.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MoonStatusText), nameof(CanBindMoon), nameof(ShowLocalPassword))]
    private bool _moonBound;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanBindMoon))]
    private bool _isBindingMoon;
    [ObservableProperty] private string _moonAccountUrl = "";
    [ObservableProperty] private bool _notificationsEnabled;
    [ObservableProperty] private bool _notificationPreview;
    [ObservableProperty] private bool _autoStart;
    [ObservableProperty] private string _nickname = "";
    [ObservableProperty] private string _motto = "";
    [ObservableProperty] private string _birthday = "";
    [ObservableProperty] private Avalonia.Media.IImage? _selectedAvatar;
    [ObservableProperty] private Avalonia.Media.IImage? _currentAvatar;
    /// <summary>
    /// Holds the server path of an avatar that has been uploaded but not yet saved. It is null when
    /// no upload is waiting. A reload or a successful save clears it.
    /// </summary>
    private string? _pendingAvatarUrl;
    [ObservableProperty] private string _oldPassword = "";
    [ObservableProperty] private string _newPassword = "";
    [ObservableProperty] private string _confirmPassword = "";
    [ObservableProperty] private bool _isSaving;
    /// <summary>
    /// The profile as last loaded or saved. It stays null until LoadAsync succeeds, and saving
    /// builds its request from it.
    /// </summary>
    private UserDetailResponse? _detail;

    public SettingsPageViewModel(ChatHub hub, MoonAccount moon, UpdateManager updates, Func<Task> logout)
    {
        _hub = hub;
        _moon = moon;
        Updates = updates;
        _logout = logout;
        // The constructor assigns the backing fields instead of the properties, so the
        // On...Changed hooks do not fire. That avoids saving settings, or calling AutoStart.Set,
        // just because the page was created.
        _themeIndex = (int)ThemeManager.Mode;
        _notificationsEnabled = hub.Settings.Current.NotificationsEnabled;
        _notificationPreview = hub.Settings.Current.NotificationPreview;
        _autoStart = Services.AutoStart.IsEnabled;
    }

    public ChatHub Hub => _hub;
    public UpdateManager Updates { get; }
    public IReadOnlyList<AccentPreset> Accents => ThemeManager.AccentPresets;
    public string Version => $"DaldaRa Windows {AppInfo.Version}";
    public string Username => _hub.Me?.Mobile ?? "";
    public bool ShowLocalPassword => !MoonBound;

    /// <summary>
    /// When the issuer is not a valid absolute URI, the unbound text falls back to a fixed host
    /// string instead of the issuer's host.
    /// </summary>
    public string MoonStatusText => MoonBound
        ? "已绑定。这个账号用 Moon 统一账号登录，密码和两步验证在 Moon 账号中心管理"
        : $"未绑定。请绑定 Moon 统一账号（{(Uri.TryCreate(_moon.Issuer, UriKind.Absolute, out var u) ? u.Host : "sso.example")}），以后用它登录；旧的用户名密码登录即将停用";
    public bool CanBindMoon => MoonEnabled && !MoonBound && !IsBindingMoon;

    public async Task LoadAsync()
    {
        OnPropertyChanged(nameof(Username));
        // Runs without being awaited, so the Moon status loads alongside the profile request. A
        // profile failure does not stop the Moon status from loading.
        _ = LoadMoonStatusAsync();
        try
        {
            var detail = await _hub.Api.UserDetailAsync();
            _detail = detail;
            Nickname = detail.Nickname;
            Motto = detail.Motto;
            Birthday = detail.Birthday;
            _pendingAvatarUrl = null;
            SelectedAvatar = null;
            CurrentAvatar = await _hub.Images.GetAsync(_hub.Api.AbsoluteUrl(detail.Avatar), 96);
        }
        catch (ApiException ex)
        {
            Toast.Error("读取资料失败", ex.Message);
        }
    }

    [RelayCommand]
    private void SetAccent(AccentPreset preset)
    {
        ThemeManager.SetAccent(preset.Color);
        _hub.Settings.Current.Accent = preset.Color.ToString();
        _hub.Settings.Save();
    }

    [RelayCommand]
    private Task CheckUpdateAsync() => Updates.CheckAsync(true);

    [RelayCommand]
    private void TestNotification() => _hub.Notifications.Show("DaldaRa", "这是一条测试通知，说明通知已正常开启。");

    public async Task PickAvatarAsync(string path)
    {
        if (_detail is null || IsSaving)
            return;
        IsSaving = true;
        try
        {
            FileInfo file = new(path);
            // The limit is 20 × 1024 × 1024 = 20,971,520 bytes. A larger file is rejected before
            // it is opened.
            if (file.Length > 20 * 1024 * 1024)
            {
                Toast.Warning("请选择 20 MB 以内的图片");
                return;
            }
            await using FileStream stream = File.OpenRead(path);
            using var bitmap = new global::Avalonia.Media.Imaging.Bitmap(stream);
            // Decoding the bitmap to read its pixel size leaves the stream at its end. Rewinding
            // it makes the upload send the whole file.
            stream.Position = 0;
            var uploaded = await _hub.Api.UploadImageAsync(stream, file.Name, bitmap.PixelSize.Width, bitmap.PixelSize.Height);
            _pendingAvatarUrl = uploaded.Src;
            // Only the preview changes here. CurrentAvatar and the profile keep the old image
            // until SaveProfileAsync sends the pending URL.
            SelectedAvatar = await _hub.Images.GetAsync(_hub.Api.AbsoluteUrl(uploaded.Src), 96);
            Toast.Info("头像已上传", "保存资料后生效");
        }
        catch (Exception ex) when (ex is ApiException or IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or NotSupportedException)
        {
            Toast.Error("上传头像失败", ex.Message);
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    private async Task SaveProfileAsync()
    {
        var detail = _detail;
        if (detail is null || IsSaving)
            return;
        // Removes every space, not just leading and trailing ones. Only the plain space character
        // is removed.
        var nickname = Nickname.Trim().Replace(" ", "");
        // Counts runes rather than chars, so an emoji made of a surrogate pair counts as one
        // character. For example, "a" followed by one emoji has a string length of 3 but a count
        // of 2, which passes the 2–30 check.
        var length = nickname.EnumerateRunes().Count();
        if (length is < 2 or > 30)
        {
            Toast.Warning("昵称长度为 2–30 个字");
            return;
        }
        var birthday = Birthday.Trim();
        // An empty birthday is allowed. Otherwise the text must match yyyy-MM-dd exactly in the
        // invariant culture, so a single-digit month or day is rejected.
        if (birthday.Length > 0 && !DateOnly.TryParseExact(birthday, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _))
        {
            Toast.Warning("请输入有效的生日，格式为 YYYY-MM-DD");
            return;
        }
        // Uses the newly uploaded avatar if there is one, otherwise resends the current one so the
        // update does not clear it.
        var avatar = _pendingAvatarUrl ?? detail.Avatar;
        var motto = Motto.Trim();
        IsSaving = true;
        try
        {
            // Gender is not editable on this page. The loaded value is sent back, and values of
            // zero or below are replaced with Unknown.
            await _hub.Api.UpdateUserDetailAsync(new UserDetailUpdateRequest
            {
                Avatar = avatar,
                Nickname = nickname,
                Gender = detail.Gender > 0 ? detail.Gender : UserGender.Unknown,
                Motto = motto,
                Birthday = birthday,
            });
            if (_hub.Me is { } me)
            {
                me.Nickname = nickname;
                me.Motto = motto;
                me.Avatar = avatar;
                // Setting Me to null and then back to the same object gives the setter two
                // different values in a row. A setter that skips equal values will still report
                // that the profile changed.
                _hub.Me = null;
                _hub.Me = me;
            }
            detail.Avatar = avatar;
            detail.Nickname = nickname;
            detail.Motto = motto;
            detail.Birthday = birthday;
            _pendingAvatarUrl = null;
            Toast.Success("资料已保存");
        }
        catch (ApiException ex)
        {
            Toast.Error("保存失败", ex.Message);
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    private async Task ChangePasswordAsync()
    {
        if (OldPassword.Length == 0 || NewPassword.Length == 0)
        {
            Toast.Warning("请填写原密码和新密码");
            return;
        }
        if (NewPassword.Length < 6)
        {
            Toast.Warning("新密码至少 6 位");
            return;
        }
        if (NewPassword != ConfirmPassword)
        {
            Toast.Warning("两次输入的新密码不一致");
            return;
        }
        IsSaving = true;
        try
        {
            await _hub.Api.UpdatePasswordAsync(PasswordCipher.Encrypt(OldPassword), PasswordCipher.Encrypt(NewPassword));
            // The password fields are cleared only after the server accepts the change. On failure
            // the user's input stays so they can correct it and retry.
            OldPassword = NewPassword = ConfirmPassword = "";
            Toast.Success("密码已修改");
        }
        catch (ApiException ex)
        {
            Toast.Error("修改失败", ex.Message);
        }
        finally
        {
            IsSaving = false;
        }
    }

    private async Task LoadMoonStatusAsync()
    {
        try
        {
            var status = await _hub.Api.SsoStatusAsync();
            // Binding is offered only when both the server and the local Moon account report it as
            // enabled.
            MoonEnabled = status.Enabled && _moon.Enabled;
            MoonBound = status.Bound;
            MoonAccountUrl = status.AccountUrl;
        }
        catch (ApiException)
        {
            // If the status request fails, binding is disabled and MoonBound keeps its previous
            // value.
            MoonEnabled = false;
        }
    }

    [RelayCommand]
    private async Task BindMoonAsync()
    {
        IsBindingMoon = true;
        try
        {
            await _moon.BindCurrentAccountAsync();
            MoonBound = true;
            Toast.Success("已绑定 Moon 账号", "以后可以直接用 Moon 统一账号登录");
            // Reloading refreshes the profile and, through LoadAsync, the Moon status, so the
            // flags reflect what the server now reports.
            await LoadAsync();
        }
        catch (Exception ex) when (ex is BeltaRenException or ApiException or TimeoutException or HttpRequestException)
        {
            Toast.Error("绑定失败", MoonAccount.Describe(ex));
        }
        finally
        {
            IsBindingMoon = false;
        }
    }

    [RelayCommand]
    private void OpenMoonAccount()
    {
        // Only absolute http or https URLs are opened. Anything else is ignored without a message.
        if (Uri.TryCreate(MoonAccountUrl, UriKind.Absolute, out var uri)
            && uri.Scheme is "https" or "http")
        {
            try
            {
                // UseShellExecute hands the URL to the operating system's default handler instead
                // of trying to run it as a program.
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Win32Exception ex)
            {
                Toast.Error("无法打开浏览器", ex.Message);
            }
        }
    }

    [RelayCommand]
    private async Task LogoutAsync()
    {
        if (await Dialog.ConfirmAsync("退出登录？", "退出后将不再接收消息通知。", "退出登录", "取消"))
            await _logout();
    }

    partial void OnThemeIndexChanged(int value)
    {
        // The index is cast straight to ThemeMode, so it relies on the picker's item order
        // matching the enum's values.
        ThemeManager.SetMode((ThemeMode)value);
        _hub.Settings.Current.ThemeMode = value;
        _hub.Settings.Save();
    }

    partial void OnNotificationsEnabledChanged(bool value)
    {
        _hub.Settings.Current.NotificationsEnabled = value;
        _hub.Settings.Save();
    }

    partial void OnNotificationPreviewChanged(bool value)
    {
        _hub.Settings.Current.NotificationPreview = value;
        _hub.Settings.Save();
    }

    partial void OnAutoStartChanged(bool value)
    {
        try
        {
            // A failure is reported, but AutoStart keeps the new value, so the toggle can show a
            // state that was not applied.
            Services.AutoStart.Set(value);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException)
        {
            Toast.Error("设置开机启动失败", ex.Message);
        }
    }

    public static void ApplySavedAppearance(AppSettings settings)
    {
        // Clamps stored values into the three known modes. For example, 7 becomes 2 and -1 becomes
        // 0.
        ThemeManager.SetMode((ThemeMode)Math.Clamp(settings.ThemeMode, 0, 2));
        if (!string.IsNullOrEmpty(settings.Accent)
            && Avalonia.Media.Color.TryParse(settings.Accent, out var accent))
        {
            ThemeManager.SetAccent(accent);
        }
        else
        {
            // A missing or unparsable stored accent falls back to the built-in MoonBrandAccent
            // colour.
            ThemeManager.SetAccent(MoonBrandAccent);
        }
    }
}
