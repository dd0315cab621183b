/*
 * UI tests for the warehouse, supplier, supplier-code and stocktaking pages. Each test signs in a
 * fresh test client and seeds data through the API client, blocking with Sync because no page is
 * running yet. It then hosts one page with UiDriver.ShowPage and drives its buttons, grids and
 * dialogs from an async script. Inside that script every API call is awaited, and results are
 * cross-checked against the API. ShowCodesPage and ShowStocktaking locate each page's controls and
 * wait for its combos to fill before the script runs.
 */
using System.IO;
using BOMInventoryClient.Pages;
using BOMInventoryClient.Services;
using BOMInventoryClient.Session;
using BOMInventoryClient.Ui;
using Microsoft.Extensions.DependencyInjection;

namespace BOMInventoryClient.Tests;

/// <summary>Warehouses, suppliers, supplier codes and stocktaking, each page hosted as the manage menu hosts it.</summary>
public class SuppliersStocktakingTests
{
    /// <summary>
    /// ApiClient and UserSession come from the same provider that signed in, so a page built from
    /// them acts as the registered user; the caller disposes the returned provider through its
    /// using declaration.
    /// </summary>
    private static TestServices SignIn(out ApiClient api, out UserSession session)
    {
        var sp = TestClient.Build();
        TestClient.RegisterAndSignInAsync(sp).GetAwaiter().GetResult();
        api = sp.GetRequiredService<ApiClient>();
        session = sp.GetRequiredService<UserSession>();
        return sp;
    }

    /// <summary>The data of a call that must succeed (awaited: a blocking wait inside a page's loop would deadlock).</summary>
    private static async Task<T> Ok<T>(Task<ApiResponse<T>> call)
    {
        // A Code of 0 means success; any other code fails the assertion before Data is read, and
        // the null-forgiving operator assumes a successful reply carries data.
        var r = await call;
        Assert.Equal(0, r.Code);
        return r.Data!;
    }

    /// <summary>
    /// Used only for setup outside a page script: Supplier, Part, StockedWarehouse and the direct
    /// warehouse creation all go through it before ShowPage starts.
    /// </summary>
    private static T Sync<T>(Task<T> task) => task.GetAwaiter().GetResult();

    /// <summary>
    /// The name is the code prefixed with "供应商 ", which the supplier-code grid assertions rely on,
    /// e.g. "供应商 SUP-A"; the remaining eight fields are sent empty.
    /// </summary>
    private static SupplierDto Supplier(ApiClient api, string code) =>
        Sync(Ok(api.Api.CreateSupplierAsync(new SupplierCreateRequest(code, "供应商 " + code, "", "", "", "", "", "", "", ""))));

    /// <summary>
    /// The part's internal code is the given code and its second field is "PN-" plus the code; the
    /// import and lookup tests search by the internal code.
    /// </summary>
    private static PartDto Part(ApiClient api, string code) =>
        Sync(Ok(api.Api.CreatePartAsync(new PartCreateRequest(code, "PN-" + code, null, null, "器件 " + code))));

    /// <summary>
    /// First throws if no text box under root has that placeholder, so a renamed placeholder fails
    /// the test at once.
    /// </summary>
    private static TextBox Box(Control root, string placeholder) =>
        UiDriver.All(root).OfType<TextBox>().First(t => t.PlaceholderText == placeholder);

    /// <summary>Clicks once the button is enabled again (it is disabled while a call runs).</summary>
    private static async Task Press(Button button)
    {
        // A click on a disabled button has no effect, so waiting here stops a second save or start
        // from being lost while the previous call still runs.
        await UiDriver.Until(() => button.Enabled);
        UiDriver.Click(button);
    }

    /// <summary>
    /// The dialog's AcceptButton must be a Button, or the cast throws.
    /// </summary>
    private static Task Save(Form dlg) => Press((Button)dlg.AcceptButton);

