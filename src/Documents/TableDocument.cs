/*
 * Holds the model shared by printing and Excel export: header fields, label/value metadata,
 * columns with derived widths, and rows flagged as summary or normal. Summary rows live in the
 * same Rows list as data rows and appear in the order they were added.
 */
using System.Collections.Generic;

namespace BOMInventoryClient.Documents
{
    /// <summary>
    /// 单张列表 / 汇总表的通用打印 / 导出模型。
    /// 几乎所有页面都可以低成本构造为：标题 + 几条 Meta + 若干列 + 若干行 + 汇总行 + 签名栏。
    /// <para>打印与 Excel 导出共用同一个 Document，版式 1:1 对齐，零样式分叉。</para>
    /// </summary>
    public sealed class TableDocument
    {
        public string Title { get; set; } = "";
        public string CompanyName { get; set; } = "";
        public string? DocNo { get; set; }
        public List<DocMeta> Meta { get; } = new List<DocMeta>();
        public List<DocColumn> Columns { get; } = new List<DocColumn>();
        public List<DocRow> Rows { get; } = new List<DocRow>();
        /// <summary>左下角备注（例如库存时点说明，可选）。</summary>
        public string? FooterNote { get; set; }
        /// <summary>底部签名栏文字，默认 [制单][审核][仓管][日期]。</summary>
        public string[] SignLabels { get; set; } = new[] { "制单", "审核", "仓管", "日期" };
        /// <summary>true → A4 横版；列多且宽时可设为 true。</summary>
        public bool Landscape { get; set; }

        /// <summary>构造器型 head：直接链式加列，避免反复 <c>Columns.Add(new DocColumn(...))</c>。</summary>
        public DocColumn AddColumn(string header, double? widthChars = null, double? weight = null, DocAlign align = DocAlign.Left)
        {
            // The created column is returned so the caller can keep a reference to it.
            var c = new DocColumn(header, widthChars, weight, align);
            Columns.Add(c);
            return c;
        }

        /// <summary>
        /// The cell count is not checked against Columns here.
        /// </summary>
        public void AddRow(params string[] cells) => Rows.Add(new DocRow(cells));
        public void AddSummaryRow(params string[] cells) => Rows.Add(new DocRow(cells, isSummary: true));
    }

    public sealed class DocColumn
    {
        /// <summary>表头文字。</summary>
        public string Header { get; }
        /// <summary>无量纲宽度，用于按比例分配；默认 = 当前 Header 字符数 + padding。</summary>
        public double WidthChars { get; }
        /// <summary>若给定，按这个权重 / 总和分配；为 null 时退化到 WidthChars 比例。</summary>
        public double Weight { get; }
        /// <summary>文字对齐，默认 Left。</summary>
        public DocAlign Align { get; }

        public DocColumn(string header, double? widthChars = null, double? weight = null, DocAlign align = DocAlign.Left)
        {
            Header = header;
            // The default is the header length plus 2, with a minimum of 8. A 2-character header
            // gives 8; a 10-character header gives 12.
            WidthChars = widthChars ?? System.Math.Max(8, header.Length + 2);
            // Omitting the weight makes it equal to WidthChars, so columns then split space in
            // proportion to their widths.
            Weight = weight ?? WidthChars;
            Align = align;
        }
    }

    /// <summary>头部元数据卡片（每行一条）。</summary>
    public sealed record DocMeta(string Label, string Value);

    /// <summary>整条数据行。<see cref="DocRow.Cells"/> 必须与 <see cref="TableDocument.Columns"/> 等长。</summary>
    public sealed class DocRow
    {
        public IReadOnlyList<string> Cells { get; }
        public bool IsSummary { get; }   // 加粗 + 灰底

        public DocRow(IEnumerable<string> cells, bool isSummary = false)
        {
            // The cells are copied into a new list, so later changes to the source collection do
            // not reach the row.
            Cells = new List<string>(cells);
            IsSummary = isSummary;
        }
    }
}
