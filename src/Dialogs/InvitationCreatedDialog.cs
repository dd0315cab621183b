/*
 * Shows the result of creating an invitation: the token in a read-only field, the recipient, the
 * role label, the local expiry time and whether the email went out. Its buttons close the dialog
 * or copy the token to the clipboard.
 */
using System.Drawing;
using System.Windows.Forms;
using BOMInventoryClient.Forms;
using BOMInventoryClient.Pages;
using BOMInventoryClient.Services;
using BOMInventoryClient.Ui;

namespace BOMInventoryClient.Dialogs;

/// <summary>邀请创建成功：显示完整邀请码（可复制）、邀请对象、角色、有效期与邮件是否已发出。</summary>
public sealed class InvitationCreatedDialog : Form
{
    public InvitationCreatedDialog(InvitationCreatedDto created)
    {
        var body = DialogFrame.Body(this, "邀请已创建", "请将邀请码发送给对方，对方注册或加入组织时填写", 300);
        // The placeholder is empty because the token is filled in right away; read-only keeps it
        // selectable but not editable.
        var code = LoginForm.AddLineField(body, "邀请码", "", 88);
        code.Text = created.Token;
        code.ReadOnly = true;
        body.Controls.Add(new Label
        {
            Text = $"邀请对象：{created.Email}\n角色：{OrganizationMembersPage.RoleLabel(created.Role)}\n" +
                   $"有效期至：{created.ExpiresAt.ToLocalTime():yyyy-MM-dd HH:mm}\n" +
                   (created.EmailSent ? "邀请邮件已发送" : "邀请邮件未发送，请自行将邀请码告知对方"),
            Font = UiTheme.FontBody, ForeColor = UiTheme.TextPrimary,
            Location = new Point(body.Padding.Left, 156), Size = new Size(408, 90),
        });

        var close = new PrimaryButton { Text = "关闭", Size = new Size(100, 34), DialogResult = DialogResult.OK };
        var copy = new SecondaryButton { Text = "复制邀请码", Size = new Size(120, 34) };
        copy.Click += (_, _) =>
        {
            Clipboard.SetText(created.Token);
            MessageBox.Show("邀请码已复制到剪贴板", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
        };
        // close is passed first, so it sits rightmost with copy to its left.
        DialogFrame.Add(this, close, copy);
        // Enter and Esc both close the dialog with OK.
        AcceptButton = CancelButton = close;
    }
}
