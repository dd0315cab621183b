/*
 * Shows a read-only per-location stock summary: batch count, part-type count and total quantity,
 * filtered by warehouse. On load or refresh, LoadAllAsync fills the warehouse combo. Selecting
 * index 0 there raises SelectedIndexChanged, which runs LoadDataAsync. That method asks the API
 * for the summary and turns the JSON items array into grid rows. A version counter discards
 * replies that a newer selection has overtaken.
 */
using System.Text.Json;
using BOMInventoryClient.Services;
using BOMInventoryClient.Session;
using BOMInventoryClient.Ui;

namespace BOMInventoryClient.Pages;

public sealed class LocationsSummaryPage : UserControl
{
    private readonly ApiClient _api;
    private readonly DataGridView _grid;
    private readonly ComboBox _whCombo;
    private readonly SecondaryButton _refreshBtn;
    /// <summary>
    /// Kept in the same order as the combo entries after the leading all-warehouses entry, so combo
    /// index k maps to _whs[k-1].
    /// </summary>
    private List<WarehouseDto> _whs = new();
    /// <summary>
    /// Incremented by each LoadDataAsync call so that a finished request can tell whether it is
    /// still the latest.
    /// </summary>
    private int _loadVersion;

    public LocationsSummaryPage(ApiClient api, UserSession? session = null)
    {
        _api = api;
        Dock = DockStyle.Fill;
        BackColor = UiTheme.BgApp;

        // Four rows: a 36px header, a 12px spacer, a 44px filter bar, and the grid taking all
        // remaining height.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24, 20, 24, 16), ColumnCount = 1, RowCount = 4 };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 12));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var header = new Panel { Dock = DockStyle.Fill };
        var title = new Label { Text = "库位汇总", Font = UiTheme.FontHeading, ForeColor = UiTheme.TextPrimary, Dock = DockStyle.Left, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, AutoSize = false, Width = 200 };
        var hint = new Label { Text = "按库位统计批次数 / 器件种类数 / 在库总数量（只读）", Font = UiTheme.FontBody, ForeColor = UiTheme.TextSecondary, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
        // The Fill label is added before the Left-docked title so the title claims its 200px first
        // and the hint takes what is left.
        header.Controls.Add(hint);
        header.Controls.Add(title);
        root.Controls.Add(header, 0, 0);
        root.Controls.Add(new Panel(), 0, 1);

        var filterRow = new Panel { Dock = DockStyle.Fill };
        var whLbl = new Label { Text = "仓库：", Font = UiTheme.FontBody, ForeColor = UiTheme.TextSecondary, AutoSize = true, Location = new System.Drawing.Point(0, 10) };
        _whCombo = new ComboBox { Font = UiTheme.FontInput, FlatStyle = FlatStyle.Flat, DropDownStyle = ComboBoxStyle.DropDownList, Width = 200, Height = 32, Location = new System.Drawing.Point(55, 6) };
        _refreshBtn = new SecondaryButton { Text = "刷新", Icon = AppIcon.Refresh, Width = 84, Height = 32, Location = new System.Drawing.Point(265, 6) };
        filterRow.Controls.Add(_refreshBtn);
        filterRow.Controls.Add(_whCombo);
        filterRow.Controls.Add(whLbl);
        root.Controls.Add(filterRow, 0, 2);

        var card = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.BgCard };
        _grid = new DataGridView { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None };
        UiTheme.StyleDataGridView(_grid);
        GridHelper.EnableSequenceAndSorting(_grid, "序号");
        GridColumnsPersistence.Attach(_grid, "locations_summary");
        card.Controls.Add(_grid);
        root.Controls.Add(card, 0, 3);

        Controls.Add(root);

        // The returned task is discarded; LoadDataAsync catches its own exceptions and reports
        // them in a message box.
        _whCombo.SelectedIndexChanged += (_, _) => _ = LoadDataAsync();
        _refreshBtn.Click += (_, _) => _ = LoadAllAsync();
        Load += async (_, _) => await LoadAllAsync();
    }

    private async Task LoadAllAsync()
    {
        Cursor = Cursors.WaitCursor;
        try
        {
            var whResp = await _api.Api.ListWarehousesAsync(null);
            _whs = whResp.Code == 0 && whResp.Data != null ? whResp.Data.ToList() : new List<WarehouseDto>();
            _whCombo.Items.Clear();
            _whCombo.Items.Add("全部仓库");
            foreach (var x in _whs) _whCombo.Items.Add(x.Name ?? "");
            // Items.Clear leaves no selection, so setting index 0 always raises
            // SelectedIndexChanged and reloads the summary for all warehouses.
            _whCombo.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show("加载仓库失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { Cursor = Cursors.Default; }
    }

    private async Task LoadDataAsync()
    {
        // Index 0 (or -1 with nothing selected) means no warehouse filter; for example index 2
        // selects _whs[1].Id.
        int? whId = _whCombo.SelectedIndex <= 0 ? null : _whs[_whCombo.SelectedIndex - 1].Id;
        // If calls start with versions 3 and then 4, the reply for version 3 sees _loadVersion = 4
        // and is ignored.
        var version = ++_loadVersion;
        Cursor = Cursors.WaitCursor;
        try
        {
            var r = await _api.Api.ListLocationsSummaryAsync(whId);
            // A reply for a warehouse no longer selected (a newer load has started) is dropped.
            if (version != _loadVersion) return;
            // The grid is cleared before the result is checked, so an error reply leaves an empty
            // grid rather than stale rows.
            _grid.DataSource = null;
            if (r.Code != 0 || r.Data == null)
            {
                MessageBox.Show(r.Msg, "加载失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Data that is not an object holding an items array leaves the grid empty without any
            // message.
            if (r.Data is JsonElement je && je.ValueKind == JsonValueKind.Object && je.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            {
                var list = new List<object>();
                int no = 1;
                foreach (var it in items.EnumerateArray())
                {
                    // Property names of this anonymous type become the grid column names that the
                    // width callback below looks up. A missing code gives an empty string, and a
                    // missing or non-numeric count gives 0. Row numbers run from 1 in the order
                    // the server sent.
                    list.Add(new {
                        序号 = no++,
                        库位编码 = it.TryGetProperty("location_code", out var lc) ? lc.GetString() : "",
                        批次数 = it.TryGetProperty("batch_count", out var bc) && bc.ValueKind == JsonValueKind.Number ? bc.GetInt32() : 0,
                        器件种类数 = it.TryGetProperty("part_count", out var pc) && pc.ValueKind == JsonValueKind.Number ? pc.GetInt32() : 0,
                        在库总数量 = it.TryGetProperty("total_qty", out var tq) && tq.ValueKind == JsonValueKind.Number ? tq.GetDecimal() : 0,
                    });
                }
                GridHelper.BindSortable(_grid, list);
                // The callback names must match the anonymous property names exactly; each width
                // is set only if that column exists.
                GridColumnsPersistence.Apply(_grid, "locations_summary", () =>
                {
                    if (_grid.Columns.Contains("序号")) _grid.Columns["序号"].Width = 60;
                    if (_grid.Columns.Contains("库位编码")) _grid.Columns["库位编码"].Width = 200;
                    if (_grid.Columns.Contains("批次数")) _grid.Columns["批次数"].Width = 100;
                    if (_grid.Columns.Contains("器件种类数")) _grid.Columns["器件种类数"].Width = 120;
                    if (_grid.Columns.Contains("在库总数量")) _grid.Columns["在库总数量"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                });
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("加载汇总失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { Cursor = Cursors.Default; }
    }
}
