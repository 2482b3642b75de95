using System.Drawing;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
namespace ElmeMex.Masaustu.IK;

// Proje modeli: puantajın takip edildiği iş/proje.
public sealed class IkProje
{
    public int Id; public string Kodu="", Adi="", Adres="", Sorumlu="", Aciklama=""; public int PersonelSayisi;
    public DateTime? Baslangic, Bitis; public override string ToString() => Kodu.Length>0?Kodu+" - "+Adi:Adi;
}

// Hakediş kodu: puantaj/hakediş kalemi (renk, sıra, gün ve ücret katsayısı).
public sealed class IkHakedisKod
{
    public int Id, Renk, Sira;
    public string Kodu="", Adi="";
    /// <summary>
    /// Defaults of 1 count the code as one full day at the full wage.
    /// </summary>
    public decimal Gun = 1, Ucret = 1;
    /// <summary>
    /// A colour value of 0 means no colour was chosen and the default blue is shown.
    /// </summary>
    public Color RenkC => Renk != 0 ? Color.FromArgb(Renk) : Color.FromArgb(37, 99, 235);
}

// Matris hücresi — personelin günlük puantaj kodu, projesi ve FM saati.
// Anahtar: (PersonelId, gün) → IkHakedisVeri.Gun.
public sealed record IkHakedisHucre(string Kod, int ProjeId, decimal FmSaat);

// Personel × ay hakediş özet değerleri.
public sealed class IkHakedisAyDeger { public decimal? Yevmiye, SaatUcreti, FmKatsayi; public decimal EkPrim, GayriResmi; public string Aciklama=""; }

// Personel × ay ödeme detayı (tür/tarih/tutar).
public sealed class IkHakedisOdeme { public int Id, PersonelId, Yil, Ay, Tur = 2; public decimal Tutar; public DateTime Tarih = DateTime.Today; public string Aciklama=""; public string TurAdi => IkHakedisServis.OdemeTurAdi(Tur); }

// Tek satır (personel × ay).
public sealed class IkHakedisSatir
{
    public decimal Gun, ProjeGun, UcretliGun, Yevmiye, GunTutari;
    public decimal FmSaat, SaatUcreti, FmKatsayi, FmTutari;
    public decimal EkPrim, GayriResmi;
    public decimal Banka, Elden, Avans;             // fiili ödenen tutarlar
    /// <summary>
    /// For example, 20000 day pay plus 1500 FM plus 500 bonus gives 22000; if 15000 has been paid,
    /// Kalan is 7000.
    /// </summary>
    public decimal Toplam => GunTutari + FmTutari + EkPrim + GayriResmi;
    public decimal Odenen => Banka + Elden + Avans;
    public decimal Kalan => Toplam - Odenen;
}

// Açık hakediş döneminin (ay + opsiyonel tek proje) ham verisi.
public sealed class IkHakedisVeri
{
    public int Yil, Ay, ProjeId;
    public DateTime AyBas => new DateTime(Yil, Ay, 1);
    /// <summary>
    /// Last day of the month, for example 29 February in 2024.
    /// </summary>
    public DateTime AySon => AyBas.AddMonths(1).AddDays(-1);
    public List<IkPersonel> Personel = new();
    public Dictionary<int, int> PersonelProje = new();             // PersonelId → ProjeId
    /// <summary>
    /// Day keys are expected to hold dates only, without a time part, so that lookups match.
    /// </summary>
    public Dictionary<(int, DateTime), IkHakedisHucre> Gun = new();
    public Dictionary<int, IkHakedisAyDeger> AyDeger = new();
    public List<IkHakedisOdeme> Odemeler = new();                  // fiili ödeme detayı
}
