/*
 * Holds sales dashboard data: per-day totals, per-stock rows that derive average price and profit,
 * and one container of a summary plus row lists.
 */
namespace ElmeMex.Masaustu.Satis;

public sealed record GunSatir(DateTime Gun, decimal Tutar);

public sealed record StokSatisRaporSatir(
    string Grup,
    string StokAdi,
    string Birim,
    decimal Miktar,
    decimal NetToplam,
    decimal Maliyet)
{
    /// <summary>
    /// A zero quantity gives 0 instead of dividing by zero; NetToplam 150 over Miktar 3 gives 50.
    /// </summary>
    public decimal OrtFiyat => Miktar != 0 ? NetToplam / Miktar : 0;
    public decimal Kar => NetToplam - Maliyet;
}

public sealed class DashboardVerisi
{
    /// <summary>
    /// Every member defaults to a zeroed summary or an empty list, so unfilled sections read as
    /// empty rather than null.
    /// </summary>
    public RaporOzet Ozet { get; init; } = new(0, 0, 0, 0, 0, 0);
    public List<SaatSatir> Saatlik { get; init; } = [];
    public List<GrupSatir> Grup { get; init; } = [];
    public List<UrunSatir> Urun { get; init; } = [];
    public List<KasaDovizSatir> KasaDoviz { get; init; } = [];
    public List<KasiyerSatir> Kasiyer { get; init; } = [];
    public List<AcikHesapSatir> AcikHesap { get; init; } = [];
    public List<IadeSatir> Iade { get; init; } = [];
    public List<GunSatir> Gunluk { get; init; } = [];
}
