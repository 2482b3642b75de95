/*
 * Two stock data shapes: a positional record for list rows, and a mutable price card class. The
 * row's Giren, Cikan, Kalan and PluNo start at zero or empty and are set after construction. The
 * card's string defaults keep a new card non-null, with the ADET unit and TL for every currency.
 */
namespace ElmeMex.Masaustu.Satis;

/// <summary>Stok listesi satırı (StokFiyatServis.Liste); Giren/Çıkan/Kalan DepoFisServis.BakiyeDoldur ile dolar.</summary>
public sealed record StokListeSatir(int StokId, string GrupAd, string Ad, string Birim, string OkcKisim,
    decimal SFiyat1, decimal AlisKdv, decimal SatisKdv, string SDoviz1, string Barkod, decimal AlisFiyat,
    decimal SFiyat2, string SDoviz2, decimal SFiyat3, string SDoviz3)
{
    /// <summary>
    /// Redeclares the positional AlisFiyat as a settable property initialised from the constructor
    /// argument, so the purchase price can change after the row is built while the other positional
    /// members stay init-only.
    /// </summary>
    public decimal AlisFiyat { get; set; } = AlisFiyat;
    public string PluNo { get; set; } = "";
    public decimal Giren { get; set; }
    public decimal Cikan { get; set; }
    public decimal Kalan { get; set; }
}

/// <summary>Stok fiyat kartı (StokFiyatServis.Getir/GetirId/Guncelle).</summary>
public sealed class StokFiyatKarti
{
    public int StokId { get; set; }
    public string Kodu { get; set; } = "";
    public string Adi { get; set; } = "";
    public string Barkod { get; set; } = "";
    public string Birim { get; set; } = "ADET";
    public int GrupId { get; set; }
    /// <summary>ÖKC kısım kodu (STOK.GGRUP).</summary>
    public string GGrup { get; set; } = "";
    public decimal AlisFiyat { get; set; }
    public decimal AlisKdv { get; set; }
    public decimal SatisKdv { get; set; }
    public decimal Maliyet { get; set; }
    public decimal SFiyat1 { get; set; }
    public decimal SFiyat2 { get; set; }
    public decimal SFiyat3 { get; set; }
    public decimal SFiyat4 { get; set; }
    public bool SFiyat1Kdv { get; set; }
    public string SDoviz1 { get; set; } = "TL";
    public string SDoviz2 { get; set; } = "TL";
    public string SDoviz3 { get; set; } = "TL";
    public string SDoviz4 { get; set; } = "TL";
    public bool ETerazi { get; set; }
}
