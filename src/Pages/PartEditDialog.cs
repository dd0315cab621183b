/*
 * A modal form that creates a part when given null and edits the given part otherwise. The
 * constructor lays out ten inputs on a three-column grid using the internal static helpers
 * MakeLayout, AddField and MakeCombo, which other forms in the assembly can also call, and then
 * prefills the inputs from the part. When the form loads, LoadOptionsAsync fills the type list and
 * the manufacturer, package and unit suggestions; a failure there only leaves fewer choices.
 * OnSave checks the inputs, builds one PartCreateRequest and passes either the update call or the
 * create call to DialogFrame.SaveAsync.
 */
using System.Drawing;
using System.Windows.Forms;
using BOMInventoryClient.Dialogs;
using BOMInventoryClient.Services;
using BOMInventoryClient.Ui;

namespace BOMInventoryClient.Pages;

/// <summary>
/// 新增 / 编辑器件：part 为 null 时新建，否则编辑该器件；保存成功才返回 OK。
/// </summary>
public sealed class PartEditDialog : Form
{
    private readonly ApiClient _api;
    /// <summary>
    /// Null in create mode. On save, its Id selects the update call, and after loading its
    /// PartTypeCode picks the preselected type.
    /// </summary>
    private readonly PartDto? _part;
    private readonly TextBox _codeBox;
    private readonly TextBox _pnBox;
    private readonly TextBox _descBox;
    private readonly TextBox _priceBox;
    private readonly TextBox _safetyBox;
    private readonly TextBox _categoryBox;
    private readonly ComboBox _mfrCombo;
    private readonly ComboBox _packageCombo;
    private readonly ComboBox _unitCombo;
    private readonly ComboBox _typeCombo;
    // 类型下拉的编码，与 _typeCombo 的项一一对应；第一项"（无）"为 null
    private readonly List<string?> _typeCodes = new() { null };
    private readonly PrimaryButton _saveBtn;

    public PartEditDialog(ApiClient api, PartDto? part)
    {
        _api = api;
        _part = part;
        var isEdit = part != null;

        // A non-null part means edit mode, which changes the title, the heading and the save
        // button text.
        Forms.LoginForm.StyleDialog(this, isEdit ? "编辑器件" : "新增器件", new Size(720, 340));

        // 三列，描述跨三列
        var layout = MakeLayout(isEdit ? "编辑器件 · " + part!.InternalCode : "新增器件", 3, 4);
        // Each field gets a column and an input row. Input rows 2, 4, 6 and 8 put their labels on
        // rows 1, 3, 5 and 7, below the heading on row 0.
        _codeBox = AddField(layout, 0, 2, "内部编码（必填）", UiTheme.MakeLineInput("例如 R0805-10K"));
        _pnBox = AddField(layout, 1, 2, "型号", UiTheme.MakeLineInput("制造商型号"));
        _mfrCombo = AddField(layout, 2, 2, "制造商", MakeCombo(true));
        _packageCombo = AddField(layout, 0, 4, "封装", MakeCombo(true));
        // The type combo is a fixed DropDownList, so its value is read through SelectedIndex and
        // _typeCodes rather than Text. The other three combos accept free text.
        _typeCombo = AddField(layout, 1, 4, "类型", MakeCombo(false));
        _unitCombo = AddField(layout, 2, 4, "单位", MakeCombo(true));
        _priceBox = AddField(layout, 0, 6, "单价", UiTheme.MakeLineInput("例如 0.05"));
        _safetyBox = AddField(layout, 1, 6, "安全库存", UiTheme.MakeLineInput("低于此数量时提醒"));
        _categoryBox = AddField(layout, 2, 6, "分类 ID", UiTheme.MakeLineInput("可留空"));
        _descBox = AddField(layout, 0, 8, "描述", UiTheme.MakeLineInput("例如 贴片电阻 10kΩ ±1% 0805"));
        // The description box sits inside the wrapper panel made by AddField, so the three-column
        // span must be set on that parent, not on the box.
        layout.SetColumnSpan(_descBox.Parent!, 3);
        // Index 0, "(none)", lines up with the null first entry of _typeCodes. Dictionary types
        // are appended after it once they load.
        _typeCombo.Items.Add("（无）");
        _typeCombo.SelectedIndex = 0;

        Controls.Add(layout);
        _saveBtn = DialogFrame.WithCancel(this, new PrimaryButton { Text = isEdit ? "保存" : "创建" });
        _saveBtn.Click += OnSave;
        // Options arrive after the form is shown. The values prefilled below stay visible because
        // Suggest restores the combo text after adding items.
        Load += async (_, _) => await LoadOptionsAsync();

        // "个" is the default unit for a new part. OnSave applies the same fallback when the unit
        // is left blank.
        _unitCombo.Text = part?.Unit ?? "个";
        if (isEdit)
        {
            _codeBox.Text = part!.InternalCode;
            _pnBox.Text = part.ManufacturerPn ?? "";
            _mfrCombo.Text = part.Manufacturer ?? "";
            _packageCombo.Text = part.Package ?? "";
            _descBox.Text = part.Description ?? "";
            // The "0.####" format drops trailing zeros and rounds to four decimals. For example,
            // 0.0500 shows as 0.05 and 0.123456 shows as 0.1235.
            _priceBox.Text = part.UnitPrice?.ToString("0.####") ?? "";
            _safetyBox.Text = part.SafetyStock?.ToString() ?? "";
            _categoryBox.Text = part.CategoryId?.ToString() ?? "";
        }
    }

