/*
 * Tests the stock pages by showing each one with UiDriver, driving its controls, and then checking
 * the server's batches through the API. Setup registers a fresh owner and creates numbered
 * warehouses and parts. It wraps the provider in Ctx, whose Stock and Batches helpers seed and
 * read stock by index into those arrays. Pages keep their controls in private fields, so F reads
 * them by field name through reflection, and Leave raises a control's protected OnLeave to imitate
 * focus moving away. Ok blocks on an API call and fails the test when the reply's code is not
 * zero.
 */
using System.Reflection;
using BOMInventoryClient.Dialogs;
using BOMInventoryClient.Pages;
using BOMInventoryClient.Services;
using BOMInventoryClient.Session;
using ClosedXML.Excel;
using Microsoft.Extensions.DependencyInjection;

namespace BOMInventoryClient.Tests;

/// <summary>The stock pages (inbound, outbound, transfer, inventory query, locations) against the stub server.</summary>
public class StockTests
{
    /// <summary>
    /// Holds one test's provider together with the warehouses and parts Setup created; disposing it
    /// disposes the provider.
    /// </summary>
    private sealed class Ctx(TestServices sp, WarehouseDto[] whs, PartDto[] parts) : IDisposable
    {
        public TestServices Sp => sp;
        public WarehouseDto[] Whs => whs;
        public PartDto[] Parts => parts;
        /// <summary>
        /// Each property resolves its service from the provider on access.
        /// </summary>
        public IApiService Api => Sp.GetRequiredService<IApiService>();
        public ApiClient Client => Sp.GetRequiredService<ApiClient>();
        public UserSession Session => Sp.GetRequiredService<UserSession>();
        public void Dispose() => Sp.Dispose();

        /// <summary>
        /// Seeds stock with a direct inbound call; part and wh are indexes into Parts and Whs, and
        /// the optional fields between quantity and location are left null.
        /// </summary>
        public void Stock(int part, int wh, string batch, double qty, string? location = null) =>
            Ok(Api.InboundAsync(new InboundRequest(Parts[part].Id, Whs[wh].Id, batch, qty, null, null, null, location)));

        /// <summary>
        /// A null wh asks for the part's batches in every warehouse; the Items of the paged reply
        /// are returned.
        /// </summary>
        public async Task<BatchDto[]> BatchesAsync(int part, int? wh = null) =>
            (await Api.ListBatchesPageAsync(Parts[part].Id, wh == null ? null : Whs[wh.Value].Id)).Data!.Items;

        // Off the UI thread: after a page has been shown, this thread has the Windows Forms context.
        public BatchDto[] Batches(int part, int? wh = null) => Task.Run(() => BatchesAsync(part, wh)).GetAwaiter().GetResult();
    }

    /// <summary>A fresh owner with warehouses W1 (仓库1), W2 … and parts with the given codes.</summary>
    private static Ctx Setup(int warehouses, params string[] partCodes)
    {
        // Setup blocks on each call, so synchronous test methods can use it.
        var sp = TestClient.Build();
        TestClient.RegisterAndSignInAsync(sp).GetAwaiter().GetResult();
        var api = sp.GetRequiredService<IApiService>();
        // Warehouse i counts from 1 and gets code W{i} and a matching name, so index 0 is W1.
        var whs = Enumerable.Range(1, warehouses).Select(i => Ok(api.CreateWarehouseAsync(new { Code = $"W{i}", Name = $"仓库{i}" }))).ToArray();
        // Each part's model is its code plus -PN, which the inventory grid shows in its model
        // column.
        var parts = partCodes.Select(c => Ok(api.CreatePartAsync(new PartCreateRequest(c, c + "-PN", null, null, "器件 " + c)))).ToArray();
        return new Ctx(sp, whs, parts);
    }

    /// <summary>
    /// Puts the server's message into the failure; Data is returned without a null check.
    /// </summary>
    private static T Ok<T>(Task<ApiResponse<T>> call)
    {
        var r = call.GetAwaiter().GetResult();
        Assert.True(r.Code == 0, r.Msg);
        return r.Data!;
    }

