/*
 * Builds a stock-inbound page with a title row holding import, mobile-scan and records buttons,
 * set above a card with a two-column entry form. On Load, LoadOptionsAsync fetches parts and
 * warehouses into _parts and _whs and fills the two combos in the same order, so a combo index
 * maps directly to a list index. OnSubmit, OnImportBatch and FindPartIndex rely on that mapping to
 * turn a selection into an Id. Submitting builds an InboundRequest, sends it through the ApiClient
 * and reports the outcome in _resultLabel. Batch import uploads a spreadsheet for the chosen
 * warehouse and then reloads the options. The mobile-scan button builds a URL carrying either a
 * session code or the access token and shows it in a QR dialog.
 */
using BOMInventoryClient.Dialogs;
using BOMInventoryClient.Services;
using BOMInventoryClient.Session;
using BOMInventoryClient.Ui;

namespace BOMInventoryClient.Pages;

public sealed class InboundPage : UserControl
{
    /// <summary>
    /// _api supplies both the typed calls under Api and the raw upload and mobile-session helpers;
    /// _session is read only by OnMobileScan.
    /// </summary>
    private readonly ApiClient _api;
    private readonly UserSession _session;
    /// <summary>
    /// For the part combo, OnSubmit resolves the Text through FindPartIndex rather than reading
    /// SelectedIndex, because the user may type into it.
    /// </summary>
    private readonly ComboBox _partCombo;
    private readonly ComboBox _whCombo;
    private readonly TextBox _batchBox;
    private readonly TextBox _qtyBox;
    private readonly TextBox _costBox;
    private readonly TextBox _remarkBox;
    private readonly TextBox _locationBox;
    private readonly PrimaryButton _submitBtn;
    private readonly SecondaryButton _importBtn;
    private readonly SecondaryButton _mobileScanBtn;
    private readonly SecondaryButton _recordsBtn;
    private readonly Label _resultLabel;
    /// <summary>
    /// Both lists are replaced wholesale on each successful load and are the index sources for the
    /// combos; they start empty, so lookups made before loading finishes find nothing.
    /// </summary>
    private List<PartDto> _parts = [];
    private List<WarehouseDto> _whs = [];

    public InboundPage(ApiClient api, UserSession session)
    {
        _api = api;
        _session = session;
        Dock = DockStyle.Fill;
        BackColor = UiTheme.BgApp;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(24, 20, 24, 16),
            ColumnCount = 1,
            RowCount = 3,
        };
        // Row 0 is the 44px title bar, row 1 is a 12px spacer filled with an empty panel, and row
        // 2 takes the rest for the form card.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 12f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        var titleRow = new Panel { Dock = DockStyle.Fill };
        var titleLbl = new Label
        {
            Text = "入库单",
            Font = UiTheme.FontHeading,
            ForeColor = UiTheme.TextPrimary,
            Dock = DockStyle.Left,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoSize = false,
            Width = 200,
        };
        var subLbl = new Label
        {
            Text = "录入到货批次",
            Font = UiTheme.FontBody,
            ForeColor = UiTheme.TextSecondary,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
        };

