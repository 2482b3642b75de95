/*
 * Lists learned matches between a supplier's product and a stock item or account, for one cari or
 * for all of them, on the BaseListForm grid with only delete enabled. Getir reloads the whole list
 * from CariUrunEslestirmeServis on each call and narrows it in memory by the search text.
 * SatirDegerleri then turns each record into one row. Deleting asks for confirmation, calls the
 * service and reloads the grid.
 */
using System.Linq;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Cari ürün eşleştirme ekranı — <see cref="ElmeMex.Masaustu.Satis.CariUrunEslestirmeServis"/>
/// kayıtlarının listesi. Yalnızca Sil + Ara — Yeni/Düzelt yok: eşleştirmeler, tedarikçi faturası elle
/// eşleştirilip kaydedilirken öğrenilir.</summary>
public sealed class CariUrunEslesmeListForm : BaseListForm<CariUrunEslestirmeServis.Kayit>
{
    /// <summary>
    /// Zero selects every cari. A positive value is passed to Listele as the filter and puts the
    /// cari name in the title.
    /// </summary>
    private readonly int _cariId;
    private readonly string? _cariAdi;

    /// <summary>cariId=0: tüm cariler (toplu görünüm). >0 ise cariAdi da verilmeli — üstte başlık + filtre.</summary>
    public CariUrunEslesmeListForm(int cariId = 0, string? cariAdi = null)
    {
        _cariId = cariId;
        _cariAdi = cariAdi;
    }

    protected override string EkranBaslik =>
        _cariId > 0 ? "Cari Ürün Eşleştirme — " + _cariAdi : "Cari Ürün Eşleştirme";

    protected override string AramaIpucu => "Cari, ürün açıklaması ya da eşleşen stok/hesap ara…";
    protected override bool EkleVar => false;
    protected override bool DuzeltVar => false;
    protected override bool SilVar => true;

    /// <summary>
    /// This screen has no status tabs, so Getir reads only the search text from the query and never
    /// its status.
    /// </summary>
    protected override bool DurumSekmeleriVar => false;

    protected override void KolonlariKur()
    {
        Kol("cari", "Cari", 22, hiz: System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft);
        Kol("aciklama", "Tedarikçi Ürünü", 28, hiz: System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft);
        Kol("eslesen", "Eşleşen Stok/Hesap", 26, hiz: System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft);
        Kol("birim", "Birim", 9, hiz: System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter);
        // "0.######" drops trailing zeros, so a multiplier of 12 shows as "12" and 0.25 as "0.25",
        // with up to six decimal places.
        Kol("carpan", "Çarpan", 7, hiz: System.Windows.Forms.DataGridViewContentAlignment.MiddleRight, fmt: "0.######");
        Kol("tarih", "Kayıt/Değişim", 12, hiz: System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter);
    }

    protected override System.Collections.Generic.IEnumerable<CariUrunEslestirmeServis.Kayit> Getir(GridSorgu sorgu)
    {
        var veri = CariUrunEslestirmeServis.Listele(_cariId);
        // Trimming makes a blank or whitespace-only search return the full list. Otherwise a
        // record matches when its cari name, normalized description or matched name contains the
        // text, ignoring case.
        var q = sorgu.Arama.Trim();
        return q.Length == 0 ? veri : veri.Where(x =>
            x.CariAdi.Contains(q, System.StringComparison.OrdinalIgnoreCase) ||
            x.AciklamaNorm.Contains(q, System.StringComparison.OrdinalIgnoreCase) ||
            x.EslesenAdi.Contains(q, System.StringComparison.OrdinalIgnoreCase));
    }

    protected override object[] SatirDegerleri(CariUrunEslestirmeServis.Kayit k) =>
        [k.CariAdi, k.AciklamaNorm, k.EslesenAdi, k.Birim, k.Carpan, k.Tarih.ToString("dd.MM.yyyy HH:mm")];

    protected override string OzetMetni(System.Collections.Generic.IReadOnlyList<CariUrunEslestirmeServis.Kayit> kayitlar) => $"{kayitlar.Count} eşleştirme";

    protected override void SilKaydi(CariUrunEslestirmeServis.Kayit k)
    {
        if (Mesaj.Goster(this,
            $"\"{k.AciklamaNorm}\" için kayıtlı eşleştirme silinsin mi?\n\n" +
            $"Bu carinin sonraki içeri alımlarında bu ürün artık otomatik doldurulmaz — kullanıcı yeniden elle " +
            $"eşleştirip faturayı kaydederse tekrar öğrenilir.",
            "CyvoDor", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
            return;
        // The grid refreshes only after a successful delete. If Sil throws, the error text is
        // shown and the grid stays as it was.
        try { CariUrunEslestirmeServis.Sil(k.Id); Yenile(); }
        catch (System.Exception ex) { Mesaj.Goster(this, "Silinemedi:\n" + ex.Message, "CyvoDor", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error); }
    }
}
