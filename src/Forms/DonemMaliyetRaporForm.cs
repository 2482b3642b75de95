/*
 * Lists, for each stock item, the period cost balance for the T1–T2 range: opening, incoming,
 * outgoing cost and closing quantity and value, plus the closing unit cost. MaliyetRaporBase
 * drives the screen through these overrides. KolonlariKur declares the grid columns and Veri loads
 * the rows from MaliyetServis.DonemMaliyet. Eslesir applies the search text, SatirDegerleri turns
 * each row into cell values, OzetMetni builds the totals line and DosyaAdi names the output file.
 */
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Dönem Sonu Maliyet Raporu — stok adı başına: dönem başı + giriş = çıkış maliyeti + dönem sonu; dönem sonu birim maliyeti.</summary>
public sealed class DonemMaliyetRaporForm : MaliyetRaporBase<DonemMaliyetSatir>
{
    protected override string EkranBaslik => "Dönem Sonu Maliyet Raporu";
    protected override string AramaIpucu => "Stok adı, kodu ya da grubu ara…";

    /// <summary>
    /// Declares 13 columns whose order must match, position by position, the array returned by
    /// SatirDegerleri, or values land under the wrong headers.
    /// </summary>
    protected override void KolonlariKur()
    {
        Kol("kodu", "Stok Kodu", 9, DataGridViewContentAlignment.MiddleLeft);
        Kol("adi", "Stok Adı", 20, DataGridViewContentAlignment.MiddleLeft);
        Kol("grup", "Grup", 10, DataGridViewContentAlignment.MiddleLeft);
        Kol("birim", "Birim", 5, DataGridViewContentAlignment.MiddleCenter);
        Kol("bmik", "Dönem Başı Miktar", 8, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("bdeg", "Dönem Başı Değer", 9, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("gmik", "Giriş Miktar", 8, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("gdeg", "Giriş Değer", 9, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("cmik", "Çıkış Miktar", 8, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("cdeg", "Çıkış Maliyeti", 9, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("smik", "Dönem Sonu Miktar", 8, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("sdeg", "Dönem Sonu Değer", 9, DataGridViewContentAlignment.MiddleRight, "N2");
        // Unit cost gets four decimals (N4) while every other numeric column uses N2.
        Kol("sbirim", "Dönem Sonu Birim", 8, DataGridViewContentAlignment.MiddleRight, "N4");
    }

    protected override List<DonemMaliyetSatir> Veri() => MaliyetServis.DonemMaliyet(T1, T2);

    /// <summary>
    /// A row matches when the query occurs in its name, code or group; any one hit is enough.
    /// </summary>
    protected override bool Eslesir(DonemMaliyetSatir k, string q)
        => Icerir(k.Adi, q) || Icerir(k.Kodu, q) || Icerir(k.Grup, q);

    protected override object?[] SatirDegerleri(DonemMaliyetSatir k)
        => new object?[] { k.Kodu, k.Adi, k.Grup, k.Birim, k.BasMiktar, k.BasDeger, k.GirisMiktar,
                           k.GirisDeger, k.CikisMiktar, k.CikisDeger, k.SonMiktar, k.SonDeger, k.SonBirim };

    protected override string OzetMetni(IReadOnlyList<DonemMaliyetSatir> k)
    {
        // The four totals are summed separately over the listed rows and then shown in the
        // identity form. For example, opening 1.000 + incoming 500 − closing 300 reads as 1.200
        // cost of goods sold.
        var bas = k.Sum(x => x.BasDeger);
        var gir = k.Sum(x => x.GirisDeger);
        var cik = k.Sum(x => x.CikisDeger);
        var son = k.Sum(x => x.SonDeger);
        return $"{k.Count} stok   ·   Dönem başı {bas.ToString("N2", TrK)} + Giriş {gir.ToString("N2", TrK)} − Dönem sonu {son.ToString("N2", TrK)} = Çıkış maliyeti (SMM) {cik.ToString("N2", TrK)} ₺";
    }

    /// <summary>
    /// The name is DonemMaliyet_ followed by both range dates in yyyyMMdd, so each range gets its
    /// own name.
    /// </summary>
    protected override string DosyaAdi() => $"DonemMaliyet_{T1:yyyyMMdd}_{T2:yyyyMMdd}";
}
