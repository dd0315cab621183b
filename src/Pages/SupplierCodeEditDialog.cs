/*
 * A modal form that adds a supplier code for a part or edits an existing one. The caller supplies
 * the supplier and part lists, and the combo items follow the order of those lists, so the
 * supplier index maps back to an id and the part is resolved from the typed text. In edit mode
 * both combos are prefilled and disabled, and only the new code is sent.
 */
using BOMInventoryClient.Dialogs;
using BOMInventoryClient.Forms;
using BOMInventoryClient.Services;
using BOMInventoryClient.Ui;

namespace BOMInventoryClient.Pages;

/// <summary>
/// 新增编码对照（选供应商、器件并填写供应商编码），或编辑已有对照（供应商与器件固定，只改编码）；保存成功才返回 OK。
/// </summary>
public sealed class SupplierCodeEditDialog : Form
{
    private readonly ApiClient _api;
    private readonly List<SupplierDto> _suppliers;
    private readonly List<PartDto> _parts;
    private readonly PartSupplierCodeDto? _existing;
    private readonly ComboBox _supplierCombo;
    private readonly ComboBox _partCombo;
    private readonly TextBox _codeBox;
    private readonly PrimaryButton _saveBtn;

    public SupplierCodeEditDialog(ApiClient api, List<SupplierDto> suppliers, List<PartDto>? allParts, PartSupplierCodeDto? existing = null)
    {
        _api = api;
        _suppliers = suppliers;
        // A null part list becomes empty, so the part combo starts with no items.
        _parts = allParts ?? new List<PartDto>();
        _existing = existing;
        LoginForm.StyleDialog(this, existing != null ? "编辑供应商编码" : "新增供应商编码", new Size(472, 330));

        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(32, 20, 32, 0) };
        body.Controls.Add(new Label
        {
            Text = existing != null ? "编辑供应商编码" : "新增供应商编码", Font = UiTheme.FontHeading,
            ForeColor = UiTheme.TextPrimary, Location = new Point(32, 20), AutoSize = true
        });
        _supplierCombo = AddCombo(body, "供应商", 64, ComboBoxStyle.DropDownList, _suppliers.Select(s => $"{s.Code} - {s.Name}"));
        _partCombo = AddCombo(body, "器件（可输入编码筛选）", 128, ComboBoxStyle.DropDown, _parts.Select(PartText));
        // The filter delegate rebuilds the display texts from _parts each time it is invoked.
        new ComboFilterHelper(_partCombo, () => _parts.Select(PartText).ToList());
        _codeBox = LoginForm.AddLineField(body, "供应商编码", "例如 C25804", 192);

        if (existing != null)
        {
            // If the supplier is not in the list, FindIndex gives -1 and nothing is selected.
            // Saving an edit does not read this combo.
            _supplierCombo.SelectedIndex = _suppliers.FindIndex(s => s.Id == existing.SupplierId);
            var part = _parts.FirstOrDefault(p => p.Id == existing.PartId);
            // A part missing from the list is shown as "#" followed by its id.
            _partCombo.Text = part != null ? PartText(part) : "#" + existing.PartId;
            _supplierCombo.Enabled = _partCombo.Enabled = false;
            _codeBox.Text = existing.SupplierCode;
        }

        Controls.Add(body);
        _saveBtn = DialogFrame.WithCancel(this, new PrimaryButton { Text = existing != null ? "保存" : "创建" });
        _saveBtn.Click += OnSave;
    }

    private static string PartText(PartDto p) => $"{p.InternalCode} · {PartDisplay.Label(p)}";

    private static ComboBox AddCombo(Control parent, string label, int y, ComboBoxStyle style, IEnumerable<string> items)
    {
        parent.Controls.Add(new Label { Text = label, Font = UiTheme.FontSmall, ForeColor = UiTheme.TextSecondary, Location = new Point(parent.Padding.Left, y), AutoSize = true });
        var combo = new ComboBox { DropDownStyle = style, Font = UiTheme.FontInput, FlatStyle = FlatStyle.Flat, Location = new Point(parent.Padding.Left, y + 22), Width = 408 };
        combo.Items.AddRange(items.Cast<object>().ToArray());
        parent.Controls.Add(combo);
        return combo;
    }

    private async void OnSave(object? sender, EventArgs e)
    {
        // The part is the list entry whose text, or internal code alone, matches what was typed.
        var typed = _partCombo.Text.Trim();
        // The text must equal a full item text exactly, or equal the internal code alone ignoring
        // case. For example, typing "r0805-10k" matches R0805-10K.
        var part = _parts.FirstOrDefault(p => PartText(p) == typed || p.InternalCode.Equals(typed, StringComparison.OrdinalIgnoreCase));
        var code = _codeBox.Text.Trim();
        // Only creation needs a supplier and a part, since both are fixed when editing.
        if (_existing == null && (_supplierCombo.SelectedIndex < 0 || part == null))
        {
            MessageBox.Show("请选择供应商和器件（器件可输入内部编码）", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (code.Length == 0)
        {
            MessageBox.Show("请填写供应商编码", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // When creating, the part id goes in both the call argument and the request body.
        await DialogFrame.SaveAsync(this, _saveBtn, () => _existing != null
            ? _api.Api.UpdatePartSupplierCodeAsync(_existing.Id, new PartSupplierCodeUpdateRequest(code))
            : _api.Api.CreatePartSupplierCodeAsync(part!.Id, new PartSupplierCodeCreateRequest(part.Id, _suppliers[_supplierCombo.SelectedIndex].Id, code)));
    }
}
