/*
 * End-to-end tests of the main window. They either launch Program.Main through reflection or run
 * MainForm under Application.Run, then script clicks, menus and message boxes through UiDriver
 * while a test client talks to the server. Launch undoes what Main leaves behind, its
 * thread-exception handler and its single-instance mutex, so that later launches in the same
 * process start fresh. Menu items are clicked by posting, so a modal dialog they open does not
 * block the script. Results are read from the status bar or the open forms.
 */
using System.Reflection;
using BOMInventoryClient.Dialogs;
using BOMInventoryClient.Forms;
using BOMInventoryClient.Pages;
using BOMInventoryClient.Services;
using BOMInventoryClient.Session;
using BOMInventoryClient.Ui;
using Microsoft.Extensions.DependencyInjection;

namespace BOMInventoryClient.Tests;

public class MainWindowTests
{
    /// <summary>
    /// Program is not public, so its type, its Main and the mutex field are reached by reflection.
    /// </summary>
    private static readonly Type Program = typeof(UiSettings).Assembly.GetType("BOMInventoryClient.Program")!;
    private static readonly FieldInfo Mutex = Program.GetField("_singleInstanceMutex", BindingFlags.NonPublic | BindingFlags.Static)!;

    /// <summary>Runs Program.Main as a launch does, then lets the next launch take the single-instance mutex.</summary>
    private static void Launch(Func<Task> script) => UiDriver.Run(() =>
    {
        // A launch starts on a thread without a Windows Forms context (Main blocks on its start-up calls).
        SynchronizationContext.SetSynchronizationContext(null);
        Program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
        // Main's crash handler would answer a later test's stray UI exception with a message box.
        Application.ThreadException -= (ThreadExceptionEventHandler)Delegate.CreateDelegate(typeof(ThreadExceptionEventHandler),
            Program.GetMethod("OnThreadException", BindingFlags.NonPublic | BindingFlags.Static)!);
        // ReleaseMutex throws ApplicationException when the calling thread does not own the mutex,
        // and that is ignored here. The handle is then disposed and the field cleared, so the next
        // Main creates its own.
        try { ((Mutex?)Mutex.GetValue(null))?.ReleaseMutex(); } catch (ApplicationException) { }
        ((Mutex?)Mutex.GetValue(null))?.Dispose();
        Mutex.SetValue(null, null);
        return 0;
    }, script);

    /// <summary>
    /// All status-bar items are joined with '|', so a check can look for a name anywhere in the
    /// bar.
    /// </summary>
    private static string StatusText(MainForm main) =>
        string.Join("|", UiDriver.All(main).OfType<StatusStrip>().Single().Items.Cast<ToolStripItem>().Select(i => i.Text));

    /// <summary>
    /// Looks only one level into the menu bar and takes the first item whose text starts with the
    /// given text, so any trailing text in a caption does not matter.
    /// </summary>
    private static ToolStripMenuItem Menu(MainForm main, string text) =>
        main.MainMenuStrip!.Items.Cast<ToolStripMenuItem>().SelectMany(m => m.DropDownItems.OfType<ToolStripMenuItem>()).First(i => i.Text.StartsWith(text));

    /// <summary>
    /// BeginInvoke queues the action on the control's UI thread and returns at once, so a modal
    /// dialog it opens does not block the awaiting script.
    /// </summary>
    private static void Post(Control on, Action action) => on.BeginInvoke(action);

    [Fact]
    public void Start_from_a_clean_profile_registers_then_starts_again_signed_in()
    {
        // Clearing the saved session makes the first launch start at the login form.
        new UserSession().Clear();
        // A data folder that does not exist yet (%LocalAppData% is $XDG_DATA_HOME under Mono), as on
        // a machine where the program has never run.
        var profile = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // A fresh GUID-named folder under the temp path; the finally block puts the old value
        // back.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        try
        {
            var email = TestClient.NewEmail();
            Launch(async () =>
            {
                var login = await UiDriver.Opened<LoginForm>();
                Post(login, UiDriver.Find<Button>(login, "register").PerformClick);
                var reg = await UiDriver.Opened<RegisterForm>();
                UiDriver.Find<TextBox>(reg, "姓名").Text = "周八";
                UiDriver.Find<TextBox>(reg, "邮箱").Text = email;
                UiDriver.Find<TextBox>(reg, "密码").Text = UiDriver.Find<TextBox>(reg, "确认密码").Text = "secret123";
                reg.AcceptButton.PerformClick();
                var main = await UiDriver.Opened<MainForm>();
                // The status bar shows the organisation registration created, named after the
                // user.
                await UiDriver.Until(() => StatusText(main).Contains("周八 的组织"));
                Assert.Contains("周八", StatusText(main));

                // A second launch signals this one and exits (it leaves its own handle in the field: the first one's goes back).
                var owned = Mutex.GetValue(null);
                // Main is posted to the running window, so it runs while the first instance still
                // holds the mutex; the test answers its message box and checks the text.
                Post(main, () => Program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null));
                Assert.Equal("BOM 库存管理系统已在运行中，请勿重复启动。", await UiDriver.AnswerMessageBox());
                ((IDisposable)Mutex.GetValue(null)!).Dispose();
                Mutex.SetValue(null, owned);
            });

            // With the session saved in the temporary profile, the second launch goes straight to
            // the main window with no login form.
            Launch(async () =>
            {
                var main = await UiDriver.Opened<MainForm>();
                Assert.Null(UiDriver.OpenForm<LoginForm>());
                await UiDriver.Until(() => StatusText(main).Contains("周八"));
            });
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", profile); }
    }

