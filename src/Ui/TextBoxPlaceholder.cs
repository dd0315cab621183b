using System.Runtime.CompilerServices;

namespace BOMInventoryClient.Ui;

/// <summary>
/// TextBox.PlaceholderText for net48: a grey hint label laid over the empty, unfocused box, so the
/// hint never becomes part of Text.
/// </summary>
public static class TextBoxPlaceholder
{
    private static readonly ConditionalWeakTable<TextBox, Label> Hints = new();

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Hints.TryGetValue(box, out var hint) ? hint.Text : "";
            set
            {
                if (!Hints.TryGetValue(box, out var hint))
                {
                    hint = new HintLabel { ForeColor = UiTheme.TextSecondary, Cursor = Cursors.IBeam };
                    Hints.Add(box, hint);
                    void Sync()
                    {
                        // Inside the border, which Mono counts as part of the client area.
                        var inset = box.BorderStyle == BorderStyle.None ? 0 : 2;
                        hint.SetBounds(inset, inset, box.ClientSize.Width - 2 * inset, box.ClientSize.Height - 2 * inset);
                        hint.Font = box.Font;
                        hint.BackColor = box.BackColor;
                        hint.Visible = box.TextLength == 0 && !box.Focused;
                    }
                    hint.Click += (_, _) => box.Focus();
                    box.TextChanged += (_, _) => Sync();
                    box.GotFocus += (_, _) => Sync();
                    box.LostFocus += (_, _) => Sync();
                    box.FontChanged += (_, _) => Sync();
                    box.BackColorChanged += (_, _) => Sync();
                    box.Resize += (_, _) => Sync();
                    box.Controls.Add(hint);
                    Sync();
                }
                hint.Text = value;
            }
        }
    }

    /// <summary>
    /// Draws the hint where the box's text starts: one line, vertically centred, even where the box is
    /// shorter than a line; at the top of a multiline box.
    /// </summary>
    private sealed class HintLabel : Label
    {
        protected override void OnPaint(PaintEventArgs e) =>
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor,
                (Parent is TextBox { Multiline: true } ? TextFormatFlags.WordBreak : TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter)
                | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
    }
}
