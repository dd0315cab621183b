// Stand-in helpers for the web service's spreadsheet imports and exports.
using ClosedXML.Excel;

namespace StubServer;

public static class Sheets
{
    /// <summary>
    /// The rows of an uploaded .xlsx (first sheet) or .csv, each as header → trimmed text. The
    /// header is the first row; blank rows are skipped.
    /// </summary>
    public static List<Dictionary<string, string>> ReadRows(IFormFile file)
    {
        using var stream = file.OpenReadStream();
        var table = Path.GetExtension(file.FileName).Equals(".csv", StringComparison.OrdinalIgnoreCase)
            ? ReadCsv(stream)
            : ReadXlsx(stream);
        var rows = new List<Dictionary<string, string>>();
        if (table.Count == 0) return rows;
        var headers = table[0].Select(h => h.Trim()).ToArray();
        foreach (var cells in table.Skip(1).Where(r => r.Any(c => c.Trim().Length > 0)))
        {
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < headers.Length; i++)
                if (headers[i].Length > 0) row[headers[i]] = i < cells.Count ? cells[i].Trim() : "";
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>The first non-empty value among the given header names (a sheet may use any of them).</summary>
    public static string Get(Dictionary<string, string> row, params string[] names) =>
        names.Select(n => row.TryGetValue(n, out var v) ? v : "").FirstOrDefault(v => v.Length > 0) ?? "";

    /// <summary>An .xlsx with one sheet: bold headers, then the rows.</summary>
    public static byte[] Write(string sheetName, string[] headers, IEnumerable<string[]> rows)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet(sheetName);
        for (int c = 0; c < headers.Length; c++) ws.Cell(1, c + 1).Value = headers[c];
        ws.Row(1).Style.Font.Bold = true;
        int r = 2;
        foreach (var row in rows)
        {
            for (int c = 0; c < row.Length; c++) ws.Cell(r, c + 1).Value = row[c];
            r++;
        }
        ws.Columns().AdjustToContents();
        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        return ms.ToArray();
    }

    public static IResult Xlsx(byte[] bytes, string fileName) =>
        Results.File(bytes, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName);

    private static List<List<string>> ReadXlsx(Stream stream)
    {
        using var wb = new XLWorkbook(stream);
        var ws = wb.Worksheets.First();
        var used = ws.RangeUsed();
        if (used == null) return new();
        return used.Rows().Select(r => r.Cells().Select(c => c.GetFormattedString()).ToList()).ToList();
    }

    /// <summary>Comma-separated lines; quoted fields may hold commas and doubled quotes.</summary>
    private static List<List<string>> ReadCsv(Stream stream)
    {
        var rows = new List<List<string>>();
        using var reader = new StreamReader(stream);
        while (reader.ReadLine() is { } line)
        {
            var cells = new List<string>();
            var cell = new System.Text.StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                if (quoted && ch == '"' && i + 1 < line.Length && line[i + 1] == '"') { cell.Append('"'); i++; }
                else if (ch == '"') quoted = !quoted;
                else if (ch == ',' && !quoted) { cells.Add(cell.ToString()); cell.Clear(); }
                else cell.Append(ch);
            }
            cells.Add(cell.ToString());
            rows.Add(cells);
        }
        return rows;
    }
}
