/*
 * Lists account reconciliation headers in a grid built on BaseListForm. Getir loads headers from
 * MutabakatServis for the chosen status and filters them by search text. SatirDegerleri turns each
 * header into one row for the columns that KolonlariKur defines, and HucreRengi colours the
 * nonzero count cells. Adding, opening, deleting, restoring and importing web replies each call a
 * service or dialog and then refresh the grid with Yenile, so the counts stay current.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Cari mutabakat listesi (<see cref="BaseListForm{T}"/>).
/// Çift tık / Detay: mutabakatı aç ve gönder.
/// </summary>
public sealed class MutabakatListForm : BaseListForm<MutabakatBaslik>
{
    protected override string EkranBaslik => "Cari Mutabakat";
    protected override string AramaIpucu => "Açıklama, filtre ya da dönem ara…";
    protected override bool EkleVar => true;
    protected override bool SilVar => true;
    protected override bool DetayVar => true;
    protected override string DetayBaslik => "Aç / Gönder";
    protected override string LogKaynak => "MUTABAKAT";
    protected override int LogKayitId(MutabakatBaslik b) => b.Id;
    protected override (string, string)? GeriAlHedef => ("MUTABAKAT", "MUTABAKATID");

    public MutabakatListForm()
    {
        // RowIndex is -1 for a header-row double click, so only data rows open the detail;
        // SeciliKayit can still be null, so it is checked too.
        Izgara.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) { var b = SeciliKayit; if (b != null) Detay(b); } };
    }

    protected override IEnumerable<(string, Action<PosButton>)> EkButonlar =>
    [
        ("Cevapları Güncelle", _ => TumCevaplar()),
        ("E-Posta Ayarları", _ => { using var f = new EpostaAyarForm(); f.ShowDialog(this); }),
    ];

    protected override void KolonlariKur()
    {
        // Column order here must match the value order in SatirDegerleri, since rows are filled by
        // position.
        Kol("no", "No", 5, DataGridViewContentAlignment.MiddleCenter);
        Kol("donem", "Dönem", 15, DataGridViewContentAlignment.MiddleCenter);
        Kol("tip", "Hesaplar", 9, DataGridViewContentAlignment.MiddleLeft);
        Kol("aciklama", "Açıklama", 18, DataGridViewContentAlignment.MiddleLeft);
        Kol("toplam", "Cari", 6, DataGridViewContentAlignment.MiddleRight);
        Kol("gonderilen", "Gönderilen", 7, DataGridViewContentAlignment.MiddleRight);
        Kol("mutabik", "Mutabık", 7, DataGridViewContentAlignment.MiddleRight);
        Kol("degil", "Mutabık Değil", 8, DataGridViewContentAlignment.MiddleRight);
        Kol("cevapsiz", "Cevap Bekleyen", 8, DataGridViewContentAlignment.MiddleRight);
        Kol("hata", "Hatalı", 6, DataGridViewContentAlignment.MiddleRight);
        Kol("olusturma", "Oluşturma", 10, DataGridViewContentAlignment.MiddleCenter);
        Kol("kullanici", "Kullanıcı", 9, DataGridViewContentAlignment.MiddleLeft);
        Kol("filtre", "Filtre", 16, DataGridViewContentAlignment.MiddleLeft);
    }

    protected override Color? HucreRengi(string kolon, string metin)
    {
        // Zero or empty cells keep the default colour, so only real counts stand out; a "3" in
        // mutabik turns green, a "0" does not.
        if (metin is "0" or "") return null;
        return kolon switch
        {
            "mutabik" => Color.FromArgb(22, 163, 74),
            "degil" => Color.FromArgb(220, 38, 38),
            "cevapsiz" => Color.FromArgb(217, 119, 6),
            "hata" => Color.FromArgb(220, 38, 38),
            _ => null,
        };
    }

    protected override IEnumerable<MutabakatBaslik> Getir(GridSorgu sorgu)
    {
        var tum = MutabakatServis.Listele(sorgu.Durum);
        // Trimmed text that ends up empty returns the full list. Otherwise it matches the
        // description or filter case-insensitively, or the period as a "dd.MM.yyyy dd.MM.yyyy"
        // string joined by one space.
        var q = sorgu.Arama.Trim();
        return q.Length == 0 ? tum : tum.Where(b =>
            b.Aciklama.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            b.Filtre.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            $"{b.Tarih1:dd.MM.yyyy} {b.Tarih2:dd.MM.yyyy}".Contains(q));
    }

    /// <summary>
    /// Negative Cevapsiz values show as 0, and OzetMetni clamps them the same way, so the row and
    /// the summary agree.
    /// </summary>
    protected override object?[] SatirDegerleri(MutabakatBaslik b) =>
    [
        b.Id,
        $"{b.Tarih1:dd.MM.yyyy} – {b.Tarih2:dd.MM.yyyy}",
        b.HesapTipiAdi,
        b.Aciklama,
        b.Toplam,
        b.Gonderilen,
        b.Mutabik,
        b.MutabikDegil,
        Math.Max(0, b.Cevapsiz),
        b.Hata,
        b.Olusturma?.ToString("dd.MM.yyyy HH:mm") ?? "",
        b.Kullanici,
        b.Filtre
    ];

    protected override string OzetMetni(IReadOnlyList<MutabakatBaslik> k) =>
        $"{k.Count} mutabakat · {k.Sum(b => b.Toplam)} cari · {k.Sum(b => b.Mutabik)} mutabık · " +
        $"{k.Sum(b => b.MutabikDegil)} mutabık değil · {k.Sum(b => Math.Max(0, b.Cevapsiz))} cevap bekleniyor";

    protected override string DosyaAdi() => "CariMutabakat";

    protected override void YeniEkle()
    {
        using var f = new MutabakatOlusturForm();
        // Nothing happens if the dialog is cancelled or returns no positive new id.
        if (f.ShowDialog(this) != DialogResult.OK || f.YeniId <= 0) return;
        Yenile();
        // The new header is fetched from the active list in the service, not from the grid, so it
        // is found even if the current search or status filter hides it.
        var b = MutabakatServis.Listele(KayitDurum.Aktif).FirstOrDefault(x => x.Id == f.YeniId);
        if (b != null) Detay(b);
    }

    protected override void Detay(MutabakatBaslik b)
    {
        MutabakatDetayForm f;
        // The screen permission context is in place only while the detail form is built. The
        // dialog is then shown modally and disposed, and the grid is refreshed to pick up changes
        // made in it.
        using (ElmeMex.Masaustu.Auth.EkranYetkiBaglami.Kur(EkranYetkisi))
            f = new MutabakatDetayForm(b);
        using (f) f.ShowDialog(this);
        Yenile();
    }

    protected override void SilKaydi(MutabakatBaslik b)
    {
        // Deleting from the deleted-records view only shows a notice.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu mutabakat zaten silinmiş."); return; }
        if (Mesaj.Goster(this,
                $"{b.Tarih1:dd.MM.yyyy} – {b.Tarih2:dd.MM.yyyy} mutabakatı ({b.Toplam} cari) silinsin mi?\n\n" +
                "Gönderilmiş maillerdeki cevap bağlantıları artık cevap kabul etmez.",
                "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // The grid is refreshed only if the delete succeeds. A failure shows the exception message
        // instead.
        try { MutabakatServis.Sil(b.Id); Yenile(); }
        catch (Exception ex) { Mesaj.Goster(this, "Silinemedi:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    protected override void GeriAlKaydi(MutabakatBaslik b)
    {
        // Restoring needs full authority. Without it, a notice is shown and no service call is
        // made.
        if (!ElmeMex.Masaustu.Auth.Oturum.Yetki.TamYetki)
        { Bilgi("Geri alma yetkiniz yok (tam yetki gerekir)."); return; }
        try { MutabakatServis.GeriAl(b.Id); Yenile(); }
        catch (Exception ex) { Mesaj.Goster(this, "Geri alınamadı:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>Bekleyen tüm web cevaplarını aktarır.</summary>
    private void TumCevaplar()
    {
        try
        {
            // The wait cursor is cleared in finally, so it is reset even when the import fails.
            UseWaitCursor = true;
            var n = MutabakatServis.CevaplariGuncelle();
            Yenile();
            // n is the number of accounts whose web replies were imported, and zero gets its own
            // message.
            Bilgi(n == 0 ? "Yeni web cevabı yok." : $"{n} carinin web cevabı aktarıldı.");
        }
        catch (Exception ex)
        {
            Mesaj.Goster(this, "Cevaplar alınamadı:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { UseWaitCursor = false; }
    }
}
