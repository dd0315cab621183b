/*
 * Builds the main window: a menu bar, a resizable sidebar with navigation buttons, a rotating
 * promotion card and a user footer, a content area and a status bar. The constructor builds all
 * controls, registers the navigation items and creates the timers. Load then checks the session,
 * refreshes the status text, starts background session hydration and promotion loading, starts the
 * heartbeat and shows page 0. SelectNav creates pages lazily through their factories and caches
 * them by index; re-login and joining an organisation dispose that cache and reset _currentIndex
 * so pages are rebuilt. The rotation timer, RenderAd, ApplyAdImage, NavigateAd and the card's
 * Paint handler all share _adSlides and _adIndex, while the window bounds and sidebar width are
 * saved on closing and restored in the constructor and the Shown handler.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using BOMInventoryClient.Cache;
using BOMInventoryClient.Pages;
using BOMInventoryClient.Services;
using BOMInventoryClient.Session;
using BOMInventoryClient.Ui;
using Serilog;

namespace BOMInventoryClient.Forms;

/// <summary>
/// 主界面：左侧一级菜单 + 右侧工作区 + 底部状态栏。
/// 响应式布局：侧边栏可拖拽调宽 + 持久化、MinimumSize。
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// One API client passed to every page and dialog opened from this form.
    /// </summary>
    private readonly ApiClient _api;
    /// <summary>
    /// Session state: read for the status and footer text, updated by HydrateSessionAsync and
    /// cleared on logout.
    /// </summary>
    private readonly UserSession _session;
    /// <summary>
    /// Shown modally again when the session expires or the user logs out.
    /// </summary>
    private readonly LoginForm _loginForm;
    private readonly LocalCache _cache;

    /// <summary>
    /// Hosts the header, navigation, promotion panel and footer; its Paint handler fills it with
    /// the gradient.
    /// </summary>
    private readonly Panel _sidebar;
    /// <summary>
    /// Holds only the currently selected page; SelectNav clears it and adds the page.
    /// </summary>
    private readonly Panel _content;

    // 侧边栏子面板（用于重新分配背景色 + footer）
    private readonly Panel _sidebarHeader;
    /// <summary>
    /// Fill area between the header and the promotion panel; BuildNavButtons puts the button table
    /// here.
    /// </summary>
    private readonly Panel _navContainer;
    /// <summary>
    /// Bottom strip showing the avatar, user name and organisation, with a divider drawn along its
    /// top edge.
    /// </summary>
    private readonly Panel _sidebarFooter;

    // 广告位面板与控件
    private readonly Panel _adPanel;
    /// <summary>
    /// Title label for text and internal slides; it is hidden while an image slide is shown.
    /// </summary>
    private readonly Label _adTitle;
    private readonly Label _adDesc;
    /// <summary>
    /// Index into _adSlides for the slide being shown. The timer advances it with wrap-around, and
    /// ReloadAdsAsync resets it to 0; readers bounds-check it before use.
    /// </summary>
    private int _adIndex;
    /// <summary>
    /// Rotation timer; the tick stops it once the promotion panel has been disposed.
    /// </summary>
    private System.Windows.Forms.Timer? _adTimer;
    /// <summary>
    /// Static, so every instance downloads promotion images through one client.
    /// </summary>
    private static readonly HttpClient _adImgHttp = new();
    /// <summary>
    /// Downloaded bitmaps keyed by image URL, so a slide shows its image at once when the rotation
    /// returns to it.
    /// </summary>
    private readonly Dictionary<string, Image> _adImageCache = new();

    // 当前广告位内容：Type = text / internal / image
    private (string Type, string Title, string Desc, string Url, string? ImageUrl, string? Target)[] _adSlides = new[]
    {
        ("text", "立创商城", "电子元器件一站式采购\n海量现货 极速发货",  "https://www.szlcsc.com",  (string?)null, (string?)null),
        ("text", "淘宝",     "海量元器件现货\n货比三家不吃亏",            "https://www.taobao.com",  (string?)null, (string?)null),
        ("text", "京东",     "正品电子元件\n品质保障 当日达",              "https://www.jd.com",      (string?)null, (string?)null)
    };

    // 广告 card & badge 控件引用（用于 RenderAd 切换）
    private Panel? _adCard;
    /// <summary>
    /// Nullable because RenderAd guards against being called before these controls exist.
    /// </summary>
    private Label? _adBadge;
    /// <summary>
    /// Full-card picture for image slides; it is created hidden and RenderAd toggles it against the
    /// text labels.
    /// </summary>
    private PictureBox _adImage = null!;

    // 界面布局设置（窗口位置、侧边栏宽度）
    private readonly UiSettings _uiSettings;

    /// <summary>
    /// Builds the entire UI tree. It ends with the session-expiry subscription, which must come
    /// after the timers it uses exist.
    /// </summary>
    public MainForm(ApiClient api, UserSession session, LoginForm loginForm, LocalCache cache)
    {
        _api = api;
        _session = session;
        _loginForm = loginForm;
        _cache = cache;
        // Shared persisted layout settings: window bounds, window state and sidebar width.
        _uiSettings = UiSettings.Instance;

        Text = "BOM 库存管理系统";
        // These size and state values are defaults; stored bounds and state below replace them.
        Width = 1280;
        Height = 800;
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        BackColor = UiTheme.BgApp;
        Font = UiTheme.FontDefault;
        // Keeps the window large enough for the sidebar's 160 px minimum plus the content's 400 px
        // minimum.
        MinimumSize = new Size(1024, 640);
        // 自动保存的窗口位置与状态聚合恢复
        if (!string.IsNullOrEmpty(_uiSettings.WindowBounds))
        {
            // Expects "x,y,w,h", the format the closing handler writes; for example
            // "100,50,1280,800" gives location (100,50) and size 1280×800. If there are not four
            // parts or any part fails to parse, the centred default stays.
            var parts = _uiSettings.WindowBounds.Split(',');
            if (parts.Length == 4 && int.TryParse(parts[0], out var x) && int.TryParse(parts[1], out var y)
                && int.TryParse(parts[2], out var w) && int.TryParse(parts[3], out var h))
            {
                // Manual start is needed, or CenterScreen would override the restored Location.
                StartPosition = FormStartPosition.Manual;
                Location = new Point(x, y);
                Width = w;
                Height = h;
            }
        }
        // A missing or unparsable state keeps Maximized. The closing handler writes Normal instead
        // of Minimized.
        if (Enum.TryParse<FormWindowState>(_uiSettings.WindowState, out var ws))
            WindowState = ws;

        // If icon extraction fails, the form keeps its default icon.
        try
        {
            Icon = Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
        }
        catch { /* ignore */ }

        // 顶部菜单：账户 / 系统 / 管理 / 帮助
        var menu = new MenuStrip
        {
            BackColor = UiTheme.BgApp,
            Font = UiTheme.FontDefault
        };

        // The & marks the access key, so Alt+A opens this menu.
        var accountMenu = new ToolStripMenuItem("账户(&A)");
        var accountSettings = new ToolStripMenuItem("账户设置…");
        accountSettings.Click += (_, _) => OpenAccountSettings();
        var accountJoinOrg = new ToolStripMenuItem("加入组织…");
        accountJoinOrg.Click += (_, _) => JoinOrganization();
        var accountLogoutItem = new ToolStripMenuItem("注销并重新登录");
        accountLogoutItem.Click += (_, _) => LogoutAndShowLogin();
        var accountExitItem = new ToolStripMenuItem("退出");
        accountExitItem.Click += (_, _) => Close();
        accountMenu.DropDownItems.Add(accountSettings);
        accountMenu.DropDownItems.Add(accountJoinOrg);
        accountMenu.DropDownItems.Add(new ToolStripSeparator());
        accountMenu.DropDownItems.Add(accountLogoutItem);
        accountMenu.DropDownItems.Add(accountExitItem);
        menu.Items.Add(accountMenu);

        var systemMenu = new ToolStripMenuItem("系统(&S)");
        // The using declarations dispose the dialog and its page once ShowDialog returns, so each
        // opening builds a fresh page.
        systemMenu.DropDownItems.Add("组织成员", null, (_, _) =>
        {
            using var page = new OrganizationMembersPage(_api, _session);
            page.Dock = DockStyle.Fill;
            using var form = new Form
            {
                Text = "组织成员",
                Width = 960,
                Height = 640,
                StartPosition = FormStartPosition.CenterParent,
                BackColor = UiTheme.BgApp
            };
            form.Controls.Add(page);
            form.ShowDialog(this);
        });
        systemMenu.DropDownItems.Add("操作日志", null, (_, _) =>
        {
            using var page = new OperationLogsPage(_api, _session);
            page.Dock = DockStyle.Fill;
            using var form = new Form
            {
                Text = "操作日志",
                Width = 960,
                Height = 640,
                StartPosition = FormStartPosition.CenterParent,
                BackColor = UiTheme.BgApp
            };
            form.Controls.Add(page);
            form.ShowDialog(this);
        });
        // Modal dictionary editor for the lists of material types and packages.
        systemMenu.DropDownItems.Add("字典管理（物料类型/封装）…", null, (_, _) =>
        {
            using var dlg = new Dialogs.DictManageDialog(_api);
            dlg.ShowDialog(this);
        });
        menu.Items.Add(systemMenu);

        var manageMenu = new ToolStripMenuItem("管理(&M)");
        // Each management item opens a new page in a modal window through OpenManagePage; these
        // pages are not stored in _pageCache.
        manageMenu.DropDownItems.Add("仓库管理…", null, (_, _) => OpenManagePage("仓库管理",
            () => new WarehousesPage(_api, _session)));
        manageMenu.DropDownItems.Add("供应商…", null, (_, _) => OpenManagePage("供应商",
            () => new SuppliersPage(_api, _session)));
        manageMenu.DropDownItems.Add("库存调拨…", null, (_, _) => OpenManagePage("库存调拨",
            () => new TransferPage(_api, _session)));
        manageMenu.DropDownItems.Add("库存盘点…", null, (_, _) => OpenManagePage("库存盘点",
            () => new StocktakingPage(_api, _session)));
        menu.Items.Add(manageMenu);

        var helpMenu = new ToolStripMenuItem("帮助(&H)");
        helpMenu.DropDownItems.Add("使用说明", null, (_, _) =>
        {
            using var dlg = new Dialogs.UserGuideDialog();
            dlg.ShowDialog(this);
        });
        helpMenu.DropDownItems.Add(new ToolStripSeparator());
        helpMenu.DropDownItems.Add("问题反馈 / 建议...", null, (_, _) =>
        {
            using var dlg = new FeedbackDialog(_api);
            dlg.ShowDialog(this);
        });
        helpMenu.DropDownItems.Add(new ToolStripSeparator());
        // An async lambda, so the menu click returns while the update check runs.
        helpMenu.DropDownItems.Add("检查更新", null, async (_, _) =>
        {
            await UpdateService.CheckForUpdateInteractiveAsync("bom-inventory-client");
        });
        helpMenu.DropDownItems.Add("关于...", null, (_, _) =>
        {
            // The version text comes from the assembly version, reduced to three parts by
            // GetAppVersion.
            MessageBox.Show($"BOM 库存管理系统 {GetAppVersion()}\n电子元器件 BOM 与库存管理",
                "关于", MessageBoxButtons.OK, MessageBoxIcon.Information);
        });
        menu.Items.Add(helpMenu);
        // Registers the strip as the form's main menu so its access keys work.
        MainMenuStrip = menu;

        // 侧边栏：渐变背景 + 菜单 + 底部状态
        _sidebar = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = UiTheme.BgSidebar
        };
        // The gradient is drawn on Paint; the header and footer are transparent so it shows
        // through them.
        _sidebar.Paint += DrawSidebarBackground;

        // Header：Logo 独立一行，Slogan 作为标签说明文字
        _sidebarHeader = new Panel
        {
            Dock = DockStyle.Top,
            Height = 76,
            BackColor = Color.Transparent
        };

        // Has no child controls; everything in it is drawn by DrawBrandLogoSidebar.
        var logoLine = new Panel
        {
            Dock = DockStyle.Top,
            Height = 36,
            Padding = new Padding(20, 8, 0, 0),
            BackColor = Color.Transparent
        };
        logoLine.Paint += DrawBrandLogoSidebar;

        var sloganLabel = new Label
        {
            Text = "库存管理系统",
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular),
            ForeColor = UiTheme.TextOnSidebar,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(20, 0, 0, 0)
        };

        // WinForms docks controls in reverse order of addition. The logo line, added last, takes
        // the top 36 px and the slogan fills the remaining 40 px of the 76 px header.
        _sidebarHeader.Controls.Add(sloganLabel);
        _sidebarHeader.Controls.Add(logoLine);

        // 导航容器（中间留白区，自动排列菜单按钮）
        _navContainer = new Panel { Dock = DockStyle.Fill };

        // 底部状态区：改用 TableLayoutPanel（2列2行）精简
        _sidebarFooter = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 64,
            BackColor = Color.Transparent
        };
        // Draws a one-pixel divider across the footer's top, inset 16 px from each side.
        _sidebarFooter.Paint += (_, e) =>
        {
            var g = e.Graphics;
            // 顶部分格线
            using var pen = new Pen(Color.FromArgb(51, 65, 85), 1f);
            g.DrawLine(pen, 16, 0, _sidebarFooter.Width - 16, 0);
        };

        var footerGrid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(20, 8, 16, 10),
            ColumnCount = 2,
            RowCount = 2
        };
        // Column 0 is a fixed 36 px for the avatar and column 1 takes the rest; the two rows split
        // the height equally.
        footerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 36));
        footerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        footerGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        footerGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

        var footerAvatar = new GlyphControl
        {
            Icon = AppIcon.User,
            IconColor = Color.White,
            Dock = DockStyle.Fill
        };

        // Bottom-aligned in the upper row, while the organisation label is top-aligned in the
        // lower row, so the two lines sit together around the middle.
        _footerUserLabel = new Label
        {
            Text = "",
            Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Bold),
            ForeColor = Color.White,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.BottomLeft
        };

        _footerOrgLabel = new Label
        {
            Text = "",
            Font = UiTheme.FontSmall,
            ForeColor = UiTheme.TextOnSidebar,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.TopLeft
        };

        footerGrid.Controls.Add(footerAvatar, 0, 0);
        // The avatar spans both rows so it is centred beside both labels.
        footerGrid.SetRowSpan(footerAvatar, 2);
        footerGrid.Controls.Add(_footerUserLabel, 1, 0);
        footerGrid.Controls.Add(_footerOrgLabel, 1, 1);
        _sidebarFooter.Controls.Add(footerGrid);

        // 侧边栏底部广告位
        // 点击跳转到对应广告的跳转链接，6 秒自动切换
        _adPanel = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 156,
            BackColor = UiTheme.BgSidebar,
            Padding = new Padding(12, 8, 12, 8)
        };
        // 广告卡片：圆角描边
        var adCard = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    Padding = new Padding(12, 10, 8, 20),
                    ColumnCount = 1, RowCount = 3,
                    BackColor = Color.FromArgb(30, 41, 59)
                };
        // Row 0 holds the 22 px badge and row 1 the 32 px title; row 2 takes what is left. The
        // card's 20 px bottom padding leaves room for the page dots drawn at Height − 15.
        adCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));                    // 行 0：⭐ Badge
        adCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));                    // 行 1：标题
        adCard.RowStyles.Add(new RowStyle(SizeType.Percent, 100));                                // 行 2：描述
        _adBadge = new Label
        {
            Text = "✦ 采购推荐 · 点击访问",
            Font = new Font("Microsoft YaHei UI", 8F, FontStyle.Bold),
            ForeColor = UiTheme.Primary,
            BackColor = adCard.BackColor,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft
        };
        // Starts on the first built-in slide; RenderAd overwrites this text from the current
        // slide.
        _adTitle = new Label
        {
            Text = _adSlides[0].Title,
            Font = new Font("Microsoft YaHei UI", 11.5F, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = adCard.BackColor,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft
        };
        _adDesc = new Label
        {
            Text = _adSlides[0].Desc,
            Font = UiTheme.FontSmall,
            ForeColor = UiTheme.TextOnSidebar,
            BackColor = adCard.BackColor,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.TopLeft
        };
        // 图片广告用 PictureBox（RowSpan 3 占满卡片）
        _adImage = new PictureBox
        {
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = adCard.BackColor,
            Visible = false,
            Margin = new Padding(1)
        };
        // The image is put in cell (0,0) and spans all three rows, so it overlays the badge, title
        // and description. BringToFront keeps it on top whenever it is visible.
        adCard.Controls.Add(_adBadge, 0, 0);
        adCard.Controls.Add(_adTitle, 0, 1);
        adCard.Controls.Add(_adDesc, 0, 2);
        adCard.Controls.Add(_adImage, 0, 0);
        adCard.SetRowSpan(_adImage, 3);
        _adImage.BringToFront();
        // Draws a rounded border every time, then page dots unless the current slide is an image
        // or the list is empty.
        adCard.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // 圆角描边
            using var path = UiTheme.RoundRect(new Rectangle(0, 0, adCard.Width - 1, adCard.Height - 1), 10);
            using var pen = new Pen(Color.FromArgb(51, 65, 85), 1f);
            g.DrawPath(pen, path);
            // 图片广告或无广告时不绘制底部分页点
            if ((_adIndex >= 0 && _adIndex < _adSlides.Length && _adSlides[_adIndex].Type == "image")
                || _adSlides.Length == 0)
                return;
            // Each dot is 5 px wide with a 6 px gap. With three slides the dots need 3×5 + 2×6 =
            // 27 px; on a 200 px card dotX is 86 and the dots start at 86, 97 and 108.
            var dotsWidth = _adSlides.Length * 5 + (_adSlides.Length - 1) * 6;
            var dotX = (adCard.Width - dotsWidth) / 2;
            // Places the dots 15 px above the bottom edge, inside the card's bottom padding.
            var dotY = adCard.Height - 15;
            for (int d = 0; d < _adSlides.Length; d++)
            {
                // The dot for the current slide uses the primary colour and the others a muted
                // grey.
                using var dotBrush = new SolidBrush(d == _adIndex ? UiTheme.Primary : Color.FromArgb(71, 85, 105));
                g.FillEllipse(dotBrush, dotX + d * 11, dotY, 5, 5);
            }
        };
        // Stored so RenderAd can reach the card; until this assignment RenderAd returns early.
        _adCard = adCard;
        // Every child forwards its click, because clicks on a label or picture do not reach the
        // card underneath.
        adCard.Click += (_, _) => NavigateAd();
        _adTitle.Click += (_, _) => NavigateAd();
        _adDesc.Click += (_, _) => NavigateAd();
        _adBadge.Click += (_, _) => NavigateAd();
        _adImage.Click += (_, _) => NavigateAd();
        _adPanel.Controls.Add(adCard);

        // 6 秒轮播
        _adTimer = new System.Windows.Forms.Timer { Interval = 6000 };
        // Runs on the UI thread, as WinForms timers do.
        _adTimer.Tick += (_, _) =>
        {
            // Once the panel is gone the timer stops itself rather than render into disposed
            // controls.
            if (_adPanel.IsDisposed)
            {
                _adTimer!.Stop();
                return;
            }
            // The modulo wraps the index: with three slides, index 2 advances to 0.
            if (_adSlides.Length == 0) return;
            _adIndex = (_adIndex + 1) % _adSlides.Length;
            RenderAd();
        };
        _adTimer.Start();

        // 初始化渲染广告
        RenderAd();

        // Docked in reverse order: the header takes the top, then the footer the bottom, the
        // promotion panel sits above the footer, and the navigation fills what remains.
        _sidebar.Controls.Add(_navContainer);
        _sidebar.Controls.Add(_adPanel);
        _sidebar.Controls.Add(_sidebarFooter);
        _sidebar.Controls.Add(_sidebarHeader);

        // 右侧工作区
        _content = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = UiTheme.BgApp,
            Padding = new Padding(0)
        };

        // 底部状态栏
        var status = new StatusStrip
        {
            BackColor = UiTheme.BgApp,
            Font = UiTheme.FontSmall,
            Padding = new Padding(8, 4, 8, 4)
        };
        // These status fields are assigned here but declared after the constructor.
        _status = status;
        // Spring makes the user label take the free width, pushing the organisation and clock to
        // the right.
        _userLabel = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft, ForeColor = UiTheme.TextSecondary };
        _orgLabel = new ToolStripStatusLabel { TextAlign = ContentAlignment.MiddleRight, ForeColor = UiTheme.TextSecondary };
        _timeLabel = new ToolStripStatusLabel { TextAlign = ContentAlignment.MiddleRight, ForeColor = UiTheme.TextSecondary };
        status.Items.Add(_userLabel);
        status.Items.Add(new ToolStripStatusLabel("  |  ") { ForeColor = UiTheme.BorderStrong });
        status.Items.Add(_orgLabel);
        status.Items.Add(new ToolStripStatusLabel("  |  ") { ForeColor = UiTheme.BorderStrong });
        status.Items.Add(_timeLabel);

        // 响应式布局：sidebar 和 content 用 SplitContainer，可拖拽调宽
        _split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Vertical,
            FixedPanel = FixedPanel.Panel1,
            SplitterWidth = 4,
            BackColor = UiTheme.BorderStrong
        };
        // The sidebar goes in the fixed Panel1, so resizing the window changes only the content
        // width.
        _split.Panel1.Controls.Add(_sidebar);
        _split.Panel2.Controls.Add(_content);

        // The menu, added last, docks at the top first, the status strip takes the bottom, and the
        // split container fills the rest.
        Controls.Add(_split);
        Controls.Add(status);
        Controls.Add(menu);

        // Sets docking after the strips are added; the form lays them out as described above.
        menu.Dock = DockStyle.Top;
        status.Dock = DockStyle.Bottom;

        // Authentication is checked in Load rather than here, so an unauthenticated form is closed
        // once it starts showing.
        Load += OnMainFormLoad;
        // Runs after the window has its real size, so the stored width can be clamped against the
        // actual split width.
        Shown += (_, _) =>
        {
            // 恢复侧边栏宽度
            _split.SplitterDistance = _uiSettings.SidebarWidth;
            _split.Panel1MinSize = 160;
            _split.Panel2MinSize = 400;
            // Keeps the distance between 160 and width − 400 − 4. For a 1280 px split the upper
            // bound is 876, so a stored 1000 becomes 876 and a stored 100 becomes 160. Math.Max
            // keeps the upper bound at least 160 on narrow windows, so Clamp never receives min >
            // max.
            _split.SplitterDistance = Math.Clamp(_split.SplitterDistance, _split.Panel1MinSize, Math.Max(_split.Panel1MinSize, _split.Width - _split.Panel2MinSize - _split.SplitterWidth));
        };

        // 关闭时保存窗口状态与侧边栏宽度
        FormClosing += OnMainFormClosingSaveLayout;

        // Must precede BuildNavButtons, which sizes its table and creates buttons from _navItems.
        RegisterNavItems();
        BuildNavButtons();

        // Created stopped. Load and a successful re-login start it; logout and the re-login flow
        // stop it.
        _heartbeat = new System.Windows.Forms.Timer { Interval = 60_000 };
        _heartbeat.Tick += OnHeartbeatTick;

        // The clock shows minutes only, so a 30-second tick keeps it at most about half a minute
        // behind.
        var clockTimer = new System.Windows.Forms.Timer { Interval = 30_000 };
        clockTimer.Tick += (_, _) => UpdateClock();
        clockTimer.Start();
        UpdateClock();

        // The event may be raised away from the UI thread; OnSessionExpired marshals back with
        // BeginInvoke.
        _session.SessionExpired += OnSessionExpired;
    }
    private readonly Label _footerUserLabel;
    private readonly Label _footerOrgLabel;
    private readonly StatusStrip _status;
    private readonly ToolStripStatusLabel _userLabel;
    private readonly ToolStripStatusLabel _orgLabel;
    private readonly ToolStripStatusLabel _timeLabel;
    /// <summary>
    /// Session keep-alive timer that drives OnHeartbeatTick once a minute.
    /// </summary>
    private readonly System.Windows.Forms.Timer _heartbeat;
    private readonly List<NavItem> _navItems = new();
    private readonly List<NavButton> _navButtons = new();
    /// <summary>
    /// Pages built by SelectNav, keyed by navigation index; a page stays alive after being switched
    /// away from.
    /// </summary>
    private readonly Dictionary<int, UserControl> _pageCache = new();
    /// <summary>
    /// −1 means no page is selected, so the next SelectNav call always builds or attaches a page.
    /// </summary>
    private int _currentIndex = -1;
    /// <summary>
    /// Re-entrancy flag for ShowLoginDialogAndContinue: 1 while a login dialog flow is running, 0
    /// otherwise, switched with Interlocked.Exchange.
    /// </summary>
    private int _reloginBusy;

    /// <summary>
    /// Factory receives this form, though every registered factory ignores it; Enabled is copied to
    /// the button.
    /// </summary>
    private record NavItem(AppIcon Icon, string Title, Func<MainForm, UserControl> Factory, bool Enabled);

    /// <summary>
    /// The insertion order sets each page's index, which _adNavIndex relies on: dashboard 0 through
    /// locations 6.
    /// </summary>
    private void RegisterNavItems()
    {
        _navItems.Add(new NavItem(AppIcon.Chart, "仪表盘", _ => new DashboardPage(_api, _session), Enabled: true));
        _navItems.Add(new NavItem(AppIcon.Box, "器件库", _ => new PartsPage(_api, _session), Enabled: true));
        _navItems.Add(new NavItem(AppIcon.Layers, "BOM 管理", _ => new BomListPage(_api, _session), Enabled: true));
        _navItems.Add(new NavItem(AppIcon.Download, "入库单", _ => new InboundPage(_api, _session), Enabled: true));
        _navItems.Add(new NavItem(AppIcon.Upload, "出库单", _ => new OutboundPage(_api), Enabled: true));
        _navItems.Add(new NavItem(AppIcon.Database, "库存查询", _ => new InventoryQueryPage(_api, _session), Enabled: true));
        _navItems.Add(new NavItem(AppIcon.Layers, "库位汇总", _ => new LocationsSummaryPage(_api, _session), Enabled: true));
    }

    /// <summary>
    /// Hosts a freshly built page in a modal 1100×720 window; both are disposed when the dialog
    /// closes.
    /// </summary>
    private void OpenManagePage(string title, Func<UserControl> factory)
    {
        using var page = factory();
        page.Dock = DockStyle.Fill;
        using var form = new Form
        {
            Text = title, Width = 1100, Height = 720,
            StartPosition = FormStartPosition.CenterParent,
            BackColor = UiTheme.BgApp
        };
        form.Controls.Add(page);
        form.ShowDialog(this);
    }

    /// <summary>
    /// One 44 px row per item in an auto-sizing table docked at the top. Seven items give 7×44 + 24
    /// px of padding = 332 px.
    /// </summary>
    private void BuildNavButtons()
    {
        // 使用 TableLayoutPanel 自然布局，每行一个按钮
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Padding = new Padding(8, 12, 8, 12),
            ColumnCount = 1,
            RowCount = _navItems.Count,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink
        };
        for (int i = 0; i < _navItems.Count; i++)
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));

        for (int i = 0; i < _navItems.Count; i++)
        {
            var item = _navItems[i];
            var btn = new NavButton
            {
                Text = item.Title,
                Icon = item.Icon,
                Dock = DockStyle.Fill,
                Height = 40,
                Margin = new Padding(0, 2, 0, 2),
                Enabled = item.Enabled,
                Tag = i
            };
            btn.Click += OnNavClick;
            _navButtons.Add(btn);
            layout.Controls.Add(btn, 0, i);
        }
        _navContainer.Controls.Add(layout);
    }

    private void OnNavClick(object? sender, EventArgs e)
    {
        // Clicks from anything other than a button with an int Tag are ignored.
        if (sender is NavButton b && b.Tag is int idx) SelectNav(idx);
    }

    /// <summary>内部广告 Target 到导航索引的映射。</summary>
    private static readonly Dictionary<string, int> _adNavIndex = new()
    {
        ["dashboard"] = 0,
        ["parts"] = 1,
        ["bom"] = 2,
        ["inbound"] = 3,
        ["outbound"] = 4,
        ["inventory"] = 5,
        ["locations"] = 6
    };

    /// <summary>拉取 admin 维护的最新广告位并更新轮播（无数据则保留默认广告）。</summary>
    private async Task ReloadAdsAsync()
    {
        // Any failure is logged and the current slides stay in place.
        try
        {
            var snapshot = await _api.Api.ListPromotionsAsync();
            var data = snapshot?.Data;
            // A missing or empty response keeps the slides already showing.
            if (data == null || data.Length == 0) return;
            // Drops inactive entries and treats a blank type as text. An image slide needs an
            // image URL, an internal slide needs a target known to _adNavIndex or to NavigateAd's
            // switch, and any other type needs a link URL.
            var slides = data
                .Where(p => p != null && p.IsActive)
                .Select(p => (
                    Type: string.IsNullOrWhiteSpace(p.AdType) ? "text" : p.AdType,
                    Title: p.Title ?? "",
                    Desc: p.Description ?? "",
                    Url: p.Url,
                    ImageUrl: p.ImageUrl,
                    Target: p.Target
                ))
                .Where(s => s.Type switch
                {
                    "image" => !string.IsNullOrWhiteSpace(s.ImageUrl),
                    "internal" => !string.IsNullOrWhiteSpace(s.Target)
                                  && (_adNavIndex.ContainsKey(s.Target!)
                                      || s.Target is "warehouses" or "suppliers" or "transfer" or "stocktaking"),
                    _ => !string.IsNullOrWhiteSpace(s.Url)
                })
                .ToArray();
            // If every entry was filtered out, the current slides are kept.
            if (slides.Length == 0) return;
            // The new list replaces the old one and rotation restarts at its first slide.
            _adSlides = slides;
            _adIndex = 0;
            if (_adPanel.IsDisposed) return;
            // Marshals to the UI thread if the continuation did not resume there.
            if (InvokeRequired)
                BeginInvoke(new Action(() => RenderAd()));
            else
                RenderAd();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "拉取广告位失败，使用内置默认广告");
        }
    }

    /// <summary>根据当前广告切换标题/描述/徽章/鼠标光标与图片显示。
    /// 图片广告时隐藏文本控件且不显示分页点；文本广告时隐藏 PictureBox。
    /// </summary>
    private void RenderAd()
    {
        // 防御：控件尚未构造时直接返回
        if (_adCard == null || _adBadge == null || _adImage == null)
            return;
        // An empty list or an out-of-range index hides the picture and repaints the card; the text
        // labels keep their last content.
        if (_adSlides.Length == 0 || _adIndex < 0 || _adIndex >= _adSlides.Length)
        {
            _adImage.Visible = false;
            _adCard.Invalidate();
            return;
        }
        var (type, title, desc, url, imageUrl, target) = _adSlides[_adIndex];
        // A slide counts as an image only if it also has a non-blank image URL; otherwise it falls
        // back to the text layout.
        var isImage = type == "image" && !string.IsNullOrWhiteSpace(imageUrl);
        // Image slides show a hand cursor only when they have a link URL; text and internal slides
        // always do.
        var cursor = (isImage ? !string.IsNullOrWhiteSpace(url) : true) ? Cursors.Hand : Cursors.Default;
        if (isImage)
        {
            // 图片广告：完全隐藏文本控件，不占用空间、不显示底部分页点
            _adBadge.Visible = false;
            _adTitle.Visible = false;
            _adDesc.Visible = false;
            _adImage.Visible = true;
            _adImage.BringToFront();
            // 使用缓存或异步加载图片
            if (!string.IsNullOrWhiteSpace(imageUrl))
            {
                // A cache hit shows the image at once. On a miss the old picture is cleared and a
                // download starts without awaiting it; ApplyAdImage shows the result only if this
                // slide is still current.
                if (_adImageCache.TryGetValue(imageUrl, out var cached))
                {
                    _adImage.Image = cached;
                }
                else
                {
                    _adImage.Image = null;
                    _ = LoadAdImageAsync(imageUrl);
                }
            }
        }
        else
        {
            _adImage.Visible = false;
            _adBadge.Visible = true;
            _adTitle.Visible = true;
            _adDesc.Visible = true;
            // Internal slides get the shortcut badge and all others the purchasing badge.
            _adBadge.Text = type == "internal" ? "✦ 快捷入口 · 点击进入" : "✦ 采购推荐 · 点击访问";
            _adTitle.Text = title;
            _adDesc.Text = desc;
        }
        _adCard.Cursor = cursor;
        _adBadge.Cursor = cursor;
        _adTitle.Cursor = cursor;
        _adDesc.Cursor = cursor;
        _adImage.Cursor = cursor;
        // Repaints the card so the border and dots match the new _adIndex.
        _adCard.Invalidate();
    }

    /// <summary>异步下载图片并放入缓存，完成后切回当前广告显示。</summary>
    private async Task LoadAdImageAsync(string url)
    {
        try
        {
            // Checked again, as another download of the same URL may have finished since RenderAd
            // looked.
            if (_adImageCache.TryGetValue(url, out var cached))
            {
                ApplyAdImage(url, cached);
                return;
            }
            var bytes = await _adImgHttp.GetByteArrayAsync(url);
            // Image.FromStream needs its stream for the image's lifetime, so the picture is copied
            // into a separate Bitmap. That lets the stream and the source image be disposed here.
            using var ms = new MemoryStream(bytes);
            using var src = Image.FromStream(ms);
            var bmp = new Bitmap(src);
            _adImageCache[url] = bmp;
            ApplyAdImage(url, bmp);
        }
        catch (Exception ex)
        {
            // Nothing is cached on failure, so the download is tried again the next time this
            // slide comes round.
            Log.Warning(ex, "广告图片加载失败：{Url}", url);
        }
    }

    /// <summary>若当前广告仍对应该 URL 则把图片贴进去；非 UI 线程时切回 UI 线程。</summary>
    private void ApplyAdImage(string url, Image img)
    {
        if (IsDisposed || _adImage == null || _adPanel.IsDisposed) return;
        if (InvokeRequired)
        {
            // Re-enters itself on the UI thread, where the checks below and the assignment run.
            BeginInvoke(new Action(() => ApplyAdImage(url, img)));
            return;
        }
        // Does nothing if the picture is hidden because a text slide is now showing.
        if (!_adImage.Visible || _adIndex < 0 || _adIndex >= _adSlides.Length)
            return;
        // Drops an image that belongs to another slide: if the timer moved from slide A to slide B
        // while A's image was downloading, A's image is not shown over B.
        if (_adSlides[_adIndex].ImageUrl != url) return;
        _adImage.Image = img;
    }

    /// <summary>点击当前广告：external 打开浏览器、internal 切换内部页面。</summary>
    private void NavigateAd()
    {
        // Nothing happens on an empty list or an out-of-range index.
        if (_adSlides.Length == 0 || _adIndex < 0 || _adIndex >= _adSlides.Length) return;
        var (type, _, _, url, _, target) = _adSlides[_adIndex];
        if (type == "internal" && !string.IsNullOrWhiteSpace(target))
        {
            // Targets in _adNavIndex switch the main content to that page.
            if (_adNavIndex.TryGetValue(target, out var idx))
            {
                SelectNav(idx);
                return;
            }
            // The management targets open their modal windows; any other target does nothing.
            switch (target)
            {
                case "warehouses":
                    OpenManagePage("仓库管理", () => new WarehousesPage(_api, _session));
                    break;
                case "suppliers":
                    OpenManagePage("供应商", () => new SuppliersPage(_api, _session));
                    break;
                case "transfer":
                    OpenManagePage("库存调拨", () => new TransferPage(_api, _session));
                    break;
                case "stocktaking":
                    OpenManagePage("库存盘点", () => new StocktakingPage(_api, _session));
                    break;
            }
        }
        else if (!string.IsNullOrWhiteSpace(url))
        {
            // 只允许打开 http/https 链接
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                return;
            // UseShellExecute hands the URL to the shell, which opens it in the default browser.
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // If launching fails, the error message is shown instead of being thrown.
                MessageBox.Show(this, "无法打开链接：" + ex.Message, "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }

    private void RefreshStatusBar()
    {
        // Prefers the display name, then the username, then a not-logged-in placeholder.
        var user = string.IsNullOrWhiteSpace(_session.DisplayName)
            ? (_session.Username ?? "(未登录)")
            : _session.DisplayName;
        // Falls back to the organisation ID when no name is known; for example, a blank name with
        // ID 5 gives the ID label followed by 5, and no ID gives "-".
        var org = string.IsNullOrWhiteSpace(_session.CurrentOrgName)
            ? ($"组织 ID: {_session.CurrentOrgId?.ToString() ?? "-"}")
            : _session.CurrentOrgName;
        _userLabel.Text = user;
        // The status bar adds an organisation prefix; the footer shows the bare name.
        _orgLabel.Text = "组织：" + org;
        _footerUserLabel.Text = user;
        _footerOrgLabel.Text = org;
    }

    private void OpenAccountSettings()
    {
        using var dlg = new AccountSettingsDialog(_api, _session);
        dlg.ShowDialog(this);
        // The labels are refreshed only when the dialog reports a profile change or an
        // organisation rename.
        if (dlg.ProfileChanged || dlg.OrgRenamed)
            RefreshStatusBar();
    }

    /// <summary>进入主窗口后从 /auth/me 拉取用户与组织信息，刷新会话与状态栏。</summary>
    private async Task HydrateSessionAsync()
    {
        try
        {
            // Runs in the background after Load or a join; the result updates the session and then
            // the labels.
            var me = await _api.Api.GetMeAsync();
            // Stops on a non-zero result code, a missing user payload or a disposed form.
            if (me.Code != 0 || me.Data is not { } user || IsDisposed) return;

            _session.UpdateUser(user.Id, user.Username, user.Email, user.DisplayName);

            // Keeps the current organisation but takes its role and name from the server's list;
            // if the organisation is not in the list, the session keeps its existing values.
            if (_session.CurrentOrgId is { } orgId)
            {
                var match = Array.Find(user.Organizations ?? Array.Empty<OrgDto>(), o => o.Id == orgId);
                if (match is not null)
                    _session.SetCurrentOrg(match.Id, match.Role, match.Name);
            }

            // Saves the hydrated session to disk.
            _session.PersistToDisk();

            // Updates the labels through BeginInvoke so they change on the UI thread; this needs a
            // window handle.
            if (IsHandleCreated && !IsDisposed)
                BeginInvoke(new Action(RefreshStatusBar));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "HydrateSession 获取 /auth/me 失败");
        }
    }

    private void UpdateClock()
    {
        // Local time to the minute; the clock timer calls it every 30 s.
        _timeLabel.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
    }

    private void JoinOrganization()
    {
        using var dlg = new Pages.JoinOrgDialog(_api);
        // Does nothing if the dialog is cancelled or reports no organisation ID.
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.JoinedOrgId is not { } orgId)
            return;

        // The new organisation's name is unknown here, so the labels show its ID until hydration
        // fills in the name.
        _session.SetCurrentOrg(orgId, dlg.JoinedRole, null);
        RefreshStatusBar();

        // Not awaited, so the page reset and the confirmation below run while /auth/me is loading.
        HydrateSessionAsync();
        // Pages were built for the old organisation. Disposing and clearing the cache and index
        // makes dashboard rebuild under the newly joined one.
        foreach (var cached in _pageCache.Values) cached.Dispose();
        _pageCache.Clear();
        _currentIndex = -1;
        // Because _currentIndex is −1, SelectNav(0) builds a new dashboard.
        SelectNav(0);

        MessageBox.Show("已成功加入组织，当前已切换到新组织。\n如界面显示异常，请注销后重新登录。",
            "加入成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private async void LogoutAndShowLogin()
    {
        // Stopping the heartbeat first keeps it from refreshing or expiring the session while
        // logout runs.
        _heartbeat.Stop();
        // The server is told to log out only when there is a refresh token; a failure there still
        // leads to the local clear.
        if (_session.IsAuthenticated && !string.IsNullOrEmpty(_session.RefreshToken))
        {
            try { await _api.Api.LogoutAsync(new RefreshRequest(_session.RefreshToken)); }
            catch { /* 无所谓，本地清空即可 */ }
        }
        // The session is cleared locally before the login dialog is shown.
        _session.Clear();
        ShowLoginDialogAndContinue();
    }

    private void OnSessionExpired()
    {
        // Events arriving after the form is disposed are ignored.
        if (IsDisposed) return;
        try
        {
            // Defers the login flow to the UI thread; without a handle nothing is queued.
            if (IsHandleCreated) BeginInvoke(new Action(ShowLoginDialogAndContinue));
        }
        catch { /* 窗体未就绪 */ }
    }

    private void ShowLoginDialogAndContinue()
    {
        if (IsDisposed) return;
        // Exchange returns the previous value, so a second call made while a login dialog is open
        // sees 1 and returns. This stops two dialogs from stacking when several expiry events
        // arrive.
        if (Interlocked.Exchange(ref _reloginBusy, 1) == 1) return;
        try
        {
            _heartbeat.Stop();
            // The main window hides while the modal login is shown with this form as owner.
            Hide();
            if (_loginForm.ShowDialog(this) == DialogResult.OK)
            {
                Show();
                RefreshStatusBar();
                _heartbeat.Start();
                // Cached pages belong to the previous session and are disposed. Resetting
                // _currentIndex to -1 forces SelectNav(0) to build a new page even if index 0 was
                // already selected.
                foreach (var cached in _pageCache.Values) cached.Dispose();
                _pageCache.Clear();
                _currentIndex = -1;
                SelectNav(0);
            }
            else
            {
                // Cancelling the login closes the main window.
                Close();
            }
        }
        finally
        {
            // Clears the flag in finally so a later expiry can show the dialog again, even if this
            // flow threw.
            Interlocked.Exchange(ref _reloginBusy, 0);
        }
    }

    /// <summary>会话保活：access token 过期时经 TokenRefresher 刷新，刷新失败则触发 SessionExpired。</summary>
    private async void OnHeartbeatTick(object? sender, EventArgs e)
    {
        // A refresh is tried only for an authenticated session whose token has expired; only a
        // failed refresh raises SessionExpired.
        if (_session.IsAuthenticated && _session.IsTokenExpired && !await TokenRefresher.RefreshAsync(_session, _api.BaseUrl))
            _session.NotifySessionExpired();
    }

    private static string GetAppVersion()
    {
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        return assembly.GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";
    }

    // 响应式布局：侧边栏宽度拖拽调整 + 持久化。
    private readonly SplitContainer _split;

    // ----------------------------------------------------------- sidebar paint
    /// <summary>侧边栏渐变背景。</summary>
    private static void DrawSidebarBackground(object? sender, PaintEventArgs e)
    {
        // Fills the whole sender with a horizontal gradient between the two sidebar theme colours.
        if (sender is not Control c) return;
        var g = e.Graphics;
        var rect = new Rectangle(0, 0, c.Width, c.Height);
        using var brush = new LinearGradientBrush(
            rect, UiTheme.BgSidebar, UiTheme.BgSidebarHover, 180f);
        g.FillRectangle(brush, rect);
    }

    // ----------------------------------------------------------- brand logo
    /// <summary>侧边栏左上品牌 Logo：图标 + "BOM" 文字。</summary>
    private static void DrawBrandLogoSidebar(object? sender, PaintEventArgs e)
    {
        if (sender is not Control c) return;
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // 品牌文字"BOM"使用 16pt 粗体
        using var bigFont = new Font("Microsoft YaHei UI", 16f, FontStyle.Bold);
        // The text is measured so it can be centred vertically on the icon.
        var bomSize = g.MeasureString("BOM", bigFont);
        var startX = 0f;
        var iconSize = 28f;
        // Centres the 28 px icon in its line; in the 36 px logo line the top is (36 − 28) / 2 = 4.
        var centerY = (c.Height - iconSize) / 2f;
        AppIcons.Draw(g, AppIcon.Logo, new RectangleF(startX, centerY, iconSize, iconSize),
            UiTheme.Primary, 2.2f);
        // The text starts 6 px right of the icon and is offset so its centre lines up with the
        // icon's centre.
        g.DrawString("BOM", bigFont, Brushes.White, startX + iconSize + 6f, centerY + (iconSize - bomSize.Height) / 2f);
    }

    private void OnMainFormLoad(object? sender, EventArgs e)
    {
        Log.Information("MainForm OnMainFormLoad 开始，IsAuthenticated={Auth}", _session.IsAuthenticated);
        // An unauthenticated session closes the form before anything is loaded.
        if (!_session.IsAuthenticated)
        {
            Log.Warning("MainForm 检测到未认证，准备 Close");
            Close();
            return;
        }
        Log.Information("MainForm 认证通过，准备 RefreshStatusBar + SelectNav");
        RefreshStatusBar();
        // Hydration and promotion loading run without being awaited; both log their own failures.
        _ = HydrateSessionAsync();           // 后台刷新会话，不阻塞 UI
        _ = ReloadAdsAsync();                // 拉取 admin 维护的广告位（失败则保留默认广告）
        _heartbeat.Start();
        // Builds and shows the dashboard at index 0.
        SelectNav(0);                         // 首次渲染仪表盘
    }

    /// <summary>窗口关闭时保存侧边栏宽度与窗口状态。</summary>
    private void OnMainFormClosingSaveLayout(object? sender, FormClosingEventArgs e)
    {
        try
        {
            // Keeps the previous width if the splitter's handle was never created.
            _uiSettings.SidebarWidth = _split.IsHandleCreated ? _split.SplitterDistance : _uiSettings.SidebarWidth;
            // 保存窗口状态（非最小化时才保存位置/大小）；最大化时保存还原后的位置/大小
            if (WindowState != FormWindowState.Minimized)
            {
                // When maximized, RestoreBounds is saved so the next normal-sized window gets a
                // sensible size rather than the screen size.
                var bounds = WindowState == FormWindowState.Maximized ? RestoreBounds : Bounds;
                // Written in the "x,y,w,h" format that the constructor parses.
                _uiSettings.WindowBounds = $"{bounds.X},{bounds.Y},{bounds.Width},{bounds.Height}";
                _uiSettings.WindowState = WindowState.ToString();
            }
            else
            {
                // A minimized window keeps its old bounds and is stored as Normal, so the next
                // start is not minimized.
                _uiSettings.WindowState = FormWindowState.Normal.ToString();
            }
            // Any error while saving is swallowed so the window still closes.
            _uiSettings.Save();
        }
        catch { /* 不影响关闭 */ }
    }

    public void SelectNav(int idx)
    {
        // Indexes outside the registered items are ignored.
        if (idx < 0 || idx >= _navItems.Count) return;

        Log.Information("MainForm SelectNav(idx={Idx}), prevIndex={Prev}", idx, _currentIndex);
        // Button highlighting is updated even when the index is unchanged.
        for (int i = 0; i < _navButtons.Count; i++) _navButtons[i].Selected = i == idx;
        // Reselecting the current page stops here, so it is not reattached.
        if (idx == _currentIndex) return;
        _currentIndex = idx;

        // A page is built on its first visit and reused afterwards; only the join and re-login
        // paths dispose cached pages.
        if (!_pageCache.TryGetValue(idx, out var page))
        {
            page = _navItems[idx].Factory(this);
            _pageCache[idx] = page;
        }

        // Clear removes the previous page without disposing it, so it stays usable from the cache.
        _content.Controls.Clear();
        page.Dock = DockStyle.Fill;
        _content.Controls.Add(page);
        Log.Information("MainForm SelectNav 完成 idx={Idx}, page={Page}", idx, page.GetType().Name);
    }
}
