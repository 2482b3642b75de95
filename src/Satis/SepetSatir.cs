using ElmeMex.Masaustu.Common;

namespace ElmeMex.Masaustu.Satis;

/// <summary>F1/F2/F3: ham fiyat (henüz TL'ye çevrilmemiş) + kademenin kendi para birimi/kuru tutulur;
/// [BirimFiyat] hesaplanmış TL değerdir.</summary>
public sealed class SepetSatir
{
    public int StokId { get; set; }
    public string Adi { get; set; } = "";
    public string Barkod { get; set; } = "";
    public string Birim { get; set; } = "AD";
    public decimal Miktar { get; set; } = 1;
    public decimal BirimFiyat { get; set; }
    public decimal IndirimOrani { get; set; }
    public decimal Kdv { get; set; }
    public string Sdoviz1 { get; set; } = "TL";
    public decimal Kur { get; set; } = 1;
    public decimal SFiyat1 { get; set; }
    public string Sdoviz2 { get; set; } = "TL";
    public decimal Kur2 { get; set; } = 1;
    public decimal SFiyat2 { get; set; }
    public string Sdoviz3 { get; set; } = "TL";
    public decimal Kur3 { get; set; } = 1;
    public decimal SFiyat3 { get; set; }
    public decimal Katsayi { get; set; } = 1;
    public int? RenkId { get; set; }
    public int? BedenId { get; set; }
    public bool OzelFiyat { get; set; }

    private int _kademe = 1; // 1..3

    /// <summary>
    /// Tier 2 or 3 applies only when its price is above zero; otherwise tier 1 is used. For
    /// example, tier 3 with SFiyat3=0 reads SFiyat1. AktifDoviz and AktifKur repeat this test, so
    /// price, currency and rate always come from the same tier.
    /// </summary>
    public decimal AktifHam => _kademe == 3 && SFiyat3 > 0 ? SFiyat3 : _kademe == 2 && SFiyat2 > 0 ? SFiyat2 : SFiyat1;
    public string AktifDoviz => _kademe == 3 && SFiyat3 > 0 ? Sdoviz3 : _kademe == 2 && SFiyat2 > 0 ? Sdoviz2 : Sdoviz1;

    public decimal AktifKur => _kademe == 3 && SFiyat3 > 0 ? Kur3 : _kademe == 2 && SFiyat2 > 0 ? Kur2 : Kur;

    public bool Dovizli => !DovizIso.TlMi(AktifDoviz);

    public decimal Brut => decimal.Round(BirimFiyat * Miktar, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// IndirimOrani is a percentage. For example, 10.00 × 3 at 15 gives 30 × 0.85 = 25.50.
    /// </summary>
    public decimal Net => decimal.Round(BirimFiyat * Miktar * (1 - IndirimOrani / 100m), 2, MidpointRounding.AwayFromZero);

    /// <summary>F1/F2/F3 otomatik fiyat: ham fiyatın para birimi TL ise ham fiyat; değilse kur (AktifKur)
    /// ile çarpılır — kur 0 ise ham fiyat.</summary>
    public void KademeUygula(int kademe)
    {
        _kademe = kademe;
        // Uses the default to-even midpoint rule, unlike Brut and Net. For example, a raw price of
        // 2.5 at rate 34.2 gives 85.50.
        BirimFiyat = Dovizli && AktifKur > 0 ? decimal.Round(AktifHam * AktifKur, 2) : AktifHam;
    }

    /// <summary>Aktif kademenin ham fiyatını değiştirir ve birim fiyatı yeniden hesaplar.</summary>
    public void HamFiyatVer(decimal ham)
    {
        // Same tier test as AktifHam, so writing to an empty tier 2 or 3 lands in SFiyat1.
        if (_kademe == 3 && SFiyat3 > 0) SFiyat3 = ham;
        else if (_kademe == 2 && SFiyat2 > 0) SFiyat2 = ham;
        else SFiyat1 = ham;
        KademeUygula(_kademe);
    }
}
