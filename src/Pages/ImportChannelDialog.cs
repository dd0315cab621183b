/*
 * Asks which purchase channel an import belongs to, offering a fixed list but also accepting free
 * text. Supplier returns the trimmed combo text, and the validator passed to DialogFrame.OkCancel
 * only lets the dialog close when that text is non-empty.
 */
using System.Drawing;
using System.Windows.Forms;
using BOMInventoryClient.Dialogs;
using BOMInventoryClient.Ui;

namespace BOMInventoryClient.Pages;

/// <summary>
/// 导入采购清单前选择渠道（供应商）：<see cref="Supplier"/> 随文件作为 supplier 字段上传；OK 继续选文件。
/// </summary>
public sealed class ImportChannelDialog : Form
{
    private static readonly string[] Channels = { "立创商城", "华秋商城", "云汉芯城", "得捷 Digi-Key", "贸泽 Mouser" };
    private readonly ComboBox _channelCombo;

    public string Supplier => _channelCombo.Text.Trim();

    public ImportChannelDialog()
    {
        Forms.LoginForm.StyleDialog(this, "导入采购清单", new Size(460, 220));
        var layout = PartEditDialog.MakeLayout("选择导入渠道", 1, 1);
        _channelCombo = PartEditDialog.AddField(layout, 0, 2, "渠道（供应商，可输入其他）", PartEditDialog.MakeCombo(true));
        _channelCombo.Items.AddRange(Channels);
        // Preselecting the first channel means OK works without any typing.
        _channelCombo.SelectedIndex = 0;
        layout.Controls.Add(new Label
        {
            Text = "表头：内部编码 / 型号 / 制造商 / 封装 / 描述 / 单位 / 单价 / 供应商编号；\n供应商编号记为该渠道的编号。",
            Font = UiTheme.FontSmall, ForeColor = UiTheme.TextSecondary, Dock = DockStyle.Fill,
            Padding = new Padding(0, 8, 0, 0)
        }, 0, 3);
        Controls.Add(layout);

        DialogFrame.OkCancel(this, new PrimaryButton { Text = "下一步" }, () =>
        {
            // Returning false keeps the dialog open so the user can enter a channel.
            if (Supplier.Length > 0) return true;
            MessageBox.Show("请选择或输入导入渠道", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        });
    }
}
