/*
 * Shows the server's parts library as a paged, searchable grid and lets the user add, import from
 * a spreadsheet, edit, delete, print or export parts. Search, refresh and pager events set
 * _keyword and _page, then call LoadDataAsync, which fetches one page into _currentItems and
 * _total and redraws the grid, the pager and the edit/delete buttons in that order. _currentItems
 * is shared state: RenderGrid projects it into display rows, and CurrentPart maps the selected row
 * back to it through the ID column. On Load, the part_type dictionary is fetched before the first
 * data load so that type codes can show as names. Successful add, edit, import and delete each end
 * with a reload.
 */
using System.Drawing;
using System.Windows.Forms;
using BOMInventoryClient.Services;
using BOMInventoryClient.Session;
using BOMInventoryClient.Ui;

namespace BOMInventoryClient.Pages;

/// <summary>
/// 器件库管理页 - 支持搜索、新增、导入、编辑与删除。
/// </summary>
public sealed class PartsPage : UserControl
{
    private readonly ApiClient _api;
    private readonly UserSession _session;
    private readonly DataGridView _grid;
    private readonly TextBox _searchBox;
    private readonly SecondaryButton _searchBtn;
    private readonly PrimaryButton _addBtn;
    private readonly SecondaryButton _importBtn;
    private readonly SecondaryButton _refreshBtn;
    private readonly SecondaryButton _editBtn;
    private readonly DangerButton _deleteBtn;
    private readonly PagerBar _pager;

    /// <summary>
    /// The page number starts at 1. Search, clearing the keyword and refresh reset it to 1, while
    /// the pager handlers copy the page number from the pager bar.
    /// </summary>
    private int _page = 1;
    private int _pageSize = 20;
    private int _total = 0;
    /// <summary>
    /// Each LoadDataAsync call increments this and keeps its own copy. A response whose copy no
    /// longer matches is dropped, so a slow earlier request cannot overwrite the results of a newer
    /// search.
    /// </summary>
    private int _loadSeq = 0;
    private string? _keyword;
    /// <summary>
    /// Null before the first load and empty after a failed one. CurrentPart and UpdateActionButtons
    /// both read it, so it must always hold the rows that are currently bound.
    /// </summary>
    private List<PartDto>? _currentItems;
    /// <summary>
    /// Maps part_type codes to display names. It stays empty if the Load fetch fails, and then the
    /// grid shows the raw codes.
    /// </summary>
    private Dictionary<string, string> _partTypeNames = new();

