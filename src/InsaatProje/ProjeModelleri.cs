/*
 * Defines the data records for a construction contract: a ProjeSozlesme holds ProjeBolum sections,
 * and each section holds ProjeDetay work rows that reference the ProjeBolumTanim and ProjeIsTanim
 * definitions by Id. Fields are public and mutable, with no validation. The only logic is in
 * computed properties that turn status codes into display names and derive realized and remaining
 * rates and amounts.
 */
namespace ElmeMex.Masaustu.InsaatProje;

/// <summary>İnşaat bölüm tanımı</summary>
public sealed class ProjeBolumTanim
{
    public int    Id;
    public string Adi  = "";
    public int    Sira;
    public override string ToString() => Adi;
}

/// <summary>İnşaat iş tanımı</summary>
public sealed class ProjeIsTanim
{
    public int    Id;
    public string Adi  = "";
    public int    Sira;
    public override string ToString() => Adi;
}

/// <summary>Bölüme bağlı iş satırı. Durum: 0 Başlamadı, 1 Devam Ediyor, 2 Bitti.
/// Yalnız Durum=2 olanların Oran'ı bölümün GerceklesenOran / GerceklesenTutar değerine katılır.</summary>
public sealed class ProjeDetay
{
    public int      Id;
    public int      BolumId;
    public int      IsTanimId;
    public string   IsTanimAdi = "";   // UI
    public DateTime? BaslamaTarihi;
    public int      Durum;
    /// <summary>
    /// Any status outside 0–2 yields an empty display name.
    /// </summary>
    public string   DurumAdi => Durum switch { 0 => "Başlamadı", 1 => "Devam Ediyor", 2 => "Bitti", _ => "" };
    public decimal  Oran;
    public decimal  Tutar;
    public int      Sira;
}

/// <summary>Sözleşmeye bağlı bölüm başlığı.</summary>
public sealed class ProjeBolum
{
    public int       Id;
    public int       SozlesmeId;
    public int       BolumTanimId;
    public string    BolumTanimAdi = "";   // UI
    public DateTime? BaslamaTarihi;
    public decimal   OdenecekOran;
    public decimal   OdenecekTutar;
    // Ödeme planı (bölüm başına, opsiyonel)
    public DateTime? OdemeTarihi;
    public decimal?  OdemeTutari;
    public int?      OdemeTuru;   // 0 Kasa, 1 Banka, 2 Çek
    public int?      HedefHesapId;
    public string    HedefHesapKodu = ""; public string HedefHesapAdi = ""; // UI
    public int?      MuhFisId;
    public int?      CekId;
    public int       Sira;
    // Detay oranlarından türetilen özetler
    public List<ProjeDetay> Detaylar = new();
    /// <summary>
    /// Nothing caps the sum at 100, so if finished rows total, say, 120, KalanOran becomes -20 and
    /// KalanTutar goes negative too.
    /// </summary>
    public decimal GerceklesenOran  => Detaylar.Where(d => d.Durum == 2).Sum(d => d.Oran);
    /// <summary>
    /// Example: OdenecekTutar 12500 and GerceklesenOran 35 give 12500 * 35 / 100 = 4375.00.
    /// Math.Round on decimal rounds midpoints to even by default.
    /// </summary>
    public decimal GerceklesenTutar => Math.Round(OdenecekTutar * GerceklesenOran / 100m, 2);
    public decimal KalanOran        => 100m - GerceklesenOran;
    /// <summary>
    /// Because this subtracts the already rounded GerceklesenTutar, realized plus remaining always
    /// adds up exactly to OdenecekTutar.
    /// </summary>
    public decimal KalanTutar       => OdenecekTutar - GerceklesenTutar;
    /// <summary>
    /// A null or unknown OdemeTuru yields an empty name.
    /// </summary>
    public string OdemeTuruAdi => OdemeTuru switch { 0 => "Kasa", 1 => "Banka", 2 => "Çek", _ => "" };
}

/// <summary>Sözleşme başlığı.</summary>
public sealed class ProjeSozlesme
{
    public int       Id;
    public int       IsiVerenHesapId;   // HESAPLAR.HESAPID
    public string    IsiVerenHesapKodu  = ""; // UI
    public string    IsiVerenHesapAdi   = "";
    public int       IsiUstlenenHesapId;   // HESAPLAR.HESAPID
    public string    IsiUstlenenHesapKodu = "";
    public string    IsiUstlenenHesapAdi  = "";
    public string    Doviz              = "TL";
    public decimal   AnlasmaTutari;
    public DateTime? TeslimTarihi;
    public decimal   KalanTutar;
    public string    SozlesmeNo         = "";
    public string    Notlar             = "";
    /// <summary>
    /// This is a stored value, not a sum over Bolumler, so it only changes when set from outside.
    /// </summary>
    public decimal   GerceklesenTutar;  // gerçekleşme yüzdesi bu tutardan türer
    /// <summary>
    /// Example: 25000 realized on a 200000 agreement gives 12.5. An agreement amount of zero or
    /// below returns 0 instead of dividing.
    /// </summary>
    public decimal   GerceklesenYuzde =>
        AnlasmaTutari > 0 ? Math.Round(GerceklesenTutar / AnlasmaTutari * 100m, 2) : 0m;
    public List<ProjeBolum> Bolumler = new();
}
