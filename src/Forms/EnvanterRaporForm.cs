/*
 * Lists each stock item's remaining quantity, unit cost, total value and last purchase price as of
 * a single date, built on the cost-report base that handles calculation, caching and the filter
 * bar. Veri fetches rows for T2 with the zero-balance option, Eslesir filters them for search, and
 * SatirDegerleri, HucreRengi and OzetMetni turn them into cells, colours and the summary line.
 */
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// Envanter raporu: stokların seçili maliyet yöntemine göre birim maliyeti, stoktaki miktarı ve
/// TOPLAM DEĞERİ.
public sealed class EnvanterRaporForm : MaliyetRaporBase<EnvanterSatir>
{
    /// <summary>
    /// Starts checked, so the first listing already hides zero-balance stocks; toggling it calls
    /// YenidenListele, which recalculates and fetches again rather than filtering the cached rows.
    /// </summary>
    private bool _sifirGizle = true;

    protected override string EkranBaslik => "Envanter Raporu";
    protected override string AramaIpucu => "Stok adı, kodu, barkodu ya da grubu ara…";
    protected override bool TarihAraligi => false; // envanter anlık fotoğraftır: yalnız "itibarıyla" tarihi

    protected override void EkFiltreler(FlowLayoutPanel bar)
    {
        var cb = Onay("Bakiyesi sıfır olanları gizle", _sifirGizle);
        cb.CheckedChanged += (_, _) => { _sifirGizle = cb.Checked; YenidenListele(); };
        bar.Controls.Add(cb);
    }

    protected override void KolonlariKur()
    {
        Kol("kodu", "Stok Kodu", 10, DataGridViewContentAlignment.MiddleLeft);
        Kol("barkod", "Barkod", 11, DataGridViewContentAlignment.MiddleLeft);
        Kol("adi", "Stok Adı", 24, DataGridViewContentAlignment.MiddleLeft);
        Kol("grup", "Grup", 12, DataGridViewContentAlignment.MiddleLeft);
        Kol("birim", "Birim", 6, DataGridViewContentAlignment.MiddleCenter);
        Kol("miktar", "Kalan Miktar", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("bmaliyet", "Birim Maliyet", 10, DataGridViewContentAlignment.MiddleRight, "N4");
        Kol("deger", "Envanter Değeri", 12, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("sonalis", "Son Alış Fiyatı", 10, DataGridViewContentAlignment.MiddleRight, "N4");
    }

    protected override List<EnvanterSatir> Veri()
        => MaliyetServis.Envanter(T2, _sifirGizle);

    protected override bool Eslesir(EnvanterSatir k, string q)
        => Icerir(k.Adi, q) || Icerir(k.Kodu, q) || Icerir(k.Barkod, q) || Icerir(k.Grup, q);

    /// <summary>
    /// The values follow the same order as the columns declared in KolonlariKur.
    /// </summary>
    protected override object[] SatirDegerleri(EnvanterSatir k) =>
        [k.Kodu, k.Barkod, k.Adi, k.Grup, k.Birim, k.Miktar, k.BirimMaliyet, k.Deger, k.SonAlis];

    /// <summary>
    /// Tests the formatted cell text rather than the number, so a quantity is treated as negative
    /// only when its displayed text begins with a minus sign.
    /// </summary>
    protected override Color? HucreRengi(string kolonAd, string metin) =>
        kolonAd == "miktar" && metin.StartsWith('-') ? Color.FromArgb(220, 38, 38) : null; // eksi bakiye → kırmızı

    /// <summary>
    /// Example: two rows worth 100 and 50.5, with no quantity below zero, give "2 stok · Toplam
    /// envanter değeri: 150,50 ₺" under tr-TR formatting; the negative-balance count is appended
    /// only when some quantity is below zero.
    /// </summary>
    protected override string OzetMetni(IReadOnlyList<EnvanterSatir> k)
        => $"{k.Count} stok   ·   Toplam envanter değeri: {k.Sum(x => x.Deger).ToString("N2", TrK)} ₺"
           + (k.Any(x => x.Miktar < 0) ? $"   ·   {k.Count(x => x.Miktar < 0)} stok EKSİ bakiyede" : "");

    protected override string DosyaAdi() => $"Envanter_{T2:yyyyMMdd}";
}
