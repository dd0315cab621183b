using System.Drawing;
using System.Windows.Forms;
using BOMInventoryClient.Forms;
using BOMInventoryClient.Services;
using BOMInventoryClient.Ui;

namespace BOMInventoryClient.Dialogs;

/// <summary>What the small dialogs share: a padded body with a heading, and the button bar under it.</summary>
internal static class DialogFrame
{
    /// <summary>Styles the form and adds its body (56 px left/right padding, fields 408 px wide) under a heading.</summary>
    public static Panel Body(Form form, string title, string subtitle, int height)
    {
        LoginForm.StyleDialog(form, title, new Size(520, height));
        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(56, 24, 56, 8), BackColor = UiTheme.BgCard };
        LoginForm.AddHeading(body, title, subtitle);
        form.Controls.Add(body);
        return body;
    }

    /// <summary>Places the buttons in a bottom bar from its right edge; the first one is rightmost.</summary>
    public static void Add(Form form, params Button[] buttons)
    {
        var bar = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = UiTheme.BgApp };
        bar.Controls.AddRange(buttons);
        bar.Resize += (_, _) =>
        {
            var x = bar.Width - 24;
            foreach (var b in buttons)
            {
                x -= b.Width;
                b.Location = new Point(x, 11);
                x -= 8;
            }
        };
        form.Controls.Add(bar);
    }

    /// <summary>
    /// The bar with 取消 and, rightmost, the given button; Enter presses it, Esc cancels. It goes
    /// in after the form's content.
    /// </summary>
    public static T WithCancel<T>(Form form, T ok) where T : Button
    {
        ok.Size = new Size(100, 34);
        var cancel = new SecondaryButton { Text = "取消", Size = new Size(100, 34), DialogResult = DialogResult.Cancel };
        Add(form, ok, cancel);
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        return ok;
    }

    /// <summary>取消 and an OK button that closes with OK once <paramref name="valid"/> allows it.</summary>
    public static T OkCancel<T>(Form form, T ok, Func<bool> valid) where T : Button
    {
        ok.Click += (_, _) =>
        {
            if (!valid()) return;
            form.DialogResult = DialogResult.OK;
        };
        return WithCancel(form, ok);
    }

    /// <summary>
    /// 调用保存接口：期间禁用按钮防止重复提交；成功关闭对话框并返回 OK，失败提示原因并保持打开。
    /// </summary>
    public static async Task SaveAsync<T>(Form dlg, Button saveBtn, Func<Task<ApiResponse<T>>> call)
    {
        var actionText = saveBtn.Text;
        try
        {
            saveBtn.Enabled = false;
            saveBtn.Text = actionText + "中...";
            var resp = await call();
            if (resp.Code != 0 || resp.Data == null)
            {
                MessageBox.Show(resp.Msg, actionText + "失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            dlg.DialogResult = DialogResult.OK;
            dlg.Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(actionText + "失败：" + ApiErrors.Friendly(ex), "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            saveBtn.Enabled = true;
            saveBtn.Text = actionText;
        }
    }
}
