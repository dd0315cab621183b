/*
 * Moves a part's stock from one warehouse to another, and a second tab lists past transfers. On
 * load, parts and warehouses are fetched and added to the combo boxes in list order, so a
 * warehouse combo's SelectedIndex also indexes _whs. Changing the part or the source warehouse
 * re-queries that warehouse's batches. Submitting validates the form, asks for confirmation, posts
 * a TransferRequest and refreshes stock. The records tab loads the first time it is selected,
 * pages TRANSFER transactions, and turns a single record or the whole filtered ledger into
 * TableDocument previews or exports.
 */
using BOMInventoryClient.Documents;
using BOMInventoryClient.Services;
using BOMInventoryClient.Session;
using BOMInventoryClient.Ui;

namespace BOMInventoryClient.Pages;

/// <summary>
/// 调拨：物料在仓库之间转移。
/// </summary>
public sealed class TransferPage : UserControl
{
    /// <summary>
    /// Every server call on the page goes through _api.Api; _session is only passed to
    /// DocumentActions.Create when a printable document is built.
    /// </summary>
    private readonly ApiClient _api;
    private readonly UserSession _session;

    /// <summary>
    /// _parts and _whs are replaced wholesale by LoadOptionsAsync, and their order matches the
    /// items added to the part and warehouse combos, which is what lets a combo index double as a
    /// list index.
    /// </summary>
    private List<PartDto> _parts = new();
    private List<WarehouseDto> _whs = new();
    /// <summary>
    /// One entry per source-warehouse batch with positive stock, added in the same loop that adds
    /// _batchCombo items, so _srcBatches[i] describes _batchCombo.Items[i]; a null BatchNo is shown
    /// as (无批次).
    /// </summary>
    private readonly List<(string? BatchNo, double Qty)> _srcBatches = new();

    private readonly ComboBox _partCombo;
    private readonly ComboBox _srcWhCombo;
    private readonly ComboBox _dstWhCombo;
    private readonly ComboBox _batchCombo;
    private readonly TextBox _qtyBox;
    private readonly TextBox _remarkBox;
    private readonly PrimaryButton _submitBtn;
    private readonly SecondaryButton _printLastBtn;
    private readonly Label _resultLabel;
    private readonly Label _stockLabel;
    /// <summary>
    /// Response of the most recent successful submit; it enables the print button and supplies the
    /// transaction number that OnPrintLast searches for.
    /// </summary>
    private TransferCreatedResponse? _lastTransfer;
    /// <summary>
    /// Sum of the positive batch quantities found by the last completed RefreshStockAsync, reset to
    /// 0 at the start of every refresh.
    /// </summary>
    private double _availableQty;
    /// <summary>
    /// Bumped by every RefreshStockAsync call so that a response arriving after a newer call has
    /// started can be recognised and dropped.
    /// </summary>
    private int _stockVersion;

