namespace ElmeMex.Masaustu.IK;

/// <summary>
/// Puantaj başlık — bir yıl+ay+işyerinin kapanış durumu.
/// </summary>
public sealed class IkPuantajBaslik
{
    public int       Id;
    public int       Yil, Ay, IsyeriId;
    public int       Durum;                 // 0 açık · 1 kilitli
    public DateTime? KilitTarihi;
    public string    Kilitleyen = "";
    public bool      Kilitli => Durum == 1;
}

/// <summary>
/// Puantaj kod tanımı.
/// </summary>
public sealed record IkPuantajKod(
    string  Kod,
    string  Kisa,
    string  Ad,
    int     Tur,
    int     MesaiId,
    System.Drawing.Color Renk,
    bool    Eksik,
    string  EksikKodu);

/// <summary>Bir hücrede basılı olan kod + not (elle mi basılmış).</summary>
public sealed record IkPuantajHucre(string Kod, string EksikKodu, bool Elle);

/// <summary>Tek ay için tüm personelin puantaj verisi — grid çizmek için.</summary>
public sealed class IkPuantajVeri
{
    public int  Yil, Ay, IsyeriId;
    public IkPuantajBaslik? Baslik;
    /// <summary>
    /// Throws when Ay is outside 1–12 or Yil is outside the DateTime range.
    /// </summary>
    public DateTime AyBas => new DateTime(Yil, Ay, 1);
    /// <summary>
    /// One day before the next month's first, so 28 to 31 days and leap years come out right, with
    /// the time at midnight.
    /// </summary>
    public DateTime AySon => AyBas.AddMonths(1).AddDays(-1);
    /// <summary>
    /// With no header loaded, the month reads as open.
    /// </summary>
    public bool     Kilitli => Baslik?.Kilitli ?? false;

    public List<IkPersonel> Personel = new();
    /// <summary>(PersonelId, Tarih) → hücre.</summary>
    public Dictionary<(int, DateTime), IkPuantajHucre> Gun = new();
    /// <summary>(PersonelId, KalemId) → değer + manuel mi.</summary>
    public Dictionary<(int, int), (decimal Deger, bool Manuel)> Deger = new();
}

/// <summary>Puantajdan tahakkuk ekranına giden özet — kod başına gün sayısı.</summary>
public sealed record IkPuantajOzet(
    Dictionary<string, decimal> Gunler,   // kod → gün
    decimal                     EksikGun,
    string                      EksikGunKodu,
    decimal                     SgkGun);
