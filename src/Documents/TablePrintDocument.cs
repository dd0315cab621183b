/*
 * Lays a TableDocument out on A4 pages through the PrintDocument events. OnBeginPrint resets the
 * row cursor and page counters, and the first OnPrintPage runs Layout in measure-only mode once
 * per page to learn the total page count. Every later call to Layout draws one page from _next and
 * returns where the following page starts. A page holds the title block (first page only), a
 * repeated header row, as many data rows as fit above the page-number line, and the note and
 * signature block once every row is placed and there is room. HeadMeta, SignText and the two fill
 * colours are static so the xlsx exporter produces the same layout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;

namespace BOMInventoryClient.Documents
{
    /// <summary>
    /// 把 <see cref="TableDocument"/> 排版到 A4 纸：抬头（公司 / 标题 / 单号 + Meta）、表格（每页重复表头）、
    /// 末页备注与签名栏、页脚「第 n 页 / 共 m 页」。
    /// <para>每次打印（预览一次、打印机再一次）都从头开始：<see cref="OnBeginPrint"/> 重置游标。</para>
    /// </summary>
    public sealed class TablePrintDocument : PrintDocument
    {
        private const string FontName = "Microsoft YaHei UI";
        /// <summary>
        /// Pad serves as the cell inset, the gap under each title line, and the space kept above
        /// the page-number line.
        /// </summary>
        private const float Pad = 4f;   // 单元格内边距（1/100 英寸）
        internal static readonly Color HeaderFill = Color.FromArgb(221, 231, 242);
        internal static readonly Color SummaryFill = Color.FromArgb(235, 235, 235);

        private readonly TableDocument _doc;
        private readonly Font _company = new Font(FontName, 11f, FontStyle.Bold);
        private readonly Font _title = new Font(FontName, 16f, FontStyle.Bold);
        private readonly Font _body = new Font(FontName, 9f);
        private readonly Font _bold = new Font(FontName, 9f, FontStyle.Bold);
        private readonly Font _small = new Font(FontName, 8f);

        // _next: the first row of the next page; Rows.Count = only the footer is left; above it = done.
        private int _next, _page, _pageCount;

        public TablePrintDocument(TableDocument doc)
        {
            _doc = doc;
            DocumentName = doc.Title;
            // 827 by 1169 hundredths of an inch is the A4 sheet, about 210 by 297 mm. With 50-unit
            // margins a portrait page has 727 units of usable width.
            DefaultPageSettings.PaperSize = new PaperSize("A4", 827, 1169) { RawKind = (int)PaperKind.A4 };
            DefaultPageSettings.Landscape = doc.Landscape;
            DefaultPageSettings.Margins = new Margins(50, 50, 50, 50);
        }

        /// <summary>单号排在 Meta 之前，打印与导出共用。</summary>
        internal static IEnumerable<DocMeta> HeadMeta(TableDocument doc) =>
            string.IsNullOrEmpty(doc.DocNo) ? doc.Meta : new[] { new DocMeta("单号", doc.DocNo!) }.Concat(doc.Meta);

        internal static string SignText(string label) => $"{label}：__________";

        protected override void OnBeginPrint(PrintEventArgs e)
        {
            base.OnBeginPrint(e);
            // Without this reset, a printer run after a preview would start past the last row and
            // keep the old page count.
            _next = _page = _pageCount = 0;
        }

        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            base.OnPrintPage(e);
            var g = e.Graphics;
            // The page count is worked out on the first page, with the same layout code in measure-only mode.
            if (_pageCount == 0)
                for (int r = 0; r <= _doc.Rows.Count; _pageCount++) r = Layout(g, e.MarginBounds, r, false);
            _page++;
            _next = Layout(g, e.MarginBounds, _next, true);
            // More pages are requested while _next is still ≤ Rows.Count, which includes the case
            // where only the footer block remains.
            e.HasMorePages = _next <= _doc.Rows.Count;
        }

        /// <summary>排一页：从第 <paramref name="start"/> 行开始，返回下一页的起始行。</summary>
        private int Layout(Graphics g, Rectangle m, int start, bool draw)
        {
            // A row is one body line plus Pad above and below it.
            float y = m.Top, lineH = _body.GetHeight(g), rowH = lineH + 2 * Pad;
            // Rows and the footer block must end above this line, which leaves room for the
            // page-number text.
            float bottom = m.Bottom - _small.GetHeight(g) - Pad;
            var rows = _doc.Rows;
            if (start == 0) y = TitleBlock(g, m, y, draw);
            // The header row goes on every page that still has data rows. The start == 0 test also
            // gives an empty table its header. A footer-only page (start == Rows.Count > 0) gets
            // no header.
            if (start < rows.Count || start == 0)
            {
                if (draw) DrawRow(g, m, y, rowH, _doc.Columns.Select(c => c.Header).ToList(), _bold, HeaderFill, true);
                y += rowH;
            }

            int r = start;
            // A row is placed only if its whole height ends at or above bottom. r stops at the
            // first row that did not fit, and that row becomes the next page's start.
            for (; r < rows.Count && y + rowH <= bottom; r++, y += rowH)
                if (draw) DrawRow(g, m, y, rowH, rows[r].Cells, rows[r].IsSummary ? _bold : _body, rows[r].IsSummary ? SummaryFill : (Color?)null, false);

            // The footer block needs one line plus Pad for the optional note, and three lines for
            // the signatures, which DrawFooter draws one line below its start.
            float footerH = (string.IsNullOrEmpty(_doc.FooterNote) ? 0 : lineH + Pad) + 3 * lineH;
            // The footer goes on this page only if every row is already placed and the block still
            // fits. r++ then moves past Rows.Count, which marks the document as finished.
            if (r == rows.Count && y + footerH <= bottom)
            {
                if (draw) DrawFooter(g, m, y + Pad);
                r++;
            }
            if (draw)
            {
                using var center = new StringFormat { Alignment = StringAlignment.Center };
                g.DrawString($"第 {_page} 页 / 共 {_pageCount} 页", _small, Brushes.DimGray,
                    new RectangleF(m.Left, m.Bottom - _small.GetHeight(g), m.Width, _small.GetHeight(g) + Pad), center);
            }
            // The measuring loop in OnPrintPage depends on this forward step to end.
            return Math.Max(r, start + 1);   // always move on, even if nothing fitted
        }

        private float TitleBlock(Graphics g, Rectangle m, float y, bool draw)
        {
            using var center = new StringFormat { Alignment = StringAlignment.Center };
            // Company name and title are each centred on their own line, and an empty one takes no
            // space.
            foreach (var (text, font) in new[] { (_doc.CompanyName, _company), (_doc.Title, _title) })
            {
                if (string.IsNullOrEmpty(text)) continue;
                if (draw) g.DrawString(text, font, Brushes.Black, new RectangleF(m.Left, y, m.Width, font.GetHeight(g)), center);
                y += font.GetHeight(g) + Pad;
            }

            // Meta 三个一行
            float lineH = _body.GetHeight(g), colW = m.Width / 3f;
            var meta = HeadMeta(_doc).ToList();
            for (int i = 0; i < meta.Count; i++)
                if (draw) g.DrawString($"{meta[i].Label}：{meta[i].Value}", _body, Brushes.Black,
                    new RectangleF(m.Left + i % 3 * colW, y + i / 3 * lineH, colW, lineH));
            // The number of meta lines is rounded up, three entries per line: 4 entries need
            // (4+2)/3 = 2 lines, and 0 entries need none, leaving only the 2*Pad gap.
            return y + (meta.Count + 2) / 3 * lineH + 2 * Pad;
        }

        private void DrawRow(Graphics g, Rectangle m, float y, float h, IReadOnlyList<string> cells, Font font, Color? fill, bool header)
        {
            var cols = _doc.Columns;
            // Column widths are proportional to Weight: weights 1, 2, 1 across 727 units give
            // 181.75, 363.5 and 181.75. If the total weight is 0, the columns share the width
            // equally.
            double total = cols.Sum(c => c.Weight);
            if (fill is Color f)
                using (var b = new SolidBrush(f)) g.FillRectangle(b, m.Left, y, m.Width, h);
            using var fmt = new StringFormat(StringFormatFlags.NoWrap)
            {
                LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.EllipsisCharacter,
            };
            float x = m.Left;
            for (int i = 0; i < cols.Count; i++)
            {
                float w = (float)(total > 0 ? m.Width * cols[i].Weight / total : m.Width / (double)cols.Count);
                // Header cells are always centred. Other cells follow the column's DocAlign, and
                // an unlisted value falls back to left alignment.
                fmt.Alignment = header ? StringAlignment.Center : cols[i].Align switch
                {
                    DocAlign.Center => StringAlignment.Center,
                    DocAlign.Right => StringAlignment.Far,
                    _ => StringAlignment.Near,
                };
                g.DrawRectangle(Pens.Gray, x, y, w, h);
                // A missing or null cell prints blank. Text is inset by Pad on both sides, kept to
                // one line by NoWrap, and cut with an ellipsis when it is too wide.
                g.DrawString(i < cells.Count ? cells[i] ?? "" : "", font, Brushes.Black, new RectangleF(x + Pad, y, w - 2 * Pad, h), fmt);
                x += w;
            }
        }

        private void DrawFooter(Graphics g, Rectangle m, float y)
        {
            float lineH = _body.GetHeight(g);
            if (!string.IsNullOrEmpty(_doc.FooterNote))
            {
                g.DrawString(_doc.FooterNote, _body, Brushes.DimGray, new RectangleF(m.Left, y, m.Width, lineH));
                y += lineH + Pad;
            }
            var labels = _doc.SignLabels;
            // Each label gets an equal share of the width, and its text starts at the left edge of
            // that share.
            for (int i = 0; i < labels.Length; i++)   // at a point, not in a box: a box clips the underscores
                g.DrawString(SignText(labels[i]), _body, Brushes.Black, m.Left + i * (float)m.Width / labels.Length, y + lineH);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                foreach (var f in new[] { _company, _title, _body, _bold, _small }) f.Dispose();
            base.Dispose(disposing);
        }
    }
}
