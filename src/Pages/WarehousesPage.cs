/*
 * Implements a WinForms page that lists warehouses in a sortable grid, with a toolbar to refresh,
 * create, edit, print and export, plus one dialog that both creates and edits a warehouse.
 * LoadDataAsync fetches the list, keeps the DTOs in _currentItems and binds projected rows to the
 * grid. CurrentRow maps the selected grid row back to its DTO through the ID column, and that
 * drives both the edit button and OnEdit. The dialog ends with OK only after the API accepts the
 * save, and only then does the page reload.
 */
using BOMInventoryClient.Services;
using BOMInventoryClient.Session;
using BOMInventoryClient.Ui;

namespace BOMInventoryClient.Pages
{
    public sealed class WarehousesPage : UserControl
    {
        private readonly ApiClient _api;
        private readonly UserSession _session;
        private readonly DataGridView _grid;
        private readonly PrimaryButton _addBtn;
        private readonly SecondaryButton _editBtn;
        private readonly SecondaryButton _refreshBtn;
        /// <summary>
        /// Null until the first load. It becomes an empty list after an error response and keeps
        /// its old contents if the call throws.
        /// </summary>
        private List<WarehouseDto>? _currentItems;

        public WarehousesPage(ApiClient api, UserSession session)
        {
            _api = api;
            _session = session;
            Dock = DockStyle.Fill;
            BackColor = UiTheme.BgApp;

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(24, 20, 24, 16),
                ColumnCount = 1, RowCount = 4
            };
            // Rows are the title (36), a spacer (12), the toolbar (44), and the grid, which takes
            // the rest.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 12));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var titleRow = new Panel { Dock = DockStyle.Fill };
            var title = new Label
            {
                Text = "仓库管理", Font = UiTheme.FontHeading,
                ForeColor = UiTheme.TextPrimary, Dock = DockStyle.Left,
                TextAlign = ContentAlignment.MiddleLeft, AutoSize = false, Width = 200
            };
            var subtitle = new Label
            {
                Text = "维护仓库主数据", Font = UiTheme.FontBody,
                ForeColor = UiTheme.TextSecondary, Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft
            };
            // The title is added last, so it docks first and takes 200 px on the left; the
            // subtitle fills what remains.
            titleRow.Controls.Add(subtitle);
            titleRow.Controls.Add(title);
            root.Controls.Add(titleRow, 0, 0);
            root.Controls.Add(new Panel(), 0, 1);

            var toolbar = new Panel { Dock = DockStyle.Fill };
            _refreshBtn = new SecondaryButton
            {
                Text = "刷新", Icon = AppIcon.Refresh, Width = 84, Height = 32,
                Location = new Point(0, 6)
            };
            // toolbar.Width is still the default here, so the Resize handler later corrects this
            // position.
            _addBtn = new PrimaryButton
            {
                Text = "新建仓库", Icon = AppIcon.Plus, Width = 118, Height = 32,
                Location = new Point(toolbar.Width - 118, 6),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            // Starts disabled and has no position until the toolbar's first Resize.
            _editBtn = new SecondaryButton
            {
                Text = "编辑", Icon = AppIcon.Edit, Width = 84, Height = 32,
                Anchor = AnchorStyles.Top | AnchorStyles.Right, Enabled = false
            };

            // BuildDoc is passed as a delegate, not called here.
            var (printBtn, exportBtn) = Documents.DocumentActions.CreateButtons(BuildDoc);
            printBtn.Height = exportBtn.Height = 32;
            printBtn.Anchor = exportBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;

            toolbar.Controls.Add(_addBtn);
            toolbar.Controls.Add(_editBtn);
            toolbar.Controls.Add(exportBtn);
            toolbar.Controls.Add(printBtn);
            toolbar.Controls.Add(_refreshBtn);
            // Lays out from the right edge with 8 px gaps: new, edit, export, print. Refresh stays
            // at x 0. For example, with w = 800, new at 118 wide and edit at 84: new sits at 682
            // and edit at 800-118-84-8 = 590.
            toolbar.Resize += (_, _) =>
            {
                var w = toolbar.Width;
                _addBtn.Location = new Point(w - _addBtn.Width, 6);
                _editBtn.Location = new Point(w - _addBtn.Width - _editBtn.Width - 8, 6);
                exportBtn.Location = new Point(w - _addBtn.Width - _editBtn.Width - 16 - exportBtn.Width, 6);
                printBtn.Location = new Point(w - _addBtn.Width - _editBtn.Width - 24 - exportBtn.Width - printBtn.Width, 6);
            };
            root.Controls.Add(toolbar, 0, 2);

            var tableCard = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = UiTheme.BgCard
            };
            _grid = new DataGridView { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None };
            UiTheme.StyleDataGridView(_grid);
            // CurrentRow reads this same "ID" column to find the DTO.
            GridHelper.EnableSequenceAndSorting(_grid, "ID");
            // The key "warehouses" must match the one passed to Apply in LoadDataAsync.
            GridColumnsPersistence.Attach(_grid, "warehouses");
            tableCard.Controls.Add(_grid);
            root.Controls.Add(tableCard, 0, 3);

