/*
 * Extension methods that turn a DataGridView into a read-only, single-row-selection list with a
 * leading sequence column and sortable data columns. EnableSequenceAndSorting configures the grid
 * and hooks CellFormatting, which writes row numbers at display time, and DataBindingComplete,
 * which reapplies hidden columns, the sequence column's front position and sort modes after each
 * bind. Hidden names live per grid in a weak table that HideColumns also fills.
 */
using System.Runtime.CompilerServices;

namespace BOMInventoryClient.Ui;

/// <summary>
/// 统一表格列表行为：首列「序号」（显示 1,2,3…）、可排序、单次网格数据绑定。
/// 含外键但无页面引用意义的列（如 PackageId）请用 <see cref="HideColumns"/> 隐藏。
/// </summary>
public static class GridHelper
{
    public const string SequenceColumnName = "_seq";

    /// <summary>
    /// 放在 <see cref="DataGridView.DataSource"/> 之前调用（本项目约定）：创建「序号」列、禁止空白新行并开启列标题排序。
    /// 若此前在 grid 上订阅过 <see cref="DataGridView.DataBindingComplete"/>，避免重复逻辑；本方法内会先取消订阅再订阅一次。
    /// </summary>
    public static void EnableSequenceAndSorting(this DataGridView grid, params string[] hiddenColumns)
    {
        if (grid == null) throw new ArgumentNullException(nameof(grid));

        grid.AllowUserToAddRows = false;
        // 本项目约定：仅允许选中当前选中单元格的「行」；列表只读，不显示新行，避免误触编辑。
        // 删除等操作按整行处理，流程更简单清晰。
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.MultiSelect = false;
        grid.ReadOnly = true;
        grid.AllowUserToOrderColumns = false;
        EnsureSequenceColumn(grid);

        // The HashSet keeps one copy of names added both here and in HideColumns, and names of
        // columns that do not exist yet wait for the binding handler.
        if (hiddenColumns.Length > 0)
        {
            var set = HiddenColumns.GetOrCreateValue(grid);
            foreach (string name in hiddenColumns)
            {
                if (!string.IsNullOrEmpty(name))
                {
                    set.Add(name);
                }
            }
        }

        HideColumns(grid, hiddenColumns);

        grid.CellFormatting -= OnCellFormatting;
        grid.CellFormatting += OnCellFormatting;

        grid.DataBindingComplete -= OnDataBindingComplete;
        grid.DataBindingComplete += OnDataBindingComplete;
    }

    /// <summary>绑定可按列标题排序的集合（本项目约定：业务列表统一使用此方法设置 <see cref="DataGridView.DataSource"/>）。</summary>
    public static void BindSortable<T>(this DataGridView grid, IList<T> data)
    {
        // The data is copied into a new list, so header sorting reorders that copy and not the
        // caller's list.
        grid.DataSource = new SortableBindingList<T>(data);
    }

    /// <summary>隐藏不想展示给用户的列（仍保留在数据绑定中，便于读取 ID）。数据刷新后仍会保持隐藏（见 DataBindingComplete）。</summary>
    public static void HideColumns(this DataGridView grid, params string[] names)
    {
        // The set is created only once a non-empty name appears; present columns are hidden now,
        // others when a later bind adds them.
        if (names == null) return;
        HashSet<string>? set = null;
        foreach (string name in names)
        {
            if (string.IsNullOrEmpty(name)) continue;
            set ??= HiddenColumns.GetOrCreateValue(grid);
            set.Add(name);
            if (grid.Columns.Contains(name))
            {
                grid.Columns[name].Visible = false;
            }
        }
    }

    /// <summary>读取当前行指定列的原始值（如 <c>int</c> 主键、<c>string</c> 文本）。</summary>
    public static T? GetRowValue<T>(this DataGridView grid, int rowIndex, string columnName)
    {
        // Returns default for a row outside the grid, an unknown column, null or DBNull; a value
        // already of type T is returned as is, and anything else goes through Convert.ChangeType,
        // which throws if it cannot convert, e.g. "abc" to int.
        if (rowIndex < 0 || rowIndex >= grid.Rows.Count) return default;
        DataGridViewRow row = grid.Rows[rowIndex];
        if (!grid.Columns.Contains(columnName)) return default;
        object? value = row.Cells[columnName].Value;
        if (value == null || value == DBNull.Value) return default;
        if (value is T typed) return typed;
        return (T)Convert.ChangeType(value, typeof(T));
    }

    private static void EnsureSequenceColumn(DataGridView grid)
    {
        if (grid.Columns.Contains(SequenceColumnName)) return;
        var seqCol = new DataGridViewTextBoxColumn
        {
            Name = SequenceColumnName,
            HeaderText = "序号",
            Width = 56,
            MinimumWidth = 44,
            FillWeight = 40f,
            ReadOnly = true,
            SortMode = DataGridViewColumnSortMode.NotSortable,
            DisplayIndex = 0
        };
        seqCol.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        seqCol.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
        grid.Columns.Add(seqCol);
    }

    private static void OnCellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        if (sender is not DataGridView gv) return;
        if (e.RowIndex < 0) return;
        if (e.ColumnIndex < 0 || e.ColumnIndex >= gv.Columns.Count) return;
        if (gv.Columns[e.ColumnIndex].Name != SequenceColumnName) return;

        // The number comes from the row's position, not the data, so after a sort the column still
        // reads 1, 2, 3 from the top; row index 0 shows "1".
        e.Value = (e.RowIndex + 1).ToString();
        e.FormattingApplied = true;
    }

    private static void OnDataBindingComplete(object? sender, DataGridViewBindingCompleteEventArgs e)
    {
        if (sender is not DataGridView gv) return;
        EnsureSequenceColumn(gv);
        if (!gv.Columns.Contains(SequenceColumnName)) return;

        if (HiddenColumns.TryGetValue(gv, out var hidden))
        {
            foreach (string name in hidden)
            {
                if (gv.Columns.Contains(name))
                {
                    gv.Columns[name].Visible = false;
                }
            }
        }

        // Moved to the front on every bind so generated columns never sit before it.
        gv.Columns[SequenceColumnName].DisplayIndex = 0;

        foreach (DataGridViewColumn col in gv.Columns)
        {
            if (col.Name == SequenceColumnName) continue;
            // Only NotSortable columns become Automatic, leaving other modes alone; an Automatic
            // header click asks the bound list to sort.
            if (col.SortMode == DataGridViewColumnSortMode.NotSortable)
            {
                col.SortMode = DataGridViewColumnSortMode.Automatic;
            }
        }
    }

    /// <summary>
    /// ConditionalWeakTable holds each grid weakly, so its entry disappears with the grid.
    /// </summary>
    private static readonly ConditionalWeakTable<DataGridView, HashSet<string>> HiddenColumns = new();
}
