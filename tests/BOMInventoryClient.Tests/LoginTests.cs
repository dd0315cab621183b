/*
 * Drives the sign-in and registration dialogs through UiDriver against a test client. It checks
 * what the user sees, and what UserSession holds and writes to disk. The paging bar's buttons and
 * events are checked on their own. The forms come from the service provider TestClient builds, so
 * sign-in and registration go through its API service.
 */
using BOMInventoryClient.Forms;
using BOMInventoryClient.Session;
using BOMInventoryClient.Ui;
using Microsoft.Extensions.DependencyInjection;

namespace BOMInventoryClient.Tests;

public class LoginTests
{
    [Fact]
    public void LoginForm_signs_in_and_reports_a_wrong_password()
    {
        using var sp = TestClient.Build();
        var email = TestClient.NewEmail();
        // The account is created through the API first, so the dialog only has to sign in.
        sp.GetRequiredService<Services.IApiService>().RegisterAsync(new Services.RegisterRequest(email, "secret123", "赵六")).GetAwaiter().GetResult();
        var login = sp.GetRequiredService<LoginForm>();
        var session = sp.GetRequiredService<UserSession>();

        var result = UiDriver.ShowDialog(login, async () =>
        {
            UiDriver.Find<TextBox>(login, "邮箱").Text = email;
            UiDriver.Find<TextBox>(login, "密码").Text = "wrong-password";
            login.AcceptButton.PerformClick();
            var error = UiDriver.Find<Label>(login, "error");
            // The click starts an asynchronous sign-in, so the test waits for the error label to
            // fill before asserting.
            await UiDriver.Until(() => error.Text.Length > 0);
            Assert.Equal("账号或密码错误", error.Text);
            Assert.True(login.Visible);
            Assert.False(session.IsAuthenticated);

            UiDriver.Find<TextBox>(login, "密码").Text = "secret123";
            login.AcceptButton.PerformClick();
            await UiDriver.Until(() => !login.Visible);
        });

        Assert.Equal(DialogResult.OK, result);
        // A fresh UserSession read from disk shows the sign-in was saved. That includes the owner
        // role and the name of the organisation registration created for the user.
        var saved = new UserSession();
        saved.LoadFromDisk();
        Assert.True(saved.IsAuthenticated);
        Assert.Equal(email, saved.Username);
        Assert.Equal("owner", saved.CurrentOrgRole);
        Assert.Equal("赵六 的组织", saved.CurrentOrgName);

        // Shown again (after logout), it starts clean.
        session.Clear();
        // The same LoginForm instance is shown again, so its fields and error text must have been
        // reset.
        UiDriver.ShowDialog(login, () =>
        {
            Assert.Equal("", UiDriver.Find<TextBox>(login, "邮箱").Text);
            Assert.Equal("", UiDriver.Find<Label>(login, "error").Text);
            return Task.CompletedTask;
        });
    }

    [Fact]
    public void RegisterForm_opened_from_login_signs_the_new_user_in()
    {
        using var sp = TestClient.Build();
        var login = sp.GetRequiredService<LoginForm>();
        var email = TestClient.NewEmail();

        var result = UiDriver.ShowDialog(login, async () =>
        {
            // The register click opens RegisterForm modally, so it is posted to the login's
            // message loop; a direct call would block this script until that form closed.
            login.BeginInvoke(new Action(() => UiDriver.Find<Button>(login, "register").PerformClick()));
            var reg = await UiDriver.Opened<RegisterForm>();
            UiDriver.Find<TextBox>(reg, "姓名").Text = "孙七";
            UiDriver.Find<TextBox>(reg, "邮箱").Text = email;
            UiDriver.Find<TextBox>(reg, "密码").Text = "secret123";
            UiDriver.Find<TextBox>(reg, "确认密码").Text = "secret124";
            reg.AcceptButton.PerformClick();
            // The mismatch is asserted right after the click without waiting, so the check runs
            // inside the click itself.
            Assert.Equal("两次输入的密码不一致", UiDriver.Find<Label>(reg, "error").Text);
            UiDriver.Find<TextBox>(reg, "确认密码").Text = "secret123";
            reg.AcceptButton.PerformClick();
            // The login closing is the sign that the new user was signed in.
            await UiDriver.Until(() => !login.Visible);
        });

        Assert.Equal(DialogResult.OK, result);
        var session = sp.GetRequiredService<UserSession>();
        Assert.Equal(email, session.Username);
        Assert.Equal("孙七", session.DisplayName);
        Assert.NotNull(session.CurrentOrgId);
    }

    [Fact]
    public void PagerBar_moves_between_pages_and_disables_what_cannot_be_reached()
    {
        using var pager = new PagerBar();
        // The two buttons are looked up by their icon.
        var buttons = pager.Controls.OfType<GlyphButton>().ToDictionary(b => b.Icon);
        var prev = buttons[AppIcon.ChevronLeft];
        var next = buttons[AppIcon.ChevronRight];
        var moves = new List<int>();
        // The handlers read Page, so the list records the page after each move; a backward move is
        // stored negated to tell direction.
        pager.PrevClicked += () => moves.Add(-pager.Page);
        pager.NextClicked += () => moves.Add(pager.Page);

        // Page 1 of size 20 over 45 items gives three pages.
        pager.UpdateState(1, 20, 45);
        Assert.False(prev.Enabled);
        Assert.True(next.Enabled);
        next.PerformClick();
        next.PerformClick();
        Assert.Equal(3, pager.Page);
        Assert.False(next.Enabled);
        // A click on the disabled next button raises nothing, which is why moves holds only three
        // entries.
        next.PerformClick();
        prev.PerformClick();
        Assert.Equal(new[] { 2, 3, -2 }, moves);

        // With no items there is no page to go to in either direction.
        pager.UpdateState(1, 20, 0);
        Assert.False(prev.Enabled);
        Assert.False(next.Enabled);
    }
}
