/*
 * Wraps an optional SSO client built from configuration that the app server supplies, and turns
 * each successful SSO sign-in into an app login. LoadAsync must run first: it fetches the
 * configuration and creates the client only when SSO is enabled with an issuer and a client id.
 * Until then Enabled is false, and the login methods throw through Client. The password, OTP,
 * browser, register and silent paths all finish in ExchangeAsync, which sends the SSO access token
 * to the app server and returns its AuthResponse.
 */
using VelbeTor.Desktop.Models;
using BeltaRen;
using BeltaRen.Desktop;

namespace VelbeTor.Desktop.Services;

/// <summary>
/// Moon 账号客户端的实例化与登录编排。
/// </summary>
public sealed class MoonAccount(ApiClient api) : IAsyncDisposable
{
    /// <summary>应用标识。设置了 <c>DALDARA_INSTANCE</c> 时每个实例各用独立的标识，
    /// 各自保存登录会话。</summary>
    static readonly string s_appId =
        Environment.GetEnvironmentVariable("DALDARA_INSTANCE") is { Length: > 0 } instance ? $"cloud.garnonor.daldara.{instance}" :
        "cloud.garnonor.daldara";

    /// <summary>
    /// A null client means SSO is off or not loaded; _config can still be set when the server
    /// reported SSO as disabled.
    /// </summary>
    BeltaRenClient? _sso;
    SsoConfigResponse? _config;

    public bool Enabled => _sso != null;

    /// <summary>
    /// Local login and registration stay allowed before the configuration loads or when fetching it
    /// failed.
    /// </summary>
    public bool LocalLoginAllowed => _config?.LocalLoginAllowed ?? true;

    public bool LocalRegisterAllowed => _config?.LocalRegisterAllowed ?? true;

    public string Issuer => _config?.Issuer ?? "";

    /// <summary>拉取一次 SSO 配置并实例化客户端。没启用 SSO 时返回 false，应用照旧走用户名登录。</summary>
    public async Task<bool> LoadAsync(CancellationToken ct = default)
    {
        // Once a client exists, later calls return true without fetching again, while a disabled
        // result is fetched again on the next call.
        if (_sso != null) return true;
        try
        {
            // Only ApiException is caught here; cancellation and other errors reach the caller.
            _config = await api.SsoConfigAsync(ct);
        }
        catch (ApiException ex)
        {
            AppLog.Error("sso config", ex);
            return false;
        }
        if (!_config.Enabled || string.IsNullOrEmpty(_config.Issuer) || string.IsNullOrEmpty(_config.AppClientId))
            return false;

        _sso = BeltaRenDesktop.CreateClient(_config.Issuer, _config.AppClientId, s_appId, o =>
        {
            // 在构造时捕获当前同步上下文，事件回调在它上面执行。
            o.Scope = "openid profile offline_access";
            o.EventContext = SynchronizationContext.Current;
            // 写进本机日志，包括浏览器登录的地址（没有浏览器可开时手动打开它）。
            o.Logger = (level, message) => AppLog.Info($"moon {level}: {message}");
        });
        return true;
    }

    /// <summary>账号+密码，在应用内完成；返回由服务器签发的令牌。</summary>
    public async Task<AuthResponse?> LoginWithPasswordAsync(string username, string password, CancellationToken ct = default)
    {
        // The SSO login must succeed before the exchange; a throw from either step reaches the
        // caller, who can pass it to Describe.
        await Client.LoginWithPasswordAsync(username, password, ct: ct);
        return await ExchangeAsync(ct);
    }

    /// <summary>两步验证码提交（应用内处理质询，不弹浏览器）。</summary>
    public async Task<AuthResponse?> SubmitOtpAsync(OtpChallenge challenge, string code, CancellationToken ct = default)
    {
        await Client.SubmitOtpAsync(challenge, code, ct);
        return await ExchangeAsync(ct);
    }

