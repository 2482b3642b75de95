/*
 * Lists licence payments for one firm, or for all firms when the id is zero or negative, with a
 * text search, Düzelt and Sil actions, and a count-and-total summary. Getir reloads from
 * BayiServis.Odemeler on every call and filters the result in memory. Edits open FirmaOdemeForm
 * and refresh the list only on OK.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>CyvoDor S49 — lisans ödemeleri listesi. firmaId=0 → tüm firmaların ödemeleri
/// (rapor); >0 → o firma. Yeni ödeme firma-bazlı formdan girilir; listeden Düzelt/Sil.</summary>
public sealed class FirmaOdemeListForm : BaseListForm<FirmaOdeme>
{
    private readonly int _firmaId;
    private readonly string _baslik;
    public FirmaOdemeListForm(int firmaId, string baslik) { _firmaId = firmaId; _baslik = baslik; }

    /// <summary>
    /// The same _firmaId &lt;= 0 test decides the title here and, through BayiServis.Odemeler,
    /// which payments are loaded.
    /// </summary>
    protected override string EkranBaslik => _firmaId <= 0 ? "Lisans Ödemeleri — Tüm Firmalar" : $"Lisans Ödemeleri — {_baslik}";
    protected override string AramaIpucu => "Firma, alan kişi veya açıklama ara…";
    protected override bool DurumSekmeleriVar => false;

    protected override IEnumerable<(string, Action<FirmaOdeme>)> EkIslemler =>
    [
        ("Düzelt", OdemeDuzelt),
        ("Sil", OdemeSil)
    ];

    protected override void KolonlariKur()
    {
        Kol("kodu",    "Firma Kodu",  8);
        Kol("unvan",   "Firma",      18);
        Kol("tarih",   "Ödeme Tarihi", 9, hiz: DataGridViewContentAlignment.MiddleCenter);
        Kol("donem1",  "Dönem Başı",  9, hiz: DataGridViewContentAlignment.MiddleCenter);
        Kol("donem2",  "Dönem Sonu",  9, hiz: DataGridViewContentAlignment.MiddleCenter);
        Kol("tutar",   "Tutar",       9, hiz: DataGridViewContentAlignment.MiddleRight, fmt: "N2");
        Kol("sekli",   "Şekli",       7, hiz: DataGridViewContentAlignment.MiddleCenter);
        Kol("alan",    "Alan Kişi",  11);
        Kol("tahsil",  "Tahsil Eden",12);
        Kol("aciklama","Açıklama",   16);
    }

    /// <summary>
    /// An empty or whitespace-only search returns the full list. Otherwise a case-insensitive match
    /// is needed in the firm code, title, receiver or description; TahsilEden is not searched.
    /// </summary>
    protected override IEnumerable<FirmaOdeme> Getir(GridSorgu sorgu)
    {
        var liste = BayiServis.Odemeler(_firmaId);
        var q = sorgu.Arama.Trim();
        return q.Length == 0 ? liste
            : liste.Where(o => o.FirmaKodu.Contains(q, StringComparison.OrdinalIgnoreCase)
                            || o.Unvan.Contains(q, StringComparison.OrdinalIgnoreCase)
                            || o.AlanAdi.Contains(q, StringComparison.OrdinalIgnoreCase)
                            || o.Aciklama.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Values follow the column order set in KolonlariKur. Missing period dates become empty
    /// strings, and Tutar stays a decimal so the column's N2 format applies.
    /// </summary>
    protected override object?[] SatirDegerleri(FirmaOdeme o) =>
    [
        o.FirmaKodu, o.Unvan, o.OdemeTarihi.ToString("dd.MM.yyyy"),
        o.Donem1?.ToString("dd.MM.yyyy") ?? "", o.Donem2?.ToString("dd.MM.yyyy") ?? "",
        o.Tutar, o.OdemeSekli, o.AlanAdi, o.TahsilEden, o.Aciklama
    ];

    /// <summary>
    /// Count and total cover only the records passed in, so after a search they reflect the
    /// filtered rows.
    /// </summary>
    protected override string OzetMetni(IReadOnlyList<FirmaOdeme> kayitlar) =>
        $"{kayitlar.Count} ödeme · toplam {kayitlar.Sum(o => o.Tutar).ToString("N2", Tr)} TL";

    protected override string DosyaAdi() => "LisansOdemeleri";

    private void OdemeDuzelt(FirmaOdeme o)
    {
        // No current end date is passed; when editing, Yukle replaces the default period with the
        // stored one anyway.
        using var form = new FirmaOdemeForm(o.FirmaId, $"{o.FirmaKodu} — {o.Unvan}", null, o);
        if (form.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    private void OdemeSil(FirmaOdeme o)
    {
        // Any answer other than Yes cancels. The prompt tells the user that deleting leaves the
        // firm's end date as it is.
        if (Mesaj.Goster(this, $"{o.OdemeTarihi:dd.MM.yyyy} tarihli {o.Tutar.ToString("N2", Tr)} TL ödeme silinsin mi?\n(Firmanın lisans bitişi DEĞİŞMEZ — gerekiyorsa Firma Yönet'ten elle düzeltin.)", "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // If deletion throws, the error text is shown and the list is not refreshed.
        try { BayiServis.OdemeSil(o.OdemeId); Yenile(); }
        catch (Exception ex) { Mesaj.Goster(this, "Silinemedi:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
}
