/*
 * Shows inventory batches in a paged grid filtered by part, warehouse and location, and offers
 * report printing and export plus spreadsheet stock import and export. On Load the page fetches
 * the part and warehouse lists, fills both combos with an "all" entry at index 0, then queries the
 * first page. Each query flattens the server's {items, total} JSON into a string-only DataTable
 * whose columns come from BatchColumns. The _parts and _whs lists are shared state: combo indices
 * map into _whs with an offset of one, and batch rows translate part and warehouse ids through
 * both lists. Reports page through all matching batches 200 at a time and end with a totals row.
 */
using System.Data;
using System.Text.Json;
using BOMInventoryClient.Dialogs;
using BOMInventoryClient.Documents;
using BOMInventoryClient.Services;
using BOMInventoryClient.Session;
using BOMInventoryClient.Ui;
using Serilog;

namespace BOMInventoryClient.Pages;

public sealed class InventoryQueryPage : UserControl
{
    private readonly ApiClient _api;
    private readonly UserSession _session;
    private readonly DataGridView _grid;
    private readonly ComboBox _partCombo;
    private readonly ComboBox _whCombo;
    private readonly TextBox _locationFilterBox;
    private readonly SecondaryButton _searchBtn;
    private readonly SecondaryButton _refreshBtn;
    private readonly SecondaryButton _printDocBtn;
    private readonly SecondaryButton _exportDocBtn;
    private readonly SecondaryButton _exportStockBtn;
    private readonly SecondaryButton _importStockBtn;
    private readonly PagerBar _pager;
    /// <summary>
    /// Maps each server field to the header used as the DataTable column name, and the order here
    /// is the column order in grid and report. The part_id, part_label and warehouse_id entries are
    /// filled from lookups, not read directly. Headers such as 内部编码, 批次ID, 在库数量 and 锁定数量 are looked
    /// up by name elsewhere, so renaming one breaks those lookups.
    /// </summary>
    private readonly static (string DtoField, string Header)[] BatchColumns =
    {
        ("id", "批次ID"), ("part_id", "内部编码"), ("part_label", "型号"),
        ("warehouse_id", "仓库"), ("batch_no", "批次号"), ("location_code", "库位"),
        ("quantity_on_hand", "在库数量"), ("quantity_locked", "锁定数量"),
        ("unit_cost", "单价"), ("received_at", "入库时间"), ("expiry_date", "有效期"),
    };
    /// <summary>
    /// Total reported by the server for the last applied query, or the grid's row count when the
    /// reply has no numeric total; passed to the pager.
    /// </summary>
    private int _total;
    /// <summary>
    /// One-based page number sent to the server; search, refresh and the pager set it before each
    /// load.
    /// </summary>
    private int _page = 1;
    private int _pageSize = 50;
    /// <summary>
    /// Incremented by each LoadDataAsync call, so a reply can tell whether a newer call started
    /// while it was awaited.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// Filled by LoadOptionsAsync; _whs[i] corresponds to _whCombo item i + 1 because item 0 is the
    /// all-warehouses entry.
    /// </summary>
    private List<PartDto> _parts = new();
    private List<WarehouseDto> _whs = new();

    /// <summary>
    /// Builds the whole layout in code and wires every event; no data is requested until the Load
    /// event fires.
    /// </summary>
    public InventoryQueryPage(ApiClient api, UserSession session)
    {
        _api = api;
        _session = session;
        Dock = DockStyle.Fill;
        BackColor = UiTheme.BgApp;

        var frame = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(24, 20, 24, 16),
            ColumnCount = 1,
            RowCount = 4
        };
        // Heading 36 px, spacer 12 px, toolbar 44 px; the grid card takes all remaining height.
        frame.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        frame.RowStyles.Add(new RowStyle(SizeType.Absolute, 12));
        frame.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        frame.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var head = new Panel { Dock = DockStyle.Fill };
        var title = new Label
        {
            Text = "库存查询", Font = UiTheme.FontHeading, ForeColor = UiTheme.TextPrimary,
            Dock = DockStyle.Left, TextAlign = ContentAlignment.MiddleLeft, AutoSize = false, Width = 200
        };
        var subtitle = new Label
        {
            Text = "按器件 / 仓库查看批次库存", Font = UiTheme.FontBody, ForeColor = UiTheme.TextSecondary,
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft
        };
        // WinForms docks the last-added control first, so the Left-docked title takes its 200 px
        // before the Fill subtitle takes the rest.
        head.Controls.Add(subtitle);
        head.Controls.Add(title);
        frame.Controls.Add(head, 0, 0);
        // Empty panel that occupies the 12 px spacer row.
        frame.Controls.Add(new Panel(), 0, 1);

