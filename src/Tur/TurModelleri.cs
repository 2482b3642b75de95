/*
 * Field-only classes that carry rows of T_ARAC, T_BOLGE, T_BELDE and T_ACENTAFIYAT to the tour
 * definition screens. Their string fields start as empty strings, so a new object holds no null
 * text.
 */
namespace ElmeMex.Masaustu.Tur;

// =====================================================================
// ARAÇ — T_ARAC
// =====================================================================
/// <summary>
/// Tur Otomasyonu — tanım ekranlarında kullanılan veri tipleri.
/// </summary>
public sealed class TurArac
{
    /// <summary>
    /// Id holds ARACID. The name fields next to ProgramId, BolgeId and SoforId are filled from
    /// joins when listing, and AracKaydet does not save them back.
    /// </summary>
    public int Id;
    public string Plaka = "";
    public string Marka = "";
    public string ModelYili = "";
    public int Kapasite;
    /// <summary>
    /// DoluKisi is filled when listing; AracKaydet takes no value for it.
    /// </summary>
    public int DoluKisi;
    public int ProgramId; public string ProgramAdi = "";
    public int BolgeId; public string BolgeAdi = "";
    public int SoforId; public string SoforAdi = "";
    public string AracSahibi = "";
    public string AracSahibiTel = "";
    public bool Aktif;
    public string AracNot = "";
}

// =====================================================================
// BÖLGE — T_BOLGE
// =====================================================================
public sealed class TurBolge
{
    public int Id;
    public string Bolge = "";
    public decimal Ucret;
    public string UcretDvz = "";
}

// =====================================================================
// BELDE — T_BELDE
// =====================================================================
public sealed class TurBelde
{
    public int Id;
    public string BeldeAdi = "";
    public decimal AracFiyati;
    public decimal KisiFiyati;
    public string Dvz = "";
    public int BolgeId; public string BolgeAdi = "";
    public int Uzaklik;
    public int BeldeSiraNo;
}

// =====================================================================
// ACENTE FİYAT — T_ACENTAFIYAT
// =====================================================================
public sealed class TurAcenteFiyat
{
    public int Id;
    public int AcentaId;
    public int ProgramId; public string ProgramAdi = "";
    /// <summary>
    /// Both dates are nullable, so either one may be absent.
    /// </summary>
    public DateTime? Baslangic, Bitis;
    public decimal KisiFiyat, DblFiyat, CckFiyat, EkFiyat;
    public string Doviz = "";
}
