/*
 * Carries menu data between layers: product summaries, allergens, menu groups, full product cards
 * and recipe lines. The records are immutable and the classes are mutable field bags.
 */
namespace ElmeMex.Masaustu.Satis;

/// <summary>Ürün kartı DTO'ları.</summary>

public sealed record MenuUrunOzet(int StokId, string Kodu, string Adi, decimal Fiyat, string PosTuru = "", string Barkod = "", decimal YarimFiyat = 0, decimal DubleFiyat = 0)
{
    /// <summary>
    /// ToString returns only Adi, so the name is what appears wherever a product summary is turned
    /// into text; AlerjenTanim and MenuGrupTanim do the same.
    /// </summary>
    public override string ToString() => Adi;
}

public sealed record AlerjenTanim(int Id, string Kodu, string Adi)
{
    public override string ToString() => Adi;
}

public sealed class MenuGrupTanim
{
    public int Id;
    public string Kodu = "", Adi = "", AnaGrupAdi = "", PosTuru = "", PosGrubu = "", SiraNo = "";
    public int UrunSayi;
    public bool PosAktifMi;
    public override string ToString() => Adi;
}

public sealed class MenuUrunKart
{
    public int Id, GrupId;
    /// <summary>
    /// String fields start as empty strings or fixed defaults, never null: currency "TL", unit
    /// "Adet", PosTuru "1".
    /// </summary>
    public string Kodu = "", SiraNo = "", Adi = "", GrupAdi = "",
        Doviz = "TL", Birim = "Adet", Barkod = "", PosTuru = "1",
        Doviz2 = "TL", Doviz3 = "TL", Doviz4 = "TL", Doviz5 = "TL",
        GelirGrubuKodu = "", GelirGrubuAdi = "", SipYazici1Adi = "", SipYazici2Adi = "",
        IngilizceAdi = "", AlmancaAdi = "", RuscaAdi = "", ArapcaAdi = "",
        PisirmeMetod = "", Hazirlanis = "";
    public decimal Fiyat, YarimFiyat, DubleFiyat, SatisKdv, AlisKdv;
    /// <summary>
    /// Only the first price's KdvDahil starts true; KdvDahil2 to KdvDahil5 start false.
    /// </summary>
    public bool KdvDahil = true, FavoriListeyeAl, FaturaIleSatilir, HappyHourUygulanir;
    public int SipYazici1Id, SipYazici2Id;
    public decimal Fiyat2, Fiyat3, Fiyat4, Fiyat5;
    public bool KdvDahil2, KdvDahil3, KdvDahil4, KdvDahil5;
    public decimal Maliyet;
    public bool ETerazi, KgSatilir, PersoneleSatilmaz;
    public decimal PisirmeSure, PisirmeSicaklik, SunumSure, SunumSicaklik,
        SogutmaSure, SogutmaSicaklik, SaklamaSure, SaklamaSicaklik, Kalori;
    /// <summary>
    /// AlerjenIdler starts as an empty list, so a new card has no allergens.
    /// </summary>
    public List<int> AlerjenIdler = [];
}

public sealed class MenuUrunReceteSatir
{
    public int ReceteId, StokId, SarfDepoId;
    public string Kodu = "", Adi = "", Birim = "", SarfDepoAdi = "";
    public decimal Miktar, Fire, BirimMaliyet;
    /// <summary>
    /// Computed on every read, for example Miktar 0.25 × BirimMaliyet 40 = 10. Fire is not
    /// included.
    /// </summary>
    public decimal SatirMaliyet => Miktar * BirimMaliyet;
}
