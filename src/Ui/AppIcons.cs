/*
 * Draws a fixed set of line icons, written in coordinates of a 24-unit square, into any rectangle
 * a caller supplies. Draw fits the largest centred square into the rectangle and sets an
 * antialiased translate-and-scale transform inside a saved graphics state. It builds one
 * round-capped pen and one brush in the requested color, passes them to the chosen icon's routine,
 * then restores the state. LayoutIconText places an icon and measured text as one centred group,
 * and DrawBrandLogoLarge is a Paint handler that uses both ideas for the logo.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace BOMInventoryClient.Ui;

public static class AppIcons
{
    /// <summary>
    /// Every private Draw routine works in a square of this side, and Draw divides the target size
    /// by it to get the scale; DrawBrandLogoLarge also uses it as a font size.
    /// </summary>
    public const float Grid = 24f;

    /// <summary>
    /// Stroke is in grid units, not pixels, because the pen is used under the scale transform and
    /// GDI+ scales pen widths with it: stroke 2 in a 48 px target (scale 2) draws 4 px lines.
    /// </summary>
    public static void Draw(Graphics g, AppIcon icon, RectangleF rect, Color color, float stroke = 2f)
    {
        if (icon == AppIcon.None)
        {
            return;
        }

        // The smaller side keeps the icon square and centred along the longer side; a 100 by 60
        // rectangle at (0,0) gives size 60, ox 20, oy 0 and scale 2.5.
        float size = Math.Min(rect.Width, rect.Height);
        float ox = rect.X + (rect.Width - size) / 2f;
        float oy = rect.Y + (rect.Height - size) / 2f;
        float scale = size / Grid;
        // Save and the Restore at the end bracket all changes to smoothing, pixel offset,
        // interpolation and transform, so the caller's Graphics settings return once the icon is
        // drawn.
        GraphicsState state = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.InterpolationMode = InterpolationMode.High;
        // With the default prepend order, points are scaled first and then shifted, so grid
        // coordinates are multiplied by scale before the pixel offset (ox, oy) is added.
        g.TranslateTransform(ox, oy);
        g.ScaleTransform(scale, scale);
        using Pen pen = new Pen(color, stroke) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using SolidBrush fill = new SolidBrush(color);
        // Only Warehouse, Chart and Eye get the brush because they fill shapes; Logo is drawn by
        // DrawChipList, and a value with no case draws nothing but still restores the state.
        switch (icon)
        {
            case AppIcon.Search: DrawSearch(g, pen); break;
            case AppIcon.Refresh: DrawRefresh(g, pen); break;
            case AppIcon.Plus: DrawPlus(g, pen); break;
            case AppIcon.Download: DrawDownload(g, pen); break;
            case AppIcon.Upload: DrawUpload(g, pen); break;
            case AppIcon.Edit: DrawEdit(g, pen); break;
            case AppIcon.Delete: DrawDelete(g, pen); break;
            case AppIcon.Box: DrawBox(g, pen); break;
            case AppIcon.Layers: DrawLayers(g, pen); break;
            case AppIcon.Warehouse: DrawWarehouse(g, pen, fill); break;
            case AppIcon.Chart: DrawChart(g, pen, fill); break;
            case AppIcon.Database: DrawDatabase(g, pen); break;
            case AppIcon.Truck: DrawTruck(g, pen); break;
            case AppIcon.Swap: DrawSwap(g, pen); break;
            case AppIcon.People: DrawPeople(g, pen); break;
            case AppIcon.Document: DrawDocument(g, pen); break;
            case AppIcon.User: DrawUser(g, pen); break;
            case AppIcon.Building: DrawBuilding(g, pen); break;
            case AppIcon.Clock: DrawClock(g, pen); break;
            case AppIcon.Eye: DrawEye(g, pen, fill); break;
            case AppIcon.EyeOff: DrawEyeOff(g, pen); break;
            case AppIcon.ChevronLeft: DrawChevronLeft(g, pen); break;
            case AppIcon.ChevronRight: DrawChevronRight(g, pen); break;
            case AppIcon.Logo: DrawChipList(g, pen); break;
        }

        g.Restore(state);
    }

    /// <summary>
    /// Icon and text are centred together horizontally and each is centred vertically on its own
    /// height; with AppIcon.None the text alone takes the full width and the icon rectangle is
    /// RectangleF.Empty.
    /// </summary>
    public static (RectangleF IconBounds, RectangleF TextBounds) LayoutIconText(RectangleF bounds, AppIcon icon, float iconSize, float gap, SizeF textSize)
    {
        if (icon == AppIcon.None)
        {
            RectangleF txtOnly = new RectangleF(
                bounds.X,
                bounds.Y + (bounds.Height - textSize.Height) / 2f,
                bounds.Width,
                textSize.Height);
            return (RectangleF.Empty, txtOnly);
        }

        // Example: bounds at X 0, 200 wide, iconSize 16, gap 6 and text 58 wide give total 80 and
        // startX 60, so the icon spans 60 to 76 and the text starts at 82; a total wider than
        // bounds puts startX left of bounds.X.
        float total = iconSize + gap + textSize.Width;
        float startX = bounds.X + (bounds.Width - total) / 2f;
        RectangleF iconBounds = new RectangleF(
            startX,
            bounds.Y + (bounds.Height - iconSize) / 2f,
            iconSize,
            iconSize);
        RectangleF textBounds = new RectangleF(
            startX + iconSize + gap,
            bounds.Y + (bounds.Height - textSize.Height) / 2f,
            textSize.Width,
            textSize.Height);
        return (iconBounds, textBounds);
    }

    private static void DrawSearch(Graphics g, Pen p)
    {
        g.DrawEllipse(p, 3.5f, 3.5f, 12.5f, 12.5f);
        g.DrawLine(p, 13, 13, 20, 20);
    }

    private static void DrawRefresh(Graphics g, Pen p)
    {
        // GDI+ measures angles clockwise from the positive x axis, so the arc runs from 45 degrees
        // (lower right) through 270 degrees to 315 degrees, ending at (17.66, 6.34) on the
        // radius-8 circle about (12,12), where both arrowhead strokes start.
        g.DrawArc(p, 4f, 4f, 16f, 16f, 45f, 270f);
        g.DrawLine(p, 17.66f, 6.34f, 14.4f, 7.1f);
        g.DrawLine(p, 17.66f, 6.34f, 16.9f, 3.1f);
    }

    private static void DrawPlus(Graphics g, Pen p)
    {
        g.DrawLine(p, 12, 5, 12, 19);
        g.DrawLine(p, 5, 12, 19, 12);
    }

    private static void DrawDownload(Graphics g, Pen p)
    {
        // The shaft ends at y 14.5, where both arrowhead strokes begin; DrawUpload uses the same
        // tray line at y 20 with the arrow flipped.
        g.DrawLine(p, 12, 3.5f, 12, 14.5f);
        g.DrawLine(p, 12, 14.5f, 7.5f, 10);
        g.DrawLine(p, 12, 14.5f, 16.5f, 10);
        g.DrawLine(p, 4, 20, 20, 20);
    }

    private static void DrawUpload(Graphics g, Pen p)
    {
        g.DrawLine(p, 12, 20.5f, 12, 9.5f);
        g.DrawLine(p, 12, 9.5f, 7.5f, 14);
        g.DrawLine(p, 12, 9.5f, 16.5f, 14);
        g.DrawLine(p, 4, 20, 20, 20);
    }

    private static void DrawEdit(Graphics g, Pen p)
    {
        // DrawLines leaves the outline open, so the pencil body ends at (4.5, 15.5) without
        // returning to the first point.
        PointF[] pts =
        [
            new PointF(16.75f, 3.29f),
            new PointF(20.71f, 7.25f),
            new PointF(8.5f, 19.5f),
            new PointF(4f, 20f),
            new PointF(4.5f, 15.5f)
        ];
        g.DrawLines(p, pts);
        g.DrawLine(p, 14.5f, 5.5f, 18.5f, 9.5f);
    }

    private static void DrawDelete(Graphics g, Pen p)
    {
        g.DrawLine(p, 9, 4.5f, 15, 4.5f);
        g.DrawLine(p, 9, 4.5f, 9, 7);
        g.DrawLine(p, 15, 4.5f, 15, 7);
        g.DrawLine(p, 4, 7, 20, 7);
        g.DrawLine(p, 6.5f, 7, 8, 20);
        g.DrawLine(p, 17.5f, 7, 16, 20);
        g.DrawLine(p, 8, 20, 16, 20);
        g.DrawLine(p, 10, 10.5f, 10, 17);
        g.DrawLine(p, 14, 10.5f, 14, 17);
    }

    private static void DrawBox(Graphics g, Pen p)
    {
        g.DrawRectangle(p, 4f, 7.5f, 16f, 12.5f);
        g.DrawLine(p, 4f, 7.5f, 12f, 12f);
        g.DrawLine(p, 20f, 7.5f, 12f, 12f);
        g.DrawLine(p, 12f, 12f, 12f, 20f);
    }

    private static void DrawLayers(Graphics g, Pen p)
    {
        // DrawLines draws an open polyline, so each diamond repeats its first point to close; the
        // three calls draw one outline shifted down by 8, 4 and 0 units.
        PointF[] Layer(float dy) =>
        [
            new PointF(12, 3 + dy),
            new PointF(20.5f, 7.5f + dy),
            new PointF(12, 12 + dy),
            new PointF(3.5f, 7.5f + dy),
            new PointF(12, 3 + dy)
        ];
        g.DrawLines(p, Layer(8f));
        g.DrawLines(p, Layer(4f));
        g.DrawLines(p, Layer(0f));
    }

    private static void DrawWarehouse(Graphics g, Pen p, Brush b)
    {
        PointF[] roof =
        [
            new PointF(3, 10.5f), new PointF(12, 3.5f), new PointF(21, 10.5f)
        ];
        // FillPolygon closes the roof triangle itself; walls and door stay outlines.
        g.FillPolygon(b, roof);
        g.DrawRectangle(p, 5.5f, 10.5f, 13f, 9.5f);
        g.DrawRectangle(p, 10f, 14f, 4f, 6f);
    }

    private static void DrawChart(Graphics g, Pen p, Brush b)
    {
        // Each bar's top plus its height lands on the baseline at 20.5 (13.5+7, 9+11.5, 5+15.5),
        // so all bars stand on the axis.
        g.DrawLine(p, 4, 20.5f, 20.5f, 20.5f);
        g.FillRectangle(b, 6f, 13.5f, 3.2f, 7f);
        g.FillRectangle(b, 10.6f, 9f, 3.2f, 11.5f);
        g.FillRectangle(b, 15.2f, 5f, 3.2f, 15.5f);
    }

    private static void DrawDatabase(Graphics g, Pen p)
    {
        // The side lines run from y 5.5 to 18.5, the vertical centres of the top ellipse (3 + 5/2)
        // and of the bottom arc (16 + 5/2); arcs from 0 to 180 degrees trace only lower halves,
        // for the base and the middle band.
        g.DrawEllipse(p, 4f, 3f, 16f, 5f);
        g.DrawLine(p, 4f, 5.5f, 4f, 18.5f);
        g.DrawLine(p, 20f, 5.5f, 20f, 18.5f);
        g.DrawArc(p, 4f, 16f, 16f, 5f, 0f, 180f);
        g.DrawArc(p, 4f, 9.25f, 16f, 5f, 0f, 180f);
    }

    private static void DrawTruck(Graphics g, Pen p)
    {
        g.DrawRectangle(p, 2f, 7f, 11.5f, 8.5f);
        PointF[] cab =
        [
            new PointF(13.5f, 11), new PointF(18.5f, 11), new PointF(21.5f, 14), new PointF(21.5f, 15.5f), new PointF(13.5f, 15.5f)
        ];
        // The cab polyline starts and ends at x 13.5 on the cargo box's right edge, which closes
        // it visually.
        g.DrawLines(p, cab);
        g.DrawEllipse(p, 4.5f, 15.5f, 3.5f, 3.5f);
        g.DrawEllipse(p, 16f, 15.5f, 3.5f, 3.5f);
    }

    private static void DrawSwap(Graphics g, Pen p)
    {
        g.DrawLine(p, 4.5f, 8f, 19.5f, 8f);
        g.DrawLine(p, 19.5f, 8f, 16f, 4.8f);
        g.DrawLine(p, 19.5f, 8f, 16f, 11.2f);
        g.DrawLine(p, 4.5f, 16f, 19.5f, 16f);
        g.DrawLine(p, 4.5f, 16f, 8f, 12.8f);
        g.DrawLine(p, 4.5f, 16f, 8f, 19.2f);
    }

    private static void DrawPeople(Graphics g, Pen p)
    {
        // Each figure is a head circle plus the upper half (180 to 360 degrees) of an ellipse for
        // the shoulders.
        g.DrawEllipse(p, 14f, 4.5f, 6f, 6f);
        g.DrawArc(p, 12.5f, 12f, 9f, 9f, 180f, 180f);
        g.DrawEllipse(p, 4f, 4f, 8f, 8f);
        g.DrawArc(p, 2f, 13f, 12f, 11f, 180f, 180f);
    }

    private static void DrawDocument(Graphics g, Pen p)
    {
        g.DrawRectangle(p, 6f, 2.5f, 12f, 19f);
        g.DrawLine(p, 13f, 2.5f, 18f, 7.5f);
        g.DrawLine(p, 13f, 2.5f, 13f, 7.5f);
        g.DrawLine(p, 13f, 7.5f, 18f, 7.5f);
        g.DrawLine(p, 9.5f, 12f, 14.5f, 12f);
        g.DrawLine(p, 9.5f, 15.5f, 14.5f, 15.5f);
        g.DrawLine(p, 9.5f, 19f, 12.5f, 19f);
    }

    private static void DrawUser(Graphics g, Pen p)
    {
        g.DrawEllipse(p, 8f, 3.5f, 8f, 8f);
        g.DrawArc(p, 3.5f, 13f, 17f, 13f, 180f, 180f);
    }

    private static void DrawBuilding(Graphics g, Pen p)
    {
        g.DrawRectangle(p, 5f, 3f, 14f, 18f);
        g.DrawLine(p, 12f, 3f, 12f, 21f);
        g.DrawLine(p, 5f, 9f, 19f, 9f);
        g.DrawLine(p, 5f, 15f, 19f, 15f);
    }

    private static void DrawClock(Graphics g, Pen p)
    {
        g.DrawEllipse(p, 3f, 3f, 18f, 18f);
        g.DrawLine(p, 12f, 12f, 12f, 7.5f);
        g.DrawLine(p, 12f, 12f, 16f, 12f);
    }

    private static void DrawEye(Graphics g, Pen p, Brush b)
    {
        // The two half arcs together trace the whole eye outline; DrawEyeOff reuses them with a
        // diagonal slash instead of the filled pupil.
        g.DrawArc(p, 2.5f, 6f, 19f, 12f, 180f, 180f);
        g.DrawArc(p, 2.5f, 6f, 19f, 12f, 0f, 180f);
        g.FillEllipse(b, 9.5f, 9.5f, 5f, 5f);
    }

    private static void DrawEyeOff(Graphics g, Pen p)
    {
        g.DrawArc(p, 2.5f, 6f, 19f, 12f, 180f, 180f);
        g.DrawArc(p, 2.5f, 6f, 19f, 12f, 0f, 180f);
        g.DrawLine(p, 4, 4, 20, 20);
    }

    private static void DrawChevronLeft(Graphics g, Pen p)
    {
        g.DrawLine(p, 14.5f, 5, 7.5f, 12);
        g.DrawLine(p, 7.5f, 12, 14.5f, 19);
    }

    private static void DrawChevronRight(Graphics g, Pen p)
    {
        g.DrawLine(p, 9.5f, 5, 16.5f, 12);
        g.DrawLine(p, 16.5f, 12, 9.5f, 19);
    }

    private static void DrawChipList(Graphics g, Pen p)
    {
        // 芯片主体
        g.DrawRectangle(p, 4.5f, 4.5f, 9f, 9f);
        g.DrawRectangle(p, 5.5f, 5.5f, 1.5f, 1.5f);
        g.DrawRectangle(p, 11f, 5.5f, 1.5f, 1.5f);
        g.DrawRectangle(p, 5.5f, 11f, 1.5f, 1.5f);
        g.DrawRectangle(p, 11f, 11f, 1.5f, 1.5f);
        // 引脚
        g.DrawLine(p, 7f, 4.5f, 7f, 1.5f);
        g.DrawLine(p, 12f, 4.5f, 12f, 1.5f);
        g.DrawLine(p, 17f, 4.5f, 17f, 1.5f);
        g.DrawLine(p, 7f, 13.5f, 7f, 16.5f);
        g.DrawLine(p, 12f, 13.5f, 12f, 16.5f);
        g.DrawLine(p, 17f, 13.5f, 17f, 16.5f);
        g.DrawLine(p, 13.5f, 7f, 16.5f, 7f);
        g.DrawLine(p, 13.5f, 12f, 16.5f, 12f);
        // 清单小方框
        g.DrawRectangle(p, 13f, 10f, 8f, 9f);
        g.DrawLine(p, 21f, 10f, 17f, 14f);
        g.DrawLine(p, 17f, 14f, 17f, 10f);
        g.DrawLine(p, 14f, 14f, 20f, 14f);
        g.DrawLine(p, 14f, 16.5f, 20f, 16.5f);
        g.DrawLine(p, 14f, 19f, 18f, 19f);
    }

    /// <summary>
    /// A sender that is not a Control draws nothing. The 72 px logo and the measured text are
    /// centred as one group across the host, the icon is centred vertically, and the text is
    /// centred against the icon.
    /// </summary>
    public static void DrawBrandLogoLarge(object? sender, PaintEventArgs e)
    {
        if (sender is not Control host)
        {
            return;
        }
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using Font brand = new Font("Microsoft YaHei UI", Grid, FontStyle.Bold);
        SizeF textSize = g.MeasureString("BOM", brand);
        const float iconSize = 72f;
        const float gap = 10f;
        float totalW = iconSize + gap + textSize.Width;
        float x = (host.Width - totalW) / 2f;
        float y = (host.Height - iconSize) / 2f;
        // Stroke 2.5 is in grid units: a 72 px target gives scale 3, so lines are 7.5 px wide.
        Draw(g, AppIcon.Logo, new RectangleF(x, y, iconSize, iconSize), UiTheme.TextOnSidebar, 2.5f);
        g.DrawString("BOM", brand, Brushes.White, x + iconSize + gap, y + (iconSize - textSize.Height) / 2f);
    }
}
