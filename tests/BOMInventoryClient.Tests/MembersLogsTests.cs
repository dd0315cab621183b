/*
 * Runs organisation membership, invitations, business-data clearing and operation-log search end
 * to end against the server. Each test builds its own service container and registers an owner in
 * a fresh organisation, so counts of members and log rows start from a known state. A second user
 * gets a separate container whose UserSession points at the owner's organisation, which lets one
 * test act as two people. Pages are driven through UiDriver inside ShowPage, and the results are
 * then checked through IApiService. Refusals are checked by HTTP status and by the text that
 * ApiErrors.Friendly builds from the exception.
 */
using BOMInventoryClient.Dialogs;
using BOMInventoryClient.Pages;
using BOMInventoryClient.Services;
using BOMInventoryClient.Session;
using BOMInventoryClient.Ui;
using Microsoft.Extensions.DependencyInjection;
using Refit;

namespace BOMInventoryClient.Tests;

public class MembersLogsTests
{
    /// <summary>A fresh owner of a fresh organisation.</summary>
    private static (TestServices Sp, TokenDto Owner) Owner()
    {
        // Task.Run moves the async registration onto the thread pool before the blocking
        // GetResult, so its continuations never need the calling thread's synchronisation context.
        var sp = TestClient.Build();
        return (sp, Task.Run(() => TestClient.RegisterAndSignInAsync(sp)).GetAwaiter().GetResult());
    }

    /// <summary>A second registered user whose session is in the owner's organisation (added there with that role unless null).</summary>
    private static (TestServices Sp, TokenDto User) Joined(TestServices owner, string? role)
    {
        // The second user gets a container of its own, so its token and UserSession stay apart
        // from the owner's.
        var sp = TestClient.Build();
        var user = Task.Run(async () =>
        {
            var t = await TestClient.RegisterAndSignInAsync(sp);
            // With a null role the account is registered but never added, which leaves the UI free
            // to add it. Code 0 is the success code of the API response.
            if (role != null) Assert.Equal(0, (await Api(owner).AddMemberAsync(new AddMemberRequest(t.User.Email, role))).Code);
            // The joined session copies the owner's current organisation id and name together with
            // the given role, so its calls target that organisation. CurrentOrgId must already be
            // set by the owner's sign-in.
            var s = owner.GetRequiredService<UserSession>();
            sp.GetRequiredService<UserSession>().SetCurrentOrg(s.CurrentOrgId!.Value, role, s.CurrentOrgName);
            return t;
        }).GetAwaiter().GetResult();
        return (sp, user);
    }

    private static IApiService Api(TestServices sp) => sp.GetRequiredService<IApiService>();

    private static OrganizationMembersPage MembersPage(TestServices sp) =>
        new(sp.GetRequiredService<ApiClient>(), sp.GetRequiredService<UserSession>());

    /// <summary>
    /// The index counts DataGridViews in the order UiDriver.All yields them. On the members page,
    /// index 1 is the invitations grid shown on the second tab.
    /// </summary>
    private static DataGridView Grid(Control page, int index = 0) => UiDriver.All(page).OfType<DataGridView>().ElementAt(index);

