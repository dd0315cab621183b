/*
 * Shows one BOM as an editable header plus its item tree flattened into a grid, and runs its
 * lifecycle actions through the API. Load fetches categories once, then LoadAsync pulls the detail
 * into _detail and ShowDetail repaints the header, grid and buttons; each successful change ends
 * with another LoadAsync. Header edits need an edit session: OnEditHeaderAsync acquires one and a
 * 60-second timer heartbeats it. Saving, cancelling, a failed heartbeat or closing the form drops
 * it. UpdateButtons derives the enabled states from draft status and whether a session is held,
 * and the nested ItemDialog adds or edits one item row.
 */
using System.Drawing;
using System.Windows.Forms;
using BOMInventoryClient.Dialogs;
using BOMInventoryClient.Documents;
using BOMInventoryClient.Services;
using BOMInventoryClient.Session;
using BOMInventoryClient.Ui;

namespace BOMInventoryClient.Pages;

/// <summary>
/// BOM 查看与编辑：表头与物料树。草稿可在编辑会话中改表头（If-Match = RowVersion）、增删改物料；
/// 另可发布、归档 / 取消归档、克隆新版本与删除。
/// </summary>
public sealed class BomEditorDialog : Form
{
    private readonly ApiClient _api;
    private readonly UserSession _session;
    /// <summary>
    /// Not readonly because cloning switches this window to the new version's id.
    /// </summary>
    private long _bomId;
    private BomDetailDto? _detail;
    private BomCategoryDto[] _categories = [];
    /// <summary>
    /// Set while a header edit session is held; UpdateButtons and the heartbeat both key off it.
    /// </summary>
    private long? _editSessionId;
    /// <summary>
    /// Heartbeat period of 60 000 ms; the timer runs only between acquiring a session and leaving
    /// it.
    /// </summary>
    private readonly System.Windows.Forms.Timer _heartbeat = new() { Interval = 60_000 };

    private readonly Label _titleLabel;
    private readonly TextBox _nameBox;
    private readonly TextBox _pnBox;
    private readonly ComboBox _categoryCombo;
    private readonly TextBox _descBox;
    private readonly SecondaryButton _editHeaderBtn;
    private readonly PrimaryButton _saveHeaderBtn;
    private readonly SecondaryButton _cancelEditBtn;
    private readonly PrimaryButton _publishBtn;
    private readonly SecondaryButton _archiveBtn;
    private readonly SecondaryButton _cloneBtn;
    private readonly DangerButton _deleteBtn;
    private readonly PrimaryButton _addItemBtn;
    private readonly SecondaryButton _editItemBtn;
    private readonly DangerButton _deleteItemBtn;
    private readonly DataGridView _grid;

