/*
 * A WinForms page that lists the organization's operation log entries from the API, 50 per page,
 * filtered by action, resource type, keyword and an optional date range. The constructor builds a
 * five-row layout and wires the filter controls, search, refresh and the Enter key to reset to
 * page 1 and reload, while the pager buttons reload the page the pager reports. On Load, InitAsync
 * fills the filter combos and then runs the first load. LoadDataAsync stores the fetched page in
 * _items and _total, which RenderGrid, the detail lookup and the export builder all read.
 */
using System.Drawing;
using System.Windows.Forms;
using BOMInventoryClient.Documents;
using BOMInventoryClient.Services;
using BOMInventoryClient.Session;
using BOMInventoryClient.Ui;

namespace BOMInventoryClient.Pages;

/// <summary>操作日志页面：本组织所有变更（新增/修改/删除/出入库等）的查询列表</summary>
public sealed class OperationLogsPage : UserControl
{
    private readonly ApiClient _api;
    private readonly UserSession _session;
    private readonly DataGridView _grid;
    private readonly ComboBox _actionCombo;
    private readonly ComboBox _resourceCombo;
    private readonly TextBox _keywordBox;
    private readonly DateTimePicker _fromPicker;
    private readonly DateTimePicker _toPicker;
    private readonly SecondaryButton _searchBtn;
    private readonly SecondaryButton _refreshBtn;
    private readonly SecondaryButton _detailBtn;
    private readonly PagerBar _pager;

    /// <summary>
    /// One-based page number sent to the API; every filter change resets it to 1, because the old
    /// page may be past the end of the new result set.
    /// </summary>
    private int _page = 1;
    private const int PageSize = 50;
    /// <summary>
    /// Total matching records across all pages as reported by the server, used by the pager and the
    /// exported metadata.
    /// </summary>
    private int _total;
    /// <summary>
    /// Holds only the current page, so CurrentRow can only resolve rows from this page.
    /// </summary>
    private List<OperationLogDto> _items = new();

    // 后端 action 标识 → 中文名 / 字段名称
    private static readonly Dictionary<string, string> ActionNames = new()
    {
        ["auth.login"] = "登录", ["auth.register"] = "注册", ["auth.logout"] = "退出登录", ["auth.reset_password"] = "重置密码",
        ["parts.create"] = "新增器件", ["parts.update"] = "编辑器件", ["parts.delete"] = "删除器件", ["parts.import"] = "批量导入器件",
        ["part_code.create"] = "新增器件编码", ["part_code.update"] = "编辑器件编码", ["part_code.delete"] = "删除器件编码", ["part_code.set_primary"] = "设为主编码",
        ["part_price.create"] = "新增价格记录", ["part_price.update"] = "编辑价格记录", ["part_price.delete"] = "删除价格记录",
        ["supplier.create"] = "新增供应商", ["supplier.update"] = "编辑供应商", ["supplier.delete"] = "删除供应商",
        ["boms.create"] = "新增 BOM", ["boms.update"] = "编辑 BOM", ["boms.delete"] = "删除 BOM", ["boms.publish"] = "发布 BOM", ["boms.archive"] = "归档 BOM", ["boms.unarchive"] = "取消归档 BOM", ["boms.clone"] = "克隆 BOM",
        ["bom_item.create"] = "新增 BOM 物料", ["bom_item.update"] = "编辑 BOM 物料", ["bom_item.delete"] = "删除 BOM 物料",
        ["warehouse.create"] = "新增仓库", ["warehouse.update"] = "编辑仓库",
        ["inventory.in"] = "入库", ["inventory.in_import"] = "批量入库", ["inventory.out"] = "出库", ["inventory.adjust"] = "库存调整", ["inventory.transfer"] = "库存调拨",
        ["feedback.create"] = "提交反馈"
    };

