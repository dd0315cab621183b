/*
 * Shows a paged, searchable supplier list on one tab and a supplier code mapping page on a second
 * tab. Every load path sets the page and keyword fields and then calls LoadDataAsync, which
 * fetches one page through the API client, keeps the returned items, rebuilds the grid and pager,
 * and refreshes the edit/delete buttons. Edit and delete map the selected grid row back to its
 * SupplierDto by the ID column. A successful add, edit or delete reloads the current query. The
 * print and export buttons build a table document from whatever the grid currently shows.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using BOMInventoryClient.Services;
using BOMInventoryClient.Ui;
using BOMInventoryClient.Session;
using System.Collections.Generic;
using BOMInventoryClient.Documents;

namespace BOMInventoryClient.Pages;

public sealed class SuppliersPage : UserControl
{
    /// <summary>
    /// Shared API client, passed on to the edit dialog and the codes page.
    /// </summary>
    private readonly ApiClient _api;
    private readonly UserSession _session;

    private readonly DataGridView _grid;
    private readonly TextBox _searchBox;
    private readonly SecondaryButton _searchBtn;
    private readonly SecondaryButton _refreshBtn;
    private readonly PrimaryButton _addBtn;
    private readonly SecondaryButton _editBtn;
    private readonly DangerButton _deleteBtn;
    private readonly PagerBar _pager;

    /// <summary>
    /// One-based page number sent to the server; the search, Enter and refresh handlers reset it to
    /// 1.
    /// </summary>
    private int _page = 1;
    private readonly int _pageSize = 20;
    /// <summary>
    /// Total record count reported by the server, used by the pager and the exported document.
    /// </summary>
    private int _total;
    /// <summary>
    /// Trimmed search text, or null for no filter; refresh reuses it without rereading the search
    /// box.
    /// </summary>
    private string? _keyword;

    /// <summary>
    /// Items of the page last loaded; the grid rows are projections of these, and row lookups
    /// search this list.
    /// </summary>
    private List<SupplierDto>? _currentItems;

    public SuppliersPage(ApiClient api, UserSession session)
    {
        _api = api;
        _session = session;

        Dock = DockStyle.Fill;
        BackColor = UiTheme.BgApp;

        var tabs = new TabControl
        {
            Dock = DockStyle.Fill,
            Font = UiTheme.FontDefault,
            Appearance = TabAppearance.Normal,
            Padding = new Point(16, 6)
        };

        var supTab = new TabPage("供应商主数据") { Padding = new Padding(0) };
        var codesTab = new TabPage("编码对照表") { Padding = new Padding(0) };

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(24, 20, 24, 16),
            ColumnCount = 1,
            RowCount = 4
        };
        // Rows are title, a 12-pixel spacer, toolbar, then the grid card taking all remaining
        // height.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 12));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var header = new Panel { Dock = DockStyle.Fill };
        var titleLbl = new Label
        {
            Text = "供应商管理",
            Font = UiTheme.FontHeading,
            ForeColor = UiTheme.TextPrimary,
            Dock = DockStyle.Left,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoSize = false,
            Width = 200
        };
        var subLbl = new Label
        {
            Text = "管理采购商主数据",
            Font = UiTheme.FontBody,
            ForeColor = UiTheme.TextSecondary,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft
        };
        // The Fill label is added before the Left-docked title so the title claims its 200 pixels
        // first and the subtitle fills the rest.
        header.Controls.Add(subLbl);
        header.Controls.Add(titleLbl);
        layout.Controls.Add(header, 0, 0);

        layout.Controls.Add(new Panel(), 0, 1);

        var toolbar = new Panel { Dock = DockStyle.Fill };

        _searchBox = new TextBox
        {
            Font = UiTheme.FontInput,
            BorderStyle = BorderStyle.FixedSingle,
            Width = 200,
            Height = 32,
            PlaceholderText = "按编码 / 名称搜索",
            Location = new Point(0, 6)
        };

        _searchBtn = new SecondaryButton { Text = "搜索", Icon = AppIcon.Search, Width = 80, Height = 32, Location = new Point(208, 6) };
        _refreshBtn = new SecondaryButton { Text = "刷新", Icon = AppIcon.Refresh, Width = 68, Height = 32, Location = new Point(296, 6) };

        _addBtn = new PrimaryButton { Text = "新增", Icon = AppIcon.Plus, Width = 92, Height = 32, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        _editBtn = new SecondaryButton { Text = "编辑", Icon = AppIcon.Edit, Width = 92, Height = 32, Anchor = AnchorStyles.Top | AnchorStyles.Right, Enabled = false };
        _deleteBtn = new DangerButton { Text = "删除", Icon = AppIcon.Delete, Width = 92, Height = 32, Anchor = AnchorStyles.Top | AnchorStyles.Right, Enabled = false };
        // BuildDoc is passed as a callback, so the document reflects the grid at click time.
        var (docPrintBtn, docExportBtn) = DocumentActions.CreateButtons(BuildDoc);
        docPrintBtn.Height = docExportBtn.Height = 32;
        docPrintBtn.Anchor = docExportBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Right-side buttons are placed from the toolbar's right edge. For a width of 1000, delete
        // sits at 908, edit at 808, add at 708, export at 592 and print at 476, so the gap between
        // the 92-pixel buttons is 8 pixels.
        toolbar.Resize += (_, _) =>
        {
            _deleteBtn.Location = new Point(toolbar.Width - 92, 6);
            _editBtn.Location = new Point(toolbar.Width - 192, 6);
            _addBtn.Location = new Point(toolbar.Width - 292, 6);
            docExportBtn.Location = new Point(toolbar.Width - 408, 6);
            docPrintBtn.Location = new Point(toolbar.Width - 524, 6);
        };

        toolbar.Controls.Add(docPrintBtn);
        toolbar.Controls.Add(docExportBtn);
        toolbar.Controls.Add(_deleteBtn);
        toolbar.Controls.Add(_editBtn);
        toolbar.Controls.Add(_addBtn);
        toolbar.Controls.Add(_refreshBtn);
        toolbar.Controls.Add(_searchBtn);
        toolbar.Controls.Add(_searchBox);
        layout.Controls.Add(toolbar, 0, 2);

        var gridCard = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.BgCard };
        var gridLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        gridLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        gridLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));

        _grid = new DataGridView { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None };
        UiTheme.StyleDataGridView(_grid);
        GridHelper.EnableSequenceAndSorting(_grid, "ID");
        // The "suppliers" key must match the one passed to Apply in RenderGrid so saved column
        // settings are found.
        GridColumnsPersistence.Attach(_grid, "suppliers");
        gridLayout.Controls.Add(_grid, 0, 0);

        _pager = new PagerBar { Dock = DockStyle.Fill };
        gridLayout.Controls.Add(_pager, 0, 1);

        gridCard.Controls.Add(gridLayout);
        layout.Controls.Add(gridCard, 0, 3);

        supTab.Controls.Add(layout);
        var codesPage = new SupplierCodesPage(_api, _session);
        codesTab.Controls.Add(codesPage);

        tabs.TabPages.Add(supTab);
        tabs.TabPages.Add(codesTab);
        Controls.Add(tabs);

        // events
        _searchBtn.Click += (_, _) => { _page = 1; _keyword = string.IsNullOrWhiteSpace(_searchBox.Text) ? null : _searchBox.Text.Trim(); _ = LoadDataAsync(); };
        _searchBox.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { _page = 1; _keyword = string.IsNullOrWhiteSpace(_searchBox.Text) ? null : _searchBox.Text.Trim(); _ = LoadDataAsync(); } };
        _refreshBtn.Click += (_, _) => { _page = 1; _ = LoadDataAsync(); };
        _addBtn.Click += (_, _) => OnAdd();
        _editBtn.Click += (_, _) => OnEdit();
        _deleteBtn.Click += (_, _) => OnDelete();
        // The pager has already moved its own Page value when it raises these events, so the
        // handlers copy that value instead of adding or subtracting one.
        _pager.PrevClicked += () => { _page = _pager.Page; _ = LoadDataAsync(); };
        _pager.NextClicked += () => { _page = _pager.Page; _ = LoadDataAsync(); };
        _grid.SelectionChanged += (_, _) => UpdateActionButtons();
        _grid.CellDoubleClick += (_, _) => OnEdit();

        // The first load runs when the control is first loaded, not in the constructor.
        Load += async (_, _) => await LoadDataAsync();
    }

    /// <summary>
    /// Any nonzero Code or missing Data shows the server message and leaves an empty list, so the
    /// grid, pager and buttons are still redrawn. Thrown exceptions skip redrawing, and the wait
    /// cursor is always restored.
    /// </summary>
    private async Task LoadDataAsync()
    {
        Cursor = Cursors.WaitCursor;
        try
        {
            var resp = await _api.Api.ListSuppliersAsync(_keyword, _page, _pageSize);
            if (resp.Code != 0 || resp.Data is null)
            {
                MessageBox.Show(resp.Msg, "加载失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                _currentItems = new List<SupplierDto>();
            }
            else
            {
                // ToList copies the items so later grid binding works on a stable list.
                _currentItems = resp.Data.Items.ToList();
                _total = resp.Data.Total;
            }
            RenderGrid();
            RenderPager();
            UpdateActionButtons();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"加载失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    private void RenderGrid()
    {
        // Unbinding first lets the columns be cleared or regenerated for the new row shape.
        _grid.DataSource = null;
        if (_currentItems is null || _currentItems.Count == 0)
        {
            _grid.Columns.Clear();
            return;
        }

        // The anonymous property names become the grid column names. "ID" is the column that
        // GridHelper and CurrentRow read back.
        var rows = _currentItems.Select(s => new
        {
            ID = s.Id,
            编码 = s.Code,
            名称 = s.Name,
            简称 = s.ShortName,
            联系人 = s.ContactPerson,
            电话 = s.ContactPhone,
            邮箱 = s.ContactEmail,
            状态 = s.IsActive ? "启用" : "停用"
        }).ToList();
        GridHelper.BindSortable(_grid, rows);
        // The lambda supplies default widths, with the name column filling the remaining space.
        // Each column is checked before it is touched because the column set depends on the bound
        // rows.
        GridColumnsPersistence.Apply(_grid, "suppliers", () =>
        {
            if (_grid.Columns.Contains("ID")) _grid.Columns["ID"]!.Width = 60;
            if (_grid.Columns.Contains("编码")) _grid.Columns["编码"]!.Width = 100;
            if (_grid.Columns.Contains("名称")) _grid.Columns["名称"]!.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        });
    }

    /// <summary>
    /// Returns null, after telling the user, when the grid has no rows. Otherwise it puts the query
    /// scope first in the metadata and appends the page and total counts.
    /// </summary>
    private TableDocument? BuildDoc()
    {
        if (_grid.Rows.Count == 0) { MessageBox.Show("当前没有可导出/打印的数据", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return null; }
        var doc = DocumentActions.Create("供应商列表", _session);
        doc.Meta.Insert(0, new DocMeta("数据范围", string.IsNullOrEmpty(_keyword) ? "全部" : $"关键字：{_keyword}"));
        doc.Meta.Add(new DocMeta("本页记录数", _grid.Rows.Count.ToString()));
        doc.Meta.Add(new DocMeta("总记录数", _total.ToString()));
        return GridDocumentFactory.FromGrid(_grid, doc);
    }

    private void RenderPager()
    {
        _pager.UpdateState(_page, _pageSize, _total);
    }

    private void UpdateActionButtons()
    {
        // Both checks are needed: after an empty load the grid may still report a current row
        // while there are no items to act on.
        bool has = _grid.CurrentRow != null && _currentItems is { Count: > 0 };
        _editBtn.Enabled = has;
        _deleteBtn.Enabled = has;
    }

    /// <summary>
    /// The grid is sortable, so a row's index need not match its position in _currentItems. Reading
    /// the ID cell and searching by it finds the right DTO. It yields null when nothing is selected
    /// or the ID has no match.
    /// </summary>
    private SupplierDto? CurrentRow
    {
        get
        {
            var row = _grid.CurrentRow;
            if (row is null || _currentItems is null) return null;
            int id = GridHelper.GetRowValue<int>(_grid, row.Index, "ID");
            return _currentItems.FirstOrDefault(s => s.Id == id);
        }
    }

    private void OnAdd()
    {
        // A null supplier opens the dialog in create mode. The dialog is disposed after ShowDialog
        // returns.
        using var dlg = new SupplierEditDialog(_api, null);
        if (dlg.ShowDialog(ParentForm) == DialogResult.OK)
            _ = LoadDataAsync();
    }

    private void OnEdit()
    {
        var current = CurrentRow;
        if (current is null) return;
        using var dlg = new SupplierEditDialog(_api, current);
        if (dlg.ShowDialog(ParentForm) == DialogResult.OK)
            _ = LoadDataAsync();
    }

    /// <summary>
    /// Deletion runs only after the user confirms. A nonzero response code shows the message and
    /// skips the reload. On success the current page is reloaded with the same page number and
    /// keyword.
    /// </summary>
    private async void OnDelete()
    {
        var current = CurrentRow;
        if (current is null) return;

        if (MessageBox.Show($"确认删除供应商「{current.Name}」？\n删除后无法恢复。",
            "删除确认", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;

        Cursor = Cursors.WaitCursor;
        try
        {
            var resp = await _api.Api.DeleteSupplierAsync(current.Id);
            if (resp.Code != 0)
            {
                MessageBox.Show(resp.Msg, "删除失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"删除失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }
}