        // 工具栏
        var toolbar = new Panel { Dock = DockStyle.Fill };
        // DropDown lets the user type a code or description; the typed text is resolved to a part
        // by ResolvePartId.
        _partCombo = new ComboBox
        {
            Font = UiTheme.FontInput, FlatStyle = FlatStyle.Flat,
            DropDownStyle = ComboBoxStyle.DropDown, Width = 240, Height = 32,
            Location = new Point(0, 6)
        };
        // DropDownList keeps the text bound to an item, so SelectedIndex always maps cleanly into
        // _whs.
        _whCombo = new ComboBox
        {
            Font = UiTheme.FontInput, FlatStyle = FlatStyle.Flat,
            DropDownStyle = ComboBoxStyle.DropDownList, Width = 200, Height = 32,
            Location = new Point(250, 6)
        };
        _locationFilterBox = UiTheme.MakeLineInput("按库位筛选");
        _locationFilterBox.Width = 160;
        _locationFilterBox.Height = 32;
        _searchBtn = new SecondaryButton
        {
            Text = "查询", Icon = AppIcon.Search,
            Width = 92, Height = 32, Location = new Point(630, 6)
        };
        _refreshBtn = new SecondaryButton
        {
            Text = "刷新", Icon = AppIcon.Refresh,
            Width = 84, Height = 32, Location = new Point(730, 6)
        };
        _exportDocBtn = new SecondaryButton
        {
            Text = "导出报表", Icon = AppIcon.Download, Width = 108, Height = 32,
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        _printDocBtn = new SecondaryButton
        {
            Text = "打印报表", Icon = AppIcon.Document, Width = 108, Height = 32,
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        _exportStockBtn = new SecondaryButton
        {
            Text = "导出库存", Icon = AppIcon.Download, Width = 104, Height = 32,
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        _importStockBtn = new SecondaryButton
        {
            Text = "导入库存", Icon = AppIcon.Upload, Width = 104, Height = 32,
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };

        var locWrap = new Panel
        {
            Width = 160, Height = 32, Location = new Point(460, 6),
            BackColor = UiTheme.BgApp
        };
        locWrap.Controls.Add(_locationFilterBox);
        // Draws the underline 2 px above the bottom edge: primary colour at 2 px wide while the
        // box has focus, border colour at 1 px otherwise.
        locWrap.Paint += (_, e) =>
        {
            using var pen = new Pen(_locationFilterBox.Focused ? UiTheme.Primary : UiTheme.BorderStrong,
                _locationFilterBox.Focused ? 2 : 1);
            e.Graphics.DrawLine(pen, 0, locWrap.Height - 2, locWrap.Width, locWrap.Height - 2);
        };
        _locationFilterBox.Dock = DockStyle.Fill;
        _locationFilterBox.Location = new Point(0, 0);

        toolbar.Controls.Add(_refreshBtn);
        toolbar.Controls.Add(_searchBtn);
        toolbar.Controls.Add(locWrap);
        toolbar.Controls.Add(_whCombo);
        toolbar.Controls.Add(_partCombo);
        toolbar.Controls.Add(_exportDocBtn);
        toolbar.Controls.Add(_printDocBtn);
        toolbar.Controls.Add(_exportStockBtn);
        toolbar.Controls.Add(_importStockBtn);
        // Lays the four right-anchored buttons out from the right edge with 8 px gaps. For a 1000
        // px toolbar: export report at 892, print at 776, export stock at 664, import at 556.
        toolbar.Resize += (_, _) =>
        {
            _exportDocBtn.Location = new Point(toolbar.Width - _exportDocBtn.Width, 6);
            _printDocBtn.Location = new Point(toolbar.Width - _exportDocBtn.Width - _printDocBtn.Width - 8, 6);
            _exportStockBtn.Location = new Point(
                toolbar.Width - _exportDocBtn.Width - _printDocBtn.Width - _exportStockBtn.Width - 16, 6);
            _importStockBtn.Location = new Point(
                toolbar.Width - _exportDocBtn.Width - _printDocBtn.Width - _exportStockBtn.Width - _importStockBtn.Width - 24, 6);
        };
        frame.Controls.Add(toolbar, 0, 2);

        // grid + pager
        var card = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.BgCard };
        var gridFrame = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        gridFrame.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        gridFrame.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));

