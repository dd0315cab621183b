// Stand-in for the web service's organisation calls: members, invitations and clearing the business data.
using System.Security.Cryptography;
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

    public static void Map(RouteGroupBuilder org, RouteGroupBuilder authed)
    {
        org.MapPatch("/organizations/me/name", (RenameOrgRequest req, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            if (string.IsNullOrWhiteSpace(req.Name)) return Api.Fail("组织名称不能为空");
            lock (store.Gate)
            {
                if (!IsManager(c)) return Api.Fail("仅所有者或管理员可修改组织名称", 403);
                var before = c.Org!.Name;
                c.Org.Name = req.Name.Trim();
                store.Log(c, http, "organization.rename", "organization", c.Org.Id, new { name = before }, new { name = c.Org.Name });
                return Api.Ok(store.ToUserDto(c.User).Organizations.First(o => o.Id == c.Org.Id));
            }
        });

        // Accepting needs no current organisation: the code names the one to join.
        authed.MapPost("/organizations/invitations/accept", (InvitationAcceptRequest req, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
            {
                var org = store.Orgs.FirstOrDefault(o => o.Data.Invitations.Any(v => v.Token == req.Token?.Trim()));
                var list = org?.Data.Invitations;
                var i = list?.FindIndex(v => v.Token == req.Token?.Trim()) ?? -1;
                if (org == null || !IsPending(list![i]))
                    return Api.Fail("邀请码无效或已过期", 404);
                if (store.MembershipOf(c.User.Id, org.Id) != null) return Api.Fail("您已是该组织成员", 409);
                var m = new Membership { Id = (int)store.NextId(), OrgId = org.Id, UserId = c.User.Id, Role = list[i].Role };
                store.Members.Add(m);
                var before = list[i];
                list[i] = before with { Status = "accepted", AcceptedAt = DateTimeOffset.Now };
                store.Log(c with { Org = org, Role = m.Role }, http, "invitation.accept", "invitation", before.Id, before, list[i]);
                return Api.Ok(new InvitationAcceptResult(org.Id, m.Role));
            }
        });

        org.MapGet("/organizations/members", (HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
                return Api.Ok(new MemberListResponse(store.Members.Where(m => m.OrgId == c.Org!.Id)
                    .OrderBy(m => m.JoinedAt).Select(m => ToDto(store, m)).ToArray()));
        });

        org.MapGet("/organizations/members/me/permissions", (HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
                return Api.Ok(Permissions(store.MembershipOf(c.User.Id, c.Org!.Id)!));
        });

        org.MapPost("/organizations/members", (AddMemberRequest req, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
            {
                if (!IsManager(c)) return Api.Fail("仅所有者或管理员可添加成员", 403);
                if (!CanAssign(c, req.Role)) return Api.Fail("不能分配该角色", 403);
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

        org.MapPut("/organizations/members/{id:int}/role", (int id, RoleChangeRequest req, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
            {
                if (Managed(store, c, id, out var m) is { } refused) return refused;
                if (!CanAssign(c, req.Role)) return Api.Fail("不能分配该角色", 403);
                var before = ToDto(store, m);
                m.Role = req.Role;
                var after = ToDto(store, m);
                store.Log(c, http, "member.role", "member", id, before, after);
                return Api.Ok(after);
            }
        });

        org.MapGet("/organizations/members/{id:int}/permissions", (int id, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
            {
                var m = store.Members.FirstOrDefault(x => x.Id == id && x.OrgId == c.Org!.Id);
                if (!IsManager(c)) return Api.Fail("仅所有者或管理员可查看成员授权", 403);
                return m == null ? Api.Fail("成员不存在", 404) : Api.Ok(Permissions(m));
            }
        });

        org.MapPut("/organizations/members/{id:int}/permissions", (int id, MemberPermissionsRequest req, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
            {
                if (Managed(store, c, id, out var m) is { } refused) return refused;
                var keys = req.PermissionKeys ?? Array.Empty<string>();
                if (keys.FirstOrDefault(k => !PermissionLabels.ContainsKey(k)) is { } unknown) return Api.Fail("未知的功能权限：" + unknown);
                var before = ToDto(store, m);
                m.Permissions = keys.Distinct().ToArray();
                store.Log(c, http, "member.permissions", "member", id, before, ToDto(store, m));
                return Api.Ok(Permissions(m));
            }
        });

        org.MapDelete("/organizations/members/{id:int}", (int id, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
            {
                if (Managed(store, c, id, out var m) is { } refused) return refused;
                var before = ToDto(store, m);
                store.Members.Remove(m);
                store.Log(c, http, "member.remove", "member", id, before, null);
                return Api.Ok(null);
            }
        });

        org.MapPost("/organizations/members/leave", (HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
            {
                if (c.Role == "owner") return Api.Fail("组织所有者不能离开组织", 403);
                var m = store.MembershipOf(c.User.Id, c.Org!.Id)!;
                var before = ToDto(store, m);
                store.Members.Remove(m);
                store.Log(c, http, "member.leave", "member", m.Id, before, null);
                return Api.Ok(null);
            }
        });

        org.MapGet("/organizations/invitations", (string? status, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
            {
                if (!IsManager(c)) return Api.Fail("仅所有者或管理员可管理邀请", 403);
                var list = c.Data.Invitations;
                for (var i = 0; i < list.Count; i++)
                    if (list[i].Status == "pending" && !IsPending(list[i]))
                        list[i] = list[i] with { Status = "expired" };
                return Api.Ok(new InvitationListResponse(list.Where(v => string.IsNullOrEmpty(status) || v.Status == status)
                    .OrderByDescending(v => v.Id).ToArray()));
            }
        });

        org.MapPost("/organizations/invitations", (InvitationCreateRequest req, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            var email = req.Email?.Trim() ?? "";
            if (!email.Contains('@')) return Api.Fail("邮箱格式不正确");
            lock (store.Gate)
            {
                if (!IsManager(c)) return Api.Fail("仅所有者或管理员可管理邀请", 403);
                if (!CanAssign(c, req.Role)) return Api.Fail("不能分配该角色", 403);
                if (store.Members.Any(m => m.OrgId == c.Org!.Id && store.Users.First(u => u.Id == m.UserId).Email.Equals(email, StringComparison.OrdinalIgnoreCase)))
                    return Api.Fail("该邮箱的用户已是组织成员", 409);
                if (c.Data.Invitations.Any(v => IsPending(v) && v.Email.Equals(email, StringComparison.OrdinalIgnoreCase)))
                    return Api.Fail("该邮箱已有待接受的邀请", 409);
                // The code is what the invitee types when accepting; it stays valid for 7 days.
                var v = new InvitationDto(store.NextId(), c.Org!.Id, email, req.Role, Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
                    "pending", c.User.Id, c.Name, DateTimeOffset.Now.AddDays(7), null, DateTimeOffset.Now);
                c.Data.Invitations.Add(v);
                store.Log(c, http, "invitation.create", "invitation", v.Id, null, v);
                // There is no mail server behind the stand-in, so the email never goes out.
                return Api.Ok(new InvitationCreatedDto(v.Id, v.Email, v.Role, v.Token, c.Org.Id, c.Org.Name, v.ExpiresAt, EmailSent: false));
            }
        });

        org.MapDelete("/organizations/invitations/{id:long}", (long id, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            lock (store.Gate)
            {
                if (!IsManager(c)) return Api.Fail("仅所有者或管理员可管理邀请", 403);
                var i = c.Data.Invitations.FindIndex(v => v.Id == id);
                if (i < 0) return Api.Fail("邀请不存在", 404);
                var before = c.Data.Invitations[i];
                if (!IsPending(before)) return Api.Fail("只能撤销待接受的邀请");
                var after = c.Data.Invitations[i] = before with { Status = "rejected" };
                store.Log(c, http, "invitation.revoke", "invitation", id, before, after);
                return Api.Ok(null);
            }
        });

        org.MapPost("/admin/clear-data", (string? confirm, HttpContext http, Store store) =>
        {
            var c = http.Caller();
            if (confirm != "确认清空") return Api.Fail("确认口令不正确");
            lock (store.Gate)
            {
                if (c.Role != "owner") return Api.Fail("仅组织所有者可清空业务数据", 403);
                var cleared = c.Data.Clear();
                store.Log(c, http, "admin.clear_data", "organization", c.Org!.Id, cleared, null);
                return Api.Ok(new ClearDataResultDto(cleared, cleared.Values.Sum()));
            }
        });
    }

    private static bool IsManager(Caller c) => c.Role is "owner" or "admin";

    /// <summary>Waiting to be accepted and not yet expired.</summary>
    private static bool IsPending(InvitationDto v) => v.Status == "pending" && v.ExpiresAt > DateTimeOffset.Now;

    /// <summary>Only the owner gives the admin role; nobody gives owner.</summary>
    private static bool CanAssign(Caller c, string? role) =>
        IsManager(c) && AssignableRoles.Contains(role) && (role != "admin" || c.Role == "owner");

    /// <summary>
    /// The member of the caller's organisation a manager may change, or why not: never the owner or
    /// oneself, and another admin only by the owner.
    /// </summary>
    private static IResult? Managed(Store store, Caller c, int id, out Membership m)
    {
        m = store.Members.FirstOrDefault(x => x.Id == id && x.OrgId == c.Org!.Id)!;
        if (!IsManager(c)) return Api.Fail("仅所有者或管理员可管理成员", 403);
        if (m == null) return Api.Fail("成员不存在", 404);
        if (m.Role == "owner") return Api.Fail("不能更改组织所有者", 403);
        if (m.UserId == c.User.Id) return Api.Fail("不能更改自己", 403);
        if (m.Role == "admin" && c.Role != "owner") return Api.Fail("仅组织所有者可以更改其他管理员", 403);
        return null;
    }

    private static MemberPermissionsResult Permissions(Membership m) =>
        new(m.Role == "owner" ? PermissionLabels.Keys.ToArray() : m.Permissions, PermissionLabels);

    public static MemberDto ToDto(Store store, Membership m)
    {
        var u = store.Users.First(x => x.Id == m.UserId);
        return new MemberDto(m.Id, m.OrgId, u.Id, m.Role, u.Username, u.DisplayName ?? u.Username, u.Email,
            true, u.LastLoginAt, m.JoinedAt, m.Permissions);
    }
}
