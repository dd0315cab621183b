/*
 * Drives the account settings, feedback and dictionary dialogs and the update check through their
 * real Windows Forms controls against the test API. UiDriver shows a form modally and runs the
 * given async script while it is open. The script looks controls up by caption or button text and
 * answers message boxes and file dialogs as they appear. Each AnswerMessageBox waits for the next
 * box and returns its text, so a script's steps must follow the order in which the dialog raises
 * its prompts. The update test also starts a stub release server as a separate process and polls
 * it until it answers.
 */
using System.Diagnostics;
using BOMInventoryClient.Dialogs;
using BOMInventoryClient.Forms;
using BOMInventoryClient.Services;
using BOMInventoryClient.Session;
using BOMInventoryClient.Ui;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BOMInventoryClient.Tests;

public class StartTests
{
    [Fact]
    public async Task Account_settings_change_name_password_and_organisation()
    {
        using var sp = TestClient.Build();
        var token = await TestClient.RegisterAndSignInAsync(sp);
        var session = sp.GetRequiredService<UserSession>();
        // The dialog calls the server through ApiClient and updates the given session, which it
        // saves to disk, as the reload after the dialog shows.
        var dlg = new AccountSettingsDialog(sp.GetRequiredService<ApiClient>(), session);

        UiDriver.ShowDialog(dlg, async () =>
        {
            UiDriver.Find<TextBox>(dlg, "显示名称").Text = "新名字";
            UiDriver.Click(UiDriver.Button(dlg, "保存名称"));
            // Every action here ends in a message box; the script waits for it and checks its text
            // before the next step.
            Assert.Equal("显示名称已保存", await UiDriver.AnswerMessageBox());

            // The server rejects the wrong old password with its own message; the retry below
            // changes only the old password and reuses the filled new-password fields.
            UiDriver.Find<TextBox>(dlg, "原密码").Text = "wrong-old";
            UiDriver.Find<TextBox>(dlg, "新密码").Text = "newpass123";
            UiDriver.Find<TextBox>(dlg, "确认新密码").Text = "newpass123";
            UiDriver.Click(UiDriver.Button(dlg, "修改密码"));
            Assert.Equal("原密码不正确", await UiDriver.AnswerMessageBox());
            UiDriver.Find<TextBox>(dlg, "原密码").Text = "secret123";
            UiDriver.Click(UiDriver.Button(dlg, "修改密码"));
            // StartsWith, because the success text goes on past this prefix.
            Assert.StartsWith("密码已修改", await UiDriver.AnswerMessageBox());

            UiDriver.Find<TextBox>(dlg, "当前组织名称").Text = "新组织";
            UiDriver.Click(UiDriver.Button(dlg, "重命名组织"));
            Assert.Equal("组织名称已修改", await UiDriver.AnswerMessageBox());
        });

        // The dialog records that both the profile and the org name changed.
        Assert.True(dlg.ProfileChanged && dlg.OrgRenamed);
        // The session file holds the new display name and org name, so the dialog saved the
        // session after the changes.
        var saved = new UserSession();
        saved.LoadFromDisk();
        Assert.Equal("新名字", saved.DisplayName);
        Assert.Equal("新组织", saved.CurrentOrgName);
        var api = sp.GetRequiredService<IApiService>();
        // Logging in with the new password proves the change reached the server.
        Assert.Equal(0, (await api.LoginAsync(new LoginRequest(token.User.Email, "newpass123"))).Code);
    }

