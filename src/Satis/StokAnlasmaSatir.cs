/*
 * Plain data holder for one stock line of an agreement: stock, unit, price, VAT, currency, group,
 * three discounts and brand; KdvDahil defaults to "HAYIR", Doviz to "TL".
 */
namespace ElmeMex.Masaustu.Satis;

/// <summary>Stok anlaşması stok kalemi.</summary>
public sealed class StokAnlasmaSatir
{
    public int Id;
    public int StokId;
    public string Barkod = "";
    public string StokAdi = "";
    public string Birim = "";
    public decimal Fiyat;
    public string KdvDahil = "HAYIR";
    public decimal Kdv;
    public string Doviz = "TL";
    public int GrupId;
    public string GrupAdi = "";
    public decimal Iskonto1, Iskonto2, Iskonto3;
    public string Aciklama = "";
    public int MarkaId;
    public string MarkaNot = "";
}