    [Fact]
    public void Warehouse_is_created_and_edited_through_its_dialog()
    {
        using var sp = SignIn(out var api, out var session);
        var page = new WarehousesPage(api, session);
        UiDriver.ShowPage(page, async () =>
        {
            var grid = UiDriver.All(page).OfType<DataGridView>().Single();
            UiDriver.Click(UiDriver.Button(page, "新建仓库"));
            var dlg = await UiDriver.Opened<WarehouseCreateDialog>();
            // By the order they are filled, box 0 is the code, box 1 the name and box 2 the
            // location.
            var boxes = UiDriver.All(dlg).OfType<TextBox>().ToArray();
            boxes[1].Text = "上海主仓";
            await Save(dlg);
            // Only the name is set, so the first save is refused with the required-fields message;
            // the dialog stays open and the same boxes are filled and saved again.
            Assert.Equal("编码和名称必填", await UiDriver.AnswerMessageBox());
            boxes[0].Text = "WH-01";
            boxes[2].Text = "浦东";
            await Save(dlg);
            await UiDriver.Until(() => grid.Rows.Count == 1);
            // Cells are read by column header; Convert.ToString turns a null cell into "", and a
            // new warehouse shows status "启用".
            Assert.Equal(new[] { "WH-01", "上海主仓", "浦东", "启用" }, new[] { "编码", "名称", "位置", "状态" }.Select(c => Convert.ToString(grid.Rows[0].Cells[c].Value)));

            // The grid has one row, so 编辑 acts on it without an explicit selection.
            UiDriver.Click(UiDriver.Button(page, "编辑"));
            var edit = await UiDriver.Opened<WarehouseCreateDialog>();
            Assert.Equal("上海主仓", UiDriver.All(edit).OfType<TextBox>().ElementAt(1).Text);
            UiDriver.All(edit).OfType<TextBox>().ElementAt(1).Text = "上海中心仓";
            // Clearing the dialog's only check box is what flips the status column to "停用".
            UiDriver.All(edit).OfType<CheckBox>().Single().Checked = false;
            await Save(edit);
            await UiDriver.Until(() => UiDriver.Column(grid, "状态")[0] == "停用");
            Assert.Equal("上海中心仓", UiDriver.Column(grid, "名称")[0]);

            // The code is unique (whatever its case): the dialog says why and stays open.
            UiDriver.Click(UiDriver.Button(page, "新建仓库"));
            var dup = await UiDriver.Opened<WarehouseCreateDialog>();
            boxes = UiDriver.All(dup).OfType<TextBox>().ToArray();
            // "wh-01" differs from the existing "WH-01" only in case, yet it is refused as a
            // duplicate.
            boxes[0].Text = "wh-01";
            boxes[1].Text = "北京仓";
            await Save(dup);
            Assert.Contains("仓库编码已存在", await UiDriver.AnswerMessageBox());
            // The server refusal leaves the dialog visible rather than closing it.
            Assert.True(dup.Visible);
        });
    }

    [Fact]
    public void Suppliers_are_searched_a_page_at_a_time()
    {
        using var sp = SignIn(out var api, out var session);
        // Twenty-one suppliers SUP-01 to SUP-21: with 20 rows on the first page, the pager reports
        // 2 pages and the last page holds only SUP-21.
        for (int i = 1; i <= 21; i++) Supplier(api, $"SUP-{i:00}");
        var page = new SuppliersPage(api, session);
        UiDriver.ShowPage(page, async () =>
        {
            var grid = UiDriver.All(page).OfType<DataGridView>().First();
            var pager = UiDriver.All(page).OfType<PagerBar>().Single();
            var info = pager.Controls.OfType<Label>().Single();
            await UiDriver.Until(() => grid.Rows.Count == 20);
            Assert.Equal("共 21 条 · 第 1 / 2 页", info.Text);
            // The right-chevron GlyphButton moves to the next page; its row count of 1 confirms
            // the page size of 20.
            pager.Controls.OfType<GlyphButton>().Single(b => b.Icon == AppIcon.ChevronRight).PerformClick();
            await UiDriver.Until(() => grid.Rows.Count == 1);
            Assert.Equal("SUP-21", UiDriver.Column(grid, "编码")[0]);

            // A search starts again from page 1.
            Box(page, "按编码 / 名称搜索").Text = "sup-2";
            UiDriver.Click(UiDriver.Button(page, "搜索"));
            await UiDriver.Until(() => info.Text == "共 2 条 · 第 1 / 1 页");
            Assert.Equal(new[] { "SUP-20", "SUP-21" }, UiDriver.Column(grid, "编码"));
        });
    }