            Controls.Add(root);

            _addBtn.Click += (_, _) => OnAdd();
            _editBtn.Click += (_, _) => OnEdit();
            // Fire-and-forget; LoadDataAsync catches its own exceptions.
            _refreshBtn.Click += (_, _) => _ = LoadDataAsync();
            _grid.SelectionChanged += (_, _) => UpdateActionButtons();
            // RowIndex is -1 for a header double-click, which is ignored.
            _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) OnEdit(); };
            Load += async (_, _) => await LoadDataAsync();
        }

        /// <summary>
        /// Finds the DTO by ID rather than by row index, because sorting reorders the rows. Returns
        /// null when there is no current row, no data yet, or no matching ID.
        /// </summary>
        private WarehouseDto? CurrentRow
        {
            get
            {
                var row = _grid.CurrentRow;
                if (row == null || _currentItems == null) return null;
                var id = GridHelper.GetRowValue<int>(_grid, row.Index, "ID");
                return _currentItems.FirstOrDefault(w => w.Id == id);
            }
        }

        private void UpdateActionButtons() => _editBtn.Enabled = CurrentRow != null;

        private async Task LoadDataAsync()
        {
            Cursor = Cursors.WaitCursor;
            try
            {
                var resp = await _api.Api.ListWarehousesAsync(null);
                // A nonzero code or missing data shows the server message and leaves an empty
                // list, so the grid ends up cleared.
                if (resp.Code != 0 || resp.Data == null)
                {
                    MessageBox.Show(resp.Msg, "加载失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    _currentItems = new List<WarehouseDto>();
                }
                else
                {
                    _currentItems = resp.Data.ToList();
                }

                // The grid is cleared first because the bind below runs only for a non-empty list;
                // without this, stale rows would stay after an empty result.
                _grid.DataSource = null;
                if (_currentItems.Count > 0)
                {
                    // The property names become the column names that the width defaults and the
                    // "ID" lookups rely on; IsActive is shown as text.
                    var rows = _currentItems.Select(w => new
                    {
                        ID = w.Id, 编码 = w.Code, 名称 = w.Name, 位置 = w.Location,
                        状态 = w.IsActive ? "启用" : "停用"
                    }).ToList();
                    GridHelper.BindSortable(_grid, rows);
                    // The lambda holds the default widths: ID 70, 编码 140, and 名称 filling the
                    // remaining space.
                    GridColumnsPersistence.Apply(_grid, "warehouses", () =>
                    {
                        if (_grid.Columns.Contains("ID")) _grid.Columns["ID"].Width = 70;
                        if (_grid.Columns.Contains("编码")) _grid.Columns["编码"].Width = 140;
                        if (_grid.Columns.Contains("名称")) _grid.Columns["名称"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                    });
                }

                // Runs after rebinding so the edit button reflects the new current row; it is
                // skipped if the call throws.
                UpdateActionButtons();
            }
            catch (Exception ex)
            {
                // When the call throws, _currentItems and the grid keep their previous contents.
                MessageBox.Show("加载失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>
        /// Returns null after a notice when the grid has no rows. Otherwise it puts the row count
        /// first in the metadata and builds the table from the grid as displayed.
        /// </summary>
        private Documents.TableDocument? BuildDoc()
        {
            if (_grid.Rows.Count == 0)
            {
                MessageBox.Show("当前没有可导出/打印的数据", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return null;
            }
            var doc = Documents.DocumentActions.Create("仓库列表", _session);
            doc.Meta.Insert(0, new Documents.DocMeta("记录数", _grid.Rows.Count.ToString()));
            return Documents.GridDocumentFactory.FromGrid(_grid, doc);
        }

        private void OnAdd()
        {
            using var dlg = new WarehouseCreateDialog(_api);
            // The list reloads only when the dialog reports OK, that is, after a successful save.
            if (dlg.ShowDialog(ParentForm) == DialogResult.OK)
                _ = LoadDataAsync();
        }

        private void OnEdit()
        {
            var w = CurrentRow;
            // Guards the case where no row maps to a DTO, for example before the first load
            // finishes.
            if (w == null) { MessageBox.Show("请先选择一行仓库", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            using var dlg = new WarehouseCreateDialog(_api, w);
            if (dlg.ShowDialog(ParentForm) == DialogResult.OK)
                _ = LoadDataAsync();
        }
    }

    /// <summary>
    /// The same form serves create and edit. Passing a DTO switches it to edit mode, which prefills
    /// the fields and adds an active checkbox.
    /// </summary>
    public sealed class WarehouseCreateDialog : Form
    {
        private readonly ApiClient _api;
        /// <summary>
        /// Null in create mode. In edit mode it holds the ID used by the update call.
        /// </summary>
        private readonly int? _editingId;
        private readonly TextBox _codeBox;
        private readonly TextBox _nameBox;
        private readonly TextBox _locationBox;
        /// <summary>
        /// Only created in edit mode; OnSave uses its presence as the edit-mode flag.
        /// </summary>
        private readonly CheckBox? _activeCheck;
        private readonly PrimaryButton _saveBtn;
        private readonly SecondaryButton _cancelBtn;

        public WarehouseCreateDialog(ApiClient api, WarehouseDto? editing = null)
        {
            _api = api;
            _editingId = editing?.Id;
            var isEdit = editing != null;

            Text = isEdit ? "编辑仓库" : "新建仓库";
            Width = 480;
            // Edit mode is 44 px taller, matching its extra rows of 12 + 32.
            Height = isEdit ? 444 : 400;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            BackColor = UiTheme.BgApp;
            Font = UiTheme.FontDefault;

            // Row 0 is the heading; rows 1–6 are three label/input pairs; edit mode adds a 12 px
            // spacer (row 7) and the checkbox (row 8). A final percent row absorbs the slack,
            // giving 8 or 10 rows.
            var rows = isEdit ? 10 : 8;
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, Padding = new Padding(24, 20, 24, 8),
                ColumnCount = 1, RowCount = rows
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            if (isEdit)
            {
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 12));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            }
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var heading = new Label
            {
                Text = isEdit ? "编辑仓库 · " + editing!.Code : "新建仓库",
                Font = UiTheme.FontHeading, ForeColor = UiTheme.TextPrimary,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft
            };
            layout.Controls.Add(heading, 0, 0);

            // AddField places the label in the row above the one given, so the pairs occupy rows
            // 1/2, 3/4 and 5/6.
            _codeBox = AddField(layout, 2, "编码（必填）", "例如 WH-01");
            _nameBox = AddField(layout, 4, "名称（必填）", "例如 上海主仓");
            _locationBox = AddField(layout, 6, "位置", "例如 上海市浦东新区");

            if (isEdit)
            {
                _activeCheck = new CheckBox
                {
                    Text = "启用（停用后入库/出库/调拨时不可选择该仓库）",
                    Font = UiTheme.FontBody, ForeColor = UiTheme.TextPrimary,
                    Dock = DockStyle.Fill, Checked = editing!.IsActive,
                    FlatStyle = FlatStyle.Flat, AutoSize = false
                };
                layout.Controls.Add(_activeCheck, 0, 8);
            }

            var btnPanel = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = UiTheme.BgApp };
            // Cancel closes the form through its DialogResult. Save has none, so only OnSave sets
            // OK, and only on success.
            _cancelBtn = new SecondaryButton
            {
                Text = "取消", Size = new Size(100, 34),
                Anchor = AnchorStyles.Right, DialogResult = DialogResult.Cancel
            };
            _saveBtn = new PrimaryButton
            {
                Text = isEdit ? "保存" : "创建", Size = new Size(100, 34),
                Anchor = AnchorStyles.Right
            };
            btnPanel.Controls.Add(_saveBtn);
            btnPanel.Controls.Add(_cancelBtn);
            // Save sits 24 px from the right with Cancel 8 px to its left; y = 11 centres the 34
            // px buttons in the 56 px panel.
            btnPanel.Resize += (_, _) =>
            {
                _saveBtn.Location = new Point(btnPanel.Width - 24 - _saveBtn.Width, 11);
                _cancelBtn.Location = new Point(btnPanel.Width - 24 - _saveBtn.Width - 8 - _cancelBtn.Width, 11);
            };

            Controls.Add(layout);
            // btnPanel is added after the Fill layout, so it docks first at the bottom and the
            // layout fills the space above it.
            Controls.Add(btnPanel);
            // Enter triggers save and Esc triggers cancel.
            AcceptButton = _saveBtn;
            CancelButton = _cancelBtn;

            _saveBtn.Click += OnSave;

            if (isEdit)
            {
                _codeBox.Text = editing!.Code;
                _nameBox.Text = editing!.Name;
                // A null location is shown as an empty box.
                _locationBox.Text = editing!.Location ?? "";
            }
        }

        /// <summary>
        /// Puts the label in row-1 and, in the given row, a panel that wraps the input and paints
        /// an underline.
        /// </summary>
        private static TextBox AddField(TableLayoutPanel layout, int row, string label, string placeholder)
        {
            var lbl = new Label
            {
                Text = label, Font = UiTheme.FontSmall,
                ForeColor = UiTheme.TextSecondary, Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.BottomLeft
            };
            var wrap = new Panel
            {
                Dock = DockStyle.Fill, Height = 30,
                BackColor = UiTheme.BgCard
            };
            var tb = UiTheme.MakeLineInput(placeholder);
            wrap.Controls.Add(tb);
            // The underline is drawn 2 px above the bottom edge; it is 2 px thick in the primary
            // colour while the box has focus, and 1 px otherwise.
            wrap.Paint += (_, e) =>
            {
                var g = e.Graphics;
                using var pen = new Pen(tb.Focused ? UiTheme.Primary : UiTheme.BorderStrong, tb.Focused ? 2 : 1);
                g.DrawLine(pen, 0, wrap.Height - 2, wrap.Width, wrap.Height - 2);
            };
            layout.Controls.Add(lbl, 0, row - 1);
            layout.Controls.Add(wrap, 0, row);
            return tb;
        }

        /// <summary>
        /// async void event handler, so every exception is caught inside it.
        /// </summary>
        private async void OnSave(object? sender, EventArgs e)
        {
            // Whitespace-only code or name is rejected before any request is made.
            if (string.IsNullOrWhiteSpace(_codeBox.Text) || string.IsNullOrWhiteSpace(_nameBox.Text))
            {
                MessageBox.Show("编码和名称必填", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var isEdit = _activeCheck != null;
            var actionText = isEdit ? "保存" : "创建";
            try
            {
                _saveBtn.Enabled = false;
                _saveBtn.Text = actionText + "中...";
                // Values are trimmed, a blank location is sent as null, and a new warehouse is
                // always created active.
                var req = new
                {
                    Code = _codeBox.Text.Trim(),
                    Name = _nameBox.Text.Trim(),
                    Location = string.IsNullOrWhiteSpace(_locationBox.Text) ? null : _locationBox.Text.Trim(),
                    IsActive = isEdit ? _activeCheck!.Checked : true
                };
                // _editingId is non-null here, because it and _activeCheck are both set only when
                // editing is given.
                var resp = isEdit
                    ? await _api.Api.UpdateWarehouseAsync(_editingId!.Value, req)
                    : await _api.Api.CreateWarehouseAsync(req);
                // Missing data counts as failure even when the code is 0; the dialog stays open so
                // the user can correct the input.
                if (resp.Code != 0 || resp.Data == null)
                {
                    MessageBox.Show(resp.Msg, actionText + "失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                // The OK result tells the page to reload.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(actionText + "失败：" + ApiErrors.Friendly(ex), "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on every path, including after a successful Close, restoring the button's
                // text and state.
                _saveBtn.Enabled = true;
                _saveBtn.Text = actionText;
            }
        }
    }
}
