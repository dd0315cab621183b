using System.Drawing;
using System.Windows.Forms;
using BOMInventoryClient.Forms;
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
        var bar = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = form.BackColor };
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

    /// <summary>取消 and an OK button that closes with OK once <paramref name="valid"/> allows it.</summary>
    public static T OkCancel<T>(Form form, T ok, Func<bool> valid) where T : Button
    {
        ok.Size = new Size(100, 34);
        var cancel = new SecondaryButton { Text = "取消", Size = new Size(100, 34), DialogResult = DialogResult.Cancel };
        ok.Click += (_, _) =>
        {
            if (!valid()) return;
            form.DialogResult = DialogResult.OK;
        };
        Add(form, ok, cancel);
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        return ok;
    }
}
