/*
 * A login window that also holds static helpers used by the register and account dialogs.
 * LoginAsync checks the input and hands a deferred API call to SignInAsync. SignInAsync disables
 * the button, runs the call, and uses StartSession to write tokens, user and current organisation
 * into UserSession and to disk before setting DialogResult to OK. The register link opens
 * RegisterForm modally and passes its OK on, because registration signs in through the same path.
 * A VisibleChanged handler blanks the form on each show. The Style/Add helpers give every dialog
 * the same fixed pixel layout.
 */
using System.Drawing;
using System.Windows.Forms;
using BOMInventoryClient.Services;
using BOMInventoryClient.Session;
using BOMInventoryClient.Ui;

namespace BOMInventoryClient.Forms;

/// <summary>
/// 登录窗口（单例，可反复 ShowDialog）：每次显示都清空输入；只有会话已写入令牌、用户与当前组织并落盘后才返回 OK。
/// </summary>
public sealed class LoginForm : Form
{
    private readonly IApiService _api;
    private readonly UserSession _session;
    private readonly RegisterForm _registerForm;
    private readonly TextBox _emailBox;
    private readonly TextBox _passwordBox;
    private readonly Label _errorLabel;
    private readonly PrimaryButton _loginBtn;

    public LoginForm(IApiService api, UserSession session, RegisterForm registerForm)
    {
        _api = api;
        _session = session;
        _registerForm = registerForm;

        StyleDialog(this, "登录 - BOM 库存管理系统", new Size(820, 500));
        StartPosition = FormStartPosition.CenterScreen;

        var brand = new Panel { Dock = DockStyle.Left, Width = 340, BackColor = UiTheme.BgSidebar };
        brand.Paint += AppIcons.DrawBrandLogoLarge;
        brand.Controls.Add(new Label
        {
            Text = "电子元器件 BOM 与库存管理",
            Font = UiTheme.FontBody,
            ForeColor = UiTheme.TextOnSidebar,
            BackColor = UiTheme.BgSidebar,
            Dock = DockStyle.Bottom,
            Height = 120,
            TextAlign = ContentAlignment.TopCenter
        });

        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(56, 48, 56, 24), BackColor = UiTheme.BgCard };
        AddHeading(body, "登录", "使用注册邮箱和密码登录");
        _emailBox = AddLineField(body, "邮箱", "name@example.com", 120);
        _passwordBox = AddLineField(body, "密码", "请输入密码", 190);
        _passwordBox.UseSystemPasswordChar = true;
        // At left plus 380 and y 214, the eye button sits over the right end of the password
        // input, whose panel starts at 190 + 22. BringToFront keeps it above that panel.
        var eye = new GlyphButton { Icon = AppIcon.EyeOff, Size = new Size(28, 28), Location = new Point(body.Padding.Left + 380, 214), TabStop = false };
        eye.Click += (_, _) =>
        {
            // Masking and the icon are toggled together, and Invalidate repaints the glyph with
            // the new icon.
            _passwordBox.UseSystemPasswordChar = !_passwordBox.UseSystemPasswordChar;
            eye.Icon = _passwordBox.UseSystemPasswordChar ? AppIcon.EyeOff : AppIcon.Eye;
            eye.Invalidate();
        };
        body.Controls.Add(eye);
        eye.BringToFront();

        _errorLabel = AddErrorLabel(body, 262);
        _loginBtn = new PrimaryButton { Text = "登录", Icon = AppIcon.User, Location = new Point(body.Padding.Left, 300), Size = new Size(408, 40) };
        _loginBtn.Click += async (_, _) => await LoginAsync();
        body.Controls.Add(_loginBtn);

        var registerLink = new Button
        {
            Text = "还没有账号？注册新账号",
            FlatStyle = FlatStyle.Flat,
            ForeColor = UiTheme.Primary,
            Font = UiTheme.FontBody,
            Cursor = Cursors.Hand,
            Location = new Point(body.Padding.Left, 352),
            Size = new Size(408, 32),
            Name = "register"
        };
        registerLink.FlatAppearance.BorderSize = 0;
        registerLink.FlatAppearance.MouseOverBackColor = UiTheme.BgAlt;
        registerLink.Click += (_, _) =>
        {
            // A successful registration has already started the session, so the login window
            // closes with OK as well.
            if (_registerForm.ShowDialog(this) == DialogResult.OK)
                DialogResult = DialogResult.OK;
        };
        body.Controls.Add(registerLink);

        Controls.Add(body);
        Controls.Add(brand);
        // Pressing Enter runs the login button.
        AcceptButton = _loginBtn;

