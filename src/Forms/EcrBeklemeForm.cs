/*
 * Runs a supplied till operation inside a modal, borderless window and turns its outcome into
 * Sonuc. The operation starts from the Shown handler on the UI thread, and the dialog then closes
 * with OK even when the operation threw, so callers must check Sonuc. Cancel, from the button or
 * Esc, only raises the IptalIstek flag and changes the text; stopping the work is left to code
 * that reads the flag. After cancelling, DurumYaz no longer overwrites the cancel message.
 */
using System.ComponentModel;
using ElmeMex.Masaustu.Ecr;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Yazarkasa işlemini GÖRÜNÜR kılan modal pencere. Gösterildiğinde işlemi çalıştırır,
/// sonucu <see cref="Sonuc"/>'a yazar ve kapanır. Kasiyer durum metnini görür ve
/// İPTAL (Esc) ile iptal isteğinde bulunabilir.
/// </summary>
public sealed class EcrBeklemeForm : Form
{
    private readonly Func<EcrSatisSonuc> _islem;

    /// <summary>İşlem bitince dolar; işlem istisna atarsa hata sonucu taşır.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public EcrSatisSonuc? Sonuc { get; private set; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool IptalIstek { get; private set; }

    private readonly Label _durum = new()
    {
        AutoSize = false, Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleCenter,
        ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 11.5F, FontStyle.Bold),
        Padding = new Padding(18, 4, 18, 4)
    };

    /// <param name="ilkDurum">Pencere açılınca gösterilen ilk durum metni.</param>
    public EcrBeklemeForm(string ilkDurum, Func<EcrSatisSonuc> islem)
    {
        _islem = islem;
        Text = "CyvoDor — Yazarkasa";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(520, 236);
        BackColor = UiTema.Panel;
        ControlBox = false;
        ShowInTaskbar = false;
        // Lets ProcessCmdKey see Esc before the focused button handles it.
        KeyPreview = true;

        var ustBant = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = UiTema.Marka };
        ustBant.Controls.Add(new Label
        {
            Text = "YAZARKASA İŞLEMİ", ForeColor = Color.White,
            AutoSize = true, Font = new Font("Segoe UI", 12.5F, FontStyle.Bold),
            Location = new Point(16, 12)
        });
        var alt = new Panel { Dock = DockStyle.Bottom, Height = 76, BackColor = UiTema.Panel };
        var iptal = new PosButton { Text = "İPTAL (Esc)", Renk = UiTema.Tehlike,
            RenkAlt = UiTema.TehlikeKoyu, Size = new Size(210, 50),
            Font = new Font("Segoe UI", 11.5F, FontStyle.Bold) };
        iptal.Click += (_, _) => IptalEt();
        alt.Controls.Add(iptal);
        // Centres the button horizontally; y=12 inside the 76px bar leaves 14px below the 50px
        // button.
        alt.Resize += (_, _) => iptal.Location = new Point((alt.Width - iptal.Width) / 2, 12);
        _durum.Text = ilkDurum;
        // Added first, so docking fills it last, taking the 236−48−76 = 112px between the two
        // bars.
        Controls.Add(_durum);
        Controls.Add(alt);
        Controls.Add(ustBant);
        Paint += (_, e) =>
        {
            using var cerceve = new Pen(UiTema.Marka, 2F);
            // The form has no border, so a 2px frame is drawn just inside the client edge.
            e.Graphics.DrawRectangle(cerceve, 1, 1, ClientSize.Width - 2, ClientSize.Height - 2);
        };
        Shown += (_, _) =>
        {
            // Paints the window before the blocking call, otherwise the status text would not
            // appear while the operation runs.
            Refresh();
            try { Sonuc = _islem(); }
            catch (Exception ex) { Sonuc = new EcrSatisSonuc().Hata("Yazarkasa hatası: " + ex.Message); }
            // Setting DialogResult closes the modal dialog right after the operation returns.
            DialogResult = DialogResult.OK;
        };
    }

    /// <summary>İşlem sırasında durum metnini günceller; iptal istendiyse yok sayılır.</summary>
    public void DurumYaz(string mesaj)
    {
        if (IptalIstek) return;
        _durum.Text = mesaj;
    }

    private void IptalEt()
    {
        // Repeated cancels are ignored, so the message and colour are set only once.
        if (IptalIstek) return;
        IptalIstek = true;
        _durum.Text = "İptal ediliyor — cihaz yanıtı bekleniyor…";
        _durum.ForeColor = UiTema.Tehlike;
        // Forces an immediate repaint, because the UI thread may be busy in the operation.
        _durum.Refresh();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Returning true consumes Esc so it goes no further.
        if (keyData == Keys.Escape) { IptalEt(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
