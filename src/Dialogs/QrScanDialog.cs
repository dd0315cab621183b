/*
 * Encodes the given URL as a QR code with medium error correction and shows it above a hint line
 * and the URL as selectable text. The only button closes the dialog.
 */
using QRCoder;
using BOMInventoryClient.Forms;
using BOMInventoryClient.Ui;

namespace BOMInventoryClient.Dialogs;

/// <summary>手机扫码：把链接显示为二维码，供手机打开。</summary>
public sealed class QrScanDialog : Form
{
    public QrScanDialog(string url, string hint)
    {
        LoginForm.StyleDialog(this, "手机扫码入库", new Size(384, 461));

        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.M);
        // The stream stays open: GDI+ reads the image from it while the image lives.
        var image = Image.FromStream(new MemoryStream(new PngByteQRCode(data).GetGraphic(8)));
        var picture = new PictureBox { Image = image, SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Top, Height = 320 };
        // The image is disposed together with the form.
        Disposed += (_, _) => image.Dispose();

        var hintLabel = new Label
        {
            Text = "请用手机扫描二维码打开入库页面\n" + hint,
            Font = UiTheme.FontBody, ForeColor = UiTheme.TextPrimary,
            Dock = DockStyle.Top, Height = 48, TextAlign = ContentAlignment.MiddleCenter
        };
        var urlBox = new TextBox
        {
            Text = url, ReadOnly = true, Multiline = true, TabStop = false, BorderStyle = BorderStyle.None, Height = 36,
            Font = UiTheme.FontSmall, ForeColor = UiTheme.TextSecondary, BackColor = UiTheme.BgCard, Dock = DockStyle.Top
        };

        var closeBtn = new SecondaryButton { Text = "关闭", Size = new Size(100, 34), DialogResult = DialogResult.Cancel };

        Controls.Add(urlBox);
        Controls.Add(hintLabel);
        // Top-docked controls added later sit higher, so the picture ends up on top, then the
        // hint, then the URL.
        Controls.Add(picture);
        DialogFrame.Add(this, closeBtn);
        // Esc closes the dialog as well.
        CancelButton = closeBtn;
    }
}
