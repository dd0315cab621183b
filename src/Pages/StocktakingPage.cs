/*
 * A page for counting stock by warehouse: a paged list of stocktaking sheets filtered by status at
 * the top, and the open sheet's lines below. _current holds the sheet shown below. ShowDetail is
 * the only method that sets it, refills the lines grid and enables save, complete and cancel only
 * while the sheet is in progress. Starting, saving, completing and cancelling all go through
 * RunAsync, which confirms, disables the button, shows the returned sheet and reloads the list.
 * Saving reads the typed counts back from the grid and matches each row to _current's lines
 * through the ID column.
 */
using BOMInventoryClient.Documents;
using BOMInventoryClient.Services;
using BOMInventoryClient.Session;
using BOMInventoryClient.Ui;

namespace BOMInventoryClient.Pages;

/// <summary>
/// 库存盘点：上方按状态分页列出盘点单，可为仓库开始新盘点；下方是打开的盘点单明细，录入实盘数量后
/// 保存、完成（差异计入各批次库存）或取消，并可打印 / 导出盘点表。
/// </summary>
public sealed class StocktakingPage : UserControl
{
    /// <summary>
    /// The array order matches the order of _statusCombo's items, so SelectedIndex maps directly to
    /// a status code. A null code lists every status.
    /// </summary>
    private static readonly (string? Code, string Text)[] Statuses =
        { (null, "全部"), ("in_progress", "进行中"), ("completed", "已完成"), ("cancelled", "已取消") };
    private const int PageSize = 20;

    private readonly ApiClient _api;
    private readonly UserSession _session;
    private readonly ComboBox _statusCombo;
    private readonly ComboBox _whCombo;
    private readonly TextBox _remarkBox;
    private readonly DataGridView _grid;
    private readonly PagerBar _pager;
    private readonly Label _detailLabel;
    private readonly DataGridView _itemsGrid;
    /// <summary>
    /// The save, complete and cancel buttons. They are enabled only while _current has the
    /// in_progress status.
    /// </summary>
    private readonly Button[] _openOnly;

    /// <summary>
    /// The active warehouses, in the same order as the _whCombo items, so the combo index selects
    /// the warehouse id.
    /// </summary>
    private List<WarehouseDto> _whs = new();
    private List<StocktakingDto> _stocktakings = new();
    private int _page = 1;
    /// <summary>
    /// The total row count from the last successful list load, which is passed to the pager.
    /// </summary>
    private int _total;
    /// <summary>The stocktaking shown below, with its lines; null until one is opened.</summary>
    private StocktakingDto? _current;

