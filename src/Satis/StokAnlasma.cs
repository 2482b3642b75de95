/*
 * Plain data holder for one stock agreement header, with counterparty ids and names, number, two
 * optional dates, type, active flag and line count; strings default to empty.
 */
namespace ElmeMex.Masaustu.Satis;

/// <summary>Stok anlaşması başlık satırı.</summary>
public sealed class StokAnlasma
{
    public int Id;
    public int CariId;
    public int AltCariId;
    public string CariKodu = "";
    public string CariAdi = "";
    public string AltCariAdi = "";
    public bool Aktif = true;
    public string AnlasmaNo = "";
    public DateTime? BTarih;
    public DateTime? STarih;
    public string Aciklama = "";
    public string AnlasmaTuru = "ALIŞ";
    public int SatirSayisi;                    // liste stok sayısı
}
