// Stand-in for the web service's organisation calls: members of the current organisation.
using BOMInventoryClient.Services;

namespace StubServer;

public static class OrgEndpoints
{
    public static readonly string[] AssignableRoles = { "admin", "purchaser", "warehouse", "engineer" };

    /// <summary>Feature permissions a member can be given; the owner holds them all.</summary>
    public static readonly Dictionary<string, string> PermissionLabels = new()
    {
        ["inventory.import"] = "库存导入",
        ["inventory.export"] = "库存导出",
    };

    public static void Map(RouteGroupBuilder org)
    {
        org.MapGet("/organizations/members/me/permissions", (HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
            {
                var keys = c.Role == "owner" ? PermissionLabels.Keys.ToArray() : store.MembershipOf(c.User.Id, c.Org!.Id)!.Permissions;
                return Api.Ok(new MemberPermissionsResult(keys, PermissionLabels));
            }
        });

        org.MapPost("/organizations/members", (AddMemberRequest req, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
            {
                if (c.Role is not ("owner" or "admin")) return Api.Fail("仅所有者或管理员可添加成员", 403);
                if (!AssignableRoles.Contains(req.Role) || (req.Role == "admin" && c.Role != "owner"))
                    return Api.Fail("不能分配该角色", 403);
                var user = store.Users.FirstOrDefault(u =>
                    u.Email.Equals(req.Account?.Trim(), StringComparison.OrdinalIgnoreCase) ||
                    u.Username.Equals(req.Account?.Trim(), StringComparison.OrdinalIgnoreCase));
                if (user == null) return Api.Fail("账号不存在，请先注册", 404);
                if (store.MembershipOf(user.Id, c.Org!.Id) != null) return Api.Fail("该用户已是组织成员", 409);
                var m = new Membership { Id = (int)store.NextId(), OrgId = c.Org.Id, UserId = user.Id, Role = req.Role };
                store.Members.Add(m);
                var dto = ToDto(store, m);
                store.Log(c, http, "member.add", "member", m.Id, null, dto);
                return Api.Ok(dto);
            }
        });
    }

    public static MemberDto ToDto(Store store, Membership m)
    {
        var u = store.Users.First(x => x.Id == m.UserId);
        return new MemberDto(m.Id, m.OrgId, u.Id, m.Role, u.Username, u.DisplayName ?? u.Username, u.Email,
            true, u.LastLoginAt, m.JoinedAt, m.Permissions);
    }
}
