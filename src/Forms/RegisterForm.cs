/*
 * A registration dialog opened from LoginForm. RegisterAsync checks that name, email and password
 * are present and that both passwords match. It then passes a deferred RegisterAsync call to
 * LoginForm.SignInAsync, so success starts the session exactly like a login and closes this form
 * with OK, which LoginForm passes on. Every field and the error text are cleared each time the
 * form is shown.
 */
using System.Drawing;
using System.Windows.Forms;
using BOMInventoryClient.Services;
using BOMInventoryClient.Session;
using BOMInventoryClient.Ui;

namespace BOMInventoryClient.Forms;

/// <summary>
/// 注册窗口（单例，由登录窗口打开）：注册成功即以新账号登录，返回 OK。
/// </summary>
public sealed class RegisterForm : Form
{
    private readonly IApiService _api;
    private readonly UserSession _session;
    private readonly TextBox _nameBox;
    private readonly TextBox _emailBox;
    private readonly TextBox _passwordBox;
    private readonly TextBox _confirmBox;
    private readonly Label _errorLabel;
    private readonly PrimaryButton _registerBtn;

    public RegisterForm(IApiService api, UserSession session)
    {
        _api = api;
        _session = session;

        LoginForm.StyleDialog(this, "注册账号", new Size(520, 560));

        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(56, 36, 56, 24), BackColor = UiTheme.BgCard };
        LoginForm.AddHeading(body, "注册账号", "注册后将自动创建您的组织并登录");
        _nameBox = LoginForm.AddLineField(body, "姓名", "您的姓名", 100);
        _emailBox = LoginForm.AddLineField(body, "邮箱", "name@example.com", 164);
        _passwordBox = LoginForm.AddLineField(body, "密码", "至少 6 位", 228);
        _confirmBox = LoginForm.AddLineField(body, "确认密码", "再次输入密码", 292);
        // The password and its confirmation are both masked.
        _passwordBox.UseSystemPasswordChar = _confirmBox.UseSystemPasswordChar = true;
        _errorLabel = LoginForm.AddErrorLabel(body, 356);

        _registerBtn = new PrimaryButton { Text = "注册并登录", Icon = AppIcon.Plus, Location = new Point(body.Padding.Left, 394), Size = new Size(408, 40) };
        _registerBtn.Click += async (_, _) => await RegisterAsync();
        // 返回登录 closes only this form with Cancel, and the login window stays open.
        var cancelBtn = new SecondaryButton { Text = "返回登录", Location = new Point(body.Padding.Left, 444), Size = new Size(408, 36), DialogResult = DialogResult.Cancel };
        body.Controls.Add(_registerBtn);
        body.Controls.Add(cancelBtn);
        Controls.Add(body);
        AcceptButton = _registerBtn;
        CancelButton = cancelBtn;

        // The form is reused across openings, so clearing on each show keeps earlier input from
        // reappearing.
        VisibleChanged += (_, _) =>
        {
            if (!Visible) return;
            foreach (var tb in new[] { _nameBox, _emailBox, _passwordBox, _confirmBox }) tb.Clear();
            _errorLabel.Text = "";
            ActiveControl = _nameBox;
        };
    }

    private async Task RegisterAsync()
    {
        var name = _nameBox.Text.Trim();
        var email = _emailBox.Text.Trim();
        // Name and email are trimmed before the emptiness check, but the password is only checked
        // for presence, untrimmed.
        if (name.Length == 0 || email.Length == 0 || _passwordBox.Text.Length == 0)
        {
            _errorLabel.Text = "请填写姓名、邮箱和密码";
            return;
        }
        if (_passwordBox.Text != _confirmBox.Text)
        {
            _errorLabel.Text = "两次输入的密码不一致";
            return;
        }
        // The request takes email, password and name in that order, and the password is sent as
        // typed.
        await LoginForm.SignInAsync(this, _registerBtn, _errorLabel, _session, () => _api.RegisterAsync(new RegisterRequest(email, _passwordBox.Text, name)));
    }
}