    [Fact]
    public async Task Every_navigation_and_menu_entry_opens_its_page_or_dialog()
    {
        using var sp = TestClient.Build();
        await TestClient.RegisterAndSignInAsync(sp);
        await sp.GetRequiredService<IApiService>().CreateWarehouseAsync(new { Code = "W1", Name = "主仓" });
        await UpdateService.CheckAndUpdateAsync(TestClient.Config, "bom-inventory-client");
        // The form is created on the UI thread, where its controls must be made.
        var main = UiDriver.OnUi(() => sp.GetRequiredService<MainForm>());
        ShowMain(main, async () =>
        {
            // The dashboard's counts, and its quick entries switch the navigation.
            await UiDriver.Until(() => UiDriver.All(main).OfType<DashboardPage>().Any());
            var dashboard = UiDriver.All(main).OfType<DashboardPage>().Single();
            // Waiting for a label that reads 1 lets the dashboard's counts finish loading before
            // its entries are used.
            await UiDriver.Until(() => UiDriver.All(dashboard).OfType<Label>().Any(l => l.Text == "1"));
            var nav = UiDriver.All(main).OfType<NavButton>().ToList();
            // Label has no PerformClick, so its protected OnClick is invoked by reflection to act
            // as a click on the quick entry.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(UiDriver.All(dashboard).OfType<Label>().First(l => l.Text == "入库"), new object[] { EventArgs.Empty });
            // nav[3] is the fourth navigation button, the one that matches InboundPage in the list
            // below.
            await UiDriver.Until(() => nav[3].Selected && UiDriver.All(main).OfType<InboundPage>().Any());

            // Each page is built on its first visit and kept.
            var pages = new[] { typeof(DashboardPage), typeof(PartsPage), typeof(BomListPage), typeof(InboundPage), typeof(OutboundPage), typeof(InventoryQueryPage), typeof(LocationsSummaryPage) };
            Assert.Equal(pages.Length, nav.Count);
            var built = new List<UserControl>();
            for (var i = 0; i < pages.Length; i++)
            {
                nav[i].PerformClick();
                // The lambda captures i, which works here because each wait finishes before the
                // loop moves on.
                await UiDriver.Until(() => UiDriver.All(main).OfType<UserControl>().Any(p => p.GetType() == pages[i]) && nav[i].Selected);
                built.Add(UiDriver.All(main).OfType<UserControl>().First(p => p.GetType() == pages[i]));
            }
            nav[0].PerformClick();
            // Getting the same instance back shows the dashboard was kept, not rebuilt.
            Assert.Same(built[0], UiDriver.All(main).OfType<DashboardPage>().Single());

            // Each entry pairs a menu caption with how to find what it opens. That is either a
            // dialog form, or for pages shown in a window of their own, the window hosting that
            // page.
            var dialogs = new (string Menu, Func<Form?> Opened)[]
            {
                ("账户设置", () => UiDriver.OpenForm<AccountSettingsDialog>()),
                ("加入组织", () => UiDriver.OpenForm<JoinOrgDialog>()),
                ("组织成员", () => HostOf<OrganizationMembersPage>()),
                ("操作日志", () => HostOf<OperationLogsPage>()),
                ("字典管理", () => UiDriver.OpenForm<DictManageDialog>()),
                ("仓库管理", () => HostOf<WarehousesPage>()),
                ("供应商", () => HostOf<SuppliersPage>()),
                ("库存调拨", () => HostOf<TransferPage>()),
                ("库存盘点", () => HostOf<StocktakingPage>()),
                ("使用说明", () => UiDriver.OpenForm<UserGuideDialog>()),
                ("问题反馈", () => UiDriver.OpenForm<FeedbackDialog>()),
            };
            foreach (var (text, opened) in dialogs)
            {
                Post(main, Menu(main, text).PerformClick);
                await UiDriver.Until(() => opened() != null);
                var dlg = opened()!;
                // Each window is closed before the next menu entry is tried, so a leftover window
                // cannot answer the next lookup.
                await UiDriver.Close(dlg);
            }
            Post(main, Menu(main, "检查更新").PerformClick);
            Assert.StartsWith("当前已是最新版本", await UiDriver.AnswerMessageBox());
            Post(main, Menu(main, "关于").PerformClick);
            Assert.StartsWith("BOM 库存管理系统 1.0.0", await UiDriver.AnswerMessageBox());
        });
    }

