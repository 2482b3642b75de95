using System;

namespace ElmeMex.Masaustu.Satis;

/// <summary>Bir mamulun aktif reçetesi. Carpan = reçetenin ürettiği mamul miktarı.
/// Birim maliyet = Maliyet / Carpan.</summary>
public sealed class UretimRecete
{
    public int Id;
    public int StokId;
    public string MamulAdi = "";
    public string MamulBarkod = "";
    public string MamulBirim = "ADET";
    public string ReceteAdi = "";
    public decimal Carpan = 1m;
    public decimal Maliyet;
    /// <summary>
    /// A Carpan of zero or less returns the whole cost instead of dividing. For example, a Maliyet
    /// of 120 with a Carpan of 4 gives 30 per unit.
    /// </summary>
    public decimal BirimMaliyet => Carpan > 0 ? Maliyet / Carpan : Maliyet;
    public DateTime? Tarih;
    public string Aciklama = "";
    public int SatirSayisi;
    /// <summary>Mamulun referans satış fiyatı.</summary>
    public decimal SatisFiyat;
    /// <summary>Reçete bazlı birim kâr = satış − birim maliyet.</summary>
    public decimal BirimKar => SatisFiyat - BirimMaliyet;
    /// <summary>Kâr %: satış > 0 ise (kâr / satış) × 100.</summary>
    public decimal? KarYuzde => SatisFiyat > 0 ? (BirimKar / SatisFiyat) * 100m : null;
}

/// <summary>Reçetede bir hammadde satırı.</summary>
public sealed class UretimReceteSatir
{
    public int Id;
    public int StokId;
    public string Kodu = "";
    public string StokAdi = "";
    public string Birim = "ADET";
    public decimal Miktar;
    public decimal FireYuzde;
    public decimal BirimMaliyet;
    /// <summary>Tüketilen fire miktarı (miktar × fire%).</summary>
    public decimal Fire => Math.Round(Miktar * FireYuzde / 100m, 4);
    /// <summary>Toplam tüketim = miktar + fire.</summary>
    public decimal Tuketim => Miktar + Fire;
    /// <summary>Satır maliyeti = tüketim (miktar + fire) × birim maliyet.</summary>
    public decimal Maliyet => Tuketim * BirimMaliyet;
    /// <summary>Fire maliyeti (zayiat tutarı).</summary>
    public decimal FireMaliyet => Fire * BirimMaliyet;
}

/// <summary>Kesinleştirilen tek bir üretim fişi.</summary>
public sealed class UretimFisi
{
    public int DepoFisId;
    public int TuketimFisId;
    public int GSubeId;
    public int GDepoId;
    public int CSubeId;
    public int CDepoId;
    public string GDepoAdi = "";
    public string CDepoAdi = "";
    public DateTime Tarih = DateTime.Today;
    public string Eno = "";
    public string Aciklama = "";
    public decimal TAdet;
    public decimal TTutar;
    public string Mamuller = "";
}
