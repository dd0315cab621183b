/*
 * A WinForms page shows bills of materials in a paged grid loaded from the API, and offers search,
 * view/edit, create, Excel import, template download, and print or export of the selected BOM. The
 * filter and paging fields `_keyword`, `_page` and `_pageSize` drive `LoadDataAsync`. It stores
 * the results in `_currentItems` and `_total`, then calls `RenderGrid` and `RenderPager`. Each
 * load is stamped through `_loadSeq` so that only the newest response is shown. Actions on a
 * single BOM read the "ID" column of the grid's current row, and dialogs that can change data
 * trigger a reload when they close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BOMInventoryClient.Documents;
using BOMInventoryClient.Services;
using BOMInventoryClient.Session;
using BOMInventoryClient.Ui;

namespace BOMInventoryClient.Pages;

public sealed class BomListPage : UserControl
{
    /// <summary>
    /// Used two ways: typed calls through `.Api` for listing and detail, and raw upload/download
    /// calls for import and the template.
    /// </summary>
    private readonly ApiClient _api;
    /// <summary>
    /// Passed on to the editor dialog and to the document builder for print and export.
    /// </summary>
    private readonly UserSession _session;

    private readonly DataGridView _grid;
    private readonly TextBox _searchBox;
    private readonly SecondaryButton _searchBtn;
    private readonly SecondaryButton _viewBtn;
    private readonly PrimaryButton _addBtn;
    private readonly SecondaryButton _importBtn;
    private readonly SecondaryButton _templateBtn;
    private readonly SecondaryButton _refreshBtn;
    private readonly SecondaryButton _printDocBtn;
    private readonly SecondaryButton _exportDocBtn;
    private readonly PagerBar _pager;

    /// <summary>
    /// Total number of matching records across all pages, as reported by the server; only the pager
    /// uses it.
    /// </summary>
    private int _total;
    /// <summary>
    /// Incremented once per load. A response is applied only if its stamp still equals this
    /// counter. For example, if loads 3 and 4 are both in flight, load 3's result is dropped even
    /// when it arrives last.
    /// </summary>
    private int _loadSeq;
    /// <summary>
    /// Null means no filter. Only the search button and Enter set it, so refresh and paging keep
    /// the last searched keyword even if the text box was edited since.
    /// </summary>
    private string? _keyword;
    /// <summary>
    /// Null before the first load; replaced with an empty list when the API reports an error.
    /// </summary>
    private List<BomDto>? _currentItems;
    /// <summary>
    /// One-based page number; every new search or refresh sets it back to 1.
    /// </summary>
    private int _page = 1;
    /// <summary>
    /// Fixed at 20; nothing in this class changes it.
    /// </summary>
    private int _pageSize = 20;

    public BomListPage(ApiClient api, UserSession session)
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
        // Row heights: 36 px header, 12 px spacer, 44 px toolbar, and the grid card fills the
        // rest.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 12));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var header = new Panel { Dock = DockStyle.Fill };
        var lblTitle = new Label
        {
            Text = "BOM 管理",
            Font = UiTheme.FontHeading,
            ForeColor = UiTheme.TextPrimary,
            Dock = DockStyle.Left,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            AutoSize = false,
            Width = 200
        };
        var lblSub = new Label
        {
            Text = "产品物料清单",
            Font = UiTheme.FontBody,
            ForeColor = UiTheme.TextSecondary,
            Dock = DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft
        };
        // WinForms docks later-added controls first, so the Left-docked title takes its 200 px
        // before the Fill subtitle takes the remaining width.
        header.Controls.Add(lblSub);
        header.Controls.Add(lblTitle);

        root.Controls.Add(header, 0, 0);
        // An empty panel fills the 12 px spacer row.
        root.Controls.Add(new Panel(), 0, 1);

        var toolbar = new Panel { Dock = DockStyle.Fill };
        _searchBox = new TextBox
        {
            Font = UiTheme.FontInput,
            BorderStyle = BorderStyle.FixedSingle,
            Width = 260,
            Height = 32,
            PlaceholderText = "按 BOM 编码 / 产品名搜索",
            Location = new System.Drawing.Point(0, 6)
        };

        _searchBtn = new SecondaryButton { Text = "搜索", Icon = AppIcon.Search, Width = 92, Height = 32, Location = new System.Drawing.Point(268, 6) };
        _viewBtn   = new SecondaryButton { Text = "查看", Icon = AppIcon.Eye, Width = 88, Height = 32, Location = new System.Drawing.Point(368, 6) };
        _refreshBtn = new SecondaryButton { Text = "刷新", Icon = AppIcon.Refresh, Width = 84, Height = 32, Location = new System.Drawing.Point(464, 6) };
        // The right-anchored buttons are placed at offsets measured back from `toolbar.Width` and
        // keep their distance from the right edge when the toolbar resizes. Each offset adds the
        // next button's width plus an 8 px gap: 118, then 118+112+8=238, 358, 358+108+8=474, and
        // 590.
        _addBtn    = new PrimaryButton   { Text = "新建 BOM", Icon = AppIcon.Plus, Width = 118, Height = 32, Location = new System.Drawing.Point(toolbar.Width - 118, 6), Anchor = AnchorStyles.Right | AnchorStyles.Top };
        _importBtn = new SecondaryButton { Text = "Excel导入", Icon = AppIcon.Download, Width = 112, Height = 32, Location = new System.Drawing.Point(toolbar.Width - 238, 6), Anchor = AnchorStyles.Right | AnchorStyles.Top };
        _templateBtn = new SecondaryButton { Text = "下载模板", Icon = AppIcon.Download, Width = 112, Height = 32, Location = new System.Drawing.Point(toolbar.Width - 358, 6), Anchor = AnchorStyles.Right | AnchorStyles.Top };
        _exportDocBtn = new SecondaryButton { Text = "导出清单", Icon = AppIcon.Download, Width = 108, Height = 32, Location = new System.Drawing.Point(toolbar.Width - 474, 6), Anchor = AnchorStyles.Right | AnchorStyles.Top };
        _printDocBtn = new SecondaryButton { Text = "打印清单", Icon = AppIcon.Document, Width = 108, Height = 32, Location = new System.Drawing.Point(toolbar.Width - 590, 6), Anchor = AnchorStyles.Right | AnchorStyles.Top };

        toolbar.Controls.Add(_importBtn);
        toolbar.Controls.Add(_templateBtn);
        toolbar.Controls.Add(_addBtn);
        toolbar.Controls.Add(_exportDocBtn);
        toolbar.Controls.Add(_printDocBtn);
        toolbar.Controls.Add(_refreshBtn);
        toolbar.Controls.Add(_viewBtn);
        toolbar.Controls.Add(_searchBtn);
        toolbar.Controls.Add(_searchBox);

        root.Controls.Add(toolbar, 0, 2);

        var card = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.BgCard };
        var wrap = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2,
        };
        wrap.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        wrap.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));

        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None
        };
        UiTheme.StyleDataGridView(_grid);
        // "ID" must match the anonymous property built in `RenderGrid` and the column read by the
        // view and print/export handlers.
        GridHelper.EnableSequenceAndSorting(_grid, "ID");
        // The "bomlist" key must match the one passed to `GridColumnsPersistence.Apply` in
        // `RenderGrid`.
        GridColumnsPersistence.Attach(_grid, "bomlist");
        wrap.Controls.Add(_grid, 0, 0);

        _pager = new PagerBar { Dock = DockStyle.Fill };
        wrap.Controls.Add(_pager, 0, 1);

        card.Controls.Add(wrap);
        root.Controls.Add(card, 0, 3);

        Controls.Add(root);

        // Whitespace-only text becomes null and clears the filter. The page resets to 1 because
        // the old page number may lie beyond the new result count.
        _searchBtn.Click += (_, _) => { _page = 1; _keyword = string.IsNullOrWhiteSpace(_searchBox.Text) ? null : _searchBox.Text.Trim(); _ = LoadDataAsync(); };
        // Enter repeats the search button's logic exactly.
        _searchBox.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { _page = 1; _keyword = string.IsNullOrWhiteSpace(_searchBox.Text) ? null : _searchBox.Text.Trim(); _ = LoadDataAsync(); } };
        // Refresh keeps the current keyword and only returns to page 1.
        _refreshBtn.Click += (_, _) => { _page = 1; _ = LoadDataAsync(); };
        _addBtn.Click += (_, _) => OnAdd();
        _viewBtn.Click += (_, _) => OnViewSelected();
        _printDocBtn.Click += (_, _) => _ = OnPrintOrExportAsync(false);
        _exportDocBtn.Click += (_, _) => _ = OnPrintOrExportAsync(true);
        // Header cells report row index -1, so double-clicking a header does not open a BOM.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) OnViewSelected(); };
        _importBtn.Click += (_, _) => OnImportBom();
        _templateBtn.Click += (_, _) => OnDownloadTemplateAsync();
        // The page number comes from the pager, and the load then sends it back to the pager
        // through `UpdateState`.
        _pager.PrevClicked += () => { _page = _pager.Page; _ = LoadDataAsync(); };
        _pager.NextClicked += () => { _page = _pager.Page; _ = LoadDataAsync(); };

        // The first load runs when the control is first shown.
        Load += async (_, _) => await LoadDataAsync();
    }

    private async Task LoadDataAsync()
    {
        int seq = Interlocked.Increment(ref _loadSeq);
        Cursor = Cursors.WaitCursor;
        try
        {
            var resp = await _api.Api.ListBomsAsync(_keyword, null, null, _page, _pageSize);
            // A newer load started during the await makes this result stale, so it is discarded
            // without touching the grid.
            if (seq != _loadSeq) return;
            // On an error code, the grid is emptied and the total set to zero so that no rows from
            // an earlier load remain visible.
            if (resp.Code != 0 || resp.Data == null)
            {
                MessageBox.Show(resp.Msg, "加载失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                _currentItems = new List<BomDto>();
                _total = 0;
            }
            else
            {
                _currentItems = resp.Data.Items.ToList();
                _total = resp.Data.Total;
            }
            RenderGrid();
            RenderPager();
        }
        catch (Exception ex)
        {
            // Exceptions from stale loads are dropped silently. For the current load, the previous
            // grid contents stay as they were.
            if (seq != _loadSeq) return;
            MessageBox.Show("加载失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    private void RenderGrid()
    {
        // Unbinding first lets the empty case clear the columns as well, so no headers from an
        // earlier load remain.
        _grid.DataSource = null;
        if (_currentItems == null || _currentItems.Count == 0)
        {
            _grid.Columns.Clear();
            return;
        }

        // The anonymous property names become column names, and the width setup and "ID" lookups
        // rely on them. VersionMajor 2 and VersionMinor 1 give "v2.1". Status "in_use" and
        // "archived" map to their labels, and any other value, null included, shows as the third
        // label. CreatedAt is converted to local time.
        var rows = _currentItems.Select(b => new
        {
            ID = b.Id,
            BOM编码 = b.BomCode,
            产品名称 = b.ProductName,
            产品型号 = b.ProductPn,
            版本 = $"v{b.VersionMajor}.{b.VersionMinor}",
            状态 = b.Status == "in_use" ? "使用中" : (b.Status == "archived" ? "归档" : "发布中"),
            创建时间 = b.CreatedAt.LocalDateTime.ToString("yyyy-MM-dd HH:mm"),
        }).ToList();

        GridHelper.BindSortable(_grid, rows);
        // Each column setting is guarded with `Contains`, so a missing column is skipped instead
        // of throwing.
        GridColumnsPersistence.Apply(_grid, "bomlist", () =>
        {
            if (_grid.Columns.Contains("BOM编码")) _grid.Columns["BOM编码"]!.Width = 140;
            if (_grid.Columns.Contains("产品名称")) _grid.Columns["产品名称"]!.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (_grid.Columns.Contains("创建时间")) _grid.Columns["创建时间"]!.Width = 140;
        });
    }

    private void RenderPager()
    {
        // The pager receives page, page size and total so it can work out the page count, for
        // example 45 records at 20 per page give 3 pages.
        _pager.UpdateState(_page, _pageSize, _total);
    }

    private void OnViewSelected()
    {
        try
        {
            var row = _grid.CurrentRow;
            // CurrentRow is null when the grid has no rows, so the handler then does nothing.
            if (row == null) return;
            var id = GridHelper.GetRowValue<long>(_grid, row.Index, "ID");
            using var dlg = new BomEditorDialog(_api, id, _session);
            dlg.ShowDialog(ParentForm);
            // The reload runs however the editor closed, since edits may have been saved inside
            // it. It is not awaited.
            _ = LoadDataAsync();
        }
        catch (Exception ex)
        {
            // The exception is logged with Serilog before the user sees the message.
            Serilog.Log.Error(ex, "打开 BOM 编辑器异常");
            MessageBox.Show("打开 BOM 失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async Task OnPrintOrExportAsync(bool export)
    {
        var row = _grid.CurrentRow;
        // Unlike viewing, print and export tell the user when no row is selected.
        if (row == null) { MessageBox.Show("请先选中一个 BOM", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        var id = GridHelper.GetRowValue<long>(_grid, row.Index, "ID");

        Cursor = Cursors.WaitCursor;
        try
        {
            // The full detail is fetched because the grid rows hold only summary fields.
            var detailResp = await _api.Api.GetBomDetailAsync(id);
            if (detailResp.Code != 0 || detailResp.Data == null)
            {
                MessageBox.Show(detailResp.Msg, "加载 BOM 失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The same built document is either exported or previewed, depending on the flag.
            var doc = BomEditorDialog.BuildDocument(detailResp.Data, _session);
            if (export)
            {
                // The file name joins the BOM code, a fixed label and today's date as yyyyMMdd.
                DocumentActions.Export(this, doc, $"{detailResp.Data.BomCode}_BOM清单_{DateTime.Now:yyyyMMdd}.xlsx");
            }
            else
            {
                DocumentActions.ShowPreview(this, doc);
            }
        }
        catch (Exception ex)
        {
            // Errors are passed through `ApiErrors.Friendly` instead of showing the raw exception
            // message.
            MessageBox.Show("生成单据失败：" + ApiErrors.Friendly(ex), "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    private void OnAdd()
    {
        using var dlg = new BomCreateDialog(_api);
        // The list reloads only when the create dialog returns OK.
        if (dlg.ShowDialog(ParentForm) == DialogResult.OK) _ = LoadDataAsync();
    }

    private async void OnImportBom()
    {
        using var dlg = new BomImportDialog(_api);
        // The metadata dialog comes before the file chooser; cancelling either one ends the import
        // with no request sent.
        if (dlg.ShowDialog(ParentForm) != DialogResult.OK) return;

        using var ofd = new OpenFileDialog
        {
            Filter = "Excel 文件 (*.xlsx;*.xlsm)|*.xlsx;*.xlsm|Excel 97-2003 (*.xls)|*.xls|CSV (*.csv)|*.csv|所有文件 (*.*)|*.*",
            Title = "选择 BOM Excel 导入文件",
            AutoUpgradeEnabled = false,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            RestoreDirectory = true
        };
        if (ofd.ShowDialog(ParentForm) != DialogResult.OK) return;

        Cursor = Cursors.WaitCursor;
        try
        {
            // The extension is lowercased so ".XLS" still matches. Any other extension, including
            // .xlsm and files picked under "all files", is sent with the xlsx MIME type.
            var ext = System.IO.Path.GetExtension(ofd.FileName).ToLowerInvariant();
            string mime = ext switch
            {
                ".csv" => "text/csv",
                ".xls" => "application/vnd.ms-excel",
                _ => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
            };
            // Form fields sent with the file, taken from the values entered in the metadata
            // dialog.
            var extra = new (string, string)[]
            {
                ("product_name", dlg.BomProductName),
                ("product_pn", dlg.BomProductPn),
                ("category_code", dlg.BomCategoryCode),
            };
            var resp = await _api.UploadFileAsync("/api/v1/boms/import", ofd.FileName, mime, extra);
            // A null response counts as failure, and the message falls back to a fixed text.
            if (resp == null || resp.Code != 0 || resp.Data == null)
                MessageBox.Show(resp?.Msg ?? "导入失败", "导入失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            else
            {
                // 显示新建器件数量 + 错误明细 + 新增字典项。
                var d = resp.Data;
                // At most 20 error lines are listed, each on its own indented line.
                string detail = d.Errors != null && d.Errors.Length > 0
                    ? "\n跳过原因：\n  - " + string.Join("\n  - ", d.Errors.Take(20))
                    : "";
                // The note on new parts appears only when the import created any.
                string newParts = d.CreatedParts > 0
                    ? $"\n（新建器件 {d.CreatedParts} 个，库存 0、单价 0）" : "";
                string dictNote = "";
                // Matches only a non-null, non-empty array.
                if (d.NewDictItems is { Length: > 0 } newDictItems)
                {
                    // "part_type:" and "package:" prefixes are stripped and the rest is wrapped as
                    // a type or package label; other entries pass through unchanged. Distinct runs
                    // after this mapping, so "package:0603" appearing twice shows once.
                    var distinct = newDictItems.Select(x => x.StartsWith("part_type:") ? "类型「" + x.Substring("part_type:".Length) + "」"
                                                          : x.StartsWith("package:") ? "封装「" + x.Substring("package:".Length) + "」" : x)
                                              .Distinct();
                    // The count covers every distinct item, but the list shows at most 15, with a
                    // trailing marker added when there are more.
                    dictNote = $"\n自动新增字典项 {distinct.Count()} 个：{string.Join("、", distinct.Take(15))}{(distinct.Count() > 15 ? " 等" : "")}" +
                               $"\n可在 系统 → 字典管理 中改名或合并。";
                }
                // The warning icon is used only when nothing was imported and errors exist; with
                // null Errors the comparison is false.
                MessageBox.Show(
                    $"导入完成：共 {d.Total} 行，成功 {d.Imported} 行，跳过 {d.Skipped} 行。{newParts}{dictNote}{detail}",
                    "BOM 导入结果",
                    MessageBoxButtons.OK,
                    d.Imported == 0 && d.Errors?.Length > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                // Here the reload is awaited, so the cursor stays busy until the grid is
                // refreshed.
                await LoadDataAsync();
            }
        }
        catch (Exception ex)
        {
            // Unlike print and template download, this message shows the raw exception text.
            MessageBox.Show("导入失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    private async Task OnDownloadTemplateAsync()
    {
        using var sfd = new SaveFileDialog
        {
            Filter = "Excel 文件 (*.xlsx)|*.xlsx",
            FileName = $"BOM导入模板_{DateTime.Now:yyyyMMdd}.xlsx",
            Title = "保存 BOM 导入模板",
            AutoUpgradeEnabled = false,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            RestoreDirectory = true
        };
        // Cancelling the save dialog returns before any download starts.
        if (sfd.ShowDialog(ParentForm) != DialogResult.OK) return;

        Cursor = Cursors.WaitCursor;
        try
        {
            var bytes = await _api.DownloadFileAsync("/api/v1/boms/import-template");
            // The whole template is downloaded into memory first, then written, replacing any
            // existing file at that path.
            System.IO.File.WriteAllBytes(sfd.FileName, bytes);
            MessageBox.Show(
                "模板已保存，包含填表说明与示例行。\n\n" +
                "将其余 BOM 按模板列格式（立创编号 / 型号 / 数量 / 位号 / 封装 / 类型 / 描述）填入后，通过「Excel导入」导入即可。",
                "下载完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // Both download failures and file-write failures end up here.
            MessageBox.Show("下载模板失败：" + ApiErrors.Friendly(ex), "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }
}
