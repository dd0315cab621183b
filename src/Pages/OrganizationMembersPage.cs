/*
 * Shows the current organization's members and join invitations in two tabs, and sends member and
 * invitation changes to the server through the API client. Each load replaces the cached list
 * (_members or _invitations), projects it into display rows and binds them to a grid. The
 * selection is mapped back to a DTO through the grid's ID column. The action buttons check the
 * session's role on the client, call the API and then reload the affected list. The Load event
 * fetches members first and invitations second, and HandleCreated re-renders a grid whose data
 * arrived before its window handle existed.
 */
using BOMInventoryClient.Documents;
using BOMInventoryClient.Dialogs;
using BOMInventoryClient.Services;
using BOMInventoryClient.Session;
using BOMInventoryClient.Ui;
using Serilog;

namespace BOMInventoryClient.Pages;

/// <summary>
/// 组织成员管理页面。显示当前组织的成员列表，管理员可以添加、移除成员
/// 和修改角色；非管理员成员可申请「离开组织」。
/// </summary>
public sealed class OrganizationMembersPage : UserControl
{
    /// <summary>
    /// Every server call on this page goes through _api.Api; the page holds no other network state.
    /// </summary>
    private readonly ApiClient _api;
    /// <summary>
    /// Read on every role check (CurrentOrgRole) and self check (UserId), so those checks follow
    /// the session's current values rather than a snapshot; it is also handed to document creation
    /// for print and export.
    /// </summary>
    private readonly UserSession _session;

    /// <summary>
    /// Bound to projected anonymous rows, not to the DTOs; its "ID" column is the only link back to
    /// an entry in _members.
    /// </summary>
    private readonly DataGridView _memberGrid;
    private readonly PrimaryButton _addBtn;
    private readonly SecondaryButton _roleBtn;
    private readonly SecondaryButton _permBtn;
    private readonly DangerButton _removeBtn;
    private readonly DangerButton _clearBtn;
    private readonly SecondaryButton _leaveBtn;
    private readonly SecondaryButton _refreshBtn;
    /// <summary>
    /// The last successfully loaded member list, replaced as a whole on each load and reset to
    /// empty on an error response; CurrentMember and the export record count both read it.
    /// </summary>
    private List<MemberDto> _members = new();

    private readonly TextBox _inviteEmailBox;
    private readonly ComboBox _inviteRoleCombo;
    private readonly PrimaryButton _createInviteBtn;
    private readonly DataGridView _inviteGrid;
    private readonly SecondaryButton _copyTokenBtn;
    private readonly DangerButton _revokeBtn;
    private readonly SecondaryButton _refreshInviteBtn;
    /// <summary>
    /// Invitation counterpart of _members, filled only for managers; it keeps the full token that
    /// the grid shows truncated.
    /// </summary>
    private List<InvitationDto> _invitations = new();

    /// <summary>组织角色码 → 中文显示（与服务端保持一致：内部码为英文，展示中文）。</summary>
    public static readonly Dictionary<string, string> RoleNames = new()
    {
        ["owner"] = "所有者",
        ["admin"] = "管理员",
        ["purchaser"] = "采购员",
        ["warehouse"] = "仓管员",
        ["engineer"] = "工程师",
    };

    /// <summary>邀请状态码 → 中文显示。</summary>
    public static readonly Dictionary<string, string> InviteStatusNames = new()
    {
        ["pending"] = "待接受",
        ["accepted"] = "已接受",
        ["rejected"] = "已撤销",
        ["expired"] = "已过期",
    };

    /// <summary>
    /// Unknown codes fall through unchanged, so a role the table lacks appears in the grid as its
    /// raw internal code rather than blank.
    /// </summary>
    public static string RoleLabel(string role) =>
        RoleNames.TryGetValue(role, out var name) ? name : role;

    /// <summary>
    /// Same fallback as RoleLabel: a status code missing from InviteStatusNames is displayed as the
    /// code itself.
    /// </summary>
    public static string InviteStatusLabel(string status) =>
        InviteStatusNames.TryGetValue(status, out var name) ? name : status;

    /// <summary>
    /// Re-evaluated on each access; any role other than the two listed, including null, counts as
    /// not a manager.
    /// </summary>
    private bool IsManager => _session.CurrentOrgRole is "owner" or "admin";
    private bool IsOwner => _session.CurrentOrgRole == "owner";