    /// <summary>
    /// Returns null when no row has that email or the cell is empty, so Until can poll for a row to
    /// appear or change.
    /// </summary>
    private static string? Cell(DataGridView grid, string email, string column) =>
        grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => (string)r.Cells["邮箱"].Value == email)?.Cells[column].Value?.ToString();

    /// <summary>
    /// Asserts that the call throws Refit's ApiException with exactly this status, then returns the
    /// friendly text so callers can compare the server's message.
    /// </summary>
    private static async Task<string> ThrowsStatus(int status, Func<Task> call)
    {
        var ex = await Assert.ThrowsAsync<ApiException>(call);
        Assert.Equal(status, (int)ex.StatusCode);
        return ApiErrors.Friendly(ex);
    }

    /// <summary>
    /// Walks one member through add, role change, permission grant and removal, checking each step
    /// in both the UI and the server.
    /// </summary>
    [Fact]
    public void Owner_adds_a_member_changes_the_role_grants_permissions_and_removes_them()
    {
        var (sp, _) = Owner();
        // The null role means the UI has to add this account. The container is kept so the test
        // can later call the API as that user.
        var (other, user) = Joined(sp, null);
        var page = MembersPage(sp);
        UiDriver.ShowPage(page, async () =>
        {
            var grid = Grid(page);
            // At first the only row is the owner.
            await UiDriver.Until(() => grid.Rows.Count == 1);
            // The owner is never offered the leave button.
            Assert.False(UiDriver.All(page).Any(c => c is Button { Text: "离开组织", Visible: true }));

            UiDriver.Click(UiDriver.Button(page, "添加成员"));
            var add = await UiDriver.Opened<MemberEditDialog>();
            // The role list order fixes the indexes. SelectedIndex 1 below therefore means 采购员.
            Assert.Equal(new[] { "管理员", "采购员", "仓管员", "工程师" }, UiDriver.Find<ComboBox>(add, "角色").Items.Cast<string>());
            UiDriver.Find<TextBox>(add, "账号").Text = user.User.Email;
            // The role combo is left untouched, so the member is added with the default role 工程师.
            add.AcceptButton.PerformClick();
            Assert.Equal($"已将 {user.User.Email} 添加为工程师", await UiDriver.AnswerMessageBox());
            await UiDriver.Until(() => Cell(grid, user.User.Email, "角色") == "工程师");

            UiDriver.Select(grid, "邮箱", user.User.Email);
            UiDriver.Click(UiDriver.Button(page, "修改角色"));
            var edit = await UiDriver.Opened<MemberEditDialog>();
            Assert.Equal("工程师", UiDriver.Find<ComboBox>(edit, "角色").Text);
            // Index 1 of the list checked above is 采购员, which the grid then has to show.
            UiDriver.Find<ComboBox>(edit, "角色").SelectedIndex = 1;
            edit.AcceptButton.PerformClick();
            await UiDriver.Until(() => Cell(grid, user.User.Email, "角色") == "采购员");

            UiDriver.Select(grid, "邮箱", user.User.Email);
            UiDriver.Click(UiDriver.Button(page, "功能授权"));
            var perms = await UiDriver.Opened<MemberPermissionsDialog>();
            Assert.False(UiDriver.Find<CheckBox>(perms, "inventory.export").Checked);
            UiDriver.Find<CheckBox>(perms, "inventory.export").Checked = true;
            // Permissions show in no grid cell that could be polled. Waiting for the grid to be
            // rebound to a new, non-null DataSource is what waits for the reload after saving.
            var bound = grid.DataSource;
            perms.AcceptButton.PerformClick();
            Assert.StartsWith("功能授权已保存", await UiDriver.AnswerMessageBox());
            await UiDriver.Until(() => grid.DataSource != bound && grid.DataSource != null);
            // What the member's own pages read (the inventory page shows its export button by it).
            Assert.Equal(new[] { "inventory.export" }, (await Api(other).GetMyPermissionsAsync()).Data!.Keys);

            UiDriver.Select(grid, "邮箱", user.User.Email);
            UiDriver.Click(UiDriver.Button(page, "移除成员"));
            Assert.Contains("移出组织", await UiDriver.AnswerMessageBox("OK"));
            await UiDriver.Until(() => grid.Rows.Count == 1);
            // The removed user's session still names the organisation, and the server now answers
            // 403 to it.
            Assert.Equal("您不是该组织的成员", await ThrowsStatus(403, () => Api(other).ListMembersAsync()));

            var actions = (await Api(sp).ListLogActionsAsync()).Data!.Items;
            // Subset is used because the log also holds other actions, such as the owner's
            // registration.
            Assert.Subset(new HashSet<string>(actions), new HashSet<string> { "member.add", "member.role", "member.permissions", "member.remove" });
        });
    }

    /// <summary>
    /// Covers the three refusals of the add dialog: a blank account, an unregistered account, and
    /// an existing member.
    /// </summary>
    [Fact]
    public void Adding_needs_an_account_that_is_registered_and_not_yet_a_member()
    {
        var (sp, owner) = Owner();
        var page = MembersPage(sp);
        UiDriver.ShowPage(page, async () =>
        {
            await UiDriver.Until(() => Grid(page).Rows.Count == 1);
            // The whitespace-only account counts as blank. The owner's own email serves as the
            // existing member.
            foreach (var (account, error) in new[]
            {
                ("  ", "请输入要添加的账号"),
                ("nobody@test.local", "添加失败：账号不存在，请先注册"),
                (owner.User.Email, "添加失败：该用户已是组织成员"),
            })
            {
                UiDriver.Click(UiDriver.Button(page, "添加成员"));
                var add = await UiDriver.Opened<MemberEditDialog>();
                UiDriver.Find<TextBox>(add, "账号").Text = account;
                UiDriver.Click((Button)add.AcceptButton);
                Assert.Equal(error, await UiDriver.AnswerMessageBox());
                // After an error the dialog may still be open. It is closed only if visible, so
                // each case starts with a fresh dialog.
                if (add.Visible) await UiDriver.Close(add);
            }
        });
    }

    [Fact]
    public void A_member_sees_no_manager_actions_and_leaves_the_organisation()
    {
        var (sp, owner) = Owner();
        // Engineer is a role below owner and admin, so the page must hide or disable the
        // management actions.
        var (member, user) = Joined(sp, "engineer");
        var page = MembersPage(member);
        UiDriver.ShowPage(page, async () =>
        {
            // Two rows: the owner and this member.
            await UiDriver.Until(() => Grid(page).Rows.Count == 2);
            Assert.All(new[] { "添加成员", "修改角色", "移除成员", "功能授权" }, t => Assert.False(UiDriver.Button(page, t).Enabled));
            Assert.False(UiDriver.All(page).Any(c => c is Button { Text: "清空业务数据", Visible: true }));
            // The server refuses what the disabled buttons would send.
            var ownerRow = (await Api(member).ListMembersAsync()).Data!.Items.Single(m => m.Role == "owner");
            Assert.Equal("仅所有者或管理员可管理成员", await ThrowsStatus(403, () => Api(member).RemoveMemberAsync(ownerRow.Id)));
            Assert.Equal("仅所有者或管理员可管理邀请", await ThrowsStatus(403, () => Api(member).ListInvitationsAsync(null)));

            UiDriver.Click(UiDriver.Button(page, "离开组织"));
            // Leaving shows two boxes: a confirmation answered OK, then the result.
            Assert.Contains("确定离开当前组织", await UiDriver.AnswerMessageBox("OK"));
            Assert.Equal("已离开组织，请注销后重新登录。", await UiDriver.AnswerMessageBox());
            // The owner's view confirms the membership is gone and the leave was logged under the
            // leaving user's id.
            Assert.DoesNotContain((await Api(sp).ListMembersAsync()).Data!.Items, m => m.UserId == user.User.Id);
            Assert.Contains((await Api(sp).ListOperationLogsAsync("member.leave")).Data!.Items, l => l.UserId == user.User.Id);
            // The owner cannot leave.
            Assert.Equal("组织所有者不能离开组织", await ThrowsStatus(403, () => Api(sp).LeaveOrgAsync()));
        });
    }

    /// <summary>
    /// Checks the two confirmations for clearing data and what the clearing removes and keeps.
    /// </summary>
    [Fact]
    public void Owner_clears_the_business_data_only_after_typing_the_phrase()
    {
        var (sp, _) = Owner();
        var page = MembersPage(sp);
        UiDriver.ShowPage(page, async () =>
        {
            // One warehouse and one part are the two rows the success message later counts: 共删除 2
            // 行.
            await Api(sp).CreateWarehouseAsync(new { Code = "WH-1", Name = "主仓" });
            await Api(sp).CreatePartAsync(new PartCreateRequest("R-001", null, null, null, null));
            await UiDriver.Until(() => Grid(page).Rows.Count == 1);

            UiDriver.Click(UiDriver.Button(page, "清空业务数据"));
            // The first box warns and is answered Yes. Only then does the phrase dialog open.
            Assert.Contains("数据删除后不可恢复", await UiDriver.AnswerMessageBox("Yes"));
            var confirm = await UiDriver.Opened<ConfirmClearDialog>();
            var ok = (Button)confirm.AcceptButton;
            // A near-miss phrase keeps OK disabled. PerformClick on a disabled button raises no
            // Click, so the dialog stays visible.
            UiDriver.Find<TextBox>(confirm, "确认口令").Text = "确认清除";
            Assert.False(ok.Enabled);
            ok.PerformClick();
            Assert.True(confirm.Visible);
            UiDriver.Find<TextBox>(confirm, "确认口令").Text = "确认清空";
            Assert.True(ok.Enabled);
            ok.PerformClick();
            Assert.Equal("业务数据已清空，共删除 2 行记录。", await UiDriver.AnswerMessageBox());

            Assert.Empty((await Api(sp).ListWarehousesAsync(null)).Data!);
            // Logs are kept, the clearing among them; a wrong phrase is refused by the server too.
            var logs = (await Api(sp).ListOperationLogsAsync()).Data!.Items;
            // Logs come newest first. The clearing removed business data but left the log,
            // including its own entry and the owner's registration.
            Assert.Equal(new[] { "admin.clear_data", "parts.create", "warehouse.create", "auth.register" }, logs.Select(l => l.Action));
            Assert.Equal("确认口令不正确", await ThrowsStatus(400, () => Api(sp).ClearDataAsync("确认")));
        });
    }

    [Fact]
    public void An_admin_may_not_clear_data_nor_manage_another_admin()
    {
        // Two admins join so that one can try to manage the other.
        var (sp, _) = Owner();
        var (admin, adminUser) = Joined(sp, "admin");
        // The second admin's container is discarded; only the account is needed as a target.
        var (_, other) = Joined(sp, "admin");
        var page = MembersPage(admin);
        UiDriver.ShowPage(page, async () =>
        {
            // Owner plus two admins.
            await UiDriver.Until(() => Grid(page).Rows.Count == 3);
            UiDriver.Select(Grid(page), "邮箱", other.User.Email);
            UiDriver.Click(UiDriver.Button(page, "修改角色"));
            Assert.Equal("仅组织所有者可以修改其他管理员的角色。", await UiDriver.AnswerMessageBox());
            var otherId = (await Api(admin).ListMembersAsync()).Data!.Items.Single(m => m.UserId == other.User.Id).Id;
            // The server refuses the same role change the page blocked.
            Assert.Equal("仅组织所有者可以更改其他管理员", await ThrowsStatus(403, () => Api(admin).ChangeMemberRoleAsync(otherId, new RoleChangeRequest("engineer"))));
            // An admin may not grant the admin role, even to a new account.
            Assert.Equal("不能分配该角色", await ThrowsStatus(403, () => Api(admin).AddMemberAsync(new AddMemberRequest(TestClient.NewEmail(), "admin"))));

            // The page offers clearing to admins; the server keeps it for the owner.
            UiDriver.Click(UiDriver.Button(page, "清空业务数据"));
            await UiDriver.AnswerMessageBox("Yes");
            var confirm = await UiDriver.Opened<ConfirmClearDialog>();
            UiDriver.Find<TextBox>(confirm, "确认口令").Text = "确认清空";
            confirm.AcceptButton.PerformClick();
            // The page lets the admin through both confirmations, and the refusal then arrives
            // from the server with the 清空失败 prefix.
            Assert.Equal("清空失败：仅组织所有者可清空业务数据", await UiDriver.AnswerMessageBox());
        });
    }

    /// <summary>
    /// Follows one invitation from creation through copying to revocation, with the server's checks
    /// on each state.
    /// </summary>
    [Fact]
    public void Invitation_is_created_copied_and_revoked()
    {
        var (sp, _) = Owner();
        var page = MembersPage(sp);
        var email = TestClient.NewEmail();
        UiDriver.ShowPage(page, async () =>
        {
            // Tab 1 holds the invitation controls and grid.
            UiDriver.All(page).OfType<TabControl>().Single().SelectedIndex = 1;
            UiDriver.All(page).OfType<TextBox>().Single(t => t.PlaceholderText == "被邀请人邮箱").Text = email;
            UiDriver.Click(UiDriver.Button(page, "创建邀请"));
            var created = await UiDriver.Opened<InvitationCreatedDialog>();
            var token = UiDriver.Find<TextBox>(created, "邀请码").Text;
            // The invitation code is 32 uppercase hex digits.
            Assert.Matches("^[0-9A-F]{32}$", token);
            var info = UiDriver.All(created).OfType<Label>().Single(l => l.Text.StartsWith("邀请对象")).Text;
            Assert.Contains(email, info);
            Assert.Contains("角色：工程师", info);
            // The stated expiry is seven days after the local date.
            Assert.Contains("有效期至：" + DateTime.Now.AddDays(7).ToString("yyyy-MM-dd"), info);
            Assert.Contains("邀请邮件未发送", info);
            UiDriver.Click(UiDriver.Button(created, "复制邀请码"));
            // Reading Mono's X clipboard back from this process can block: the message is the check.
            Assert.Equal("邀请码已复制到剪贴板", await UiDriver.AnswerMessageBox());
            // Closing the created dialog returns to the page, whose invitations grid then lists
            // the new entry.
            UiDriver.Button(created, "关闭").PerformClick();

            // Index 1 picks the invitations grid, the second DataGridView on the page.
            var grid = Grid(page, 1);
            await UiDriver.Until(() => Cell(grid, email, "状态") == "待接受");
            UiDriver.Select(grid, "邮箱", email);
            UiDriver.Click(UiDriver.Button(page, "复制邀请码"));
            Assert.Equal("邀请码已复制到剪贴板", await UiDriver.AnswerMessageBox());
            // A second pending invitation for the same email is refused with 409.
            Assert.Equal("该邮箱已有待接受的邀请", await ThrowsStatus(409, () => Api(sp).CreateInvitationAsync(new InvitationCreateRequest(email, "engineer"))));

            UiDriver.Click(UiDriver.Button(page, "撤销邀请"));
            Assert.Contains(email, await UiDriver.AnswerMessageBox("OK"));
            await UiDriver.Until(() => Cell(grid, email, "状态") == "已撤销");
            UiDriver.Select(grid, "邮箱", email);
            // Revoke is disabled for an invitation that is no longer pending.
            Assert.False(UiDriver.Button(page, "撤销邀请").Enabled);
            Assert.Empty((await Api(sp).ListInvitationsAsync("pending")).Data!.Items);
            // The organisation is fresh, so this one invitation is the only one in the unfiltered
            // list.
            var id = (await Api(sp).ListInvitationsAsync(null)).Data!.Items.Single().Id;
            Assert.Equal("只能撤销待接受的邀请", await ThrowsStatus(400, () => Api(sp).RevokeInvitationAsync(id)));
            var actions = (await Api(sp).ListLogActionsAsync()).Data!.Items;
            Assert.Contains("invitation.create", actions);
            Assert.Contains("invitation.revoke", actions);
        });
    }

    /// <summary>
    /// Narrows the log list step by step with each filter, then opens one record in the detail
    /// dialog.
    /// </summary>
    [Fact]
    public void Logs_are_searched_by_action_resource_keyword_and_date_and_a_record_opens_in_full()
    {
        var (sp, _) = Owner();
        // Joining adds a member.add entry. Together with the owner's registration and two
        // warehouse creations, that gives the four rows awaited below.
        Joined(sp, "warehouse");
        var wh = Task.Run(async () =>
        {
            await Api(sp).CreateWarehouseAsync(new { Code = "WH-8", Name = "南仓" });
            return (await Api(sp).CreateWarehouseAsync(new { Code = "WH-9", Name = "北仓" })).Data!;
        }).GetAwaiter().GetResult();
        var page = new OperationLogsPage(sp.GetRequiredService<ApiClient>(), sp.GetRequiredService<UserSession>());
        UiDriver.ShowPage(page, async () =>
        {
            var grid = Grid(page);
            var combos = UiDriver.All(page).OfType<ComboBox>().ToList();
            // The two filter combos are told apart by their first item, 全部动作 or 全部对象.
            var (actionCombo, resourceCombo) = (combos.Single(c => c.Items[0] is "全部动作"), combos.Single(c => c.Items[0] is "全部对象"));
            await UiDriver.Until(() => grid.Rows.Count == 4);
            // Each step below changes the row count, so waiting for it waits for that search.
            // The server's own action names join the page's.
            actionCombo.SelectedItem = actionCombo.Items.Cast<object>().Single(i => i.ToString() == "member.add");
            // Only the join matches member.add.
            await UiDriver.Until(() => grid.Rows.Count == 1);
            resourceCombo.SelectedItem = resourceCombo.Items.Cast<object>().Single(i => i.ToString() == "仓库");
            // The member.add action combined with the 仓库 resource matches nothing.
            await UiDriver.Until(() => grid.Rows.Count == 0);
            actionCombo.SelectedItem = actionCombo.Items.Cast<object>().Single(i => i.ToString() == "新增仓库");
            // 新增仓库 with 仓库 matches both warehouse creations.
            await UiDriver.Until(() => grid.Rows.Count == 2);
            // The keyword is the second warehouse's id, leaving its creation as the single match.
            UiDriver.All(page).OfType<TextBox>().Single(t => t.PlaceholderText == "备注 / 对象编号").Text = wh.Id.ToString();
            UiDriver.Button(page, "查询").PerformClick();
            await UiDriver.Until(() => grid.Rows.Count == 1);

            var pickers = UiDriver.All(page).OfType<DateTimePicker>().ToList();
            // Setting the second picker to yesterday empties the list, so it bounds the end date.
            // The first, set to today, keeps the row, so it bounds the start. Checked switches
            // each bound on or off.
            pickers[1].Value = DateTime.Today.AddDays(-1);
            pickers[1].Checked = true;
            UiDriver.Button(page, "查询").PerformClick();
            await UiDriver.Until(() => grid.Rows.Count == 0);
            pickers[1].Checked = false;
            pickers[0].Value = DateTime.Today;
            pickers[0].Checked = true;
            UiDriver.Button(page, "查询").PerformClick();
            await UiDriver.Until(() => grid.Rows.Count == 1);

            UiDriver.Select(grid, "对象编号", wh.Id.ToString());
            UiDriver.Click(UiDriver.Button(page, "详情"));
            var detail = await UiDriver.Opened<LogDetailDialog>();
            Assert.Equal("新增仓库（warehouse.create）", UiDriver.Find<TextBox>(detail, "动作").Text);
            Assert.Equal("仓库 #" + wh.Id, UiDriver.Find<TextBox>(detail, "对象").Text);
            // A creation has no previous state, which the dialog shows as （无）.
            Assert.Equal("（无）", UiDriver.Find<TextBox>(detail, "变更前").Text);
            Assert.Contains("\"name\": \"北仓\"", UiDriver.Find<TextBox>(detail, "变更后").Text);
            detail.Close();
        });
    }

    [Fact]
    public async Task Logs_come_newest_first_in_pages_with_the_total()
    {
        // Five creations plus the owner's registration make the six log rows counted below.
        var (sp, _) = Owner();
        for (var i = 1; i <= 5; i++)
            await Api(sp).CreateWarehouseAsync(new { Code = "W" + i, Name = "仓" + i });
        var second = (await Api(sp).ListOperationLogsAsync(page: 2, pageSize: 2)).Data!;
        // The owner's registration is logged too.
        Assert.Equal(6, second.Total);
        // Newest first, page 1 of size 2 holds W5 and W4, so page 2 holds W3 and W2.
        Assert.Equal(new[] { "W3", "W2" }, second.Items.Select(l => l.AfterJson!.Value.GetProperty("code").GetString()));
        // The keyword 测试用户 matches all six rows of this owner, while 别人 matches none.
        Assert.Equal(6, (await Api(sp).ListOperationLogsAsync(keyword: "测试用户")).Data!.Total);
        Assert.Equal(0, (await Api(sp).ListOperationLogsAsync(keyword: "别人")).Data!.Total);
    }

    [Fact]
    public async Task Changes_the_page_names_are_logged_under_its_action_and_resource_names()
    {
        var (sp, owner) = Owner();
        var api = Api(sp);
        var wh = (await api.CreateWarehouseAsync(new { Code = "W1", Name = "主仓" })).Data!;
        var part = (await api.CreatePartAsync(new PartCreateRequest("R-001", null, null, null, null))).Data!;
        var bom = (await api.CreateBomAsync(new { ProductName = "主板", ProductPn = "PCB-1", CategoryCode = "PCBA" })).Data!;
        await api.AddBomItemAsync(bom.Id, new BomItemCreateRequest(null, part.Id, null, 2, "R1,R2"));
        await api.InboundAsync(new InboundRequest(part.Id, wh.Id, "B1", 2.5, null, null, null, null));
        // Signing in again adds an auth.login entry at the head of the list.
        await api.LoginAsync(new LoginRequest(owner.User.Email, "secret123"));
        var logs = (await api.ListOperationLogsAsync()).Data!.Items;
        Assert.Equal(new[] { "auth.login", "inventory.in", "bom_item.create", "boms.create", "parts.create", "warehouse.create", "auth.register" },
            logs.Select(l => l.Action));
        // The page shows each by its label, not by the raw key.
        Assert.Equal(new[] { "登录", "入库", "新增 BOM 物料", "新增 BOM", "新增器件", "新增仓库", "注册" }, logs.Select(l => OperationLogsPage.ActionLabel(l.Action)));
        // Both auth entries map to the one resource label 认证.
        Assert.Equal(new[] { "认证", "库存", "BOM 物料", "BOM", "器件", "仓库", "认证" }, logs.Select(l => OperationLogsPage.ResourceLabel(l.ResourceType)));
    }
}
