/*
 * Collects a new BOM's product name, model, category and, outside import mode, a description. The
 * shared constructor's forImport flag shrinks the layout, renames the button and leaves out the
 * description box. Categories are fetched on Load in the same order as the combo items, so a combo
 * index maps straight into _categories. On save, an empty trimmed name is rejected. Import mode
 * then just returns OK so the caller can read the public properties, while normal mode posts the
 * create request through DialogFrame.SaveAsync.
 */
using System.Drawing;
using System.Windows.Forms;
using BOMInventoryClient.Dialogs;
using BOMInventoryClient.Services;
using BOMInventoryClient.Ui;

namespace BOMInventoryClient.Pages;

/// <summary>
/// 新建 BOM：产品名称（必填）、产品型号、分类与描述，创建成功才返回 OK。
/// 导入模式（<see cref="BomImportDialog"/>）不填描述也不调用接口，只收集产品信息。
/// </summary>
public class BomCreateDialog : Form
{
    private readonly ApiClient _api;
    private readonly TextBox _nameBox;
    private readonly TextBox _pnBox;
    private readonly ComboBox _categoryCombo;
    private readonly TextBox? _descBox;
    private readonly PrimaryButton _saveBtn;
    /// <summary>
    /// Filled on Load; if the category request fails it stays empty and the combo has no items.
    /// </summary>
    private BomCategoryDto[] _categories = [];

    public string BomProductName => _nameBox.Text.Trim();
    public string BomProductPn => _pnBox.Text.Trim();
    /// <summary>
    /// Relies on combo item i being _categories[i]; an index of -1 (nothing selected) gives an
    /// empty code.
    /// </summary>
    public string BomCategoryCode => _categoryCombo.SelectedIndex >= 0 ? _categories[_categoryCombo.SelectedIndex].Code : "";

    public BomCreateDialog(ApiClient api) : this(api, forImport: false) { }

    protected BomCreateDialog(ApiClient api, bool forImport)
    {
        _api = api;
        var title = forImport ? "Excel 导入 BOM" : "新建 BOM";
        Forms.LoginForm.StyleDialog(this, title, new Size(480, forImport ? 290 : 346));
        var layout = PartEditDialog.MakeLayout(title, 1, forImport ? 3 : 4);
        _nameBox = PartEditDialog.AddField(layout, 0, 2, "产品名称（必填）", UiTheme.MakeLineInput("例如 主控板"));
        _pnBox = PartEditDialog.AddField(layout, 0, 4, "产品型号", UiTheme.MakeLineInput("例如 MB-100"));
        _categoryCombo = PartEditDialog.AddField(layout, 0, 6, "分类", PartEditDialog.MakeCombo(false));
        if (!forImport) _descBox = PartEditDialog.AddField(layout, 0, 8, "描述", UiTheme.MakeLineInput("可留空"));
        Controls.Add(layout);

        _saveBtn = DialogFrame.WithCancel(this, new PrimaryButton { Text = forImport ? "下一步" : "创建" });
        _saveBtn.Click += async (_, _) =>
        {
            if (BomProductName.Length == 0)
            {
                MessageBox.Show("产品名称必填", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (forImport)
            {
                DialogResult = DialogResult.OK;
                return;
            }
            // A blank description is sent as null rather than an empty string; _descBox is only
            // created when forImport is false, which is the only case that reaches this call.
            await DialogFrame.SaveAsync(this, _saveBtn, () => _api.Api.CreateBomAsync(new
            {
                ProductName = BomProductName,
                ProductPn = BomProductPn,
                CategoryCode = BomCategoryCode,
                Description = string.IsNullOrWhiteSpace(_descBox!.Text) ? null : _descBox.Text.Trim()
            }));
        };
        Load += async (_, _) =>
        {
            // Any load failure is swallowed, so the dialog still opens and the category simply
            // stays unselected.
            try
            {
                _categories = (await _api.Api.ListBomCategoriesAsync()).Data ?? [];
                _categoryCombo.Items.AddRange(_categories.Select(c => (object)c.Name).ToArray());
                if (_categories.Length > 0) _categoryCombo.SelectedIndex = 0;
            }
            catch { }
        };
    }
}
