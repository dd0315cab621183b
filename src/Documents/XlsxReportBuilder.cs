/*
 * Writes a TableDocument into a single-sheet xlsx with ClosedXML and returns the file bytes. A
 * running row index r moves down the sheet, and the local Line helper merges one row across every
 * table column, writes text there and advances r. The title lines, meta lines, header row, data
 * rows with thin borders, note and signature line are written in that order. Page setup then fits
 * the sheet to one page wide and repeats the header row on each printed page. It reuses HeadMeta,
 * SignText and the fill colours from TablePrintDocument so both outputs match.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using ClosedXML.Excel;

namespace BOMInventoryClient.Documents
{
    /// <summary>
    /// 把 <see cref="TableDocument"/> 导出为 .xlsx，版式与 <see cref="TablePrintDocument"/> 一致：
    /// 公司 / 标题（跨列合并）、单号与 Meta、表头（加粗 + 底色，打印时每页重复）、数据行、汇总行（加粗 + 灰底）、备注与签名栏。
    /// <para>右对齐列里能按数字解析的单元格（如 "1,234.50"）存为数字，并保留原样的千分位与小数位；其余一律存文本。</para>
    /// </summary>
    public static class XlsxReportBuilder
    {
        public static byte[] Build(TableDocument doc)
        {
            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add(SheetName(doc.Title));
            // n is at least 1 so that merged ranges stay valid when the document has no columns.
            int n = Math.Max(1, doc.Columns.Count), r = 1;

            IXLRange Line(string text)
            {
                var range = ws.Range(r, 1, r, n).Merge();
                range.FirstCell().Value = text;
                r++;
                return range;
            }
            foreach (var (text, size) in new[] { (doc.CompanyName, 12), (doc.Title, 16) })
            {
                if (string.IsNullOrEmpty(text)) continue;
                Line(text).Style.Font.SetBold().Font.SetFontSize(size).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            }
            foreach (var m in TablePrintDocument.HeadMeta(doc)) Line($"{m.Label}：{m.Value}");

            // The header row is remembered because both the border range and the repeat-at-top
            // setting need it.
            int headerRow = r;
            for (int c = 0; c < doc.Columns.Count; c++)
            {
                ws.Cell(r, c + 1).Value = doc.Columns[c].Header;
                ws.Column(c + 1).Width = doc.Columns[c].WidthChars;
            }
            ws.Range(r, 1, r, n).Style.Font.SetBold().Fill.SetBackgroundColor(XLColor.FromColor(TablePrintDocument.HeaderFill))
                .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);

            foreach (var row in doc.Rows)
            {
                // r is advanced before writing, so after the loop it points at the last data row,
                // or at the header row when there are no rows.
                r++;
                for (int c = 0; c < doc.Columns.Count; c++)
                    SetCell(ws.Cell(r, c + 1), c < row.Cells.Count ? row.Cells[c] ?? "" : "", doc.Columns[c].Align);
                if (row.IsSummary)
                    ws.Range(r, 1, r, n).Style.Font.SetBold().Fill.SetBackgroundColor(XLColor.FromColor(TablePrintDocument.SummaryFill));
            }
            // The thin inside and outside borders cover the header through the last data row.
            var tableBorder = ws.Range(headerRow, 1, r, n).Style.Border;
            tableBorder.OutsideBorder = tableBorder.InsideBorder = XLBorderStyleValues.Thin;

            // r is still the last table row, so adding 2 leaves one blank row before the note.
            r += 2;
            if (!string.IsNullOrEmpty(doc.FooterNote)) Line(doc.FooterNote!);
            Line(string.Join("      ", doc.SignLabels.Select(TablePrintDocument.SignText)));

            var page = ws.PageSetup;
            page.PaperSize = XLPaperSize.A4Paper;
            page.PageOrientation = doc.Landscape ? XLPageOrientation.Landscape : XLPageOrientation.Portrait;
            // FitToPages(1, 0) fixes the width at one page and leaves the page count unconstrained
            // vertically.
            page.FitToPages(1, 0);
            page.SetRowsToRepeatAtTop(headerRow, headerRow);
            // &P and &N are Excel footer codes for the current page number and the total page
            // count.
            page.Footer.Center.AddText("第 &P 页 / 共 &N 页");

            using var ms = new MemoryStream();
            wb.SaveAs(ms);
            return ms.ToArray();
        }

        private static void SetCell(IXLCell cell, string text, DocAlign align)
        {
            cell.Style.Alignment.Horizontal = align switch
            {
                DocAlign.Center => XLAlignmentHorizontalValues.Center,
                DocAlign.Right => XLAlignmentHorizontalValues.Right,
                _ => XLAlignmentHorizontalValues.Left,
            };
            // Only right-aligned columns are parsed as numbers. NumberStyles.Number with the
            // invariant culture accepts a sign, surrounding spaces, ',' group separators and a '.'
            // decimal point.
            if (align == DocAlign.Right && double.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var v))
            {
                var t = text.Trim();
                int decimals = t.IndexOf('.') < 0 ? 0 : t.Length - t.IndexOf('.') - 1;
                cell.Value = v;
                // The number format copies how the text was written: "1,234.50" is stored as
                // 1234.5 with format "#,##0.00", and "42" gets format "0".
                cell.Style.NumberFormat.Format = (t.Contains(',') ? "#,##0" : "0") + (decimals > 0 ? "." + new string('0', decimals) : "");
            }
            else
                cell.Value = text;
        }

        /// <summary>Excel 工作表名：≤31 字符，不含 : \ / ? * [ ]，首尾不能是单引号，不能为空。</summary>
        internal static string SheetName(string title)
        {
            // Each of : \ / ? * [ ] becomes '_', then surrounding spaces and single quotes are
            // trimmed. A title longer than 31 characters is cut to 31 and any trailing quotes are
            // trimmed again.
            var name = new string(title.Select(ch => ":\\/?*[]".IndexOf(ch) >= 0 ? '_' : ch).ToArray()).Trim().Trim('\'');
            if (name.Length > 31) name = name.Substring(0, 31).TrimEnd('\'');
            // Excel reserves "History" as a sheet name, so that name and an empty result both
            // become 报表.
            return name.Length == 0 || name.Equals("History", StringComparison.OrdinalIgnoreCase) ? "报表" : name;
        }
    }
}
