/*
 * Rows behind the sales report and dashboard: totals, hourly, group, product, payment-by-currency,
 * cashier, open-account and return lines. All are immutable records. Only RaporOzet derives a
 * value: the average net per receipt, which is guarded against zero receipts.
 */
namespace ElmeMex.Masaustu.Satis;

// Satış raporu / dashboard satırları (RaporServis.SatisOzet → DashboardVerisi).

public sealed record RaporOzet(int FisAdedi, decimal Brut, decimal Net, decimal Nakit, decimal Karti, decimal Acik)
{
    /// <summary>Fiş başına ortalama net; fiş yoksa 0.</summary>
    public decimal Ortalama => FisAdedi > 0 ? Net / FisAdedi : 0m;
}

public sealed record SaatSatir(int Saat, int FisAdedi, decimal Tutar);

public sealed record GrupSatir(string Grup, decimal Net, decimal Miktar);

public sealed record UrunSatir(string Ad, decimal Miktar, decimal Net);

public sealed record KasaDovizSatir(string OdemeTuru, string Doviz, decimal DvzTutar, decimal Tutar);

public sealed record KasiyerSatir(string Ad, decimal Toplam, decimal Nakit, decimal Kkarti);

public sealed record AcikHesapSatir(DateTime Tarih, string Kasiyer, string Cari, decimal Tutar);

public sealed record IadeSatir(string Ad, decimal Miktar, decimal Tutar);
