/*
 * Defines immutable positional records that carry receipt and sale-line values; they compare by
 * value and hold no logic.
 */
namespace ElmeMex.Masaustu.Satis;

public sealed record BekleFis(int DepoFisId, DateTime Tarih, string Saat, decimal Tutar, int SatirSayisi);
public sealed record SonFis(int DepoFisId, DateTime Tarih, string Saat, decimal Tutar, int KalemAdedi,
    decimal Nakit, decimal Karti, decimal Acik, int CariId);
/// <summary>
/// The last three parameters are optional: omitted ones default to zero or an empty string.
/// </summary>
public sealed record FisKalem(string Adi, decimal Miktar, decimal BirimFiyat, decimal Tutar,
    decimal KdvOran = 0m, string Barkod = "", decimal IndOran = 0m);

public sealed record AcikSatisUrun(DateTime Tarih, int DepoFisId, string Adi, decimal Miktar,
    decimal BirimFiyat, decimal Tutar);
