/*
 * Lets the user send a feedback item and lists the feedback they sent before. PickFile stores the
 * chosen path in _filePath, and SubmitAsync passes that path with the trimmed texts to
 * SubmitFeedbackAsync, clearing it after success. The list is loaded by LoadMineAsync when the
 * form loads, after each successful submit, and on Refresh. A failed submit shows a message, while
 * a failed list load is only logged.
 */
using System.Drawing;
using System.Windows.Forms;
using BOMInventoryClient.Services;
using BOMInventoryClient.Ui;

namespace BOMInventoryClient.Forms;

/// <summary>
/// 问题反馈 / 建议：提交标题、内容、可选联系方式与附件；下方列出我提交过的反馈及处理状态、回复。
/// </summary>
public sealed class FeedbackDialog : Form
{
    private readonly ApiClient _api;
    private readonly TextBox _titleBox;
    private readonly TextBox _contentBox;
    private readonly TextBox _contactBox;
    private readonly Label _fileLabel;
    private readonly PrimaryButton _submitBtn;
    private readonly DataGridView _grid;
    /// <summary>
    /// _filePath is null when no attachment is chosen, and the API call receives that null.
    /// </summary>
    private string? _filePath;

    public FeedbackDialog(ApiClient api)
    {
        _api = api;
        LoginForm.StyleDialog(this, "问题反馈 / 建议", new Size(760, 680));

        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 16, 24, 16), BackColor = UiTheme.BgCard };
        LoginForm.AddHeading(body, "问题反馈 / 建议", "遇到问题或有改进建议，请告诉我们");

        _titleBox = new TextBox { Font = UiTheme.FontInput, BorderStyle = BorderStyle.FixedSingle, Location = new Point(24, 72), Width = 712, PlaceholderText = "标题（必填）" };
        _contentBox = new TextBox { Font = UiTheme.FontInput, BorderStyle = BorderStyle.FixedSingle, Multiline = true, ScrollBars = ScrollBars.Vertical, Location = new Point(24, 106), Size = new Size(712, 110), PlaceholderText = "详细描述问题或建议（必填）" };
        _contactBox = new TextBox { Font = UiTheme.FontInput, BorderStyle = BorderStyle.FixedSingle, Location = new Point(24, 226), Width = 300, PlaceholderText = "联系方式（选填）" };
        var fileBtn = new SecondaryButton { Text = "添加附件", Icon = AppIcon.Upload, Location = new Point(336, 224), Size = new Size(100, 30) };
        _fileLabel = new Label { Text = "未选择附件", Font = UiTheme.FontSmall, ForeColor = UiTheme.TextSecondary, Location = new Point(444, 230), Size = new Size(172, 20), AutoEllipsis = true };
        _submitBtn = new PrimaryButton { Text = "提交反馈", Icon = AppIcon.Document, Location = new Point(624, 224), Size = new Size(112, 30) };
        fileBtn.Click += (_, _) => PickFile();
        // The submit handler disables this button itself while the request runs.
        _submitBtn.Click += async (_, _) => await SubmitAsync();

        body.Controls.Add(new Label { Text = "我的反馈", Font = UiTheme.FontBody, ForeColor = UiTheme.TextPrimary, Location = new Point(24, 272), AutoSize = true });
        var refreshBtn = new SecondaryButton { Text = "刷新", Icon = AppIcon.Refresh, Location = new Point(652, 266), Size = new Size(84, 30) };
        refreshBtn.Click += async (_, _) => await LoadMineAsync();
        _grid = new DataGridView { Location = new Point(24, 304), Size = new Size(712, 356), BorderStyle = BorderStyle.None };
        UiTheme.StyleDataGridView(_grid);
        GridHelper.EnableSequenceAndSorting(_grid, "ID");

        body.Controls.AddRange(new Control[] { _titleBox, _contentBox, _contactBox, fileBtn, _fileLabel, _submitBtn, refreshBtn, _grid });
        Controls.Add(body);
        Load += async (_, _) => await LoadMineAsync();
    }

    private void PickFile()
    {
        // Cancelling the picker returns early and keeps any file chosen before.
        using var ofd = new OpenFileDialog { Title = "选择附件（截图、日志等）", Filter = "所有文件 (*.*)|*.*", AutoUpgradeEnabled = false, RestoreDirectory = true };
        if (ofd.ShowDialog(this) != DialogResult.OK) return;
        _filePath = ofd.FileName;
        _fileLabel.Text = Path.GetFileName(_filePath);
    }

    private async Task SubmitAsync()
    {
        var title = _titleBox.Text.Trim();
        var content = _contentBox.Text.Trim();
        if (title.Length == 0 || content.Length == 0)
        {
            MessageBox.Show(this, "请填写标题和内容", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        _submitBtn.Enabled = false;
        try
        {
            // The contact text may be empty after trimming, and it is sent as is.
            var r = await _api.SubmitFeedbackAsync(title, content, _contactBox.Text.Trim(), _filePath);
            if (r.Code != 0)
            {
                MessageBox.Show(this, r.Msg, "提交失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // The contact box is left filled after success so it carries over to the next
            // submission.
            _titleBox.Clear();
            _contentBox.Clear();
            _filePath = null;
            _fileLabel.Text = "未选择附件";
            MessageBox.Show(this, "感谢您的反馈，我们会尽快处理", "提交成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            await LoadMineAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"提交失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _submitBtn.Enabled = true;
        }
    }

    private async Task LoadMineAsync()
    {
        try
        {
            // Only the first page of 50 items is requested, so older feedback beyond that is not
            // listed.
            var r = await _api.Api.ListMyFeedbackAsync(1, 50);
            // On a failed response the grid keeps whatever it showed before.
            if (r.Code != 0 || r.Data is null) return;
            // The anonymous type's property names become the column headers. Known status codes
            // are mapped to Chinese text, and any other code is shown raw. Times are converted to
            // local time.
            GridHelper.BindSortable(_grid, r.Data.Items.Select(f => new
            {
                ID = f.Id,
                标题 = f.Title,
                状态 = f.Status switch { "pending" => "待处理", "processing" => "处理中", "replied" => "已回复", "closed" => "已关闭", _ => f.Status },
                回复 = f.Reply ?? "",
                附件 = f.AttachmentName ?? "",
                提交时间 = f.CreatedAt.LocalDateTime.ToString("yyyy-MM-dd HH:mm")
            }).ToList());
            // The reply column takes up the remaining width. The Contains check avoids an indexer
            // failure if binding produced no such column.
            if (_grid.Columns.Contains("回复")) _grid.Columns["回复"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "加载我的反馈失败");
        }
    }
}
