/*
 * Plain mutable data holders for bank statement import: a column-layout template, a statement
 * header with dates, currency and fees, and its detail lines.
 */
namespace ElmeMex.Masaustu.Satis;

public sealed class BankaEkstreSablon
{
    public int Id, BankaHesapId;
    public string BankaHesapAdi = "";
    public int SatirBaslangic, TarihKolon, AciklamaKolon, BelgeNoKolon, TutarKolon;
}

public sealed class BankaEkstreDetay
{
    public int Id, BankaEkstreId;
    public DateTime Tarih;
    public string Aciklama = "", BelgeNo = "", Anahtar = "";
    public decimal Tutar;
    public int? KarsiHesapId;
    public string KarsiHesapKodu = "", KarsiHesapAdi = "";
    public decimal Kur = 1m;
    public string SDoviz = "TL";
    public bool Aktarma;
    public int? FisId;
    public Guid? FisUuid;
    public string FisAciklama = "";
    /// <summary>
    /// When the statement currency equals SDoviz, Tutar is multiplied by Kur, otherwise divided,
    /// rounded to two places; e.g. Tutar 100, Kur 2.5 gives 250 or 40, and Kur of zero or below
    /// returns Tutar unchanged.
    /// </summary>
    public decimal DTutar(string ekstreDoviz)
        => Kur > 0 && ekstreDoviz == SDoviz
            ? Math.Round(Tutar * Kur, 2)
            : (Kur > 0 ? Math.Round(Tutar / Kur, 2) : Tutar);
}

public sealed class BankaEkstre
{
    public int Id, HesapId;
    public string HesapKodu = "", HesapAdi = "";
    public int? AltCariId;
    public string AltCariKodu = "", AltCariAdi = "";
    public string Aciklama = "";
    public DateTime TarihBas = DateTime.Today, TarihSon = DateTime.Today;
    public string OzelKod1 = "", OzelKod2 = "", Doviz = "TL";
    public decimal Masraf;
    public List<BankaEkstreDetay> Detaylar = [];
}