    /// <summary>A page's private control (the pages name their controls by field only).</summary>
    private static T F<T>(object owner, string field) =>
        (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    /// <summary>
    /// Calls Control's protected OnLeave by reflection, raising Leave as if focus had moved off the
    /// control.
    /// </summary>
    private static void Leave(Control control) =>
        typeof(Control).GetMethod("OnLeave", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, new object[] { EventArgs.Empty });

    /// <summary>
    /// A null cell reads as an empty string, so comparisons need no null checks.
    /// </summary>
    private static string Cell(DataGridView grid, int row, string column) => grid.Rows[row].Cells[column].Value?.ToString() ?? "";

    /// <summary>
    /// A unique name in the temp folder for each call keeps files from different tests apart.
    /// </summary>
    private static string TempXlsx() => Path.Combine(Path.GetTempPath(), $"stock-{Guid.NewGuid():N}.xlsx");

    [Fact]
    public void Inbound_adds_a_batch_and_lists_it_in_the_inbound_records()
    {
        using var ctx = Setup(1, "R-1");
        var page = new InboundPage(ctx.Client, ctx.Session);
        UiDriver.ShowPage(page, async () =>
        {
            // The sole warehouse comes preselected.
            await UiDriver.Until(() => F<ComboBox>(page, "_whCombo").SelectedIndex == 0);
            // The part is set by text, as a user would type its code.
            F<ComboBox>(page, "_partCombo").Text = "R-1";
            // A zero quantity must be refused with a prompt to enter a correct quantity.
            F<TextBox>(page, "_qtyBox").Text = "0";
            UiDriver.Click(UiDriver.Button(page, "提交入库"));
            Assert.Contains("填写正确数量", await UiDriver.AnswerMessageBox());

            F<TextBox>(page, "_qtyBox").Text = "100";
            F<TextBox>(page, "_batchBox").Text = "B1";
            F<TextBox>(page, "_costBox").Text = "1.5";
            F<TextBox>(page, "_locationBox").Text = "A-1";
            UiDriver.Click(UiDriver.Button(page, "提交入库"));
            // The result label starts empty and fills when the inbound call returns, so its first
            // text is the outcome.
            var result = F<Label>(page, "_resultLabel");
            await UiDriver.Until(() => result.Text.Length > 0);
            Assert.Equal("入库成功：R-1 × 100个", result.Text);

            UiDriver.Click(UiDriver.Button(page, "入库记录"));
            InboundRecordsDialog? dlg = null;
            // dlg is assigned inside the wait condition, so it is set once the records dialog is
            // open and its grid holds the one row.
            await UiDriver.Until(() => (dlg = UiDriver.OpenForm<InboundRecordsDialog>()) != null && F<DataGridView>(dlg, "_grid").Rows.Count == 1);
            var grid = F<DataGridView>(dlg!, "_grid");
            // Inbound document numbers start with IN-.
            Assert.StartsWith("IN-", Cell(grid, 0, "单号"));
            Assert.Equal(("R-1", "B1", "仓库1", "100"), (Cell(grid, 0, "器件编码"), Cell(grid, 0, "批次"), Cell(grid, 0, "仓库"), Cell(grid, 0, "数量")));
            dlg!.Close();
        });
        // The batch keeps the number, quantity, location and unit cost typed on the page.
        var b = Assert.Single(ctx.Batches(0));
        Assert.Equal(("B1", 100.0, "A-1", (double?)1.5), (b.BatchNo, b.QuantityOnHand, b.LocationCode, b.UnitCost));
    }

    [Fact]
    public void Inbound_batch_import_adds_the_rows_and_reports_the_skipped_ones()
    {
        using var ctx = Setup(1, "R-1");
        // B1 already holds 10, so an imported B1 row adds to it.
        ctx.Stock(0, 0, "B1", 10);
        var file = TempXlsx();
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("入库");
            // A header and two data rows: a valid B1 row and one with a non-numeric quantity.
            // Counting the header, that second row is row 3 in the sheet, which is how the summary
            // reports it.
            ws.Cell(1, 1).InsertData(new[] { new[] { "内部编码", "批次号", "数量" }, new[] { "R-1", "B1", "5" }, new[] { "R-1", "B2", "abc" } });
            wb.SaveAs(file);
        }
        var page = new InboundPage(ctx.Client, ctx.Session);
        UiDriver.ShowPage(page, async () =>
        {
            await UiDriver.Until(() => F<ComboBox>(page, "_whCombo").SelectedIndex == 0);
            UiDriver.Click(UiDriver.Button(page, "批量导入"));
            await UiDriver.AnswerFileDialog(file);
            Assert.Equal("导入完成：共 2 行，成功 1 行，跳过 1 行。\n跳过原因：\n  - 第 3 行：数量无效", await UiDriver.AnswerMessageBox());
        });
        // 10 seeded plus 5 imported into the same batch gives 15, with no second batch created.
        Assert.Equal(15, Assert.Single(ctx.Batches(0)).QuantityOnHand);
    }

