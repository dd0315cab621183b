/*
 * Copies the visible columns and the real (non-placeholder) rows of a DataGridView into a
 * caller-supplied TableDocument and returns that same instance. Alignment comes from sampling up
 * to the first ten data rows: a column is right-aligned only if at least one sampled value is
 * non-blank and every non-blank value parses as an invariant-culture double. The sequence column
 * is centered. Cell text uses the grid's formatted values, so the output matches what is on
 * screen. Eight or more visible columns switch the document to landscape.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using BOMInventoryClient.Ui;

namespace BOMInventoryClient.Documents
{
    /// <summary>
    /// 把页面上当前显示的 DataGridView 数据组装成可打印 / 可导出的 <see cref="TableDocument"/>。
    /// 主要供应用层面板（列表页等）的工具按钮直接调用，调用一行即可：
    /// <code>
    /// DocumentActions.CreateToolbar(
    ///     () => GridDocumentFactory.FromGrid(_grid, DocumentActions.Create("设备台账", _session)),
    ///     "设备台账");
    /// </code>
    /// </summary>
    public static class GridDocumentFactory
    {
        /// <summary>
        /// 从 DataGridView 取可见列与数据，自动推断对齐方式与宽度权重：
        ///   - 数值列（且非打头"序号"列）→ 右对齐
        ///   - 至少 8 列 → 横向布局（A4 横版）
        /// 调用方按需继续 <c>doc.Meta.Add(...)</c> / <c>doc.CompanyName = ...</c> / 收尾。
        /// </summary>
        public static TableDocument FromGrid(DataGridView grid, TableDocument doc)
        {
            // Ordering by DisplayIndex keeps any on-screen column reordering. Hidden columns are
            // left out entirely.
            var columns = grid.Columns.Cast<DataGridViewColumn>()
                .Where(c => c.Visible)
                .OrderBy(c => c.DisplayIndex)
                .ToList();

            // 推断每列是否为"纯数字列"
            var numeric = new bool[columns.Count];
            // Only ten rows are sampled, so a column whose later rows hold text can still count as
            // numeric.
            var sampleRows = grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Take(10).ToList();
            for (int i = 0; i < columns.Count; i++)
            {
                if (columns[i].Name == GridHelper.SequenceColumnName) { numeric[i] = false; continue; }
                bool any = false, allNum = true;
                foreach (var row in sampleRows)
                {
                    var v = row.Cells[columns[i].Index].Value;
                    // Blank cells are skipped. A column with only blank samples keeps any = false
                    // and stays left-aligned.
                    if (v == null || v == System.DBNull.Value || string.IsNullOrWhiteSpace(v.ToString())) continue;
                    any = true;
                    // The raw Value is tested, not the displayed text. NumberStyles.Float does not
                    // allow group separators, so "1,234" makes the column non-numeric while
                    // "1234.5" and "1e3" pass.
                    if (!double.TryParse(v.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out _)) { allNum = false; break; }
                }
                numeric[i] = any && allNum;
            }

            for (int i = 0; i < columns.Count; i++)
            {
                var c = columns[i];
                // winform 列的 Width 是像素，按 1:7.2 粗换算成"无量纲字符数"
                double widthChars = System.Math.Max(6, System.Math.Min(42, System.Math.Round(c.Width / 7.2, 1)));
                var align = c.Name == GridHelper.SequenceColumnName ? DocAlign.Center : (numeric[i] ? DocAlign.Right : DocAlign.Left);
                doc.Columns.Add(new DocColumn(c.HeaderText, widthChars, c.Width, align));
            }
            if (columns.Count >= 8) doc.Landscape = true;

            // All rows are emitted here, not just the ten sampled ones.
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.IsNewRow) continue;
                var cells = new List<string>(columns.Count);
                for (int i = 0; i < columns.Count; i++)
                {
                    if (columns[i].Name == GridHelper.SequenceColumnName)
                    {
                        // The sequence cell is written as the row's 1-based position in the grid,
                        // not the cell's stored value.
                        cells.Add((row.Index + 1).ToString());  // 序号回填为行号
                    }
                    else
                    {
                        // FormattedValue applies the column's display format. A null formatted
                        // value produces a null entry in the row.
                        var formatted = row.Cells[columns[i].Index].FormattedValue;
                        cells.Add(formatted?.ToString()!);
                    }
                }
                doc.Rows.Add(new DocRow(cells));
            }
            return doc;
        }
    }
}
