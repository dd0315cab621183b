using System.Collections.Generic;
using System.IO;

/// <summary>
/// UI 偏好持久化：工作台分隔条宽度、各页 DataGridView 列宽。
/// 存放于 %LocalAppData%\BOMInventoryClient\ui-settings.json。
/// </summary>
public sealed class UiSettings
{
    private static UiSettings? _instance;
    /// <summary>
    /// The file is loaded on first access and reused after that. Load never throws, so this
    /// property always returns an instance.
    /// </summary>
    public static UiSettings Instance => _instance ??= Load();

    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BOMInventoryClient", "ui-settings.json");

    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true
    };

    /// <summary>工作台左侧导航面板的上次宽度（像素）。</summary>
    public int SidebarWidth { get; set; } = 240;

    /// <summary>窗口最后一次的位置尺寸。</summary>
    public string? WindowBounds { get; set; }

    /// <summary>上次退出时窗口状态，下次启动据此还原。</summary>
    public string? WindowState { get; set; }

    /// <summary>每页的 DataGridView 列宽：key = 页面标识，
    /// value = { "列名" → 宽度(px) }。</summary>
    public Dictionary<string, Dictionary<string, int>> GridColumnWidths { get; set; } = new();

    public static UiSettings Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new UiSettings();
            var json = File.ReadAllText(FilePath);
            // A file containing "null" deserializes to null and is replaced by defaults.
            // Unreadable or corrupt JSON also falls back to defaults through the catch.
            return System.Text.Json.JsonSerializer.Deserialize<UiSettings>(json) ?? new UiSettings();
        }
        catch { return new UiSettings(); }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var json = System.Text.Json.JsonSerializer.Serialize(this, JsonOpts);
            // Any failure to save is ignored, and the in-memory settings remain as they were.
            File.WriteAllText(FilePath, json);
        }
        catch { /* 静默 */ }
    }

    /// <summary>读某页某列的已保存宽度；不存在返回 null。</summary>
    public int? GetColumnWidth(string pageKey, string colName)
    {
        // A width of zero or less counts as not saved, so callers keep the grid's default width.
        if (GridColumnWidths.TryGetValue(pageKey, out var dict)
            && dict.TryGetValue(colName, out var w) && w > 0)
            return w;
        return null;
    }

    /// <summary>写某页某列的宽度到内存（调用方应随后 Save）。</summary>
    public void SetColumnWidth(string pageKey, string colName, int width)
    {
        if (!GridColumnWidths.TryGetValue(pageKey, out var dict))
        {
            dict = new Dictionary<string, int>();
            GridColumnWidths[pageKey] = dict;
        }
        // Any existing width for the column is replaced. The value is stored as given, and
        // GetColumnWidth later ignores values of zero or less.
        dict[colName] = width;
    }
}
