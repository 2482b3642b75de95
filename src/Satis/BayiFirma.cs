/*
 * Plain data holders for the dealer screen that BayiServis fills from stored-procedure rows:
 * managed firms, their payments, picker entries and a firm's full card including its connection
 * fields.
 */
namespace ElmeMex.Masaustu.Satis;

// ---- Bayi ekranı ----
public sealed class BayiFirma
{
    public int FirmaId;
    public string Kodu = "", Unvan = "", Yetkili = "", Gsm = "", Email = "", Il = "";
    public bool Bulut, Aktif, AltBayi, Sablon;
    public DateTime? UyelikTarihi, UyelikBitis;
    public bool DemoModu;
    public DateTime? DemoBitis;
    public string UyariMesaji = "", BayiAdi = "";
    public int BayiId;
    public DateTime? SonOdeme;
    public decimal ToplamOdeme;
    /// <summary>
    /// Whole days from today to the membership end date, e.g. an end date of tomorrow gives 1 and
    /// yesterday gives -1; with no end date the result is int.MaxValue.
    /// </summary>
    public int GunKalan => UyelikBitis.HasValue ? (int)Math.Floor((UyelikBitis.Value.Date - DateTime.Today).TotalDays) : int.MaxValue;
}
public sealed class FirmaOdeme
{
    public int OdemeId, FirmaId;
    public string FirmaKodu = "", Unvan = "";
    public DateTime OdemeTarihi;
    public DateTime? Donem1, Donem2;
    public decimal Tutar;
    public string OdemeSekli = "", AlanAdi = "", Aciklama = "", TahsilEden = "";
}
public sealed record BayiSecim(int FirmaId, string Kodu, string Unvan)
{
    /// <summary>
    /// Joins the code and title with a spaced dash, e.g. 'K01 — Ünvan'.
    /// </summary>
    public override string ToString() => Kodu + " — " + Unvan;
}
public sealed class FirmaKartBilgi
{
    // Bağlantı alanları + cari kart + adres
    public bool Bulut;
    public string Unvan = "", Yetkili = "", CepTel = "", IsTel = "", Email = "", Web = "";
    public string Vd = "", VdNo = "", Adres1 = "", Adres2 = "", Il = "", Ilce = "";
    public string YerelSql = "", YerelDb = "", YerelUser = "", YerelPass = "", UzakSql = "";
}