    public BomEditorDialog(ApiClient api, long bomId, UserSession session)
    {
        _api = api;
        _bomId = bomId;
        _session = session;
        Forms.LoginForm.StyleDialog(this, "BOM", new Size(1080, 660));
        BackColor = UiTheme.BgApp;

        var header = PartEditDialog.MakeLayout("", 4, 1);
        header.Dock = DockStyle.Top;
        header.Height = 118;
        // The header layout's first control is cast to Label and reused as the title line for
        // code, version and status; the cast throws if it is anything else.
        _titleLabel = (Label)header.Controls[0];
        _nameBox = PartEditDialog.AddField(header, 0, 2, "产品名称", UiTheme.MakeLineInput("必填"));
        _pnBox = PartEditDialog.AddField(header, 1, 2, "产品型号", UiTheme.MakeLineInput(""));
        _categoryCombo = PartEditDialog.AddField(header, 2, 2, "分类", PartEditDialog.MakeCombo(false));
        _descBox = PartEditDialog.AddField(header, 3, 2, "描述", UiTheme.MakeLineInput(""));

        var bomBar = Bar();
        _editHeaderBtn = Add(bomBar, new SecondaryButton { Text = "编辑表头", Icon = AppIcon.Edit, Width = 104 }, OnEditHeaderAsync);
        _saveHeaderBtn = Add(bomBar, new PrimaryButton { Text = "保存表头", Width = 104 }, OnSaveHeaderAsync);
        // Releasing first means ShowDetail sees editing as over, locks the fields and rewrites
        // them from _detail, which discards unsaved typing.
        _cancelEditBtn = Add(bomBar, new SecondaryButton { Text = "取消编辑", Width = 104 }, async () => { await LeaveEditAsync(); ShowDetail(); });
        _publishBtn = Add(bomBar, new PrimaryButton { Text = "发布", Icon = AppIcon.Upload, Width = 92 }, OnPublishAsync);
        _archiveBtn = Add(bomBar, new SecondaryButton { Text = "归档", Icon = AppIcon.Box, Width = 104 }, OnArchiveAsync);
        _cloneBtn = Add(bomBar, new SecondaryButton { Text = "克隆新版本", Icon = AppIcon.Layers, Width = 120 }, OnCloneAsync);
        _deleteBtn = Add(bomBar, new DangerButton { Text = "删除 BOM", Icon = AppIcon.Delete, Width = 104 }, OnDeleteBomAsync);

        var itemBar = Bar();
        _addItemBtn = Add(itemBar, new PrimaryButton { Text = "添加物料", Icon = AppIcon.Plus, Width = 104 }, () => OpenItemAsync(null));
        _editItemBtn = Add(itemBar, new SecondaryButton { Text = "编辑物料", Icon = AppIcon.Edit, Width = 104 }, () => OpenItemAsync(CurrentItem()));
        _deleteItemBtn = Add(itemBar, new DangerButton { Text = "删除物料", Icon = AppIcon.Delete, Width = 104 }, OnDeleteItemAsync);
        // Print and export build the document from whatever _detail holds when clicked; before the
        // first load the factory returns null.
        var (printBtn, exportBtn) = DocumentActions.CreateButtons(() => _detail == null ? null : BuildDocument(_detail, _session));
        itemBar.Controls.Add(printBtn);
        itemBar.Controls.Add(exportBtn);

        _grid = new DataGridView { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None };
        UiTheme.StyleDataGridView(_grid);
        GridHelper.EnableSequenceAndSorting(_grid, "ID");
        GridColumnsPersistence.Attach(_grid, "bomitems");
        _grid.SelectionChanged += (_, _) => UpdateButtons();
        // A double-click opens the item editor only when the edit button would be enabled, that is
        // for a draft with a selected row.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && _editItemBtn.Enabled) _ = OpenItemAsync(CurrentItem()); };

        var gridCard = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.BgCard, Padding = new Padding(24, 0, 24, 16) };
        gridCard.Controls.Add(_grid);
        // Docking order matters: the Fill panel goes in first and the header last, so the header
        // sits at the very top, then the BOM bar and the item bar, and the grid takes the
        // remaining space.
        Controls.Add(gridCard);
        Controls.Add(itemBar);
        Controls.Add(bomBar);
        Controls.Add(header);