    /// <summary>
    /// Keys are the raw resource identifiers sent as the filter value, and values are the labels
    /// shown in the combo and the grid.
    /// </summary>
    private static readonly Dictionary<string, string> ResourceNames = new()
    {
        ["auth"] = "认证", ["part"] = "器件", ["part_code"] = "器件编码", ["part_price"] = "价格记录", ["supplier"] = "供应商", ["bom"] = "BOM", ["bom_item"] = "BOM 物料",
        ["warehouse"] = "仓库", ["inventory"] = "库存", ["feedback"] = "反馈"
    };

    /// <summary>
    /// Falls back to the raw identifier, so an action such as one returned only by the server shows
    /// unchanged; the argument must be non-null because dictionary lookup rejects a null key.
    /// </summary>
    public static string ActionLabel(string action) => ActionNames.TryGetValue(action, out var n) ? n : action;
    /// <summary>
    /// A null resource yields an empty string, and an unknown one yields its raw identifier.
    /// </summary>
    public static string ResourceLabel(string? res) => res != null && ResourceNames.TryGetValue(res, out var n) ? n : res ?? "";

    public OperationLogsPage(ApiClient api, UserSession session)
    {
        _api = api; _session = session;
        Dock = DockStyle.Fill; BackColor = UiTheme.BgApp;

        // Rows from top to bottom: 36px heading, 12px spacer, 44px filter toolbar, 40px
        // export/print actions, and the grid taking the remaining height.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24, 20, 24, 16), ColumnCount = 1, RowCount = 5 };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 12));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var header = new Panel { Dock = DockStyle.Fill };
        var title = new Label
        {
            Text = "操作日志", Font = UiTheme.FontHeading, ForeColor = UiTheme.TextPrimary,
            Dock = DockStyle.Left, TextAlign = ContentAlignment.MiddleLeft, AutoSize = false, Width = 200
        };
        var subtitle = new Label
        {
            Text = "记录本组织所有新增、修改、删除与出入库等操作",
            Font = UiTheme.FontBody, ForeColor = UiTheme.TextSecondary,
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft
        };
        // The Fill subtitle is added before the Left-docked title, so the title claims its 200px
        // strip and the subtitle fills what is left.
        header.Controls.Add(subtitle);
        header.Controls.Add(title);
        root.Controls.Add(header, 0, 0);

        // An empty panel occupies the 12px spacer row.
        root.Controls.Add(new Panel(), 0, 1);

        var toolbar = new Panel { Dock = DockStyle.Fill };
        // Running left offset: each field advances by its width plus an 8px gap, for example
        // 170+8=178 after the action combo. Each button sits 6px past the offset and advances 96
        // (84 wide plus 12).
        int x = 0;
        _actionCombo = MakeCombo("全部动作", 170, x, toolbar); x += 178;
        _resourceCombo = MakeCombo("全部对象", 130, x, toolbar); x += 138;

        _keywordBox = new TextBox { Font = UiTheme.FontInput, BorderStyle = BorderStyle.FixedSingle, Width = 180, Height = 30, PlaceholderText = "备注 / 对象编号", Location = new Point(x, 5) };
        toolbar.Controls.Add(_keywordBox); x += 188;

        var fromLabel = new Label { Text = "从", Font = UiTheme.FontSmall, ForeColor = UiTheme.TextSecondary, Location = new Point(x, 9), AutoSize = true };
        toolbar.Controls.Add(fromLabel); x += 20;
        _fromPicker = MakeDatePicker(x, toolbar); x += 150;
        var toLabel = new Label { Text = "至", Font = UiTheme.FontSmall, ForeColor = UiTheme.TextSecondary, Location = new Point(x, 9), AutoSize = true };
        toolbar.Controls.Add(toLabel); x += 20;
        _toPicker = MakeDatePicker(x, toolbar); x += 150;

        _searchBtn = new SecondaryButton { Text = "查询", Icon = AppIcon.Search, Width = 84, Height = 30, Location = new Point(x + 6, 5) };
        toolbar.Controls.Add(_searchBtn); x += 96;
        _refreshBtn = new SecondaryButton { Text = "刷新", Icon = AppIcon.Refresh, Width = 84, Height = 30, Location = new Point(x + 6, 5) };
        toolbar.Controls.Add(_refreshBtn); x += 96;
        // Stays disabled until the grid's selection has a current row that resolves to a log
        // entry.
        _detailBtn = new SecondaryButton { Text = "详情", Icon = AppIcon.Edit, Width = 84, Height = 30, Location = new Point(x + 6, 5), Enabled = false };
        toolbar.Controls.Add(_detailBtn);

        root.Controls.Add(toolbar, 0, 2);

        // BuildDoc is passed as a callback, so the document reflects the grid and filters at the
        // moment of export or printing.
        var actions = DocumentActions.CreateToolbar(BuildDoc, "操作日志");
        root.Controls.Add(actions, 0, 3);

        var gridContainer = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.BgCard };
        var innerLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        innerLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        innerLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));

        _grid = new DataGridView { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None };
        UiTheme.StyleDataGridView(_grid);
        // The "ID" column name must match the projected property in RenderGrid, because CurrentRow
        // reads it back to find the entry.
        GridHelper.EnableSequenceAndSorting(_grid, "ID");
        // The "oplogs" key must match the one passed to Apply in RenderGrid.
        GridColumnsPersistence.Attach(_grid, "oplogs");
        innerLayout.Controls.Add(_grid, 0, 0);

        _pager = new PagerBar { Dock = DockStyle.Fill };
        innerLayout.Controls.Add(_pager, 0, 1);

        gridContainer.Controls.Add(innerLayout);
        root.Controls.Add(gridContainer, 0, 4);
        Controls.Add(root);

        // Each trigger starts the load without awaiting it; LoadDataAsync catches its own
        // exceptions. The date pickers have no handler, so date changes take effect on the next
        // search, refresh or other trigger.
        _searchBtn.Click += (_, _) => { _page = 1; _ = LoadDataAsync(); };
        _refreshBtn.Click += (_, _) => { _page = 1; _ = LoadDataAsync(); };
        _keywordBox.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { _page = 1; _ = LoadDataAsync(); } };
        _actionCombo.SelectedIndexChanged += (_, _) => { _page = 1; _ = LoadDataAsync(); };
        _resourceCombo.SelectedIndexChanged += (_, _) => { _page = 1; _ = LoadDataAsync(); };
        _detailBtn.Click += (_, _) => ShowDetail();
        _grid.CellDoubleClick += (_, _) => ShowDetail();
        _grid.SelectionChanged += (_, _) => _detailBtn.Enabled = CurrentRow != null;
        // Copies the page number the pager holds when it raises the event, rather than stepping
        // _page here.
        _pager.PrevClicked += () => { _page = _pager.Page; _ = LoadDataAsync(); };
        _pager.NextClicked += () => { _page = _pager.Page; _ = LoadDataAsync(); };
        // Filter options and the first page are loaded only once the control is loaded, not in the
        // constructor.
        Load += async (_, _) => await InitAsync();
    }

    /// <summary>
    /// Entry 0 is the plain "all" string, not a FilterItem, so selecting it makes the `as
    /// FilterItem` cast yield null and no filter is sent.
    /// </summary>
    private static ComboBox MakeCombo(string allText, int width, int x, Control parent)
    {
        var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, Font = UiTheme.FontInput, Width = width, Height = 30, Location = new Point(x, 5) };
        c.Items.Add(allText);
        c.SelectedIndex = 0;
        parent.Controls.Add(c);
        return c;
    }

    private static DateTimePicker MakeDatePicker(int x, Control parent)
    {
        // With the checkbox shown and unchecked, the date is unbounded until the user ticks it.
        var dp = new DateTimePicker { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false, Width = 142, Height = 30, Location = new Point(x, 4) };
        parent.Controls.Add(dp);
        return dp;
    }

    private async Task InitAsync()
    {
        // 动作类型 = 已知中文名 + 服务端实际使用的原始标识（去重）
        try
        {
            // Resource entries are appended after the "all" entry, with the label shown and the
            // raw key kept as the filter value.
            foreach (var kv in ResourceNames)
                _resourceCombo.Items.Add(new FilterItem(kv.Value ?? "", kv.Key));
            // The set merges the known identifiers with those the server reports, so an action
            // listed in both appears once.
            var actions = new HashSet<string>(ActionNames.Keys);
            var resp = await _api.Api.ListLogActionsAsync();
            // A non-zero code or missing data silently leaves only the known identifiers.
            if (resp.Code == 0 && resp.Data?.Items != null)
                foreach (var a in resp.Data.Items) actions.Add(a);
            // Sorted ordinally by raw identifier, not by label, which keeps actions of one prefix
            // together.
            foreach (var a in actions.OrderBy(a => a, StringComparer.Ordinal))
                _actionCombo.Items.Add(new FilterItem(ActionLabel(a), a));
        }
        catch (Exception ex)
        {
            // A failure is reported, but the data load below still runs, using whatever filter
            // items were added before the error.
            MessageBox.Show("加载筛选项失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        await LoadDataAsync();
    }

    private async Task LoadDataAsync()
    {
        Cursor = Cursors.WaitCursor;
        try
        {
            var action = (_actionCombo.SelectedItem as FilterItem)?.Value;
            var resource = (_resourceCombo.SelectedItem as FilterItem)?.Value;
            // Blank or whitespace-only keywords are sent as null; others are trimmed.
            var keyword = string.IsNullOrWhiteSpace(_keywordBox.Text) ? null : _keywordBox.Text.Trim();
            // The range covers whole days in local time with no offset: the start is midnight of
            // the start day, and the end is midnight after the end day minus one second. Picking
            // the same day in both gives 00:00:00 to 23:59:59 of that day.
            string? from = _fromPicker.Checked ? _fromPicker.Value.Date.ToString("yyyy-MM-ddTHH:mm:ss") : null;
            string? to = _toPicker.Checked ? _toPicker.Value.Date.AddDays(1).AddSeconds(-1).ToString("yyyy-MM-ddTHH:mm:ss") : null;

            var resp = await _api.Api.ListOperationLogsAsync(action, resource, keyword, from, to, _page, PageSize);
            // On an API error the page shows an empty grid and a zero total instead of stale rows.
            if (resp.Code != 0 || resp.Data == null)
            {
                MessageBox.Show(resp.Msg, "加载失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                _items = new List<OperationLogDto>(); _total = 0;
            }
            else { _items = resp.Data.Items.ToList(); _total = resp.Data.Total; }

            // Rendering and the pager update run after both the success and the error branch. An
            // exception skips both and leaves the previous page on screen.
            RenderGrid();
            _pager.UpdateState(_page, PageSize, _total);
        }
        catch (Exception ex)
        {
            MessageBox.Show("加载失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { Cursor = Cursors.Default; }
    }

    private void RenderGrid()
    {
        // The data source is detached before rebinding; with no items the columns are also
        // removed, so headers from the last result do not remain.
        _grid.DataSource = null;
        if (_items.Count == 0) { _grid.Columns.Clear(); return; }

        // The anonymous property names become the column names that the width callback and
        // CurrentRow refer to. An entry without a user name shows its user ID in parentheses.
        var rows = _items.Select(l => new
        {
            ID = l.Id,
            时间 = l.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
            操作人 = l.UserName ?? $"(ID:{l.UserId})",
            动作 = ActionLabel(l.Action),
            对象 = ResourceLabel(l.ResourceType),
            对象编号 = l.ResourceId?.ToString() ?? "",
            IP地址 = l.Ip ?? "",
            备注 = l.Remark ?? ""
        }).ToList();
        GridHelper.BindSortable(_grid, rows);
        // The callback sets default widths, keyed by the projected column names, with the remark
        // column filling any remaining width.
        GridColumnsPersistence.Apply(_grid, "oplogs", () =>
        {
            if (_grid.Columns.Contains("时间")) _grid.Columns["时间"]!.Width = 150;
            if (_grid.Columns.Contains("操作人")) _grid.Columns["操作人"]!.Width = 110;
            if (_grid.Columns.Contains("动作")) _grid.Columns["动作"]!.Width = 120;
            if (_grid.Columns.Contains("对象")) _grid.Columns["对象"]!.Width = 100;
            if (_grid.Columns.Contains("对象编号")) _grid.Columns["对象编号"]!.Width = 90;
            if (_grid.Columns.Contains("IP地址")) _grid.Columns["IP地址"]!.Width = 130;
            if (_grid.Columns.Contains("备注")) _grid.Columns["备注"]!.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        });
    }

    /// <summary>
    /// Resolves the selected row by its ID value rather than its index, so the lookup stays correct
    /// after the grid is sorted. It returns null when there is no current row or no matching entry.
    /// </summary>
    private OperationLogDto? CurrentRow
    {
        get
        {
            if (_grid.CurrentRow == null) return null;
            var id = GridHelper.GetRowValue<long>(_grid, _grid.CurrentRow.Index, "ID");
            return _items.FirstOrDefault(l => l.Id == id);
        }
    }

    private TableDocument? BuildDoc()
    {
        // Returns null after informing the user when there is nothing to export.
        if (_grid.Rows.Count == 0) { MessageBox.Show("当前没有可导出/打印的数据", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return null; }
        var doc = DocumentActions.Create("操作日志", _session);
        // Uses the display labels. An "all" entry is not a FilterItem, so its label is null and is
        // reported as "全部".
        var action = (_actionCombo.SelectedItem as FilterItem)?.Label;
        var resource = (_resourceCombo.SelectedItem as FilterItem)?.Label;
        // The two filter entries are inserted at the front of the metadata that Create produced;
        // the optional filters and counts are appended after it.
        doc.Meta.Insert(0, new DocMeta("动作筛选", string.IsNullOrEmpty(action) || action == "全部动作" ? "全部" : action));
        doc.Meta.Insert(1, new DocMeta("对象筛选", string.IsNullOrEmpty(resource) || resource == "全部对象" ? "全部" : resource));
        if (!string.IsNullOrWhiteSpace(_keywordBox.Text)) doc.Meta.Add(new DocMeta("关键字", _keywordBox.Text.Trim()));
        if (_fromPicker.Checked) doc.Meta.Add(new DocMeta("开始日期", _fromPicker.Value.ToString("yyyy-MM-dd")));
        if (_toPicker.Checked) doc.Meta.Add(new DocMeta("结束日期", _toPicker.Value.ToString("yyyy-MM-dd")));
        // Records both this page's row count and the server total, since only the current page is
        // in the grid.
        doc.Meta.Add(new DocMeta("本页记录数", _grid.Rows.Count.ToString()));
        doc.Meta.Add(new DocMeta("总记录数", _total.ToString()));
        return GridDocumentFactory.FromGrid(_grid, doc);
    }

    private void ShowDetail()
    {
        var current = CurrentRow;
        // Does nothing when no row resolves, which covers double-clicks on an empty or header
        // area.
        if (current == null) return;
        // The dialog is modal, owned by the hosting form, and disposed when it closes.
        using var dlg = new LogDetailDialog(current);
        dlg.ShowDialog(ParentForm);
    }

    /// <summary>
    /// Label is what the combo displays through ToString, and Value is the raw identifier sent to
    /// the API.
    /// </summary>
    private sealed record FilterItem(string Label, string Value)
    {
        public override string ToString() => Label;
    }
}
