/*
 * Drives the parts and BOM pages, and the BOM editor, against a freshly registered user and
 * organisation. xUnit creates a new instance per test, so the constructor gives each test its own
 * account. Helpers create parts and BOMs straight through the API and write Excel files with
 * ClosedXML. Each test then clicks through the UI with UiDriver and checks the stored result
 * through the API afterwards. Windows are found by their visible title in Application.OpenForms,
 * and API calls made outside a page go through Ok on the thread pool.
 */
using System.IO;
using BOMInventoryClient.Pages;
using BOMInventoryClient.Services;
using BOMInventoryClient.Session;
using BOMInventoryClient.Ui;
using ClosedXML.Excel;
using Microsoft.Extensions.DependencyInjection;

namespace BOMInventoryClient.Tests;

public class PartsBomTests
{
    /// <summary>
    /// The field initializer runs before the constructor body, so the container exists when
    /// registration starts.
    /// </summary>
    private readonly TestServices _sp = TestClient.Build();
    private readonly ApiClient _api;
    private readonly UserSession _session;

    public PartsBomTests()
    {
        // Blocks until registration finishes, so every test starts signed in with a current
        // organisation.
        TestClient.RegisterAndSignInAsync(_sp).GetAwaiter().GetResult();
        _api = _sp.GetRequiredService<ApiClient>();
        _session = _sp.GetRequiredService<UserSession>();
    }

    /// <summary>Runs the call off this thread (after a page has run, it holds the Windows Forms context).</summary>
    private static T Ok<T>(Func<Task<ApiResponse<T>>> call)
    {
        // After a page has run, the test thread holds the Windows Forms context. Running the call
        // on the pool thread keeps the blocking wait from deadlocking. A nonzero Code fails the
        // test with the server's Msg.
        var resp = Task.Run(call).GetAwaiter().GetResult();
        Assert.True(resp.Code == 0, resp.Msg);
        return resp.Data!;
    }

    /// <summary>
    /// Parts share one manufacturer and package. Only code, part number and description vary.
    /// </summary>
    private PartDto Part(string code, string pn, string desc = "贴片电阻") =>
        Ok(() => _api.Api.CreatePartAsync(new PartCreateRequest(code, pn, "UniOhm", "0603", desc)));

    private BomDto Bom(string name) => Ok(() => _api.Api.CreateBomAsync(new { ProductName = name, ProductPn = name + "-PN", CategoryCode = "PCBA" }));

    private static DataGridView Grid(Control root) => UiDriver.All(root).OfType<DataGridView>().First();

