/*
 * Shows and edits the mapping between internal parts and supplier codes, shown as a sortable grid
 * with a supplier filter, add/edit/delete, Excel import and a reverse lookup. LoadAllAsync fills
 * the supplier combo and the part list, then LoadDataAsync fetches the codes for the chosen
 * supplier, or for every supplier in turn. RenderGrid joins each code with its supplier and part
 * to build the display rows. Combo index 0 means "all suppliers", and index i maps to _suppliers[i
 * - 1], so both lists must be rebuilt together. Each edit or import ends by calling LoadDataAsync
 * again, and _loadVersion stops an overtaken load from overwriting a newer one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using BOMInventoryClient.Services;
using BOMInventoryClient.Session;
using BOMInventoryClient.Ui;

namespace BOMInventoryClient.Pages;

/// <summary>
/// 编码对照表 page — view and manage part_supplier_codes mappings.
/// </summary>
public sealed class SupplierCodesPage : UserControl
{
    private readonly ApiClient _api;
    private readonly UserSession? _session;
    private readonly DataGridView _grid;
    private readonly ComboBox _supplierCombo;
    private readonly SecondaryButton _refreshBtn;
    private readonly PrimaryButton _addBtn;
    private readonly SecondaryButton _editBtn;
    private readonly SecondaryButton _importBtn;
    private readonly DangerButton _deleteBtn;
    private readonly TextBox _lookupBox;
    private readonly SecondaryButton _lookupBtn;
    private readonly Label _lookupResult;

    /// <summary>
    /// Kept in the same order as the combo entries after "全部供应商", so SelectedSupplierId can index
    /// it with SelectedIndex - 1.
    /// </summary>
    private List<SupplierDto> _suppliers = new();
    /// <summary>
    /// The raw codes behind the grid; CurrentRow finds the selected record here by the grid's ID
    /// column.
    /// </summary>
    private List<PartSupplierCodeDto>? _currentItems;
    /// <summary>
    /// Used by RenderGrid to show internal code and model for each row; while it is null, rows show
    /// "#&lt;PartId&gt;" and an empty model.
    /// </summary>
    private List<PartDto>? _allParts;
    /// <summary>
    /// Incremented at the start of every LoadDataAsync; a load only writes its result if the
    /// counter still holds the value it took.
    /// </summary>
    private int _loadVersion;

    public SupplierCodesPage(ApiClient api, UserSession? session = null)
    {
        _api = api; _session = session;
        Dock = DockStyle.Fill;
        BackColor = UiTheme.BgApp;
        // Four rows: 36 px header, 12 px spacer, 80 px two-line toolbar, and the grid taking the
        // rest.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24, 20, 24, 16), ColumnCount = 1, RowCount = 4 };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 12));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 80)); // toolbar
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // grid
        var header = new Panel { Dock = DockStyle.Fill };
        var title = new Label { Text = "编码对照表", Font = UiTheme.FontHeading, ForeColor = UiTheme.TextPrimary, Dock = DockStyle.Left, TextAlign = ContentAlignment.MiddleLeft, AutoSize = false, Width = 200 };
        var sub = new Label { Text = "器件内部编码与供应商编号的对照关系", Font = UiTheme.FontBody, ForeColor = UiTheme.TextSecondary, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        // The fill label is added before the left-docked title, so the title keeps its 200 px on
        // the left and the subtitle fills what remains.
        header.Controls.Add(sub); header.Controls.Add(title);
        // The empty panel fills the 12 px spacer row.
        layout.Controls.Add(header, 0, 0); layout.Controls.Add(new Panel(), 0, 1);
        var toolbar = new Panel { Dock = DockStyle.Fill };
        // Row 1: supplier filter + action buttons (right-aligned)
        var supLabel = new Label { Text = "供应商：", Font = UiTheme.FontBody, ForeColor = UiTheme.TextSecondary, AutoSize = true, Location = new Point(0, 10) };
        // DropDownList allows only listed entries, so SelectedIndex is the only thing the other
        // methods read.
        _supplierCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = UiTheme.FontInput, Width = 180, Height = 32, Location = new Point(65, 6), FlatStyle = FlatStyle.Flat };
        _refreshBtn = new SecondaryButton { Text = "刷新", Icon = AppIcon.Refresh, Width = 68, Height = 32, Location = new Point(255, 6) };
        // Right-aligned buttons in row 1 — must be initialized alongside the rest of
        // the readonly buttons BEFORE the Resize handler is wired below.
        _addBtn = new PrimaryButton { Text = "新增编码", Icon = AppIcon.Plus, Width = 100, Height = 32, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        _importBtn = new SecondaryButton { Text = "导入 Excel", Icon = AppIcon.Download, Width = 112, Height = 32, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        _editBtn = new SecondaryButton { Text = "编辑", Icon = AppIcon.Edit, Width = 80, Height = 32, Anchor = AnchorStyles.Top | AnchorStyles.Right, Enabled = false };
        _deleteBtn = new DangerButton { Text = "删除", Icon = AppIcon.Delete, Width = 80, Height = 32, Anchor = AnchorStyles.Top | AnchorStyles.Right, Enabled = false };
        // Row 2: reverse lookup (left) + print/export (right)
        var lookupLabel = new Label { Text = "反查：", Font = UiTheme.FontBody, ForeColor = UiTheme.TextSecondary, AutoSize = true, Location = new Point(0, 50) };
        _lookupBox = new TextBox { Font = UiTheme.FontInput, BorderStyle = BorderStyle.FixedSingle, Width = 160, Height = 32, PlaceholderText = "输入供应商编码", Location = new Point(45, 42) };
        _lookupBtn = new SecondaryButton { Text = "反查", Icon = AppIcon.Search, Width = 72, Height = 32, Location = new Point(213, 42) };
        _lookupResult = new Label { Text = "", Font = UiTheme.FontSmall, ForeColor = UiTheme.TextSecondary, AutoSize = true, Location = new Point(295, 50) };
        (SecondaryButton docPrintBtn, SecondaryButton docExportBtn) = Documents.DocumentActions.CreateButtons(BuildDoc);
        docPrintBtn.Height = docExportBtn.Height = 32;
        docPrintBtn.Anchor = docExportBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Placeholder positions; the Resize handler below sets the real right-aligned ones.
        docPrintBtn.Location = new Point(0, 42); docExportBtn.Location = new Point(0, 42);
        // Lays out the right-aligned buttons from the right edge with 8 px gaps. For a 900 px
        // toolbar: delete 820, edit 732, import 612, add 504 on the first line, and print 792,
        // export 676 on the second.
        toolbar.Resize += (_,_) =>
        {
            _deleteBtn.Location = new System.Drawing.Point(toolbar.Width - 80, 6);
            _editBtn.Location = new System.Drawing.Point(toolbar.Width - 80 - 8 - 80, 6);
            _importBtn.Location = new System.Drawing.Point(toolbar.Width - 80 - 8 - 80 - 8 - 112, 6);
            _addBtn.Location = new System.Drawing.Point(toolbar.Width - 80 - 8 - 80 - 8 - 112 - 8 - 100, 6);
            docPrintBtn.Location = new Point(toolbar.Width - 108, 42);
            docExportBtn.Location = new Point(toolbar.Width - 108 - 8 - 108, 42);
        };
        toolbar.Controls.Add(docPrintBtn); toolbar.Controls.Add(docExportBtn);
        toolbar.Controls.Add(_lookupResult); toolbar.Controls.Add(_lookupBtn); toolbar.Controls.Add(_lookupBox); toolbar.Controls.Add(lookupLabel);
        toolbar.Controls.Add(_deleteBtn); toolbar.Controls.Add(_editBtn); toolbar.Controls.Add(_importBtn); toolbar.Controls.Add(_addBtn);
        toolbar.Controls.Add(_refreshBtn); toolbar.Controls.Add(_supplierCombo); toolbar.Controls.Add(supLabel);
        layout.Controls.Add(toolbar, 0, 2);
        var gridPanel = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.BgCard };
        _grid = new DataGridView { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None };
        UiTheme.StyleDataGridView(_grid);
        GridHelper.EnableSequenceAndSorting(_grid, "ID");
        // 用户调整过的列宽/排序自动持久化（每个页面独立的 key）
        GridColumnsPersistence.Attach(_grid, "supplier_codes");
        gridPanel.Controls.Add(_grid);
        layout.Controls.Add(gridPanel, 0, 3);
        Controls.Add(layout);

        // Changing the supplier reloads only the codes, while refresh also reloads the suppliers
        // and parts.
        _supplierCombo.SelectedIndexChanged += (_,_) => _ = LoadDataAsync();
        _refreshBtn.Click += (_,_) => _ = LoadAllAsync();
        _addBtn.Click += (_,_) => OnAdd();
        _editBtn.Click += (_,_) => OnEdit();
        _deleteBtn.Click += (_,_) => OnDelete();
        _importBtn.Click += (_,_) => _ = OnImportAsync();
        _lookupBtn.Click += (_,_) => _ = OnLookupAsync();
        _lookupBox.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) _ = OnLookupAsync(); };
        _grid.SelectionChanged += (_,_) => UpdateActionButtons();
        _grid.CellDoubleClick += (_,_) => OnEdit();
        // Starts the first full load when the page is shown.
        Load += async (_,_) => await LoadAllAsync();
    }

    /// <summary>
    /// Returns null after a notice when the grid is empty. Otherwise it adds the supplier filter as
    /// the first meta entry and the row count as the last, and builds the table from the grid as
    /// currently shown.
    /// </summary>
    private Documents.TableDocument? BuildDoc()
    {
        if (_grid.Rows.Count == 0) { MessageBox.Show("当前没有可导出/打印的数据", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return null; }
        var doc = Documents.DocumentActions.Create("编码对照表", _session);
        // Index 0 ("all") and -1 (nothing selected) are both labelled as all suppliers.
        var cur = _supplierCombo.SelectedIndex <= 0 ? "全部供应商" : (_supplierCombo.SelectedItem?.ToString() ?? "全部供应商");
        doc.Meta.Insert(0, new Documents.DocMeta("供应商", cur));
        doc.Meta.Add(new Documents.DocMeta("记录数", _grid.Rows.Count.ToString()));
        return Documents.GridDocumentFactory.FromGrid(_grid, doc);
    }

    private async Task OnImportAsync()
    {
        // The upload sends one supplier_id, so import needs a specific supplier rather than "all".
        var sid = SelectedSupplierId;
        if (sid == null)
        {
            MessageBox.Show("请先在「供应商」下拉中选择目标供应商，导入会批量挂到该供应商下。",
                "请选择供应商", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var ofd = new OpenFileDialog
        {
            Filter = "Excel 文件 (*.xlsx;*.xlsm)|*.xlsx;*.xlsm|Excel 97-2003 (*.xls)|*.xls|CSV (*.csv)|*.csv|所有文件 (*.*)|*.*",
            Title = "选择编码对照表导入文件（首行需为表头：内部编码/型号 + 供应商编码）",
            AutoUpgradeEnabled = false,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            RestoreDirectory = true,
        };
        if (ofd.ShowDialog(ParentForm) != DialogResult.OK) return;

        Cursor = Cursors.WaitCursor;
        try
        {
            // Any extension other than .csv or .xls, including .xlsm and files picked through
            // "所有文件", is sent with the xlsx content type.
            var ext = System.IO.Path.GetExtension(ofd.FileName).ToLowerInvariant();
            var contentType = ext switch
            {
                ".csv" => "text/csv",
                ".xls" => "application/vnd.ms-excel",
                _ => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            };
            var resp = await _api.UploadFileAsync(
                "/api/v1/part_supplier_codes/import",
                ofd.FileName,
                contentType,
                ("supplier_id", sid.Value.ToString()));
            // A null response, a nonzero code or missing data all count as failure; the server
            // message is shown when there is one.
            if (resp?.Code != 0 || resp.Data == null)
            {
                MessageBox.Show(resp?.Msg ?? "导入失败", "导入失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            var result = resp.Data;
            // Only the first 20 skip reasons are listed, which keeps the message box a readable
            // size.
            var errMsg = result.Errors != null && result.Errors.Length > 0
                ? "\n跳过原因：\n  - " + string.Join("\n  - ", result.Errors.Take(20))
                : "";
            MessageBox.Show(
                $"导入完成：共 {result.Total} 条，成功 {result.Imported} 条，跳过 {result.Skipped} 条。{errMsg}",
                "导入结果", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Reloads the codes so the imported mappings appear.
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("导入失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { Cursor = Cursors.Default; }
    }

    /// <summary>
    /// Maps the combo index to a supplier id; for example, index 3 gives _suppliers[2].Id. Returns
    /// null for "all", for no selection, or when the index is past the end of the list.
    /// </summary>
    private int? SelectedSupplierId
    {
        get
        {
            if (_supplierCombo.SelectedIndex <= 0 || _suppliers == null) return null;
            var idx = _supplierCombo.SelectedIndex - 1;
            if (idx < 0 || idx >= _suppliers.Count) return null;
            return _suppliers[idx].Id;
        }
    }

    private async Task LoadAllAsync()
    {
        Cursor = Cursors.WaitCursor;
        try
        {
            var sResp = await _api.Api.ListSuppliersAsync(null, 1, 200);
            // When the request fails, the list is empty and the combo offers only "全部供应商".
            _suppliers = (sResp.Code == 0 && sResp.Data != null) ? sResp.Data.Items.ToList() : new List<SupplierDto>();
            _supplierCombo.Items.Clear();
            _supplierCombo.Items.Add("全部供应商");
            foreach (var s in _suppliers) _supplierCombo.Items.Add($"{s.Code} - {s.Name}");
            // Setting the index after Clear can raise SelectedIndexChanged and start a
            // LoadDataAsync before _allParts is loaded. The LoadDataAsync call below raises the
            // version, so that earlier load drops its result.
            _supplierCombo.SelectedIndex = 0;

            // Parts are fetched once here and reused for name lookup and for the edit dialog.
            _allParts = await _api.Api.ListAllPartsAsync();
            await LoadDataAsync();
        }
        catch (Exception ex) { MessageBox.Show("加载数据失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { Cursor = Cursors.Default; }
    }

    private async Task LoadDataAsync()
    {
        // A load that a newer one (another supplier picked) has overtaken drops its result.
        var version = ++_loadVersion;
        Cursor = Cursors.WaitCursor;
        try
        {
            // The supplier is read before any await, so a load always belongs to the selection
            // that started it.
            var sid = SelectedSupplierId;
            if (sid == null)
            {
                // Load from all suppliers by iterating
                if (_suppliers == null || _suppliers.Count == 0) { _currentItems = new List<PartSupplierCodeDto>(); RenderGrid(); return; }
                var all = new List<PartSupplierCodeDto>();
                // Requests run one after another, one per supplier. A response with a nonzero code
                // is skipped silently, while an exception aborts the whole load.
                foreach (var supplier in _suppliers)
                {
                    var resp = await _api.Api.ListSupplierCodesAsync(supplier.Id);
                    if (resp.Code == 0 && resp.Data != null) all.AddRange(resp.Data.Items);
                }
                // Checked only after every request has finished, so a superseded "all" load still
                // makes all its requests but discards the merged list.
                if (version != _loadVersion) return;
                _currentItems = all;
            }
            else
            {
                var resp = await _api.Api.ListSupplierCodesAsync(sid.Value);
                if (version != _loadVersion) return;
                _currentItems = (resp.Code == 0 && resp.Data != null) ? resp.Data.Items.ToList() : new List<PartSupplierCodeDto>();
            }
            // Button state is refreshed after rebinding because binding resets the current row.
            RenderGrid(); UpdateActionButtons();
        }
        catch (Exception ex) { MessageBox.Show("加载失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { Cursor = Cursors.Default; }
    }

    private void RenderGrid()
    {
        // Unbinding first makes sure the old rows and columns are released before the new list is
        // bound or the columns are cleared.
        _grid.DataSource = null;
        if (_currentItems == null || _currentItems.Count == 0)
        {
            // With no data the columns are removed too, so no stale headers remain.
            _grid.Columns.Clear();
            return;
        }

        var rows = _currentItems.Select(psc =>
        {
            // A supplier missing from _suppliers shows as "#<id>"; for example, SupplierId 7 gives
            // "#7".
            var supplier = _suppliers?.FirstOrDefault(s => s.Id == psc.SupplierId)?.Name ?? $"#{psc.SupplierId}";
            var part = _allParts?.FirstOrDefault(p => p.Id == psc.PartId);
            return new
            {
                ID = psc.Id,
                器件ID = psc.PartId,
                内部编码 = part?.InternalCode ?? $"#{psc.PartId}",
                型号 = part?.ManufacturerPn ?? "",
                供应商 = supplier,
                供应商编码 = psc.SupplierCode,
            };
        }).ToList();

        GridHelper.BindSortable(_grid, rows);
        // The lambda sets the default column widths, with the supplier column filling the leftover
        // space; each step is guarded by Contains, so a missing column is skipped.
        GridColumnsPersistence.Apply(_grid, "supplier_codes", () =>
        {
            if (_grid.Columns.Contains("ID")) _grid.Columns["ID"].Width = 60;
            if (_grid.Columns.Contains("器件ID")) _grid.Columns["器件ID"].Width = 70;
            if (_grid.Columns.Contains("内部编码")) _grid.Columns["内部编码"].Width = 140;
            if (_grid.Columns.Contains("型号")) _grid.Columns["型号"].Width = 160;
            if (_grid.Columns.Contains("供应商")) _grid.Columns["供应商"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (_grid.Columns.Contains("供应商编码")) _grid.Columns["供应商编码"].Width = 140;
        });
    }

    private void UpdateActionButtons()
    {
        // Edit and delete need both a current grid row and loaded data.
        var hasSel = _grid.CurrentRow != null && _currentItems != null && _currentItems.Count > 0;
        _editBtn.Enabled = hasSel; _deleteBtn.Enabled = hasSel;
    }

    private PartSupplierCodeDto? CurrentRow
    {
        get
        {
            var r = _grid.CurrentRow;
            if (r == null || _currentItems == null) return null;
            // The record is found by the ID cell rather than by row position, so the match still
            // holds after the user sorts the grid.
            var id = GridHelper.GetRowValue<long>(_grid, r.Index, "ID");
            return _currentItems.FirstOrDefault(p => p.Id == id);
        }
    }

    private void OnAdd()
    {
        // The dialog receives the already loaded supplier and part lists. The codes reload only if
        // it closes with OK.
        using var dlg = new SupplierCodeEditDialog(_api, _suppliers, _allParts);
        if (dlg.ShowDialog(ParentForm) == DialogResult.OK) _ = LoadDataAsync();
    }

    private void OnEdit()
    {
        var row = CurrentRow; if (row == null) return;
        // Passing the existing record opens the same dialog in edit mode.
        using var dlg = new SupplierCodeEditDialog(_api, _suppliers, _allParts, row);
        if (dlg.ShowDialog(ParentForm) == DialogResult.OK) _ = LoadDataAsync();
    }

    /// <summary>
    /// It is async void because it is called from a click handler, and every failure after the
    /// await is caught here.
    /// </summary>
    private async void OnDelete()
    {
        var row = CurrentRow; if (row == null) return;
        if (MessageBox.Show($"确认删除编码「{row.SupplierCode}」？", "删除确认", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
        Cursor = Cursors.WaitCursor;
        try
        {
            var resp = await _api.Api.DeletePartSupplierCodeAsync(row.Id);
            // On a server error the message is shown and the grid stays as it was.
            if (resp.Code != 0) { MessageBox.Show(resp.Msg, "删除失败", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            await LoadDataAsync();
        }
        catch (Exception ex) { MessageBox.Show("删除失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { Cursor = Cursors.Default; }
    }

    /// <summary>
    /// Resolves a supplier code to a part for the selected supplier and writes the outcome into the
    /// label beside the box instead of a message box.
    /// </summary>
    private async Task OnLookupAsync()
    {
        var code = _lookupBox.Text.Trim();
        var sid = SelectedSupplierId;
        // The empty-code check runs before the supplier check, so an empty box is reported first
        // even when "all" is selected.
        if (string.IsNullOrEmpty(code)) { _lookupResult.Text = "请输入供应商编码"; _lookupResult.ForeColor = Color.OrangeRed; return; }
        if (sid == null) { _lookupResult.Text = "请先选择供应商"; _lookupResult.ForeColor = Color.OrangeRed; return; }
        try
        {
            var resp = await _api.Api.LookupBySupplierCodeAsync(new SupplierCodeLookupRequest(sid.Value, code));
            // A successful call whose Found is false is reported the same way as an error code:
            // "未找到匹配器件" in the danger colour.
            if (resp.Code == 0 && resp.Data != null && resp.Data.Found) { _lookupResult.Text = $"→ 内部编码：{resp.Data.InternalCode}  型号：{resp.Data.ManufacturerPn}"; _lookupResult.ForeColor = UiTheme.Success; }
            else { _lookupResult.Text = "未找到匹配器件"; _lookupResult.ForeColor = UiTheme.Danger; }
        }
        catch (Exception ex) { _lookupResult.Text = "查询失败：" + ex.Message; _lookupResult.ForeColor = UiTheme.Danger; }
    }
}
