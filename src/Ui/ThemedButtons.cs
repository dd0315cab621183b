using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BOMInventoryClient.Ui;

/// <summary>
/// 圆角按钮基类：图标 + 文字居中成组绘制；禁用时统一灰显。仍是 Button，可作 AcceptButton / CancelButton。
/// </summary>
public abstract class ThemedButton : Button
{
    public AppIcon Icon { get; set; } = AppIcon.None;

    bool _hover, _pressed;

    protected ThemedButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Font = UiTheme.FontBody;
        Cursor = Cursors.Hand;
        Size = new Size(92, 32);
        SetStyle(ControlStyles.UserPaint |
                 ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.SupportsTransparentBackColor |
                 ControlStyles.ResizeRedraw, true);
        BackColor = Color.Transparent;
    }

    /// <summary>填充、边框与文字颜色。</summary>
    protected abstract (Color Fill, Color Border, Color Text) Colors(bool hover, bool pressed);

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { _pressed = true; Invalidate(); } base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _pressed = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(UiTheme.ResolveEffectiveBackColor(Parent));

        var (fill, border, text) = Enabled
            ? Colors(_hover, _pressed)
            : (UiTheme.BgAlt, UiTheme.Border, Color.FromArgb(148, 163, 184));
        using (var path = UiTheme.RoundRect(new Rectangle(0, 0, Width - 1, Height - 1), 6))
        using (var brush = new SolidBrush(fill))
        using (var pen = new Pen(Focused && Enabled ? UiTheme.Primary : border))
        {
            g.FillPath(brush, path);
            g.DrawPath(pen, path);
        }

        var textSize = TextRenderer.MeasureText(g, Text, Font, Size.Empty, TextFormatFlags.NoPadding);
        var (iconRect, textRect) = AppIcons.LayoutIconText(new RectangleF(0, 0, Width, Height), Icon, 16f, 6f, textSize);
        AppIcons.Draw(g, Icon, iconRect, text, 2f);
        TextRenderer.DrawText(g, Text, Font, Rectangle.Round(textRect), text,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.NoClipping);
    }
}

/// <summary>主操作：蓝色填充。</summary>
public class PrimaryButton : ThemedButton
{
    protected override (Color, Color, Color) Colors(bool hover, bool pressed)
    {
        var fill = pressed ? Color.FromArgb(30, 64, 175) : hover ? Color.FromArgb(29, 78, 216) : UiTheme.Primary;
        return (fill, fill, Color.White);
    }
}

/// <summary>次要操作：白底描边。</summary>
public class SecondaryButton : ThemedButton
{
    protected override (Color, Color, Color) Colors(bool hover, bool pressed) =>
        (pressed ? UiTheme.Border : hover ? UiTheme.BgAlt : UiTheme.BgCard, UiTheme.BorderStrong, UiTheme.TextPrimary);
}

/// <summary>危险操作（删除等）：红色填充。</summary>
public class DangerButton : ThemedButton
{
    protected override (Color, Color, Color) Colors(bool hover, bool pressed)
    {
        var fill = pressed ? Color.FromArgb(153, 27, 27) : hover ? Color.FromArgb(185, 28, 28) : UiTheme.Danger;
        return (fill, fill, Color.White);
    }
}