        _importBtn = new SecondaryButton
        {
            Text = "批量导入",
            Icon = AppIcon.Download,
            Width = 112,
            Height = 32,
            Anchor = AnchorStyles.Right | AnchorStyles.Top,
        };
        _mobileScanBtn = new SecondaryButton
        {
            Text = "手机扫码",
            Icon = AppIcon.None,
            Width = 108,
            Height = 32,
            Anchor = AnchorStyles.Right | AnchorStyles.Top,
        };
        _recordsBtn = new SecondaryButton
        {
            Text = "入库记录",
            Icon = AppIcon.Document,
            Width = 104,
            Height = 32,
            Anchor = AnchorStyles.Right | AnchorStyles.Top,
        };
        titleRow.Controls.Add(_importBtn);
        titleRow.Controls.Add(_mobileScanBtn);
        titleRow.Controls.Add(_recordsBtn);
        // The buttons are placed by hand from the right edge on every resize, each offset by the
        // widths of those to its right plus 8px gaps; with a 900px row, import sits at
        // x=900-12-112=776, scan at 776-8-108=660 and records at 660-8-104=548.
        titleRow.Resize += (_, _) =>
        {
            _importBtn.Location = new Point(titleRow.Width - 12 - _importBtn.Width, 6);
            _mobileScanBtn.Location = new Point(titleRow.Width - 12 - _importBtn.Width - 8 - _mobileScanBtn.Width, 6);
            _recordsBtn.Location = new Point(titleRow.Width - 12 - _importBtn.Width - 8 - _mobileScanBtn.Width - 8 - _recordsBtn.Width, 6);
        };
        // The fill-docked subtitle is added before the left-docked title because WinForms docks
        // from the end of the collection, so the title claims its 200px first and the subtitle
        // fills what remains.
        titleRow.Controls.Add(subLbl);
        titleRow.Controls.Add(titleLbl);
        layout.Controls.Add(titleRow, 0, 0);
        layout.Controls.Add(new Panel(), 0, 1);