    [Fact]
    public void Supplier_is_created_edited_and_deleted_after_confirmation()
    {
        using var sp = SignIn(out var api, out var session);
        Supplier(api, "SUP-01");
        var page = new SuppliersPage(api, session);
        UiDriver.ShowPage(page, async () =>
        {
            var grid = UiDriver.All(page).OfType<DataGridView>().First();
            await UiDriver.Until(() => grid.Rows.Count == 1);
            UiDriver.Click(UiDriver.Button(page, "新增"));
            var dlg = await UiDriver.Opened<SupplierEditDialog>();
            // The dialog starts in its first field.
            Assert.Same(UiDriver.Find<TextBox>(dlg, "编码（必填）"), dlg.ActiveControl);
            // "sup-01" collides with the seeded "SUP-01" regardless of case; the dialog stays open
            // so only the code is corrected before saving again.
            UiDriver.Find<TextBox>(dlg, "编码（必填）").Text = "sup-01";
            UiDriver.Find<TextBox>(dlg, "名称（必填）").Text = "华强电子";
            UiDriver.Find<TextBox>(dlg, "地址").Text = "深圳福田";
            await Save(dlg);
            Assert.Contains("供应商编码已存在", await UiDriver.AnswerMessageBox());
            UiDriver.Find<TextBox>(dlg, "编码（必填）").Text = "SUP-02";
            await Save(dlg);
            await UiDriver.Until(() => grid.Rows.Count == 2);

            // With two rows, the row is chosen by its code before 编辑 so the right supplier is
            // edited.
            UiDriver.Select(grid, "编码", "SUP-02");
            UiDriver.Click(UiDriver.Button(page, "编辑"));
            var edit = await UiDriver.Opened<SupplierEditDialog>();
            Assert.Equal("深圳福田", UiDriver.Find<TextBox>(edit, "地址").Text);
            UiDriver.Find<TextBox>(edit, "联系电话").Text = "0755-1234";
            UiDriver.All(edit).OfType<CheckBox>().Single().Checked = false;
            await Save(edit);
            await UiDriver.Until(() => UiDriver.Column(grid, "电话").Contains("0755-1234"));
            var saved = (await Ok(api.Api.ListSuppliersAsync("SUP-02"))).Items.Single();
            // The edit changed only the phone and the active flag; name and address must survive
            // the round trip unchanged.
            Assert.Equal(("华强电子", "深圳福田", false), (saved.Name, saved.Address, saved.IsActive));

            // Cancelling the confirmation keeps the supplier; OK deletes it.
            UiDriver.Select(grid, "编码", "SUP-02");
            UiDriver.Click(UiDriver.Button(page, "删除"));
            // Cancel keeps the supplier; the confirmation text names it, and a second 删除 is then
            // answered with OK.
            Assert.Contains("华强电子", await UiDriver.AnswerMessageBox("Cancel"));
            UiDriver.Click(UiDriver.Button(page, "删除"));
            await UiDriver.AnswerMessageBox("OK");
            await UiDriver.Until(() => grid.Rows.Count == 1);
            Assert.Equal("SUP-01", (await Ok(api.Api.ListSuppliersAsync(null))).Items.Single().Code);
        });
    }

