/*
 * Lets a user accept an organization invitation code. JoinAsync checks the trimmed code locally,
 * calls the accept endpoint, and on success stores the returned org id and role before setting
 * DialogResult to OK, which closes the modal dialog. Server refusals and exceptions appear in the
 * inline error label rather than a message box, and the dialog stays open for another try.
 */
using System.Drawing;
using System.Windows.Forms;
using BOMInventoryClient.Forms;
using BOMInventoryClient.Services;
using BOMInventoryClient.Ui;

namespace BOMInventoryClient.Pages;

/// <summary>加入组织：输入组织管理员发来的邀请码，接受成功后返回 OK 及所加入的组织与角色。</summary>
public sealed class JoinOrgDialog : Form
{
    private readonly ApiClient _api;
    private readonly TextBox _codeBox;
    private readonly Label _errorLabel;
    private readonly PrimaryButton _joinBtn;

    /// <summary>
    /// Null until a join succeeds; read these only after the dialog returned OK.
    /// </summary>
    public int? JoinedOrgId { get; private set; }
    public string? JoinedRole { get; private set; }

    public JoinOrgDialog(ApiClient api)
    {
        _api = api;
        LoginForm.StyleDialog(this, "加入组织", new Size(520, 300));
        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(56, 24, 56, 16), BackColor = UiTheme.BgCard };
        LoginForm.AddHeading(body, "加入组织", "输入组织管理员发给您的邀请码");
        _codeBox = LoginForm.AddLineField(body, "邀请码", "粘贴邀请码", 92);
        _errorLabel = LoginForm.AddErrorLabel(body, 156);
        _joinBtn = new PrimaryButton { Text = "加入", Icon = AppIcon.Building, Location = new Point(body.Padding.Left + 200, 196), Size = new Size(100, 34) };
        var cancel = new SecondaryButton { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(body.Padding.Left + 308, 196), Size = new Size(100, 34) };
        _joinBtn.Click += async (_, _) => await JoinAsync();
        body.Controls.Add(_joinBtn);
        body.Controls.Add(cancel);
        Controls.Add(body);
        AcceptButton = _joinBtn;
        CancelButton = cancel;
    }

    private async Task JoinAsync()
    {
        var code = _codeBox.Text.Trim();
        if (code.Length == 0)
        {
            _errorLabel.Text = "请输入邀请码";
            return;
        }
        // Disabled during the request to block double submission; the finally block re-enables it
        // on every path, including the early return on failure.
        _joinBtn.Enabled = false;
        _errorLabel.Text = "";
        try
        {
            var r = await _api.Api.AcceptInvitationAsync(new InvitationAcceptRequest(code));
            if (r.Code != 0 || r.Data is null)
            {
                // Falls back to a generic message when the server sends none.
                _errorLabel.Text = r.Msg ?? "加入失败";
                return;
            }
            JoinedOrgId = r.Data.OrgId;
            JoinedRole = r.Data.Role;
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex)
        {
            _errorLabel.Text = ApiErrors.Friendly(ex);
        }
        finally
        {
            _joinBtn.Enabled = true;
        }
    }
}
