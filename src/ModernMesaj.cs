/*
 * Builds and shows a modal Windows Forms dialog in fixed colours that stands in for MessageBox and
 * returns the same DialogResult values. The first Show overload picks the active form as owner and
 * forwards to the second. The second chooses an accent colour from the icon, or green for a few
 * exact success texts, sizes the message box from the measured text height, and fills a
 * right-to-left footer through a local button helper. Yes/No, Yes/No/Cancel and OK use the custom
 * dialog; any other button set goes to the standard MessageBox.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace QUARITRO;

// Marka renkleriyle (lacivert başlık, mavi vurgu) hazırlanmış özel mesaj penceresi.
// Standart Windows MessageBox'ı yerine geçer.
internal static class ModernMesaj
{
    internal static DialogResult Show(string text, string caption = "Bilgilendirme",
        MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None,
        MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
    {
        // Form.ActiveForm is null when none of the program's forms is active, and then the dialog
        // is centred on the screen.
        return Show(Form.ActiveForm, text, caption, buttons, icon, defaultButton);
    }

    internal static DialogResult Show(IWin32Window? owner, string text,
        string caption = "Bilgilendirme", MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxIcon icon = MessageBoxIcon.None, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
    {
        Color navy = Color.FromArgb(20, 38, 62), blue = Color.FromArgb(37, 99, 235);
        // True only for the two button sets drawn as Evet/Hayır(/İptal). It also keeps question
        // dialogs out of the green success case below.
        bool multiple = buttons is MessageBoxButtons.YesNo or MessageBoxButtons.YesNoCancel;
        Color accent = icon switch
        {
            MessageBoxIcon.Warning => Color.FromArgb(180, 83, 9),
            MessageBoxIcon.Error => Color.FromArgb(185, 28, 28),
            _ => blue
        };
        // Başarı mesajlarında (Kaydedildi., yedek/geri yükleme/pano kopyalandı) vurgu
        // rengi yeşil olur.
        if (!multiple && icon == MessageBoxIcon.None
            && (text == "Kaydedildi." || text.StartsWith("Yedek başarıyla")
                || text.StartsWith("Geri yükleme tamamlandı") || text.StartsWith("Destek bilgileri panoya")))
        {
            // The texts are matched exactly or by prefix, so a reworded success message keeps the
            // default accent.
            accent = Color.FromArgb(21, 128, 61);
        }

        using Form dialog = new()
        {
            Text = caption,
            StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            AutoScaleMode = AutoScaleMode.Dpi,
            Font = new Font("Segoe UI", 11F),
            BackColor = Color.White
        };
        // Header and footer are docked, while the heading and the message use fixed pixel
        // positions below the 48-pixel header.
        Label header = new()
        {
            Dock = DockStyle.Top,
            Height = 48,
            BackColor = navy,
            ForeColor = Color.White,
            Text = "   GALNETEC  /  İMO PROJE V3.0",
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 11F, FontStyle.Bold)
        };
        Label heading = new()
        {
            Text = caption,
            ForeColor = accent,
            Font = new Font("Segoe UI", 15F, FontStyle.Bold),
            Location = new Point(24, 66),
            Size = new Size(452, 34),
            AutoEllipsis = true,
            UseMnemonic = false
        };
        // Mesaj metni için gerçek yükseklik ölçülür, sadece ekrana sığmıyorsa kaydırma
        // görünür: tek parça mesaj artık gereksiz kaydırma çubuğu göstermez.
        int textHeight = TextRenderer.MeasureText(text, dialog.Font, new Size(444, 10000),
            TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl).Height;
        // The cap on the message height is the working-area height of the screen under the mouse
        // cursor minus 230, held between 80 and 360. For example, a 1040-pixel working area gives
        // min(max(80, 810), 360) = 360.
        int textHeightLimit = Math.Min(Math.Max(80, Screen.FromPoint(Cursor.Position).WorkingArea.Height - 230), 360);
        // Adds 20 pixels to the measured height, then clamps it between 80 and the cap. A 50-pixel
        // text gives 80; a 500-pixel text gives 360 under the cap above.
        int textHeightFinal = Math.Min(Math.Max(80, textHeight + 20), textHeightLimit);
        // The vertical scrollbar appears only when the clamp cut the padded height, as in 500 + 20
        // > 360.
        TextBox message = new()
        {
            Text = text,
            ReadOnly = true,
            Multiline = true,
            WordWrap = true,
            ScrollBars = textHeight + 20 > textHeightFinal ? ScrollBars.Vertical : ScrollBars.None,
            BorderStyle = BorderStyle.None,
            BackColor = Color.White,
            ForeColor = navy,
            Location = new Point(24, 108),
            Size = new Size(452, textHeightFinal),
            TabStop = false
        };
        FlowLayoutPanel footer = new()
        {
            Dock = DockStyle.Bottom,
            Height = 70,
            BackColor = Color.FromArgb(241, 245, 249),
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(12, 12, 12, 8),
            WrapContents = false
        };

        // The height is the message top at 108, plus the message height, plus 84 for the gap and
        // the 70-pixel footer.
        dialog.ClientSize = new Size(500, 108 + textHeightFinal + 84);
        dialog.Controls.AddRange(new Control[] { message, heading, header, footer });

        // Shares accent, navy and footer with Show. Only the primary button takes the accent
        // colour.
        Button AddButton(string label, DialogResult result, bool primary)
        {
            Button button = new()
            {
                Text = label,
                DialogResult = result,
                Width = 132,
                Height = 40,
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? accent : Color.FromArgb(226, 232, 240),
                ForeColor = primary ? Color.White : navy,
                Cursor = Cursors.Hand,
                Margin = new Padding(5, 0, 5, 0)
            };
            button.FlatAppearance.BorderSize = 0;
            // With RightToLeft flow, the first button added sits at the far right.
            footer.Controls.Add(button);
            return button;
        }

        if (multiple)
        {
            // Buttons are added as İptal, Hayır, Evet, so on screen they read Evet, Hayır, İptal
            // from left to right.
            Button? cancel = buttons == MessageBoxButtons.YesNoCancel
                ? AddButton("İptal", DialogResult.Cancel, false) : null;
            Button no = AddButton("Hayır", DialogResult.No, false);
            Button yes = AddButton("Evet", DialogResult.Yes, true);
            // Enter and Escape both choose İptal when it exists, otherwise Hayır, and that button
            // also takes focus. A keystroke alone therefore never answers Evet.
            dialog.CancelButton = cancel ?? no;
            dialog.AcceptButton = cancel ?? no;
            dialog.Shown += (_, _) => (cancel ?? no).Focus();
            // Closing by any route other than Evet or Hayır returns Cancel, or No when there is no
            // İptal button. YesNo callers only ever get Yes or No.
            DialogResult closeResult = cancel == null ? DialogResult.No : DialogResult.Cancel;
            DialogResult answer = owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
            return answer == DialogResult.Yes || answer == DialogResult.No ? answer : closeResult;
        }

        // Other non-OK sets, such as OKCancel or RetryCancel, go to the standard MessageBox with
        // the same arguments; the unshown dialog is disposed by its using.
        if (buttons != MessageBoxButtons.OK)
        {
            return owner == null ? MessageBox.Show(text, caption, buttons, icon, defaultButton)
                : MessageBox.Show(owner, text, caption, buttons, icon, defaultButton);
        }

        // OK is both the accept and the cancel button, so Enter and Escape both return OK.
        Button ok = AddButton("Tamam", DialogResult.OK, true);
        dialog.AcceptButton = ok;
        dialog.CancelButton = ok;
        dialog.Shown += (_, _) => ok.Focus();
        return owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
    }
}
