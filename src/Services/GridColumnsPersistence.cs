/*
 * Keeps the column widths a user drags in a DataGridView in UiSettings, per page key and column
 * name. Attach hooks mouse and width events and keeps a per-grid State in a static map, which is
 * removed when the grid is disposed. Apply restores saved widths after optional page defaults,
 * with Suppress set so its own changes are not stored. A width change is recorded only between a
 * left press on a header column divider and the deferred reset after mouse up.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace BOMInventoryClient.Services;

/// <summary>
/// DataGridView 列宽持久化的共享工具。
/// 每个页面只需要调一次 <c>GridColumnsPersistence.Apply(grid, pageKey, SetDefaults)</c>。
/// </summary>
public static class GridColumnsPersistence
{
    private sealed class State
    {
        public bool UserResize;
        public bool Suppress;
    }

    private static readonly Dictionary<DataGridView, State> States = new();

    /// <summary>
    /// 绑定 DataGridView 的列宽事件，把"用户拖拽改动"写进 UiSettings。
    /// 只响应"真人在列间分隔线上按下左键"产生的变化：程序化写值（Apply 恢复 /
    /// SetDefaults 套默认值 / 数据刷新触发 AutoSize）一律不落盘，避免覆盖用户
    /// 设置。
    /// </summary>
    public static void Attach(DataGridView grid, string pageKey)
    {
        var st = new State();
        States[grid] = st;

        grid.MouseDown += (_, e) =>
        {
            // Any other press, including a right click or one inside a cell, clears the flag.
            st.UserResize = e.Button == MouseButtons.Left && IsOnColumnDivider(grid, e.X, e.Y);
        };
        grid.MouseUp += (_, _) =>
        {
            // UserResize 在 MouseUp 后保持一小段时间，覆盖"按下→拖拽→ColumnWidthChanged→释放"的完整窗口；
            // 用 BeginInvoke 延后到当前消息循环处理完之后再清，避免 ColumnWidthChanged 看到过早清除的标志。
            grid.BeginInvoke(new System.Action(() =>
            {
                st.UserResize = false;
                // Settings are saved after every mouse up on the grid, not only after a resize.
                UiSettings.Instance.Save();
            }));
        };

        grid.ColumnWidthChanged += (_, e) =>
        {
            if (st.Suppress || !st.UserResize) return;
            // 防御：dispose 后集合仍可能触发变更事件，不去读已释放的控件。
            if (grid.IsDisposed) return;
            // fill 列作为"吸收剩余空间"的弹性列，程序化 recompute 会反复改它的宽度；
            // 即使 UserResize 为真（用户在做无关的拖拽），也不该把变化记成用户偏好，
            // 否则下次启动时它会被存的旧值固定住、丢失吸权。
            var col = e.Column;
            // Fill columns are skipped, matching Apply, which never restores them.
            if (col.AutoSizeMode == DataGridViewAutoSizeColumnMode.Fill) return;
            UiSettings.Instance.SetColumnWidth(pageKey, col.Name, col.Width);
        };
        grid.Disposed += (_, _) => States.Remove(grid);
    }

    /// <summary>
    /// 一次性把持久化列宽恢复到网格上，并在末尾调一次 <paramref name="setDefaults"/>。
    /// 顺序：先 SetDefaults 再恢复，后者胜出 —— 用户上次保存的宽度优先于页面默认值。
    /// </summary>
    public static void Apply(DataGridView grid, string pageKey, System.Action? setDefaults = null)
    {
        if (!States.TryGetValue(grid, out var st))
        {
            // 调用方漏掉 Attach 时补一次，保证后续拖拽仍能落盘。
            Attach(grid, pageKey);
            st = States[grid];
        }
        // With Suppress set, width changes raised by setDefaults or the restore loop are not
        // written back; finally clears it even if either throws.
        st.Suppress = true;
        try
        {
            setDefaults?.Invoke();

            var ui = UiSettings.Instance;
            foreach (DataGridViewColumn col in grid.Columns)
            {
                // fill 列保持 AutoSizeMode=Fill：它是"吸收剩余空间"的弹性列，固定死宽只会和
                // fill 本身抢分配。它的尺寸不需要持久化（关闭重开会重新 fill）。
                if (col.AutoSizeMode == DataGridViewAutoSizeColumnMode.Fill)
                    continue;
                var w = ui.GetColumnWidth(pageKey, col.Name);
                // Columns without a saved width keep whatever setDefaults gave them.
                if (w.HasValue) col.Width = w.Value;
            }
        }
        finally
        {
            st.Suppress = false;
        }
    }

    /// <summary>
    /// Hit test on the header strip only: y from 0 to ColumnHeadersHeight, and x within 3 pixels of
    /// a visible column's right edge, so an edge at 120 accepts 117 to 123.
    /// </summary>
    public static bool IsOnColumnDivider(DataGridView grid, int x, int y)
    {
        // 只检查列头区域（竖直方向限定）
        if (y < 0 || y > grid.ColumnHeadersHeight) return false;
        // 仅在可见列的右边界 ±3px 内算分隔线按下。
        foreach (DataGridViewColumn col in grid.Columns)
        {
            if (!col.Visible) continue;
            var rect = grid.GetColumnDisplayRectangle(col.Index, false);
            if (rect.Width <= 0) continue;
            if (System.Math.Abs(x - (rect.X + rect.Width)) <= 3) return true;
        }
        return false;
    }
}
