/*
 * Gates a data-clearing confirmation on typing Phrase: the danger button returns OK only when the
 * trimmed input equals it exactly.
 */
using System.Windows.Forms;
using BOMInventoryClient.Forms;
using BOMInventoryClient.Ui;

namespace BOMInventoryClient.Dialogs;

/// <summary>清空业务数据前的最后确认：须键入确认口令，确定按钮才可用。</summary>
public sealed class ConfirmClearDialog : Form
{
    private const string Phrase = "确认清空";

    public ConfirmClearDialog()
    {
        var body = DialogFrame.Body(this, "清空业务数据", "数据删除后不可恢复。请输入「" + Phrase + "」以继续", 236);
        var input = LoginForm.AddLineField(body, "确认口令", Phrase, 88);
        var ok = DialogFrame.OkCancel(this, new DangerButton { Text = "清空", Enabled = false }, () => input.Text.Trim() == Phrase);
        // Re-evaluated on every edit, so leading or trailing spaces around the phrase still count
        // as a match.
        input.TextChanged += (_, _) => ok.Enabled = input.Text.Trim() == Phrase;
    }
}