    /// <summary>
    /// Builds the whole layout first, then applies role-based enabling, then wires events; no data
    /// is fetched here, only in the Load handler at the end.
    /// </summary>
    public OrganizationMembersPage(ApiClient api, UserSession session)
    {
        _api = api;
        _session = session;
        Dock = DockStyle.Fill;
        BackColor = UiTheme.BgApp;

        // Four rows: 42 px title, 12 px gap, and a 34 px row plus a fill row that the tab control
        // later spans together.
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(24, 20, 24, 16),
            ColumnCount = 1,
            RowCount = 4,
        };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 12));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var titleLabel = new Label
        {
            Text = "组织成员",
            Font = UiTheme.FontHeading,
            ForeColor = UiTheme.TextPrimary,
            Dock = DockStyle.Left,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoSize = false,
            Width = 140,
        };
        var titleRow = new Panel { Dock = DockStyle.Fill };
        var subLabel = new Label
        {
            Text = "管理团队成员、角色与加入邀请",
            Font = UiTheme.FontBody,
            ForeColor = UiTheme.TextSecondary,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
        };
        // subLabel is added before titleLabel, so the later-added titleLabel docks first and takes
        // its 140 px on the left, and the Fill label gets the remaining width.
        titleRow.Controls.Add(subLabel);
        titleRow.Controls.Add(titleLabel);

        // 清空业务数据（仅 owner/admin）。只管业务表，不删组织/用户/成员。
        _clearBtn = new DangerButton
        {
            Text = "清空业务数据", Icon = AppIcon.None, Width = 116, Height = 30,
            Anchor = AnchorStyles.Right,
            Visible = false, // 真正可见性在 Load 时按角色决定（需要 IsManager）
        };
        // _clearBtn is not docked; it is positioned by hand on resize and brought to the front so
        // the fill-docked subtitle does not cover it.
        titleRow.Controls.Add(_clearBtn);
        _clearBtn.BringToFront();
        // Keeps the button 4 px from the right edge and 6 px from the top: a 900 px wide row puts
        // it at x = 900 - 4 - 116 = 780.
        titleRow.Resize += (_, _) => _clearBtn.Location = new(titleRow.Width - 4 - _clearBtn.Width, 6);
        _clearBtn.Click += OnClearDataClick;

        root.Controls.Add(titleRow, 0, 0);
        var spacer = new Panel();
        // Empty panel that occupies the 12 px gap row.
        root.Controls.Add(spacer, 0, 1);

        // 主内容区：Tab 切换成员管理 / 邀请管理
        var tabs = new TabControl
        {
            Dock = DockStyle.Fill,
            Font = UiTheme.FontBody,
            Appearance = TabAppearance.Normal,
            // 左右各 14、上下各 6，让选项卡呼吸开，不挤在边上
            Padding = new Point(14, 6),
        };
        var memberTab = new TabPage("成员管理");
        var inviteTab = new TabPage("邀请管理");
        memberTab.BackColor = UiTheme.BgApp;
        inviteTab.BackColor = UiTheme.BgApp;
        tabs.TabPages.Add(memberTab);
        tabs.TabPages.Add(inviteTab);

        // ---- 成员管理 Tab ----
        var memberLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = UiTheme.BgApp,
        };
        memberLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        memberLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var memberBar = new Panel { Dock = DockStyle.Fill };
        _addBtn = new PrimaryButton
        {
            Text = "添加成员", Icon = AppIcon.Plus,
            Width = 104, Height = 32, Location = new(0, 7),
        };
        _roleBtn = new SecondaryButton
        {
            Text = "修改角色", Icon = AppIcon.Edit,
            Width = 104, Height = 32, Location = new(112, 7), Enabled = false,
        };
        _removeBtn = new DangerButton
        {
            Text = "移除成员", Icon = AppIcon.Delete,
            Width = 104, Height = 32, Location = new(224, 7), Enabled = false,
        };
        _permBtn = new SecondaryButton
        {
            Text = "功能授权", Icon = AppIcon.None,
            Width = 104, Height = 32, Location = new(336, 7), Enabled = false,
        };
        _leaveBtn = new SecondaryButton
        {
            Text = "离开组织", Width = 104, Height = 32, Anchor = AnchorStyles.Right,
        };
        _refreshBtn = new SecondaryButton
        {
            Text = "刷新", Icon = AppIcon.Refresh, Width = 84, Height = 32, Anchor = AnchorStyles.Right,
        };
        // BuildMembersDoc is passed as a delegate, and it returns null when the grid has no rows.
        var (printBtnMem, exportBtnMem) = BOMInventoryClient.Documents.DocumentActions.CreateButtons(BuildMembersDoc);
        printBtnMem.Height = exportBtnMem.Height = 32;
        printBtnMem.Anchor = exportBtnMem.Anchor = AnchorStyles.Right;
        // Right-hand buttons are placed relative to the bar width on every resize: at 900 px,
        // refresh sits at 800, leave at 696, export at 580 and print at 464. The left buttons stay
        // fixed at x = 0, 112, 224 and 336.
        memberBar.Resize += (_, _) =>
        {
            _refreshBtn.Location = new(memberBar.Width - 100, 7);
            _leaveBtn.Location = new(memberBar.Width - 204, 7);
            exportBtnMem.Location = new(memberBar.Width - 320, 7);
            printBtnMem.Location = new(memberBar.Width - 436, 7);
        };
        memberBar.Controls.Add(_addBtn);
        memberBar.Controls.Add(_roleBtn);
        memberBar.Controls.Add(_removeBtn);
        memberBar.Controls.Add(_permBtn);
        memberBar.Controls.Add(printBtnMem);
        memberBar.Controls.Add(exportBtnMem);
        memberBar.Controls.Add(_leaveBtn);
        memberBar.Controls.Add(_refreshBtn);
        memberLayout.Controls.Add(memberBar, 0, 0);

        var memberTableCard = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.BgCard };
        _memberGrid = new DataGridView { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None };
        UiTheme.StyleDataGridView(_memberGrid);
        GridHelper.EnableSequenceAndSorting(_memberGrid, "ID"); // + 序 / ↑↓ 排序 / 列宽持久化
        GridColumnsPersistence.Attach(_memberGrid, "orgmembers");
        // RenderMembers returns early while the grid has no handle, so data loaded before that
        // point is drawn here once the handle exists.
        _memberGrid.HandleCreated += (_, _) => RenderMembers();
        memberTableCard.Controls.Add(_memberGrid);
        memberLayout.Controls.Add(memberTableCard, 0, 1);
        memberTab.Controls.Add(memberLayout);

        // ---- 邀请管理 Tab ----
        var inviteLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = UiTheme.BgApp,
        };
        inviteLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        inviteLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
        inviteLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var createRow = new Panel { Dock = DockStyle.Fill };
        var emailLabel = new Label
        {
            Text = "邮箱", Font = UiTheme.FontSmall, ForeColor = UiTheme.TextSecondary,
            Location = new(0, 13), AutoSize = true,
        };
        _inviteEmailBox = new TextBox
        {
            Font = UiTheme.FontInput,
            BorderStyle = BorderStyle.FixedSingle,
            Width = 220, Height = 30, Location = new(40, 8),
            PlaceholderText = "被邀请人邮箱",
        };
        var roleLabel = new Label
        {
            Text = "角色", Font = UiTheme.FontSmall, ForeColor = UiTheme.TextSecondary,
            Location = new(272, 13), AutoSize = true,
        };
        _inviteRoleCombo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat,
            Font = UiTheme.FontInput,
            Width = 110, Height = 30, Location = new(312, 8),
        };
        // AssignableRoles gives four roles to an owner and three to anyone else; the list is never
        // empty, so the index set below is always valid, and in both cases the last item is
        // "engineer".
        foreach (var role in AssignableRoles())
            _inviteRoleCombo.Items.Add(new RoleItem(RoleLabel(role), role));
        _inviteRoleCombo.SelectedIndex = _inviteRoleCombo.Items.Count - 1; // 默认选最后一项
        _createInviteBtn = new PrimaryButton
        {
            Text = "创建邀请", Icon = AppIcon.Plus,
            Width = 110, Height = 32, Location = new(434, 7),
        };
        createRow.Controls.Add(emailLabel);
        createRow.Controls.Add(_inviteEmailBox);
        createRow.Controls.Add(roleLabel);
        createRow.Controls.Add(_inviteRoleCombo);
        createRow.Controls.Add(_createInviteBtn);
        inviteLayout.Controls.Add(createRow, 0, 0);

        var inviteTip = new Label
        {
            Text = "提示：创建后请将“邀请码”线下发送给对方（如微信/短信）。对方注册时填写邀请码即可直接加入本组织；已有账号可通过【账户 → 加入组织】输入邀请码加入。邀请码 7 天内有效。",
            Font = UiTheme.FontSmall,
            ForeColor = UiTheme.TextSecondary,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
        };
        inviteLayout.Controls.Add(inviteTip, 0, 1);

        // Built the same way as the member grid but persisted under its own key, "orginvites".
        _inviteGrid = new DataGridView { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None };
        UiTheme.StyleDataGridView(_inviteGrid);
        GridHelper.EnableSequenceAndSorting(_inviteGrid, "ID"); // + 序 / ↑↓ 排序 / 列宽持久化
        GridColumnsPersistence.Attach(_inviteGrid, "orginvites");
        // Same deferred render as the member grid: invitations fetched before the handle exists
        // are drawn here.
        _inviteGrid.HandleCreated += (_, _) => RenderInvitations();

        var inviteButtonBar = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.BgCard };
        _copyTokenBtn = new SecondaryButton
        {
            Text = "复制邀请码", Width = 120, Height = 30, Location = new(8, 7), Enabled = false,
        };
        _revokeBtn = new DangerButton
        {
            Text = "撤销邀请", Icon = AppIcon.Delete,
            Width = 104, Height = 30, Anchor = AnchorStyles.Right, Enabled = false,
        };
        _refreshInviteBtn = new SecondaryButton
        {
            Text = "刷新", Icon = AppIcon.Refresh,
            Width = 84, Height = 30, Anchor = AnchorStyles.Right,
        };
        var (printBtnInv, exportBtnInv) = BOMInventoryClient.Documents.DocumentActions.CreateButtons(BuildInvitesDoc);
        printBtnInv.Height = exportBtnInv.Height = 30;
        printBtnInv.Anchor = exportBtnInv.Anchor = AnchorStyles.Right;
        // Same right-edge placement as the member bar, but refresh sits 104 px from the edge: at
        // 900 px, refresh is at 796, revoke at 696, export at 580 and print at 464.
        inviteButtonBar.Resize += (_, _) =>
        {
            _refreshInviteBtn.Location = new(inviteButtonBar.Width - 104, 7);
            _revokeBtn.Location = new(inviteButtonBar.Width - 204, 7);
            exportBtnInv.Location = new(inviteButtonBar.Width - 320, 7);
            printBtnInv.Location = new(inviteButtonBar.Width - 436, 7);
        };
        inviteButtonBar.Controls.Add(_copyTokenBtn);
        inviteButtonBar.Controls.Add(printBtnInv);
        inviteButtonBar.Controls.Add(exportBtnInv);
        inviteButtonBar.Controls.Add(_revokeBtn);
        inviteButtonBar.Controls.Add(_refreshInviteBtn);

        var inviteGridCard = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.BgCard };
        // 表格、按钮栏用 TableLayout 拆分：表格占满剩余高度，按钮栏固定高度。
        var inviteStack = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2,
        };
        inviteStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // 表格可见区
        inviteStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));  // 按钮栏
        inviteStack.Controls.Add(_inviteGrid, 0, 0);
        inviteStack.Controls.Add(inviteButtonBar, 0, 1);
        inviteGridCard.Controls.Add(inviteStack);

        inviteLayout.Controls.Add(inviteGridCard, 0, 2);
        inviteTab.Controls.Add(inviteLayout);

        // The tab control starts in row 2 and spans rows 2 and 3, so it gets the 34 px row plus
        // all of the remaining height.
        root.Controls.Add(tabs, 0, 2);
        root.SetRowSpan(tabs, 2);
        Controls.Add(root);

        // Only the initial state is set here. UpdateMemberButtons and UpdateInviteButtons also
        // require IsManager, so selection changes cannot re-enable these buttons, and each handler
        // rechecks the role as well.
        if (!IsManager)
        {
            _addBtn.Enabled = false;
            _roleBtn.Enabled = false;
            _removeBtn.Enabled = false;
            _permBtn.Enabled = false;
            _inviteEmailBox.Enabled = false;
            _inviteRoleCombo.Enabled = false;
            _createInviteBtn.Enabled = false;
            _revokeBtn.Enabled = false;
        }

        // An owner cannot leave; OnLeave also returns early for an owner, so hiding the button is
        // not the only guard.
        if (IsOwner)
        {
            _leaveBtn.Visible = false;
        }

        // These lambdas discard the returned tasks; each async method catches its own exceptions
        // and reports them with a message box.
        _refreshBtn.Click += (_, _) => LoadMembersAsync();
        _addBtn.Click += (_, _) => OnAddMember();
        _roleBtn.Click += (_, _) => OnChangeRole();
        _permBtn.Click += (_, _) => OnPermissions();
        _removeBtn.Click += (_, _) => OnRemove();
        _leaveBtn.Click += (_, _) => OnLeave();
        _memberGrid.SelectionChanged += (_, _) => UpdateMemberButtons();
        // For non-managers, double-clicking a member does nothing.
        _memberGrid.CellDoubleClick += (_, _) => { if (IsManager) OnChangeRole(); };

        _refreshInviteBtn.Click += (_, _) => LoadInvitationsAsync();
        _createInviteBtn.Click += (_, _) => OnCreateInvitation();
        _copyTokenBtn.Click += (_, _) => CopyCurrentToken();
        _revokeBtn.Click += (_, _) => OnRevoke();
        _inviteGrid.SelectionChanged += (_, _) => UpdateInviteButtons();
        // Double-click copies the token of the current invitation; for non-managers the invitation
        // list is never loaded, so there is nothing to click.
        _inviteGrid.CellDoubleClick += (_, _) => CopyCurrentToken();

        // The clear button's visibility is set here from the current role. Members are awaited
        // before invitations, so the two loads run one after the other rather than at the same
        // time.
        Load += async (_, _) =>
        {
            _clearBtn.Visible = IsManager;
            await LoadMembersAsync();
            await LoadInvitationsAsync();
        };
    }

    /// <summary>
    /// 当前操作者可指派的角色列表（按内部码）。
    /// owner：可设置为所有角色；admin：不能设置其他管理员角色（只有 owner 能）。
    /// </summary>
    private string[] AssignableRoles()
    {
        // "owner" is never in this list, so no dialog on this page can make anyone an owner; only
        // the owner may assign "admin".
        var roles = new List<string> { "admin", "purchaser", "warehouse", "engineer" };
        if (!IsOwner)
        {
            roles.Remove("admin");
        }
        return roles.ToArray();
    }

    /// <summary>
    /// On an error response it shows the server message, empties the list and still renders, which
    /// clears the grid. On an exception it logs and reports, keeps the previous _members and leaves
    /// the grid unchanged. The wait cursor is reset in every case.
    /// </summary>
    private async Task LoadMembersAsync()
    {
        Cursor = Cursors.WaitCursor;
        try
        {
            var resp = await _api.Api.ListMembersAsync();
            if (resp is null || resp.Code != 0 || resp.Data?.Items is null)
            {
                MessageBox.Show(resp?.Msg ?? "服务端响应异常，请稍后重试", "加载失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                _members = new();
            }
            else
            {
                _members = resp.Data.Items.ToList();
            }

            RenderMembers();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "加载组织成员列表失败");
            MessageBox.Show("加载失败：" + ApiErrors.Friendly(ex), "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    private void RenderMembers()
    {
        // Before the handle exists the call is skipped; the HandleCreated handler renders later.
        if (!_memberGrid.IsHandleCreated)
            return;

        // Unbinds first so the old rows are released before the columns are cleared or rebound.
        _memberGrid.DataSource = null;

        // An empty list leaves the grid with no columns at all rather than bare headers, so
        // BuildMembersDoc sees zero rows.
        if (_members.Count == 0)
        {
            _memberGrid.Columns.Clear();
            return;
        }

        // Property names of the anonymous type become the column headers that
        // ApplyMemberColumnLayout looks up. A null Username shows as "(ID:<user id>)", an empty
        // display name as "-", and a missing last login as "从未登录". Times are converted to local
        // time and cut to the minute.
        var rows = _members
            .Select(m => new
            {
                ID = m.Id,
                用户名 = m.Username ?? $"(ID:{m.UserId})",
                显示名 = string.IsNullOrEmpty(m.DisplayName) ? "-" : m.DisplayName,
                邮箱 = m.Email ?? "-",
                角色 = RoleLabel(m.Role),
                状态 = m.IsActive ? "正常" : "已停用",
                最近登录 = m.LastLoginAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "从未登录",
                加入时间 = m.JoinedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
            })
            .ToList();
        // After binding, the saved-column helper gets ApplyMemberColumnLayout under the same
        // "orgmembers" key that Attach used.
        GridHelper.BindSortable(_memberGrid, rows);
        GridColumnsPersistence.Apply(_memberGrid, "orgmembers", ApplyMemberColumnLayout);
    }

    /// <summary>成员表打印/导出文档。</summary>
    private BOMInventoryClient.Documents.TableDocument? BuildMembersDoc()
    {
        // Checks the grid, not _members, so the export matches exactly what is displayed; an empty
        // list leaves zero rows here.
        if (_memberGrid.Rows.Count == 0)
        {
            MessageBox.Show("当前没有可导出/打印的成员数据", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }
        var doc = BOMInventoryClient.Documents.DocumentActions.Create("组织成员", _session);
        // Company name is inserted as the first meta entry and the record count appended last;
        // after a render, the count equals the number of grid rows.
        doc.Meta.Insert(0, new BOMInventoryClient.Documents.DocMeta("公司名称", doc.CompanyName));
        doc.Meta.Add(new BOMInventoryClient.Documents.DocMeta("记录数", _members.Count.ToString()));
        // 行序以当前显示为准，列结构与界面显示一致。
        return BOMInventoryClient.Documents.GridDocumentFactory.FromGrid(_memberGrid, doc);
    }

    /// <summary>
    /// Each Contains guard is needed because the columns only exist after a non-empty render;
    /// widths are in pixels.
    /// </summary>
    private void ApplyMemberColumnLayout()
    {
        if (_memberGrid.Columns.Contains("用户名")) _memberGrid.Columns["用户名"].Width = 130;
        if (_memberGrid.Columns.Contains("显示名")) _memberGrid.Columns["显示名"].Width = 120;
        if (_memberGrid.Columns.Contains("邮箱")) _memberGrid.Columns["邮箱"].Width = 200;
        if (_memberGrid.Columns.Contains("角色")) _memberGrid.Columns["角色"].Width = 90;
        if (_memberGrid.Columns.Contains("状态")) _memberGrid.Columns["状态"].Width = 80;
        if (_memberGrid.Columns.Contains("最近登录")) _memberGrid.Columns["最近登录"].Width = 150;
        // 加入时间放在最右端，并自动填充剩余宽度
        if (_memberGrid.Columns.Contains("加入时间"))
        {
            _memberGrid.Columns["加入时间"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        }
    }

    /// <summary>
    /// The grid can be re-sorted, so the row index does not match the position in _members; the ID
    /// cell is read and matched instead. Returns null when there is no current row or the ID is no
    /// longer in the list.
    /// </summary>
    private MemberDto? CurrentMember
    {
        get
        {
            var row = _memberGrid.CurrentRow;
            if (row is null)
                return null;

            var id = GridHelper.GetRowValue<int>(_memberGrid, row.Index, "ID");

            return _members.FirstOrDefault(m => m.Id == id);
        }
    }

    /// <summary>
    /// All three buttons share the same rule: a manager with a member selected.
    /// </summary>
    private void UpdateMemberButtons()
    {
        var m = CurrentMember;
        _roleBtn.Enabled = IsManager && m is not null;
        _removeBtn.Enabled = IsManager && m is not null;
        _permBtn.Enabled = IsManager && m is not null;
    }

    /// <summary>
    /// The role guard repeats the button's disabled state so that a direct call cannot bypass it.
    /// </summary>
    private void OnAddMember()
    {
        if (!IsManager)
            return;

        using var dlg = new MemberEditDialog(AssignableRoles());
        if (dlg.ShowDialog(ParentForm) != DialogResult.OK)
            return;

        // The account is trimmed; a blank result closes the flow without a message or a request.
        var account = dlg.Account.Trim();
        var role = dlg.Role;
        if (string.IsNullOrEmpty(account))
            return;

        _ = DoAddMemberAsync(account, role);
    }

    /// <summary>设置选中成员的功能授权（仅管理/所有者；不可改所有者，不可改自己）。</summary>
    private void OnPermissions()
    {
        // Checked in the same order as role change and removal: the owner first, then oneself,
        // then an admin targeted by a non-owner.
        var m = CurrentMember;
        if (m is null || !IsManager)
            return;

        if (m.Role == "owner")
        {
            MessageBox.Show("组织所有者天然拥有全部功能权限，无需授权。", "提示",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (m.UserId == _session.UserId)
        {
            MessageBox.Show("不能修改自己的功能授权。", "提示",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // admin 不能修改其他 admin（与角色修改/移除的规则一致，仅所有者可操作）
        if (!IsOwner && m.Role == "admin")
        {
            MessageBox.Show("仅组织所有者可以修改其他管理员的授权。", "权限不足",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The dialog receives the member; its SelectedKeys are read only after OK and sent as the
        // full permission set.
        using var dlg = new MemberPermissionsDialog(m);
        if (dlg.ShowDialog(ParentForm) != DialogResult.OK)
            return;

        _ = DoSetPermissionsAsync(m, dlg.SelectedKeys);
    }

    /// <summary>
    /// A non-zero code shows the server message and stops. On success a notice is shown and the
    /// member list reloaded. Exceptions are reported but, unlike the loaders, not logged.
    /// </summary>
    private async Task DoSetPermissionsAsync(MemberDto m, string[] keys)
    {
        Cursor = Cursors.WaitCursor;
        try
        {
            var resp = await _api.Api.SetMemberPermissionsAsync(m.Id,
                new MemberPermissionsRequest(keys));

            if (resp.Code != 0)
            {
                MessageBox.Show(resp.Msg, "保存失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            MessageBox.Show("功能授权已保存，成员重新打开对应页面后生效。", "完成",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            await LoadMembersAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("保存失败：" + ApiErrors.Friendly(ex), "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>
    /// Same request pattern as the other actions: a wait cursor, an error message on a non-zero
    /// code, and on success a confirmation naming the account and the role label, followed by a
    /// reload.
    /// </summary>
    private async Task DoAddMemberAsync(string account, string role)
    {
        Cursor = Cursors.WaitCursor;
        try
        {
            var resp = await _api.Api.AddMemberAsync(new AddMemberRequest(account, role));
            if (resp.Code != 0)
            {
                MessageBox.Show(resp.Msg, "添加失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            MessageBox.Show("已将 " + account + " 添加为" + RoleLabel(role), "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            await LoadMembersAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("添加失败：" + ApiErrors.Friendly(ex), "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>「清空业务数据」按钮点击：先 MsgBox 二次确认，再弹键入口令对话框，都选「是」才真正删。</summary>
    private void OnClearDataClick(object? sender, EventArgs e)
    {
        // Visibility already depends on IsManager, but the handler still rechecks it.
        if (!IsManager) return;

        // Button2 (No) is the default button, so pressing Enter does not confirm the deletion.
        var res = MessageBox.Show(
            "此操作将永久删除当前组织的全部业务数据，包括：\n\n" +
            "  · 器件库、BOM 及其明细\n" +
            "  · 仓库、库存批次、出入库流水\n" +
            "  · 供应商、采购单、盘点单\n" +
            "  · 反馈与操作日志\n\n" +
            "用户账号与组织成员关系保留。数据删除后不可恢复！\n\n" +
            "是否继续？",
            "清空业务数据",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);
        if (res != DialogResult.Yes) return;

        // Second confirmation; both the Yes answer and this dialog's OK are required before any
        // request.
        using var dlg = new ConfirmClearDialog();
        if (dlg.ShowDialog(ParentForm) != DialogResult.OK) return;

        _ = DoClearDataAsync();
    }

    private async Task DoClearDataAsync()
    {
        Cursor = Cursors.WaitCursor;
        try
        {
            // The request always carries the fixed phrase shown here; nothing from the dialog is
            // read on this line.
            var resp = await _api.Api.ClearDataAsync("确认清空");
            // A null Data is treated as failure because the success message needs Data.Total.
            if (resp.Code != 0 || resp.Data is null)
            {
                MessageBox.Show(resp.Msg ?? "清空失败", "清空失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            MessageBox.Show($"业务数据已清空，共删除 {resp.Data.Total} 行记录。", "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Only members are reloaded; memberships are kept by the clear, so the list should
            // look the same.
            await LoadMembersAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("清空失败：" + ApiErrors.Friendly(ex), "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>
    /// Refuses the owner, oneself, and an admin targeted by a non-owner, each with its own message,
    /// before opening the dialog.
    /// </summary>
    private void OnChangeRole()
    {
        var m = CurrentMember;
        if (m is null || !IsManager)
            return;

        if (m.Role == "owner")
        {
            MessageBox.Show("组织所有者的角色不可修改。\n如需变更，请先将所有者身份转移给其他成员。",
                "无法修改", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (m.UserId == _session.UserId)
        {
            MessageBox.Show("不能修改自己的角色，请由其他管理员操作。", "无法修改", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (!IsOwner && m.Role == "admin")
        {
            MessageBox.Show("仅组织所有者可以修改其他管理员的角色。", "权限不足", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Passing the member lets the dialog start from that member's data; its role choices are
        // limited by AssignableRoles, so an admin can pick only non-admin roles.
        using var dlg = new MemberEditDialog(AssignableRoles(), m);
        if (dlg.ShowDialog(ParentForm) != DialogResult.OK)
            return;

        _ = DoChangeRoleAsync(m, dlg.Role);
    }

    private async Task DoChangeRoleAsync(MemberDto m, string role)
    {
        Cursor = Cursors.WaitCursor;
        try
        {
            // The request is keyed by the membership Id, not UserId, and the same holds for
            // permissions and removal.
            var resp = await _api.Api.ChangeMemberRoleAsync(m.Id, new RoleChangeRequest(role));
            if (resp.Code != 0)
            {
                MessageBox.Show(resp.Msg, "修改失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            await LoadMembersAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("修改失败：" + ApiErrors.Friendly(ex), "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>
    /// Same three guards as OnChangeRole, with removal-specific messages; the message for oneself
    /// points to the Leave button.
    /// </summary>
    private void OnRemove()
    {
        var m = CurrentMember;
        if (m is null || !IsManager)
            return;

        if (m.Role == "owner")
        {
            MessageBox.Show("组织所有者不能被移除。\n如需退出，请先将所有者身份转移给其他成员。", "无法移除", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (m.UserId == _session.UserId)
        {
            MessageBox.Show("不能移除自己。如需退出当前组织，请点击工具栏上的「离开组织」按钮。", "无法移除", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (!IsOwner && m.Role == "admin")
        {
            MessageBox.Show("仅组织所有者可以移除其他管理员。", "权限不足", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The label falls back DisplayName → Username → Email using ??, so a null DisplayName
        // falls through but an empty string does not.
        if (MessageBox.Show("确定将成员「" + (m.DisplayName ?? m.Username ?? m.Email) + "」移出组织吗？\n移除后该账号将无法再访问本组织数据。",
                "移除成员", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
            return;

        _ = DoRemoveAsync(m);
    }

    private async Task DoRemoveAsync(MemberDto m)
    {
        Cursor = Cursors.WaitCursor;
        try
        {
            // On success the list is simply reloaded; no success message is shown, unlike add and
            // clear.
            var resp = await _api.Api.RemoveMemberAsync(m.Id);
            if (resp.Code != 0)
            {
                MessageBox.Show(resp.Msg, "移除失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            await LoadMembersAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("移除失败：" + ApiErrors.Friendly(ex), "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>
    /// Owners return immediately, even though their Leave button is already hidden.
    /// </summary>
    private void OnLeave()
    {
        if (IsOwner)
            return;

        if (MessageBox.Show("确定离开当前组织吗？离开后将无法访问该组织数据。",
                "离开组织", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
            return;

        _ = DoLeaveAsync();
    }

    private async Task DoLeaveAsync()
    {
        Cursor = Cursors.WaitCursor;
        try
        {
            var resp = await _api.Api.LeaveOrgAsync();
            if (resp.Code != 0)
            {
                MessageBox.Show(resp.Msg, "操作失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Nothing is reloaded after leaving; the session still holds the old organization, so
            // the message asks the user to log out and back in.
            MessageBox.Show("已离开组织，请注销后重新登录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("操作失败：" + ApiErrors.Friendly(ex), "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    // ======================== 邀请管理 ========================

    /// <summary>加载邀请列表（仅管理员调用此接口才有意义）。</summary>
    private async Task LoadInvitationsAsync()
    {
        // Non-managers return before any request, so _invitations stays empty and the invitation
        // grid never gets columns.
        if (!IsManager)
            return;

        Cursor = Cursors.WaitCursor;
        try
        {
            var resp = await _api.Api.ListInvitationsAsync(null);
            // Same handling as the member loader: an error response empties the list and
            // re-renders, while an exception keeps the old list.
            if (resp is null || resp.Code != 0 || resp.Data?.Items is null)
            {
                MessageBox.Show(resp?.Msg ?? "服务端响应异常，请稍后重试", "加载失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                _invitations = new();
            }
            else
            {
                _invitations = resp.Data.Items.ToList();
            }

            RenderInvitations();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "加载邀请列表失败");
            MessageBox.Show("加载失败：" + ApiErrors.Friendly(ex), "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    private void RenderInvitations()
    {
        if (!_inviteGrid.IsHandleCreated)
            return;

        // 先断开绑定，避免 Clear() 触发选中事件访问已清空的控件
        _inviteGrid.DataSource = null;

        // With no invitations the grid loses its columns, so BuildInvitesDoc sees zero rows and
        // refuses to export.
        if (_invitations.Count == 0)
        {
            _inviteGrid.Columns.Clear();
            return;
        }

        // The token is cut to its first 10 characters plus "…": a 32-character token shows 10
        // characters, and a 6-character one shows all 6 followed by "…". The full token stays in
        // _invitations for copying.
        var rows = _invitations
            .Select(v => new
            {
                ID = v.Id,
                邮箱 = v.Email,
                角色 = RoleLabel(v.Role),
                状态 = InviteStatusLabel(v.Status),
                邀请码 = string.IsNullOrEmpty(v.Token) ? "-" : v.Token[..Math.Min(10, v.Token.Length)] + "…",
                邀请人 = v.InviterName ?? $"(ID:{v.InviterId})",
                创建时间 = v.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                过期时间 = v.ExpiresAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                接受时间 = v.AcceptedAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "-",
            })
            .ToList();
        // Bound and laid out like the member grid, but under the "orginvites" key with its own
        // width callback.
        GridHelper.BindSortable(_inviteGrid, rows);
        GridColumnsPersistence.Apply(_inviteGrid, "orginvites", ApplyInvitationColumnLayout);
    }

    /// <summary>邀请表打印/导出文档。</summary>
    private BOMInventoryClient.Documents.TableDocument? BuildInvitesDoc()
    {
        if (_inviteGrid.Rows.Count == 0)
        {
            MessageBox.Show("当前没有可导出/打印的邀请数据", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }
        var doc = BOMInventoryClient.Documents.DocumentActions.Create("邀请记录", _session);
        doc.Meta.Insert(0, new BOMInventoryClient.Documents.DocMeta("公司名称", doc.CompanyName));
        doc.Meta.Add(new BOMInventoryClient.Documents.DocMeta("记录数", _invitations.Count.ToString()));
        return BOMInventoryClient.Documents.GridDocumentFactory.FromGrid(_inviteGrid, doc);
    }

    /// <summary>
    /// Each Contains guard is needed because the columns exist only after a non-empty render;
    /// "接受时间" fills whatever width is left.
    /// </summary>
    private void ApplyInvitationColumnLayout()
    {
        if (_inviteGrid.Columns.Contains("邮箱")) _inviteGrid.Columns["邮箱"].Width = 180;
        if (_inviteGrid.Columns.Contains("角色")) _inviteGrid.Columns["角色"].Width = 80;
        if (_inviteGrid.Columns.Contains("状态")) _inviteGrid.Columns["状态"].Width = 80;
        if (_inviteGrid.Columns.Contains("邀请码")) _inviteGrid.Columns["邀请码"].Width = 120;
        if (_inviteGrid.Columns.Contains("邀请人")) _inviteGrid.Columns["邀请人"].Width = 100;
        if (_inviteGrid.Columns.Contains("创建时间")) _inviteGrid.Columns["创建时间"].Width = 140;
        if (_inviteGrid.Columns.Contains("过期时间")) _inviteGrid.Columns["过期时间"].Width = 140;
        // 接受时间放在最右端，并自动填充剩余宽度
        if (_inviteGrid.Columns.Contains("接受时间"))
        {
            _inviteGrid.Columns["接受时间"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        }
    }

    /// <summary>
    /// Invitation IDs are read as long, unlike member IDs, which are read as int; the lookup is by
    /// ID for the same sorting reason as CurrentMember.
    /// </summary>
    private InvitationDto? CurrentInvitation
    {
        get
        {
            var row = _inviteGrid.CurrentRow;
            if (row is null)
                return null;

            var id = GridHelper.GetRowValue<long>(_inviteGrid, row.Index, "ID");

            return _invitations.FirstOrDefault(v => v.Id == id);
        }
    }

    /// <summary>
    /// Copy also needs a non-empty token. Both buttons require the "pending" status, so accepted,
    /// revoked or expired rows disable them.
    /// </summary>
    private void UpdateInviteButtons()
    {
        var v = CurrentInvitation;
        _copyTokenBtn.Enabled = IsManager && v is not null && v.Status == "pending" && !string.IsNullOrEmpty(v.Token);
        _revokeBtn.Enabled = IsManager && v is not null && v.Status == "pending";
    }

    /// <summary>
    /// Copies the full token from the DTO, not the truncated cell text.
    /// </summary>
    private void CopyCurrentToken()
    {
        var v = CurrentInvitation;
        if (v is null || string.IsNullOrEmpty(v.Token))
        {
            MessageBox.Show("该邀请没有可复制的邀请码", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Clipboard.SetText throws on an empty string, which the check above rules out.
        Clipboard.SetText(v.Token);
        MessageBox.Show("邀请码已复制到剪贴板", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Falls back to "engineer" if no combo item is selected. The create button is disabled for the
    /// whole request and re-enabled in finally, whether it succeeds or fails.
    /// </summary>
    private async Task OnCreateInvitation()
    {
        if (!IsManager)
            return;

        var email = _inviteEmailBox.Text.Trim();
        var role = (_inviteRoleCombo.SelectedItem as RoleItem)?.Value ?? "engineer";

        if (string.IsNullOrEmpty(email))
        {
            MessageBox.Show("请输入被邀请人邮箱", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        _createInviteBtn.Enabled = false;
        Cursor = Cursors.WaitCursor;
        try
        {
            var resp = await _api.Api.CreateInvitationAsync(new InvitationCreateRequest(email, role));
            if (resp.Code != 0 || resp.Data is null)
            {
                MessageBox.Show(resp.Msg, "创建失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The email box is cleared only on success, so a failed attempt keeps the text for
            // another try.
            _inviteEmailBox.Clear();

            // Shows the created invitation modally; the list reload waits until that dialog is
            // closed.
            using var dlg = new InvitationCreatedDialog(resp.Data);
            dlg.ShowDialog(ParentForm);

            // 创建成功后刷新列表
            await LoadInvitationsAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("创建失败：" + ApiErrors.Friendly(ex), "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
            _createInviteBtn.Enabled = true;
        }
    }

    /// <summary>
    /// The status is checked again because the selection may change between enabling the button and
    /// clicking it; only "pending" invitations go on to the confirmation prompt.
    /// </summary>
    private async Task OnRevoke()
    {
        var v = CurrentInvitation;
        if (v is null || v.Status != "pending")
            return;

        if (MessageBox.Show("确定撤销发给「" + v.Email + "」的邀请吗？撤销后该邀请码立即失效。",
                "撤销邀请", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
            return;

        Cursor = Cursors.WaitCursor;
        try
        {
            // On success the invitation list is reloaded and the row shows its new status;
            // failures show the server message.
            var resp = await _api.Api.RevokeInvitationAsync(v.Id);
            if (resp.Code != 0)
            {
                MessageBox.Show(resp.Msg, "撤销失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            await LoadInvitationsAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("撤销失败：" + ApiErrors.Friendly(ex), "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>
    /// ToString returns Label, so the combo box shows the display label while Value keeps the
    /// internal code sent to the server.
    /// </summary>
    private sealed record RoleItem(string Label, string Value)
    {
        public override string ToString() => Label;
    }
}
