// Stands in for the Moon account service (the OpenID Connect sign-in service the app reaches through
// the BeltaRen SDK, which can't be had here): discovery, JWKS, in-app sign-in (password and
// one-time-code steps), the browser sign-in page, the token endpoint, revocation and
// self-registration, with the wire formats the SDK sends and reads.
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.WebUtilities;

namespace DaldaRaServer;

public sealed partial class MoonServer
{
    static readonly Regex UsernameRule = new("^[A-Za-z0-9][A-Za-z0-9_.-]{1,30}[A-Za-z0-9]$");

    /// <summary>Maps the service under /moon on <paramref name="app"/>.</summary>
    public static MoonServer Map(WebApplication app, Func<string, string, string> opt)
    {
        var moon = new MoonServer(app, opt);
        Servers.AddOrUpdate(app, moon);
        var g = app.MapGroup("/moon");
        g.MapGet("/.well-known/openid-configuration", () => Results.Json(moon.Discovery()));
        g.MapGet("/jwks", () => Results.Json(moon.JsonWebKeys()));
        g.MapGet("/authorize", (HttpContext ctx) => moon.SignInPage(ctx.Request.Query, null));
        moon.Post(g, "/authorize", moon.SignInSubmit);
        moon.Post(g, "/authorize-challenge", moon.Challenge);
        moon.Post(g, "/token", moon.Token);
        moon.Post(g, "/revoke", (_, f) => { moon._grants.Remove(f["token"].ToString()); return Results.Ok(); });
        moon.Post(g, "/api/v1/registration", moon.Register);
        return moon;
    }

    /// <summary>A form POST handled under the lock.</summary>
    void Post(RouteGroupBuilder g, string path, Func<HttpContext, IFormCollection, IResult> handler) =>
        g.MapPost(path, async (HttpContext ctx) =>
        {
            var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : FormCollection.Empty;
            IResult result;
            lock (_gate) result = handler(ctx, form);
            await result.ExecuteAsync(ctx);
        });

    static IResult Error(int status, string error, string description, string? field = null) =>
        Results.Json(field == null ? new { error, error_description = description } : new { error, error_description = description, field }, statusCode: status);

    object Discovery() => new
    {
        issuer = Issuer,
        authorization_endpoint = Issuer + "/authorize",
        token_endpoint = Issuer + "/token",
        jwks_uri = Issuer + "/jwks",
        authorization_challenge_endpoint = Issuer + "/authorize-challenge",
        revocation_endpoint = Issuer + "/revoke",
        authorization_response_iss_parameter_supported = true,
        scopes_supported = new[] { "openid", "profile", "offline_access" },
        dpop_signing_alg_values_supported = new[] { "ES256" },
        id_token_signing_alg_values_supported = new[] { "ES256" },
    };

    /// <summary>In-app sign-in: a password step, then (for users with one-time codes on) a code step.</summary>
    IResult Challenge(HttpContext ctx, IFormCollection f)
    {
        if (f["client_id"] != ClientId) return Error(401, "invalid_client", "未知的客户端");
        if (!InAppSignIn) return Error(400, "unauthorized_client", "该应用未开通应用内登录");
        var jkt = DPoPThumbprint(ctx, Issuer + "/authorize-challenge", out var badProof);
        if (badProof) return Error(400, "invalid_dpop_proof", "DPoP 证明无效");

        MoonPending? step;
        if (f["auth_session"].ToString() is { Length: > 0 } session)
        {
            // A wrong code ends the step too: the user signs in again.
            if (!_pending.Remove(session, out step) || step.Expires <= Now) return Error(400, "invalid_grant", "两步验证已过期，请重新登录");
            if (!CheckTotp(step.User.TotpKey!, f["otp"].ToString())) return Error(400, "invalid_grant", "验证码错误");
        }
        else
        {
            if (f["code_challenge"].ToString().Length == 0 || f["code_challenge_method"] != "S256")
                return Error(400, "invalid_request", "需要 PKCE（S256）");
            if (CheckPassword(f["username"].ToString(), f["password"].ToString()) is not { } user)
                return Error(400, "access_denied", "用户名或密码错误");
            var scope = f["scope"].ToString() is { Length: > 0 } s ? s : "openid";
            step = new MoonPending(user, scope, f["code_challenge"].ToString(), Now + PendingTtl);
            if (user.TotpKey != null)
            {
                var authSession = NewToken();
                _pending[authSession] = step;
                return Results.Json(new { error = "insufficient_authorization", error_description = "需要两步验证码", auth_session = authSession }, statusCode: 400);
            }
        }
        return Results.Json(new { authorization_code = NewCode(step.User, step.Scope, step.Challenge, null, null, jkt) });
    }