        _grid = new DataGridView { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None };
        UiTheme.StyleDataGridView(_grid);
        GridHelper.EnableSequenceAndSorting(_grid, "批次ID");
        // The "invquery" key must match the one passed to Apply after each data bind.
        GridColumnsPersistence.Attach(_grid, "invquery");
        gridFrame.Controls.Add(_grid, 0, 0);

        _pager = new PagerBar { Dock = DockStyle.Fill };
        gridFrame.Controls.Add(_pager, 0, 1);
        card.Controls.Add(gridFrame);
        frame.Controls.Add(card, 0, 3);

        Controls.Add(frame);

        // Search and refresh behave the same: back to page 1 and reload with the current filters.
        _searchBtn.Click += (_, _) => { _page = 1; _ = LoadDataAsync(); };
        _refreshBtn.Click += (_, _) => { _page = 1; _ = LoadDataAsync(); };
        _printDocBtn.Click += (_, _) => _ = OnPrintOrExportAsync(false);
        _exportDocBtn.Click += (_, _) => _ = OnPrintOrExportAsync(true);
        _exportStockBtn.Click += (_, _) => _ = OnExportStockAsync();
        _importStockBtn.Click += (_, _) => _ = OnImportStockAsync();
        // The pager already holds the new page number; it is copied into _page before loading.
        _pager.PrevClicked += () => { _page = _pager.Page; _ = LoadDataAsync(); };
        _pager.NextClicked += () => { _page = _pager.Page; _ = LoadDataAsync(); };
        // Header cells report RowIndex -1, so double-clicking a header does not open the editor.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) OnEditPart(); };

