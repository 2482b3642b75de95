/*
 * Shows the documents panel of a property record card: the top strip opens BelgeDialog for the
 * record whose id the callback returns, and a second strip, hidden by default, warns about
 * documents still held in the database. Yukle must be called whenever a record loads: it refills
 * _eski and sets the warning strip's visibility, and AktarAsync works only from that list.
 * AktarAsync writes each old document's bytes to a temporary file and passes that file to
 * BelgeServis.EkleAsync. It deletes the database copy only after that call returns, collects every
 * skipped name with a reason, then calls Yukle again and reports the totals.
 */
using Satis = ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Emlak kartlarının ortak belge paneli — Google Drive'daki belgeleri açar ve
/// veritabanında kalmış eski belgeleri Drive'a aktarır.</summary>
internal sealed class EmlakBelgePanel : Panel
{
    private readonly string _tablo;
    /// <summary>
    /// Read at click time, not at construction, so a record saved after the panel was built is
    /// still seen; an id of zero or less means the record is not saved yet.
    /// </summary>
    private readonly Func<int> _kayitliId;
    private readonly Func<string> _baslik;
    private readonly Panel _eskiSerit;
    private readonly Label _eskiEtiket;
    private readonly PosButton _aktar;
    /// <summary>
    /// Holds the old documents found by the last Yukle; AktarAsync iterates this list and does not
    /// query again.
    /// </summary>
    private List<Emlak.EmlakEskiBelge> _eski = [];

