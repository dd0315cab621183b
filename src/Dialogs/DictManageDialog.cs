/*
 * Manages the entries of two dictionary types, chosen in the combo: it lists every item, inactive
 * ones included, and adds, edits, merges and deletes them through ApiClient. Each toolbar button
 * and the grid double-click run through RunAsync, which turns exceptions into an error box. Once
 * an action has sent its request, it calls LoadAsync, so the grid and the _items cache are
 * refreshed from the server even after a failure. Selected maps the grid's current row back to a
 * cached item by its code. ItemDialog collects the fields for create and update requests.
 */
using System.Drawing;
using System.Windows.Forms;
using BOMInventoryClient.Forms;
using BOMInventoryClient.Pages;
using BOMInventoryClient.Services;
using BOMInventoryClient.Ui;

namespace BOMInventoryClient.Dialogs;

/// <summary>
/// 字典管理（物料类型 / 封装）：列出含停用项，新增、编辑（名称、别名、排序、启用）、删除，
/// 以及把一项合并到另一项（使用源项的器件改用目标项）。
/// </summary>
public sealed class DictManageDialog : Form
{
    /// <summary>
    /// The Type string is what the API receives and the Label is only displayed; order matters
    /// because DictType indexes this array by the combo's SelectedIndex.
    /// </summary>
    private static readonly (string Type, string Label)[] Types = { ("part_type", "物料类型"), ("package", "封装") };

    private readonly ApiClient _api;
    private readonly ComboBox _typeCombo;
    private readonly DataGridView _grid;
    /// <summary>
    /// Cache of the last successful load; Selected and MergeAsync look items up here rather than in
    /// the grid, so it must match what BindSortable displayed.
    /// </summary>
    private DictItemDto[] _items = Array.Empty<DictItemDto>();

    /// <summary>
    /// Math.Max clamps an unselected combo (index -1) to 0, so before Load sets the index this
    /// reads part_type.
    /// </summary>
    private string DictType => Types[Math.Max(0, _typeCombo.SelectedIndex)].Type;

