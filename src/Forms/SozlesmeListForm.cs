/*
 * Lists service contracts in the shared list form, with add, edit, copy and delete. Rows are
 * fetched per selected status, filtered in memory by the search text, and turned into grid cells
 * in the column order defined in `KolonlariKur`. Add, edit and copy all open `SozlesmeKartForm`
 * modally and refresh the list only when the card reports a change. Deletion asks for confirmation
 * and refreshes after a successful delete.
 */
using ElmeMex.Masaustu.TeknikServis;
using Align = System.Windows.Forms.DataGridViewContentAlignment;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Hizmet sözleşmeleri listesi: ekleme, düzeltme, çoğaltma ve silme.</summary>
public sealed class SozlesmeListForm : BaseListForm<Sozlesme>
{
    protected override string EkranBaslik => "Hizmet Sözleşmeleri";
    protected override string AramaIpucu => "Cari ya da açıklama ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override bool CogaltVar => true;
    protected override string LogKaynak => "SOZLESME";
    protected override int LogKayitId(Sozlesme s) => s.Id;
    /// <summary>
    /// Table and key column names used by the base form for undo of changes.
    /// </summary>
    protected override (string, string)? GeriAlHedef => ("SOZLESME", "SOZLESMEID");

    protected override void KolonlariKur()
    {
        Kol("kod", "Cari Kodu", 9, Align.MiddleLeft);
        Kol("cari", "Cari Hesap", 22, Align.MiddleLeft);
        Kol("bas", "Başlangıç", 8, Align.MiddleCenter);
        Kol("bit", "Bitiş", 8, Align.MiddleCenter);
        Kol("ay", "Ay", 4, Align.MiddleCenter);
        Kol("aylik", "Aylık Tutar", 9, Align.MiddleRight, fmt: "N2");
        Kol("toplam", "Toplam Tutar", 9, Align.MiddleRight, fmt: "N2");
        Kol("kdv", "KDV Dahil", 6, Align.MiddleCenter);
        Kol("tur", "Fatura Türü", 10, Align.MiddleLeft);
        Kol("donem", "Dönem / Kesilen", 9, Align.MiddleCenter);
        Kol("acik", "Açıklama", 16, Align.MiddleLeft);
    }

    /// <summary>
    /// The search is case-insensitive and matches account name, account code or description. A
    /// blank or whitespace-only search returns the full list for the status.
    /// </summary>
    protected override IEnumerable<Sozlesme> Getir(ElmeMex.Masaustu.Common.GridSorgu sorgu)
    {
        var liste = TeknikServisServis.Sozlesmeler(sorgu.Durum);
        string q = sorgu.Arama.Trim();
        return q.Length == 0 ? liste : liste.Where(s => s.HesapAdi.Contains(q, StringComparison.OrdinalIgnoreCase)
            || s.HesapKodu.Contains(q, StringComparison.OrdinalIgnoreCase) || s.Aciklama.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Value order must match the columns in `KolonlariKur`, because cells are matched by position.
    /// </summary>
    protected override object?[] SatirDegerleri(Sozlesme s) =>
    [
        s.HesapKodu,
        s.HesapAdi,
        s.BaslangicTarihi.ToString("dd.MM.yyyy"),
        s.BitisTarihi.ToString("dd.MM.yyyy"),
        s.Ay,
        s.AylikTutar,
        s.ToplamTutar,
        s.KdvDahil ? "Evet" : "Hayır",
        s.FisTurId == 52 ? "Stok Satış" : "Hizmet Satış",
        $"{s.DonemSayisi} / {s.KesilenSayisi}",
        s.Aciklama
    ];

    /// <summary>
    /// Example: two contracts of 100 and 250.5 monthly give "2 sözleşme · aylık toplam 350,50",
    /// with N2 following the current culture.
    /// </summary>
    protected override string OzetMetni(IReadOnlyList<Sozlesme> k) =>
        $"{k.Count} sözleşme · aylık toplam {k.Sum(s => s.AylikTutar):N2}";

    protected override void YeniEkle() => Ac(new SozlesmeKartForm(0));
    protected override void Duzenle(Sozlesme s) => Ac(new SozlesmeKartForm(s.Id));
    /// <summary>
    /// Id 0 opens a new card, and the second argument passes the contract to copy from.
    /// </summary>
    protected override void Cogalt(Sozlesme s) => Ac(new SozlesmeKartForm(0, s.Id));

    /// <summary>
    /// The card is disposed after its dialog closes, and the list reloads only if the card reports
    /// a change.
    /// </summary>
    private void Ac(SozlesmeKartForm f)
    {
        using (f)
        {
            f.ShowDialog(this);
            if (f.Degisti) Yenile();
        }
    }

    protected override void SilKaydi(Sozlesme s)
    {
        // When the deleted-records view is selected, delete is refused instead of deleting again.
        if (SeciliDurum == ElmeMex.Masaustu.Common.KayitDurum.Silinen)
        {
            Bilgi("Bu sözleşme zaten silinmiş.");
            return;
        }
        if (Mesaj.Goster(this, "“" + s.HesapAdi + "” sözleşmesi silinsin mi?", "CyvoDor",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        try
        {
            // The list refreshes only after a successful delete. A failure shows the exception
            // message as a warning and leaves the grid unchanged.
            TeknikServisServis.SozlesmeSil(s.Id, s.HesapAdi);
            Yenile();
        }
        catch (Exception ex) { Mesaj.Goster(this, ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
}
