/*
 * An icon-only, borderless button that paints itself: each repaint clears to the parent's
 * effective background color, adds a rounded highlight while hovered or pressed, and draws Icon
 * centered. The mouse overrides only flip the _hover and _pressed flags and invalidate, and
 * OnPaint reads those flags on the next repaint. Setting Icon, IconColor or HoverBackColor does
 * not trigger a repaint by itself.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BOMInventoryClient.Ui;

/// <summary>
/// Flat icon-only button used for the top-bar hamburger / bell / settings / user.
/// Clears to its parent's effective background so it stays consistent against whatever backdrop
/// sits behind it; hover gets a soft rounded highlight.
/// </summary>
public class GlyphButton : Button
{
    public AppIcon Icon { get; set; } = AppIcon.None;
    public Color   IconColor       { get; set; } = UiTheme.TextSecondary;
    public Color   HoverBackColor  { get; set; } = UiTheme.BgAlt;

    public GlyphButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        BackColor  = Color.Transparent;
        Cursor     = Cursors.Hand;
        SetStyle(ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.UserPaint            |
                 ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.SupportsTransparentBackColor |
                 ControlStyles.ResizeRedraw, true);
        // The background comes from Parent, so a new parent means a different clear color and
        // needs a redraw.
        ParentChanged += delegate { Invalidate(); };
    }

    bool _hover, _pressed;
    protected override void OnMouseEnter(EventArgs e) { _hover = true;  Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left) { _pressed = true; Invalidate(); }
        base.OnMouseDown(e);
    }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        // _pressed is set only by the left button, but any button release clears it.
        if (_pressed) { _pressed = false; Invalidate(); }
        base.OnMouseUp(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // Painting the resolved color explicitly gives a solid backdrop instead of leaving the
        // surface to transparency.
        var backColor = UiTheme.ResolveEffectiveBackColor(Parent);
        g.Clear(backColor);

        if (_hover || _pressed)
        {
            const int pad = 2;
            // Inset 2px per side, with -1 so the right and bottom edges stay inside; a 32x32
            // button gives (2, 2, 27, 27).
            var hr = new Rectangle(pad, pad, Width - pad * 2 - 1, Height - pad * 2 - 1);
            using (var brush = new SolidBrush(HoverBackColor))
            using (var path  = UiTheme.RoundRect(hr, 6))
                g.FillPath(brush, path);
        }

        // Glyph is 55% of the shorter side, capped at 18: 40x40 gives 18, 24x24 gives 13.2.
        float gsize = Math.Min(18f, Math.Min(Width, Height) * 0.55f);
        AppIcons.Draw(g, Icon,
            new RectangleF((Width - gsize) / 2f, (Height - gsize) / 2f, gsize, gsize),
            IconColor, 2.0f);
    }
}