    /// <summary>Waits for the visible window with that title.</summary>
    private static async Task<Form> Window(string title)
    {
        Form? form = null;
        // The assignment inside the lambda keeps the match. LastOrDefault takes the most recently
        // opened visible form with that title.
        await UiDriver.Until(() => (form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Text == title)) != null);
        return form!;
    }

    private static async Task Save(Form dialog)
    {
        UiDriver.Click((Button)dialog.AcceptButton);
        // Waits for the dialog to hide, which happens only when saving succeeds. An error box
        // would keep it open.
        await UiDriver.Until(() => !dialog.Visible);
    }

    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, so each call yields a new file name.
    /// </summary>
    private static string TempFile(string ext) => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ext);

    /// <summary>
    /// ClosedXML cells are 1-based: headers go in row 1 and data row r lands in sheet row r + 2.
    /// The third data row is therefore what an import reports as 第 4 行.
    /// </summary>
    private static string Sheet(string[] headers, params string[][] rows)
    {
        var path = TempFile(".xlsx");
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Sheet1");
        for (int c = 0; c < headers.Length; c++) ws.Cell(1, c + 1).Value = headers[c];
        for (int r = 0; r < rows.Length; r++)
            for (int c = 0; c < rows[r].Length; c++) ws.Cell(r + 2, c + 1).Value = rows[r][c];
        wb.SaveAs(path);
        return path;
    }

    [Fact]
    public void Parts_are_searched_and_paged()
    {
        // Parts R01 to R23 are created. Only R10 and R20 get the 钽电容 description. With 20 rows per
        // page, page 2 holds R21 to R23.
        for (int i = 1; i <= 23; i++) Part($"R{i:00}", $"PN-{i:00}", i % 10 == 0 ? "钽电容 10uF" : "贴片电阻");
        var page = new PartsPage(_api, _session);
        UiDriver.ShowPage(page, async () =>
        {
            var grid = Grid(page);
            await UiDriver.Until(() => grid.Rows.Count == 20);
            // The right-chevron glyph button moves to the next page.
            UiDriver.All(page).OfType<GlyphButton>().First(b => b.Icon == AppIcon.ChevronRight).PerformClick();
            await UiDriver.Until(() => grid.Rows.Count == 3);
            Assert.Equal(new[] { "R21", "R22", "R23" }, UiDriver.Column(grid, "内部编码"));

            // The first text box on the page is the search box.
            UiDriver.All(page).OfType<TextBox>().First().Text = "钽电容";
            UiDriver.Button(page, "搜索").PerformClick();
            await UiDriver.Until(() => grid.Rows.Count == 2);
            Assert.Equal(new[] { "R10", "R20" }, UiDriver.Column(grid, "内部编码"));
        });
    }

    [Fact]
    public void A_part_is_created_edited_and_deleted()
    {
        var page = new PartsPage(_api, _session);
        UiDriver.ShowPage(page, async () =>
        {
            var grid = Grid(page);
            UiDriver.Click(UiDriver.Button(page, "新增"));
            var dlg = await Window("新增器件");
            UiDriver.Find<TextBox>(dlg, "内部编码（必填）").Text = "C-100N";
            UiDriver.Find<TextBox>(dlg, "型号").Text = "CL10B104KB8NNNC";
            UiDriver.Find<ComboBox>(dlg, "制造商").Text = "Samsung";
            UiDriver.Find<ComboBox>(dlg, "封装").Text = "0603";
            UiDriver.Find<TextBox>(dlg, "单价").Text = "0.012";
            UiDriver.Find<TextBox>(dlg, "描述").Text = "100nF 50V X7R";
            await Save(dlg);
            await UiDriver.Until(() => grid.Rows.Count == 1);
            Assert.Equal("0.012", UiDriver.Column(grid, "单价")[0]);

            UiDriver.Select(grid, "内部编码", "C-100N");
            UiDriver.Click(UiDriver.Button(page, "编辑"));
            dlg = await Window("编辑器件");
            var mfr = UiDriver.Find<ComboBox>(dlg, "制造商");
            // Manufacturer suggestions load after the dialog opens, so the test waits for them
            // before reading the text.
            await UiDriver.Until(() => mfr.Items.Contains("Samsung"));   // suggestions from the parts
            Assert.Equal("Samsung", mfr.Text);
            UiDriver.Find<TextBox>(dlg, "描述").Text = "100nF 25V X7R";
            await Save(dlg);
            await UiDriver.Until(() => UiDriver.Column(grid, "描述").FirstOrDefault() == "100nF 25V X7R");

            UiDriver.Select(grid, "内部编码", "C-100N");
            UiDriver.Click(UiDriver.Button(page, "删除"));
            Assert.Contains("C-100N", await UiDriver.AnswerMessageBox("Yes"));
            await UiDriver.Until(() => grid.Rows.Count == 0);
        });
        // Checked after ShowPage has returned, so Ok runs the call off the UI thread.
        Assert.Empty(Ok(() => _api.Api.ListPartsAsync(null, null, null)).Items);
    }

    [Fact]
    public void The_part_dialog_refuses_bad_input_and_a_taken_code()
    {
        Part("R-10K", "RC0603FR-0710KL");
        var page = new PartsPage(_api, _session);
        UiDriver.ShowPage(page, async () =>
        {
            UiDriver.Click(UiDriver.Button(page, "新增"));
            var dlg = await Window("新增器件");
            UiDriver.Click((Button)dlg.AcceptButton);
            Assert.Equal("内部编码必填", await UiDriver.AnswerMessageBox());
            // The lowercase code still collides with R-10K, so the code check ignores case. The
            // text safety stock trips validation first.
            UiDriver.Find<TextBox>(dlg, "内部编码（必填）").Text = "r-10k";
            UiDriver.Find<TextBox>(dlg, "安全库存").Text = "十";
            UiDriver.Click((Button)dlg.AcceptButton);
            Assert.Equal("安全库存须为不小于 0 的数字", await UiDriver.AnswerMessageBox());
            UiDriver.Find<TextBox>(dlg, "安全库存").Text = "100";
            UiDriver.Click((Button)dlg.AcceptButton);
            Assert.Contains("内部编码已存在", await UiDriver.AnswerMessageBox());
            Assert.True(dlg.Visible);
        });
        // None of the refused attempts created a part.
        Assert.Single(Ok(() => _api.Api.ListPartsAsync(null, null, null)).Items);
    }

    [Fact]
    public void A_purchase_list_is_imported_from_the_chosen_channel()
    {
        Part("R-10K", "RC0603FR-0710KL");
        // Sheet row 2 matches the existing R-10K by code and fills in its manufacturer, price and
        // supplier code. Row 3 creates the MCU. Row 4 has a price of 一块 and row 5 has no
        // identifier. Those two are skipped, giving 4 in total, 2 imported and 2 skipped.
        var file = Sheet(new[] { "内部编码", "型号", "制造商", "封装", "描述", "单位", "单价", "供应商编号" },
            new[] { "R-10K", "", "Yageo", "", "", "", "0.005", "C98220" },
            new[] { "", "STM32F103C8T6", "ST", "LQFP-48", "MCU", "片", "6.5", "C8734" },
            new[] { "", "AMS1117-3.3", "AMS", "SOT-223", "LDO", "", "一块", "C6186" },
            new[] { "", "", "", "", "无编号", "", "", "" });
        var page = new PartsPage(_api, _session);
        UiDriver.ShowPage(page, async () =>
        {
            var grid = Grid(page);
            await UiDriver.Until(() => grid.Rows.Count == 1);
            UiDriver.Click(UiDriver.Button(page, "导入 Excel"));
            var channel = await Window("导入采购清单");
            // The chosen channel is stored as the Source of the supplier code.
            UiDriver.All(channel).OfType<ComboBox>().Single().Text = "华秋商城";
            UiDriver.Click((Button)channel.AcceptButton);
            await UiDriver.AnswerFileDialog(file);
            var msg = await UiDriver.AnswerMessageBox();
            Assert.Contains("共 4 条，成功 2 条，跳过 2 条", msg);
            Assert.Contains("第 4 行：单价不是有效数字：一块", msg);
            Assert.Contains("第 5 行：内部编码、型号与供应商编号均为空", msg);
            await UiDriver.Until(() => grid.Rows.Count == 2);
            Assert.Equal(new[] { "C98220", "C8734" }, UiDriver.Column(grid, "供应商编号"));
        });
        var parts = Ok(() => _api.Api.ListPartsAsync(null, null, null)).Items;
        var known = parts.Single(p => p.InternalCode == "R-10K");
        // The blank 型号 cell left the existing part number unchanged.
        Assert.Equal(("Yageo", "RC0603FR-0710KL", 0.005), (known.Manufacturer, known.ManufacturerPn, known.UnitPrice ?? 0));
        var code = Assert.Single(known.Codes);
        Assert.Equal(("supplier", "华秋商城", true), (code.CodeType, code.Source, code.IsPrimary));
        var mcu = parts.Single(p => p.ManufacturerPn == "STM32F103C8T6");
        Assert.Equal(("C8734", "片", "LQFP-48"), (PartDisplay.SupplierCode(mcu), mcu.Unit, mcu.Package));
    }

    [Fact]
    public void BOMs_are_searched()
    {
        Bom("主控板");
        Bom("电源板");
        Bom("主控板 Pro");
        var page = new BomListPage(_api, _session);
        UiDriver.ShowPage(page, async () =>
        {
            var grid = Grid(page);
            await UiDriver.Until(() => grid.Rows.Count == 3);
            UiDriver.All(page).OfType<TextBox>().First().Text = "主控";
            UiDriver.Button(page, "搜索").PerformClick();
            await UiDriver.Until(() => grid.Rows.Count == 2);
            // The newer BOM is listed first.
            Assert.Equal(new[] { "主控板 Pro", "主控板" }, UiDriver.Column(grid, "产品名称"));
        });
    }

    [Fact]
    public void A_BOM_is_created()
    {
        var page = new BomListPage(_api, _session);
        UiDriver.ShowPage(page, async () =>
        {
            var grid = Grid(page);
            UiDriver.Click(UiDriver.Button(page, "新建 BOM"));
            var dlg = await Window("新建 BOM");
            UiDriver.Click((Button)dlg.AcceptButton);
            Assert.Equal("产品名称必填", await UiDriver.AnswerMessageBox());
            var category = UiDriver.Find<ComboBox>(dlg, "分类");
            await UiDriver.Until(() => category.Items.Count > 0);
            // The 模块 category gives the BOM code its MODULE- prefix. A new BOM starts at v1.0.
            category.SelectedItem = "模块";
            UiDriver.Find<TextBox>(dlg, "产品名称（必填）").Text = "蓝牙模块";
            UiDriver.Find<TextBox>(dlg, "产品型号").Text = "BT-01";
            await Save(dlg);
            await UiDriver.Until(() => grid.Rows.Count == 1);
            Assert.Equal(("蓝牙模块", "BT-01", "v1.0"), (UiDriver.Column(grid, "产品名称")[0], UiDriver.Column(grid, "产品型号")[0], UiDriver.Column(grid, "版本")[0]));
            Assert.StartsWith("MODULE-", UiDriver.Column(grid, "BOM编码")[0]);
        });
    }

    /// <summary>Opens the selected BOM of the list page in its editor and runs the script on it.</summary>
    private void InEditor(string productName, Func<Form, DataGridView, Task> script)
    {
        var page = new BomListPage(_api, _session);
        UiDriver.ShowPage(page, async () =>
        {
            var grid = Grid(page);
            await UiDriver.Until(() => UiDriver.Column(grid, "产品名称").Contains(productName));
            UiDriver.Select(grid, "产品名称", productName);
            UiDriver.Click(UiDriver.Button(page, "查看"));
            var editor = await UiDriver.Opened<BomEditorDialog>();
            // The title gains the "BOM · " prefix once the BOM has loaded, so the script never
            // acts on an empty editor.
            await UiDriver.Until(() => editor.Text.StartsWith("BOM · "));
            await script(editor, Grid(editor));
            // The editor is closed after the script, which also gives up any edit session it
            // holds.
            await UiDriver.Close(editor);
        });
    }

    /// <summary>
    /// The first combo of the item dialog is the part picker. A null part keeps the current choice.
    /// Saving is not awaited, so callers wait on the item grid or answer the error box.
    /// </summary>
    private static async Task FillItem(Form editor, string button, string title, string? part, string qty, string designators)
    {
        UiDriver.Click(UiDriver.Button(editor, button));
        var dlg = await Window(title);
        var combo = UiDriver.All(dlg).OfType<ComboBox>().First();
        await UiDriver.Until(() => combo.Items.Count > 0);
        if (part != null) combo.Text = combo.Items.Cast<string>().First(i => i.StartsWith(part + " · "));
        UiDriver.Find<TextBox>(dlg, "数量").Text = qty;
        UiDriver.Find<TextBox>(dlg, "位号").Text = designators;
        UiDriver.Click((Button)dlg.AcceptButton);
    }

    [Fact]
    public void In_the_editor_items_are_added_edited_deleted_and_the_BOM_published()
    {
        Part("R-10K", "RC0603FR-0710KL");
        Part("C-100N", "CL10B104KB8NNNC", "贴片电容");
        var bom = Bom("主控板");
        InEditor("主控板", async (editor, items) =>
        {
            await FillItem(editor, "添加物料", "添加物料", "R-10K", "2", "R1,R2");
            await UiDriver.Until(() => items.Rows.Count == 1);
            // The designator r2 repeats R2 in another case and is refused. The dialog stays open,
            // so it is closed by hand.
            await FillItem(editor, "添加物料", "添加物料", "C-100N", "1", "r2");
            Assert.Equal("添加失败：位号重复：R2", await UiDriver.AnswerMessageBox());
            await UiDriver.Close(await Window("添加物料"));

            UiDriver.Select(items, "内部编码", "R-10K");
            // Editing the selected row replaces its part, quantity and designators.
            await FillItem(editor, "编辑物料", "编辑物料", "C-100N", "3", "C1,C2,C3");
            await UiDriver.Until(() => UiDriver.Column(items, "内部编码").SequenceEqual(new[] { "C-100N" }));
            Assert.Equal(("3", "C1,C2,C3"), (UiDriver.Column(items, "数量")[0], UiDriver.Column(items, "位号")[0]));

            await FillItem(editor, "添加物料", "添加物料", "R-10K", "1", "R9");
            await UiDriver.Until(() => items.Rows.Count == 2);
            UiDriver.Select(items, "内部编码", "R-10K");
            UiDriver.Click(UiDriver.Button(editor, "删除物料"));
            await UiDriver.AnswerMessageBox("Yes");
            await UiDriver.Until(() => items.Rows.Count == 1);

            UiDriver.Click(UiDriver.Button(editor, "发布"));
            await UiDriver.AnswerMessageBox("Yes");
            // After publishing, the status label ends in 使用中 and editing is disabled.
            await UiDriver.Until(() => UiDriver.All(editor).OfType<Label>().Any(l => l.Text.EndsWith("使用中")));
            Assert.False(UiDriver.Button(editor, "添加物料").Enabled);
            Assert.False(UiDriver.Button(editor, "编辑表头").Enabled);
        });
        var detail = Ok(() => _api.Api.GetBomDetailAsync(bom.Id));
        Assert.Equal("in_use", detail.Status);
        var item = Assert.Single(detail.Items);
        Assert.Equal(("C-100N", 3.0, "C1,C2,C3"), (item.PartInternalCode, item.Quantity, item.ReferenceDesignator));
    }

    [Fact]
    public void A_published_BOM_is_changed_only_through_a_cloned_version()
    {
        var part = Part("R-10K", "RC0603FR-0710KL");
        var bom = Bom("电源板");
        Ok(() => _api.Api.AddBomItemAsync(bom.Id, new BomItemCreateRequest(null, part.Id, null, 4, "R1-R4")));
        Ok(() => _api.Api.PublishBomAsync(bom.Id, new { }));
        // ThrowsAny accepts ApiException or any type derived from it. The API only lets a draft
        // BOM change.
        var refused = Assert.ThrowsAny<Refit.ApiException>(() => _api.Api.AddBomItemAsync(bom.Id, new BomItemCreateRequest(null, part.Id, null, 1, "R5")).GetAwaiter().GetResult());
        Assert.Contains("只有草稿状态的 BOM 可以修改", ApiErrors.Friendly(refused));

        InEditor("电源板", async (editor, items) =>
        {
            await UiDriver.Until(() => items.Rows.Count == 1);
            Assert.False(UiDriver.Button(editor, "删除 BOM").Enabled);   // in use
            UiDriver.Click(UiDriver.Button(editor, "克隆新版本"));
            // Cloning makes v1.1 as a draft, and the editor switches to it with the items copied,
            // so adding is enabled again.
            Assert.Contains("v1.1（草稿）", await UiDriver.AnswerMessageBox());
            Assert.True(UiDriver.Button(editor, "添加物料").Enabled);
            Assert.Equal(new[] { "R-10K" }, UiDriver.Column(items, "内部编码"));
        });
        var versions = Ok(() => _api.Api.ListBomsAsync(null, null, null)).Items;
        // The list holds the draft clone first and the published v1.0 second, both under the same
        // BOM code.
        Assert.Equal(new[] { ("draft", 1), ("in_use", 0) }, versions.Select(b => (b.Status, b.VersionMinor)));
        Assert.All(versions, b => Assert.Equal(bom.BomCode, b.BomCode));
    }

    [Fact]
    public void Header_edits_need_the_edit_session_and_the_current_row_version()
    {
        var bom = Bom("主控板");
        // A second member of the organisation holds the edit session at first.
        using var other = TestClient.Build();
        var email = TestClient.NewEmail();
        TestClient.RegisterAndSignInAsync(other, email).GetAwaiter().GetResult();
        Ok(() => _api.Api.AddMemberAsync(new AddMemberRequest(email, "engineer")));
        other.GetRequiredService<UserSession>().SetCurrentOrg(_session.CurrentOrgId!.Value, "engineer");
        var otherApi = other.GetRequiredService<IApiService>();
        // The other member holds the edit session before the editor tries to take it.
        var held = Ok(() => otherApi.AcquireEditSessionAsync(bom.Id));

        InEditor("主控板", async (editor, _) =>
        {
            UiDriver.Click(UiDriver.Button(editor, "编辑表头"));
            // The refusal names the holder by display name.
            Assert.Contains("正由 测试用户 编辑", await UiDriver.AnswerMessageBox());

            // The other member renames it and leaves: this window still holds the old RowVersion.
            await otherApi.UpdateBomAsync(bom.Id, new BomUpdateRequest("主控板 A", null, null, null, null, null), bom.RowVersion);
            // Releasing the session lets the editor's next attempt acquire it.
            await otherApi.ReleaseEditSessionAsync(bom.Id, held.SessionId);
            UiDriver.Click(UiDriver.Button(editor, "编辑表头"));
            var name = UiDriver.Find<TextBox>(editor, "产品名称");
            await UiDriver.Until(() => !name.ReadOnly);
            name.Text = "主控板 B";
            UiDriver.Click(UiDriver.Button(editor, "保存表头"));
            // Saving with the stale row version is refused as a concurrent change.
            Assert.Equal("保存失败：BOM 已被他人修改，请刷新后重试", await UiDriver.AnswerMessageBox());

            UiDriver.Click(UiDriver.Button(editor, "取消编辑"));
            // Cancelling restores the name the editor loaded, since it never reloaded after the
            // other member's rename.
            await UiDriver.Until(() => name.ReadOnly && name.Text == "主控板");
        });
        var saved = Ok(() => _api.Api.GetBomDetailAsync(bom.Id));
        Assert.Equal(("主控板 A", 2), (saved.ProductName, saved.RowVersion));
        // This window gave its session back: the other member can take it again.
        Ok(() => otherApi.AcquireEditSessionAsync(bom.Id));
    }

    [Fact]
    public void A_BOM_file_is_imported_with_unknown_parts_created()
    {
        // The existing part's number matches the first sheet row, which has no 立创编号. C14663 is
        // unknown and becomes a new part under that code. The zero quantity on sheet row 4 is
        // skipped. Package 0603 and type 电容 are added to the dictionaries.
        Part("R-10K", "0603WAF1002T5E");
        var file = Sheet(new[] { "立创编号", "型号", "数量", "位号", "封装", "类型", "描述" },
            new[] { "", "0603WAF1002T5E", "4", "R1,R2,R3,R4", "", "", "" },
            new[] { "C14663", "CC0603KRX7R9BB104", "2", "C1,C2", "0603", "电容", "100nF" },
            new[] { "C6186", "AMS1117-3.3", "0", "U1", "SOT-223", "稳压器", "LDO" });
        var page = new BomListPage(_api, _session);
        UiDriver.ShowPage(page, async () =>
        {
            var grid = Grid(page);
            UiDriver.Click(UiDriver.Button(page, "Excel导入"));
            var dlg = await Window("Excel 导入 BOM");
            UiDriver.Find<TextBox>(dlg, "产品名称（必填）").Text = "传感器板";
            UiDriver.Click((Button)dlg.AcceptButton);
            await UiDriver.AnswerFileDialog(file);
            var msg = await UiDriver.AnswerMessageBox();
            Assert.Contains("共 3 行，成功 2 行，跳过 1 行", msg);
            Assert.Contains("新建器件 1 个", msg);
            Assert.Contains("自动新增字典项 2 个：封装「0603」、类型「电容」", msg);
            Assert.Contains("第 4 行：数量无效：0", msg);
            await UiDriver.Until(() => grid.Rows.Count == 1);
        });
        var bom = Ok(() => _api.Api.ListBomsAsync("传感器板", null, null)).Items.Single();
        var detail = Ok(() => _api.Api.GetBomDetailAsync(bom.Id));
        Assert.Equal(new[] { ("R-10K", 4.0), ("C14663", 2.0) }, detail.Items.Select(i => (i.PartInternalCode, i.Quantity)));
        Assert.Equal("C14663", detail.Items[1].PartSupplierCode);
        Assert.Equal(new[] { "电容" }, Ok(() => _api.Api.ListDictsAsync("part_type")).Select(d => d.Name));
    }

    [Fact]
    public void The_import_template_is_downloaded_with_the_headers_the_import_reads()
    {
        var path = TempFile(".xlsx");
        var page = new BomListPage(_api, _session);
        UiDriver.ShowPage(page, async () =>
        {
            UiDriver.Click(UiDriver.Button(page, "下载模板"));
            await UiDriver.AnswerFileDialog(path);
            Assert.StartsWith("模板已保存", await UiDriver.AnswerMessageBox());
        });
        using (var wb = new XLWorkbook(path))
            Assert.Equal(new[] { "立创编号", "型号", "数量", "位号", "封装", "类型", "描述", "备注" },
                wb.Worksheet(1).Row(1).CellsUsed().Select(c => c.GetString()));
        // Its example rows import as they are.
        var result = Task.Run(() => _api.UploadFileAsync("/api/v1/boms/import", path, "application/octet-stream", ("product_name", "示例板"))).GetAwaiter().GetResult();
        Assert.Equal((2, 2, 2), (result.Data!.Total, result.Data.Imported, result.Data.CreatedParts));
        // The service's own multipart call sends the same form.
        using var file = File.OpenRead(path);
        // The BOM gets a different product name from the earlier upload. The two empty strings
        // fill the remaining form fields.
        Assert.Equal(2, Ok(() => _api.Api.ImportBomAsync(new Refit.StreamPart(file, "template.xlsx"), "示例板二", "", "")).Imported);
    }

    [Fact]
    public void A_BOM_list_is_previewed_and_exported_in_tree_order()
    {
        var r = Part("R-10K", "RC0603FR-0710KL");
        var c = Part("C-100N", "CL10B104KB8NNNC", "贴片电容");
        var bom = Bom("主控板");
        Ok(() => _api.Api.AddBomItemAsync(bom.Id, new BomItemCreateRequest(null, r.Id, null, 2, "R1,R2")));
        var detail = Ok(() => _api.Api.GetBomDetailAsync(bom.Id));
        // The second item is a child of the first, marked dnf. The third is a top-level item added
        // afterwards, so tree order is R-10K, its child, then the second C-100N.
        Ok(() => _api.Api.AddBomItemAsync(bom.Id, new BomItemCreateRequest(detail.Items[0].Id, c.Id, null, 1, "C1", FitType: "dnf")));
        Ok(() => _api.Api.AddBomItemAsync(bom.Id, new BomItemCreateRequest(null, c.Id, null, 5, "C2-C6")));
        var path = TempFile(".xlsx");

        var page = new BomListPage(_api, _session);
        UiDriver.ShowPage(page, async () =>
        {
            var grid = Grid(page);
            await UiDriver.Until(() => grid.Rows.Count == 1);
            UiDriver.Click(UiDriver.Button(page, "打印清单"));
            var preview = await Window("打印预览 - BOM 清单 - 主控板");
            // With no printer (no CUPS queue here) Mono says "No printers are installed" over the preview.
            if (!new System.Drawing.Printing.PrinterSettings().IsValid) await UiDriver.AnswerMessageBox();
            await UiDriver.Close(preview);

            UiDriver.Click(UiDriver.Button(page, "导出清单"));
            await UiDriver.AnswerFileDialog(path);
            // The box shown after exporting is answered No.
            Assert.Contains("已导出", await UiDriver.AnswerMessageBox("No"));
        });
        using var wb = new XLWorkbook(path);
        var ws = wb.Worksheet(1);
        Assert.Equal("BOM 清单 - 主控板", ws.Cell(2, 1).GetString());
        // The item table starts below the title, so its header row is located by the 序号 cell.
        int header = ws.RowsUsed().First(row => row.Cell(1).GetString() == "序号").RowNumber();
        // Reads columns 2 to 9 of the i-th row below the header: code, part number, description,
        // package, quantity, designators, fit and an empty last column.
        string[] Row(int i) => Enumerable.Range(2, 8).Select(col => ws.Cell(header + i, col).GetFormattedString()).ToArray();
        Assert.Equal(new[] { "R-10K", "RC0603FR-0710KL", "贴片电阻", "0603", "2", "R1,R2", "贴装", "" }, Row(1));
        // A child item is drawn with the └ prefix, and dnf prints as 不贴.
        Assert.Equal("└ C-100N", Row(2)[0]);
        Assert.Equal("不贴", Row(2)[6]);
        Assert.Equal(("C-100N", "5"), (Row(3)[0], Row(3)[4]));
    }

    [Fact]
    public void A_part_in_use_is_not_deleted()
    {
        var part = Part("R-10K", "RC0603FR-0710KL");
        var bom = Bom("主控板");
        Ok(() => _api.Api.AddBomItemAsync(bom.Id, new BomItemCreateRequest(null, part.Id, null, 1, "R1")));
        var page = new PartsPage(_api, _session);
        UiDriver.ShowPage(page, async () =>
        {
            var grid = Grid(page);
            await UiDriver.Until(() => grid.Rows.Count == 1);
            UiDriver.Select(grid, "内部编码", "R-10K");
            UiDriver.Click(UiDriver.Button(page, "删除"));
            await UiDriver.AnswerMessageBox("Yes");
            // The Yes answer sends the delete, and the server's refusal arrives in a second box.
            Assert.Contains("删除失败", await UiDriver.AnswerMessageBox());
            // The failed delete leaves the grid unchanged.
            Assert.Equal(1, grid.Rows.Count);
        });
        Assert.Single(Ok(() => _api.Api.ListPartsAsync(null, null, null)).Items);
    }
}
