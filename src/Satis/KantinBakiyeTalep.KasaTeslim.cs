/*
 * Plain data holders: an amount per Yetkili, and a dated record with TL, AcikFazla and Kalan
 * amounts.
 */
namespace ElmeMex.Masaustu.Satis;

public sealed record KasaOzetSatir(string Yetkili, decimal Tutar);

public sealed class KasaTeslimSatir
{
    public int Id;
    public DateTime Tarih;
    public decimal TlTutar, AcikFazla, Kalan;
    public string Yetkili = "";
    public DateTime? AktifZaman;
}