    /// <summary>SuppliersPage with its second tab, the code table, selected.</summary>
    private static void ShowCodesPage(ApiClient api, UserSession session, int suppliers, Func<SupplierCodesPage, DataGridView, ComboBox, Task> script)
    {
        var page = new SuppliersPage(api, session);
        UiDriver.ShowPage(page, async () =>
        {
            // Tab index 1 hosts the SupplierCodesPage; the test waits for it to become visible
            // before touching its controls.
            UiDriver.All(page).OfType<TabControl>().Single().SelectedIndex = 1;
            await UiDriver.Until(() => UiDriver.All(page).OfType<SupplierCodesPage>().Single().Visible);
            var codes = UiDriver.All(page).OfType<SupplierCodesPage>().Single();
            var combo = UiDriver.All(codes).OfType<ComboBox>().First();
            // The filter combo holds one entry beyond the suppliers; scripts use index 0 for all
            // suppliers and 1 to n for each supplier.
            await UiDriver.Until(() => combo.Items.Count == suppliers + 1);
            await script(codes, UiDriver.All(codes).OfType<DataGridView>().Single(), combo);
        });
    }

    [Fact]
    public void Supplier_code_is_added_edited_and_deleted()
    {
        using var sp = SignIn(out var api, out var session);
        var a = Supplier(api, "SUP-A");
        Supplier(api, "SUP-B");
        Part(api, "R-0001");
        Part(api, "R-0002");
        ShowCodesPage(api, session, 2, async (codes, grid, combo) =>
        {
            // Inside the dialog, combo 0 picks the supplier by index (0 is SUP-A, 1 is SUP-B) and
            // combo 1 takes the part as typed text; a refused save must show a message containing
            // the given text, after which the dialog is closed by hand.
            async Task Add(int supplier, string part, string code, string? refused = null)
            {
                UiDriver.Click(UiDriver.Button(codes, "新增编码"));
                var dlg = await UiDriver.Opened<SupplierCodeEditDialog>();
                var combos = UiDriver.All(dlg).OfType<ComboBox>().ToArray();
                combos[0].SelectedIndex = supplier;
                combos[1].Text = part;
                UiDriver.Find<TextBox>(dlg, "供应商编码").Text = code;
                await Save(dlg);
                if (refused == null) await UiDriver.Until(() => !dlg.Visible);
                else
                {
                    Assert.Contains(refused, await UiDriver.AnswerMessageBox());
                    await UiDriver.Close(dlg);
                }
            }
            // An empty part is refused before any call is made.
            await Add(0, "", "C100", "请选择供应商和器件");
            // The lower-case "r-0001" resolves to part R-0001, as the grid row shows.
            await Add(0, "r-0001", "C100");
            await UiDriver.Until(() => grid.Rows.Count == 1);
            Assert.Equal(new[] { "R-0001", "供应商 SUP-A", "C100" }, new[] { "内部编码", "供应商", "供应商编码" }.Select(c => UiDriver.Column(grid, c)[0]));
            // A supplier maps a code once (whatever its case); another supplier may use it too.
            await Add(0, "R-0002", "c100", "该供应商下已有此编码");
            await Add(1, "R-0002", "c100");
            await UiDriver.Until(() => grid.Rows.Count == 2);

            // One supplier picked while the list of all suppliers still loads: only its codes stay.
            combo.SelectedIndex = 1;
            await UiDriver.Until(() => grid.Rows.Count == 1);
            combo.SelectedIndex = 0;
            combo.SelectedIndex = 2;
            await UiDriver.Until(() => UiDriver.Column(grid, "供应商").SequenceEqual(new[] { "供应商 SUP-B" }));
            await Task.Delay(300);
            Assert.Equal(new[] { "供应商 SUP-B" }, UiDriver.Column(grid, "供应商"));
            combo.SelectedIndex = 0;
            await UiDriver.Until(() => grid.Rows.Count == 2);

            // Edit changes only the code: supplier and part are fixed.
            UiDriver.Select(grid, "供应商编码", "C100");
            UiDriver.Click(UiDriver.Button(codes, "编辑"));
            var edit = await UiDriver.Opened<SupplierCodeEditDialog>();
            // Every combo in the edit dialog is disabled, so only the code text can change.
            Assert.All(UiDriver.All(edit).OfType<ComboBox>(), c => Assert.False(c.Enabled));
            Assert.Equal("C100", UiDriver.Find<TextBox>(edit, "供应商编码").Text);
            UiDriver.Find<TextBox>(edit, "供应商编码").Text = "C101";
            await Save(edit);
            await UiDriver.Until(() => UiDriver.Column(grid, "供应商编码").Contains("C101"));
            // SUP-A's only mapping now carries C101 on the server, not just in the grid.
            var mapped = (await Ok(api.Api.ListSupplierCodesAsync(a.Id))).Items.Single();
            Assert.Equal("C101", mapped.SupplierCode);

            UiDriver.Select(grid, "供应商编码", "C101");
            UiDriver.Click(UiDriver.Button(codes, "删除"));
            await UiDriver.AnswerMessageBox("OK");
            await UiDriver.Until(() => grid.Rows.Count == 1);
            // After deletion SUP-A has no codes left, and SUP-B's row remains in the grid.
            Assert.Empty((await Ok(api.Api.ListSupplierCodesAsync(a.Id))).Items);
        });
    }

