/*
 * Sorts in place on the public property of T named by the sort descriptor, read by reflection,
 * then raises Reset so bound grids redraw. The order before the first sort is snapshotted so
 * RemoveSortCore can put it back.
 */
using System.ComponentModel;
using System.Reflection;

namespace BOMInventoryClient.Ui;

/// <summary>
/// 支持 <see cref="DataGridView"/> 列标题点击排序的可绑定列表（公共属性可读即可）。
/// <see cref="GridHelper.EnableSequenceAndSorting"/> 会把「序号」列设为不可排序，仍可用业务列排序。
/// </summary>
public sealed class SortableBindingList<T> : BindingList<T>
{
    private List<T>? _originalSnapshot;
    private PropertyDescriptor? _sortProperty;
    private bool _ascending = true;

    public SortableBindingList()
    {
    }

    public SortableBindingList(IEnumerable<T> items) : base(items.ToList())
    {
    }

    protected override bool SupportsSortingCore => true;

    protected override bool IsSortedCore => _sortProperty != null;

    protected override ListSortDirection SortDirectionCore =>
        _ascending ? ListSortDirection.Ascending : ListSortDirection.Descending;

    protected override PropertyDescriptor? SortPropertyCore => _sortProperty;

    protected override void ApplySortCore(PropertyDescriptor prop, ListSortDirection direction)
    {
        if (this.Items is not List<T> list) return;

        PropertyInfo? pi = typeof(T).GetProperty(prop.Name);
        if (pi == null) return;

        // Taken only on the first sort, so later sorts by other columns still revert to the
        // pre-sort order.
        _originalSnapshot ??= new List<T>(list);

        // List.Sort is not stable, so equal keys may swap; descending negates the result, turning
        // -1 into 1.
        list.Sort((a, b) =>
        {
            object? va = pi.GetValue(a);
            object? vb = pi.GetValue(b);
            int cmp = CompareValues(va, vb);
            return direction == ListSortDirection.Ascending ? cmp : -cmp;
        });

        _sortProperty = prop;
        _ascending = direction == ListSortDirection.Ascending;
        OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
    }

    protected override void RemoveSortCore()
    {
        if (_sortProperty == null || _originalSnapshot == null) return;

        if (this.Items is List<T> list)
        {
            list.Clear();
            list.AddRange(_originalSnapshot);
        }

        _sortProperty = null;
        _originalSnapshot = null;
        OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
    }

    private static int CompareValues(object? a, object? b)
    {
        // Nulls come first ascending and last descending; when a is comparable and of b's type,
        // CompareTo decides (3 vs 5 is negative), otherwise ToString texts are compared ordinally
        // ignoring case, so 10 sorts before "9".
        if (a == null && b == null) return 0;
        if (a == null) return -1;
        if (b == null) return 1;

        if (a is IComparable ca && b.GetType().IsInstanceOfType(a))
            return ca.CompareTo(b);

        return string.Compare(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase);
    }
}
