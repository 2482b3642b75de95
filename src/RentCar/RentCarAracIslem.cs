/*
 * A plain data record of one money movement tied to a vehicle, a rental and an account, with an
 * income or expense flag, amount, date, category and text.
 */
namespace ElmeMex.Masaustu.RentCar;

public sealed class RentCarAracIslem
{
    public int Id, AracId, KiralamaId, HesapId;
    public string AracPlaka = "", Kategori = "";
    public DateTime Tarih;
    public bool GelirMi; // true=gelir, false=gider
    public decimal Tutar;
    public string Aciklama = "", HesapAdi = "";
}