    [Fact]
    public void Supplier_codes_are_imported_for_the_chosen_supplier_and_looked_up()
    {
        using var sp = SignIn(out var api, out var session);
        Supplier(api, "SUP-A");
        Supplier(api, "SUP-B");
        Part(api, "R-0001");
        // A unique temporary file name keeps parallel runs from sharing the CSV.
        var file = Path.Combine(Path.GetTempPath(), $"codes-{Guid.NewGuid():N}.csv");
        File.WriteAllText(file, "内部编码,供应商编码\nR-0001,C100\nNEW-9,C200\n,C300\nR-0001,\n");
        ShowCodesPage(api, session, 2, async (codes, grid, combo) =>
        {
            // Import needs one supplier: every row is mapped under it.
            UiDriver.Click(UiDriver.Button(codes, "导入 Excel"));
            // With the combo on all suppliers, import is refused before any file dialog opens.
            Assert.Contains("请先在「供应商」下拉中选择目标供应商", await UiDriver.AnswerMessageBox());
            combo.SelectedIndex = 1;
            UiDriver.Click(UiDriver.Button(codes, "导入 Excel"));
            // The file dialog is answered with the temporary CSV path.
            await UiDriver.AnswerFileDialog(file);
            var result = await UiDriver.AnswerMessageBox();
            Assert.StartsWith("导入完成：共 4 条，成功 2 条，跳过 2 条。", result);
            Assert.Contains("第 4 行：缺少内部编码", result);
            Assert.Contains("第 5 行：缺少供应商编码", result);
            await UiDriver.Until(() => grid.Rows.Count == 2);
            Assert.Equal(new[] { "C100", "C200" }, UiDriver.Column(grid, "供应商编码"));
            // An unknown internal code becomes a new part.
            Assert.Contains((await Ok(api.Api.ListPartsAsync(null, null, null, 1, 50))).Items, p => p.InternalCode == "NEW-9");

            var lookupBox = Box(codes, "输入供应商编码");
            // The result label is the one in the lookup box's container whose text is neither of
            // the two caption labels.
            var found = lookupBox.Parent!.Controls.OfType<Label>().Single(l => l.Text is not ("供应商：" or "反查："));
            async Task<string> Lookup(string code)
            {
                // Clearing the result first lets the wait below see only the new answer.
                found.Text = "";
                lookupBox.Text = code;
                UiDriver.Click(UiDriver.Button(codes, "反查"));
                await UiDriver.Until(() => found.Text.Length > 0);
                return found.Text;
            }
            // " c200 " with spaces and lower case still finds NEW-9, so the code is trimmed and
            // matched regardless of case.
            Assert.Equal("→ 内部编码：NEW-9  型号：", await Lookup(" c200 "));
            Assert.Equal("未找到匹配器件", await Lookup("C300"));
            // The lookup is per supplier.
            combo.SelectedIndex = 2;
            // C100 is mapped under SUP-A only, so with SUP-B chosen it is not found.
            Assert.Equal("未找到匹配器件", await Lookup("C100"));
        });
        // The CSV is removed once the hosted page has finished.
        File.Delete(file);
    }

