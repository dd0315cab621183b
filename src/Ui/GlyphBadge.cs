/*
 * Paints a rounded square tinted with the accent color at alpha 24, with the chosen icon centred
 * over it in the full accent color; setting Icon or Accent invalidates, so the change shows on the
 * next paint.
 */
using System.Drawing.Drawing2D;

namespace BOMInventoryClient.Ui;

/// <summary>
/// 图标徽章：仅用于卡片/空态等，外部不再叠加 Label，避免线画图标被半透明背景吞掉。
/// </summary>
public class GlyphBadge : Control
{
    private AppIcon _icon = AppIcon.None;
    private Color _accent = UiTheme.Primary;

    public AppIcon Icon
    {
        get => _icon;
        set { _icon = value; Invalidate(); }
    }

    public Color Accent
    {
        get => _accent;
        set { _accent = value; Invalidate(); }
    }

    public GlyphBadge()
    {
        SetStyle(
            ControlStyles.UserPaint |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.ResizeRedraw |
            ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        TabStop = false;
        Size = new Size(40, 40);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Clears to the color resolved from Parent so the transparent control blends with what it
        // sits on before the tint is filled.
        g.Clear(UiTheme.ResolveEffectiveBackColor(Parent));
        Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
        using (SolidBrush bg = new SolidBrush(Color.FromArgb(24, _accent)))
        using (GraphicsPath path = UiTheme.RoundRect(r, 8))
        {
            g.FillPath(bg, path);
        }

        // At the default 40 by 40 size the icon is 23.2 px square, inset 8.4 px from each edge.
        float size = Math.Min(Width, Height) * 0.58f;
        RectangleF iconRect = new RectangleF(
            (Width - size) / 2f,
            (Height - size) / 2f,
            size,
            size);
        AppIcons.Draw(g, _icon, iconRect, _accent);
    }
}