    [Fact]
    public async Task Feedback_with_an_attachment_is_listed_as_mine()
    {
        using var sp = TestClient.Build();
        await TestClient.RegisterAndSignInAsync(sp);
        // A folder of its own: Mono's file dialog makes thumbnails of any images in the folder it lists.
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        // A small text file whose name the attachment column is checked against.
        var file = Path.Combine(dir, "feedback-log.txt");
        File.WriteAllText(file, "log");
        var dlg = new FeedbackDialog(sp.GetRequiredService<ApiClient>());

        UiDriver.ShowDialog(dlg, async () =>
        {
            // Submitting with nothing filled in must give the fill-in-title-and-content prompt.
            UiDriver.Click(UiDriver.Button(dlg, "提交反馈"));
            Assert.Equal("请填写标题和内容", await UiDriver.AnswerMessageBox());
            // These boxes carry no caption, so they are found by placeholder text and by being
            // multiline.
            UiDriver.All(dlg).OfType<TextBox>().First(t => t.PlaceholderText.StartsWith("标题")).Text = "导出乱码";
            UiDriver.All(dlg).OfType<TextBox>().First(t => t.Multiline).Text = "导出的 Excel 打开是乱码";
            UiDriver.Click(UiDriver.Button(dlg, "添加附件"));
            // AnswerFileDialog puts the path into the open file dialog and confirms it.
            await UiDriver.AnswerFileDialog(file);
            UiDriver.Click(UiDriver.Button(dlg, "提交反馈"));
            Assert.StartsWith("感谢您的反馈", await UiDriver.AnswerMessageBox());
            var grid = UiDriver.All(dlg).OfType<DataGridView>().Single();
            // The list of the user's feedback loads after the submit, so the script waits for the
            // row. Its status starts as pending and its attachment column shows the file name.
            await UiDriver.Until(() => grid.Rows.Count == 1);
            Assert.Equal("导出乱码", grid.Rows[0].Cells["标题"].Value);
            Assert.Equal("待处理", grid.Rows[0].Cells["状态"].Value);
            Assert.Equal("feedback-log.txt", grid.Rows[0].Cells["附件"].Value);
        });
    }

    [Fact]
    public async Task Dictionaries_are_created_edited_merged_and_guarded()
    {
        using var sp = TestClient.Build();
        await TestClient.RegisterAndSignInAsync(sp);
        var api = sp.GetRequiredService<IApiService>();
        var dlg = new DictManageDialog(sp.GetRequiredService<ApiClient>());
        // The grid is looked up once; the same control is read after each reload.
        var grid = UiDriver.All(dlg).OfType<DataGridView>().Single();

        // Adds an item through the item form: click add, wait for the form by its title, fill code
        // and name, accept, then wait until the grid lists the code.
        async Task AddItem(string code, string name)
        {
            UiDriver.Click(UiDriver.Button(dlg, "新增"));
            await UiDriver.Until(() => UiDriver.OpenForm<Form>()?.Text == "新增字典项");
            var item = UiDriver.OpenForm<Form>()!;
            UiDriver.Find<TextBox>(item, "编码").Text = code;
            UiDriver.Find<TextBox>(item, "名称").Text = name;
            item.AcceptButton.PerformClick();
            await UiDriver.Until(() => grid.Rows.Cast<DataGridViewRow>().Any(r => (string)r.Cells["编码"].Value == code));
        }
        // Making a cell in the row current selects it, and the delete, merge and edit steps below
        // act on that row.
        void Select(string code) =>
            grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["编码"].Value == code).Cells["编码"];