    /// <summary>
    /// 表单布局：标题行，然后 fieldRows 组「标签 / 输入」行（输入在第 2、4… 行），最后一行填充。
    /// </summary>
    internal static TableLayoutPanel MakeLayout(string heading, int columns, int fieldRows)
    {
        // The row count is one heading row, a label row and an input row for each field row, and
        // one filler row. With fieldRows = 4 that is 10 rows.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, Padding = new Padding(24, 20, 24, 8),
            ColumnCount = columns, RowCount = 2 + fieldRows * 2
        };
        for (int c = 0; c < columns; c++) layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / columns));
        // Row styles must be added in row order: the 30 px heading, a 20 px label and a 36 px
        // input for each field row, then a 100% filler that takes the leftover height.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        for (int r = 0; r < fieldRows; r++)
        {
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        }
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var title = new Label
        {
            Text = heading, Font = UiTheme.FontHeading, ForeColor = UiTheme.TextPrimary,
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft
        };
        layout.Controls.Add(title, 0, 0);
        layout.SetColumnSpan(title, columns);
        return layout;
    }

    /// <summary>
    /// DropDown lets the user type any value. DropDownList limits the choice to the listed items.
    /// </summary>
    internal static ComboBox MakeCombo(bool editable) => new()
    {
        Font = UiTheme.FontInput,
        FlatStyle = FlatStyle.Flat,
        BackColor = UiTheme.BgCard,
        DropDownStyle = editable ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList,
        Dock = DockStyle.Top
    };

    /// <summary>标签放在 row-1 行，输入放在 row 行的下划线面板里。</summary>
    internal static T AddField<T>(TableLayoutPanel layout, int col, int row, string label, T input) where T : Control
    {
        var lbl = new Label
        {
            Text = label, Font = UiTheme.FontSmall,
            ForeColor = UiTheme.TextSecondary, Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.BottomLeft
        };
        // The wrapper draws only a bottom line instead of a border. Its 12 px right margin
        // separates neighbouring columns.
        var wrap = new Panel { Dock = DockStyle.Fill, Height = 30, BackColor = UiTheme.BgCard, Margin = new Padding(0, 0, 12, 0) };
        input.Name = label;
        // Repainting on focus changes switches the underline between a 2 px Primary line and a 1
        // px BorderStrong line.
        input.Enter += (_, _) => wrap.Invalidate();
        input.Leave += (_, _) => wrap.Invalidate();
        wrap.Controls.Add(input);
        wrap.Paint += (_, e) =>
        {
            using var pen = new Pen(input.Focused ? UiTheme.Primary : UiTheme.BorderStrong, input.Focused ? 2 : 1);
            e.Graphics.DrawLine(pen, 0, wrap.Height - 2, wrap.Width, wrap.Height - 2);
        };
        // The label goes one row above the input, so row must be at least 1.
        layout.Controls.Add(lbl, col, row - 1);
        layout.Controls.Add(wrap, col, row);
        return input;
    }

    /// <summary>
    /// 类型字典与制造商 / 封装 / 单位候选值；任一失败只少了候选，不影响保存。
    /// </summary>
    private async Task LoadOptionsAsync()
    {
        try
        {
            var types = await _api.Api.ListDictsAsync("part_type");
            // The dictionary order becomes the combo order. Each name and its code are appended
            // together, which keeps _typeCodes index-aligned with the items.
            foreach (var d in types.Data ?? [])
            {
                _typeCodes.Add(d.Code);
                _typeCombo.Items.Add(d.Name);
            }
            // 已停用或未知的类型仍按编码列出，保存时不会被清掉
            if (_part?.PartTypeCode is { } code && !_typeCodes.Contains(code))
            {
                _typeCodes.Add(code);
                _typeCombo.Items.Add(code);
            }
            // With no part or no type code, IndexOf(null) finds the null at index 0 and selects
            // "(none)". Math.Max stops a -1 index from reaching the combo.
            _typeCombo.SelectedIndex = Math.Max(0, _typeCodes.IndexOf(_part?.PartTypeCode));
        }
        catch { }

        // The three suggestion calls run one after another, and each one swallows its own failure.
        await Suggest(_mfrCombo, () => _api.Api.GetDistinctManufacturersAsync());
        await Suggest(_packageCombo, () => _api.Api.GetDistinctPackagesAsync());
        await Suggest(_unitCombo, () => _api.Api.GetDistinctUnitsAsync());
    }

    private static async Task Suggest(ComboBox combo, Func<Task<ApiResponse<DistinctListResponse>>> call)
    {
        try
        {
            // A response with no data yields an empty list, so the combo gets no items but the
            // user can still type.
            var items = (await call()).Data?.Items ?? [];
            // The current text is captured before the items are added and written back afterwards,
            // so a prefilled or typed value survives.
            var text = combo.Text;
            combo.Items.AddRange(items);
            combo.Text = text;
            // The helper is created for its effect on the combo and is not stored. It receives the
            // loaded list through the delegate.
            new ComboFilterHelper(combo, () => items);
        }
        catch { }
    }

    /// <summary>
    /// 内部编码必填；单价、安全库存须为非负数，分类 ID 须为整数（均可留空）。空白文本按 null 发送。
    /// </summary>
    private async void OnSave(object? sender, EventArgs e)
    {
        // The checks run in order, and the first one that fails shows a message and stops without
        // calling the server.
        if (string.IsNullOrWhiteSpace(_codeBox.Text))
        {
            MessageBox.Show("内部编码必填", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        double? price = null, safety = null;
        int? category = null;
        if (!string.IsNullOrWhiteSpace(_priceBox.Text))
        {
            // Parsing uses the current culture. Zero is accepted and negatives are rejected, so
            // "0" passes while "-1" and "abc" stop the save.
            if (!double.TryParse(_priceBox.Text.Trim(), out var v) || v < 0)
            {
                MessageBox.Show("单价须为不小于 0 的数字", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            price = v;
        }
        if (!string.IsNullOrWhiteSpace(_safetyBox.Text))
        {
            // Safety stock is parsed as a double, so a fractional value such as 2.5 is accepted.
            if (!double.TryParse(_safetyBox.Text.Trim(), out var v) || v < 0)
            {
                MessageBox.Show("安全库存须为不小于 0 的数字", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            safety = v;
        }
        if (!string.IsNullOrWhiteSpace(_categoryBox.Text))
        {
            if (!int.TryParse(_categoryBox.Text.Trim(), out var v))
            {
                MessageBox.Show("分类 ID 须为整数", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            category = v;
        }

        // Opt trims the text and turns blank or whitespace-only text into null, so an empty field
        // is sent as null rather than "".
        static string? Opt(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        // A blank unit falls back to "个". The type code is read from _typeCodes by the combo
        // index, so "(none)" at index 0 sends null.
        var req = new PartCreateRequest(
            _codeBox.Text.Trim(), Opt(_pnBox.Text), Opt(_mfrCombo.Text), Opt(_packageCombo.Text), Opt(_descBox.Text),
            Opt(_unitCombo.Text) ?? "个", safety, category, price,
            _typeCodes[Math.Max(0, _typeCombo.SelectedIndex)]);
        // The update and create calls receive the same request object. Only the presence of _part
        // decides between updating by Id and creating.
        await DialogFrame.SaveAsync(this, _saveBtn, () => _part != null
            ? _api.Api.UpdatePartAsync(_part.Id, req)
            : _api.Api.CreatePartAsync(req));
    }
}