    public EmlakBelgePanel(string tablo, Func<int> kayitliId, Func<string> baslik)
    {
        _tablo = tablo;
        _kayitliId = kayitliId;
        _baslik = baslik;
        Dock = DockStyle.Fill;
        BackColor = UiTema.Panel;
        Padding = new Padding(8);

        var serit = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = UiTema.Panel };
        var bl = new PosButton { Text = "Belgeler (Ekle / Aç)", Renk = Color.FromArgb(8, 145, 178), RenkAlt = Color.FromArgb(14, 116, 144), Size = new Size(190, 36), Location = new Point(0, 8) };
        serit.Controls.Add(bl);
        serit.Controls.Add(new Label
        {
            Text = "Belgeler ve resimler Google Drive'da saklanır (Servis → Google Drive bağlantısı gerekir) — veritabanına yazılmaz.",
            AutoSize = false, Size = new Size(760, 40), Location = new Point(204, 8), ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 9F)
        });
        // On a record that is not yet saved (id 0 or less), the click does nothing.
        bl.Click += (_, _) => { var id = _kayitliId(); if (id > 0) BelgeDialog.Goster(FindForm(), _tablo, id, _baslik()); };

        _eskiSerit = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Color.FromArgb(254, 243, 199), Visible = false };
        _eskiEtiket = new Label { AutoSize = false, Size = new Size(560, 40), Location = new Point(10, 7), ForeColor = Color.FromArgb(146, 64, 14), Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
        _aktar = new PosButton { Text = "Drive'a Aktar", Renk = Color.FromArgb(217, 119, 6), RenkAlt = Color.FromArgb(180, 83, 9), Size = new Size(160, 36), Location = new Point(580, 9) };
        _eskiSerit.Controls.Add(_eskiEtiket);
        _eskiSerit.Controls.Add(_aktar);
        _aktar.Click += async (_, _) => await AktarAsync();

        // With Dock Top, the control added last sits topmost, so the button strip appears above
        // the warning strip.
        Controls.Add(_eskiSerit);
        Controls.Add(serit);
    }

    /// <summary>Kayıtta veritabanında kalmış eski belgeleri okur; varsa aktarma şeridini gösterir.</summary>
    public void Yukle(int id)
    {
        _eski = [];
        // Any read error leaves the list empty, which hides the warning strip instead of failing
        // the card load.
        if (id > 0) try { _eski = Emlak.EmlakServis.EskiBelgeler(_tablo, id); } catch { _eski = []; }
        _eskiEtiket.Text = $"Bu kayıtta eski NOVA'dan veritabanında kalmış {_eski.Count} belge var. "
                         + "Drive'a aktarılınca veritabanından silinir.";
        // The strip appears only when at least one old document exists.
        _eskiSerit.Visible = _eski.Count > 0;
    }

    private async Task AktarAsync()
    {
        var id = _kayitliId();
        // Returns at once for an unsaved record or when Yukle found nothing.
        if (id <= 0 || _eski.Count == 0) return;
        if (!Satis.BelgeServis.DriveBagliMi)
        {
            Mesaj.Uyari(FindForm(), "Google Drive bağlı değil — önce Servis → Google Drive Yedekleme'den bağlanın.");
            return;
        }

        // The button stays disabled during the awaits so a second click cannot start a parallel
        // transfer of the same list.
        _aktar.Enabled = false;
        Cursor = Cursors.WaitCursor;
        var tamam = 0;
        var atlanan = new List<string>();
        // A GUID in "N" format, 32 hex digits with no dashes, gives each run its own temporary
        // folder.
        var klasur = Path.Combine(Path.GetTempPath(), "CyvoDor_EmlakAktar_" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(klasur);
            foreach (var b in _eski)
            {
                // Splitting on invalid file-name characters and joining the parts removes them:
                // "a/b:c.pdf" becomes "abc.pdf". An empty DosyaAdi falls back to "belge" plus the
                // id, for example "belge42".
                var ad = (b.DosyaAdi.Length > 0 ? b.DosyaAdi : "belge" + b.Id).Split(Path.GetInvalidFileNameChars());
                var addosyadi = string.Concat(ad);
                // Adds the stored type only when the name has no extension: "rapor" with Turu
                // ".pdf" becomes "rapor.pdf", and trimming the leading dot prevents a double dot.
                if (Path.GetExtension(addosyadi).Length == 0 && b.Turu.Length > 0) addosyadi += "." + b.Turu.TrimStart('.');
                try
                {
                    // Buluta gidecek tüm dosyalar aynı uzantı süzgecinden geçer (BelgeServis.UzantiIzinli).
                    if (!Satis.BelgeServis.UzantiIzinli(addosyadi))
                    { atlanan.Add(addosyadi + " (desteklenmeyen tür)"); continue; }
                    var icerik = Emlak.EmlakServis.EskiBelgeIcerik(_tablo, b.Id);
                    // Null or empty content is skipped and the database row stays in place.
                    if (icerik == null || icerik.Length == 0) { atlanan.Add(addosyadi + " (boş)"); continue; }
                    // Each document gets a subfolder named by its id, so two documents with the
                    // same cleaned name do not overwrite each other.
                    var alt = Path.Combine(klasur, b.Id.ToString());
                    Directory.CreateDirectory(alt);
                    var yol = Path.Combine(alt, addosyadi);
                    await File.WriteAllBytesAsync(yol, icerik);
                    await Satis.BelgeServis.EkleAsync(_tablo, id, yol, "Eski NOVA belgesi");
                    // The database copy is deleted only after EkleAsync has returned; if the
                    // upload throws, control jumps to the catch and the row is kept.
                    Emlak.EmlakServis.EskiBelgeSil(_tablo, b.Id);
                    tamam++;
                }
                catch (Exception x) { atlanan.Add(addosyadi + " (" + x.Message + ")"); }
            }
        }
        finally
        {
            // Deletes the folder recursively together with all per-document subfolders.
            try { Directory.Delete(klasur, true); } catch { /* geçici dosyalar silinemezse zararsız */ }
            // Yukle rereads the database, so the strip shows how many documents remain, or hides
            // when none remain.
            _aktar.Enabled = true; Cursor = Cursors.Default; Yukle(id);
        }

        var mesaj = $"{tamam} belge Google Drive'a aktarıldı.";
        // Each skipped entry carries its reason in parentheses, one per line.
        if (atlanan.Count > 0) mesaj += "\n\nAktarılamayanlar (veritabanında kaldı):\n" + string.Join("\n", atlanan);
        Mesaj.Bilgi(FindForm(), mesaj);
    }
}
