/*
 * Shows a read-only stock list report with no add, edit or delete, with PDF export enabled and no
 * grid row cap. Balance columns are filled for all warehouses (id 0) only while "Bakiye Göster" is
 * on, and a balance failure still returns the plain list.
 */
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Stok Listesi Raporu —
/// Stok ID · Stok Adı · Grup · Barkod · Birim · ÖKC · S.Fiyat 1 · S.Döviz 1 ·
/// Satış KDV · Giren · Çıkan · Kalan. "Bakiye Göster" açıkken Giren/Çıkan/Kalan doldurulur.
/// </summary>
public sealed class StokListeRaporForm : BaseListForm<StokListeSatir>
{
    private bool _bakiyeAcik;

    protected override string EkranBaslik => "Stok Liste Raporu";
    protected override string AramaIpucu => "Ad, barkod veya kod ara…";
    protected override bool EkleVar => false;
    protected override bool DuzeltVar => false;
    protected override bool SilVar => false;
    protected override bool PdfVar => true;
    /// <summary>
    /// int.MaxValue is used as the grid limit, so the report is not cut off at a row count.
    /// </summary>
    protected override int IzgaraLimit => int.MaxValue;

    protected override IEnumerable<(string, Action<PosButton>)> EkButonlar =>
        new[] { ("Bakiye Göster", (Action<PosButton>)BakiyeToggle) };

    protected override void KolonlariKur()
    {
        Kol("stokid", "Stok ID", 8, System.Windows.Forms.DataGridViewContentAlignment.MiddleRight, "0", "s.STOKID", true);
        Kol("adi", "Stok Adı", 26, System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft, null, "s.ADI");
        Kol("grup", "Grup", 13, System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft, null, "ISNULL(g.GRUPADI,'')");
        Kol("barkod", "Barkod", 12, System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft, null, "s.BARKOD");
        Kol("birim", "Birim", 7, System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter, null, "s.BIRIM");
        Kol("okc", "ÖKC", 5, System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter, null, "s.GGRUP");
        Kol("fiyat", "S.Fiyat 1", 10, System.Windows.Forms.DataGridViewContentAlignment.MiddleRight, "N2", "ISNULL(s.SFIYAT1,0)");
        Kol("doviz", "Döviz", 6, System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter, null, "LTRIM(RTRIM(ISNULL(s.SDOVIZ1,'TL')))");
        Kol("skdv", "Satış KDV", 8, System.Windows.Forms.DataGridViewContentAlignment.MiddleRight, "0.#", "ISNULL(s.SATISKDV,0)");
        Kol("giren", "Giren", 8, System.Windows.Forms.DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("cikan", "Çıkan", 8, System.Windows.Forms.DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("kalan", "Kalan", 9, System.Windows.Forms.DataGridViewContentAlignment.MiddleRight, "N2");
    }

    /// <summary>
    /// Each reload fetches the rows and, if the toggle is on, adds balances across every warehouse
    /// by passing 0.
    /// </summary>
    protected override IEnumerable<StokListeSatir> Getir(Common.GridSorgu sorgu)
    {
        var satirlar = StokFiyatServis.Liste(sorgu);
        if (_bakiyeAcik)
        {
            // If balance loading throws, the exception is swallowed and the rows are returned
            // without balances rather than failing the whole list.
            try { DepoFisServis.BakiyeDoldur(satirlar, 0); } catch { /* bakiye çökse de liste gelsin */ }
        }
        return satirlar;
    }

    /// <summary>
    /// Twelve values in the same order as the twelve columns in KolonlariKur; the two lists must
    /// change together.
    /// </summary>
    protected override object[] SatirDegerleri(StokListeSatir s) => new object[]
    {
        s.StokId, s.Ad, s.GrupAd, s.Barkod, s.Birim, s.OkcKisim, s.SFiyat1, s.SDoviz1, s.SatisKdv,
        s.Giren, s.Cikan, s.Kalan
    };

    protected override Color? HucreRengi(string kolonAd, string metin)
    {
        // A negative remaining quantity, detected by the leading '-' of its formatted text, is
        // shown in the danger color.
        if (kolonAd == "kalan" && metin.StartsWith('-')) return UiTema.Tehlike;
        return null;
    }

    protected override string? OzetMetni(IReadOnlyList<StokListeSatir> kayitlar) => $"{kayitlar.Count} stok";
    protected override string DosyaAdi() => "StokListeRaporu";

    /// <summary>
    /// Flips the flag, updates the button's text and colors, repaints it, and reloads so that Getir
    /// sees the new state.
    /// </summary>
    private void BakiyeToggle(PosButton b)
    {
        _bakiyeAcik = !_bakiyeAcik;
        b.Text = _bakiyeAcik ? "✓ Bakiye Açık" : "Bakiye Göster";
        b.Renk = _bakiyeAcik ? UiTema.Basari : Color.FromArgb(0xD9, 0x77, 0x06);
        b.RenkAlt = _bakiyeAcik ? UiTema.BasariKoyu : Color.FromArgb(0x92, 0x40, 0x0E);
        b.Invalidate();
        Yenile();
    }
}
