/*
 * Paints one icon centred in the control at IconRatio of its smaller side, with no background of
 * its own; Icon and IconColor invalidate on change, while IconRatio is only read at the next
 * paint.
 */
using System.Drawing.Drawing2D;

namespace BOMInventoryClient.Ui;

/// <summary>
/// 单个图标控件：背景透明，避免外挂标签覆盖图形。
/// </summary>
public class GlyphControl : Control
{
    private AppIcon _icon = AppIcon.None;
    private Color _iconColor = UiTheme.TextSecondary;
    public float IconRatio { get; set; } = 0.7f;

    public AppIcon Icon
    {
        get => _icon;
        set { _icon = value; Invalidate(); }
    }

    public Color IconColor
    {
        get => _iconColor;
        set { _iconColor = value; Invalidate(); }
    }

    public GlyphControl()
    {
        SetStyle(
            ControlStyles.UserPaint |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.ResizeRedraw |
            ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        TabStop = false;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Example: a 30 by 20 control with the default ratio 0.7 gives a 14 px icon at (8, 3).
        float size = Math.Min(Width, Height) * IconRatio;
        RectangleF rect = new RectangleF(
            (Width - size) / 2f,
            (Height - size) / 2f,
            size,
            size);
        AppIcons.Draw(g, _icon, rect, _iconColor);
    }
}
