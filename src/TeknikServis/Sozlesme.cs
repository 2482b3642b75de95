using System;
using ElmeMex.Masaustu.Veritabani;

namespace ElmeMex.Masaustu.TeknikServis;

/// <summary>Hizmet Sözleşmesi (WATEKSOZLUCUK/Detay/Donem) ve olay geçmişi modelleri.</summary>
public sealed class Sozlesme
{
    public int Id { get; set; }
    public string Kodu { get; set; } = "";
    public int HesapId { get; set; }
    public string HesapKodu { get; set; } = "";
    public string HesapAdi { get; set; } = "";
    public DateTime BaslangicTarihi { get; set; } = DateTime.Today;
    /// <summary>
    /// The default term is twelve months ending the day before the anniversary. For example, a
    /// start on 1 March ends on the last day of the following February.
    /// </summary>
    public DateTime BitisTarihi { get; set; } = DateTime.Today.AddMonths(12).AddDays(-1);
    public String Durum { get; set; } = "Aktif";
    public int Ay { get; set; } = 12;
    /// <summary>
    /// Sözleşmede "Aylık Tutar" ile "Toplam"dan ayrı olarak tutulan hizmet bedelleri.
    /// </summary>
    public decimal ToplamTutar { get; set; }
    public decimal AylikTutar { get; set; }
    public bool KdvDahil { get; set; }
    public string Aciklama { get; set; } = "";
    /// <summary>
    /// 62 is "Hizmet Satış Faturası" and 52 is "Stok Satış Faturası" on the card. This value
    /// decides whether the *HesapId or the *StokId set below is used.
    /// </summary>
    public int FisTurId { get; set; } = 62;
    public int YazilimHesapId { get; set; }
    public int DonanimHesapId { get; set; }
    public int DigerHesapId { get; set; }
    public DateTime IlkFaturaTarihi { get; set; } = DateTime.Today;
    public decimal YazilimBedeli { get; set; }
    public decimal DonanimBedeli { get; set; }
    public decimal DigerBedel { get; set; }
    /// <summary>Stok Satış faturası (FisTurId=52) kullanırken faturaya yazılacak stoklar.</summary>
    public int YazilimStokId { get; set; }
    /// <summary>
    /// Only one of the two id sets is filled at a time. Saving the card zeroes the set that does
    /// not match FisTurId.
    /// </summary>
    public int DonanimStokId { get; set; }
    public int DigerStokId { get; set; }
}

/// <summary>Sözleşme aylık dönemi (DETAY).</summary>
public sealed class SozlesmeDonem
{
    public int Id { get; set; }
    public int SozlesmeId { get; set; }
    public sbyte Ay { get; set; }
    public short Yil { get; set; }
    public DateTime FTarih { get; set; }
    /// <summary>
    /// A value above 0 means the period has been invoiced. The card then locks the row against
    /// editing.
    /// </summary>
    public int FatId { get; set; }
    public string Aciklama { get; set; } = "";
    public decimal YazilimBedeli { get; set; }
    public decimal DonanimBedeli { get; set; }
    public decimal DigerBedeli { get; set; }

    /// <summary>
    /// Derived, not stored. Example: 100 + 50 + 0 = 150.
    /// </summary>
    public decimal Toplam => YazilimBedeli + DonanimBedeli + DigerBedeli;
}

/// <summary>TEKNIKOLAYK olay geçmişi satırı (arıza / sözleşme / borç tahsilat olayları).</summary>
public sealed class TeknikOlay
{
    public DateTime FTarih { get; set; }
    public string Durum { get; set; } = "";
    public string Aciklama { get; set; } = "";
}
