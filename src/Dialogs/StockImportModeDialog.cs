/*
 * Shows the import file name and the default warehouse, and lets the user choose between adding to
 * existing stock and overwriting it. The caller reads Mode after OK.
 */
using BOMInventoryClient.Forms;
using BOMInventoryClient.Ui;

namespace BOMInventoryClient.Dialogs;

/// <summary>库存导入前确认文件与默认仓库，并选择入库方式。</summary>
public sealed class StockImportModeDialog : Form
{
    /// <summary>
    /// Only this radio is kept: both radios share the layout as their parent, so they are mutually
    /// exclusive and its Checked state alone decides Mode.
    /// </summary>
    private readonly RadioButton _overwriteRadio;

    /// <summary>"add"：入库累加；"overwrite"：覆盖设置。</summary>
    public string Mode => _overwriteRadio.Checked ? "overwrite" : "add";

    public StockImportModeDialog(string filePath, string warehouseDisplayText)
    {
        LoginForm.StyleDialog(this, "导入库存", new Size(464, 261));
        BackColor = UiTheme.BgApp;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, Padding = new Padding(24, 20, 24, 8),
            ColumnCount = 1, RowCount = 6
        };
        // Six rows: the heading at 36 px, the file and warehouse lines at 28 px each, the two
        // radios at 32 px each, and a filler row taking the rest.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        // Each line fills its cell and ends in an ellipsis when the text is too long, such as a
        // long file name.
        Label Line(string text, Font font, Color color) => new()
        {
            Text = text, Font = font, ForeColor = color, Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true
        };
        layout.Controls.Add(Line("导入库存", UiTheme.FontHeading, UiTheme.TextPrimary), 0, 0);
        // Only the file name is shown, not its folder.
        layout.Controls.Add(Line("文件：" + Path.GetFileName(filePath), UiTheme.FontBody, UiTheme.TextSecondary), 0, 1);
        layout.Controls.Add(Line("默认仓库：" + warehouseDisplayText, UiTheme.FontBody, UiTheme.TextSecondary), 0, 2);
        // Adding to stock is the default choice.
        var addRadio = new RadioButton
        {
            Text = "入库累加（数量加到现有库存上）", Checked = true,
            Font = UiTheme.FontBody, ForeColor = UiTheme.TextPrimary, Dock = DockStyle.Fill
        };
        _overwriteRadio = new RadioButton
        {
            Text = "覆盖设置（库存设为表中数量）",
            Font = UiTheme.FontBody, ForeColor = UiTheme.TextPrimary, Dock = DockStyle.Fill
        };
        layout.Controls.Add(addRadio, 0, 3);
        layout.Controls.Add(_overwriteRadio, 0, 4);

        Controls.Add(layout);
        DialogFrame.WithCancel(this, new PrimaryButton { Text = "开始导入", DialogResult = DialogResult.OK });
    }
}