    IResult Token(HttpContext ctx, IFormCollection f)
    {
        if (f["client_id"] != ClientId) return Error(401, "invalid_client", "未知的客户端");
        var jkt = DPoPThumbprint(ctx, Issuer + "/token", out var badProof);
        if (badProof) return Error(400, "invalid_dpop_proof", "DPoP 证明无效");

        switch (f["grant_type"].ToString())
        {
            case "authorization_code":
                if (!_codes.Remove(f["code"].ToString(), out var c) || c.Expires <= Now)
                    return Error(400, "invalid_grant", "授权码无效或已过期");
                if (!PkceMatches(f["code_verifier"].ToString(), c.Challenge)) return Error(400, "invalid_grant", "code_verifier 不匹配");
                if (c.RedirectUri != null && f["redirect_uri"] != c.RedirectUri) return Error(400, "invalid_grant", "redirect_uri 不匹配");
                if (c.Jkt != null && c.Jkt != jkt) return Error(400, "invalid_grant", "DPoP 密钥与授权时不一致");
                return Results.Json(IssueTokens(c.User, c.Scope, c.Nonce, jkt));

            case "refresh_token":
                var refresh = f["refresh_token"].ToString();
                if (!_grants.TryGetValue(refresh, out var grant)) return Error(400, "invalid_grant", "刷新令牌无效或已使用");
                if (grant.Jkt != null && grant.Jkt != jkt) return Error(400, "invalid_dpop_proof", "DPoP 密钥与签发时不一致");
                _grants.Remove(refresh);
                return Results.Json(IssueTokens(grant.User, grant.Scope, null, jkt));

            default:
                return Error(400, "unsupported_grant_type", "不支持的 grant_type");
        }
    }

    /// <summary>Self-registration: creates the user; the SDK then signs in with the password.</summary>
    IResult Register(HttpContext ctx, IFormCollection f)
    {
        if (f.ContainsKey("client_id") && f["client_id"] != ClientId) return Error(401, "invalid_client", "未知的客户端");
        if (!RegistrationOpen) return Error(403, "registration_closed", "暂未开放注册");
        var username = f["username"].ToString().Trim();
        var password = f["password"].ToString();
        if (!UsernameRule.IsMatch(username))
            return Error(422, "invalid_request", "用户名须为 3-32 位字母、数字或 _ . -，且以字母或数字开头和结尾", "username");
        if (password.Length < 8) return Error(422, "invalid_request", "密码至少 8 位", "password");
        if (_users.ContainsKey(username)) return Error(422, "invalid_request", "用户名已被占用", "username");
        var name = f["display_name"].ToString().Trim();
        var u = AddUser(username, password, name.Length > 0 ? name : username);
        return Results.Json(new { sub = u.Sub, preferred_username = u.Username, name = u.Name }, statusCode: 201);
    }

    // === Browser sign-in ===

    /// <summary>Why the authorization request can't be served, or null.</summary>
    string? CheckRequest(IQueryCollection q)
    {
        if (q["client_id"] != ClientId) return "未知的客户端";
        if (!Uri.TryCreate(q["redirect_uri"], UriKind.Absolute, out var r) || r.Scheme != "http" || !r.IsLoopback)
            return "redirect_uri 必须是本机回环地址";
        if (q["response_type"] != "code" || q["code_challenge"].ToString().Length == 0 || q["code_challenge_method"] != "S256")
            return "请求须为 response_type=code 并带 PKCE（S256）";
        return null;
    }

    IResult SignInPage(IQueryCollection q, string? message)
    {
        if (CheckRequest(q) is { } problem)
            return Results.Content($"<!doctype html><meta charset=\"utf-8\"><title>Moon 账号</title><p>{WebUtility.HtmlEncode(problem)}</p>",
                "text/html; charset=utf-8", statusCode: 400);
        string E(string? s) => WebUtility.HtmlEncode(s ?? "");
        // No action: the form posts back to this URL, query (the request's parameters) included.
        return Results.Content($"""
            <!doctype html><meta charset="utf-8"><title>Moon 账号登录</title>
            <h1>Moon 账号登录</h1>
            <p>{E(q["client_id"])} 请求登录你的 Moon 账号</p>
            {(message == null ? "" : $"<p style=\"color:#c00\">{E(message)}</p>")}
            <form method="post">
              <p><label>用户名 <input name="username" value="{E(q["login_hint"])}" autofocus></label></p>
              <p><label>密码 <input name="password" type="password"></label></p>
              <p><label>两步验证码（已开启时填写） <input name="otp" inputmode="numeric" autocomplete="one-time-code"></label></p>
              <p><button name="action" value="login">登录</button> <button name="action" value="cancel">取消</button></p>
            </form>
            """, "text/html; charset=utf-8");
    }

    IResult SignInSubmit(HttpContext ctx, IFormCollection f)
    {
        var q = ctx.Request.Query;
        if (CheckRequest(q) != null) return SignInPage(q, null);
        IResult Back(string name, string value) => Results.Redirect(QueryHelpers.AddQueryString(q["redirect_uri"].ToString(),
            new Dictionary<string, string?> { [name] = value, ["state"] = q["state"], ["iss"] = Issuer }));

        if (f["action"] == "cancel") return Back("error", "access_denied");
        if (CheckPassword(f["username"].ToString(), f["password"].ToString()) is not { } user) return SignInPage(q, "用户名或密码错误");
        if (user.TotpKey != null && !CheckTotp(user.TotpKey, f["otp"].ToString())) return SignInPage(q, "请输入正确的两步验证码");
        var nonce = q["nonce"].ToString();
        var jkt = q["dpop_jkt"].ToString();
        return Back("code", NewCode(user, q["scope"].ToString() is { Length: > 0 } s ? s : "openid", q["code_challenge"].ToString(),
            q["redirect_uri"].ToString(), nonce.Length > 0 ? nonce : null, jkt.Length > 0 ? jkt : null));
    }
}