        // 每次显示都从空白开始（单例窗体会被注销 / 会话过期后再次弹出）。
        VisibleChanged += (_, _) =>
        {
            if (!Visible) return;
            _emailBox.Clear();
            _passwordBox.Clear();
            _errorLabel.Text = "";
            _loginBtn.Enabled = true;
            ActiveControl = _emailBox;
        };
    }

    private async Task LoginAsync()
    {
        var email = _emailBox.Text.Trim();
        if (email.Length == 0 || _passwordBox.Text.Length == 0)
        {
            _errorLabel.Text = "请输入邮箱和密码";
            return;
        }
        // The email is trimmed but the password is read untrimmed inside the lambda when the call
        // runs.
        await SignInAsync(this, _loginBtn, _errorLabel, _session, () => _api.LoginAsync(new LoginRequest(email, _passwordBox.Text)));
    }

    /// <summary>调用登录 / 注册接口并据结果开始会话：成功时窗体返回 OK，否则在错误标签显示原因。</summary>
    internal static async Task SignInAsync(Form form, Button button, Label error, UserSession session, Func<Task<ApiResponse<TokenDto>>> call)
    {
        button.Enabled = false;
        // Any error text from the previous attempt is cleared first.
        error.Text = "";
        try
        {
            var r = await call();
            if (r.Code != 0 || r.Data is null)
                error.Text = r.Msg ?? "请求失败";
            else if (StartSession(session, r.Data) is { } message)
                error.Text = message;
            else
                form.DialogResult = DialogResult.OK;
        }
        catch (Exception ex)
        {
            // Network and other failures become readable text, and the form stays open for another
            // try.
            error.Text = ApiErrors.Friendly(ex);
        }
        finally
        {
            // The button is re-enabled in every case, including after success.
            button.Enabled = true;
        }
    }

    /// <summary>
    /// 把登录 / 注册结果写入会话：令牌、用户、当前组织（默认组织，否则第一个）并落盘。
    /// 账号没有任何组织时清空会话并返回错误文字。
    /// </summary>
    internal static string? StartSession(UserSession session, TokenDto token)
    {
        var user = token.User;
        // The organisation whose id equals DefaultOrgId wins; otherwise the first one is used. For
        // orgs [A, B], a default of B picks B, and a default not in the list picks A.
        var org = user.Organizations.FirstOrDefault(o => o.Id == user.DefaultOrgId) ?? user.Organizations.FirstOrDefault();
        if (org is null)
        {
            // Nothing is written when there is no organisation: the session is cleared and not
            // saved.
            session.Clear();
            return "该账号尚未加入任何组织，请联系组织管理员邀请加入";
        }
        // Tokens, user and organisation are all set before a single save to disk.
        session.UpdateTokens(token.AccessToken, token.RefreshToken);
        session.UpdateUser(user.Id, user.Username, user.Email, user.DisplayName);
        session.SetCurrentOrg(org.Id, org.Role, org.Name);
        session.PersistToDisk();
        return null;
    }

    internal static void StyleDialog(Form form, string title, Size clientSize)
    {
        form.Text = title;
        form.ClientSize = clientSize;
        form.FormBorderStyle = FormBorderStyle.FixedDialog;
        form.MaximizeBox = form.MinimizeBox = false;
        // Dialogs centre on their owner. LoginForm overrides this with CenterScreen after the
        // call.
        form.StartPosition = FormStartPosition.CenterParent;
        form.BackColor = UiTheme.BgCard;
        form.Font = UiTheme.FontDefault;
    }

    internal static void AddHeading(Control parent, string title, string subtitle)
    {
        parent.Controls.Add(new Label { Text = title, Font = UiTheme.FontHeading, ForeColor = UiTheme.TextPrimary, Location = new Point(parent.Padding.Left, parent.Padding.Top), AutoSize = true });
        // The subtitle sits 36 pixels under the title at the parent's padding corner.
        parent.Controls.Add(new Label { Text = subtitle, Font = UiTheme.FontBody, ForeColor = UiTheme.TextSecondary, Location = new Point(parent.Padding.Left, parent.Padding.Top + 36), AutoSize = true });
    }

    /// <summary>标签 + 下划线输入框（聚焦时下划线变为主色加粗）。</summary>
    internal static TextBox AddLineField(Control parent, string label, string placeholder, int y)
    {
        parent.Controls.Add(new Label { Text = label, Font = UiTheme.FontSmall, ForeColor = UiTheme.TextSecondary, Location = new Point(parent.Padding.Left, y), AutoSize = true });
        // The input sits in a 408 by 34 panel 22 pixels below the label, and the panel draws the
        // underline 2 pixels above its bottom edge.
        var wrap = new Panel { Location = new Point(parent.Padding.Left, y + 22), Size = new Size(408, 34), BackColor = UiTheme.BgCard };
        var tb = UiTheme.MakeLineInput(placeholder);
        // The input is named after its label text.
        tb.Name = label;
        wrap.Controls.Add(tb);
        wrap.Paint += (_, e) =>
        {
            // When the input has focus the underline is the primary colour at 2 px; otherwise it
            // is the strong border colour at 1 px.
            using var pen = new Pen(tb.Focused ? UiTheme.Primary : UiTheme.BorderStrong, tb.Focused ? 2 : 1);
            e.Graphics.DrawLine(pen, 0, wrap.Height - 2, wrap.Width, wrap.Height - 2);
        };
        parent.Controls.Add(wrap);
        return tb;
    }

    internal static Label AddErrorLabel(Control parent, int y)
    {
        // The error label has a fixed size of 408 by 32, matching the field width, with room for
        // two lines of small text.
        var label = new Label { Name = "error", ForeColor = UiTheme.Danger, Font = UiTheme.FontSmall, Location = new Point(parent.Padding.Left, y), Size = new Size(408, 32) };
        parent.Controls.Add(label);
        return label;
    }
}
