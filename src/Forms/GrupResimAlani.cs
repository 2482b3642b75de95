/*
 * Lets the user pick or remove a stock group's image, but holds the choice in memory until the
 * group itself is saved. Ekle puts a label, a preview box and two buttons on the given parent. The
 * pick button shrinks the chosen file through ResimServis, keeps the bytes in _bekleyen and shows
 * them. The remove button clears the preview and sets _kaldir. Each button clears the other's
 * state, so at most one action is pending. Yukle shows the stored image of an existing group, and
 * Yaz writes the bytes or deletes the stored image once the group has an id.
 */
using System.Windows.Forms;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Stok Grubu kartındaki "Grup Görseli" alanı: önizleme, resim seçme ve kaldırma.
/// Seçim/kaldırma kaydet anında <see cref="Yaz"/> ile yazılır.</summary>
internal sealed class GrupResimAlani
{
    private readonly PictureBox _resim = new()
    {
        SizeMode = PictureBoxSizeMode.Zoom, BackColor = UiTema.KutuZemin,
        BorderStyle = BorderStyle.FixedSingle,
    };
    /// <summary>
    /// Shrunk image bytes waiting for Yaz; null means no new image was chosen.
    /// </summary>
    private byte[]? _bekleyen;
    /// <summary>
    /// True after a remove click; Yaz deletes the stored image only when this is set and no bytes
    /// are pending.
    /// </summary>
    private bool _kaldir;

    /// <summary>Etiket + önizleme + seç + kaldır düğmelerini verilen konumdan başlayarak panele ekler.</summary>
    public void Ekle(Form sahip, Control p, int x, int y, Func<string> adVer)
    {
        var lb = new Label
        {
            Text = "Grup Görseli", AutoSize = true, ForeColor = UiTema.MetinSoluk,
            Font = new Font("Segoe UI", 8.5F, FontStyle.Bold), Location = new Point(x, y),
        };
        _resim.Location = new Point(x, y + 20);
        _resim.Size = new Size(110, 110);
        var se = new PosButton { Text = "Resim Seç…", Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu, Font = new Font("Segoe UI", 9F, FontStyle.Bold), Location = new Point(x, y + 136), Size = new Size(110, 34) };
        var kal = new PosButton { Text = "Kaldır", Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Font = new Font("Segoe UI", 9F, FontStyle.Bold), Location = new Point(x, y + 174), Size = new Size(110, 34) };
        se.Click += (_, _) =>
        {
            // adVer is called at click time, so the dialog gets the name currently typed, not the
            // name at setup.
            var dosya = HazirResimDialog.YolSec(sahip, adVer());
            // A null path means nothing was chosen, so the pending state is left as it was.
            if (dosya is null) return;
            try
            {
                var (veri, _, _) = ResimServis.DosyadanKucult(dosya);
                _bekleyen = veri;
                // Picking a new image cancels an earlier remove click.
                _kaldir = false;
                using var ms = new MemoryStream(veri);
                _resim.Image = new Bitmap(ms);
            }
            catch (Exception ex)
            {
                Mesaj.Uyari(sahip, "Görsel okunamadı: " + ex.Message);
            }
        };
        // Dropping the pending bytes makes a later Yaz delete the stored image rather than write
        // one.
        kal.Click += (_, _) => { _resim.Image = null; _bekleyen = null; _kaldir = true; };
        p.Controls.Add(lb);
        p.Controls.Add(_resim);
        p.Controls.Add(se);
        p.Controls.Add(kal);
    }

    /// <summary>
    /// Only the preview changes here; any pending pick or remove state is kept.
    /// </summary>
    public void Yukle(int grupId) => _resim.Image = GrupResimServis.Getir(grupId);

    /// <summary>Kaydet sırasında çağrılır (sadece kullanıcı seçim/kaldırma yaptıysa). Hata olursa grup zaten
    /// kaydedilmiş olduğundan kullanıcıya onu patlatmadan mesaj göster.</summary>
    public void Yaz(Form sahip, int grupId)
    {
        // A non-positive id means no saved group to attach to; with neither action pending there
        // is nothing to write.
        if (grupId <= 0 || (_bekleyen is null && !_kaldir)) return;
        try
        {
            if (_bekleyen is not null) GrupResimServis.Kaydet(grupId, _bekleyen);
            else GrupResimServis.Sil(grupId);
        }
        catch (Exception ex)
        {
            // The group row is already saved at this point, so a failure is only reported as a
            // warning.
            Mesaj.Uyari(sahip, "Grup kaydedildi ama görsel yazılamadı:\n" + ex.Message + "\n\n(Servis → DB Bakım çalıştırılmamış olabilir.)");
        }
    }
}
