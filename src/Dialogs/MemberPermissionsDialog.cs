/*
 * Shows one checkbox per permission key: the known keys with their labels, plus any key the member
 * already holds. Each box starts checked if that key is granted. SelectedKeys returns the names of
 * the checked boxes for the caller to save.
 */
using System.Drawing;
using System.Windows.Forms;
using BOMInventoryClient.Services;
using BOMInventoryClient.Ui;

namespace BOMInventoryClient.Dialogs;

/// <summary>勾选一名成员的功能授权；确定后由调用方提交。</summary>
public sealed class MemberPermissionsDialog : Form
{
    /// <summary>客户端按键名控制的功能（库存查询页的导入/导出按钮）。</summary>
    private static readonly Dictionary<string, string> Labels = new()
    {
        ["inventory.import"] = "库存导入",
        ["inventory.export"] = "库存导出",
    };

    private readonly List<CheckBox> _boxes = new();

    /// <summary>勾选的权限键名。</summary>
    public string[] SelectedKeys => _boxes.Where(b => b.Checked).Select(b => b.Name).ToArray();

    public MemberPermissionsDialog(MemberDto member)
    {
        var granted = member.Permissions ?? Array.Empty<string>();
        // Keys granted elsewhere but unknown here are listed too, so saving does not drop them.
        var keys = Labels.Keys.Union(granted).ToList();
        // Height grows 32 px per key; with only the two known keys it is 160 + 64 = 224.
        var body = DialogFrame.Body(this, "功能授权", $"{member.DisplayName}（{member.Email}）", 160 + keys.Count * 32);
        foreach (var key in keys)
        {
            // The key is stored in Name so that SelectedKeys can read it back; an unknown key
            // shows its raw name as text.
            var box = new CheckBox
            {
                Name = key, Text = Labels.TryGetValue(key, out var label) ? label : key, Checked = granted.Contains(key),
                Font = UiTheme.FontBody, ForeColor = UiTheme.TextPrimary, FlatStyle = FlatStyle.Flat,
                Location = new Point(body.Padding.Left, 88 + _boxes.Count * 32), Size = new Size(408, 28),
            };
            _boxes.Add(box);
            body.Controls.Add(box);
        }
        // There is nothing to validate, so OK always closes the dialog.
        DialogFrame.OkCancel(this, new PrimaryButton { Text = "保存" }, () => true);
    }
}
