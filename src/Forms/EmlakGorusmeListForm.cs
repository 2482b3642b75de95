/*
 * Lists real-estate sales calls for a date range, defaulting to the last three months up to today,
 * with add, edit, duplicate and delete enabled. Getir loads the range and status from EmlakServis
 * and then filters in memory by the search text. SatirDegerleri turns each record into grid values
 * that match KolonlariKur by position. Add, edit and duplicate open EmlakGorusmeKartForm modally
 * and refresh on OK, and delete asks for confirmation before calling EmlakServis.GorusmeSil.
 */
using ElmeMex.Masaustu.Emlak;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Emlak satış görüşmeleri — tarih aralığı üstte, alanlar sağa doğru uzar.</summary>
public sealed class EmlakGorusmeListForm : BaseListForm<EmlakGorusme>
{
    protected override string EkranBaslik => "Emlak Satış Görüşmeleri";
    protected override string AramaIpucu => "Müşteri, telefon, proje, daire ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override bool CogaltVar => true;
    protected override string LogKaynak => "EMLAKGORUSMELER";
    protected override int LogKayitId(EmlakGorusme x) => x.Id;
    /// <summary>
    /// The table name and key column used for undo, matching LogKaynak.
    /// </summary>
    protected override (string, string)? GeriAlHedef => ("EMLAKGORUSMELER", "EMLAKGORUSMELERID");

    /// <summary>
    /// The range start; the date bar's setter updates it, and Getir reads it on each refresh.
    /// </summary>
    private DateTime _t1 = DateTime.Today.AddMonths(-3);
    private DateTime _t2 = DateTime.Today;

    protected override Control UstFiltreBar() =>
        EmlakUi.TarihBar(_t1, _t2, v => _t1 = v, v => _t2 = v, Yenile);

    protected override void KolonlariKur()
    {
        // There are 18 columns, and each lines up with the value at the same position in
        // SatirDegerleri; columns marked varsayilanGizli start hidden.
        Kol("tarih", "Tarih", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("saat", "Saat", 5, DataGridViewContentAlignment.MiddleCenter);
        Kol("musteri", "Arayan Müşteri", 15, DataGridViewContentAlignment.MiddleLeft);
        Kol("tel", "Telefon", 10, DataGridViewContentAlignment.MiddleLeft);
        Kol("mail", "e-Mail", 12, DataGridViewContentAlignment.MiddleLeft, varsayilanGizli: true);
        Kol("ulke", "Ülke", 8, DataGridViewContentAlignment.MiddleLeft);
        Kol("sehir", "Şehir", 8, DataGridViewContentAlignment.MiddleLeft, varsayilanGizli: true);
        Kol("proje", "Proje", 12, DataGridViewContentAlignment.MiddleLeft);
        Kol("daire", "Daire", 8, DataGridViewContentAlignment.MiddleLeft);
        Kol("personel", "İlgili Personel", 10, DataGridViewContentAlignment.MiddleLeft);
        Kol("emlakci", "İlgili Emlakçı", 10, DataGridViewContentAlignment.MiddleLeft, varsayilanGizli: true);
        Kol("liste", "Liste Fiyatı", 9, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("dvz", "Döviz", 5, DataGridViewContentAlignment.MiddleCenter);
        Kol("ind", "İndirim %", 6, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("net", "Net Toplam", 9, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("kom", "Komisyon", 8, DataGridViewContentAlignment.MiddleRight, "N2", varsayilanGizli: true);
        Kol("vip", "VIP", 4, DataGridViewContentAlignment.MiddleCenter);
        Kol("not", "Genel Not", 16, DataGridViewContentAlignment.MiddleLeft);
    }

    protected override IEnumerable<ElmeMex.Masaustu.Emlak.EmlakGorusme> Getir(
        ElmeMex.Masaustu.Common.GridSorgu sorgu)
    {
        // An empty or blank search returns the whole list. Name, project and flat match
        // case-insensitively, while phone uses a plain ordinal Contains.
        var liste = EmlakServis.Gorusmeler(_t1, _t2, sorgu.Durum);
        var q = sorgu.Arama.Trim();
        return q.Length == 0 ? liste : liste.Where(x =>
            x.ArayanMusteri.Contains(q, StringComparison.OrdinalIgnoreCase)
            || x.Telefon.Contains(q)
            || x.ProjeAdi.Contains(q, StringComparison.OrdinalIgnoreCase)
            || x.Daire.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// For example, a time of 9:05:40 is shown as "09:05" because seconds are dropped, and a null
    /// time gives an empty cell.
    /// </summary>
    protected override object?[] SatirDegerleri(EmlakGorusme x) =>
    [
        x.Tarih.ToString("dd.MM.yyyy"),
        x.Saat is { } sa ? $"{sa.Hours:00}:{sa.Minutes:00}" : "",
        x.ArayanMusteri, x.Telefon, x.Email, x.Ulke, x.Sehir, x.ProjeAdi, x.Daire,
        x.IlgiliPersonel, x.IlgiliEmlakci,
        x.ListeFiyati, x.Doviz, x.IndirimYuzde, x.NetToplam, x.KomisyonTutar,
        x.VipMusteri ? "VIP" : "",
        x.GenelNot,
    ];

    protected override Color? HucreRengi(string kolonAd, string metin)
    {
        // Only the VIP column is colored, and only when it holds "VIP"; every other cell gets
        // null.
        if (kolonAd == "vip" && metin.Length > 0)
            return Color.FromArgb(217, 119, 6);
        return null;
    }

    protected override string OzetMetni(IReadOnlyList<EmlakGorusme> k) => $"{k.Count} görüşme";

    protected override void YeniEkle() => Ac(new EmlakGorusmeKartForm(0));

    protected override void Duzenle(EmlakGorusme x) => Ac(new EmlakGorusmeKartForm(x.Id));

    // Çoğalt: alanlar kopyalanır ama Kaydet YENİ ID üretir.
    protected override void Cogalt(EmlakGorusme x) => Ac(new EmlakGorusmeKartForm(0, x.Id));

    /// <summary>
    /// The form is disposed once the dialog closes, and the list reloads only when the card returns
    /// OK.
    /// </summary>
    private void Ac(EmlakGorusmeKartForm f)
    {
        using (f)
        {
            if (f.ShowDialog(this) == DialogResult.OK)
                Yenile();
        }
    }

    protected override void SilKaydi(EmlakGorusme x)
    {
        // When the grid shows deleted records, the delete is refused with a message instead of
        // deleting again.
        if (SeciliDurum == ElmeMex.Masaustu.Common.KayitDurum.Silinen)
        {
            Bilgi("Bu kayıt zaten silinmiş.");
            return;
        }

        if (!Mesaj.Onay(this, $"{x.Tarih:dd.MM.yyyy} — {x.ArayanMusteri} görüşmesi silinsin mi?", "CyvoDor"))
            return;

        // The caller name is passed along with the id.
        EmlakServis.GorusmeSil(x.Id, x.ArayanMusteri);
        Yenile();
    }
}
