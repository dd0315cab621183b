namespace BOMInventoryClient.Ui;

/// <summary>
/// ComboBox 键入时动态过滤下拉项（DropDown 样式）。
/// </summary>
public sealed class ComboFilterHelper
{
    private readonly ComboBox _combo;
    private readonly Func<IReadOnlyList<string>> _itemsSource;
    /// <summary>
    /// This guards against re-entry, because setting the items and the text below can raise
    /// TextUpdate again.
    /// </summary>
    private bool _updating;

    public ComboFilterHelper(ComboBox combo, Func<IReadOnlyList<string>> itemsSource)
    {
        _combo = combo;
        _itemsSource = itemsSource;
        combo.TextUpdate += OnTextUpdate;
    }

    private void OnTextUpdate(object? sender, EventArgs e)
    {
        if (_updating) return;

        string typed = _combo.Text;
        // The source is read on every keystroke, so the choices always reflect the current list.
        IReadOnlyList<string> source = _itemsSource();
        List<string> filtered;

        // Empty text restores the full list. An exact case-insensitive match leaves the items as
        // they are, so picking an item does not shrink the list to itself.
        if (string.IsNullOrWhiteSpace(typed))
            filtered = source.ToList();
        else if (source.Any(i => string.Equals(i, typed, StringComparison.OrdinalIgnoreCase)))
            return;
        else
            filtered = source.Where(i => i.Contains(typed, StringComparison.OrdinalIgnoreCase)).ToList();

        _updating = true;
        try
        {
            _combo.BeginUpdate();
            _combo.Items.Clear();
            foreach (string item in filtered)
                _combo.Items.Add(item);
            _combo.EndUpdate();
            // Opening the drop-down selects the whole text, so it opens first. Clearing the items
            // wipes the text, so the typed text is then put back and the caret placed at its end.
            if (filtered.Count > 0 && !_combo.DroppedDown)
                _combo.DroppedDown = true;
            _combo.Text = typed;
            _combo.Select(typed.Length, 0);
        }
        finally
        {
            _updating = false;
        }
    }
}
