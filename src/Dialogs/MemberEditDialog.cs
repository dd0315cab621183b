/*
 * Collects an account and a role for adding a member, or only a new role for an existing one; it
 * sends nothing itself. The role combo lists assignableRoles by label in the same order, so Role
 * maps the selected index straight back to the role code. In edit mode there is no account box,
 * and Account falls back to the member's username.
 */
using System.Drawing;
using System.Windows.Forms;
using BOMInventoryClient.Forms;
using BOMInventoryClient.Pages;
using BOMInventoryClient.Services;
using BOMInventoryClient.Ui;

namespace BOMInventoryClient.Dialogs;

/// <summary>添加成员（账号 + 角色）或修改一名成员的角色；确定后由调用方提交。</summary>
public sealed class MemberEditDialog : Form
{
    private readonly string[] _roles;
    private readonly TextBox? _accountBox;
    private readonly ComboBox _roleCombo;
    private readonly MemberDto? _member;

    /// <summary>添加模式为输入的账号，修改模式为该成员的用户名。</summary>
    public string Account => _accountBox?.Text ?? _member!.Username;

    /// <summary>所选角色的内部码。</summary>
    public string Role => _roles[_roleCombo.SelectedIndex];

    public MemberEditDialog(string[] assignableRoles, MemberDto? member = null)
    {
        _roles = assignableRoles;
        _member = member;
        var body = member == null
            ? DialogFrame.Body(this, "添加成员", "输入已注册用户的邮箱或用户名", 300)
            : DialogFrame.Body(this, "修改角色", $"{member.DisplayName}（{member.Email}）", 236);
        // Fields are laid out from y = 88; in add mode the account field takes 64 px, so the role
        // label moves to 152 and the combo sits 22 px below it.
        var y = 88;
        if (member == null)
        {
            _accountBox = LoginForm.AddLineField(body, "账号", "邮箱或用户名", y);
            y += 64;
        }
        body.Controls.Add(new Label { Text = "角色", Font = UiTheme.FontSmall, ForeColor = UiTheme.TextSecondary, Location = new Point(body.Padding.Left, y), AutoSize = true });
        _roleCombo = new ComboBox
        {
            Name = "角色", DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, Font = UiTheme.FontInput,
            Location = new Point(body.Padding.Left, y + 22), Width = 200,
        };
        _roleCombo.Items.AddRange(assignableRoles.Select(OrganizationMembersPage.RoleLabel).ToArray());
        // The member's role, or for a new member the last (least privileged) one, as the invite form does.
        var current = Array.IndexOf(assignableRoles, member?.Role);
        // IndexOf returns -1 for no member or a role not in the list, and that case selects the
        // last role.
        _roleCombo.SelectedIndex = current >= 0 ? current : assignableRoles.Length - 1;
        body.Controls.Add(_roleCombo);

        DialogFrame.OkCancel(this, new PrimaryButton { Text = member == null ? "添加" : "保存" }, () =>
        {
            // Edit mode has no account box and always passes; in add mode a blank account keeps
            // the dialog open.
            if (_accountBox == null || _accountBox.Text.Trim().Length > 0) return true;
            MessageBox.Show("请输入要添加的账号", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        });
    }
}