        UiDriver.ShowDialog(dlg, async () =>
        {
            await AddItem("RES", "电阻");
            await AddItem("R", "贴片电阻");
            // A part created straight through the API with type R, so the R item is in use.
            var part = await api.CreatePartAsync(new PartCreateRequest("P-1", "RC0603", null, null, "10k", PartTypeCode: "R"));

            // A type in use cannot be deleted; merging moves its parts to the target.
            UiDriver.Click(UiDriver.Button(dlg, "刷新"));
            // Refresh gives no completion signal to wait on, so a fixed pause lets the grid reload
            // before a row is selected.
            await Task.Delay(300);
            Select("R");
            UiDriver.Click(UiDriver.Button(dlg, "删除"));
            // The first box asks to confirm the delete; the second is the server's refusal,
            // counting one part on the item.
            await UiDriver.AnswerMessageBox("Yes");
            Assert.StartsWith("有 1 个器件在使用该项", await UiDriver.AnswerMessageBox());
            Select("R");
            UiDriver.Click(UiDriver.Button(dlg, "合并"));
            await UiDriver.Until(() => UiDriver.OpenForm<Form>()?.Text == "合并字典项");
            // The merge form is accepted with its default target, which the result message shows
            // to be RES.
            UiDriver.OpenForm<Form>()!.AcceptButton.PerformClick();
            Assert.Equal("已合并到 [RES]，1 个器件已改用该项", await UiDriver.AnswerMessageBox());
            // The part now carries RES, so the merge rewrote its type code on the server.
            Assert.Equal("RES", (await api.GetPartAsync(part.Data!.Id)).Data!.PartTypeCode);

            // Edit: rename and deactivate; the list still shows inactive items.
            await UiDriver.Until(() => grid.Rows.Count == 1);
            Select("RES");
            UiDriver.Click(UiDriver.Button(dlg, "编辑"));
            await UiDriver.Until(() => UiDriver.OpenForm<Form>()?.Text == "编辑字典项");
            var edit = UiDriver.OpenForm<Form>()!;
            UiDriver.Find<TextBox>(edit, "名称").Text = "电阻器";
            UiDriver.Find<CheckBox>(edit, "状态").Checked = false;
            edit.AcceptButton.PerformClick();
            await UiDriver.Until(() => (string)grid.Rows[0].Cells["状态"].Value == "停用");
            Assert.Equal("电阻器", grid.Rows[0].Cells["名称"].Value);
            // The merged item's name lives on as an alias of the target.
            Assert.Contains("贴片电阻", (string)grid.Rows[0].Cells["别名"].Value);
        });
        // The API's part_type list is empty once its only item is inactive, unlike the dialog's
        // grid.
        Assert.Empty((await api.ListDictsAsync("part_type")).Data!);
    }

    [Fact]
    public void Update_check_answers_latest_and_offers_a_newer_version()
    {
        // The update preferences file records ignored versions; deleting it first means no version
        // starts out ignored.
        var prefs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BOMInventoryClient", "update_pref.json");
        File.Delete(prefs);
        // The release stub gets its own URL on the API host's port plus a fixed offset.
        var url = "http://127.0.0.1:" + (new Uri(TestClient.ApiBaseUrl).Port + 17);
        // StubServer runs as a separate dotnet process, found by a path relative to the test build
        // folder, and is told to advertise version 9.9.0 with release notes; warning-level logging
        // keeps its output small.
        using var release = Process.Start(new ProcessStartInfo("dotnet",
            $"\"{Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/StubServer/bin/Debug/net10.0/StubServer.dll")}\" --urls {url} --Stub:Release:Version=9.9.0 --Stub:Release:Notes=修复若干问题 --Logging:LogLevel:Default=Warning")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        try
        {
            // newer points the update check at the stub; with TestClient.Config the checks below
            // find nothing newer.
            var newer = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["ApiClient:BaseUrl"] = url }).Build();
            // A blank form hosts the script, so message boxes and the prompt have a UI thread to
            // show on.
            var host = new Form();
            UiDriver.ShowDialog(host, async () =>
            {
                // The startup check with nothing newer shows nothing. The interactive check
                // reports the version as current and only finishes once its box is answered, so
                // its task is awaited after the answer.
                await UpdateService.CheckAndUpdateAsync(TestClient.Config, "bom-inventory-client");
                var manual = UpdateService.CheckForUpdateInteractiveAsync("bom-inventory-client");
                Assert.StartsWith("当前已是最新版本", await UiDriver.AnswerMessageBox());
                await manual;

                // A newer release: the startup check runs on a pool thread, its prompt shows on the UI thread.
                for (var tries = 0; !await IsListeningAsync(url); tries++)
                {
                    Assert.True(tries < 100, "release stub did not start");
                    await Task.Delay(300);
                }
                // Task.Run puts the check on a pool thread as at startup, and Opened waits for the
                // prompt form to appear.
                var startup = Task.Run(() => UpdateService.CheckAndUpdateAsync(newer, "bom-inventory-client"));
                var prompt = await UiDriver.Opened<UpdatePromptDialog>();
                Assert.Contains("9.9.0", string.Join("|", UiDriver.All(prompt).Select(c => c.Text)));
                // Choosing ignore closes the prompt, lets the startup task finish and saves the
                // version to the preferences file.
                UiDriver.Button(prompt, "忽略此版本").PerformClick();
                await startup;
                Assert.Equal(UpdatePromptDialog.UpdateChoice.Ignore, prompt.Choice);
                Assert.Contains("9.9.0", File.ReadAllText(prefs));

                // An ignored version is not offered again at start.
                await UpdateService.CheckAndUpdateAsync(newer, "bom-inventory-client");
                Assert.Null(UiDriver.OpenForm<UpdatePromptDialog>());
            });
        }
        finally
        {
            // Killing the stub in finally stops it even when an assertion fails.
            release.Kill();
        }
    }

    /// <summary>
    /// Any reply, whatever its status, means the server is up; a connection failure throws and is
    /// read as not yet listening.
    /// </summary>
    private static async Task<bool> IsListeningAsync(string url)
    {
        try
        {
            using var http = new HttpClient();
            await http.GetAsync(url + "/api/v1/releases/latest");
            return true;
        }
        catch { return false; }
    }
}
