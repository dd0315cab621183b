// Stand-in for the web service's sign-in: accounts, tokens and the current organisation.
using BOMInventoryClient.Services;

namespace StubServer;

public static class AuthEndpoints
{
    private sealed record RefreshBody(string? RefreshToken);
    private sealed record SwitchOrgBody(int OrgId);

    public static void Map(RouteGroupBuilder api, RouteGroupBuilder authed)
    {
        api.MapPost("/auth/register", (RegisterRequest req, HttpContext http, Store store) =>
        {
            var email = req.Email?.Trim() ?? "";
            if (!email.Contains('@')) return Api.Fail("邮箱格式不正确");
            if (string.IsNullOrEmpty(req.Password) || req.Password.Length < 6) return Api.Fail("密码至少 6 位");
            lock (store.Gate)
            {
                if (store.Users.Any(u => u.Email.Equals(email, StringComparison.OrdinalIgnoreCase)))
                    return Api.Fail("该邮箱已注册", 409);
                var name = string.IsNullOrWhiteSpace(req.FullName) ? email.Split('@')[0] : req.FullName.Trim();
                var user = new User { Id = store.NextId(), Email = email, Username = email, DisplayName = name, PasswordHash = Store.Hash(req.Password) };
                var org = new Org { Id = (int)store.NextId(), Name = name + " 的组织" };
                store.Users.Add(user);
                store.Orgs.Add(org);
                store.Members.Add(new Membership { Id = (int)store.NextId(), OrgId = org.Id, UserId = user.Id, Role = "owner" });
                user.DefaultOrgId = org.Id;
                return SignIn(store, http, user, "auth.register");
            }
        });

        api.MapPost("/auth/login", (LoginRequest req, HttpContext http, Store store) =>
        {
            lock (store.Gate)
            {
                var user = store.Users.FirstOrDefault(u =>
                    u.Email.Equals(req.Email?.Trim(), StringComparison.OrdinalIgnoreCase) ||
                    u.Username.Equals(req.Email?.Trim(), StringComparison.OrdinalIgnoreCase));
                if (user == null || user.PasswordHash != Store.Hash(req.Password ?? ""))
                    return Api.Fail("账号或密码错误");
                user.LastLoginAt = DateTimeOffset.Now;
                return SignIn(store, http, user, "auth.login");
            }
        });

        api.MapPost("/auth/refresh", (RefreshBody req, Store store) =>
        {
            lock (store.Gate)
            {
                if (store.TakeRefreshToken(req.RefreshToken) is not { } entry || store.Users.All(u => u.Id != entry.UserId))
                    return Api.Fail("refresh token 无效或已过期", 401);
                var orgId = store.MembershipOf(entry.UserId, entry.OrgId) != null ? entry.OrgId : (int?)null;
                var (access, refresh) = store.IssueTokens(entry.UserId, orgId);
                return Api.Ok(new { access_token = access, refresh_token = refresh, token_type = "bearer", expires_in = store.AccessTokenSeconds });
            }
        });

        api.MapPost("/auth/logout", (RefreshBody req, HttpContext http, Store store) =>
        {
            lock (store.Gate)
                if (store.TakeRefreshToken(req.RefreshToken) is { } entry && store.Users.FirstOrDefault(u => u.Id == entry.UserId) is { } user)
                    LogAuth(store, http, user, entry.OrgId, "auth.logout");
            return Api.Ok(null);
        });

        authed.MapPost("/auth/switch-org", (SwitchOrgBody req, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
            {
                var member = store.MembershipOf(c.User.Id, req.OrgId);
                if (member == null) return Api.Fail("您不是该组织的成员", 403);
                var (access, refresh) = store.IssueTokens(c.User.Id, req.OrgId);
                return Api.Ok(new { access_token = access, refresh_token = refresh, org_id = req.OrgId, role = member.Role, expires_in = store.AccessTokenSeconds });
            }
        });

        authed.MapGet("/auth/me", (HttpContext http, Store store) =>
        {
            lock (store.Gate) return Api.Ok(store.ToUserDto(http.Caller().User));
        });

        authed.MapPatch("/auth/me", (UpdateProfileRequest req, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            if (string.IsNullOrWhiteSpace(req.DisplayName)) return Api.Fail("显示名称不能为空");
            lock (store.Gate)
            {
                var before = c.User.DisplayName;
                c.User.DisplayName = req.DisplayName.Trim();
                store.Log(c, http, "user.update", "user", c.User.Id, new { display_name = before }, new { display_name = c.User.DisplayName });
                return Api.Ok(store.ToUserDto(c.User));
            }
        });

        authed.MapPost("/auth/change-password", (ChangePasswordRequest req, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
            {
                if (c.User.PasswordHash != Store.Hash(req.OldPassword ?? "")) return Api.Fail("原密码不正确");
                if (string.IsNullOrEmpty(req.NewPassword) || req.NewPassword.Length < 6) return Api.Fail("新密码至少 6 位");
                c.User.PasswordHash = Store.Hash(req.NewPassword);
                store.Log(c, http, "user.change_password", "user", c.User.Id, null, null);
                return Api.Ok(null);
            }
        });
    }

    private static IResult SignIn(Store store, HttpContext http, User user, string action)
    {
        var orgId = store.StartOrg(user);
        var (access, refresh) = store.IssueTokens(user.Id, orgId);
        LogAuth(store, http, user, orgId, action);
        return Api.Ok(new TokenDto(access, refresh, "bearer", store.AccessTokenSeconds, store.ToUserDto(user)));
    }

    /// <summary>Records a sign-in, registration or logout in the organisation the user is in.</summary>
    private static void LogAuth(Store store, HttpContext http, User user, int? orgId, string action) =>
        store.Log(new Caller(user, store.Orgs.FirstOrDefault(o => o.Id == orgId), null), http, action, "auth", user.Id, null, null);
}
