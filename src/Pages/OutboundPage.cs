/*
 * A Windows Forms page that builds an outbound stock request from a part, warehouse, optional
 * batch, quantity, reference type and remark, and sends it through the API client. When the page
 * loads, it fills the part and warehouse lists. Changing the part or warehouse, or leaving the
 * part box, starts a stock lookup that refills the batch list, the stock line and the available
 * quantity. The fetched part and warehouse lists supply the ids sent to the server; the part is
 * found by matching the combo's text, and the warehouse by its combo index. On submit, the page
 * waits for the latest lookup, may ask for confirmation when the quantity exceeds the known stock,
 * and clears the entry fields after a success.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using BOMInventoryClient.Services;
using BOMInventoryClient.Ui;

namespace BOMInventoryClient.Pages;

public sealed class OutboundPage : UserControl
{
    private readonly ApiClient _api;
    private List<PartDto> _parts = new();
    /// <summary>
    /// Warehouse combo items are added in the same order as this list, so the combo's SelectedIndex
    /// is used directly as an index into it.
    /// </summary>
    private List<WarehouseDto> _whs = new();

    private readonly ComboBox _partCombo;
    private readonly ComboBox _whCombo;
    private readonly ComboBox _batchCombo;
    private readonly TextBox _qtyBox;
    private readonly TextBox _refTypeBox;
    private readonly TextBox _remarkBox;
    private readonly PrimaryButton _submitBtn;
    private readonly Label _resultLabel;
    private readonly Label _stockLabel;
    /// <summary>
    /// Sum of the positive on-hand quantities from the latest stock lookup, or 0 when none were
    /// found or no lookup has completed.
    /// </summary>
    private double _availableQty;
    private int _stockVersion;
    /// <summary>
    /// Task of the most recently started stock lookup, awaited by OnSubmit; it starts completed, so
    /// a submit before any lookup does not wait.
    /// </summary>
    private Task _stockRefresh = Task.CompletedTask;

    public OutboundPage(ApiClient api)
    {
        _api = api;
        Dock = DockStyle.Fill;
        BackColor = UiTheme.BgApp;

        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(24, 20, 24, 16),
            ColumnCount = 1,
            RowCount = 3
        };
        // Root rows: 36px title, 12px spacer, and the card taking the remaining height.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 12));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var titleRow = new Panel { Dock = DockStyle.Fill };
        var title = new Label
        {
            Text = "出库单",
            Font = UiTheme.FontHeading,
            ForeColor = UiTheme.TextPrimary,
            Dock = DockStyle.Left,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoSize = false,
            Width = 200
        };
        var subtitle = new Label
        {
            Text = "领用 / 发料",
            Font = UiTheme.FontBody,
            ForeColor = UiTheme.TextSecondary,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft
        };
        // Dock layout places the last-added control first, so the title takes its 200px on the
        // left before the fill subtitle gets the rest; swapping these two adds would let the
        // subtitle cover the title.
        titleRow.Controls.Add(subtitle);
        titleRow.Controls.Add(title);
        root.Controls.Add(titleRow, 0, 0);
        root.Controls.Add(new Panel(), 0, 1);

        var card = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.BgCard };
        card.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The rectangle is one pixel smaller than the panel so the right and bottom strokes of
            // the rounded border stay visible.
            using var path = UiTheme.RoundRect(new Rectangle(0, 0, card.Width - 1, card.Height - 1), 8);
            using var pen = new Pen(UiTheme.Border);
            g.DrawPath(pen, path);
        };

        var form = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(40, 32, 40, 24),
            ColumnCount = 2,
            RowCount = 9
        };
        // Row map: rows 0–2 hold the combos, row 3 the stock line and rows 4–5 text fields, all at
        // 44px; row 6 (remark) is 28px, row 7 the 40px button, and row 8 the result label with the
        // remaining height.
        for (var i = 0; i < 6; i++)
            form.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        form.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70));

        _partCombo = AddComboField(form, 0, "器件（可输入筛选）", editable: true);
        _whCombo = AddComboField(form, 1, "仓库（必选）");
        _batchCombo = AddComboField(form, 2, "批次号（可留空）");
        // The batch combo is made editable so a batch number can be typed as well as picked;
        // picked items carry a quantity suffix that OnSubmit strips.
        _batchCombo.DropDownStyle = ComboBoxStyle.DropDown;
        // Typing a code into the editable part box changes only its text, so leaving the box also
        // starts a lookup; each lookup's task replaces _stockRefresh.
        _partCombo.Leave += (_, _) => _stockRefresh = RefreshStockAsync();

        _stockLabel = new Label
        {
            Text = "",
            Font = UiTheme.FontSmall,
            ForeColor = UiTheme.Success,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(0, 4, 0, 0)
        };
        form.Controls.Add(_stockLabel, 0, 3);
        form.SetColumnSpan(_stockLabel, 2);

        _qtyBox = AddTextField(form, 4, "数量（必填）", "正数，例如 50");
        _refTypeBox = AddTextField(form, 5, "关联类型（可选）", "例如 picking / production");
        _remarkBox = AddTextField(form, 6, "备注", "可选");

        _submitBtn = new PrimaryButton
        {
            Text = "提交出库",
            Icon = AppIcon.Upload,
            Dock = DockStyle.Fill,
            Height = 36
        };
        form.Controls.Add(_submitBtn, 0, 7);
        form.SetColumnSpan(_submitBtn, 2);

        _resultLabel = new Label
        {
            Text = "",
            Font = UiTheme.FontBody,
            ForeColor = UiTheme.Success,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(0, 8, 0, 0)
        };
        form.Controls.Add(_resultLabel, 0, 8);
        form.SetColumnSpan(_resultLabel, 2);

        card.Controls.Add(form);
        root.Controls.Add(card, 0, 2);
        Controls.Add(root);

        _submitBtn.Click += OnSubmit;
        _partCombo.SelectedIndexChanged += (_, _) => _stockRefresh = RefreshStockAsync();
        _whCombo.SelectedIndexChanged += (_, _) => _stockRefresh = RefreshStockAsync();
        Load += async (_, _) => await LoadOptionsAsync();
    }

    private async Task LoadOptionsAsync()
    {
        Cursor = Cursors.WaitCursor;
        try
        {
            var partsResp = await _api.Api.ListPartsAsync(null, null, null, 1, 200);
            // On a non-zero code or missing data the previous list (initially empty) is kept
            // without any message.
            if (partsResp.Code == 0 && partsResp.Data is not null)
                _parts = partsResp.Data.Items.ToList();

            var whResp = await _api.Api.ListWarehousesAsync(null);
            if (whResp.Code == 0 && whResp.Data is not null)
                _whs = whResp.Data.ToList();

            _partCombo.Items.Clear();
            foreach (var p in _parts)
                _partCombo.Items.Add($"{p.InternalCode} · {PartDisplay.Label(p)}");

            // The helper is not stored; its factory yields the same "code · label" strings as the
            // items above, which FindPartIndex matches exactly in its first pass.
            _ = new ComboFilterHelper(_partCombo, () =>
                _parts.Select(p => $"{p.InternalCode} · {PartDisplay.Label(p)}").ToList());

            _whCombo.Items.Clear();
            foreach (var w in _whs)
                _whCombo.Items.Add($"{w.Code} · {w.Name}");
            // With exactly one warehouse it is preselected; setting SelectedIndex raises
            // SelectedIndexChanged, which starts a lookup that returns early until a part is
            // resolved.
            if (_whs.Count == 1)
                _whCombo.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show("加载选项失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>
    /// Recomputes available stock and the batch list for the current part and warehouse. State is
    /// reset first so a failed or partial lookup never leaves figures from a previous selection;
    /// any error leaves the label empty and _availableQty at 0. Only the latest call fills them: a
    /// reply to a call that a newer one has overtaken is dropped.
    /// </summary>
    private async Task RefreshStockAsync()
    {
        var version = ++_stockVersion;
        _stockLabel.Text = "";
        _batchCombo.Items.Clear();
        _availableQty = 0;

        var partIdx = FindPartIndex(_partCombo.Text);
        // Without a resolved part and a selected warehouse nothing is fetched, and the reset
        // values above stand.
        if (partIdx < 0 || _whCombo.SelectedIndex < 0)
            return;

        var partId = _parts[partIdx].Id;
        var whId = _whs[_whCombo.SelectedIndex].Id;

        try
        {
            var resp = await _api.Api.ListBatchesAsync(partId, whId, null, 1, 200);
            if (version != _stockVersion || resp.Code != 0) return;

            // If Data is not an object with an "items" array, the stock line stays empty rather
            // than showing the no-stock warning.
            if (resp.Data is System.Text.Json.JsonElement raw &&
                raw.TryGetProperty("items", out var items) &&
                items.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var row in items.EnumerateArray())
                {
                    // A missing or non-numeric quantity counts as 0, so that row is then skipped
                    // by the check below.
                    var qty = row.TryGetProperty("quantity_on_hand", out var qEl) && qEl.ValueKind == System.Text.Json.JsonValueKind.Number
                        ? qEl.GetDouble() : 0;
                    // A missing batch_no shows as the placeholder text; a JSON null gives null,
                    // which appears as empty text in the item.
                    var batchNo = row.TryGetProperty("batch_no", out var bnEl) ? bnEl.GetString() : "(无批次)";
                    var loc = row.TryGetProperty("location_code", out var locEl) && locEl.ValueKind == System.Text.Json.JsonValueKind.String
                        ? locEl.GetString() : null;

                    // Batches with zero or negative stock are neither listed nor summed.
                    if (qty <= 0) continue;
                    _availableQty += qty;

                    // Example: batch "B01", quantity 30 and location "A-3" give "B01 (库存: 30) [库位
                    // A-3]"; OnSubmit cuts at " (库存: " and sends "B01".
                    var batchItem = $"{batchNo} (库存: {qty})";
                    if (!string.IsNullOrWhiteSpace(loc)) batchItem += $" [库位 {loc}]";
                    _batchCombo.Items.Add(batchItem);
                }

                // Example: batches of 30 and 20.5 sum to 50.5, which the "0.##" format shows as
                // "50.5"; a sum of 0 switches to the warning colour and text.
                _stockLabel.ForeColor = _availableQty > 0 ? UiTheme.Success : UiTheme.Warning;
                _stockLabel.Text = _availableQty > 0
                    ? $"可用库存：{_availableQty:0.##} {_parts[partIdx].Unit}"
                    : "该器件在此仓库无可用库存";
            }
        }
        catch { /* 批次加载失败不影响出库 */ }
    }

    private async void OnSubmit(object? sender, EventArgs e)
    {
        // The part is resolved from the text, the same way the stock refresh does: the filter
        // helper replaces the combo's items, so its index does not map onto _parts.
        var partIdx = FindPartIndex(_partCombo.Text);
        // The quantity is parsed with the current culture; zero, negative or unparsable input
        // stops here before any request.
        if (partIdx < 0 || _whCombo.SelectedIndex < 0
            || !double.TryParse(_qtyBox.Text, out var qty) || qty <= 0)
        {
            MessageBox.Show("请选择器件、仓库，并填写正确数量（器件可直接输入编码筛选）",
                "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The confirmation only appears when some stock was found; with zero or unknown stock (for
        // example after a failed batch load) the request goes straight to the server, which then
        // decides. A refresh still running (leaving the part box starts one) is waited for first.
        await _stockRefresh;
        // Example: with 50 available, a quantity of 60 prompts, and answering No returns before
        // any request is sent.
        if (qty > _availableQty && _availableQty > 0)
        {
            var confirm = MessageBox.Show($"出库数量 {qty} 超过可用库存 {_availableQty:0.##}，是否继续？",
                "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (confirm != DialogResult.Yes) return;
        }

        var partId = _parts[partIdx].Id;
        var whId = _whs[_whCombo.SelectedIndex].Id;
        // Typed batch text is sent whole, while a picked item is cut back to its batch number; an
        // empty or blank result becomes null, so no batch is sent.
        var batchText = _batchCombo.Text ?? "";
        var cut = batchText.IndexOf(" (库存: ", StringComparison.Ordinal);
        if (cut >= 0) batchText = batchText[..cut];
        var batchNo = string.IsNullOrWhiteSpace(batchText) ? null : batchText.Trim();
        var refType = string.IsNullOrWhiteSpace(_refTypeBox.Text) ? null : _refTypeBox.Text.Trim();
        var remark = string.IsNullOrWhiteSpace(_remarkBox.Text) ? null : _remarkBox.Text.Trim();

        try
        {
            // The button stays disabled while the request is awaited, so the same outbound cannot
            // be submitted twice from here.
            _submitBtn.Enabled = false;
            _submitBtn.Text = "提交中...";
            var req = new OutboundRequest(partId, whId, batchNo, qty, refType, null, remark);
            var resp = await _api.Api.OutboundAsync(req);
            // A non-zero code is a server rejection: the message goes both to the result line and
            // to a dialog, and the inputs are kept for correction.
            if (resp.Code != 0)
            {
                _resultLabel.ForeColor = UiTheme.Danger;
                _resultLabel.Text = "出库失败：" + resp.Msg;
                MessageBox.Show(resp.Msg, "出库失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            _resultLabel.ForeColor = UiTheme.Success;
            _resultLabel.Text = $"出库成功：{_parts[partIdx].InternalCode} × {qty}{_parts[partIdx].Unit}";
            // After a success, part and warehouse stay selected and the other inputs are cleared;
            // no new lookup is started, so the stock line and batch list still show the figures
            // from before this outbound.
            _batchCombo.Text = "";
            _qtyBox.Text = "";
            _refTypeBox.Text = "";
            _remarkBox.Text = "";
        }
        catch (Exception ex)
        {
            _resultLabel.ForeColor = UiTheme.Danger;
            _resultLabel.Text = "出库异常：" + ex.Message;
            MessageBox.Show("出库失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Runs on success, rejection and exception alike, so the button is always re-enabled.
            _submitBtn.Enabled = true;
            _submitBtn.Text = "提交出库";
        }
    }

    /// <summary>
    /// Finds the part in two passes: first an exact, case-insensitive match on the full "code ·
    /// label" text or on the code alone, then the first part whose code or description contains the
    /// text. Example: with parts "R100" and "R10" in that order, "R10" finds R10 in the first pass,
    /// whereas the substring pass would have returned R100. Returns -1 for blank text or when
    /// nothing matches.
    /// </summary>
    private int FindPartIndex(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return -1;
        var t = text.Trim();

        for (var i = 0; i < _parts.Count; i++)
        {
            var p = _parts[i];
            if (string.Equals(p.InternalCode + " · " + PartDisplay.Label(p), t, StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.InternalCode, t, StringComparison.OrdinalIgnoreCase))
                return i;
        }

        for (var i = 0; i < _parts.Count; i++)
        {
            var p = _parts[i];
            if ((p.InternalCode ?? "").Contains(t, StringComparison.OrdinalIgnoreCase) ||
                (p.Description ?? "").Contains(t, StringComparison.OrdinalIgnoreCase))
                return i;
        }

        return -1;
    }

    /// <summary>
    /// Puts a label in column 0 and a combo in column 1 of the given row; editable combos accept
    /// typed text, while the others allow only list choices.
    /// </summary>
    private static ComboBox AddComboField(
        TableLayoutPanel layout, int row, string label, bool editable = false)
    {
        var l = new Label
        {
            Text = label,
            Font = UiTheme.FontSmall,
            ForeColor = UiTheme.TextSecondary,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(0, 0, 12, 0)
        };
        var cb = new ComboBox
        {
            Font = UiTheme.FontInput,
            FlatStyle = FlatStyle.Flat,
            DropDownStyle = editable ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList,
            Dock = DockStyle.Fill,
            Height = 32
        };
        layout.Controls.Add(l, 0, row);
        layout.Controls.Add(cb, 1, row);
        return cb;
    }

    /// <summary>
    /// Puts a label in column 0 and a line-style text box, wrapped in a panel that draws its
    /// underline, in column 1; the text box itself is returned.
    /// </summary>
    private static TextBox AddTextField(TableLayoutPanel layout, int row, string label, string placeholder)
    {
        var l = new Label
        {
            Text = label,
            Font = UiTheme.FontSmall,
            ForeColor = UiTheme.TextSecondary,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(0, 0, 12, 0)
        };
        var wrap = new Panel { Dock = DockStyle.Fill, Height = 30, BackColor = UiTheme.BgCard };
        var tb = UiTheme.MakeLineInput(placeholder);
        wrap.Controls.Add(tb);
        wrap.Paint += (_, e) =>
        {
            // The underline sits 2px above the panel's bottom edge and is read at paint time: 2px
            // in the primary colour while the box has focus, otherwise 1px.
            using var pen = new Pen(tb.Focused ? UiTheme.Primary : UiTheme.BorderStrong, tb.Focused ? 2f : 1f);
            e.Graphics.DrawLine(pen, 0, wrap.Height - 2, wrap.Width, wrap.Height - 2);
        };
        layout.Controls.Add(l, 0, row);
        layout.Controls.Add(wrap, 1, row);
        return tb;
    }
}
