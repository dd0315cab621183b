/*
 * A sidebar row button that paints its full face itself: background, a left accent bar when
 * selected, an optional 20px icon at x=20, and the text inside Padding. Hover comes from the mouse
 * overrides, while selection is set by callers through Selected, which also swaps the font.
 * Enabled, selected and hover are checked in that order, so a disabled row ignores the other two.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BOMInventoryClient.Ui;

/// <summary>Sidebar nav row: 20px outline icon left + label. Selected = tinted background + left bar.</summary>
public class NavButton : Button
{
    public AppIcon Icon { get; set; } = AppIcon.None;

    public NavButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        // These match the hover color that OnPaint uses.
        FlatAppearance.MouseOverBackColor = UiTheme.BgSidebarHover;
        FlatAppearance.MouseDownBackColor = UiTheme.BgSidebarHover;
        BackColor   = UiTheme.BgSidebar;
        ForeColor   = UiTheme.TextOnSidebar;
        Font        = UiTheme.FontNav;
        Cursor      = Cursors.Hand;
        Height      = 44;
        TextAlign   = ContentAlignment.MiddleLeft;
        // Left 52 clears the icon, which spans x=20 to 40, with a 12px gap; OnPaint places the
        // text from these values.
        Padding     = new Padding(52, 0, 12, 0);

        SetStyle(ControlStyles.AllPaintingInWmPaint         |
                 ControlStyles.OptimizedDoubleBuffer        |
                 ControlStyles.SupportsTransparentBackColor |
                 ControlStyles.ResizeRedraw, true);
    }

    bool _selected, _hover;
    public bool Selected
    {
        get => _selected;
        // Setting Selected swaps the font and invalidates even when the value is unchanged.
        set { _selected = value; Font = _selected ? UiTheme.FontNavActive : UiTheme.FontNav; Invalidate(); }
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true;  Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // Selected and hovered share one tint, so the accent bar is what sets the selected row
        // apart.
        using (var bg = new SolidBrush(
            !Enabled ? UiTheme.BgSidebar
            : _selected ? UiTheme.BgSidebarHover
            : _hover    ? UiTheme.BgSidebarHover
                        : UiTheme.BgSidebar))
            g.FillRectangle(bg, ClientRectangle);

        if (_selected && Enabled)
        {
            // A 3px bar inset 8px top and bottom: at the default height of 44 it is 28px tall.
            using (var bar = new SolidBrush(UiTheme.Primary))
                g.FillRectangle(bar, 0, 8, 3, Height - 16);
        }

        // Disabled rows use one fixed color, not from UiTheme, for both text and icon.
        var fg = !Enabled ? Color.FromArgb(71, 85, 105) :
                 _selected ? UiTheme.TextOnSidebarActive : UiTheme.TextOnSidebar;
        var iconColor = !Enabled ? Color.FromArgb(71, 85, 105) :
                 _selected ? UiTheme.Primary : Color.FromArgb(148, 163, 184);

        if (Icon != AppIcon.None)
        {
            const float size = 20f;
            // Vertically centered: (44 - 20) / 2 = 12.
            AppIcons.Draw(g, Icon, new RectangleF(20, (Height - size) / 2f, size, size), iconColor, 2.0f);
        }

        // For a 220px wide row the text box is 220 - 52 - 12 = 156px, and EndEllipsis shortens
        // longer labels.
        var textRect = new Rectangle(Padding.Left, 0, Width - Padding.Left - Padding.Right, Height);
        TextRenderer.DrawText(g, Text, Font, textRect, fg,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis |
            TextFormatFlags.NoPadding);
    }
}