    public DictManageDialog(ApiClient api)
    {
        _api = api;
        LoginForm.StyleDialog(this, "字典管理", new Size(860, 560));
        BackColor = UiTheme.BgApp;

        var toolbar = new Panel { Dock = DockStyle.Top, Height = 52, Padding = new Padding(16, 10, 16, 8) };
        _typeCombo = PartEditDialog.MakeCombo(editable: false);
        // Dock is cleared so that the explicit SetBounds takes effect inside the toolbar.
        _typeCombo.Dock = DockStyle.None;
        _typeCombo.SetBounds(16, 12, 140, 28);
        foreach (var (_, label) in Types) _typeCombo.Items.Add(label);
        toolbar.Controls.Add(_typeCombo);
        // Buttons start right of the 140 px combo and step 92 px (84 px width plus an 8 px gap): x
        // = 168, 260, 352, 444, 536.
        var x = 168;
        foreach (var (text, icon, action) in new (string, AppIcon, Func<Task>)[]
                 {
                     ("新增", AppIcon.Plus, AddAsync), ("编辑", AppIcon.Edit, EditAsync),
                     ("合并", AppIcon.Swap, MergeAsync), ("删除", AppIcon.Delete, DeleteAsync), ("刷新", AppIcon.Refresh, LoadAsync)
                 })
        {
            // 新增 gets the primary style, 删除 the danger style, and all others the secondary one.
            ThemedButton btn = text == "新增" ? new PrimaryButton() : text == "删除" ? new DangerButton() : new SecondaryButton();
            btn.Text = text;
            btn.Icon = icon;
            btn.SetBounds(x, 10, 84, 32);
            // Every handler goes through RunAsync, so an API exception shows a message instead of
            // propagating out of the async event handler.
            btn.Click += async (_, _) => await RunAsync(action);
            toolbar.Controls.Add(btn);
            x += 92;
        }

        _grid = new DataGridView { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None };
        UiTheme.StyleDataGridView(_grid);
        GridHelper.EnableSequenceAndSorting(_grid);
        // RowIndex is -1 for the header row, so double-clicking a column header does not open the
        // editor.
        _grid.CellDoubleClick += async (_, e) => { if (e.RowIndex >= 0) await RunAsync(EditAsync); };
        var card = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 0, 16, 16) };
        card.Controls.Add(_grid);
        Controls.Add(card);
        // Added after the Fill card: WinForms docks controls in reverse z-order, so the toolbar
        // takes the top strip first and the card fills the rest.
        Controls.Add(toolbar);

        _typeCombo.SelectedIndexChanged += async (_, _) => await RunAsync(LoadAsync);
        // Setting index 0 raises SelectedIndexChanged, which performs the first load; constructing
        // the dialog alone sends no request.
        Load += (_, _) => _typeCombo.SelectedIndex = 0;
    }

    private async Task RunAsync(Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex) { MessageBox.Show(this, ApiErrors.Friendly(ex), "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    private async Task LoadAsync()
    {
        var r = await _api.Api.ListDictsAsync(DictType, true);
        // On failure, _items and the grid keep their previous contents.
        if (r.Code != 0 || r.Data is null)
        {
            MessageBox.Show(this, r.Msg, "加载失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        _items = r.Data;
        // 编码 must stay a column name because Selected reads it back with GetRowValue; aliases are
        // joined with the full-width comma, which ItemDialog also accepts when splitting.
        GridHelper.BindSortable(_grid, _items.Select(d => new
        {
            编码 = d.Code,
            名称 = d.Name,
            别名 = string.Join("，", d.Aliases ?? Array.Empty<string>()),
            排序 = d.SortOrder,
            状态 = d.IsActive ? "启用" : "停用",
            系统 = d.IsSystem ? "是" : "",
            引用器件 = d.RefCount
        }).ToList());
        // The alias column takes the remaining width; the check skips this when no such column
        // exists.
        if (_grid.Columns.Contains("别名")) _grid.Columns["别名"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
    }

    private DictItemDto? Selected()
    {
        // With no current row, code is null, no item is found and the hint is shown; callers then
        // just return.
        var code = _grid.CurrentRow is { } row ? GridHelper.GetRowValue<string>(_grid, row.Index, "编码") : null;
        var item = _items.FirstOrDefault(d => d.Code == code);
        if (item is null)
            MessageBox.Show(this, "请先选择一项", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return item;
    }

    private async Task AddAsync()
    {
        using var dlg = new ItemDialog(null);
        // After a server error the same dialog reopens with the typed values intact, until
        // creation succeeds or the user cancels; the list is reloaded either way.
        while (dlg.ShowDialog(this) == DialogResult.OK)
        {
            var r = await _api.Api.CreateDictAsync(DictType, new DictCreateRequest(dlg.Code, dlg.ItemName, dlg.Aliases, dlg.SortOrder));
            if (r.Code == 0) break;
            MessageBox.Show(this, r.Msg, "新增失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        await LoadAsync();
    }

    private async Task EditAsync()
    {
        if (Selected() is not { } item) return;
        using var dlg = new ItemDialog(item);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // The code comes from the selected item, not the dialog, because edit mode keeps the code
        // field read-only; a failed save still reloads.
        var r = await _api.Api.UpdateDictAsync(DictType, item.Code, new DictUpdateRequest(dlg.ItemName, dlg.Aliases, dlg.SortOrder, dlg.IsActive));
        if (r.Code != 0) MessageBox.Show(this, r.Msg, "保存失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        await LoadAsync();
    }

    private async Task DeleteAsync()
    {
        if (Selected() is not { } item) return;
        if (MessageBox.Show(this, $"确认删除 [{item.Code}] {item.Name}？", "确认删除", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;
        var r = await _api.Api.DeleteDictAsync(DictType, item.Code);
        if (r.Code != 0) MessageBox.Show(this, r.Msg, "删除失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        await LoadAsync();
    }

    private async Task MergeAsync()
    {
        if (Selected() is not { } source) return;
        // Only the source itself is excluded, so inactive items stay possible targets because
        // _items includes them.
        var targets = _items.Where(d => d.Code != source.Code).ToList();
        if (targets.Count == 0)
        {
            MessageBox.Show(this, "没有可合并到的其他项", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var pick = new Form();
        LoginForm.StyleDialog(pick, "合并字典项", new Size(420, 200));
        var layout = PartEditDialog.MakeLayout($"把 [{source.Code}] {source.Name} 合并到", 1, 1);
        var combo = PartEditDialog.AddField(layout, 0, 2, "目标项", PartEditDialog.MakeCombo(editable: false));
        // Entries are added in targets order, so the combo's SelectedIndex indexes targets
        // directly when the merge is sent.
        foreach (var t in targets) combo.Items.Add($"{t.Code} · {t.Name}");
        // Preselecting index 0 means confirming always yields a target; targets is known to be
        // non-empty here.
        combo.SelectedIndex = 0;
        pick.Controls.Add(layout);
        // The merge button's own DialogResult closes the form with OK; nothing needs validating.
        DialogFrame.WithCancel(pick, new PrimaryButton { Text = "合并", DialogResult = DialogResult.OK });
        if (pick.ShowDialog(this) != DialogResult.OK) return;
        var target = targets[combo.SelectedIndex];
        var r = await _api.Api.MergeDictsAsync(DictType, new DictMergeRequest(source.Code, target.Code));
        // Success needs both code 0 and result data, because the message reports TargetCode and
        // MovedParts.
        if (r.Code != 0 || r.Data is null)
            MessageBox.Show(this, r.Msg, "合并失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        else
            MessageBox.Show(this, $"已合并到 [{r.Data.TargetCode}]，{r.Data.MovedParts} 个器件已改用该项", "合并完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
        await LoadAsync();
    }

    /// <summary>新增（编码可填）或编辑（编码固定，可停用）一个字典项。</summary>
    private sealed class ItemDialog : Form
    {
        private readonly TextBox _code = new() { Font = UiTheme.FontInput, BorderStyle = BorderStyle.None, Dock = DockStyle.Top };
        private readonly TextBox _name = new() { Font = UiTheme.FontInput, BorderStyle = BorderStyle.None, Dock = DockStyle.Top };
        private readonly TextBox _aliases = new() { Font = UiTheme.FontInput, BorderStyle = BorderStyle.None, Dock = DockStyle.Top, PlaceholderText = "多个别名用逗号分隔" };
        private readonly NumericUpDown _order = new() { Font = UiTheme.FontInput, Maximum = 9999, Dock = DockStyle.Top };
        private readonly CheckBox _active = new() { Text = "启用", Checked = true, Font = UiTheme.FontBody, Dock = DockStyle.Top };

        /// <summary>
        /// Code and ItemName are trimmed, so whitespace-only input fails the required check in the
        /// save validator.
        /// </summary>
        public string Code => _code.Text.Trim();
        public string ItemName => _name.Text.Trim();
        /// <summary>
        /// Splits on ASCII and full-width commas, trims, and drops empty pieces: " a，b,, c " gives
        /// [a, b, c].
        /// </summary>
        public string[] Aliases => _aliases.Text.Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries).Select(a => a.Trim()).Where(a => a.Length > 0).ToArray();
        /// <summary>
        /// NumericUpDown keeps the value between its default minimum of 0 and 9999.
        /// </summary>
        public int SortOrder => (int)_order.Value;
        public bool IsActive => _active.Checked;

        public ItemDialog(DictItemDto? item)
        {
            LoginForm.StyleDialog(this, item is null ? "新增字典项" : "编辑字典项", new Size(520, 300));
            var layout = PartEditDialog.MakeLayout(item is null ? "新增字典项" : $"编辑 [{item.Code}]", 2, 3);
            PartEditDialog.AddField(layout, 0, 2, "编码", _code);
            PartEditDialog.AddField(layout, 1, 2, "名称", _name);
            PartEditDialog.AddField(layout, 0, 4, "别名", _aliases);
            PartEditDialog.AddField(layout, 1, 4, "排序", _order);
            // The code is locked and the 启用 checkbox added only in edit mode; the create request
            // carries no active flag.
            if (item is not null)
            {
                _code.Text = item.Code;
                _code.ReadOnly = true;
                _name.Text = item.Name;
                _aliases.Text = string.Join("，", item.Aliases ?? Array.Empty<string>());
                // item.SortOrder must lie within 0..9999, otherwise setting Value throws.
                _order.Value = item.SortOrder;
                _active.Checked = item.IsActive;
                PartEditDialog.AddField(layout, 0, 6, "状态", _active);
            }
            Controls.Add(layout);
            // The validator shows its own hint and returns false, which keeps the dialog open.
            DialogFrame.OkCancel(this, new PrimaryButton { Text = "保存" }, () =>
            {
                if (Code.Length > 0 && ItemName.Length > 0) return true;
                MessageBox.Show(this, "编码和名称必填", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            });
        }
    }
}
