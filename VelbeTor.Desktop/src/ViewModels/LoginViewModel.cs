/*
 * Drives the login and registration screen for two account systems, Moon and local, with LoginMode
 * choosing which one and whether it is a login or a registration. Submitting first runs the static
 * Validate or ValidateOtp checks, then RunAsync wraps the call to MoonAccount or ApiClient.
 * RunAsync turns an OtpRequiredException into a second step that keeps the challenge in _otp. On
 * success, CompleteAsync stores the session, gives it to ApiClient, remembers the username, clears
 * the secrets and awaits the onLoggedIn callback. Mode, IsOtpStep, Error and IsBusy are the shared
 * state, and the computed display properties are refreshed through the change notifications
 * declared on them.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelbeTor.Desktop.Models;
using VelbeTor.Desktop.Services;
using BeltaRen;

namespace VelbeTor.Desktop.ViewModels;

/// <summary>
/// 登录 / 注册界面的模式：
/// </summary>
public enum LoginMode
{
    // 启用了 Moon 时（默认）
    MoonLogin,
    MoonRegister,
    LocalLogin,
    LocalRegister,
}

/// <summary>
/// 启动时的认证入口；成功后由 <c>onLoggedIn</c> 把会话交给聊天窗口。
/// </summary>
public sealed partial class LoginViewModel : ViewModelBase
{
    private readonly ApiClient _api;
    private readonly MoonAccount _moon;
    private readonly SessionStore _sessions;
    private readonly SettingsStore _settings;
    private readonly Func<Task> _onLoggedIn;

    /// <summary>
    /// Holds the challenge from the last OtpRequiredException. SubmitAsync dereferences it with !
    /// whenever IsOtpStep is true, so ResetStep must always clear the two together.
    /// </summary>
    private OtpChallenge? _otp;

    /// <summary>
    /// 当前界面模式；切换时清掉旧错误和二次验证步骤。
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title), nameof(Subtitle),
        nameof(SubmitText), nameof(IsRegister), nameof(IsMoon), nameof(UsernameHint),
        nameof(ShowBrowserLogin), nameof(SwitchRegisterText), nameof(ShowSwitchRegister),
        nameof(ShowUseLocal), nameof(ShowUseMoon))]
    private LoginMode _mode;

    /// <summary>
    /// 是否处于输入验证码的第二步。
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowCredentials), nameof(SubmitText))]
    private bool _isOtpStep;

    /// <summary>
    /// 界面顶部的错误提示
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;

    /// <summary>
    /// 提交期间置位，禁用按钮并显示进度。
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SubmitCommand), nameof(BrowserLoginCommand))]
    private bool _isBusy;

    [ObservableProperty] private string _username = "";
    [ObservableProperty] private string _nickname = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _confirmPassword = "";
    [ObservableProperty] private string _otpCode = "";

    /// <summary>
    /// 构造登录视图模型，接收 <paramref name="api"/>、<paramref name="moon"/>、<paramref name="sessions"/>、<paramref name="settings"/>。
    /// </summary>
    public LoginViewModel(ApiClient api, MoonAccount moon, SessionStore sessions,
        SettingsStore settings, Func<Task> onLoggedIn)
    {
        _api = api;
        _moon = moon;
        _sessions = sessions;
        _settings = settings;
        _onLoggedIn = onLoggedIn;

        // Prefills the username from the last successful login. CompleteAsync writes this value
        // back only when the username is non-empty.
        _username = settings.Current.LastUsername;
        // 默认进入 Moon 登录；本地账号是退路而非默认选项。
        _mode = moon.Enabled ? LoginMode.MoonLogin : LoginMode.LocalLogin;
    }

    public bool IsMoon => Mode is LoginMode.MoonLogin or LoginMode.MoonRegister;
    public bool IsRegister => Mode is LoginMode.MoonRegister or LoginMode.LocalRegister;

    /// <summary>
    /// 两步验证的第一步（用户名密码）。
    /// </summary>
    public bool ShowCredentials => !IsOtpStep;

    /// <summary>
    /// 界面标题。
    /// </summary>
    public string Title => Mode switch
    {
        LoginMode.MoonRegister => "注册 Moon 账号",
        LoginMode.LocalRegister => "注册账号",
        LoginMode.LocalLogin when _moon.Enabled => "DaldaRa 账号登录",
        _ => "登录 DaldaRa",
    };

    /// <summary>
    /// In Moon modes, an Issuer that parses as an absolute URI shows only its host. Otherwise,
    /// including a Moon issuer that does not parse, the default API host is shown.
    /// </summary>
    public string Subtitle => IsMoon && Uri.TryCreate(_moon.Issuer, UriKind.Absolute, out var issuer)
        ? $"使用 Moon 统一账号（{issuer.Host}）"
        : ApiClient.DefaultBaseUri.Host;

    /// <summary>
    /// The OTP step takes precedence over the mode, so the button reads as verify even in a
    /// register mode.
    /// </summary>
    public string SubmitText => IsOtpStep ? "验证" : IsRegister ? "注册并登录" : "登录";

    /// <summary>
    /// 用户名栏下的灰色提示；两套账号体系的规则不同。
    /// </summary>
    public string UsernameHint => !IsMoon ? "3–20 位字母、数字或下划线"
        : IsRegister ? "3–32 位，字母或数字开头结尾，可含 _ . -"
        : "Moon 账号的用户名";

    /// <summary>
    /// 浏览器登录只在 Moon 登录模式下出现。
    /// </summary>
    public bool ShowBrowserLogin => IsMoon && !IsRegister;

    /// <summary>
    /// 两种账号体系都允许自助注册才显示切换；本地账号被 Moon 模式遮蔽时给出退路。
    /// </summary>
    public bool ShowSwitchRegister => IsMoon || _moon.LocalRegisterAllowed || !_moon.Enabled;
    public string SwitchRegisterText => IsRegister
        ? "已有账号？去登录"
        : (IsMoon ? "没有 Moon 账号？注册一个" : "没有账号？注册一个");

    /// <summary>
    /// 本地账号退路；仅 Moon 模式下出现
    /// </summary>
    public bool ShowUseLocal => _moon.Enabled && IsMoon && _moon.LocalLoginAllowed;

    /// <summary>
    /// 用 Moon 账号登录的入口
    /// </summary>
    public bool ShowUseMoon => _moon.Enabled && !IsMoon;

    public bool HasError => !string.IsNullOrEmpty(Error);

    /// <summary>
    /// 在登录 ⇄ 注册之间切换。
    /// </summary>
    [RelayCommand]
    private void SwitchRegister()
    {
        // Toggles between login and register within the same account system. LocalRegister falls
        // to the default arm and becomes LocalLogin.
        Mode = Mode switch
        {
            LoginMode.MoonLogin => LoginMode.MoonRegister,
            LoginMode.MoonRegister => LoginMode.MoonLogin,
            LoginMode.LocalLogin => LoginMode.LocalRegister,
            _ => LoginMode.LocalLogin,
        };
        // Drops any pending challenge and error so the new mode starts at the credentials step.
        ResetStep();
    }

    /// <summary>
    /// 切到本地账号登录（Moon 被互斥规则遮蔽时的出路）。
    /// </summary>
    [RelayCommand]
    private void UseLocal()
    {
        Mode = LoginMode.LocalLogin;
        ResetStep();
    }

    [RelayCommand]
    private void UseMoon()
    {
        Mode = LoginMode.MoonLogin;
        ResetStep();
    }

    /// <summary>
    /// Because IsBusy notifies SubmitCommand, the button disables itself for as long as a request
    /// is running.
    /// </summary>
    private bool CanSubmit() => !IsBusy;

    /// <summary>
    /// 表单提交：先校验，再按模式转给 Moon 或本地账号体系。
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSubmit))]
    private async Task SubmitAsync()
    {
        // Validation happens before RunAsync, so a form error shows without IsBusy ever being set.
        // RunAsync later clears Error again when it starts.
        Error = IsOtpStep
            ? ValidateOtp(OtpCode)
            : Validate(Mode, Username, Nickname, Password, ConfirmPassword);
        if (Error != null) return;

        await RunAsync(async () =>
        {
            // Trimmed once, this username is used both for the request and for the stored session
            // and settings.
            var username = Username.Trim();
            AuthResponse auth;
            if (IsOtpStep)
            {
                // In the second step only the stored challenge and the trimmed code are sent. Mode
                // and password are ignored.
                auth = await _moon.SubmitOtpAsync(_otp!, OtpCode.Trim());
            }
            else
            {
                // Local-account paths pass the password through PasswordCipher.Encrypt first,
                // while Moon paths receive it as typed. Nicknames are trimmed in both cases.
                auth = Mode switch
                {
                    LoginMode.MoonLogin => await _moon.LoginWithPasswordAsync(username, Password),
                    LoginMode.MoonRegister => await _moon.RegisterAsync(username, Password, Nickname.Trim()),
                    LoginMode.LocalRegister => await _api.RegisterAsync(username, Nickname.Trim(), PasswordCipher.Encrypt(Password)),
                    _ => await _api.LoginAsync(username, PasswordCipher.Encrypt(Password)),
                };
            }
            await CompleteAsync(auth, username);
        });
    }

    private bool CanBrowserLogin() => !IsBusy;

    /// <summary>
    /// 用系统浏览器登录。
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanBrowserLogin))]
    private Task BrowserLoginAsync()
    {
        return RunAsync(async () =>
        {
            var auth = await _moon.LoginWithBrowserAsync();
            // Browser login skips validation, so the username may be empty. In that case
            // CompleteAsync leaves LastUsername unchanged.
            await CompleteAsync(auth, Username.Trim());
        });
    }

    private async Task RunAsync(Func<Task> action)
    {
        IsBusy = true;
        Error = null;
        try
        {
            await action();
        }
        catch (OtpRequiredException challenge)
        {
            // Moves the screen to the code step with an empty code. The username and password
            // fields are kept.
            _otp = challenge.Challenge;
            OtpCode = "";
            IsOtpStep = true;
            Error = null;
        }
        catch (Exception ex) when (ex is BeltaRenException or ApiException or TimeoutException
                                       or System.Net.Http.HttpRequestException)
        {
            // 凭据被拒绝时让用户回到第一步重新输入，而不是卡在验证码页。
            if (ex is BeltaRenException { Error: "invalid_grant" })
                ResetStep();
            // This is set after ResetStep because ResetStep clears Error. Exceptions of any type
            // not listed in the filter propagate out of the command.
            Error = MoonAccount.Describe(ex);
        }
        finally
        {
            // Runs on every outcome, so the buttons re-enable even when an exception escapes.
            IsBusy = false;
        }
    }

    private async Task CompleteAsync(AuthResponse auth, string username)
    {
        // The session is stamped with the current UTC time at the moment of completion.
        var session = Models.StoredSession.From(auth, username, DateTimeOffset.UtcNow);
        _sessions.Save(session);
        _api.SetSession(session);

        if (username.Length > 0)
        {
            _settings.Current.LastUsername = username;
            _settings.Save();
        }

        // The chained assignment clears all three secret fields. Username and nickname stay
        // filled.
        ConfirmPassword = OtpCode = Password = "";
        ResetStep();
        // This is awaited inside RunAsync, so IsBusy stays true until the callback returns. If the
        // callback throws one of the filtered exceptions, that exception would appear as Error.
        await _onLoggedIn();
    }

    private void ResetStep()
    {
        IsOtpStep = false;
        _otp = null;
        Error = null;
    }

    /// <summary>
    /// 校验两步验证码输入。
    /// 例如：code="123456" return null; code="12a" return message
    /// </summary>
    internal static string? ValidateOtp(string code)
        => Regex.IsMatch(code.Trim(), "^[0-9]{6}$") ? null : "请输入 6 位验证码";

    /// <summary>
    /// 本地表单校验（纯函数，便于测试）；两套账号体系的用户名规则不同。
    /// mode, username, nickname, password, confirm 均为表单当前值；返回 null 表示通过。
    /// </summary>
    internal static string? Validate(LoginMode mode, string username, string nickname,
        string password, string confirm)
    {
        var user = username.Trim();
        var moon = mode is LoginMode.MoonLogin or LoginMode.MoonRegister;
        var register = mode is LoginMode.MoonRegister or LoginMode.LocalRegister;

        // Moon login only checks that both fields are non-empty. For example, user "a" with any
        // non-empty password passes.
        if (moon && !register)
        {
            return user.Length switch
            {
                0 => "请输入用户名",
                _ when password.Length == 0 => "请输入密码",
                _ => null,
            };
        }

        // The Moon pattern is one alphanumeric, then 1–30 of alphanumerics, "_", "." or "-", then
        // one alphanumeric, giving 3–32 characters. So "a.b" passes, while "ab" and "a." fail. The
        // local pattern accepts 3–20 letters, digits or underscores.
        if (moon
                ? !Regex.IsMatch(user, "^[A-Za-z0-9][A-Za-z0-9_.-]{1,30}[A-Za-z0-9]$")
                : !Regex.IsMatch(user, "^[A-Za-z0-9_]{3,20}$"))
        {
            return moon ? "用户名为 3–32 位，字母或数字开头结尾，中间可含 _ . -"
                : "用户名为 3–20 位字母、数字或下划线";
        }
        // In local login this is the last check, so a valid username plus any non-empty password
        // passes.
        if (password.Length == 0) return "请输入密码";
        if (!register) return null;

        // The length is measured on the trimmed nickname in UTF-16 units, so "  x  " counts as 1
        // and fails.
        if (nickname.Trim().Length is < 2 or > 20) return "昵称长度为 2–20 个字";
        // The password is checked untrimmed. Moon requires at least 8 characters and local at
        // least 6, so "abcdefg" passes local registration but fails Moon registration.
        if (password.Length < (moon ? 8 : 6)) return moon ? "密码至少 8 位" : "密码至少 6 位";
        // The confirmation is compared last, and only in register modes.
        return password == confirm ? null : "两次输入的密码不一致";
    }
}
