/*
 * Defines the in-memory shape of a field subscription: a SahaAbone owns a list of SahaAboneSlot
 * weekly slots and builds its summary texts from them. The stored day and minute values become
 * labels only when they are read.
 */
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.HaliSaha;

public sealed class SahaAboneSlot
{
    public int Id;
    public int SahaId;
    public int HaftaninGunu;   // 0=Pzt..6=Paz
    public int BasDakika;
    public int SureDakika;
    public decimal SeansUcreti;
    public string SahaAdi = "";

    private static readonly string[] GunAdlari = ["Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi", "Pazar"];
    /// <summary>
    /// Clamp maps any out-of-range day to the nearest end, so a value of 9 reads as Pazar instead
    /// of throwing.
    /// </summary>
    public string GunAdi => GunAdlari[Math.Clamp(HaftaninGunu, 0, 6)];
    /// <summary>
    /// The end hour wraps with % 24 but the start does not: BasDakika 1380 with SureDakika 90 gives
    /// 23:00-00:30.
    /// </summary>
    public string SaatAraligi => $"{BasDakika / 60:00}:{BasDakika % 60:00}-{(BasDakika + SureDakika) / 60 % 24:00}:{(BasDakika + SureDakika) % 60:00}";
}

public sealed class SahaAbone
{
    public int Id;
    public int CariId;
    public string CariUnvan = "";
    public DateTime BasTarih;
    public DateTime BitTarih;
    public int OdemeTipi;        // 0 Peşin, 1 Maç Başına, 2 Ön Ödemeli
    public decimal ToplamTutar;
    public decimal OnOdemeBakiye;
    public int Sil;

    public string Aciklama = "";
    public List<SahaAboneSlot> Slotlar = [];

    public string OdemeTipiAdi => OdemeTipi switch { 0 => "Peşin", 2 => "Ön Ödemeli", _ => "Maç Başına" };
    public string DurumAdi => Sil switch { -1 => "Sonlandırıldı", 0 => "Aktif", _ => "Silinen" };
    public string SahaOzet => string.Join(", ", Slotlar.Select(s => s.SahaAdi).Distinct());
    public string SeansOzet => string.Join(" · ", Slotlar.Select(s => $"{s.GunAdi[..3]} {s.SaatAraligi}"));
}