    public TransferPage(ApiClient api, UserSession session)
    {
        _api = api;
        _session = session;

        Dock = DockStyle.Fill;
        BackColor = UiTheme.BgApp;

        // Outer grid: a 36px header row, a 12px spacer row (filled with an empty Panel below), and
        // a row that takes all remaining height for the tabs.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(24, 20, 24, 16),
            ColumnCount = 1,
            RowCount = 3,
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 12));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        // Header
        var headerPanel = new Panel { Dock = DockStyle.Fill };
        var lblTitle = new Label
        {
            Text = "库存调拨",
            Font = UiTheme.FontHeading,
            ForeColor = UiTheme.TextPrimary,
            Dock = DockStyle.Left,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoSize = false,
            Width = 200,
        };
        var lblHint = new Label
        {
            Text = "器件在仓库之间转移，库存总量不变",
            Font = UiTheme.FontBody,
            ForeColor = UiTheme.TextSecondary,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
        };
        // The Fill label is added before the Left-docked title because WinForms docks later-added
        // controls first. The title therefore claims its 200px and the hint fills the rest;
        // reversing the order would let the hint cover the title.
        headerPanel.Controls.Add(lblHint);
        headerPanel.Controls.Add(lblTitle);
        layout.Controls.Add(headerPanel, 0, 0);
        layout.Controls.Add(new Panel(), 0, 1);

        // 页签：「调拨操作」「调拨记录」
        var tabs = new TabControl { Dock = DockStyle.Fill };
        var pageOp = new TabPage("调拨操作") { BackColor = UiTheme.BgApp };
        var card = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.BgCard };
        // Draws a 1px rounded border, with the rectangle shrunk by one pixel in width and height
        // so the right and bottom edges fall inside the client area.
        card.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var path = UiTheme.RoundRect(new Rectangle(0, 0, card.Width - 1, card.Height - 1), 8);
            using var borderPen = new Pen(UiTheme.Border, 1);
            g.DrawPath(borderPen, path);
        };

        // Ten rows: rows 0–5 hold the six labelled inputs, row 6 the stock line, row 7 the two
        // buttons, row 8 the result line, and row 9 absorbs the leftover height. Column 0 (30%)
        // carries captions and column 1 (70%) the controls.
        var form = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(40, 32, 40, 24),
            ColumnCount = 2,
            RowCount = 10,
        };
        for (int i = 0; i < 7; i++) form.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        form.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70));

        // Field 1: 器件（可输入编码/名称搜索）
        _partCombo = AddComboField(form, 0, "器件（可输入筛选）", editable: true);

        // Field 2: 源仓库
        _srcWhCombo = AddComboField(form, 1, "源仓库（必选）");

        // Field 3: 目标仓库
        _dstWhCombo = AddComboField(form, 2, "目标仓库（必选）");

        // Field 4: 批次（调拨可指定批次，留空则按先进先出）
        _batchCombo = AddComboField(form, 3, "批次号（可留空，按先进先出）");
        // Switched to DropDown after creation so a batch number not in the list can be typed;
        // OnSubmit handles both a picked item and typed text.
        _batchCombo.DropDownStyle = ComboBoxStyle.DropDown;

        // Field 5: 数量
        _qtyBox = AddTextField(form, 4, "调拨数量（必填）", "正数，例如 50");

        // Field 6: 备注
        _remarkBox = AddTextField(form, 5, "备注", "可选，例如 调拨至线边仓");

        // Stock info
        _stockLabel = new Label
        {
            Text = "", Font = UiTheme.FontSmall, ForeColor = UiTheme.Success,
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(0, 4, 0, 0),
        };
        form.Controls.Add(_stockLabel, 0, 6);
        form.SetColumnSpan(_stockLabel, 2);

        // Submit button
        _submitBtn = new PrimaryButton
        {
            Text = "提交调拨",
            Icon = AppIcon.Swap,
            Dock = DockStyle.Fill,
            Height = 36,
        };
        form.Controls.Add(_submitBtn, 0, 7);

        // Starts disabled and is enabled only once a submit returns data into _lastTransfer.
        _printLastBtn = new SecondaryButton
        {
            Text = "打印本单",
            Icon = AppIcon.Document,
            Dock = DockStyle.Fill,
            Height = 36,
            Enabled = false,
        };
        _printLastBtn.Click += OnPrintLast;
        form.Controls.Add(_printLastBtn, 1, 7);

        // Result label
        _resultLabel = new Label
        {
            Text = "", Font = UiTheme.FontBody, ForeColor = UiTheme.Success,
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(0, 8, 0, 0),
        };
        form.Controls.Add(_resultLabel, 0, 8);
        form.SetColumnSpan(_resultLabel, 2);

        card.Controls.Add(form);
        pageOp.Controls.Add(card);

        // 调拨记录页签（type=TRANSFER）
        var recTab = BuildRecordsTab();
        tabs.TabPages.Add(pageOp);
        tabs.TabPages.Add(recTab);
        // Records load the first time their tab is selected. The flag is set before the call so
        // later tab switches do not reload; after that, reloads come from the toolbar, the pager,
        // or a successful submit.
        tabs.Selected += (_, e) =>
        {
            if (ReferenceEquals(e.TabPage, recTab) && !_recLoadedOnce)
            {
                _recLoadedOnce = true;
                _ = LoadRecordsAsync();
            }
        };

        layout.Controls.Add(tabs, 0, 2);
        Controls.Add(layout);

        // Event wiring
        _submitBtn.Click += OnSubmit;
        // The part combo is editable, so Leave also covers text typed without picking an item. The
        // destination combo is not wired because stock is read only from the source warehouse. The
        // returned Task is discarded, and the server call inside RefreshStockAsync has its own
        // catch.
        _partCombo.SelectedIndexChanged += (_, _) => RefreshStockAsync();
        _partCombo.Leave += (_, _) => RefreshStockAsync();
        _srcWhCombo.SelectedIndexChanged += (_, _) => RefreshStockAsync();

        // Options are fetched when the control loads rather than in the constructor, which cannot
        // await.
        Load += async (_, _) => await LoadOptionsAsync();
    }

    /// <summary>筛选框内容 → 器件索引（支持输入编码或名称，匹配第一个）</summary>
    private int FindPartIndex(string? text)
    {
        // Resolves combo text to a _parts index in two passes. The first pass looks for an exact,
        // case-insensitive match on the full display string or on the internal code; the second
        // takes the first part whose code or description contains the text. Example: with parts
        // R10 and R100 in that order, "r100" hits R100 in the first pass, while "R1" falls through
        // and returns R10. Blank text returns -1.
        if (string.IsNullOrWhiteSpace(text)) return -1;
        var kw = text.Trim();
        for (int i = 0; i < _parts.Count; i++)
        {
            var p = _parts[i];
            if (string.Equals($"{p.InternalCode} · {p.Description}", kw, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(p.InternalCode, kw, StringComparison.OrdinalIgnoreCase))
                return i;
        }
        // Reached only when nothing matched exactly; null codes or descriptions are treated as
        // empty so Contains never receives null.
        for (int i = 0; i < _parts.Count; i++)
        {
            var p = _parts[i];
            if ((p.InternalCode ?? "").Contains(kw, StringComparison.OrdinalIgnoreCase)
                || (p.Description ?? "").Contains(kw, StringComparison.OrdinalIgnoreCase))
                return i;
        }
        return -1;
    }

    private async Task LoadOptionsAsync()
    {
        // Loads at most 200 parts (page 1, size 200) and the warehouses ListWarehousesAsync
        // returns, then rebuilds the combos. A response with a nonzero Code or null Data keeps the
        // previous list and shows no message; only an exception produces a dialog. The cursor is
        // restored in finally on every path.
        Cursor = Cursors.WaitCursor;
        try
        {
            var partsResp = await _api.Api.ListPartsAsync(null, null, null, 1, 200);
            if (partsResp.Code == 0 && partsResp.Data != null)
                _parts = partsResp.Data.Items.ToList();

            var whResp = await _api.Api.ListWarehousesAsync(null);
            if (whResp.Code == 0 && whResp.Data != null)
                _whs = whResp.Data.ToList();

            // Items use the same "code · description" format that FindPartIndex compares exactly,
            // so a picked item resolves in the first pass (to the earlier part if two display
            // strings coincide).
            _partCombo.Items.Clear();
            foreach (var part in _parts)
                _partCombo.Items.Add($"{part.InternalCode} · {part.Description}");
            // 输入编码/名称关键字即可筛选；源/目标仓库下拉框只保留选择
            new ComboFilterHelper(_partCombo, () => _parts.Select(p => $"{p.InternalCode} · {p.Description}").ToList());

            // Both warehouse combos are filled from _whs in the same order, which OnSubmit relies
            // on when it compares their SelectedIndex values to reject identical warehouses.
            _srcWhCombo.Items.Clear();
            _dstWhCombo.Items.Clear();
            foreach (var wh in _whs)
            {
                _srcWhCombo.Items.Add($"{wh.Code} · {wh.Name}");
                _dstWhCombo.Items.Add($"{wh.Code} · {wh.Name}");
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"加载选项失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    private async Task RefreshStockAsync()
    {
        // The incremented version is captured before any await. Everything shown for the previous
        // selection is cleared before the early returns, so an incomplete selection leaves empty
        // stock and batch lists rather than stale ones.
        var version = ++_stockVersion;
        _stockLabel.Text = "";
        _batchCombo.Items.Clear();
        _batchCombo.Text = "";
        _srcBatches.Clear();
        _availableQty = 0;

        // Both a selected source warehouse and a resolvable part are required; otherwise the
        // cleared state stands.
        if (_srcWhCombo.SelectedIndex < 0) return;
        var partIdx = FindPartIndex(_partCombo.Text);
        if (partIdx < 0) return;

        var partId = _parts[partIdx].Id;
        var whId = _whs[_srcWhCombo.SelectedIndex].Id;
        try
        {
            // 仅查源仓库该器件的库存批次
            var resp = await _api.Api.ListBatchesAsync(partId, whId, null, 1, 200);
            // If another refresh started while this request was pending, _stockVersion is newer
            // and this response is discarded. Example: calls 3 and 4 overlap; when the reply to
            // call 3 arrives, _stockVersion is 4, so only call 4 fills the lists.
            if (version != _stockVersion) return;
            if (resp.Code == 0)
            {
                // Data is read as a raw JsonElement: an "items" array whose entries carry
                // quantity_on_hand (a number) and batch_no (a string). Any other shape leaves the
                // cleared state and no stock message.
                if (resp.Data is System.Text.Json.JsonElement el && el.TryGetProperty("items", out var itemsEl))
                {
                    if (itemsEl.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        foreach (var item in itemsEl.EnumerateArray())
                        {
                            // A missing or non-numeric quantity counts as 0 and, like zero or
                            // negative stock, skips the batch entirely, which keeps _srcBatches
                            // and _batchCombo aligned. Example: batches A=30, B=0 and an unnamed
                            // one with 5 give two entries, "A (库存: 30)" and "(无批次) (库存: 5)", and a
                            // total of 35.
                            double qty = item.TryGetProperty("quantity_on_hand", out var qEl) && qEl.ValueKind == System.Text.Json.JsonValueKind.Number
                                ? qEl.GetDouble() : 0;
                            if (qty <= 0) continue;
                            string? batchNo = item.TryGetProperty("batch_no", out var bEl) && bEl.ValueKind == System.Text.Json.JsonValueKind.String
                                ? bEl.GetString() : null;
                            _srcBatches.Add((batchNo, qty));
                            _availableQty += qty;
                            _batchCombo.Items.Add($"{batchNo ?? "(无批次)"} (库存: {qty:0.##})");
                        }
                        // Green text with the total and the part's unit when something is
                        // available. Warning colour when the array was present but empty, or every
                        // batch in it was skipped.
                        _stockLabel.ForeColor = _availableQty > 0 ? UiTheme.Success : UiTheme.Warning;
                        _stockLabel.Text = _availableQty > 0
                            ? $"源仓可用库存：{_availableQty:0.##} {_parts[partIdx].Unit}"
                            : "该器件在源仓库无可用库存";
                    }
                }
            }
        }
        catch { }
    }

    private async void OnSubmit(object? sender, EventArgs e)
    {
        // The part is resolved from the combo text rather than SelectedIndex because the combo is
        // editable. The quantity must parse as a positive double, and double.TryParse here uses
        // the current culture's number format.
        var partIdx = FindPartIndex(_partCombo.Text);
        if (partIdx < 0 || _srcWhCombo.SelectedIndex < 0 || _dstWhCombo.SelectedIndex < 0
            || !double.TryParse(_qtyBox.Text, out var qty)
            || qty <= 0)
        {
            MessageBox.Show("请选择器件、源仓库、目标仓库，并填写正确的调拨数量（器件可直接输入编码筛选）", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Equal indexes mean the same _whs entry, since both combos were filled from _whs in
        // order.
        if (_srcWhCombo.SelectedIndex == _dstWhCombo.SelectedIndex)
        {
            MessageBox.Show("源仓库与目标仓库不能相同", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var part = _parts[partIdx];
        var srcWh = _whs[_srcWhCombo.SelectedIndex];
        var dstWh = _whs[_dstWhCombo.SelectedIndex];
        string? batchNo = null;
        // A picked item maps straight to _srcBatches through its index. Otherwise typed text is
        // used: an item label such as "B001 (库存: 30)" is cut at " (库存:" to "B001", and "(无批次)"
        // becomes null. Empty text leaves null, which the confirmation shows as automatic
        // first-in-first-out.
        if (_batchCombo.SelectedIndex >= 0 && _batchCombo.SelectedIndex < _srcBatches.Count)
            batchNo = _srcBatches[_batchCombo.SelectedIndex].BatchNo;
        else
        {
            var typed = _batchCombo.Text?.Trim();
            if (!string.IsNullOrEmpty(typed))
            {
                var sep = typed.IndexOf(" (库存:", StringComparison.Ordinal);
                batchNo = sep > 0 ? typed[..sep] : typed;
                if (batchNo == "(无批次)") batchNo = null;
            }
        }

        var confirmMsg = $"确认调拨以下物料？\n\n" +
            $"器件：{part.InternalCode} · {part.Description}\n" +
            $"{srcWh.Name} → {dstWh.Name}\n" +
            $"数量：{qty:0.##} {part.Unit}\n" +
            $"批次：{batchNo ?? "自动（先进先出）"}";

        // Nothing is sent unless OK is pressed on the summary dialog.
        if (MessageBox.Show(confirmMsg, "确认调拨", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            return;

        var remark = string.IsNullOrWhiteSpace(_remarkBox.Text) ? null : _remarkBox.Text.Trim();

        try
        {
            // Disabling the button blocks a second submit while the request runs. The finally
            // block re-enables it and restores its caption on every path, including the early
            // return after a server error.
            _submitBtn.Enabled = false;
            _submitBtn.Text = "提交中...";

            var req = new TransferRequest(
                PartId: part.Id,
                FromWarehouseId: srcWh.Id,
                ToWarehouseId: dstWh.Id,
                BatchNo: batchNo,
                Quantity: qty,
                Remark: remark);

            var resp = await _api.Api.TransferAsync(req);
            // A nonzero Code is a business failure. The message goes to both the result label and
            // a dialog, and the inputs are left as they were so they can be corrected.
            if (resp.Code != 0)
            {
                _resultLabel.ForeColor = UiTheme.Danger;
                _resultLabel.Text = $"调拨失败：{resp.Msg}";
                MessageBox.Show(resp.Msg, "调拨失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            _resultLabel.ForeColor = UiTheme.Success;
            _resultLabel.Text = $"调拨成功：{part.InternalCode} × {qty:0.##}{part.Unit}，" +
                $"{srcWh.Name} → {dstWh.Name}（单号 {resp.Data?.TransactionNo}）";
            // Data may be null even when Code is 0; the print button then stays disabled.
            _lastTransfer = resp.Data;
            _printLastBtn.Enabled = _lastTransfer != null;

            // Reset form
            _batchCombo.Text = "";
            _qtyBox.Text = "";
            _remarkBox.Text = "";

            await RefreshStockAsync();

            // 如记录页签已加载过，刷新（让新单据立刻出现在流水里）
            if (_recLoadedOnce) _ = LoadRecordsAsync();
        }
        catch (Exception ex)
        {
            _resultLabel.ForeColor = UiTheme.Danger;
            _resultLabel.Text = $"调拨异常：{ex.Message}";
            MessageBox.Show($"调拨失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _submitBtn.Enabled = true;
            _submitBtn.Text = "提交调拨";
        }
    }

    #region 调拨记录

    /// <summary>
    /// Page size of the records grid; printing and export fetch 200 records per request instead.
    /// </summary>
    private const int RecPageSize = 50;
    /// <summary>
    /// These start as null! and are assigned in BuildRecordsTab, which the constructor calls before
    /// any event can use them. Field initializers such as _recPage = 1 run before the constructor
    /// body, so they are already set by then.
    /// </summary>
    private DataGridView _recordsGrid = null!;
    private TextBox _recKeywordBox = null!;
    private DateTimePicker _recFromPicker = null!;
    private DateTimePicker _recToPicker = null!;
    private PagerBar _recPager = null!;
    /// <summary>
    /// _recPage is 1-based and sent unchanged to ListTransactionsAsync; _recTotal is the
    /// server-reported count handed to the pager.
    /// </summary>
    private int _recPage = 1;
    private int _recTotal;
    private bool _recLoadedOnce;
    /// <summary>
    /// Holds only the rows of the current page; SelectedRecord looks records up here by ID.
    /// </summary>
    private List<InventoryTransactionDto> _recItems = new();

    /// <summary>
    /// 调拨记录页签：按关键字 / 日期范围查询 TRANSFER 流水，双击行或「打印调拨单」弹出指定单据预览。
    /// </summary>
    private TabPage BuildRecordsTab()
    {
        // Three rows: a 44px toolbar, the grid filling the middle, and a 40px pager.
        var page = new TabPage("调拨记录") { BackColor = UiTheme.BgApp };

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(16, 12, 16, 12),
            ColumnCount = 1,
            RowCount = 3,
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));

        var toolbar = new Panel { Dock = DockStyle.Fill };
        // Left-hand controls are placed at a running x offset. Each step is the previous control's
        // width plus a gap: keyword box 170+8, date pickers 142+8, buttons 80+12.
        int x = 0;
        _recKeywordBox = new TextBox { Font = UiTheme.FontInput, BorderStyle = BorderStyle.FixedSingle, Width = 170, Height = 30, PlaceholderText = "单号 / 器件关键字", Location = new Point(x, 5) };
        toolbar.Controls.Add(_recKeywordBox);
        x += 178;
        toolbar.Controls.Add(new Label { Text = "从", Font = UiTheme.FontSmall, ForeColor = UiTheme.TextSecondary, Location = new Point(x, 9), AutoSize = true });
        x += 20;
        _recFromPicker = MakeDatePicker(x, toolbar);
        x += 150;
        toolbar.Controls.Add(new Label { Text = "至", Font = UiTheme.FontSmall, ForeColor = UiTheme.TextSecondary, Location = new Point(x, 9), AutoSize = true });
        x += 20;
        _recToPicker = MakeDatePicker(x, toolbar);
        x += 150;
        var btnSearch = new SecondaryButton { Text = "查询", Icon = AppIcon.Search, Width = 80, Height = 30, Location = new Point(x + 6, 5) };
        toolbar.Controls.Add(btnSearch);
        x += 92;
        var btnRefresh = new SecondaryButton { Text = "刷新", Icon = AppIcon.Refresh, Width = 80, Height = 30, Location = new Point(x + 6, 5) };
        toolbar.Controls.Add(btnRefresh);
        var printOneBtn = new SecondaryButton { Text = "打印调拨单", Icon = AppIcon.Document, Width = 108, Height = 30, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        var exportBtn = new SecondaryButton { Text = "导出流水", Icon = AppIcon.Download, Width = 100, Height = 30, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        var printBtn = new SecondaryButton { Text = "打印流水", Icon = AppIcon.Document, Width = 100, Height = 30, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        toolbar.Controls.Add(exportBtn);
        toolbar.Controls.Add(printBtn);
        toolbar.Controls.Add(printOneBtn);
        // The right-hand buttons are repositioned on every resize: export sits flush right, print
        // 8px to its left, and the single-document button 8px further left.
        toolbar.Resize += (_, _) =>
        {
            exportBtn.Location = new Point(toolbar.Width - exportBtn.Width, 5);
            printBtn.Location = new Point(toolbar.Width - exportBtn.Width - printBtn.Width - 8, 5);
            printOneBtn.Location = new Point(toolbar.Width - exportBtn.Width - printBtn.Width - printOneBtn.Width - 16, 5);
        };
        layout.Controls.Add(toolbar, 0, 0);

        var gridCard = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.BgCard };
        var gridLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 1 };
        _recordsGrid = new DataGridView { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None };
        UiTheme.StyleDataGridView(_recordsGrid);
        GridHelper.EnableSequenceAndSorting(_recordsGrid, "ID");
        GridColumnsPersistence.Attach(_recordsGrid, "transfer");
        gridLayout.Controls.Add(_recordsGrid, 0, 0);
        gridCard.Controls.Add(gridLayout);
        layout.Controls.Add(gridCard, 0, 1);

        _recPager = new PagerBar { Dock = DockStyle.Fill };
        layout.Controls.Add(_recPager, 0, 2);
        page.Controls.Add(layout);

        // 事件绑定
        btnSearch.Click += (_, _) => { _recPage = 1; _ = LoadRecordsAsync(); };
        btnRefresh.Click += (_, _) => { _recPage = 1; _ = LoadRecordsAsync(); };
        _recKeywordBox.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { _recPage = 1; _ = LoadRecordsAsync(); } };
        _recPager.PrevClicked += () => { _recPage = _recPager.Page; _ = LoadRecordsAsync(); };
        _recPager.NextClicked += () => { _recPage = _recPager.Page; _ = LoadRecordsAsync(); };
        // The Task from OnPrintLedgerAsync is discarded; it reports its errors through dialogs.
        printBtn.Click += (_, _) => OnPrintLedgerAsync(export: false);
        exportBtn.Click += (_, _) => OnPrintLedgerAsync(export: true);
        printOneBtn.Click += (_, _) => PrintSelectedTransfer();
        // Header double clicks give RowIndex -1 and are ignored; a double click on a data row
        // prints the current row's record.
        _recordsGrid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) PrintSelectedTransfer(); };

        return page;
    }

    private static DateTimePicker MakeDatePicker(int x, Control parent)
    {
        // Date filters start unchecked, and an unchecked picker means no bound both in
        // RecordDateRange and in the ledger header.
        var p = new DateTimePicker
        {
            Format = DateTimePickerFormat.Short,
            ShowCheckBox = true,
            Checked = false,
            Width = 142,
            Height = 30,
            Location = new Point(x, 4),
        };
        parent.Controls.Add(p);
        return p;
    }

    private (string? From, string? To) RecordDateRange()
    {
        // Each bound is the picked calendar day as yyyy-MM-dd, or null when its checkbox is
        // cleared; the time of day is dropped.
        string? from = _recFromPicker.Checked ? _recFromPicker.Value.Date.ToString("yyyy-MM-dd") : null;
        string? to = _recToPicker.Checked ? _recToPicker.Value.Date.ToString("yyyy-MM-dd") : null;
        return (from, to);
    }

    private async Task LoadRecordsAsync()
    {
        // Reads the current filters and _recPage, requests one page of TRANSFER transactions and
        // renders it. A failed response clears the list and total, so the grid and pager show an
        // empty page; an exception shows a friendly message and leaves the previous rows in place.
        Cursor = Cursors.WaitCursor;
        try
        {
            string? keyword = string.IsNullOrWhiteSpace(_recKeywordBox.Text) ? null : _recKeywordBox.Text.Trim();
            var (from, to) = RecordDateRange();
            var resp = await _api.Api.ListTransactionsAsync("TRANSFER", from, to, keyword, _recPage, RecPageSize);
            if (resp.Code != 0 || resp.Data == null)
            {
                MessageBox.Show(resp.Msg, "加载失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                _recItems = new();
                _recTotal = 0;
            }
            else
            {
                _recItems = resp.Data.Items.ToList();
                _recTotal = resp.Data.Total;
            }
            RenderRecordsGrid();
            _recPager.UpdateState(_recPage, RecPageSize, _recTotal);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"加载失败：{ApiErrors.Friendly(ex)}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    private void RenderRecordsGrid()
    {
        // With no rows the columns are removed so no stale headers remain.
        if (_recItems.Count == 0)
        {
            _recordsGrid.Columns.Clear();
            return;
        }
        // The anonymous type's property names become the column names, and the width settings
        // below and the "ID" lookup in SelectedRecord depend on those strings. Renaming a property
        // means updating them too.
        var rows = _recItems.Select(t => new
        {
            ID = t.Id,
            时间 = t.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
            单号 = t.TransactionNo,
            器件编码 = t.PartCode ?? "",
            名称 = PartDisplayName(t),
            批次 = t.BatchNo ?? "",
            源仓库 = t.FromWarehouseName ?? "",
            目的仓库 = t.ToWarehouseName ?? "",
            数量 = t.Quantity,
            经办人 = t.OperatorName ?? "",
            备注 = t.Remark ?? "",
        }).ToList();
        GridHelper.BindSortable(_recordsGrid, rows);

        // The Contains guards keep the lambda from dereferencing an absent column. It fixes the
        // time and number columns at 150px and lets the name column take the spare width.
        GridColumnsPersistence.Apply(_recordsGrid, "transfer", () =>
        {
            if (_recordsGrid.Columns.Contains("时间")) _recordsGrid.Columns["时间"]!.Width = 150;
            if (_recordsGrid.Columns.Contains("单号")) _recordsGrid.Columns["单号"]!.Width = 150;
            if (_recordsGrid.Columns.Contains("名称")) _recordsGrid.Columns["名称"]!.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        });

        // Quantity alignment is set outside the callback, on every render that has rows.
        if (_recordsGrid.Columns.Contains("数量"))
            _recordsGrid.Columns["数量"]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
    }

    /// <summary>当前高亮行对应的流水记录（双击 / 「打印调拨单」按钮共用）。</summary>
    private InventoryTransactionDto? SelectedRecord
    {
        get
        {
            // Resolves by the row's ID value rather than its position, so the lookup holds
            // whatever order the rows are shown in. Returns null when no row is current or the ID
            // is not on the loaded page.
            var row = _recordsGrid.CurrentRow;
            if (row == null) return null;
            long id = GridHelper.GetRowValue<long>(_recordsGrid, row.Index, "ID");
            return _recItems.FirstOrDefault(t => t.Id == id);
        }
    }

    /// <summary>弹出当前选中调拨记录的打印预览。</summary>
    private void PrintSelectedTransfer()
    {
        // Shared by the double click and the toolbar button; shows a hint instead of a preview
        // when no record is current.
        var t = SelectedRecord;
        if (t == null)
        {
            MessageBox.Show("请先选中一条调拨记录", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        DocumentActions.ShowPreview(this, BuildTransferDocument(t));
    }

    private static string PartDisplayName(InventoryTransactionDto t)
    {
        // Falls back to the part code, and then to "-", when the name is blank.
        return string.IsNullOrWhiteSpace(t.PartName) ? (t.PartCode ?? "-") : t.PartName!;
    }

    /// <summary>调拨单据：表头（单号/时间/经办人/源仓/目的仓/批次）+ 明细（器件/规格/批次/调拨数量/单位/备注）。</summary>
    private TableDocument BuildTransferDocument(InventoryTransactionDto t)
    {
        // Time and operator are inserted at positions 0 and 1, ahead of any entries
        // DocumentActions.Create placed in Meta; warehouses and batch are appended after them.
        var doc = DocumentActions.Create("库存调拨单", _session);
        doc.DocNo = t.TransactionNo;
        doc.Meta.Insert(0, new DocMeta("调拨时间", t.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")));
        doc.Meta.Insert(1, new DocMeta("经办人", t.OperatorName ?? "-"));
        doc.Meta.Add(new DocMeta("源仓库", t.FromWarehouseName ?? "-"));
        doc.Meta.Add(new DocMeta("目的仓库", t.ToWarehouseName ?? "-"));
        doc.Meta.Add(new DocMeta("批次号", t.BatchNo ?? "-"));

        doc.AddColumn("器件编码", 20, 1.2);
        doc.AddColumn("器件名称", 26, 1.8);
        doc.AddColumn("规格", 18, 1.0);
        doc.AddColumn("批次号", 16, 1.0);
        doc.AddColumn("调拨数量", 12, 0.8, DocAlign.Right);
        doc.AddColumn("单位", 8, 0.4, DocAlign.Center);
        doc.AddColumn("备注", 20, 1.2);

        // Whole quantities print without decimals, others with up to two: 50.0 gives "50" and 7.5
        // gives "7.5". The single detail row and the summary row show the same value.
        string qty = t.Quantity == Math.Floor(t.Quantity) ? ((long)t.Quantity).ToString() : t.Quantity.ToString("0.##");
        doc.AddRow(new[]
        {
            t.PartCode ?? "",
            PartDisplayName(t),
            t.PartSpec ?? "",
            t.BatchNo ?? "",
            qty,
            t.PartUnit ?? "",
            t.Remark ?? "",
        });
        doc.AddSummaryRow(new[] { "合计", "", "", "", qty, t.PartUnit ?? "", "" });
        return doc;
    }

    /// <summary>「打印本单」：按单号查回刚提交的调拨记录并弹出打印预览。</summary>
    private async void OnPrintLast(object? sender, EventArgs e)
    {
        // _lastTransfer is copied to a local first, so a submit finishing during the await cannot
        // change which transfer is printed. The transaction number is sent as the search keyword,
        // and results are then filtered to an exact number match, so another row returned by the
        // keyword search is never printed in its place. Only the first 10 hits are checked.
        var last = _lastTransfer;
        if (last == null) return;
        Cursor = Cursors.WaitCursor;
        try
        {
            var resp = await _api.Api.ListTransactionsAsync("TRANSFER", null, null, last.TransactionNo, 1, 10);
            var t = resp.Data?.Items?.FirstOrDefault(x => x.TransactionNo == last.TransactionNo);
            // A nonzero Code, null Data or no exact match all end here, with a hint to retry from
            // the records tab.
            if (t == null)
            {
                MessageBox.Show("未找到该调拨记录，请稍后在「调拨记录」页签刷新后重试", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            DocumentActions.ShowPreview(this, BuildTransferDocument(t));
        }
        catch (Exception ex)
        {
            MessageBox.Show($"打开打印预览失败：{ApiErrors.Friendly(ex)}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>打印 / 导出调拨流水：按当前筛选把所有记录分页取回后生成报表。</summary>
    private async Task OnPrintLedgerAsync(bool export)
    {
        // Filters are read before the first await, so edits made while pages download do not
        // change the report.
        string? keyword = string.IsNullOrWhiteSpace(_recKeywordBox.Text) ? null : _recKeywordBox.Text.Trim();
        var (from, to) = RecordDateRange();
        Cursor = Cursors.WaitCursor;
        try
        {
            // Fetches every matching record 200 at a time. The loop stops once the collected count
            // reaches the server's total, or when a page comes back empty, which also ends it if
            // the total exceeds what is actually returned. Example: a total of 450 takes three
            // requests of 200, 200 and 50. A failed page abandons the whole report.
            var all = new List<InventoryTransactionDto>();
            int page = 1, total = 0;
            while (true)
            {
                var resp = await _api.Api.ListTransactionsAsync("TRANSFER", from, to, keyword, page, 200);
                if (resp.Code != 0 || resp.Data == null)
                {
                    MessageBox.Show(resp.Msg, "加载失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                total = resp.Data.Total;
                all.AddRange(resp.Data.Items);
                if (all.Count >= total || resp.Data.Items.Length == 0) break;
                page++;
            }
            // An empty result shows a hint instead of a blank document.
            if (all.Count == 0)
            {
                MessageBox.Show("当前筛选条件下没有调拨记录", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var doc = DocumentActions.Create("库存调拨流水", _session);
            doc.Landscape = true;
            // Header entries record the filters used. The keyword goes first, each date appears
            // only when its checkbox is ticked, and the total comes from the last page fetched.
            if (!string.IsNullOrWhiteSpace(keyword)) doc.Meta.Insert(0, new DocMeta("关键字", keyword));
            if (_recFromPicker.Checked) doc.Meta.Add(new DocMeta("开始日期", _recFromPicker.Value.ToString("yyyy-MM-dd")));
            if (_recToPicker.Checked) doc.Meta.Add(new DocMeta("结束日期", _recToPicker.Value.ToString("yyyy-MM-dd")));
            doc.Meta.Add(new DocMeta("记录总数", total.ToString()));
            doc.AddColumn("时间", 20, 1.0);
            doc.AddColumn("单号", 22, 1.2);
            doc.AddColumn("器件编码", 18, 1.0);
            doc.AddColumn("名称", 24, 1.4);
            doc.AddColumn("批次", 14, 0.8);
            doc.AddColumn("源仓库", 14, 0.9);
            doc.AddColumn("目的仓库", 14, 0.9);
            doc.AddColumn("数量", 10, 0.6, DocAlign.Right);
            doc.AddColumn("经办人", 12, 0.7);
            doc.AddColumn("备注", 20, 1.1);

            // Quantities are summed as doubles and formatted like each row: a whole sum prints as
            // an integer, otherwise with up to two decimals. The sum sits in the eighth cell,
            // under 数量.
            double sum = 0;
            foreach (var t in all)
            {
                doc.AddRow(new[]
                {
                    t.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
                    t.TransactionNo,
                    t.PartCode ?? "",
                    PartDisplayName(t),
                    t.BatchNo ?? "",
                    t.FromWarehouseName ?? "",
                    t.ToWarehouseName ?? "",
                    (t.Quantity == Math.Floor(t.Quantity) ? ((long)t.Quantity).ToString() : t.Quantity.ToString("0.##")),
                    t.OperatorName ?? "",
                    t.Remark ?? "",
                });
                sum += t.Quantity;
            }
            doc.AddSummaryRow(new[] { "合计", "", "", "", "", "", "", (sum == Math.Floor(sum) ? ((long)sum).ToString() : sum.ToString("0.##")), "", "" });

            // Export is given a file name stamped with the current date and minute; otherwise the
            // same document opens in a preview.
            if (export)
                DocumentActions.Export(this, doc, $"库存调拨流水_{DateTime.Now:yyyyMMdd_HHmm}.xlsx");
            else
                DocumentActions.ShowPreview(this, doc);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"生成报表失败：{ApiErrors.Friendly(ex)}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    #endregion

    private static ComboBox AddComboField(TableLayoutPanel layout, int row, string label, bool editable = false)
    {
        // Places a right-padded, bottom-aligned caption in column 0 and the combo in column 1 of
        // the given row. Non-editable combos use DropDownList, which limits the value to listed
        // items; editable ones also accept free text.
        var lbl = new Label
        {
            Text = label,
            Font = UiTheme.FontSmall,
            ForeColor = UiTheme.TextSecondary,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.BottomLeft,
            Padding = new Padding(0, 0, 12, 4),
        };

        var cb = new ComboBox
        {
            Font = UiTheme.FontInput,
            FlatStyle = FlatStyle.Flat,
            DropDownStyle = editable ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList,
            Dock = DockStyle.Fill,
            Height = 32,
        };

        layout.Controls.Add(lbl, 0, row);
        layout.Controls.Add(cb, 1, row);
        return cb;
    }

    private static TextBox AddTextField(TableLayoutPanel layout, int row, string label, string placeholder)
    {
        // Uses the same caption layout as AddComboField, but the input from UiTheme.MakeLineInput
        // sits inside a card-coloured panel whose Paint draws an underline 2px above its bottom
        // edge. Callers get the inner TextBox, not the panel.
        var lbl = new Label
        {
            Text = label,
            Font = UiTheme.FontSmall,
            ForeColor = UiTheme.TextSecondary,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.BottomLeft,
            Padding = new Padding(0, 0, 12, 4),
        };

        var wrap = new Panel { Dock = DockStyle.Fill, Height = 30, BackColor = UiTheme.BgCard };
        var tb = UiTheme.MakeLineInput(placeholder);
        wrap.Controls.Add(tb);
        // 聚焦时底边线变色、加粗
        wrap.Paint += (_, e) =>
        {
            var g = e.Graphics;
            // Colour and thickness follow tb.Focused at the moment the panel paints: the primary
            // colour at 2px while focused, otherwise the stronger border colour at 1px.
            using var pen = new Pen(tb.Focused ? UiTheme.Primary : UiTheme.BorderStrong, tb.Focused ? 2 : 1);
            g.DrawLine(pen, 0, wrap.Height - 2, wrap.Width, wrap.Height - 2);
        };

        layout.Controls.Add(lbl, 0, row);
        layout.Controls.Add(wrap, 1, row);
        return tb;
    }

}
