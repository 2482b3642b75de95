/*
 * Wraps MessageBox in short helpers that share a default title and pick buttons and icons for each
 * kind of message. UcSecenek builds its own small form for a question with three custom button
 * texts.
 */
namespace ElmeMex.Masaustu.Forms;

/// <summary>Uygulama genelinde mesaj kutuları: bilgi, uyarı, hata, onay ve üç seçenekli soru.</summary>
public static class Mesaj
{
    public enum Butonlar { Tamam, EvetHayir, EvetHayirIptal, TamamIptal }

    const string VarsayilanBaslik = "CyvoDor";

    /// <summary>
    /// A null owner shows the box without an owner window; otherwise the box is modal to sahip.
    /// </summary>
    public static DialogResult Goster(IWin32Window? sahip, string metin, string baslik = VarsayilanBaslik,
        MessageBoxButtons botonlar = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None)
        => sahip == null ? MessageBox.Show(metin, baslik, botonlar, icon) : MessageBox.Show(sahip, metin, baslik, botonlar, icon);

    /// <summary>
    /// Maps the app's button set onto MessageBoxButtons; Tamam, and any value not listed, give OK.
    /// </summary>
    public static DialogResult Goster(IWin32Window? sahip, string metin, string baslik, Butonlar botonlar,
        MessageBoxIcon icon = MessageBoxIcon.None)
        => Goster(sahip, metin, baslik, botonlar switch
        {
            Butonlar.EvetHayir => MessageBoxButtons.YesNo,
            Butonlar.EvetHayirIptal => MessageBoxButtons.YesNoCancel,
            Butonlar.TamamIptal => MessageBoxButtons.OKCancel,
            _ => MessageBoxButtons.OK
        }, icon);

    public static DialogResult Goster(string metin, string baslik = VarsayilanBaslik,
        MessageBoxButtons botonlar = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None)
        => Goster(null, metin, baslik, botonlar, icon);

    /// <summary>
    /// True only when the answer is Yes.
    /// </summary>
    public static bool Onay(IWin32Window? sahip, string metin, string baslik = VarsayilanBaslik)
        => Goster(sahip, metin, baslik, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

    public static void Hata(IWin32Window? sahip, string metin, string baslik = VarsayilanBaslik)
        => Goster(sahip, metin, baslik, MessageBoxButtons.OK, MessageBoxIcon.Error);

    public static void Bilgi(IWin32Window? sahip, string metin, string baslik = VarsayilanBaslik)
        => Goster(sahip, metin, baslik, MessageBoxButtons.OK, MessageBoxIcon.Information);

    public static void Uyari(IWin32Window? sahip, string metin, string baslik = VarsayilanBaslik)
        => Goster(sahip, metin, baslik, MessageBoxButtons.OK, MessageBoxIcon.Warning);

    /// <summary>Üç düğmeli soru: birinci düğme Yes, ikinci No, üçüncü Cancel döner.</summary>
    public static DialogResult UcSecenek(IWin32Window? sahip, string metin, string b1, string b2, string b3, string baslik = VarsayilanBaslik)
    {
        // The form sizes itself to the label and buttons, and the label wraps at 480 px.
        using var f = new Form
        {
            Text = baslik, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(12)
        };
        var lbl = new Label { Text = metin, AutoSize = true, MaximumSize = new Size(480, 0), Margin = new Padding(0, 0, 0, 12) };
        var alt = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        Button Dugme(string t, DialogResult d) => new Button { Text = t, DialogResult = d, AutoSize = true, MinimumSize = new Size(110, 32) };
        var d3 = Dugme(b3, DialogResult.Cancel);
        // The flow runs right to left, so the first control added ends up rightmost. The buttons
        // therefore read b1, b2, b3 from left to right.
        alt.Controls.AddRange(new Control[] { d3, Dugme(b2, DialogResult.No), Dugme(b1, DialogResult.Yes) });
        var tablo = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
        tablo.Controls.Add(lbl, 0, 0);
        tablo.Controls.Add(alt, 0, 1);
        f.Controls.Add(tablo);
        // Escape presses b3, so dismissing the form gives Cancel, the same as the third button.
        f.CancelButton = d3;
        return sahip == null ? f.ShowDialog() : f.ShowDialog(sahip);
    }
}
