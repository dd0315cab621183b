/*
 * Displays one operation log entry read-only: a column of labelled single-line fields for its
 * metadata, then side-by-side boxes for the before and after JSON. The layout has one row per
 * field plus two final rows, a label row and a filling row, and AddJson finds them from RowCount.
 * The close button acts as both accept and cancel, so Enter and Esc both close the dialog.
 */
using System.Drawing;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows.Forms;
using BOMInventoryClient.Dialogs;
using BOMInventoryClient.Forms;
using BOMInventoryClient.Services;
using BOMInventoryClient.Ui;

namespace BOMInventoryClient.Pages;

/// <summary>一条操作日志的完整内容，含表格不显示的客户端标识与变更前后数据。</summary>
public sealed class LogDetailDialog : Form
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public LogDetailDialog(OperationLogDto log)
    {
        LoginForm.StyleDialog(this, "日志详情 · #" + log.Id, new Size(760, 580));
        var action = log.Action ?? "";
        var fields = new (string Label, string? Value)[]
        {
            ("时间", log.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")),
            ("操作人", log.UserName ?? $"(ID:{log.UserId})"),
            ("动作", OperationLogsPage.ActionLabel(action) == action ? action : $"{OperationLogsPage.ActionLabel(action)}（{action}）"),
            ("对象", $"{OperationLogsPage.ResourceLabel(log.ResourceType)} {(log.ResourceId is { } id ? "#" + id : "")}"),
            ("IP地址", log.Ip),
            ("客户端", log.UserAgent),
            ("备注", log.Remark),
        };

        // Two rows beyond the fields are reserved for the JSON captions and the JSON boxes.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24, 16, 24, 0), ColumnCount = 2, RowCount = fields.Length + 2 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        for (var i = 0; i < fields.Length; i++)
        {
            var (label, value) = fields[i];
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            var row = new Panel { Dock = DockStyle.Fill };
            row.Controls.Add(new TextBox
            {
                Name = label, Text = string.IsNullOrEmpty(value) ? "-" : value, ReadOnly = true, BorderStyle = BorderStyle.None,
                BackColor = UiTheme.BgCard, ForeColor = UiTheme.TextPrimary, Font = UiTheme.FontBody, Dock = DockStyle.Fill,
            });
            // Added after the text box so the Left-docked label takes the left edge and the Fill
            // text box takes the rest.
            row.Controls.Add(new Label { Text = label, Font = UiTheme.FontSmall, ForeColor = UiTheme.TextSecondary, Dock = DockStyle.Left, Width = 72 });
            layout.Controls.Add(row, 0, i);
            layout.SetColumnSpan(row, 2);
        }
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        AddJson(layout, 0, "变更前", log.BeforeJson);
        AddJson(layout, 1, "变更后", log.AfterJson);
        Controls.Add(layout);

        var close = new PrimaryButton { Text = "关闭", Size = new Size(100, 34), DialogResult = DialogResult.OK };
        DialogFrame.Add(this, close);
        AcceptButton = CancelButton = close;
        ActiveControl = close;
    }

    private static void AddJson(TableLayoutPanel layout, int column, string label, JsonElement? json)
    {
        // RowCount - 2 is the caption row after the fields; with seven fields RowCount is 9, so
        // captions go in row 7 and the JSON boxes in row 8.
        var row = layout.RowCount - 2;
        layout.Controls.Add(new Label { Text = label, Font = UiTheme.FontSmall, ForeColor = UiTheme.TextSecondary, Dock = DockStyle.Fill, TextAlign = ContentAlignment.BottomLeft }, column, row);
        layout.Controls.Add(new TextBox
        {
            Name = label, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
            BackColor = UiTheme.BgApp, Font = UiTheme.FontSmall, Dock = DockStyle.Fill,
            Text = json is { } j ? JsonSerializer.Serialize(j, Indented) : "（无）",
        }, column, row + 1);
    }
}
