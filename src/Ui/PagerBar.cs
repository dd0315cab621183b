using System.Drawing;
using System.Windows.Forms;

namespace BOMInventoryClient.Ui;

/// <summary>
/// 分页条：左侧"共 N 条 · 第 p / P 页"，右侧上一页 / 下一页。事件触发时 <see cref="Page"/> 已是目标页。
/// </summary>
public class PagerBar : Panel
{
    private readonly Label _info;
    private readonly GlyphButton _prev;
    private readonly GlyphButton _next;
    private int _pageCount = 1;

    public event Action? PrevClicked;
    public event Action? NextClicked;

    public int Page { get; private set; } = 1;

    public PagerBar()
    {
        Height = 40;
        BackColor = UiTheme.BgCard;
        _info = new Label
        {
            Dock = DockStyle.Fill,
            Font = UiTheme.FontSmall,
            ForeColor = UiTheme.TextSecondary,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(12, 0, 0, 0)
        };
        _prev = new GlyphButton { Icon = AppIcon.ChevronLeft, Dock = DockStyle.Right, Width = 36 };
        _next = new GlyphButton { Icon = AppIcon.ChevronRight, Dock = DockStyle.Right, Width = 36 };
        _prev.Click += (_, _) => { if (Page > 1) { Page--; UpdateButtons(); PrevClicked?.Invoke(); } };
        _next.Click += (_, _) => { if (Page < _pageCount) { Page++; UpdateButtons(); NextClicked?.Invoke(); } };
        Controls.Add(_info);
        Controls.Add(_prev);
        Controls.Add(_next);
        UpdateState(1, 20, 0);
    }

    /// <summary>按当前页、每页条数与总数刷新文字与按钮可用状态。</summary>
    public void UpdateState(int page, int pageSize, int total)
    {
        _pageCount = Math.Max(1, (total + Math.Max(1, pageSize) - 1) / Math.Max(1, pageSize));
        Page = Math.Min(Math.Max(1, page), _pageCount);
        _info.Text = $"共 {total} 条 · 第 {Page} / {_pageCount} 页";
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        _prev.Enabled = Page > 1;
        _next.Enabled = Page < _pageCount;
        _prev.IconColor = _prev.Enabled ? UiTheme.TextPrimary : UiTheme.BorderStrong;
        _next.IconColor = _next.Enabled ? UiTheme.TextPrimary : UiTheme.BorderStrong;
        _prev.Invalidate();
        _next.Invalidate();
    }
}
