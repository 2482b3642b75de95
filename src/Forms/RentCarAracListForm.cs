/*
 * Shows the list of rental vehicles, filtered by record status and by a search term, and lets the
 * user add, edit and delete them. Getir loads vehicles for the selected status and narrows them by
 * plate or name. SatirDegerleri turns each vehicle into a grid row matching the columns set up in
 * KolonlariKur. Add and edit open RentCarAracKartForm and refresh the list on OK. Delete goes
 * through status, permission and confirmation checks before calling the service.
 */
using ElmeMex.Masaustu.RentCar;

namespace ElmeMex.Masaustu.Forms;

public sealed class RentCarAracListForm : BaseListForm<RentCarArac>
{
    protected override string EkranBaslik => "Kiralık Araçlar";
    protected override string AramaIpucu => "Plaka / marka ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override string LogKaynak => "RENTCAR_ARAC";
    protected override int LogKayitId(RentCarArac a) => a.Id;
    /// <summary>
    /// Table name and key column used for undoing changes, alongside the RENTCAR_ARAC log source
    /// above.
    /// </summary>
    protected override (string, string)? GeriAlHedef => ("RENTCAR_ARAC", "ARACID");

    /// <summary>
    /// The ten columns here must stay in the same order as the values returned by SatirDegerleri.
    /// </summary>
    protected override void KolonlariKur()
    {
        Kol("plaka", "Plaka", 10, DataGridViewContentAlignment.MiddleLeft);
        Kol("aracAdi", "Marka / Model", 20, DataGridViewContentAlignment.MiddleLeft);
        Kol("modelYili", "Yıl", 6, DataGridViewContentAlignment.MiddleCenter);
        Kol("kategori", "Kategori", 12, DataGridViewContentAlignment.MiddleLeft);
        Kol("km", "Km", 9, DataGridViewContentAlignment.MiddleRight, "N0");
        Kol("gunlukUcret", "Günlük Ücret", 11, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("dvz", "Döviz", 6, DataGridViewContentAlignment.MiddleCenter);
        Kol("sahiplik", "Sahiplik", 12, DataGridViewContentAlignment.MiddleCenter);
        Kol("bolgeAdi", "Bölge", 12, DataGridViewContentAlignment.MiddleLeft);
        Kol("aktif", "Aktif", 7, DataGridViewContentAlignment.MiddleCenter);
    }

    protected override IEnumerable<RentCarArac> Getir(ElmeMex.Masaustu.Common.GridSorgu sorgu)
    {
        var liste = RentCarAracServis.Araclar(sorgu.Durum);
        string q = sorgu.Arama.Trim();
        // An empty or whitespace-only search returns the whole status-filtered list.
        if (q.Length == 0) return liste;
        // Case-insensitive substring match on plate or make/model, so "34ab" matches plate "34 AB
        // 123" only if the space layout also matches.
        return liste.Where(a => a.Plaka.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                                a.AracAdi.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    protected override object?[] SatirDegerleri(RentCarArac a) => new object?[]
    {
        a.Plaka, a.AracAdi, a.ModelYili, a.Kategori, a.Km, a.GunlukUcret, a.Dvz,
        a.DisKaynakMi ? "Dış Kaynak" : "Kendi Aracımız", a.BolgeAdi, a.Aktif ? "Evet" : "Hayır"
    };
    protected override string OzetMetni(IReadOnlyList<RentCarArac> k) => $"{k.Count} araç";
    protected override string DosyaAdi() => "RentCarAraclari";

    protected override void YeniEkle()
    {
        using var f = new RentCarAracKartForm(null);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(RentCarArac a)
    {
        using var f = new RentCarAracKartForm(a);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(RentCarArac a)
    {
        // Deleting from the deleted-records view is refused before any permission or confirmation
        // check.
        if (SeciliDurum == ElmeMex.Masaustu.Common.KayitDurum.Silinen)
        { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!ElmeMex.Masaustu.Auth.Oturum.Yetki.TamYetki)
        { Mesaj.Goster(this, "Araç silme yetkiniz yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (Mesaj.Goster(this, "\"" + a.Plaka + "\" aracı silinsin mi?", "CyvoDor",
                         MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // The plate is passed along with the id; the list is refreshed afterwards so the removed
        // vehicle disappears from the active view.
        RentCarAracServis.AracSil(a.Id, a.Plaka);
        Yenile();
    }
}