    /// <summary>A warehouse holding 100 of one part (batch B1) and 50 of another (B2).</summary>
    private static WarehouseDto StockedWarehouse(ApiClient api, string code)
    {
        // A warehouse is created from an anonymous object; the two inbound calls then add 100 of
        // the first part in batch B1 and 50 of the second in batch B2.
        var wh = Sync(Ok(api.Api.CreateWarehouseAsync(new { Code = code, Name = "仓库 " + code })));
        Sync(Ok(api.Api.InboundAsync(new InboundRequest(Part(api, code + "-P1").Id, wh.Id, "B1", 100))));
        Sync(Ok(api.Api.InboundAsync(new InboundRequest(Part(api, code + "-P2").Id, wh.Id, "B2", 50))));
        return wh;
    }

    private static void ShowStocktaking(ApiClient api, UserSession session, int warehouses, Func<StocktakingPage, ComboBox, DataGridView, Label, Task> script)
    {
        var page = new StocktakingPage(api, session);
        UiDriver.ShowPage(page, async () =>
        {
            // The first combo is the status filter, used at the end of the second stocktaking
            // test, so the warehouse combo is the second one.
            var whCombo = UiDriver.All(page).OfType<ComboBox>().ElementAt(1);
            await UiDriver.Until(() => whCombo.Items.Count == warehouses);
            // The detail label is found by its initial prompt text, before any sheet is opened;
            // the last grid holds the sheet's lines and the first the list of sheets.
            var detail = UiDriver.All(page).OfType<Label>().Single(l => l.Text == "双击上方盘点单查看明细");
            await script(page, whCombo, UiDriver.All(page).OfType<DataGridView>().Last(), detail);
        });
    }

    /// <summary>
    /// When an answer is given, the confirmation that the button raises is answered with it.
    /// </summary>
    private static async Task Press(Control page, string button, string? answer = null)
    {
        await Press(UiDriver.Button(page, button));
        if (answer != null) await UiDriver.AnswerMessageBox(answer);
    }

    [Fact]
    public void Stocktaking_is_counted_and_completed_and_the_stock_changes_and_another_is_cancelled()
    {
        using var sp = SignIn(out var api, out var session);
        StockedWarehouse(api, "WH-A");
        ShowStocktaking(api, session, 1, async (page, whCombo, lines, detail) =>
        {
            whCombo.SelectedIndex = 0;
            Box(page, "盘点备注（可选）").Text = "月末盘点";
            await Press(page, "开始盘点");
            // Starting creates one line per batch, with system quantities 100 and 50 and empty
            // counts.
            await UiDriver.Until(() => lines.Rows.Count == 2);
            Assert.Equal(new[] { "B1", "B2" }, UiDriver.Column(lines, "批次"));
            Assert.Equal(new[] { "100", "50" }, UiDriver.Column(lines, "系统数量"));
            Assert.Equal(new[] { "", "" }, UiDriver.Column(lines, "实盘数量"));
            var list = UiDriver.All(page).OfType<DataGridView>().First();
            await UiDriver.Until(() => list.Rows.Count == 1);
            // The sheet's ID is read from the list grid so the server state can be checked
            // directly.
            var id = GridHelper.GetRowValue<long>(list, 0, "ID");
            var started = await Ok(api.Api.GetStocktakingAsync(id));
            Assert.Equal(("in_progress", "月末盘点"), (started.Status, started.Remark));
            Assert.All(started.Items, i => Assert.Null(i.ActualQty ?? i.Diff));

            // Only B1 is counted; completing saves the count first.
            lines.Rows[0].Cells["实盘数量"].Value = "97";
            // Completing asks for confirmation and saves the typed count first; without that save
            // B1 would complete uncounted.
            await Press(page, "完成盘点", "OK");
            await UiDriver.Until(() => detail.Text.Contains("已完成"));
            var done = await Ok(api.Api.GetStocktakingAsync(id));
            Assert.Equal((97.0, -3.0), (done.Items[0].ActualQty, done.Items[0].Diff));
            Assert.Null(done.Items[1].ActualQty);
            // Two lines, one counted and one with a difference; save is then disabled for the
            // completed sheet.
            Assert.Equal((2, 1, 1), (done.ItemCount, done.CountedCount, done.DiffCount));
            Assert.False(UiDriver.Button(page, "保存盘点").Enabled);

            // The next stocktaking of that warehouse starts from the changed stock; it is cancelled.
            whCombo.SelectedIndex = 0;
            await Press(page, "开始盘点");
            // The new sheet shows B1 at 97, so completion wrote the count into stock, while the
            // uncounted B2 keeps 50.
            await UiDriver.Until(() => UiDriver.Column(lines, "系统数量").SequenceEqual(new[] { "97", "50" }));
            await Press(page, "取消盘点", "OK");
            await UiDriver.Until(() => detail.Text.Contains("已取消"));
            await UiDriver.Until(() => list.Rows.Count == 2);
            // The list shows the newer, cancelled sheet above the completed one.
            Assert.Equal(new[] { "已取消", "已完成" }, UiDriver.Column(list, "状态"));
        });
    }