    public StocktakingPage(ApiClient api, UserSession session)
    {
        _api = api;
        _session = session;
        Dock = DockStyle.Fill;
        BackColor = UiTheme.BgApp;

        // The six rows are the title, a spacer, the toolbar, the list (40%), the detail bar and
        // the lines grid (60%).
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24, 20, 24, 16), ColumnCount = 1, RowCount = 6 };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 12));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 60));

        var titleRow = new Panel { Dock = DockStyle.Fill };
        titleRow.Controls.Add(new Label { Text = "按仓库清点批次库存，完成后差异计入库存", Font = UiTheme.FontBody, ForeColor = UiTheme.TextSecondary, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });
        titleRow.Controls.Add(new Label { Text = "库存盘点", Font = UiTheme.FontHeading, ForeColor = UiTheme.TextPrimary, Dock = DockStyle.Left, TextAlign = ContentAlignment.MiddleLeft, AutoSize = false, Width = 200 });
        root.Controls.Add(titleRow, 0, 0);
        root.Controls.Add(new Panel(), 0, 1);

        // Toolbar: status filter, refresh and open on the left; warehouse, remark and start on the right.
        var toolbar = new Panel { Dock = DockStyle.Fill };
        toolbar.Controls.Add(new Label { Text = "状态：", Font = UiTheme.FontBody, ForeColor = UiTheme.TextSecondary, AutoSize = true, Location = new Point(0, 12) });
        _statusCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = UiTheme.FontInput, FlatStyle = FlatStyle.Flat, Width = 100, Location = new Point(48, 8) };
        _statusCombo.Items.AddRange(Statuses.Select(s => (object)s.Text).ToArray());
        var refreshBtn = new SecondaryButton { Text = "刷新", Icon = AppIcon.Refresh, Width = 68, Height = 32, Location = new Point(156, 6) };
        var openBtn = new SecondaryButton { Text = "打开", Icon = AppIcon.Eye, Width = 68, Height = 32, Location = new Point(232, 6) };
        _whCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = UiTheme.FontInput, FlatStyle = FlatStyle.Flat, Width = 180, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        _remarkBox = new TextBox { Font = UiTheme.FontInput, BorderStyle = BorderStyle.FixedSingle, Width = 180, PlaceholderText = "盘点备注（可选）", Anchor = AnchorStyles.Top | AnchorStyles.Right };
        var startBtn = new PrimaryButton { Text = "开始盘点", Icon = AppIcon.Plus, Width = 108, Height = 32, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        toolbar.Controls.AddRange(new Control[] { _statusCombo, refreshBtn, openBtn, _whCombo, _remarkBox, startBtn });
        // The right-hand controls are placed by hand on every resize: the start button flush
        // right, then the remark box and the warehouse combo to its left with 8 px gaps.
        toolbar.Resize += (_, _) =>
        {
            startBtn.Location = new Point(toolbar.Width - startBtn.Width, 6);
            _remarkBox.Location = new Point(startBtn.Left - 8 - _remarkBox.Width, 8);
            _whCombo.Location = new Point(_remarkBox.Left - 8 - _whCombo.Width, 8);
        };
        root.Controls.Add(toolbar, 0, 2);

        var listCard = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = UiTheme.BgCard, ColumnCount = 1, RowCount = 2 };
        listCard.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        listCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        _grid = new DataGridView { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None };
        UiTheme.StyleDataGridView(_grid);
        GridHelper.EnableSequenceAndSorting(_grid, "ID");
        GridColumnsPersistence.Attach(_grid, "stocktakings");
        _pager = new PagerBar { Dock = DockStyle.Fill };
        listCard.Controls.Add(_grid, 0, 0);
        listCard.Controls.Add(_pager, 0, 1);
        root.Controls.Add(listCard, 0, 3);

        // Detail toolbar: which sheet is open on the left; print, export, save, complete and cancel on the right.
        var detailBar = new Panel { Dock = DockStyle.Fill };
        _detailLabel = new Label { Text = "双击上方盘点单查看明细", Font = UiTheme.FontBody, ForeColor = UiTheme.TextSecondary, AutoSize = false, Location = new Point(0, 14), Size = new Size(420, 24) };
        // BuildDoc is passed as a method group and is not called here.
        var (printBtn, exportBtn) = DocumentActions.CreateButtons(BuildDoc);
        var saveBtn = new PrimaryButton { Text = "保存盘点", Icon = AppIcon.Edit, Width = 100, Height = 32 };
        var completeBtn = new SecondaryButton { Text = "完成盘点", Icon = AppIcon.Warehouse, Width = 100, Height = 32 };
        var cancelBtn = new DangerButton { Text = "取消盘点", Icon = AppIcon.Delete, Width = 100, Height = 32 };
        _openOnly = new Button[] { saveBtn, completeBtn, cancelBtn };
        // The buttons are listed from the right edge inward, and the resize handler lays them out
        // in that order.
        var right = new Button[] { cancelBtn, completeBtn, saveBtn, exportBtn, printBtn };
        detailBar.Controls.Add(_detailLabel);
        detailBar.Controls.AddRange(right);
        detailBar.Resize += (_, _) =>
        {
            // The x position starts one gap past the edge and each button steps left by its width
            // plus 8. At width 800, cancel lands at 700 and complete at 592.
            var x = detailBar.Width + 8;
            foreach (var b in right) b.Location = new Point(x -= b.Width + 8, 12);
        };
        root.Controls.Add(detailBar, 0, 4);

        var itemsCard = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.BgCard };
        _itemsGrid = new DataGridView { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None };
        UiTheme.StyleDataGridView(_itemsGrid);
        foreach (var name in new[] { "ID", "器件编码", "名称", "规格", "批次", "单位", "系统数量", "实盘数量", "差异", "备注" })
            _itemsGrid.Columns.Add(name, name);
        GridHelper.EnableSequenceAndSorting(_itemsGrid, "ID");
        // Editable per column: see ShowDetail.
        _itemsGrid.ReadOnly = false;
        // The callback makes the name column fill the remaining width.
        GridColumnsPersistence.Apply(_itemsGrid, "stocktaking_items", () =>
            _itemsGrid.Columns["名称"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill);
        itemsCard.Controls.Add(_itemsGrid);
        root.Controls.Add(itemsCard, 0, 5);
        Controls.Add(root);

        // Changing the status filter returns to page 1, so the list never asks for a page beyond
        // the new filter's range.
        _statusCombo.SelectedIndexChanged += (_, _) => { _page = 1; _ = LoadListAsync(); };
        refreshBtn.Click += (_, _) => _ = LoadListAsync();
        openBtn.Click += (_, _) => _ = OpenSelectedAsync();
        // A negative RowIndex means the header was double-clicked, which does not open anything.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) _ = OpenSelectedAsync(); };
        // Both pager buttons copy the pager's page into _page before reloading.
        _pager.PrevClicked += () => { _page = _pager.Page; _ = LoadListAsync(); };
        _pager.NextClicked += () => { _page = _pager.Page; _ = LoadListAsync(); };
        startBtn.Click += async (_, _) => await StartAsync(startBtn);
        saveBtn.Click += async (_, _) => await RunAsync(saveBtn, "保存", null, SaveItemsAsync);
        completeBtn.Click += async (_, _) => await RunAsync(completeBtn, "完成",
            "完成后将按实盘数量与系统数量的差异调整各批次库存，未盘点的行不变，且不可再修改。确认完成？",
            async () =>
            {
                // Unsaved counts are saved first, so completing never drops what was typed.
                var saved = await SaveItemsAsync();
                // A null result (an invalid count) or a nonzero code is passed back unchanged, so
                // RunAsync stops before the complete call. Only a successful save goes on to
                // complete.
                return saved is not { Code: 0 } ? saved : await _api.Api.CompleteStocktakingAsync(_current!.Id, new { });
            });
        cancelBtn.Click += async (_, _) => await RunAsync(cancelBtn, "取消", "确认取消该盘点单？取消后库存不变，盘点单不可再修改。",
            async () => await _api.Api.CancelStocktakingAsync(_current!.Id));
        // The difference follows the typed count at once; the server recomputes it on save.
        _itemsGrid.CellEndEdit += (_, e) =>
        {
            var row = _itemsGrid.Rows[e.RowIndex];
            // The system quantity is held as the formatted string written by ShowDetail, which is
            // why it is cast and parsed. For example, system 10 and a typed 7.5 give -2.5, while a
            // blank or non-numeric count clears the difference.
            row.Cells["差异"].Value = double.TryParse(Convert.ToString(row.Cells["实盘数量"].Value), out var q)
                ? Qty(q - double.Parse((string)row.Cells["系统数量"].Value)) : "";
        };

        // Starting with no sheet disables the three open-only buttons and makes every line cell
        // read-only.
        ShowDetail(null);
        Load += async (_, _) =>
        {
            // Moving from no selection to index 0 raises SelectedIndexChanged, which loads the
            // first page. The warehouses load after that.
            _statusCombo.SelectedIndex = 0;
            await LoadWarehousesAsync();
        };
    }

    /// <summary>
    /// An unknown status gives the default tuple, whose Text is null, so the raw status code is
    /// shown instead.
    /// </summary>
    private static string StatusText(string status) => Statuses.FirstOrDefault(s => s.Code == status).Text ?? status;

    /// <summary>
    /// A null quantity shows as blank. Otherwise up to two decimals are kept, so 3.456 shows as
    /// 3.46.
    /// </summary>
    private static string Qty(double? q) => q?.ToString("0.##") ?? "";

    private static string Progress(StocktakingDto st) => $"已盘 {st.CountedCount}/{st.ItemCount}，差异 {st.DiffCount} 行";

    private async Task LoadWarehousesAsync()
    {
        try
        {
            var resp = await _api.Api.ListWarehousesAsync(null);
            // Inactive warehouses are left out, and a failed response yields an empty list.
            _whs = resp.Code == 0 && resp.Data != null ? resp.Data.Where(w => w.IsActive).ToList() : new List<WarehouseDto>();
            // The items are cleared first so that a reload does not duplicate entries and the
            // indexes stay aligned with _whs.
            _whCombo.Items.Clear();
            _whCombo.Items.AddRange(_whs.Select(w => (object)$"{w.Code} · {w.Name}").ToArray());
        }
        catch (Exception ex)
        {
            MessageBox.Show("加载仓库失败：" + ApiErrors.Friendly(ex), "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async Task LoadListAsync()
    {
        Cursor = Cursors.WaitCursor;
        try
        {
            // Math.Max turns a -1 index (nothing selected) into 0, which means all statuses.
            var resp = await _api.Api.ListStocktakingsAsync(Statuses[Math.Max(0, _statusCombo.SelectedIndex)].Code, _page, PageSize);
            if (resp.Code != 0 || resp.Data == null)
            {
                MessageBox.Show(resp.Msg, "加载失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                _stocktakings = new List<StocktakingDto>();
            }
            else
            {
                _stocktakings = resp.Data.Items.ToList();
                _total = resp.Data.Total;
            }
            // The DataSource is detached before rebinding. An empty result also clears the
            // columns, so no stale headers remain.
            _grid.DataSource = null;
            if (_stocktakings.Count == 0) _grid.Columns.Clear();
            else
            {
                // The anonymous property names become the column names that the width switch and
                // the persistence key rely on.
                GridHelper.BindSortable(_grid, _stocktakings.Select(s => new
                {
                    ID = s.Id, 盘点单号 = s.StocktakingNo, 仓库 = s.WarehouseName, 状态 = StatusText(s.Status),
                    明细数 = s.ItemCount, 已盘 = s.CountedCount, 差异数 = s.DiffCount, 创建人 = s.CreatedByName,
                    创建时间 = s.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                    完成时间 = s.CompletedAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "", 备注 = s.Remark ?? ""
                }).ToList());
                GridColumnsPersistence.Apply(_grid, "stocktakings", () =>
                {
                    foreach (DataGridViewColumn c in _grid.Columns)
                        c.Width = c.Name switch { "盘点单号" => 150, "创建时间" or "完成时间" => 130, "明细数" or "已盘" or "差异数" or "状态" => 64, _ => c.Width };
                    if (_grid.Columns.Contains("备注")) _grid.Columns["备注"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                });
            }
            // The pager is refreshed even after an error response, using the current page and the
            // last known total.
            _pager.UpdateState(_page, PageSize, _total);
        }
        catch (Exception ex)
        {
            MessageBox.Show("加载失败：" + ApiErrors.Friendly(ex), "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { Cursor = Cursors.Default; }
    }

    private async Task OpenSelectedAsync()
    {
        var row = _grid.CurrentRow;
        if (row == null) { MessageBox.Show("请先选择一张盘点单", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        try
        {
            // The sheet id is read from the ID column of the selected row, and the full sheet with
            // its lines is fetched again.
            var resp = await _api.Api.GetStocktakingAsync(GridHelper.GetRowValue<long>(_grid, row.Index, "ID"));
            if (resp.Code != 0 || resp.Data == null) { MessageBox.Show(resp.Msg, "打开失败", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            ShowDetail(resp.Data);
        }
        catch (Exception ex)
        {
            MessageBox.Show("打开失败：" + ApiErrors.Friendly(ex), "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>Fills the lines grid; only an open (in progress) stocktaking can be edited, saved, completed or cancelled.</summary>
    private void ShowDetail(StocktakingDto? st)
    {
        _current = st;
        _itemsGrid.Rows.Clear();
        // A null sheet counts as not open.
        var open = st?.Status == "in_progress";
        foreach (var b in _openOnly) b.Enabled = open;
        // Only the count and remark cells of an open stocktaking take input.
        foreach (DataGridViewColumn c in _itemsGrid.Columns) c.ReadOnly = !open || c.Name is not ("实盘数量" or "备注");
        if (st == null) return;
        _detailLabel.Text = $"{st.StocktakingNo} · {st.WarehouseName} · {StatusText(st.Status)} · {Progress(st)}";
        _detailLabel.ForeColor = UiTheme.TextPrimary;
        foreach (var i in st.Items ?? Array.Empty<StocktakingItemDto>())
            _itemsGrid.Rows.Add(i.Id, i.PartCode, i.PartName, i.PartSpec, i.BatchNo, i.PartUnit, Qty(i.SystemQty), Qty(i.ActualQty), Qty(i.Diff), i.Remark);
    }

    private async Task StartAsync(Button startBtn)
    {
        // A warehouse must be chosen, because its index selects the id in _whs.
        if (_whCombo.SelectedIndex < 0)
        {
            MessageBox.Show("请选择要盘点的仓库", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var remark = string.IsNullOrWhiteSpace(_remarkBox.Text) ? null : _remarkBox.Text.Trim();
        // The remark box is cleared only when the sheet was created successfully.
        if (await RunAsync(startBtn, "开始盘点", null, async () => await _api.Api.CreateStocktakingAsync(new StocktakingCreateRequest(_whs[_whCombo.SelectedIndex].Id, remark))))
            _remarkBox.Clear();
    }

    /// <summary>
    /// Sends every line's count (blank = not counted) and remark; null after telling the user about
    /// a count that is not a number of at least 0, or about a failed call.
    /// </summary>
    private async Task<ApiResponse<StocktakingDto>?> SaveItemsAsync()
    {
        var lines = new List<StocktakingItemSaveRequest>();
        foreach (DataGridViewRow r in _itemsGrid.Rows)
        {
            // An empty or null cell becomes "", which is sent as a null count, meaning not
            // counted.
            var text = Convert.ToString(r.Cells["实盘数量"].Value)?.Trim() ?? "";
            double? qty = null;
            if (text.Length > 0)
            {
                // One invalid row stops the whole save and names the row by its 1-based position.
                // For example, "-1" on the third row reports row 3.
                if (!double.TryParse(text, out var q) || q < 0)
                {
                    MessageBox.Show($"第 {r.Index + 1} 行的实盘数量「{text}」无效：请填写不小于 0 的数字，未盘点的行留空。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return null;
                }
                qty = q;
            }
            // The part id and batch come from _current's line, not from the grid. A null batch
            // number is sent as "".
            var item = _current!.Items.First(i => i.Id == (long)r.Cells["ID"].Value);
            lines.Add(new StocktakingItemSaveRequest(item.Id, item.PartId, item.BatchNo ?? "", qty, Convert.ToString(r.Cells["备注"].Value)));
        }
        // Every row is sent, including the uncounted ones, so the server receives the full set of
        // lines.
        return await _api.Api.SaveStocktakingItemsAsync(_current!.Id, new StocktakingItemsSaveRequest(lines.ToArray()));
    }

    /// <summary>
    /// Asks first when a question is given, runs the call with its button disabled, then shows the
    /// returned stocktaking and reloads the list; a null result means the call was not made. True on success.
    /// </summary>
    private async Task<bool> RunAsync(Button button, string action, string? confirm, Func<Task<ApiResponse<StocktakingDto>?>> call)
    {
        // Declining the confirmation returns false before the button is disabled or the call is
        // made.
        if (confirm != null && MessageBox.Show(confirm, action + "盘点", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return false;
        button.Enabled = false;
        try
        {
            var resp = await call();
            // A null response means the call was skipped, for example because an input message was
            // already shown, so nothing else is reported.
            if (resp == null) return false;
            if (resp.Code != 0 || resp.Data == null) { MessageBox.Show(resp.Msg, action + "失败", MessageBoxButtons.OK, MessageBoxIcon.Error); return false; }
            ShowDetail(resp.Data);
            // The list is reloaded so that its status and progress columns reflect the result.
            await LoadListAsync();
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(action + "失败：" + ApiErrors.Friendly(ex), "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        finally
        {
            // Save, complete and cancel stay enabled only while the shown stocktaking is open.
            button.Enabled = !_openOnly.Contains(button) || _current?.Status == "in_progress";
        }
    }

    /// <summary>The count sheet of the open stocktaking: its lines as shown, counts blank where not counted.</summary>
    private TableDocument? BuildDoc()
    {
        if (_current == null)
        {
            MessageBox.Show("请先打开一张盘点单", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }
        var doc = DocumentActions.Create("库存盘点表", _session);
        doc.DocNo = _current.StocktakingNo;
        // Inserting at index 0 puts the warehouse ahead of the metadata that Create adds.
        doc.Meta.Insert(0, new DocMeta("仓库", $"{_current.WarehouseCode} · {_current.WarehouseName}"));
        doc.Meta.Add(new DocMeta("状态", StatusText(_current.Status)));
        doc.Meta.Add(new DocMeta("盘点进度", Progress(_current)));
        if (!string.IsNullOrWhiteSpace(_current.Remark)) doc.Meta.Add(new DocMeta("备注", _current.Remark!));
        // The table is built from the lines grid as it is currently shown, including any typed
        // values.
        return GridDocumentFactory.FromGrid(_itemsGrid, doc);
    }
}
