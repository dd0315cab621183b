/*
 * Checks the two outputs of a TableDocument: its printed pages, rendered to bitmaps by calling the
 * print document's protected handlers directly, and its Excel export, read back with ClosedXML.
 * Sample builds the shared input, which has a slash in the title, one meta entry, four columns and
 * a closing summary row. Both tests check where that summary row lands and how it is styled.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Reflection;
using BOMInventoryClient.Documents;
using ClosedXML.Excel;

namespace BOMInventoryClient.Tests;

public class DocumentTests
{
    /// <summary>
    /// Row i holds its number, a four-digit zero-padded code, a name and i × 1000.5 with thousands
    /// separators. The summary total is the sum 1..rows times 1000.5. The integer halving is exact
    /// because rows × (rows + 1) is always even, so 30 rows give 465 × 1000.5 = 465,232.50.
    /// </summary>
    private static TableDocument Sample(int rows)
    {
        var doc = new TableDocument { Title = "库存明细 2024/05", CompanyName = "测试电子有限公司", DocNo = "KC-0001", FooterNote = "库存为导出时点数据" };
        doc.Meta.Add(new DocMeta("仓库", "主仓"));
        doc.AddColumn("序号", 6, align: DocAlign.Center);
        doc.AddColumn("料号", 12);
        doc.AddColumn("名称", 24);
        doc.AddColumn("数量", 10, align: DocAlign.Right);
        for (int i = 1; i <= rows; i++)
            doc.AddRow(i.ToString(), $"{i:0000}", $"贴片电阻 {i}kΩ 0805", (i * 1000.5).ToString("#,##0.00", CultureInfo.InvariantCulture));
        doc.AddSummaryRow("", "合计", "", (rows * (rows + 1) / 2 * 1000.5).ToString("#,##0.00", CultureInfo.InvariantCulture));
        return doc;
    }

    // Mono prints, even a preview, only to a printer CUPS knows (PageSettings.PaperSize throws without one),
    // so this runs PrintDocument.Print's loop itself: begin, then a page on an A4 bitmap until HasMorePages is false.
    private static List<Bitmap> Print(PrintDocument pd)
    {
        void Call(string name, EventArgs e) =>
            typeof(PrintDocument).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(pd, new object[] { e });
        Call("OnBeginPrint", new PrintEventArgs());
        var pages = new List<Bitmap>();
        PrintPageEventArgs e;
        do
        {
            // 827 × 1169 pixels is A4 at 100 per inch, and the margin rectangle leaves 50 on each
            // side.
            var page = new Bitmap(827, 1169);
            using var g = Graphics.FromImage(page);
            g.Clear(Color.White);
            e = new PrintPageEventArgs(g, new Rectangle(50, 50, 727, 1069), new Rectangle(0, 0, 827, 1169), pd.DefaultPageSettings);
            Call("OnPrintPage", e);
            pages.Add(page);
        } while (e.HasMorePages && pages.Count < 100);
        Call("OnEndPrint", new PrintEventArgs());
        return pages;
    }

    // The summary row's light grey fill, looked for as a run of pixels of exactly that colour.
    private static bool HasSummaryFill(Bitmap page)
    {
        var grey = Color.FromArgb(235, 235, 235).ToArgb();
        // Only every second pixel row is scanned. A run counts consecutive pixels of exactly that
        // ARGB value and restarts at any other colour, so a row where text or borders break the
        // fill into stretches under 40 pixels does not count.
        for (int y = 0; y < page.Height; y += 2)
        {
            int run = 0;
            for (int x = 0; x < page.Width && run < 40; x++)
                run = page.GetPixel(x, y).ToArgb() == grey ? run + 1 : 0;
            if (run >= 40) return true;
        }
        return false;
    }

    [Fact]
    public void Prints_every_row_over_several_pages_and_again_the_same()
    {
        using var pd = new TablePrintDocument(Sample(120));
        var first = Print(pd);
        // The same document is printed twice to check that a second print starts again from the
        // first row, not from where the last one stopped; equal page counts are the evidence.
        var again = Print(pd);

        Assert.True(first.Count > 1, $"{first.Count} page(s)");
        Assert.Equal(first.Count, again.Count);
        // The summary row comes last: it is on the last page and on no other.
        Assert.True(HasSummaryFill(again[again.Count - 1]));
        Assert.DoesNotContain(again.Take(again.Count - 1), HasSummaryFill);
    }

    [Fact]
    public void Excel_export_holds_title_headers_and_every_cell()
    {
        var doc = Sample(30);
        using var wb = new XLWorkbook(new MemoryStream(XlsxReportBuilder.Build(doc)));
        var ws = wb.Worksheet(1);

        // The slash in the title becomes an underscore in the sheet name, since Excel does not
        // allow a slash there.
        Assert.Equal("库存明细 2024_05", ws.Name);
        Assert.Equal(doc.CompanyName, ws.Cell(1, 1).GetString());
        Assert.Equal(doc.Title, ws.Cell(2, 1).GetString());
        Assert.True(ws.Cell(2, 1).IsMerged());
        // The header row is found by its first caption rather than by a fixed number, so the rows
        // the title and meta take above it do not matter.
        int header = ws.RowsUsed().First(r => r.Cell(1).GetString() == "序号").RowNumber();
        Assert.Equal(new[] { "序号", "料号", "名称", "数量" }, Enumerable.Range(1, 4).Select(c => ws.Cell(header, c).GetString()));
        // doc.Rows includes the summary row, so the loop compares it too; formatted strings let
        // numeric cells match their text with separators.
        for (int i = 0; i < doc.Rows.Count; i++)
            Assert.Equal(doc.Rows[i].Cells, Enumerable.Range(1, 4).Select(c => ws.Cell(header + 1 + i, c).GetFormattedString()));

        // Right-aligned numbers are stored as numbers; codes such as "0001" stay text.
        Assert.Equal(1000.5, ws.Cell(header + 1, 4).GetDouble());
        Assert.Equal("0001", ws.Cell(header + 1, 2).Value.GetText());
        // header + Rows.Count is the last row written, the summary row.
        var summary = ws.Cell(header + doc.Rows.Count, 2);
        Assert.True(summary.Style.Font.Bold);
        Assert.Equal(XLColor.FromArgb(235, 235, 235), summary.Style.Fill.BackgroundColor);
    }
}