        _heartbeat.Tick += async (_, _) => await HeartbeatAsync();
        FormClosed += (_, _) =>
        {
            _heartbeat.Dispose();
            // 关闭时归还编辑会话；失败无妨，会话到期自动失效
            if (_editSessionId is { } sid) _api.Api.ReleaseEditSessionAsync(_bomId, sid).ContinueWith(t => t.Exception);
        };
        Load += async (_, _) =>
        {
            // A category failure is ignored so the BOM itself still loads; the combo then stays
            // empty and its selection becomes -1.
            try { _categories = (await _api.Api.ListBomCategoriesAsync()).Data ?? []; }
            catch { }
            _categoryCombo.Items.AddRange(_categories.Select(c => (object)c.Name).ToArray());
            await LoadAsync();
        };
    }

    /// <summary>BOM 的物料清单单据：表头信息 + 按物料树顺序列出（下级物料缩进）。</summary>
    public static TableDocument BuildDocument(BomDetailDto detail, UserSession session)
    {
        var doc = DocumentActions.Create("BOM 清单 - " + detail.ProductName, session);
        // For example, a code of B001 with major 1 and minor 2 gives "B001 v1.2".
        doc.DocNo = $"{detail.BomCode} v{detail.VersionMajor}.{detail.VersionMinor}";
        doc.Landscape = true;
        doc.SignLabels = new[] { "编制", "审核", "批准", "日期" };
        // Each item is followed by all its descendants before its next sibling, so rows read in
        // tree order and the row count includes every nested item.
        var lines = Flatten(detail.Items).ToList();
        doc.Meta.Insert(0, new DocMeta("产品型号", detail.ProductPn));
        doc.Meta.Insert(1, new DocMeta("状态", StatusText(detail.Status)));
        doc.Meta.Add(new DocMeta("物料行数", lines.Count.ToString()));
        doc.AddColumn("序号", 6, align: DocAlign.Center);
        doc.AddColumn("内部编码", 16);
        doc.AddColumn("型号", 18);
        doc.AddColumn("描述", 26);
        doc.AddColumn("封装", 10);
        doc.AddColumn("数量", 8, align: DocAlign.Right);
        doc.AddColumn("位号", 20);
        doc.AddColumn("贴装", 6, align: DocAlign.Center);
        doc.AddColumn("备注", 12);
        int n = 0;
        // n is incremented before use, so numbering starts at 1; quantities print with at most
        // four decimals, so 2.5 prints as 2.5 and 3.0 as 3.
        foreach (var (item, depth) in lines)
            doc.AddRow((++n).ToString(), Indent(depth) + item.PartInternalCode, item.PartManufacturerPn, item.PartDescription,
                PackageText(item), item.Quantity.ToString("0.####"), item.ReferenceDesignator, FitText(item.FitType), item.Remark);
        return doc;
    }

    /// <summary>
    /// Pre-order walk that pairs each item with its nesting level; null item or child lists count
    /// as empty. Recursion depth equals tree depth.
    /// </summary>
    private static IEnumerable<(BomItemDto Item, int Depth)> Flatten(IEnumerable<BomItemDto>? items, int depth = 0) =>
        (items ?? []).SelectMany(i => new[] { (i, depth) }.Concat(Flatten(i.Children, depth + 1)));

    /// <summary>
    /// Depth 0 gets no prefix, depth 1 gets "└ ", and depth 3 gets two full-width spaces followed
    /// by "└ ".
    /// </summary>
    private static string Indent(int depth) => depth == 0 ? "" : new string('　', depth - 1) + "└ ";
    /// <summary>
    /// Prefers the package display name, falls back to the raw package value, then to an empty
    /// string.
    /// </summary>
    private static string PackageText(BomItemDto i) => string.IsNullOrEmpty(i.PartPackageName) ? i.PartPackage ?? "" : i.PartPackageName;
    /// <summary>
    /// Only the exact value "dnf" counts as not fitted; anything else, including null, shows as
    /// fitted.
    /// </summary>
    private static string FitText(string? fit) => fit == "dnf" ? "不贴" : "贴装";
    /// <summary>
    /// Unknown status codes are shown as they are.
    /// </summary>
    private static string StatusText(string status) => status switch { "draft" => "草稿", "in_use" => "使用中", "archived" => "归档", _ => status };

    private static FlowLayoutPanel Bar() =>
        new() { Dock = DockStyle.Top, Height = 44, Padding = new Padding(20, 6, 24, 0), BackColor = UiTheme.BgApp, WrapContents = false };

    /// <summary>
    /// Sets the shared button height, wires the async click handler and appends the button to the
    /// bar; it returns the same button typed as T so the constructor can keep it in a field.
    /// </summary>
    private static T Add<T>(FlowLayoutPanel bar, T button, Func<Task> onClick) where T : Button
    {
        button.Height = 32;
        button.Click += async (_, _) => await onClick();
        bar.Controls.Add(button);
        return button;
    }

    private async Task LoadAsync()
    {
        try
        {
            var resp = await _api.Api.GetBomDetailAsync(_bomId);
            // A non-zero code or empty payload leaves _detail and the display unchanged.
            if (resp.Code != 0 || resp.Data == null)
            {
                MessageBox.Show(resp.Msg, "加载 BOM 失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            _detail = resp.Data;
            ShowDetail();
        }
        catch (Exception ex)
        {
            MessageBox.Show("加载 BOM 失败：" + ApiErrors.Friendly(ex), "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void ShowDetail()
    {
        // Nothing to show before the first successful load.
        if (_detail is not { } d) return;
        Text = "BOM · " + d.BomCode;
        _titleLabel.Text = $"{d.BomCode}  v{d.VersionMajor}.{d.VersionMinor}  ·  {StatusText(d.Status)}";
        _nameBox.Text = d.ProductName;
        _pnBox.Text = d.ProductPn;
        _descBox.Text = d.Description ?? "";
        // FindIndex returns -1 when the BOM's category is not in the list, for example when
        // categories failed to load, and that clears the selection.
        _categoryCombo.SelectedIndex = Array.FindIndex(_categories, c => c.Code == d.CategoryCode);

        // The anonymous property names become grid column names, which the width defaults below
        // and CurrentItem's "ID" lookup refer to.
        var rows = Flatten(d.Items).Select(x => new
        {
            ID = x.Item.Id,
            内部编码 = Indent(x.Depth) + x.Item.PartInternalCode,
            供应商编号 = x.Item.PartSupplierCode,
            型号 = x.Item.PartManufacturerPn,
            描述 = x.Item.PartDescription,
            封装 = PackageText(x.Item),
            数量 = x.Item.Quantity,
            位号 = x.Item.ReferenceDesignator,
            贴装 = FitText(x.Item.FitType),
            备注 = x.Item.Remark
        }).ToList();
        _grid.DataSource = null;
        GridHelper.BindSortable(_grid, rows);
        // Each default width or fill mode is applied only if that column exists.
        GridColumnsPersistence.Apply(_grid, "bomitems", () =>
        {
            if (_grid.Columns.Contains("内部编码")) _grid.Columns["内部编码"].Width = 150;
            if (_grid.Columns.Contains("描述")) _grid.Columns["描述"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (_grid.Columns.Contains("位号")) _grid.Columns["位号"].Width = 160;
            if (_grid.Columns.Contains("数量")) _grid.Columns["数量"].Width = 64;
            if (_grid.Columns.Contains("贴装")) _grid.Columns["贴装"].Width = 64;
        });
        UpdateButtons();
    }

    /// <summary>只有草稿可改；编辑表头期间其他 BOM 操作暂停。</summary>
    private void UpdateButtons()
    {
        var draft = _detail?.Status == "draft";
        var editing = _editSessionId != null;
        _editHeaderBtn.Visible = !editing;
        // While editing, this button is hidden rather than disabled, and save and cancel take its
        // place.
        _editHeaderBtn.Enabled = draft;
        _saveHeaderBtn.Visible = _cancelEditBtn.Visible = editing;
        _nameBox.ReadOnly = _pnBox.ReadOnly = _descBox.ReadOnly = !editing;
        _categoryCombo.Enabled = editing;
        _publishBtn.Enabled = draft && !editing;
        _archiveBtn.Text = _detail?.Status == "archived" ? "取消归档" : "归档";
        _archiveBtn.Enabled = _cloneBtn.Enabled = _detail != null && !editing;
        // An in-use BOM cannot be deleted; draft and archived ones can when no edit session is
        // held.
        _deleteBtn.Enabled = _detail != null && _detail.Status != "in_use" && !editing;
        // Item changes need draft status but not a header edit session.
        _addItemBtn.Enabled = draft;
        _editItemBtn.Enabled = _deleteItemBtn.Enabled = draft && CurrentItem() != null;
    }

    private BomItemDto? CurrentItem()
    {
        // Returns null when there is no current row or no loaded detail.
        if (_grid.CurrentRow is not { } row || _detail == null) return null;
        // Reads the ID cell rather than trusting the row index, so the lookup stays correct after
        // the grid is re-sorted; the id is then searched for anywhere in the tree.
        var id = GridHelper.GetRowValue<long>(_grid, row.Index, "ID");
        return Flatten(_detail.Items).Select(x => x.Item).FirstOrDefault(i => i.Id == id);
    }

    /// <summary>调用一次 BOM 接口：失败时弹出原因并返回 null。</summary>
    private static async Task<ApiResponse<T>?> Call<T>(string action, Func<Task<ApiResponse<T>>> call)
    {
        try
        {
            // A non-zero response code and a thrown exception are both reported with the action in
            // the title and both give null, so callers only test for null.
            var resp = await call();
            if (resp.Code == 0) return resp;
            MessageBox.Show(resp.Msg, action + "失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch (Exception ex)
        {
            MessageBox.Show(action + "失败：" + ApiErrors.Friendly(ex), "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        return null;
    }

    private async Task OnEditHeaderAsync()
    {
        var resp = await Call("进入编辑", () => _api.Api.AcquireEditSessionAsync(_bomId));
        // A null result (already reported) or missing data leaves the form out of edit mode.
        if (resp?.Data == null) return;
        _editSessionId = resp.Data.SessionId;
        _heartbeat.Start();
        UpdateButtons();
        _nameBox.Focus();
    }

    private async Task HeartbeatAsync()
    {
        // Ticks that arrive after the session is dropped do nothing.
        if (_editSessionId is not { } sid) return;
        try
        {
            // Any non-zero code or exception falls through and the session is treated as lost.
            if ((await _api.Api.HeartbeatEditSessionAsync(_bomId, sid)).Code == 0) return;
        }
        catch { }
        // The id is dropped before ShowDetail so the fields get locked and rewritten from _detail,
        // which discards the edits the message mentions.
        _heartbeat.Stop();
        _editSessionId = null;
        ShowDetail();
        MessageBox.Show("编辑会话已失效，未保存的修改已撤销，请重新进入编辑", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private async Task LeaveEditAsync()
    {
        _heartbeat.Stop();
        if (_editSessionId is { } sid)
        {
            // Cleared before the release call, so the form leaves edit mode even if the call
            // throws.
            _editSessionId = null;
            try { await _api.Api.ReleaseEditSessionAsync(_bomId, sid); }
            catch { }
        }
    }

    private async Task OnSaveHeaderAsync()
    {
        if (string.IsNullOrWhiteSpace(_nameBox.Text))
        {
            MessageBox.Show("产品名称必填", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // An index of -1 means no category and is sent as null.
        var category = _categoryCombo.SelectedIndex >= 0 ? _categories[_categoryCombo.SelectedIndex].Code : null;
        var req = new BomUpdateRequest(_nameBox.Text.Trim(), _pnBox.Text.Trim(), category, _descBox.Text.Trim(), null, null);
        _saveHeaderBtn.Enabled = false;
        // The RowVersion from the last load is passed along with the update, matching the If-Match
        // rule in the class summary; _detail is set because editing is only possible after a load.
        var resp = await Call("保存", () => _api.Api.UpdateBomAsync(_bomId, req, _detail!.RowVersion));
        // Re-enabled whatever the outcome, so a failed save can be retried.
        _saveHeaderBtn.Enabled = true;
        if (resp == null) return;
        // The session is released before reloading, so the fresh detail, with its new RowVersion,
        // shows in read-only mode.
        await LeaveEditAsync();
        await LoadAsync();
    }

    private async Task OnPublishAsync()
    {
        if (MessageBox.Show("发布后 BOM 不能再修改（可克隆出新版本修改）。确认发布？", "确认发布",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // Publish sends an empty object as its body.
        if (await Call("发布", () => _api.Api.PublishBomAsync(_bomId, new { })) != null) await LoadAsync();
    }

    private async Task OnArchiveAsync()
    {
        // One button toggles: an archived BOM is unarchived, and any other status is archived.
        var resp = _detail?.Status == "archived"
            ? await Call("取消归档", () => _api.Api.UnarchiveBomAsync(_bomId))
            : await Call("归档", () => _api.Api.ArchiveBomAsync(_bomId));
        if (resp != null) await LoadAsync();
    }

    /// <summary>克隆出下一个小版本（草稿）并在本窗口打开它。</summary>
    private async Task OnCloneAsync()
    {
        var resp = await Call("克隆", () => _api.Api.CloneBomAsync(_bomId, new BomCloneRequest(null, null, null, null)));
        if (resp?.Data == null) return;
        // From here on every action targets the clone; no session needs handling because cloning
        // is disabled while editing.
        _bomId = resp.Data.Id;
        await LoadAsync();
        MessageBox.Show($"已克隆为 v{resp.Data.VersionMajor}.{resp.Data.VersionMinor}（草稿），现显示新版本", "克隆完成",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private async Task OnDeleteBomAsync()
    {
        // _detail is non-null here because the delete button is enabled only once a detail is
        // loaded.
        if (MessageBox.Show($"确认删除 BOM [{_detail!.BomCode} v{_detail.VersionMajor}.{_detail.VersionMinor}]？\n此操作不可撤销。",
                "确认删除", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        if (await Call("删除", () => _api.Api.DeleteBomAsync(_bomId)) == null) return;
        DialogResult = DialogResult.OK;
        Close();
    }

    private async Task OpenItemAsync(BomItemDto? item)
    {
        if (_detail == null) return;
        // The whole flattened tree is passed so a new item can pick any existing line as its
        // parent.
        using var dlg = new ItemDialog(_api, _bomId, item, Flatten(_detail.Items).ToList());
        if (dlg.ShowDialog(this) == DialogResult.OK) await LoadAsync();
    }

    private async Task OnDeleteItemAsync()
    {
        if (CurrentItem() is not { } item) return;
        if (MessageBox.Show($"确认删除物料 [{item.PartInternalCode}] {item.ReferenceDesignator}？\n其下级物料一并删除。", "确认删除",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        if (await Call("删除", () => _api.Api.DeleteBomItemAsync(_bomId, item.Id)) != null) await LoadAsync();
    }

    /// <summary>添加或编辑一行物料：器件从器件库中选；添加时可选上级物料（形成物料树）。</summary>
    private sealed class ItemDialog : Form
    {
        private readonly ApiClient _api;
        private readonly long _bomId;
        private readonly BomItemDto? _item;
        private readonly ComboBox _partCombo;
        private readonly TextBox _qtyBox;
        private readonly ComboBox _fitCombo;
        private readonly TextBox _refBox;
        private readonly TextBox _remarkBox;
        private readonly ComboBox? _parentCombo;
        /// <summary>
        /// Combo entry i maps to _parentIds[i]; slot 0 is null, which matches the top-level entry
        /// added first.
        /// </summary>
        private readonly List<long?> _parentIds = new() { null };
        private readonly PrimaryButton _saveBtn;
        private List<PartDto> _parts = new();

        public ItemDialog(ApiClient api, long bomId, BomItemDto? item, List<(BomItemDto Item, int Depth)> lines)
        {
            _api = api;
            _bomId = bomId;
            _item = item;
            var title = item == null ? "添加物料" : "编辑物料";
            // The edit form is shorter because it has no parent picker.
            Forms.LoginForm.StyleDialog(this, title, new Size(560, item == null ? 346 : 290));
            var layout = PartEditDialog.MakeLayout(item == null ? title : title + " · " + item.PartInternalCode, 2, item == null ? 4 : 3);
            _partCombo = PartEditDialog.AddField(layout, 0, 2, "器件（必选，可输入筛选）", PartEditDialog.MakeCombo(true));
            layout.SetColumnSpan(_partCombo.Parent!, 2);
            _qtyBox = PartEditDialog.AddField(layout, 0, 4, "数量", UiTheme.MakeLineInput("例如 2"));
            _fitCombo = PartEditDialog.AddField(layout, 1, 4, "贴装", PartEditDialog.MakeCombo(false));
            _refBox = PartEditDialog.AddField(layout, 0, 6, "位号", UiTheme.MakeLineInput("例如 R1,R2"));
            _remarkBox = PartEditDialog.AddField(layout, 1, 6, "备注", UiTheme.MakeLineInput(""));
            _fitCombo.Items.AddRange(new object[] { "贴装", "不贴 (DNF)" });
            // Items already marked "dnf" start on the second entry; all others, including new
            // items, start on the first.
            _fitCombo.SelectedIndex = item?.FitType == "dnf" ? 1 : 0;
            if (item == null)
            {
                _parentCombo = PartEditDialog.AddField(layout, 0, 8, "上级物料", PartEditDialog.MakeCombo(false));
                layout.SetColumnSpan(_parentCombo.Parent!, 2);
                _parentCombo.Items.Add("（顶层）");
                foreach (var (line, depth) in lines)
                {
                    _parentIds.Add(line.Id);
                    _parentCombo.Items.Add(Indent(depth) + line.PartInternalCode + "  " + line.ReferenceDesignator);
                }
                _parentCombo.SelectedIndex = 0;
            }
            else
            {
                _qtyBox.Text = item.Quantity.ToString("0.####");
                _refBox.Text = item.ReferenceDesignator;
                _remarkBox.Text = item.Remark;
            }
            Controls.Add(layout);
            _saveBtn = DialogFrame.WithCancel(this, new PrimaryButton { Text = "保存" });
            _saveBtn.Click += async (_, _) => await OnSaveAsync();
            Load += async (_, _) => await LoadPartsAsync();
        }

        private static string Label(PartDto p) => p.InternalCode + " · " + PartDisplay.Label(p);

        private async Task LoadPartsAsync()
        {
            try
            {
                // Fetches page 1 with a page size of 500 and no filters.
                _parts = (await _api.Api.ListPartsAsync(null, null, null, 1, 500)).Data?.Items.ToList() ?? new();
                var labels = _parts.Select(Label).ToArray();
                _partCombo.Items.AddRange(labels);
                new ComboFilterHelper(_partCombo, () => labels);
                // When editing, the combo text is set to the current part's label, so saving
                // without changes keeps the same part.
                if (_parts.FirstOrDefault(p => p.Id == _item?.PartId) is { } current) _partCombo.Text = Label(current);
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载器件失败：" + ApiErrors.Friendly(ex), "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async Task OnSaveAsync()
        {
            // Matches by exact label text, so typed text must equal one list entry; if labels
            // repeat, the first matching part wins.
            var part = _parts.FirstOrDefault(p => Label(p) == _partCombo.Text.Trim());
            if (part == null)
            {
                MessageBox.Show("请从列表中选择器件", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Parsing uses the current culture; zero, negative numbers and non-numbers are
            // rejected.
            if (!double.TryParse(_qtyBox.Text.Trim(), out var qty) || qty <= 0)
            {
                MessageBox.Show("数量须为大于 0 的数字", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var fit = _fitCombo.SelectedIndex == 1 ? "dnf" : "fit";
            var designators = _refBox.Text.Trim();
            var remark = _remarkBox.Text.Trim();
            _saveBtn.Enabled = false;
            // For a new item, Math.Max turns a -1 parent index into 0, the top level; edits pass
            // the existing item id and leave the parent alone.
            var resp = _item == null
                ? await Call("添加", () => _api.Api.AddBomItemAsync(_bomId, new BomItemCreateRequest(
                    _parentIds[Math.Max(0, _parentCombo!.SelectedIndex)], part.Id, null, qty, designators, FitType: fit, Remark: remark)))
                : await Call("保存", () => _api.Api.UpdateBomItemAsync(_bomId, _item.Id, new BomItemUpdateRequest(
                    part.Id, null, qty, designators, null, remark, fit, null, null)));
            // Re-enabled after either outcome so the user can correct the input and retry.
            _saveBtn.Enabled = true;
            if (resp == null) return;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
