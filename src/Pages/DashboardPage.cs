/*
 * Builds a dashboard view with a heading, a row of four statistic cards and a row of four shortcut
 * cards. The constructor lays out a four-row table holding empty placeholder panels. On Load,
 * LoadDataAsync shows a loading label, sends four list requests through ApiClient at once and
 * keeps only their totals. It then fills both placeholders with freshly built cards, falling back
 * to zero counts when loading fails. Clicks anywhere on a shortcut card go to SwitchToNav, which
 * asks the hosting MainForm to select a menu index.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;
using BOMInventoryClient.Forms;
using BOMInventoryClient.Services;
using BOMInventoryClient.Session;
using BOMInventoryClient.Ui;

namespace BOMInventoryClient.Pages;

/// <summary>
/// 仪表盘：统计卡 + 快捷入口。
/// - 统计：并发拉取器件、BOM、仓库、库存批次的总数
/// - 快捷入口：4 个图标卡片，点击跳转到对应左侧菜单
/// </summary>
public sealed class DashboardPage : UserControl
{
    private readonly ApiClient _api;
    private readonly UserSession _session;
    private readonly Panel _cardsRow;
    private readonly Panel _entryRow;
    private readonly Label _loadingLabel;

    public DashboardPage(ApiClient api, UserSession session)
    {
        _api = api;
        _session = session;
        Dock = DockStyle.Fill;
        BackColor = UiTheme.BgApp;

        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(24, 20, 24, 16),
            ColumnCount = 1,
            RowCount = 4,
        };
        // Fixed heights for the heading (36), the stat cards (140) and the shortcut title (36);
        // only the last row stretches, so resizing the window only grows the shortcut cards.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 140));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        // ============ 标题 ============
        var head = new Panel { Dock = DockStyle.Fill };
        var title = new Label
        {
            Text = "仪表盘",
            Font = UiTheme.FontHeading,
            ForeColor = UiTheme.TextPrimary,
            Dock = DockStyle.Left,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoSize = false,
            Width = 200,
        };
        var sub = new Label
        {
            Text = "系统概览与快捷操作",
            Font = UiTheme.FontBody,
            ForeColor = UiTheme.TextSecondary,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
        };
        // WinForms docks the last-added control first, so the 200-pixel title claims the left edge
        // before the Fill subtitle takes what remains; reversing these two adds would let the
        // subtitle cover the whole panel.
        head.Controls.Add(sub);
        head.Controls.Add(title);
        root.Controls.Add(head, 0, 0);

        // ============ 统计卡 ============
        _cardsRow = new Panel { Dock = DockStyle.Fill };
        root.Controls.Add(_cardsRow, 0, 1);

        // ============ 快捷入口标题 ============
        var entryTitle = new Label
        {
            Text = "快捷入口",
            Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold),
            ForeColor = UiTheme.TextPrimary,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
        };
        root.Controls.Add(entryTitle, 0, 2);

        // ============ 快捷入口项 ============
        _entryRow = new Panel { Dock = DockStyle.Fill };
        root.Controls.Add(_entryRow, 0, 3);

        Controls.Add(root);

        // Kept out of the layout here; LoadDataAsync puts it into _cardsRow while requests run and
        // removes it when it clears that row.
        _loadingLabel = new Label
        {
            Text = "加载中...",
            Dock = DockStyle.Fill,
            Font = UiTheme.FontBody,
            ForeColor = UiTheme.TextSecondary,
            TextAlign = ContentAlignment.MiddleCenter,
        };

        // Loading starts when the control is first loaded; awaiting keeps the UI thread free, and
        // the continuation resumes on the UI thread, which the control rebuilding below requires.
        Load += async (_, _) => await LoadDataAsync();
    }

    /// <summary>并发拉取 part / bom / warehouse / batch 总数。</summary>
    private async Task LoadDataAsync()
    {
        // Every call rebuilds the stats row from scratch, so the loading label is the only child
        // while requests are in flight.
        _cardsRow.Controls.Clear();
        _cardsRow.Controls.Add(_loadingLabel);

        // Each count stays 0 unless its response succeeds, so a failed or non-zero-code reply
        // shows as 0 on its card.
        long partCount = 0, bomCount = 0, warehouseCount = 0;
        int batchCount = 0;

        try
        {
            // 并发请求，每个只拿 total
            var partsTask = _api.Api.ListPartsAsync(keyword: null, category_id: null, manufacturer: null, page: 1, page_size: 1);
            var bomsTask = _api.Api.ListBomsAsync(keyword: null, category_code: null, status: null, page: 1, page_size: 1);
            var whTask = _api.Api.ListWarehousesAsync(keyword: null);
            var batchTask = _api.Api.ListBatchesAsync(partId: null, warehouseId: null, page: 1, pageSize: 1);

            // If any request throws, the await rethrows before any assignment below runs, so all
            // four cards show 0 even if the other three succeeded.
            await Task.WhenAll(partsTask, bomsTask, whTask, batchTask);

            // Code 0 is treated as success; the null-conditional skips a null result instead of
            // throwing.
            if (partsTask.Result?.Code == 0 && partsTask.Result.Data is not null)
                partCount = partsTask.Result.Data.Total;
            if (bomsTask.Result?.Code == 0 && bomsTask.Result.Data is not null)
                bomCount = bomsTask.Result.Data.Total;
            if (whTask.Result?.Code == 0 && whTask.Result.Data is not null)
                warehouseCount = whTask.Result.Data.Length;
            // The three counts above are already set here, so if the batch total fails to parse
            // (for example, it is not a 32-bit integer), the exception lands in the catch and only
            // the batch card drops to 0.
            if (batchTask.Result?.Code == 0)
            {
                var d = batchTask.Result.Data;
                // batch 分页结果是未类型化的 JSON，直接读取其中的 total
                if (d is System.Text.Json.JsonElement je && je.TryGetProperty("total", out var te))
                    batchCount = te.GetInt32();
            }
        }
        catch
        {
            // 静默降级：统计拉失败就显示 0，不弹窗
        }

        // 重新填充
        _cardsRow.Controls.Clear();

        // One tuple per card; "N0" adds group separators with no decimals in the current culture,
        // e.g. 12345 becomes "12,345".
        var stats = new (AppIcon icon, string title, string value, Color accent)[]
        {
            (AppIcon.Box,       "器件总数", partCount.ToString("N0"),  UiTheme.Primary),
            (AppIcon.Layers,    "BOM 数量", bomCount.ToString("N0"),   UiTheme.Accent),
            (AppIcon.Warehouse, "仓库数量", warehouseCount.ToString("N0"), UiTheme.Success),
            (AppIcon.Database,  "库存批次", batchCount.ToString("N0"), UiTheme.Warning),
        };

        // 用 TableLayoutPanel 4 等分
        var statsTable = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1 };
        // Four 25% columns split the row evenly whatever the window width.
        for (int i = 0; i < 4; i++) statsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
        statsTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        for (int i = 0; i < stats.Length; i++)
        {
            var card = BuildStatCard(stats[i].icon, stats[i].title, stats[i].value, stats[i].accent);
            statsTable.Controls.Add(card, i, 0);
            // Outer edges get 0 and inner edges 8, so adjacent cards are 16 apart: i=0 gives
            // (0,0,8,0), i=1 gives (8,0,8,0).
            card.Margin = new Padding(i == 0 ? 0 : 8, 0, i == 3 ? 0 : 8, 0);
        }

        _cardsRow.Controls.Add(statsTable);

        // ============ 快捷入口卡（每行 4 个）============
        var entries = new (AppIcon icon, string title, string desc, int navIndex)[]
        {
            (AppIcon.Plus, "新增器件", "录入新的元器件", 1),
            (AppIcon.Layers, "创建 BOM", "建立产品 BOM 结构", 2),
            (AppIcon.Download, "入库", "录入到货批次", 3),
            (AppIcon.Upload, "出库", "领用 / 发料", 4),
        };

        var entryTable = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1 };
        for (int i = 0; i < 4; i++) entryTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
        entryTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        int idx = 0;
        // The foreach variables are fresh on each iteration, so each card's click lambda captures
        // its own navIndex and title.
        foreach (var (icon, title, desc, navIndex) in entries)
        {
            var card = BuildEntryCard(icon, title, desc);
            // Attached after the card is built so its child labels and icon exist and receive the
            // handler too; clicking any part of the card navigates.
            AttachClickToControl(card, (_, _) => SwitchToNav(navIndex, title));
            entryTable.Controls.Add(card, idx, 0);
            // The extra bottom margin of 8 leaves space below the shortcut cards.
            card.Margin = new Padding(idx == 0 ? 0 : 8, 0, idx == 3 ? 0 : 8, 8);
            idx++;
        }

        // Clearing first keeps repeated loads from stacking a second table under the first.
        _entryRow.Controls.Clear();
        _entryRow.Controls.Add(entryTable);
    }

    /// <summary>
    /// FindForm returns the top-level form; navigation only happens when that form is a MainForm,
    /// otherwise a warning is logged and nothing changes.
    /// </summary>
    private void SwitchToNav(int navIndex, string label)
    {
        Serilog.Log.Information("Dashboard 快捷入口点击：{Label} -> NavIndex={Idx}", label, navIndex);
        if (FindForm() is MainForm mf)
        {
            mf.SelectNav(navIndex);
        }
        else
        {
            Serilog.Log.Warning("Dashboard 找不到 MainForm，无法切换到 NavIndex={Idx}", navIndex);
        }
    }

    /// <summary>递归给 ctrl 和所有子控件绑定 Click（用于包含多个 Label 的卡片）</summary>
    private static void AttachClickToControl(Control ctrl, EventHandler handler)
    {
        // Only controls present at call time get the handler; children added later would not
        // respond to clicks.
        ctrl.Click += handler;
        foreach (Control c in ctrl.Controls)
            AttachClickToControl(c, handler);
    }

    /// <summary>
    /// Children are added in reverse order because the last-added control docks first: the icon
    /// strip sits at the very top, the title below it, and the value fills the rest.
    /// </summary>
    private static Panel BuildStatCard(AppIcon icon, string title, string value, Color accent)
    {
        var card = new Panel
        {
            BackColor = UiTheme.BgCard,
            Padding = new Padding(20, 16, 20, 16),
            Dock = DockStyle.Fill,
        };

        // hover 状态变量
        bool hover = false;

        // The captured hover flag is shared by this Paint handler and the mouse handlers below;
        // each flip calls Invalidate so the card repaints with the matching border.
        card.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Subtracting 1 keeps the right and bottom border stroke inside the client area.
            using var rr = UiTheme.RoundRect(new Rectangle(0, 0, card.Width - 1, card.Height - 1), 8);
            using var pen = new Pen(hover ? accent : UiTheme.Border, hover ? 2 : 1);
            g.DrawPath(pen, rr);
            // 左侧色条
            using var accentBrush = new SolidBrush(accent);
            // A 4-pixel color strip runs down the full height of the left edge.
            using var stripPath = UiTheme.RoundRect(new Rectangle(0, 0, 4, card.Height), 2);
            g.FillPath(accentBrush, stripPath);
            // hover 背景提亮
            if (hover)
            {
                // Alpha 8 of 255 gives a faint tint, painted after the border and strip so it lies
                // over both.
                using var bg = new SolidBrush(Color.FromArgb(8, accent));
                g.FillPath(bg, rr);
            }
        };
        // These events come from the card surface itself; moving onto a child label raises the
        // card's MouseLeave, which clears the hover state.
        card.MouseEnter += (_, _) => { hover = true; card.Invalidate(); };
        card.MouseLeave += (_, _) => { hover = false; card.Invalidate(); };

        // 顶部：图标徽章
        var top = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = UiTheme.BgCard };
        // A 40-pixel icon badge is docked left inside the 44-pixel top strip.
        var badge = new GlyphBadge { Icon = icon, Accent = accent, Dock = DockStyle.Left, Width = 40 };
        top.Controls.Add(badge);

        // 标题
        var lblTitle = new Label
        {
            Text = title,
            Font = UiTheme.FontSmall,
            ForeColor = UiTheme.TextSecondary,
            Dock = DockStyle.Top,
            Height = 18,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(8, 0, 0, 0),
        };

        // 大数字
        var lblValue = new Label
        {
            Text = value,
            Font = new Font("Microsoft YaHei UI", 24F, FontStyle.Bold),
            ForeColor = UiTheme.TextPrimary,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(8, 0, 0, 0),
        };

        card.Controls.Add(lblValue);
        card.Controls.Add(lblTitle);
        card.Controls.Add(top);

        return card;
    }

    /// <summary>
    /// Builds a shortcut card with the same structure and hover painting as the stat cards, but
    /// with no color strip and always using the primary color; the click handler is attached by the
    /// caller.
    /// </summary>
    private static Panel BuildEntryCard(AppIcon icon, string title, string desc)
    {
        var card = new Panel
        {
            BackColor = UiTheme.BgCard,
            Padding = new Padding(16),
            Dock = DockStyle.Fill,
            Cursor = Cursors.Hand,
        };

        bool hover = false;

        card.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var rr = UiTheme.RoundRect(new Rectangle(0, 0, card.Width - 1, card.Height - 1), 8);
            using var pen = new Pen(hover ? UiTheme.Primary : UiTheme.Border, hover ? 2 : 1);
            g.DrawPath(pen, rr);
            if (hover)
            {
                // Alpha 12 gives a slightly stronger tint than the stat cards' 8, drawn over the
                // border on hover.
                using var tint = new SolidBrush(Color.FromArgb(12, UiTheme.Primary));
                g.FillPath(tint, rr);
            }
        };
        card.MouseEnter += (_, _) => { hover = true; card.Invalidate(); };
        card.MouseLeave += (_, _) => { hover = false; card.Invalidate(); };

        var top = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = UiTheme.BgCard };
        var badge = new GlyphControl { Icon = icon, IconColor = UiTheme.Primary, Dock = DockStyle.Left, Width = 32, IconRatio = 0.85f };
        top.Controls.Add(badge);

        var lblTitle = new Label
        {
            Text = title,
            Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold),
            ForeColor = UiTheme.TextPrimary,
            Dock = DockStyle.Top,
            Height = 24,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(8, 0, 0, 0),
        };

        var lblDesc = new Label
        {
            Text = desc,
            Font = UiTheme.FontSmall,
            ForeColor = UiTheme.TextSecondary,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(8, 0, 0, 0),
        };

        // Same reverse order as the stat card: icon strip on top, title below it, and the
        // description filling the remaining space.
        card.Controls.Add(lblDesc);
        card.Controls.Add(lblTitle);
        card.Controls.Add(top);

        return card;
    }
}