        var card = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = UiTheme.BgCard,
        };
        // Draws a 1px rounded border with an 8px radius; the -1 on width and height keeps the
        // right and bottom strokes inside the client area.
        card.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var path = UiTheme.RoundRect(new Rectangle(0, 0, card.Width - 1, card.Height - 1), 8);
            using var pen = new Pen(UiTheme.Border, 1);
            g.DrawPath(pen, path);
        };

        // There are ten rows: seven 44px field rows (0–6), a 40px submit row, a 40px result row,
        // and a filler row that takes the leftover height; labels get 30% of the width and inputs
        // 70%.
        var form = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(40, 32, 40, 24),
            ColumnCount = 2,
            RowCount = 10,
        };
        for (var i = 0; i < 7; i++)
        {
            form.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
        }

        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
        form.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30f));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70f));

        // Only the part combo is editable so a code can be typed; the warehouse combo is a fixed
        // list, so its SelectedIndex is the only way a warehouse is chosen.
        _partCombo = AddComboField(form, 0, "器件（可输入筛选）", editable: true);
        _whCombo = AddComboField(form, 1, "仓库（必选）");
        _batchBox = AddTextField(form, 2, "批次号", "例如 20260921-LC");
        _qtyBox = AddTextField(form, 3, "数量（必填）", "正数，例如 100");
        _costBox = AddTextField(form, 4, "单价（可选）", "例如 1.5");
        _locationBox = AddTextField(form, 5, "库位", "可选，如 A-3-02");
        _remarkBox = AddTextField(form, 6, "备注", "可选");

        // The submit button spans both columns of row 7, and the result label below it spans row
        // 8.
        _submitBtn = new PrimaryButton { Text = "提交入库", Icon = AppIcon.Download, Dock = DockStyle.Fill, Height = 36 };
        form.Controls.Add(_submitBtn, 0, 7);
        form.SetColumnSpan(_submitBtn, 2);

        _resultLabel = new Label
        {
            Text = "",
            Font = UiTheme.FontBody,
            ForeColor = UiTheme.Success,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(0, 8, 0, 0),
        };
        form.Controls.Add(_resultLabel, 0, 8);
        form.SetColumnSpan(_resultLabel, 2);

        card.Controls.Add(form);
        layout.Controls.Add(card, 0, 2);

        Controls.Add(layout);

        _submitBtn.Click += OnSubmit;
        _importBtn.Click += OnImportBatch;
        _mobileScanBtn.Click += OnMobileScan;
        _recordsBtn.Click += (_, _) =>
        {
            using var dlg = new InboundRecordsDialog(_api);
            dlg.ShowDialog(this);
        };

        // Options load once when the control first loads; because this handler is async, errors
        // are caught inside LoadOptionsAsync itself.
        Load += async (_, _) => await LoadOptionsAsync();
    }

    private async Task LoadOptionsAsync()
    {
        Cursor = Cursors.WaitCursor;
        try
        {
            var partsResp = await _api.Api.ListPartsAsync(null, null, null, 1, 200);
            // A non-zero Code or null Data leaves the previous _parts in place instead of clearing
            // it; the warehouse response is handled the same way.
            if (partsResp.Code == 0 && partsResp.Data is not null)
            {
                _parts = partsResp.Data.Items.ToList();
            }

            var whResp = await _api.Api.ListWarehousesAsync(null);
            if (whResp.Code == 0 && whResp.Data is not null)
            {
                _whs = whResp.Data.ToList();
            }

            // This item format, code then a middle dot then the PartDisplay label, must match the
            // string FindPartIndex rebuilds, or exact matching stops working.
            _partCombo.Items.Clear();
            foreach (var x in _parts) _partCombo.Items.Add($"{x.InternalCode} · {PartDisplay.Label(x)}");
            // The helper is not kept in a field; its source delegate reads _parts at call time, so
            // it sees later reloads.
            _ = new ComboFilterHelper(_partCombo, () => _parts.Select(p => $"{p.InternalCode} · {PartDisplay.Label(p)}").ToList());
            _whCombo.Items.Clear();
            foreach (var x in _whs) _whCombo.Items.Add($"{x.Code} · {x.Name}");
            // The warehouse is auto-selected only when exactly one exists; otherwise Items.Clear
            // has left no selection and the user must choose.
            if (_whs.Count == 1) _whCombo.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"加载选项失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // The wait cursor is restored on every path, including after an error message.
            Cursor = Cursors.Default;
        }
    }

    private async void OnImportBatch(object? sender, EventArgs e)
    {
        using var ofd = new OpenFileDialog
        {
            Filter = "Excel 文件 (*.xlsx;*.xlsm)|*.xlsx;*.xlsm|Excel 97-2003 (*.xls)|*.xls|CSV (*.csv)|*.csv|所有文件 (*.*)|*.*",
            Title = "选择入库 Excel 导入文件",
            AutoUpgradeEnabled = false,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            RestoreDirectory = true,
        };
        // The file is picked before the warehouse check, so with no warehouse selected the user
        // chooses a file and is then told to pick a warehouse.
        if (ofd.ShowDialog(ParentForm) != DialogResult.OK) return;

        // 必须已选择仓库，避免 whId=0 直接请求后端
        if (_whCombo.SelectedIndex < 0)
        {
            MessageBox.Show("请先选择入库仓库，再导入 Excel。", "提示",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // This index is valid because the combo items were added from _whs in the same order.
        var whId = _whs[_whCombo.SelectedIndex].Id;

        Cursor = Cursors.WaitCursor;
        try
        {
            var ext = Path.GetExtension(ofd.FileName).ToLowerInvariant();
            // The MIME type comes from the lower-cased extension: .csv and .xls get their own
            // types, and anything else, including .xlsm or a file chosen under all files, is sent
            // with the .xlsx type.
            var contentType = ext switch
            {
                ".csv" => "text/csv",
                ".xls" => "application/vnd.ms-excel",
                _ => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            };

            // The warehouse id travels as a query parameter, while UploadFileAsync sends the file
            // itself.
            var resp = await _api.UploadFileAsync(
                $"/api/v1/inventory/in/import?warehouse_id={whId}",
                ofd.FileName,
                contentType);

            // A null response, a non-zero code or missing data all count as failure, and the
            // server message is shown when there is one.
            if (resp is null || resp.Code != 0 || resp.Data is null)
            {
                MessageBox.Show(resp?.Msg ?? "导入失败", "导入失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            var r = resp.Data;
            // At most the first 20 error strings are listed, each on its own indented line; with
            // no errors the tail is empty.
            var errTail = r.Errors is { Length: > 0 }
                ? "\n跳过原因：\n  - " + string.Join("\n  - ", r.Errors.Take(20))
                : "";
            MessageBox.Show(
                $"导入完成：共 {r.Total} 行，成功 {r.Imported} 行，跳过 {r.Skipped} 行。{errTail}",
                "入库导入结果", MessageBoxButtons.OK, MessageBoxIcon.Information);

            // After a successful import, the options are reloaded; as in any reload, the warehouse
            // combo loses its selection unless exactly one warehouse exists.
            await LoadOptionsAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"导入失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    private async void OnSubmit(object? sender, EventArgs e)
    {
        // Submission needs a part that FindPartIndex can resolve, a selected warehouse, and a
        // quantity that parses as a positive number in the current culture; fractional values such
        // as 2.5 pass.
        var partIdx = FindPartIndex(_partCombo.Text);
        if (partIdx < 0 || _whCombo.SelectedIndex < 0 ||
            !double.TryParse(_qtyBox.Text, out var qty) || qty <= 0)
        {
            MessageBox.Show("请选择器件、仓库，并填写正确数量（器件可直接输入编码筛选）", "提示",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var partId = _parts[partIdx].Id;
        var whId = _whs[_whCombo.SelectedIndex].Id;
        var batch = string.IsNullOrWhiteSpace(_batchBox.Text) ? null : _batchBox.Text.Trim();
        // Cost is optional: empty or unparsable text becomes null rather than an error, so text
        // such as abc sends no price.
        double? cost = double.TryParse(_costBox.Text, out var c) ? c : null;
        var remark = string.IsNullOrWhiteSpace(_remarkBox.Text) ? null : _remarkBox.Text.Trim();
        var location = string.IsNullOrWhiteSpace(_locationBox.Text) ? null : _locationBox.Text.Trim();

        try
        {
            // The button stays disabled while the request is in flight, and finally re-enables it
            // on every path, including the early return for a non-zero code.
            _submitBtn.Enabled = false;
            _submitBtn.Text = "提交中...";
            // The sixth argument is always passed as null.
            var req = new InboundRequest(partId, whId, batch, qty, cost, null, remark, location);
            var resp = await _api.Api.InboundAsync(req);
            if (resp.Code != 0)
            {
                MessageBox.Show(resp.Msg, "入库失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                _resultLabel.ForeColor = UiTheme.Danger;
                _resultLabel.Text = $"入库失败：{resp.Msg}";
                return;
            }
            _resultLabel.ForeColor = UiTheme.Success;
            // The message appends the part's unit straight after the number; a part R100 with Unit
            // pcs and quantity 100 shows R100 × 100pcs.
            _resultLabel.Text = $"入库成功：{_parts[partIdx].InternalCode} × {qty}{_parts[partIdx].Unit}";
            // Only the free-text fields are cleared; the part and warehouse selections stay as
            // they were.
            _batchBox.Text = ""; _qtyBox.Text = ""; _costBox.Text = ""; _remarkBox.Text = ""; _locationBox.Text = "";
        }
        catch (Exception ex)
        {
            _resultLabel.ForeColor = UiTheme.Danger;
            _resultLabel.Text = $"入库异常：{ex.Message}";
            MessageBox.Show($"入库失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _submitBtn.Enabled = true;
            _submitBtn.Text = "提交入库";
        }
    }

    private async void OnMobileScan(object? sender, EventArgs e)
    {
        var accessToken = _session.AccessToken;
        // A missing token stops the flow here, before any network call.
        if (string.IsNullOrEmpty(accessToken))
        {
            MessageBox.Show("登录已过期，请重新登录后再试", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // 优先短码一次性 session：二维码只承载 code，不携带 access_token
        var sessionCode = await _api.CreateMobileSessionAsync();
        // The Unix-seconds timestamp makes each generated URL differ, and the code or token sits
        // after the #, in the fragment, which browsers do not send in the HTTP request.
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        string url;
        // An empty or null session code sends the flow to the branch that puts the escaped access
        // token in the fragment instead.
        if (!string.IsNullOrEmpty(sessionCode))
        {
            url = $"https://inventory.example/api/v1/m/inbound?_t={ts}#c={sessionCode}";
        }
        else
        {
            // 兜底：拿不到短码时退回传 access_token 的方式
            url = $"https://inventory.example/api/v1/m/inbound?_t={ts}#t={Uri.EscapeDataString(accessToken)}";
        }
        // The hint shows the display name, or the username when the display name is null.
        var hint = $"用户：{_session.DisplayName ?? _session.Username}";
        using var dlg = new QrScanDialog(url, hint);
        dlg.ShowDialog(this);
    }

    /// <summary>
    /// Resolves typed or selected text to an index in _parts in two passes: first an exact,
    /// case-insensitive match on the full display string or the code, then a substring match on the
    /// code or description, with the first hit winning. With codes R10 and R100, typing r10 matches
    /// R10 exactly in pass one, while typing 10 returns whichever comes first in _parts. Empty text
    /// or no match gives -1.
    /// </summary>
    private int FindPartIndex(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return -1;
        var trimmed = text.Trim();
        // 精确匹配
        for (var i = 0; i < _parts.Count; i++)
        {
            var p = _parts[i];
            var display = $"{p.InternalCode} · {PartDisplay.Label(p)}";
            if (string.Equals(display, trimmed, StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.InternalCode, trimmed, StringComparison.OrdinalIgnoreCase))
                return i;
        }
        // 模糊匹配
        for (var i = 0; i < _parts.Count; i++)
        {
            var p = _parts[i];
            if ((p.InternalCode ?? "").Contains(trimmed, StringComparison.OrdinalIgnoreCase) ||
                (p.Description ?? "").Contains(trimmed, StringComparison.OrdinalIgnoreCase))
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Puts a label in column 0 and a combo in column 1 of the given row; editable picks DropDown,
    /// which allows free text, over DropDownList.
    /// </summary>
    private static ComboBox AddComboField(TableLayoutPanel layout, int row, string label, bool editable = false)
    {
        var lbl = new Label
        {
            Text = label,
            Font = UiTheme.FontSmall,
            ForeColor = UiTheme.TextSecondary,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(0, 0, 12, 0),
        };
        var combo = new ComboBox
        {
            Font = UiTheme.FontInput,
            FlatStyle = FlatStyle.Flat,
            DropDownStyle = editable ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList,
            Dock = DockStyle.Fill,
            Height = 32,
        };
        layout.Controls.Add(lbl, 0, row);
        layout.Controls.Add(combo, 1, row);
        return combo;
    }

    private static TextBox AddTextField(TableLayoutPanel layout, int row, string label, string placeholder)
    {
        var lbl = new Label
        {
            Text = label,
            Font = UiTheme.FontSmall,
            ForeColor = UiTheme.TextSecondary,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(0, 0, 12, 0),
        };
        // The line-style input sits inside this panel, which paints an underline 2px above its
        // bottom: 2px thick in the primary colour while the box has focus, otherwise 1px in the
        // strong border colour.
        var wrap = new Panel { Dock = DockStyle.Fill, Height = 30, BackColor = UiTheme.BgCard };
        var tb = UiTheme.MakeLineInput(placeholder);
        wrap.Controls.Add(tb);
        wrap.Paint += (_, e) =>
        {
            var g = e.Graphics;
            using var pen = new Pen(tb.Focused ? UiTheme.Primary : UiTheme.BorderStrong, tb.Focused ? 2 : 1);
            g.DrawLine(pen, 0, wrap.Height - 2, wrap.Width, wrap.Height - 2);
        };
        layout.Controls.Add(lbl, 0, row);
        layout.Controls.Add(wrap, 1, row);
        return tb;
    }
}
