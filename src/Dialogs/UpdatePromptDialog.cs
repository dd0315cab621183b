/*
 * Shows a new version and its release notes, and records the user's response in Choice. For a
 * mandatory update the window has no control box and only the update button is added. Otherwise
 * 稍后提醒 and 忽略此版本 close the dialog with Cancel, and Choice tells them apart.
 */
using System.Drawing;
using System.Windows.Forms;
using BOMInventoryClient.Forms;
using BOMInventoryClient.Ui;

namespace BOMInventoryClient.Dialogs;

/// <summary>
/// 新版本提示：立即更新 / 忽略此版本 / 稍后提醒；关闭窗口视为稍后。强制更新只能立即更新。
/// </summary>
public sealed class UpdatePromptDialog : Form
{
    public enum UpdateChoice { Update, Ignore, Later }

    /// <summary>
    /// Starts as Later and stays so unless one of the buttons sets it.
    /// </summary>
    public UpdateChoice Choice { get; private set; } = UpdateChoice.Later;

    public UpdatePromptDialog(string version, string? releaseNotes, bool isMandatory)
    {
        LoginForm.StyleDialog(this, "发现新版本", new Size(480, 360));
        StartPosition = FormStartPosition.CenterScreen;
        ControlBox = !isMandatory;
        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 20, 24, 16), BackColor = UiTheme.BgCard };
        LoginForm.AddHeading(body, $"发现新版本 v{version}", isMandatory ? "此版本为强制更新，更新后才能继续使用" : "建议立即更新以获得最新功能与修复");
        body.Controls.Add(new TextBox
        {
            Text = string.IsNullOrWhiteSpace(releaseNotes) ? "（无更新说明）" : releaseNotes!.Replace("\n", Environment.NewLine),
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = UiTheme.BgApp,
            Font = UiTheme.FontBody,
            Location = new Point(24, 84),
            Size = new Size(432, 200)
        });

        var update = new PrimaryButton { Text = "立即更新", Icon = AppIcon.Download, Size = new Size(112, 34), Location = new Point(344, 300) };
        update.Click += (_, _) => Close(UpdateChoice.Update);
        body.Controls.Add(update);
        AcceptButton = update;
        if (!isMandatory)
        {
            var later = new SecondaryButton { Text = "稍后提醒", Size = new Size(100, 34), Location = new Point(236, 300) };
            var ignore = new SecondaryButton { Text = "忽略此版本", Size = new Size(112, 34), Location = new Point(24, 300) };
            later.Click += (_, _) => Close(UpdateChoice.Later);
            ignore.Click += (_, _) => Close(UpdateChoice.Ignore);
            body.Controls.Add(later);
            body.Controls.Add(ignore);
            CancelButton = later;
        }
        Controls.Add(body);
        // Focus starts on the update button.
        ActiveControl = update;
    }

    /// <summary>
    /// Setting DialogResult closes the modal dialog: OK only for Update and Cancel for the other
    /// two, so a caller checking only the result can still recognise Update.
    /// </summary>
    private void Close(UpdateChoice choice)
    {
        Choice = choice;
        DialogResult = choice == UpdateChoice.Update ? DialogResult.OK : DialogResult.Cancel;
    }
}
