/*
 * Carries one stock item's sale data: name and barcode, unit, VAT rate, colour and size, and three
 * price tiers, each with its own currency. Identity fields are init-only, while prices, currencies
 * and ETerazi can still be changed after creation.
 */
namespace ElmeMex.Masaustu.Satis;

public sealed class StokBilgi
{
    public int StokId { get; init; }
    public string Adi { get; init; } = "";
    public string Barkod { get; init; } = "";
    public string Birim { get; init; } = "AD";
    /// <summary>
    /// These tiers line up with SepetSatir's SFiyat1..3 and Sdoviz1..3, which hold raw prices
    /// before conversion to TL.
    /// </summary>
    public decimal SFiyat1 { get; set; }
    public string SDoviz1 { get; set; } = "TL";
    public decimal SFiyat2 { get; set; }
    public string SDoviz2 { get; set; } = "TL";
    public decimal SFiyat3 { get; set; }
    public string SDoviz3 { get; set; } = "TL";
    public decimal SatisKdv { get; init; }
    public bool ETerazi { get; set; }
    public int? RenkId { get; init; }
    public int? BedenId { get; init; }
    public string RenkAd { get; init; } = "";
    public string BedenAd { get; init; } = "";
    public decimal Katsayi { get; init; } = 1;
    public decimal BarkodFiyat { get; init; }
    public int TusSira { get; init; }
}
