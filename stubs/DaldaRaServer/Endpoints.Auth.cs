// Stands in for the DaldaRa chat server (the app's backend, which can't be had here): sign-in,
// registration, token refresh with rotation, logout and the user's own profile (Moon sign-in: Endpoints.Sso.cs).
using System.Globalization;
using System.Text.RegularExpressions;

namespace DaldaRaServer;

record AuthReq(string? Mobile, string? Password, string? Nickname);
record RefreshReq(string? RefreshToken);
record ProfileReq(int Gender, string? Avatar, string? Nickname, string? Motto, string? Birthday);
record PasswordReq(string? OldPassword, string? NewPassword);

public sealed partial class Store
{
    /// <summary>A rotated refresh token presented again within this window is a race (409), later a replay (401).</summary>
    internal TimeSpan RotationGrace = TimeSpan.FromSeconds(10);

    internal void MapAuth(Api api)
    {
        api.Post<AuthReq>("auth/login", (_, r) =>
        {
            var name = (r.Mobile ?? "").Trim();
            var password = Decrypt(r.Password);
            var u = Users.Values.FirstOrDefault(x => x.Mobile.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (u == null || !CheckPassword(u, password)) throw new ApiError(401, "用户名或密码错误");
            return IssueTokens(u.Id);
        }, anonymous: true);

        api.Post<AuthReq>("auth/register", (_, r) =>
        {
            var name = (r.Mobile ?? "").Trim();
            var nickname = (r.Nickname ?? "").Trim();
            if (!Regex.IsMatch(name, "^[A-Za-z0-9_]{3,20}$")) throw Bad("用户名须为 3-20 位字母、数字或下划线");
            if (nickname.Length is < 2 or > 20) throw Bad("昵称须为 2-20 个字符");
            var password = Decrypt(r.Password);
            if (password.Length < 6) throw Bad("密码至少 6 位");
            if (Users.Values.Any(x => x.Mobile.Equals(name, StringComparison.OrdinalIgnoreCase)))
                throw new ApiError(409, "用户名已被占用");
            var u = new User { Id = _nextUser++, Mobile = name, Nickname = nickname };
            SetPassword(u, password);
            Users[u.Id] = u;
            return IssueTokens(u.Id);
        }, anonymous: true);

        api.Post<RefreshReq>("auth/refresh", (_, r) =>
        {
            if (!Refresh.TryGetValue(r.RefreshToken ?? "", out var t) || t.Expires <= Now)
                throw new ApiError(401, "登录已过期，请重新登录");
            if (t.RotatedAt is { } at)
                throw Now - at <= RotationGrace ? new ApiError(409, "登录凭据已更新，请重试") : new ApiError(401, "登录已过期，请重新登录");
            t.RotatedAt = Now;
            return IssueTokens(t.Uid);
        }, anonymous: true);

        // Revokes the presented pair and closes the sockets opened with it.
        api.App.MapPost("/api/v1/auth/logout", ctx => api.Run(ctx, false, uid =>
        {
            var access = BearerToken(ctx.Request.Headers.Authorization);
            if (Access.Remove(access, out var t)) Refresh.Remove(t.Partner);
            foreach (var conn in Conns.GetValueOrDefault(uid)?.ToArray() ?? [])
                if (conn.Token == access) conn.Closing.Cancel();
            return Api.Empty;
        }));

        api.Post<object>("user/setting", (uid, _) =>
        {
            var u = UserOf(uid);
            return new { UserInfo = new { Uid = u.Id, u.Nickname, u.Avatar, u.Gender, u.Motto, u.Mobile } };
        });

        api.Post<object>("user/detail", (uid, _) =>
        {
            var u = UserOf(uid);
            return new { u.Id, u.Gender, u.Mobile, u.Nickname, u.Avatar, u.Motto, u.Birthday };
        });

        api.Post<ProfileReq>("user/detail-update", (uid, r) =>
        {
            var u = UserOf(uid);
            var nickname = (r.Nickname ?? "").Trim();
            var runes = nickname.EnumerateRunes().Count();
            if (runes is < 2 or > 30) throw Bad("昵称须为 2-30 个字符");
            var birthday = (r.Birthday ?? "").Trim();
            if (birthday.Length > 0 && !DateTime.TryParseExact(birthday, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                throw Bad("生日格式应为 yyyy-MM-dd");
            (u.Gender, u.Avatar, u.Nickname, u.Motto, u.Birthday) = (r.Gender, r.Avatar ?? "", nickname, r.Motto ?? "", birthday);
            return Api.Empty;
        });

        api.Post<PasswordReq>("user/password-update", (uid, r) =>
        {
            var u = UserOf(uid);
            if (!CheckPassword(u, Decrypt(r.OldPassword))) throw Bad("原密码错误");
            var fresh = Decrypt(r.NewPassword);
            if (fresh.Length < 6) throw Bad("新密码至少 6 位");
            SetPassword(u, fresh);
            return Api.Empty;
        });
    }
}