    public PartsPage(ApiClient api, UserSession session)
    {
        _api = api;
        _session = session;

        Dock = DockStyle.Fill;
        BackColor = UiTheme.BgApp;

        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(24, 20, 24, 16),
            ColumnCount = 1,
            RowCount = 4
        };
        // The three fixed rows take 92 px in total, and the grid card gets all of the remaining
        // height.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));    // 标题
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 12));    // 间距
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));    // 搜索栏
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));    // 表格

        var titleRow = new Panel { Dock = DockStyle.Fill };
        var titleLabel = new Label
        {
            Text = "器件库",
            Font = UiTheme.FontHeading,
            ForeColor = UiTheme.TextPrimary,
            Dock = DockStyle.Left,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoSize = false,
            Width = 200
        };
        var subLabel = new Label
        {
            Text = "管理所有电子元器件主数据",
            Font = UiTheme.FontBody,
            ForeColor = UiTheme.TextSecondary,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft
        };
        // The fill-docked subtitle is added before the left-docked title. WinForms docks the
        // later-added control first, so the title takes its 200 px and the subtitle fills the rest
        // of the row.
        titleRow.Controls.Add(subLabel);
        titleRow.Controls.Add(titleLabel);
        root.Controls.Add(titleRow, 0, 0);
        // An empty panel fills the 12 px spacer row so that the toolbar lands in row 2.
        root.Controls.Add(new Panel(), 0, 1);

        var toolbar = new Panel { Dock = DockStyle.Fill };

        _searchBox = new TextBox
        {
            Font = UiTheme.FontInput,
            BorderStyle = BorderStyle.FixedSingle,
            Width = 260,
            Height = 32,
            PlaceholderText = "按编码 / 型号 / 描述搜索，清空显示全部",
            Location = new Point(0, 6)
        };
        _searchBtn = new SecondaryButton { Text = "搜索", Icon = AppIcon.Search, Width = 92, Height = 32, Location = new Point(268, 6) };
        _refreshBtn = new SecondaryButton { Text = "刷新", Icon = AppIcon.Refresh, Width = 84, Height = 32, Location = new Point(368, 6) };
        // 新增/导入 Excel/编辑/删除 靠右锚定
        _addBtn = new PrimaryButton { Text = "新增", Icon = AppIcon.Plus, Width = 92, Height = 32, Anchor = AnchorStyles.Right | AnchorStyles.Top };
        _importBtn = new SecondaryButton { Text = "导入 Excel", Icon = AppIcon.Download, Width = 112, Height = 32, Anchor = AnchorStyles.Right | AnchorStyles.Top };
        _editBtn = new SecondaryButton { Text = "编辑", Icon = AppIcon.Edit, Width = 92, Height = 32, Anchor = AnchorStyles.Right | AnchorStyles.Top, Enabled = false };
        _deleteBtn = new DangerButton { Text = "删除", Icon = AppIcon.Delete, Width = 92, Height = 32, Anchor = AnchorStyles.Right | AnchorStyles.Top, Enabled = false };

        // BuildDoc is handed over as the source of the document for the print and export buttons.
        var (docPrintBtn, docExportBtn) = Documents.DocumentActions.CreateButtons(BuildDoc);
        docPrintBtn.Height = docExportBtn.Height = 32;
        docPrintBtn.Anchor = docExportBtn.Anchor = AnchorStyles.Right | AnchorStyles.Top;
        // Right-anchored buttons are repositioned from the toolbar width on every resize. The
        // offsets stack button widths with 8 px gaps: delete sits at width−92, edit at
        // width−(92+8+92)=width−192, and import at width−(192+8+112)=width−312.
        toolbar.Resize += (_, _) =>
        {
            _deleteBtn.Location = new Point(toolbar.Width - 92, 6);
            _editBtn.Location = new Point(toolbar.Width - 192, 6);
            _importBtn.Location = new Point(toolbar.Width - 312, 6);
            _addBtn.Location = new Point(toolbar.Width - 412, 6);
            docExportBtn.Location = new Point(toolbar.Width - 528, 6);
            docPrintBtn.Location = new Point(toolbar.Width - 644, 6);
        };
        toolbar.Controls.Add(docPrintBtn);
        toolbar.Controls.Add(docExportBtn);
        toolbar.Controls.Add(_deleteBtn);
        toolbar.Controls.Add(_editBtn);
        toolbar.Controls.Add(_importBtn);
        toolbar.Controls.Add(_addBtn);
        toolbar.Controls.Add(_refreshBtn);
        toolbar.Controls.Add(_searchBtn);
        toolbar.Controls.Add(_searchBox);
        root.Controls.Add(toolbar, 0, 2);

        var tableCard = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.BgCard };
        var tableLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2
        };
        tableLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        tableLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));

        _grid = new DataGridView { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None };
        UiTheme.StyleDataGridView(_grid);
        GridHelper.EnableSequenceAndSorting(_grid, "ID");
        tableLayout.Controls.Add(_grid, 0, 0);

        _pager = new PagerBar { Dock = DockStyle.Fill };
        tableLayout.Controls.Add(_pager, 0, 1);

        tableCard.Controls.Add(tableLayout);
        root.Controls.Add(tableCard, 0, 3);

        Controls.Add(root);

        _searchBtn.Click += (_, _) =>
        {
            // A new search changes the result set, so paging restarts. Trimmed text becomes the
            // keyword, and whitespace-only text becomes null, which means no filter.
            _page = 1;
            _keyword = string.IsNullOrWhiteSpace(_searchBox.Text) ? null : _searchBox.Text.Trim();
            _ = LoadDataAsync();
        };
        // 支持回车键搜索
        _searchBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                _page = 1;
                _keyword = string.IsNullOrWhiteSpace(_searchBox.Text) ? null : _searchBox.Text.Trim();
                _ = LoadDataAsync();
            }
        };
        // 关键字清空时重置为全部并回到首页
        _searchBox.TextChanged += (_, _) =>
        {
            // This reloads only when a keyword filter is active. Typing into an empty box, or
            // clearing text that was never searched, sends no request.
            if (string.IsNullOrWhiteSpace(_searchBox.Text) && _keyword != null)
            {
                _keyword = null;
                _page = 1;
                _ = LoadDataAsync();
            }
        };
        _refreshBtn.Click += (_, _) =>
        {
            // Refresh reuses the submitted _keyword, not the text box, so text typed but not yet
            // searched is ignored.
            _page = 1;
            _ = LoadDataAsync();
        };
        _addBtn.Click += (_, _) => OnAdd();
        _importBtn.Click += (_, _) => OnImportParts();
        _editBtn.Click += (_, _) => OnEdit();
        _deleteBtn.Click += (_, _) => OnDelete();
        // The pager bar's Page is read as the new page number before reloading.
        _pager.PrevClicked += () => { _page = _pager.Page; _ = LoadDataAsync(); };
        _pager.NextClicked += () => { _page = _pager.Page; _ = LoadDataAsync(); };

        _grid.SelectionChanged += (_, _) => UpdateActionButtons();
        // RowIndex is −1 for the header row, so double-clicking a header does not open the editor.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) OnEdit(); };

        Load += async (_, _) =>
        {
            try
            {
                // If this fails or returns a non-zero code, the empty catch leaves _partTypeNames
                // empty. A duplicate code makes ToDictionary throw, which also lands in the catch.
                // Either way, the data load below still runs.
                var dictResp = await _api.Api.ListDictsAsync("part_type", true);
                if (dictResp.Code == 0 && dictResp.Data is not null)
                {
                    _partTypeNames = dictResp.Data.ToDictionary(d => d.Code, d => d.Name);
                }
            }
            catch { }

            await LoadDataAsync();
        };

        // 记住列宽/列顺序
        GridColumnsPersistence.Attach(_grid, "parts");
    }

    private async Task LoadDataAsync()
    {
        // The incremented value is this call's ticket, which is compared against _loadSeq after
        // the await.
        int seq = Interlocked.Increment(ref _loadSeq);
        Cursor = Cursors.WaitCursor;
        try
        {
            // Only the keyword and paging are sent. The two positional middle arguments are passed
            // as null.
            var response = await _api.Api.ListPartsAsync(
                keyword: _keyword, null, null,
                page: _page,
                page_size: _pageSize);

            // A newer load started while this one waited, so its result is discarded without
            // touching the grid.
            if (seq != _loadSeq) return;

            // On a server error the page is shown as empty with a zero total, so the pager and
            // buttons match an empty list.
            if (response.Code != 0 || response.Data is null)
            {
                MessageBox.Show(response.Msg, "加载失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                _currentItems = [];
                _total = 0;
            }
            else
            {
                _currentItems = response.Data.Items.ToList();
                _total = response.Data.Total;
            }

            // The grid is rendered before UpdateActionButtons because that method reads the grid's
            // CurrentRow and _currentItems.
            RenderGrid();
            RenderPager();
            UpdateActionButtons();
        }
        catch (Exception ex)
        {
            // An exception from a superseded request is silent. For the current request, the
            // previously displayed rows stay as they were.
            if (seq != _loadSeq) return;
            MessageBox.Show($"加载失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    private void RenderGrid()
    {
        // The old binding is detached first. For an empty page, the columns are also cleared, so
        // no stale headers remain and CurrentRow becomes null.
        _grid.DataSource = null;
        if (_currentItems is null || _currentItems.Count == 0)
        {
            _grid.Columns.Clear();
            return;
        }
        // The anonymous property names become column names; CurrentPart and the sorting setup rely
        // on "ID". The type column shows the mapped name, the raw code when unmapped, or "" when
        // null. The price column uses UnitPrice when it is above 0, otherwise LastPrice, otherwise
        // "". For example, UnitPrice 0 with LastPrice 1.25 shows "1.25". The format "0.####" keeps
        // at most four decimals and drops trailing zeros, so 3.14159 shows as "3.1416" and 12.5000
        // as "12.5".
        var items = _currentItems.Select(p => new
        {
            ID = p.Id,
            内部编码 = p.InternalCode,
            供应商编号 = Ui.PartDisplay.SupplierCode(p),
            型号 = p.ManufacturerPn,
            制造商 = p.Manufacturer,
            类型 = p.PartTypeCode is null ? "" : _partTypeNames.TryGetValue(p.PartTypeCode, out var ptName) ? ptName : p.PartTypeCode,
            封装 = p.Package,
            // 优先显示单价，无有效单价时显示最近价格
            单价 = p.UnitPrice is { } up && up > 0 ? up.ToString("0.####")
                : p.LastPrice is { } lp ? lp.ToString("0.####") : "",
            单位 = p.Unit,
            安全库存 = p.SafetyStock,
            描述 = p.Description
        }).ToList();

        GridHelper.BindSortable(_grid, items);

        // The names checked in the fallback must match the anonymous property names above.
        // Renaming a property there silently drops its default width here.
        GridColumnsPersistence.Apply(_grid, "parts", () =>
        {
            // 关键列的默认宽度（恢复失败或首次打开时兜底）
            if (_grid.Columns.Contains("ID")) _grid.Columns["ID"].Width = 80;
            if (_grid.Columns.Contains("描述")) _grid.Columns["描述"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (_grid.Columns.Contains("内部编码")) _grid.Columns["内部编码"].Width = 140;
            if (_grid.Columns.Contains("供应商编号")) _grid.Columns["供应商编号"].Width = 120;
            if (_grid.Columns.Contains("型号")) _grid.Columns["型号"].Width = 140;
            if (_grid.Columns.Contains("类型")) _grid.Columns["类型"].Width = 100;
            if (_grid.Columns.Contains("单价"))
            {
                _grid.Columns["单价"].Width = 90;
                _grid.Columns["单价"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
            if (_grid.Columns.Contains("单位")) _grid.Columns["单位"].Width = 60;
            if (_grid.Columns.Contains("安全库存")) _grid.Columns["安全库存"].Width = 90;
        });
    }

    private Documents.TableDocument? BuildDoc()
    {
        // Nothing is produced for an empty grid, and the user is told why. Otherwise the document
        // covers only the rows of the current page.
        if (_grid.Rows.Count == 0)
        {
            MessageBox.Show("当前没有可导出/打印的数据", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }
        var doc = Documents.DocumentActions.Create("器件列表", _session);
        // Inserting at index 0 puts the data-range line ahead of any entries that Create already
        // added. A null or empty keyword shows as all records.
        doc.Meta.Insert(0, new Documents.DocMeta("数据范围",
            string.IsNullOrEmpty(_keyword) ? "全部" : "关键字：" + _keyword));
        doc.Meta.Add(new Documents.DocMeta("本页记录数", _grid.Rows.Count.ToString()));
        doc.Meta.Add(new Documents.DocMeta("总记录数", _total.ToString()));
        return Documents.GridDocumentFactory.FromGrid(_grid, doc);
    }

    private void RenderPager()
    {
        _pager.UpdateState(_page, _pageSize, _total);
    }

    private void UpdateActionButtons()
    {
        // Edit and delete need both a current row and at least one loaded item. After an empty
        // load the columns are cleared, so CurrentRow is null.
        bool hasSelection = _grid.CurrentRow is not null && _currentItems is not null && _currentItems.Count > 0;
        _editBtn.Enabled = hasSelection;
        _deleteBtn.Enabled = hasSelection;
    }

    private void OnAdd()
    {
        // A null part opens the dialog in create mode. Only OK triggers a reload, which keeps the
        // current page and keyword.
        using var dlg = new PartEditDialog(_api, null);
        if (dlg.ShowDialog(ParentForm) == DialogResult.OK)
        {
            _ = LoadDataAsync();
        }
    }

    private async void OnImportParts()
    {
        // 先确认导入渠道（供应商）
        using var channelDlg = new ImportChannelDialog();
        // Cancelling the channel choice stops the import before any file is picked.
        if (channelDlg.ShowDialog(ParentForm) != DialogResult.OK) return;
        var supplier = channelDlg.Supplier;

        using var ofd = new OpenFileDialog
        {
            Filter = "Excel 文件 (*.xlsx;*.xlsm)|*.xlsx;*.xlsm|Excel 97-2003 (*.xls)|*.xls|CSV (*.csv)|*.csv|所有文件 (*.*)|*.*",
            Title = "选择采购订单/清单 Excel 导入文件",
            // 禁用自动升级：ShowDialog 会异步扫描常用目录(桌面/文档等)的同型文件,
            // 在超大网络目录下开会先卡死一段时间, 导致"导入"按钮迟迟没弹窗。
            AutoUpgradeEnabled = false,
            InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop),
            RestoreDirectory = true,
        };
        if (ofd.ShowDialog(ParentForm) != DialogResult.OK) return;

        Cursor = Cursors.WaitCursor;
        try
        {
            var ext = Path.GetExtension(ofd.FileName).ToLowerInvariant();
            // The content type is chosen from the lowercased extension. For example, "Parts.XLS"
            // gets the .xls type. Anything other than .csv or .xls, including .xlsm and files
            // picked through "All files", is sent with the .xlsx type.
            var contentType = ext == ".csv" ? "text/csv"
                : ext == ".xls" ? "application/vnd.ms-excel"
                : "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

            // The chosen supplier travels as a form field alongside the uploaded file.
            var response = await _api.UploadFileAsync(
                "/api/v1/parts/import",
                ofd.FileName,
                contentType,
                formFields: [("supplier", supplier)]);

            // A null response is handled separately, and the message falls back to a generic
            // failure text.
            if (response == null || response.Code != 0 || response.Data == null)
            {
                MessageBox.Show(response?.Msg ?? "导入失败", "导入失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            var result = response.Data;
            // At most 20 skip reasons are listed. The counts come from the server, for example 50
            // total, 45 imported and 5 skipped.
            var errorDetail = result.Errors == null || result.Errors.Length == 0
                ? ""
                : "\n跳过原因：\n  - " + string.Join("\n  - ", result.Errors.Take(20));
            MessageBox.Show(
                $"导入完成：共 {result.Total} 条，成功 {result.Imported} 条，跳过 {result.Skipped} 条。{errorDetail}",
                "导入结果", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The reload keeps the current page and keyword, so new parts may appear on other
            // pages.
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"导入失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    private PartDto? CurrentPart
    {
        get
        {
            // The ID is read from the row's ID cell instead of using the row index into
            // _currentItems, because the grid's display order need not match the list. If no item
            // matches, this returns null.
            var current = _grid.CurrentRow;
            if (current is null || _currentItems is null) return null;
            long id = GridHelper.GetRowValue<long>(_grid, current.Index, "ID");
            return _currentItems.FirstOrDefault(p => p.Id == id);
        }
    }

    private void OnEdit()
    {
        // This is reached both from the button and from a row double-click. Without a resolvable
        // part, it only shows a prompt.
        var current = CurrentPart;
        if (current is null)
        {
            MessageBox.Show("请先选择一行", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dlg = new PartEditDialog(_api, current);
        if (dlg.ShowDialog(ParentForm) == DialogResult.OK)
        {
            _ = LoadDataAsync();
        }
    }

    private async void OnDelete()
    {
        var current = CurrentPart;
        if (current is null)
        {
            MessageBox.Show("请先选择一行", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The id is captured before the confirmation and the await, so a reload that changes the
        // selection cannot change which part is deleted.
        long id = current.Id;
        var confirm = MessageBox.Show(
            $"确认删除器件 [{current.InternalCode}] {current.Description}？\n此操作不可撤销。",
            "确认删除",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);

        // Any answer other than Yes cancels the delete.
        if (confirm != DialogResult.Yes) return;

        try
        {
            var response = await _api.Api.DeletePartAsync(id);
            // On a non-zero code the message is shown and the list is left unchanged. A successful
            // delete reloads the same page.
            if (response.Code != 0)
            {
                MessageBox.Show(response.Msg, "删除失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"删除失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

}
