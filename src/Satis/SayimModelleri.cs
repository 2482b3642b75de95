/*
 * Plain data types for stock counting: a count row with count, remaining, difference and average
 * price, a count-slip header record, and a stock search result carrying the product's units and
 * their factors.
 */
namespace ElmeMex.Masaustu.Satis;

/// <summary>Stok sayım satırı (Sayim·Kalan·Fark·OrtFiyat·FarkTutari ve barkod/ad bilgisi).</summary>
public sealed class SayimSatir
{
    public int Id, StokId, SubeId, DepoId;
    public DateTime Tarih;
    public decimal FSayim, Sayim, Kalan, Fark, OrtFiyat, FarkTutari;
    public string Barkod = "", StokAdi = "", GrupAdi = "", SayimBirimi = "";
    /// <summary>
    /// Computed on every read rather than stored, e.g. Sayim 3 and OrtFiyat 12.50 give 37.50.
    /// </summary>
    public decimal SayimTutar => Sayim * OrtFiyat;
}

/// <summary>Sayım fişi başlığı.</summary>
public sealed record SayimArsivFis(int DepoFisId, DateTime Tarih, string DepoAdi, string Yetkili,
                                   decimal TAdet, decimal TTutar, int SatirSayisi, int SubeId, int DepoId);

/// <summary>Sayım stok arama sonucu.</summary>
public sealed class SayimStok
{
    public int StokId, GrupId;
    public string Barkod = "", Adi = "", AnaBirim = "ADET";
    public decimal Fiyat;
    /// <summary>Ürünün birimleri — <c>(Birim, Katsayi)</c>.</summary>
    public List<(string Birim, decimal Katsayi)> Birimler = new();
}