        // Both handlers start on Load; the first runs until its first await before the second
        // begins, so the option load and the permission check overlap.
        Load += async (_, _) => await LoadOptionsAsync();
        // 权限驱动导入/导出按钮显隐：默认显示，异步查询到无权限再隐藏
        Load += async (_, _) => await ApplyPermissionVisibilityAsync();
    }

    /// <summary>
    /// 库存导入/导出按钮按权限显隐：仅当当前账号拥有 inventory.import / inventory.export
    /// 时才可见。查询权限失败时不隐藏（保持默认可见）。
    /// </summary>
    private async Task ApplyPermissionVisibilityAsync()
    {
        try
        {
            var perms = await _api.Api.GetMyPermissionsAsync();
            // A failed or empty reply leaves both buttons as they are; a successful reply without
            // keys hides both.
            if (perms is not { Code: 0, Data: not null }) return;
            var keys = perms.Data.Keys ?? Array.Empty<string>();
            _importStockBtn.Visible = keys.Contains("inventory.import");
            _exportStockBtn.Visible = keys.Contains("inventory.export");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "加载功能权限失败，库存导入/导出按钮保持默认可见");
        }
    }

    /// <summary>
    /// Opens the part editor for the current row, matching its 内部编码 cell against _parts by
    /// InternalCode.
    /// </summary>
    private void OnEditPart()
    {
        if (_grid.CurrentRow == null || _grid.CurrentRow.Index < 0) return;
        // The cell holds InternalCode when the row's part was found in _parts, or the raw part id
        // otherwise; in that case no part matches and nothing opens.
        var code = _grid.CurrentRow.Cells["内部编码"]?.Value?.ToString();
        if (string.IsNullOrWhiteSpace(code)) return;
        var part = _parts.FirstOrDefault(x => string.Equals(x.InternalCode, code, StringComparison.OrdinalIgnoreCase));
        if (part == null) return;
        using var dlg = new PartEditDialog(_api, part);
        if (dlg.ShowDialog(ParentForm) == DialogResult.OK)
        {
            // LoadOptionsAsync ends with its own LoadDataAsync, so two queries start here and only
            // the later reply is applied.
            _ = LoadDataAsync();
            _ = LoadOptionsAsync();
        }
    }

    /// <summary>
    /// Reloads both lists, rebuilds both combos and then queries data; any exception shows a
    /// message and stops wherever it occurred.
    /// </summary>
    private async Task LoadOptionsAsync()
    {
        try
        {
            _parts = await _api.Api.ListAllPartsAsync();
            var whRes = await _api.Api.ListWarehousesAsync(null);
            // The warehouse list is replaced only on a successful reply; otherwise the previous
            // _whs is kept.
            if (whRes.Code == 0 && whRes.Data != null) _whs = whRes.Data.ToList();

            _partCombo.Items.Clear();
            _partCombo.Items.Add("全部器件");
            foreach (var p in _parts)
                _partCombo.Items.Add(p.InternalCode + " · " + PartDisplay.Label(p));
            // A new filter helper is attached on each call; its item source is a lambda, so it
            // reads whatever _parts holds when it runs.
            _ = new ComboFilterHelper(_partCombo,
                () => _parts.Select(p => p.InternalCode + " · " + PartDisplay.Label(p)).ToList());
            // Resetting both combos to index 0 means a reload after an edit or import returns the
            // filters to all parts and all warehouses.
            _partCombo.SelectedIndex = 0;

            _whCombo.Items.Clear();
            _whCombo.Items.Add("全部仓库");
            foreach (var w in _whs)
                _whCombo.Items.Add(w.Code + " · " + w.Name);
            _whCombo.SelectedIndex = 0;

            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("加载选项失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Two passes. The first returns the earliest part whose combo text or internal code equals the
    /// input, ignoring case. Only if none does, the second returns the earliest part whose code or
    /// description contains it. For "R10", a part coded R10 wins over an earlier R100. Blank input
    /// or no match gives -1.
    /// </summary>
    private int FindPartIndex(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return -1;
        var t = text.Trim();
        for (var i = 0; i < _parts.Count; i++)
        {
            var p = _parts[i];
            var itemText = p.InternalCode + " · " + PartDisplay.Label(p);
            if (string.Equals(itemText, t, StringComparison.OrdinalIgnoreCase)) return i;
            if (string.Equals(p.InternalCode, t, StringComparison.OrdinalIgnoreCase)) return i;
        }
        for (var i = 0; i < _parts.Count; i++)
        {
            var p = _parts[i];
            if ((p.InternalCode ?? "").Contains(t, StringComparison.OrdinalIgnoreCase) ||
                (p.Description ?? "").Contains(t, StringComparison.OrdinalIgnoreCase))
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Null means no part filter; text that matches no part also gives null, which queries all
    /// parts.
    /// </summary>
    private long? ResolvePartId()
    {
        var text = _partCombo.Text.Trim();
        if (string.IsNullOrEmpty(text) || text == "全部器件") return null;
        var idx = FindPartIndex(text);
        return idx >= 0 ? _parts[idx].Id : null;
    }

    private async Task LoadDataAsync()
    {
        // Filters are read before the await, so edits made while a request is in flight apply only
        // to the next query.
        var partId = ResolvePartId();
        var whId = _whCombo.SelectedIndex > 0 ? _whs[_whCombo.SelectedIndex - 1].Id : (int?)null;
        // Blank location text is sent as null; other text is trimmed.
        var loc = string.IsNullOrWhiteSpace(_locationFilterBox.Text) ? null : _locationFilterBox.Text.Trim();
        var version = ++_loadVersion;

        Cursor = Cursors.WaitCursor;
        try
        {
            var res = await _api.Api.ListBatchesAsync(partId, whId, loc, _page, _pageSize);
            // A reply overtaken by a newer query (e.g. the reload after a part edit) is dropped.
            if (version != _loadVersion) return;
            // 清掉旧的数据源/列，避免重绑时残留多余列
            _grid.DataSource = null;
            // When the reply fails, the grid has already been cleared above, so it shows no rows
            // while the message is displayed.
            if (res.Code == 0 && res.Data != null)
            {
                // 后端返回 {items, total}，DataGridView 需扁平表格
                if (res.Data is JsonElement el && el.ValueKind == JsonValueKind.Object &&
                    el.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
                {
                    _grid.DataSource = BuildBatchTable(items);
                    // With a numeric total of 230 and a page size of 50, the pager can offer five
                    // pages even though only 50 rows are bound.
                    _total = el.TryGetProperty("total", out var t) && t.ValueKind == JsonValueKind.Number
                        ? t.GetInt32() : _grid.Rows.Count;
                }
            }
            else
            {
                MessageBox.Show(res.Msg, "查询失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // DataBind（含排序）后恢复持久化的排序/选择
            GridColumnsPersistence.Apply(_grid, "invquery");
            RenderPager();
        }
        catch (Exception ex)
        {
            MessageBox.Show("查询失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    private void RenderPager()
    {
        // The pager computes its page count and button states from these three values.
        _pager.UpdateState(_page, _pageSize, _total);
    }

    /// <summary>按当前器件/仓库筛选拉取全部库存批次（跨页），用于报表打印 / 导出。</summary>
    private async Task<(DataTable? Data, int Total)> FetchAllBatchesAsync(long? partId, int? whId)
    {
        DataTable? dt = null;
        var total = 0;
        const int pageSize = 200;
        for (var page = 1;; page++)
        {
            var res = await _api.Api.ListBatchesAsync(partId, whId, null, page, pageSize);
            // Any failed or malformed page throws with the server message, which aborts the whole
            // report instead of returning partial rows.
            if (res.Code != 0 || res.Data is not JsonElement el ||
                el.ValueKind != JsonValueKind.Object ||
                !el.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
                throw new InvalidOperationException(res.Msg);
            // Total is re-read from every page, so the stop test uses the latest count the server
            // reports.
            total = el.TryGetProperty("total", out var t) && t.ValueKind == JsonValueKind.Number
                ? t.GetInt32() : items.GetArrayLength();
            // The table is created once and each page's rows are appended to it.
            dt ??= NewBatchTable();
            AppendBatchRows(dt, items);
            if (dt.Rows.Count >= total || items.GetArrayLength() == 0) break;
        }
        return (dt, total);
    }

    /// <summary>
    /// Downloads the server's spreadsheet export, filtered only by the selected warehouse; the part
    /// and location filters are not sent.
    /// </summary>
    private async Task OnExportStockAsync()
    {
        var whId = _whCombo.SelectedIndex > 0 ? _whs[_whCombo.SelectedIndex - 1].Id : (int?)null;
        // 后端库存导出接口：GET /api/v1/inventory/export?warehouse_id=
        var url = "/api/v1/inventory/export" + (whId.HasValue ? $"?warehouse_id={whId.Value}" : "");
        using var sfd = new SaveFileDialog
        {
            Filter = "Excel 文件 (*.xlsx)|*.xlsx",
            FileName = $"库存导出_{DateTime.Now:yyyyMMdd_HHmm}.xlsx",
            AutoUpgradeEnabled = false,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            RestoreDirectory = true
        };
        // Cancelling the save dialog returns before any request is made.
        if (sfd.ShowDialog(ParentForm) != DialogResult.OK) return;
        Cursor = Cursors.WaitCursor;
        try
        {
            // 二进制下载（.xlsx bytes → 直接写盘）
            var bytes = await _api.DownloadFileAsync(url);
            await File.WriteAllBytesAsync(sfd.FileName, bytes);
            MessageBox.Show(
                $"已导出 {bytes.Length / 1024.0:F0} KB：\n{sfd.FileName}",
                "导出完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // Both download and write failures end here; the message text comes from
            // ApiErrors.Friendly.
            MessageBox.Show("导出失败：" + ApiErrors.Friendly(ex), "错误",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>库存导入：选 .xlsx/.xls/.csv 后 multipart 上传到所选默认仓库。</summary>
    private async Task OnImportStockAsync()
    {
        // Index 0 is the all-warehouses entry, which has no id to use as the default import
        // warehouse.
        if (_whCombo.SelectedIndex <= 0)
        {
            MessageBox.Show("请先在仓库下拉选择默认仓库（Excel 未含仓库列时将导入到该仓库）。", "提示",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var whId = _whs[_whCombo.SelectedIndex - 1].Id;
        using var ofd = new OpenFileDialog
        {
            Filter = "Excel 文件 (*.xlsx;*.xlsm)|*.xlsx;*.xlsm|Excel 97-2003 (*.xls)|*.xls|CSV (*.csv)|*.csv|所有文件 (*.*)|*.*",
            Title = "选择库存导入 Excel 文件",
            AutoUpgradeEnabled = false,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            RestoreDirectory = true
        };
        if (ofd.ShowDialog(ParentForm) != DialogResult.OK) return;

        // 二级对话框：选入库方式（入库累加 / 覆盖设置）并确认默认仓库
        var warehouse = _whCombo.Text;
        using var modeDlg = new StockImportModeDialog(ofd.FileName, warehouse);
        if (modeDlg.ShowDialog(ParentForm) != DialogResult.OK) return;

        Cursor = Cursors.WaitCursor;
        try
        {
            // Content type follows the extension: .csv and .xls get their own types, and every
            // other extension, .xlsm included, is sent with the .xlsx type.
            var contentType = Path.GetExtension(ofd.FileName).ToLowerInvariant() switch
            {
                ".csv" => "text/csv",
                ".xls" => "application/vnd.ms-excel",
                _ => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
            };
            // The mode string from the dialog goes into the query as-is; "overwrite" is also what
            // selects the overwrite label below.
            var path = $"/api/v1/inventory/in/import?warehouse_id={whId}&mode={modeDlg.Mode}";
            var res = await _api.UploadFileAsync(
                path, ofd.FileName, contentType);
            // A null reply, a non-zero code or missing data all count as failure and show the
            // server message when there is one.
            if (res == null || res.Code != 0 || res.Data == null)
            {
                MessageBox.Show(res?.Msg ?? "导入失败", "导入失败",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            var d = res.Data;
            // Only the first 20 skip reasons are listed, each on its own indented line.
            var errs = d.Errors is { Length: > 0 }
                ? "\n跳过原因：\n  - " + string.Join("\n  - ", d.Errors.Take(20))
                : "";
            var modeLabel = modeDlg.Mode == "overwrite" ? "覆盖设置" : "入库累加";
            MessageBox.Show(
                $"导入完成（{modeLabel}）：共 {d.Total} 行，成功 {d.Imported} 行，跳过 {d.Skipped} 行，新建器件 {d.CreatedParts} 个。{errs}",
                "库存导入结果", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Reloading options also reloads data and resets both filters to all.
            await LoadOptionsAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("导入失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>
    /// Shared by print and export: export true saves a spreadsheet, false opens a print preview of
    /// the same document.
    /// </summary>
    private async Task OnPrintOrExportAsync(bool export)
    {
        // Filters are resolved before the await so the report matches what was selected when the
        // button was clicked.
        var partId = ResolvePartId();
        var whId = _whCombo.SelectedIndex > 0 ? _whs[_whCombo.SelectedIndex - 1].Id : (int?)null;

        Cursor = Cursors.WaitCursor;
        try
        {
            // 按当前器件 / 仓库筛选拉取全量批次后构建报表表格
            var (dt, total) = await FetchAllBatchesAsync(partId, whId);
            if (dt == null || dt.Rows.Count == 0)
            {
                MessageBox.Show("当前筛选条件下没有可导出/打印的库存记录", "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var doc = BuildReportDocument(dt, total, partId);
            if (export) DocumentActions.Export(this, doc, $"库存报表_{DateTime.Now:yyyyMMdd_HHmm}.xlsx");
            else DocumentActions.ShowPreview(this, doc);
        }
        catch (Exception ex)
        {
            MessageBox.Show("生成报表失败：" + ApiErrors.Friendly(ex), "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>把当前库存查询（DataTable/BuildBatchTable 输出列）转为统一表格报表。</summary>
    private BOMInventoryClient.Documents.TableDocument BuildReportDocument(DataTable dt, int total, long? partId)
    {
        // Filter entries are inserted at positions 0 and 1 so they come before the meta items that
        // Create added; the record count is appended last.
        var doc = DocumentActions.Create("库存报表", _session);
        doc.Landscape = true;
        doc.Meta.Insert(0, new BOMInventoryClient.Documents.DocMeta("器件筛选",
            partId != null ? _partCombo.Text : "全部器件"));
        doc.Meta.Insert(1, new BOMInventoryClient.Documents.DocMeta("仓库筛选",
            _whCombo.SelectedIndex > 0 ? _whCombo.Text : "全部仓库"));
        doc.Meta.Add(new BOMInventoryClient.Documents.DocMeta("记录总数", total.ToString()));

        var rightAlign = new HashSet<string> { "在库数量", "锁定数量", "单价" };
        // The batch id column is left out of columns, rows and the summary alike, so all three
        // stay aligned.
        var skipCols = new HashSet<string> { "批次ID" };
        foreach (DataColumn c in dt.Columns)
        {
            if (skipCols.Contains(c.ColumnName)) continue;
            doc.AddColumn(c.ColumnName,
                c.ColumnName == "内部编码" ? 16 : c.ColumnName == "型号" ? 22 : c.ColumnName == "仓库" ? 12 : (double?)null,
                null, rightAlign.Contains(c.ColumnName) ? BOMInventoryClient.Documents.DocAlign.Right : BOMInventoryClient.Documents.DocAlign.Left);
        }
        double onHand = 0, locked = 0;
        foreach (DataRow r in dt.Rows)
        {
            var vals = new List<string?>();
            foreach (DataColumn c in dt.Columns)
            {
                if (skipCols.Contains(c.ColumnName)) continue;
                vals.Add(r[c]?.ToString());
            }
            doc.AddRow(vals.ToArray());
            // Quantities that do not parse as numbers, including empty cells, add nothing to the
            // totals.
            if (double.TryParse(r["在库数量"]?.ToString(), out var oh)) onHand += oh;
            if (double.TryParse(r["锁定数量"]?.ToString(), out var lk)) locked += lk;
        }
        var sum = new List<string>();
        var first = true;
        foreach (DataColumn c in dt.Columns)
        {
            if (skipCols.Contains(c.ColumnName)) continue;
            // The first visible column holds the 合计 label instead of a value.
            if (first) { sum.Add("合计"); first = false; continue; }
            // Whole totals print as integers, others with up to two decimals: 12.0 gives "12",
            // 12.5 gives "12.5" and 3.456 gives "3.46".
            sum.Add(c.ColumnName == "在库数量" ? (onHand == Math.Floor(onHand) ? ((long)onHand).ToString() : onHand.ToString("0.##")) :
                    c.ColumnName == "锁定数量" ? (locked == Math.Floor(locked) ? ((long)locked).ToString() : locked.ToString("0.##")) : "");
        }
        doc.AddSummaryRow(sum.ToArray());
        return doc;
    }

    /// <summary>构建批次扁平表（每列对应 BatchColumns 中的表头，均为字符串列）。</summary>
    private DataTable NewBatchTable()
    {
        var dt = new DataTable();
        foreach (var (dtoField, header) in BatchColumns)
            dt.Columns.Add(header, typeof(string));
        return dt;
    }

    private void AppendBatchRows(DataTable dt, JsonElement itemsEl)
    {
        // Missing or null properties become "", numbers keep their raw JSON text so the server's
        // formatting is preserved, and strings are returned as they are.
        static string Get(JsonElement item, string key)
        {
            if (!item.TryGetProperty(key, out var v) || v.ValueKind == JsonValueKind.Null) return "";
            return v.ValueKind == JsonValueKind.Number ? v.GetRawText() : v.GetString() ?? "";
        }

        foreach (var item in itemsEl.EnumerateArray())
        {
            var pid = Get(item, "part_id");
            // Defaults to the raw id and an empty label; both are replaced only when the id is
            // found in _parts.
            string? partCode = pid, partLabel = "";
            if (long.TryParse(pid, out var pidVal))
            {
                var p = _parts.FirstOrDefault(x => x.Id == pidVal);
                if (p != null) { partCode = p.InternalCode; partLabel = p.ManufacturerPn ?? ""; }
            }
            var wid = Get(item, "warehouse_id");
            // The warehouse id becomes its name when found in _whs; otherwise the id text stays.
            if (int.TryParse(wid, out var widVal))
            {
                var w = _whs.FirstOrDefault(x => x.Id == widVal); if (w != null) wid = w.Name;
            }
            var vals = new List<string?>();
            foreach (var (dtoField, _) in BatchColumns)
            {
                string? raw;
                switch (dtoField)
                {
                    case "part_id": raw = partCode; break;
                    case "part_label": raw = partLabel; break;
                    case "warehouse_id": raw = wid; break;
                    default: raw = Get(item, dtoField); break;
                }
                var disp = raw;
                // A timestamp of at least 19 characters is cut to date and time to the second,
                // with the ISO "T" separator replaced by a space; shorter values stay unchanged.
                if (dtoField == "received_at" && disp.Length >= 19)
                    disp = disp[..19].Replace('T', ' ');
                vals.Add(disp);
            }
            dt.Rows.Add(vals.ToArray());
        }
    }

    /// <summary>
    /// Builds a table for one page of results; FetchAllBatchesAsync instead appends several pages
    /// into a single table.
    /// </summary>
    private DataTable BuildBatchTable(JsonElement itemsEl)
    {
        var dt = NewBatchTable();
        AppendBatchRows(dt, itemsEl);
        return dt;
    }
}
