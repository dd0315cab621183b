/*
 * A dialog with three independent actions: display name, password and organisation name. AddAction
 * wires each action to a button that is disabled while the action runs, and turns any exception
 * into an ApiErrors.Friendly message box. Each action checks its input locally, calls the API and
 * shows r.Msg when Code is non-zero. On success it updates the shared UserSession where needed,
 * saves it to disk and sets a public flag that the caller reads after the dialog closes. Renaming
 * is offered only to the owner and admin roles.
 */
using System.Drawing;
using System.Windows.Forms;
using BOMInventoryClient.Services;
using BOMInventoryClient.Session;
using BOMInventoryClient.Ui;

namespace BOMInventoryClient.Forms;

/// <summary>
/// 账户设置：修改显示名称、修改密码、重命名当前组织（仅所有者 / 管理员）。
/// 成功后自行更新并保存会话；主窗口据 ProfileChanged / OrgRenamed 刷新状态栏。
/// </summary>
public sealed class AccountSettingsDialog : Form
{
    private readonly ApiClient _api;
    private readonly UserSession _session;
    private readonly TextBox _nameBox;
    private readonly TextBox _oldPwdBox;
    private readonly TextBox _newPwdBox;
    private readonly TextBox _confirmPwdBox;
    private readonly TextBox _orgBox;

    /// <summary>
    /// Both flags stay false unless the matching save succeeded, and they never reset while the
    /// dialog is open.
    /// </summary>
    public bool ProfileChanged { get; private set; }
    public bool OrgRenamed { get; private set; }

    public AccountSettingsDialog(ApiClient api, UserSession session)
    {
        _api = api;
        _session = session;
        LoginForm.StyleDialog(this, "账户设置", new Size(600, 560));

        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(32, 24, 32, 16), BackColor = UiTheme.BgCard };
        LoginForm.AddHeading(body, "账户设置", $"登录账号：{session.Username}");

        // Each y is the label row; AddLineField places the input 22 pixels lower, and AddAction
        // uses the same offset so the button lines up with the input.
        _nameBox = LoginForm.AddLineField(body, "显示名称", "其他成员看到的名字", 84);
        _nameBox.Text = session.DisplayName ?? "";
        AddAction(body, "保存名称", 84, SaveNameAsync);

        _oldPwdBox = LoginForm.AddLineField(body, "原密码", "当前密码", 164);
        _newPwdBox = LoginForm.AddLineField(body, "新密码", "至少 6 位", 224);
        _confirmPwdBox = LoginForm.AddLineField(body, "确认新密码", "再次输入新密码", 284);
        // All three password inputs are masked.
        foreach (var tb in new[] { _oldPwdBox, _newPwdBox, _confirmPwdBox }) tb.UseSystemPasswordChar = true;
        AddAction(body, "修改密码", 284, ChangePasswordAsync);

        _orgBox = LoginForm.AddLineField(body, "当前组织名称", "组织名称", 364);
        _orgBox.Text = session.CurrentOrgName ?? "";
        // 与组织成员页一致：只有所有者和管理员可以改组织名称。
        var canRename = session.CurrentOrgRole is "owner" or "admin";
        // Other roles see the name read-only and the rename button disabled.
        _orgBox.ReadOnly = !canRename;
        AddAction(body, "重命名组织", 364, RenameOrgAsync).Enabled = canRename;

        var close = new SecondaryButton { Text = "关闭", DialogResult = DialogResult.Cancel, Location = new Point(472, 500), Size = new Size(96, 34) };
        body.Controls.Add(close);
        CancelButton = close;
        Controls.Add(body);
    }

    /// <summary>字段右侧的操作按钮（与输入框同一行）；执行期间禁用，避免重复提交。</summary>
    private Button AddAction(Control body, string text, int y, Func<Task> action)
    {
        // Left padding plus 420 puts the button just right of the 408-wide input.
        var btn = new PrimaryButton { Text = text, Location = new Point(body.Padding.Left + 420, y + 22), Size = new Size(104, 32) };
        btn.Click += async (_, _) =>
        {
            btn.Enabled = false;
            // Only exceptions reach this catch. A non-zero Code is handled inside each action,
            // which keeps the dialog open in both cases.
            try { await action(); }
            catch (Exception ex) { MessageBox.Show(this, ApiErrors.Friendly(ex), "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { btn.Enabled = true; }
        };
        body.Controls.Add(btn);
        return btn;
    }

    private async Task SaveNameAsync()
    {
        var name = _nameBox.Text.Trim();
        if (name.Length == 0)
        {
            MessageBox.Show(this, "显示名称不能为空", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var r = await _api.Api.UpdateProfileAsync(new UpdateProfileRequest(name));
        // Success requires both Code 0 and a returned user. The session is filled from that server
        // copy, not from the text box.
        if (r.Code != 0 || r.Data is not { } user)
        {
            MessageBox.Show(this, r.Msg, "保存失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        _session.UpdateUser(user.Id, user.Username, user.Email, user.DisplayName);
        _session.PersistToDisk();
        ProfileChanged = true;
        MessageBox.Show(this, "显示名称已保存", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private async Task ChangePasswordAsync()
    {
        // The passwords are compared and sent exactly as typed, without trimming.
        if (_oldPwdBox.Text.Length == 0 || _newPwdBox.Text.Length == 0)
        {
            MessageBox.Show(this, "请输入原密码和新密码", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (_newPwdBox.Text != _confirmPwdBox.Text)
        {
            MessageBox.Show(this, "两次输入的新密码不一致", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var r = await _api.Api.ChangePasswordAsync(new ChangePasswordRequest(_oldPwdBox.Text, _newPwdBox.Text));
        if (r.Code != 0)
        {
            MessageBox.Show(this, r.Msg, "修改失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // The boxes are cleared only after success, so a failed attempt keeps what was typed.
        _oldPwdBox.Clear();
        _newPwdBox.Clear();
        _confirmPwdBox.Clear();
        MessageBox.Show(this, "密码已修改，下次登录请使用新密码", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private async Task RenameOrgAsync()
    {
        var name = _orgBox.Text.Trim();
        if (name.Length == 0)
        {
            MessageBox.Show(this, "组织名称不能为空", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var r = await _api.Api.RenameOrgAsync(new RenameOrgRequest(name));
        if (r.Code != 0 || r.Data is not { } org)
        {
            MessageBox.Show(this, r.Msg, "重命名失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // The role is carried over from the session, and only the id and name come from the
        // response.
        _session.SetCurrentOrg(org.Id, _session.CurrentOrgRole, org.Name);
        _session.PersistToDisk();
        OrgRenamed = true;
        MessageBox.Show(this, "组织名称已修改", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
