/*
 * Shows inbound stock transactions page by page. The keyword, the two optional date pickers and
 * _page feed one ListTransactionsAsync call of type IN, and the result fills the grid and
 * PagerBar. Searching resets _page to 1, while the pager's previous and next events copy the page
 * the pager already holds. The handlers start LoadAsync without awaiting it, so it reports every
 * failure itself instead of throwing.
 */
using BOMInventoryClient.Services;
using BOMInventoryClient.Ui;

namespace BOMInventoryClient.Dialogs;

/// <summary>入库记录：按关键字 / 日期范围分页查询入库（IN）流水。</summary>
public sealed class InboundRecordsDialog : Form
{
    /// <summary>
    /// Sent with each request and passed to PagerBar together with the total.
    /// </summary>
    private const int PageSize = 50;
    private readonly ApiClient _api;
    private readonly TextBox _keywordBox;
    private readonly DateTimePicker _fromPicker;
    private readonly DateTimePicker _toPicker;
    private readonly DataGridView _grid;
    private readonly PagerBar _pager;
    /// <summary>
    /// The 1-based page to request next; kept apart from the pager so that a new search can restart
    /// at page 1.
    /// </summary>
    private int _page = 1;

    public InboundRecordsDialog(ApiClient api)
    {
        _api = api;
        Text = "入库记录";
        Width = 1000;
        Height = 620;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        BackColor = UiTheme.BgApp;
        Font = UiTheme.FontDefault;

        // Three rows: a fixed 44 px toolbar, the grid taking all remaining height, and a fixed 40
        // px pager.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16, 12, 16, 12), ColumnCount = 1, RowCount = 3 };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));

        var toolbar = new Panel { Dock = DockStyle.Fill };
        _keywordBox = new TextBox { Font = UiTheme.FontInput, BorderStyle = BorderStyle.FixedSingle, Width = 170, Location = new Point(0, 5), PlaceholderText = "单号 / 器件关键字" };
        // ShowCheckBox with Checked false starts both ends of the date range unset.
        _fromPicker = new DateTimePicker { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false, Width = 142, Location = new Point(198, 4) };
        _toPicker = new DateTimePicker { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false, Width = 142, Location = new Point(368, 4) };
        var searchBtn = new SecondaryButton { Text = "查询", Icon = AppIcon.Search, Width = 80, Height = 30, Location = new Point(522, 5) };
        toolbar.Controls.Add(_keywordBox);
        toolbar.Controls.Add(new Label { Text = "从", Font = UiTheme.FontSmall, ForeColor = UiTheme.TextSecondary, Location = new Point(178, 9), AutoSize = true });
        toolbar.Controls.Add(_fromPicker);
        toolbar.Controls.Add(new Label { Text = "至", Font = UiTheme.FontSmall, ForeColor = UiTheme.TextSecondary, Location = new Point(348, 9), AutoSize = true });
        toolbar.Controls.Add(_toPicker);
        toolbar.Controls.Add(searchBtn);
        layout.Controls.Add(toolbar, 0, 0);

        var card = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.BgCard };
        _grid = new DataGridView { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None };
        UiTheme.StyleDataGridView(_grid);
        GridHelper.EnableSequenceAndSorting(_grid);
        // Column layout is stored under the key inbound_records; LoadAsync applies it again after
        // each bind.
        GridColumnsPersistence.Attach(_grid, "inbound_records");
        card.Controls.Add(_grid);
        layout.Controls.Add(card, 0, 1);

        _pager = new PagerBar { Dock = DockStyle.Fill };
        layout.Controls.Add(_pager, 0, 2);
        Controls.Add(layout);

        // A new search starts again from page 1; the pager has already moved its own page.
        searchBtn.Click += (_, _) => { _page = 1; _ = LoadAsync(); };
        // Pressing Enter in the keyword box behaves like 查询.
        _keywordBox.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { _page = 1; _ = LoadAsync(); } };
        _pager.PrevClicked += () => { _page = _pager.Page; _ = LoadAsync(); };
        _pager.NextClicked += () => { _page = _pager.Page; _ = LoadAsync(); };
        // The current page loads when the form is first shown.
        Load += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        Cursor = Cursors.WaitCursor;
        try
        {
            // A whitespace-only keyword is sent as null rather than as an empty string.
            var keyword = string.IsNullOrWhiteSpace(_keywordBox.Text) ? null : _keywordBox.Text.Trim();
            // An unchecked picker leaves that end of the range open.
            var from = _fromPicker.Checked ? _fromPicker.Value.ToString("yyyy-MM-dd") : null;
            // Only the date part of the picker value is sent, formatted as yyyy-MM-dd.
            var to = _toPicker.Checked ? _toPicker.Value.ToString("yyyy-MM-dd") : null;
            var resp = await _api.Api.ListTransactionsAsync("IN", from, to, keyword, _page, PageSize);
            // A failed response leaves the previous rows and pager state untouched; finally still
            // restores the cursor.
            if (resp.Code != 0 || resp.Data == null)
            {
                MessageBox.Show(resp.Msg, "加载失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // CreatedAt is shown in local time; a null batch, warehouse, operator or remark
            // becomes an empty string.
            GridHelper.BindSortable(_grid, resp.Data.Items.Select(t => new
            {
                时间 = t.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
                单号 = t.TransactionNo,
                器件编码 = t.PartCode,
                名称 = t.PartName,
                批次 = t.BatchNo ?? "",
                仓库 = t.ToWarehouseName ?? "",
                数量 = t.Quantity,
                单价 = t.UnitCost,
                经办人 = t.OperatorName ?? "",
                备注 = t.Remark ?? "",
            }).ToList());
            // Reapplies the saved column layout to the columns that were just bound.
            GridColumnsPersistence.Apply(_grid, "inbound_records");
            // The pager is updated only after a successful load, with the page that was actually
            // requested.
            _pager.UpdateState(_page, PageSize, resp.Data.Total);
        }
        catch (Exception ex)
        {
            MessageBox.Show("加载失败：" + ApiErrors.Friendly(ex), "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }
}