    /// <summary>在浏览器中登录。</summary>
    public async Task<AuthResponse?> LoginWithBrowserAsync(CancellationToken ct = default)
    {
        await Client.LoginWithBrowserAsync(null, ct);
        return await ExchangeAsync(ct);
    }

    /// <summary>自助注册该应用的账号；返回由服务器签发的令牌。</summary>
    public async Task<AuthResponse?> RegisterAsync(string username, string password, string displayName, CancellationToken ct = default)
    {
        await Client.RegisterAsync(new NativeRegistration(username, password, displayName, null), ct);
        return await ExchangeAsync(ct);
    }

    /// <summary>启动时尝试恢复会话；需要交互时返回 null，调用方再走登录页。</summary>
    public async Task<AuthResponse?> TrySilentSignInAsync(CancellationToken ct = default)
    {
        if (_sso == null) return null;
        try
        {
            // False from InitializeAsync means no session could be restored, so the caller shows
            // the login page.
            if (!await _sso.InitializeAsync(ct)) return null;
            return await ExchangeAsync(ct);
        }
        catch (Exception ex)
        {
            // 静默恢复是尽力而为的：出错就回退到登录页，但留痕，方便排查
            // “为什么每次都要重新登录”。
            AppLog.Error("sso silent sign-in", ex);
            return null;
        }
    }

    /// <summary>用当前会话把本机设备绑定到该账号；没有可恢复的会话时先在浏览器中登录。</summary>
    public async Task BindCurrentAccountAsync(CancellationToken ct = default)
    {
        // The browser opens only when initialization explicitly reports no session.
        if (await Client.InitializeAsync(ct) is false)
            await Client.LoginWithBrowserAsync(ct: ct);
        // Binding sends the SSO access token to the app server rather than an app token.
        await api.SsoBindAsync(await Client.GetAccessTokenAsync(ct), ct);
    }

    /// <summary>退出当前登录。</summary>
    public async Task LogoutAsync()
    {
        // Logout does nothing when SSO is off. SSO, HTTP and IO errors during logout are swallowed
        // so that local sign-out can continue.
        if (_sso == null) return;
        try
        {
            await _sso.LogoutAsync();
        }
        catch (Exception ex) when (ex is BeltaRenException or HttpRequestException or IOException)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only a created client is disposed.
        if (_sso != null) await _sso.DisposeAsync();
    }

    /// <summary>
    /// Any SSO call made before LoadAsync has enabled SSO throws here.
    /// </summary>
    private BeltaRenClient Client => _sso ?? throw new InvalidOperationException("Moon 账号登录未启用");

    /// <summary>
    /// Every login path ends here; the result is whatever the app server returns for this access
    /// token.
    /// </summary>
    private async Task<AuthResponse?> ExchangeAsync(CancellationToken ct)
        => await api.SsoExchangeAsync(await Client.GetAccessTokenAsync(ct), ct);

    /// <summary>把 SSO 的错误码翻成人话。所有登录/注册失败都走这里。</summary>
    public static string Describe(Exception ex) => ex switch
    {
        OtpRequiredException => "需要两步验证码",
        PasswordChangeRequiredException => "管理员要求你先修改密码，请在浏览器中登录完成修改",
        BeltaRenException { Error: "access_denied" } => "用户名或密码错误",
        BeltaRenException { Error: "invalid_grant" } => "验证码错误或已过期，请重新登录",
        BeltaRenException { Error: "registration_closed" } => "暂未开放注册",
        BeltaRenException { Error: "unauthorized_client" } => "这个应用还没有开通应用内登录，请用“在浏览器中登录”",
        BeltaRenException { StatusCode: 422 } sso => sso.ErrorDescription ?? "注册信息不符合要求",
        BeltaRenException { Error: "network" } => "无法连接 Moon 账号服务，请检查网络",
        BeltaRenException sso => sso.ErrorDescription ?? sso.Error,
        TimeoutException => "浏览器登录超时，请重试",
        ApiException api => api.Message,
        _ => ex.Message,
    };
}