    [Fact]
    public void Stocktaking_refuses_bad_counts_a_second_open_sheet_and_changes_once_closed()
    {
        using var sp = SignIn(out var api, out var session);
        Sync(Ok(api.Api.CreateWarehouseAsync(new { Code = "WH-0", Name = "空仓" })));
        StockedWarehouse(api, "WH-A");
        ShowStocktaking(api, session, 2, async (page, whCombo, lines, detail) =>
        {
            // No warehouse is selected yet, so starting is refused.
            await Press(page, "开始盘点");
            Assert.Equal("请选择要盘点的仓库", await UiDriver.AnswerMessageBox());
            // Index 0 is the empty WH-0, created first, which has no batches to count.
            whCombo.SelectedIndex = 0;
            await Press(page, "开始盘点");
            Assert.Contains("该仓库没有库存批次", await UiDriver.AnswerMessageBox());

            whCombo.SelectedIndex = 1;
            await Press(page, "开始盘点");
            await UiDriver.Until(() => lines.Rows.Count == 2);
            var list = UiDriver.All(page).OfType<DataGridView>().First();
            await UiDriver.Until(() => list.Rows.Count == 1);
            var id = GridHelper.GetRowValue<long>(list, 0, "ID");
            // Row numbers in the message are 1-based, so the second line is reported as 第 2 行.
            lines.Rows[1].Cells["实盘数量"].Value = "abc";
            await Press(page, "保存盘点");
            Assert.Contains("第 2 行的实盘数量「abc」无效", await UiDriver.AnswerMessageBox());
            // 52 against a system quantity of 50 gives a difference of 2, and one of two lines is
            // then counted.
            lines.Rows[1].Cells["实盘数量"].Value = "52";
            await Press(page, "保存盘点");
            await UiDriver.Until(() => detail.Text.Contains("已盘 1/2"));
            var saved = await Ok(api.Api.GetStocktakingAsync(id));
            Assert.Equal((52.0, 2.0), (saved.Items[1].ActualQty, saved.Items[1].Diff));
            Assert.Equal("2", UiDriver.Column(lines, "差异")[1]);

            // One open stocktaking per warehouse.
            await Press(page, "开始盘点");
            Assert.Contains("该仓库已有进行中的盘点", await UiDriver.AnswerMessageBox());

            await Press(page, "取消盘点", "OK");
            await UiDriver.Until(() => detail.Text.Contains("已取消"));
            // A closed stocktaking takes no more counts and cannot be closed again.
            await Assert.ThrowsAsync<Refit.ApiException>(() => api.Api.SaveStocktakingItemsAsync(id,
                new StocktakingItemsSaveRequest(new[] { new StocktakingItemSaveRequest(saved.Items[0].Id, null, "B1", 1, null) })));
            await Assert.ThrowsAsync<Refit.ApiException>(() => api.Api.CompleteStocktakingAsync(id, new { }));
            Assert.Equal("cancelled", (await Ok(api.Api.GetStocktakingAsync(id))).Status);

            // The list filters by status.
            UiDriver.All(page).OfType<ComboBox>().First().SelectedIndex = 1;
            await UiDriver.Until(() => list.Rows.Count == 0);
        });
    }
}