    [Fact]
    public void Phone_scan_shows_a_qr_code_for_a_fresh_session_code()
    {
        // The QR dialog needs no parts or stock.
        using var ctx = Setup(1);
        var page = new InboundPage(ctx.Client, ctx.Session);
        UiDriver.ShowPage(page, async () =>
        {
            UiDriver.Click(UiDriver.Button(page, "手机扫码"));
            var dlg = await UiDriver.Opened<QrScanDialog>();
            var image = UiDriver.All(dlg).OfType<PictureBox>().Single().Image!;
            Assert.True(image.Width >= 200 && image.Width == image.Height, $"{image.Width}x{image.Height}");
            // The code, not the access token, goes into the link.
            var url = UiDriver.All(dlg).OfType<TextBox>().Single().Text;
            // The link carries a numeric _t query value and the hex session code in the fragment.
            Assert.Matches(@"^https://.+/m/inbound\?_t=\d+#c=[0-9a-f]+$", url);
            dlg.Close();
        });
    }

    [Fact]
    public void Outbound_sends_the_part_picked_from_a_filtered_list_and_refuses_more_than_on_hand()
    {
        using var ctx = Setup(1, "R-1", "C-2");
        // C-2 is part index 1; its two batches make 50 on hand, with B1 seeded first.
        ctx.Stock(1, 0, "B1", 30, "A-1");
        ctx.Stock(1, 0, "B2", 20);
        var page = new OutboundPage(ctx.Client);
        UiDriver.ShowPage(page, async () =>
        {
            await UiDriver.Until(() => F<ComboBox>(page, "_whCombo").SelectedIndex == 0);
            // The user types "C-2": the filter leaves one item (C-2 is the second part), which is picked.
            var part = F<ComboBox>(page, "_partCombo");
            part.Text = "C-2";
            // OnTextUpdate is protected; invoking it by reflection runs the page's filter as if
            // the text had been typed.
            typeof(ComboBox).GetMethod("OnTextUpdate", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(part, new object[] { EventArgs.Empty });
            Assert.Single(part.Items);
            // The caret stays at the end of the typed text, so the next key adds to it.
            Assert.Equal(("C-2", 3, 0), (part.Text, part.SelectionStart, part.SelectionLength));
            // Picking refreshes the stock and leaving the box refreshes it again before the first reply: counted once.
            part.SelectedIndex = 0;
            Leave(part);
            var stock = F<Label>(page, "_stockLabel");
            await UiDriver.Until(() => stock.Text.Length > 0);
            // The extra pause lets a second refresh land, so a doubled total such as 100 would
            // show up here.
            await Task.Delay(300);
            Assert.Equal("可用库存：50 个", stock.Text);
            // One batch-combo entry for each of the two batches.
            Assert.Equal(2, F<ComboBox>(page, "_batchCombo").Items.Count);

            // Above the stock: declined, then confirmed and refused by the server. The click leaves
            // the part box, and the refresh that starts is still waiting when the click lands.
            var submit = F<Button>(page, "_submitBtn");
            // 60 exceeds the 50 on hand, so the page asks before sending.
            F<TextBox>(page, "_qtyBox").Text = "60";
            Leave(part);
            UiDriver.Click(submit);
            Assert.Equal("出库数量 60 超过可用库存 50，是否继续？", await UiDriver.AnswerMessageBox("No"));
            var result = F<Label>(page, "_resultLabel");
            // Declining sends nothing, so the result label stays empty.
            Assert.Equal("", result.Text);
            UiDriver.Click(submit);
            await UiDriver.AnswerMessageBox("Yes");
            await UiDriver.Until(() => result.Text.Length > 0);
            // The refusal comes as HTTP 400, which Refit raises as an exception.
            Assert.StartsWith("出库失败：", await UiDriver.AnswerMessageBox());

            // 40 is within stock; the submit button may still be disabled after the refused
            // attempt, so the script waits for it.
            F<TextBox>(page, "_qtyBox").Text = "40";
            await UiDriver.Until(() => submit.Enabled);
            UiDriver.Click(submit);
            await UiDriver.Until(() => result.Text.StartsWith("出库成功"));
            // With no batch named, the 40 takes all 30 of B1 and then 10 of B2's 20, leaving 0 and
            // 10.
            Assert.Equal("出库成功：C-2 × 40个", result.Text);
        });
        // Oldest batch first when none is named.
        Assert.Equal(new[] { ("B1", 0.0), ("B2", 10.0) }, ctx.Batches(1).Select(b => (b.BatchNo, b.QuantityOnHand)));
    }

    [Fact]
    public void Transfer_moves_stock_and_lists_only_transfers_in_its_records()
    {
        // Two warehouses and one part; all 50 start in W1's batch B1.
        using var ctx = Setup(2, "R-1");
        ctx.Stock(0, 0, "B1", 50);
        var ledger = TempXlsx();
        var page = new TransferPage(ctx.Client, ctx.Session);
        UiDriver.ShowPage(page, async () =>
        {
            var src = F<ComboBox>(page, "_srcWhCombo");
            var dst = F<ComboBox>(page, "_dstWhCombo");
            // The destination list fills once the page has loaded both warehouses.
            await UiDriver.Until(() => dst.Items.Count == 2);
            F<ComboBox>(page, "_partCombo").SelectedIndex = 0;
            src.SelectedIndex = 0;
            // Source and destination are set to the same warehouse so the same-warehouse check is
            // hit first.
            dst.SelectedIndex = 0;
            F<TextBox>(page, "_qtyBox").Text = "20";
            await UiDriver.Until(() => F<Label>(page, "_stockLabel").Text == "源仓可用库存：50 个");
            UiDriver.Click(UiDriver.Button(page, "提交调拨"));
            Assert.Equal("源仓库与目标仓库不能相同", await UiDriver.AnswerMessageBox());

            dst.SelectedIndex = 1;
            UiDriver.Click(UiDriver.Button(page, "提交调拨"));
            // The confirmation names the route from W1's name to W2's, and OK confirms it.
            Assert.Contains("仓库1 → 仓库2", await UiDriver.AnswerMessageBox("OK"));
            var result = F<Label>(page, "_resultLabel");
            await UiDriver.Until(() => result.Text.StartsWith("调拨成功"));
            // Print-last is available once a transfer has succeeded.
            Assert.True(F<Button>(page, "_printLastBtn").Enabled);

            // The records tab holds the transfer and not the inbound before it.
            UiDriver.All(page).OfType<TabControl>().Single().SelectedIndex = 1;
            var grid = F<DataGridView>(page, "_recordsGrid");
            await UiDriver.Until(() => grid.Rows.Count == 1);
            var no = Cell(grid, 0, "单号");
            // Transfer document numbers start with TRANSFER-; the number is kept so it can be
            // found in the exported ledger.
            Assert.StartsWith("TRANSFER-", no);
            Assert.Equal(("仓库1", "仓库2", "20"), (Cell(grid, 0, "源仓库"), Cell(grid, 0, "目的仓库"), Cell(grid, 0, "数量")));

            UiDriver.Click(UiDriver.Button(page, "导出流水"));
            await UiDriver.AnswerFileDialog(ledger);
            // The export ends with a box whose text starts with the exported notice, and No
            // declines its question.
            Assert.StartsWith("已导出", await UiDriver.AnswerMessageBox("No"));
            using (var wb = new XLWorkbook(ledger))
                Assert.Contains(wb.Worksheet(1).CellsUsed(), c => c.GetString() == no);

            // A date range starting tomorrow finds nothing.
            var from = F<DateTimePicker>(page, "_recFromPicker");
            from.Value = DateTime.Today.AddDays(1);
            from.Checked = true;
            UiDriver.Click(UiDriver.Button(page, "查询"));
            await UiDriver.Until(() => grid.Rows.Count == 0);
        });
        // 50 less the 20 moved leaves 30 in W1, and W2 now has a B1 batch of 20, so the batch
        // number travels with the stock.
        Assert.Equal(30, Assert.Single(ctx.Batches(0, 0)).QuantityOnHand);
        Assert.Equal(("B1", 20.0), ctx.Batches(0, 1).Select(b => (b.BatchNo, b.QuantityOnHand)).Single());
    }

    [Fact]
    public void Inventory_query_filters_by_part_warehouse_and_location_and_pages()
    {
        using var ctx = Setup(2, "R-1", "C-2");
        // 51 one-unit batches of R-1 in W1 plus one C-2 batch in W2 make 52 rows, which at 50 a
        // page gives two pages, the second holding 2.
        for (int i = 0; i < 51; i++) ctx.Stock(0, 0, $"B{i:00}", 1, "A-1");
        ctx.Stock(1, 1, "X1", 5, "B-2");
        var report = TempXlsx();
        var partReport = TempXlsx();
        var page = new InventoryQueryPage(ctx.Client, ctx.Session);
        UiDriver.ShowPage(page, async () =>
        {
            var grid = F<DataGridView>(page, "_grid");
            // The pager's single label shows the total, the current page and the page count.
            var pager = UiDriver.All(F<Control>(page, "_pager")).OfType<Label>().Single();
            // Clicks query and waits for the pager's total to match, which marks the reload as
            // finished.
            async Task Search(string expected)
            {
                UiDriver.Click(UiDriver.Button(page, "查询"));
                await UiDriver.Until(() => pager.Text.StartsWith(expected));
            }
            await UiDriver.Until(() => pager.Text == "共 52 条 · 第 1 / 2 页" && grid.Rows.Count == 50);
            // _next is a private field of the pager control, so F reads it from there.
            UiDriver.Click(F<Button>(F<Control>(page, "_pager"), "_next"));
            await UiDriver.Until(() => pager.Text == "共 52 条 · 第 2 / 2 页" && grid.Rows.Count == 2);

            // A typed part code filters the query by that part.
            F<ComboBox>(page, "_partCombo").Text = "C-2";
            await Search("共 1 条");
            Assert.Equal(("C-2", "C-2-PN", "仓库2", "X1", "B-2", "5"),
                (Cell(grid, 0, "内部编码"), Cell(grid, 0, "型号"), Cell(grid, 0, "仓库"), Cell(grid, 0, "批次号"), Cell(grid, 0, "库位"), Cell(grid, 0, "在库数量")));
            // A typed part filters the report, and its heading says so.
            UiDriver.Click(UiDriver.Button(page, "导出报表"));
            await UiDriver.AnswerFileDialog(partReport);
            Assert.StartsWith("已导出", await UiDriver.AnswerMessageBox("No"));
            // Setting the text back to the all-parts entry clears the part filter.
            F<ComboBox>(page, "_partCombo").Text = "全部器件";
            // Index 1 is W1, since index 0 is the all-warehouses entry, as the reset below shows;
            // W1 holds the 51 batches.
            F<ComboBox>(page, "_whCombo").SelectedIndex = 1;
            await Search("共 51 条");
            F<ComboBox>(page, "_whCombo").SelectedIndex = 0;
            // Back to all warehouses with location B-2, which only C-2's batch matches.
            F<TextBox>(page, "_locationFilterBox").Text = "B-2";
            await Search("共 1 条");

            // The report takes every page under the part / warehouse filter.
            UiDriver.Click(UiDriver.Button(page, "导出报表"));
            await UiDriver.AnswerFileDialog(report);
            Assert.StartsWith("已导出", await UiDriver.AnswerMessageBox("No"));
        });
        using var wb = new XLWorkbook(report);
        // 52 code cells, 51 for R-1 and one for C-2, although the grid showed only the B-2 row.
        Assert.Equal(52, wb.Worksheet(1).CellsUsed().Count(c => c.GetString() is "R-1" or "C-2"));
        using var partWb = new XLWorkbook(partReport);
        Assert.Contains(partWb.Worksheet(1).CellsUsed(), c => c.GetString() == "器件筛选：C-2");
    }

    [Fact]
    public void Stock_import_adds_or_overwrites_and_export_holds_the_stock()
    {
        using var ctx = Setup(1, "R-1");
        ctx.Stock(0, 0, "B1", 10, "A-1");
        var file = TempXlsx();
        var exported = TempXlsx();
        using (var wb = new XLWorkbook())
        {
            // A header and three rows: R-1's B1 with a blank name and location, a new part NEW-1
            // with its name and location, and a row with only a quantity.
            wb.AddWorksheet("库存").Cell(1, 1).InsertData(new[]
            {
                new[] { "内部编码", "名称", "批次号", "库位", "数量" },
                new[] { "R-1", "", "B1", "", "5" },
                new[] { "NEW-1", "新器件", "B9", "C-3", "7" },
                new[] { "", "", "", "", "3" },
            });
            wb.SaveAs(file);
        }
        var page = new InventoryQueryPage(ctx.Client, ctx.Session);
        UiDriver.ShowPage(page, async () =>
        {
            var grid = F<DataGridView>(page, "_grid");
            async Task<string> Import(bool overwrite, int rowsAfter)
            {
                // Waits until the grid has loaded before choosing the warehouse.
                await UiDriver.Until(() => grid.Rows.Count > 0);
                // Index 1 is W1, the warehouse the import targets.
                F<ComboBox>(page, "_whCombo").SelectedIndex = 1;
                UiDriver.Click(UiDriver.Button(page, "导入库存"));
                await UiDriver.AnswerFileDialog(file);
                var dlg = await UiDriver.Opened<StockImportModeDialog>();
                // The last radio button is overwrite; leaving it unchecked keeps add, and Mode
                // reports the choice as text.
                UiDriver.All(dlg).OfType<RadioButton>().Last().Checked = overwrite;
                Assert.Equal(overwrite ? "overwrite" : "add", dlg.Mode);
                dlg.AcceptButton.PerformClick();
                var text = await UiDriver.AnswerMessageBox();
                // The page reloads its options and the grid after an import.
                await UiDriver.Until(() => grid.Rows.Count == rowsAfter && F<ComboBox>(page, "_whCombo").SelectedIndex == 0);
                return text;
            }
            // In add mode B1 goes from 10 to 10 + 5 = 15 and NEW-1 is created with 7. The row with
            // no code is row 4 counting the header.
            Assert.Equal("导入完成（入库累加）：共 3 行，成功 2 行，跳过 1 行，新建器件 1 个。\n跳过原因：\n  - 第 4 行：内部编码为空",
                await Import(false, 2));
            Assert.Equal(15, Assert.Single(await ctx.BatchesAsync(0)).QuantityOnHand);
            // Overwrite sets B1 to 5 instead of adding; NEW-1 already exists, so no part is
            // created.
            Assert.StartsWith("导入完成（覆盖设置）：共 3 行，成功 2 行，跳过 1 行，新建器件 0 个。", await Import(true, 2));

            UiDriver.Click(UiDriver.Button(page, "导出库存"));
            await UiDriver.AnswerFileDialog(exported);
            Assert.StartsWith("已导出", await UiDriver.AnswerMessageBox());
        });
        // After the overwrite, R-1's single batch holds 5.
        Assert.Equal(5, Assert.Single(ctx.Batches(0)).QuantityOnHand);
        using var book = new XLWorkbook(exported);
        // After the header, columns 1, 5, 6 and 7 of the export are read as code, batch, location
        // and quantity.
        var rows = book.Worksheet(1).RowsUsed().Skip(1).Select(r => $"{r.Cell(1).GetString()} {r.Cell(5).GetString()} {r.Cell(6).GetString()} {r.Cell(7).GetString()}");
        Assert.Equal(new[] { "R-1 B1 A-1 5", "NEW-1 B9 C-3 7" }, rows);
    }

    [Fact]
    public void Stock_import_and_export_buttons_hide_without_the_permission()
    {
        // The owner's org gets one warehouse; the second account joins it with the warehouse role.
        using var owner = Setup(1);
        using var sp = TestClient.Build();
        var email = TestClient.NewEmail();
        TestClient.RegisterAndSignInAsync(sp, email).GetAwaiter().GetResult();
        Ok(owner.Api.AddMemberAsync(new AddMemberRequest(email, "warehouse")));
        var session = sp.GetRequiredService<UserSession>();
        // The member's session is pointed at the owner's org by hand, with role and org name, and
        // not through the server.
        session.SetCurrentOrg(owner.Session.CurrentOrgId!.Value, "warehouse", owner.Session.CurrentOrgName);
        var page = new InventoryQueryPage(sp.GetRequiredService<ApiClient>(), session);
        UiDriver.ShowPage(page, async () =>
        {
            // Stock import and export hide for this role, while document export stays visible.
            await UiDriver.Until(() => !F<Button>(page, "_importStockBtn").Visible && !F<Button>(page, "_exportStockBtn").Visible);
            Assert.True(F<Button>(page, "_exportDocBtn").Visible);
        });
    }

    [Fact]
    public void Locations_summary_totals_each_location_for_all_or_one_warehouse()
    {
        using var ctx = Setup(2, "R-1", "C-2");
        // Location A-1 in W1 holds 10 of R-1 and 5 of C-2, which is two batches, two kinds and 15
        // in total; B-1 in W2 holds 7.5 of R-1.
        ctx.Stock(0, 0, "B1", 10, "A-1");
        ctx.Stock(1, 0, "B2", 5, "A-1");
        ctx.Stock(0, 1, "B3", 7.5, "B-1");
        var page = new LocationsSummaryPage(ctx.Client, ctx.Session);
        UiDriver.ShowPage(page, async () =>
        {
            var grid = F<DataGridView>(page, "_grid");
            // Formats a grid row as location, batch count, part-kind count and total quantity.
            string Row(int i) => $"{Cell(grid, i, "库位编码")} {Cell(grid, i, "批次数")} {Cell(grid, i, "器件种类数")} {Cell(grid, i, "在库总数量")}";
            await UiDriver.Until(() => grid.Rows.Count == 2);
            Assert.Equal(new[] { "A-1 2 2 15", "B-1 1 1 7.5" }, new[] { Row(0), Row(1) });
            // Index 2 is W2, so only B-1 remains.
            F<ComboBox>(page, "_whCombo").SelectedIndex = 2;
            await UiDriver.Until(() => grid.Rows.Count == 1);
            Assert.Equal("B-1 1 1 7.5", Row(0));
        });
    }
}
