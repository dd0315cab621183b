using BOMInventoryClient.Dialogs;
using BOMInventoryClient.Forms;
using BOMInventoryClient.Services;
using BOMInventoryClient.Ui;

namespace BOMInventoryClient.Pages;

/// <summary>
/// 新增（supplier 为 null）或编辑供应商：字段即 SupplierCreateRequest 的各项，编辑时可启用/停用；保存成功才返回 OK。
/// </summary>
public sealed class SupplierEditDialog : Form
{
    private static readonly (string Label, string Placeholder)[] Fields =
    {
        ("编码（必填）", "例如 SUP-001"), ("名称（必填）", "例如 深圳华强电子有限公司"), ("简称", "例如 华强"),
        ("联系人", "例如 张经理"), ("联系电话", "例如 0755-12345678"), ("邮箱", "name@example.com"),
        ("地址", "例如 深圳市福田区"), ("银行账号", "开户行及账号"), ("网站", "https://"), ("备注", "可选"),
    };

    private readonly ApiClient _api;
    private readonly SupplierDto? _supplier;
    private readonly TextBox[] _boxes;
    private readonly CheckBox? _activeCheck;
    private readonly PrimaryButton _saveBtn;

    public SupplierEditDialog(ApiClient api, SupplierDto? supplier)
    {
        _api = api;
        _supplier = supplier;
        LoginForm.StyleDialog(this, supplier != null ? "编辑供应商" : "新增供应商", new Size(912, supplier != null ? 500 : 460));

        // Two columns of five line fields each.
        var left = new Panel { TabIndex = 0, Dock = DockStyle.Left, Width = 456, Padding = new Padding(32, 20, 16, 0) };
        var right = new Panel { TabIndex = 1, Dock = DockStyle.Fill, Padding = new Padding(16, 20, 32, 0) };
        left.Controls.Add(new Label
        {
            Text = supplier != null ? "编辑供应商 · " + supplier.Code : "新增供应商", Font = UiTheme.FontHeading,
            ForeColor = UiTheme.TextPrimary, Location = new Point(32, 20), AutoSize = true
        });
        _boxes = Fields.Select((f, i) => LoginForm.AddLineField(i < 5 ? left : right, f.Label, f.Placeholder, 64 + i % 5 * 64)).ToArray();

        if (supplier != null)
        {
            var s = supplier;
            var values = new[] { s.Code, s.Name, s.ShortName, s.ContactPerson, s.ContactPhone, s.ContactEmail, s.Address, s.BankAccount, s.Website, s.Remark };
            for (int i = 0; i < _boxes.Length; i++) _boxes[i].Text = values[i] ?? "";
            _activeCheck = new CheckBox
            {
                Text = "启用", Font = UiTheme.FontBody, ForeColor = UiTheme.TextPrimary, Checked = s.IsActive,
                Location = new Point(32, 392), AutoSize = true
            };
            left.Controls.Add(_activeCheck);
        }

        Controls.Add(right);
        Controls.Add(left);
        _saveBtn = DialogFrame.WithCancel(this, new PrimaryButton { Text = supplier != null ? "保存" : "创建" });
        _saveBtn.Click += OnSave;
    }

    private async void OnSave(object? sender, EventArgs e)
    {
        var v = _boxes.Select(b => b.Text.Trim()).ToArray();
        if (v[0].Length == 0 || v[1].Length == 0)
        {
            MessageBox.Show("编码和名称必填", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var req = new SupplierCreateRequest(v[0], v[1], v[2], v[3], v[4], v[5], v[6], v[7], v[8], v[9], _activeCheck?.Checked ?? true);
        await DialogFrame.SaveAsync(this, _saveBtn, () => _supplier != null
            ? _api.Api.UpdateSupplierAsync(_supplier.Id, req)
            : _api.Api.CreateSupplierAsync(req));
    }
}
