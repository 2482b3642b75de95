/*
 * Defines the data shapes used for stock entry: a brand option row, an OKC VAT category that pairs
 * a rate with a device-side id, and a mutable bag of stock-card field values with preset defaults.
 */
namespace ElmeMex.Masaustu.Satis;

/// <summary>Marka seçenek satırı.</summary>
public sealed record StokMarka(int Id, string Ad);

/// <summary>OKC KDV kategori — KDV % + cihaz-taraflı kimlik.</summary>
public sealed record OkcKisim(string Kodu, string Ad, decimal Kdv, int OkcKdvId);

/// <summary>Yeni stok kartı add/update için toplanan alan değerleri.</summary>
public sealed class YeniStok
{
    public string Barkod = "";
    public string Kodu = "";
    public string Adi = "";
    public int GrupId;
    public int StokGrupId;
    /// <summary>
    /// The five sale-price slots are parallel: slot n keeps its currency in SDoviz n and its flag
    /// in SFiyat n Kdv, defaulting to "TL" and true.
    /// </summary>
    public decimal SFiyat1, SFiyat2, SFiyat3, SFiyat4, SFiyat5;
    public string SDoviz1 = "TL", SDoviz2 = "TL", SDoviz3 = "TL", SDoviz4 = "TL", SDoviz5 = "TL";
    public bool SFiyat1Kdv = true, SFiyat2Kdv = true, SFiyat3Kdv = true, SFiyat4Kdv = true, SFiyat5Kdv = true;
    public decimal AlisKdv = 20, SatisKdv = 20;
    public string Birim = "ADET", Birim2 = "", FaturaBirim = "", GGrup = "";
    /// <summary>
    /// Stays null unless a value is set.
    /// </summary>
    public decimal? Katsayi2;
    public int? MarkaId;
    public int StokTuruId = 1;
    public bool ETerazi, SeriLot, SiparisYazicisi;
    public string Pluno = "";
    public bool Dsatis = true, IndVerilir = true, KKaldir, Pasif;
    public decimal? Otv, Oiv, StevOran;
    /// <summary>
    /// MaxInd starts at 100, while the other three start at zero.
    /// </summary>
    public decimal AlisInd = 0, KomOran = 0, MaxInd = 100, AlisFiyat = 0;
}