    /// <summary>Runs the main window as the program does (Application.Run, not as a dialog) and drives it.</summary>
    private static void ShowMain(MainForm main, Func<Task> script) => UiDriver.Run(() =>
    {
        Application.Run(main);
        return 0;
    }, script);

    /// <summary>
    /// Returns the last visible open form with a T among its direct child controls; pages nested
    /// deeper are not found.
    /// </summary>
    private static Form? HostOf<T>() where T : UserControl =>
        Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Controls.OfType<T>().Any());

    [Fact]
    public async Task Joining_an_organisation_by_invitation_code_switches_to_it()
    {
        using var owner = TestClient.Build();
        await TestClient.RegisterAndSignInAsync(owner);
        using var sp = TestClient.Build();
        var me = await TestClient.RegisterAndSignInAsync(sp);
        // The owner's organisation invites the second user by email with the purchaser role; the
        // returned token is the invitation code.
        var invite = await owner.GetRequiredService<IApiService>().CreateInvitationAsync(new InvitationCreateRequest(me.User.Email, "purchaser"));
        var session = sp.GetRequiredService<UserSession>();
        var main = UiDriver.OnUi(() => sp.GetRequiredService<MainForm>());

        ShowMain(main, async () =>
        {
            Post(main, Menu(main, "加入组织").PerformClick);
            var join = await UiDriver.Opened<JoinOrgDialog>();
            UiDriver.Find<TextBox>(join, "邀请码").Text = "no-such-code";
            join.AcceptButton.PerformClick();
            // An unknown code keeps the dialog open with an error.
            await UiDriver.Until(() => UiDriver.Find<Label>(join, "error").Text == "邀请码无效或已过期");
            UiDriver.Find<TextBox>(join, "邀请码").Text = invite.Data!.Token;
            join.AcceptButton.PerformClick();
            Assert.StartsWith("已成功加入组织", await UiDriver.AnswerMessageBox());
            Assert.Equal(invite.Data.OrgId, session.CurrentOrgId);
            Assert.Equal("purchaser", session.CurrentOrgRole);
            await UiDriver.Until(() => StatusText(main).Contains(invite.Data.OrgName));
        });
        // Calls now go to the joined organisation.
        Assert.Equal(2, (await sp.GetRequiredService<IApiService>().ListMembersAsync()).Data!.Items.Length);
    }

    [Fact]
    public async Task Logout_shows_the_login_again_and_an_expired_session_does_too()
    {
        using var sp = TestClient.Build();
        var me = await TestClient.RegisterAndSignInAsync(sp);
        var session = sp.GetRequiredService<UserSession>();
        var main = UiDriver.OnUi(() => sp.GetRequiredService<MainForm>());

        ShowMain(main, async () =>
        {
            Post(main, Menu(main, "注销并重新登录").PerformClick);
            var login = await UiDriver.Opened<LoginForm>();
            // Logging out hides the main window rather than closing it, and clears the session.
            Assert.False(main.Visible);
            Assert.False(session.IsAuthenticated);
            UiDriver.Find<TextBox>(login, "邮箱").Text = me.User.Email;
            UiDriver.Find<TextBox>(login, "密码").Text = "secret123";
            login.AcceptButton.PerformClick();
            // Signing in again brings back the same main window.
            await UiDriver.Until(() => main.Visible && session.IsAuthenticated);

            // The keep-alive finds the access token expired and the refresh refused: login again.
            session.UpdateTokens(TestClient.ExpiredToken(session.CurrentOrgId!.Value), "revoked");
            // The heartbeat handler is private, so its tick is invoked directly rather than
            // waiting for the timer.
            typeof(MainForm).GetMethod("OnHeartbeatTick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(main, new object?[] { null, EventArgs.Empty });
            login = await UiDriver.Opened<LoginForm>();
            Assert.False(main.Visible);
            // Cancelling the login closes the main window.
            login.DialogResult = DialogResult.Cancel;
            // Either outcome is accepted: the main window disposed, or both it and the login
            // hidden.
            await UiDriver.Until(() => main.IsDisposed || !main.Visible && !login.Visible);
        });
    }
}
