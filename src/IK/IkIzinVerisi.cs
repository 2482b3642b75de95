/*
 * Plain data types for HR leave management: leave types, leave requests with an approval status,
 * entitlement accrual records and per-person balance summaries. IkIzinDurum turns integer status
 * codes into display text and tells whether a request is still waiting for approval, and IkIzin
 * shows its status text through it. IkIzinBakiye computes remaining days from entitlement and used
 * days, and keeps pending days in a separate field.
 */
using System;
using Microsoft.Data.SqlClient;

namespace ElmeMex.Masaustu.IK
{
    /// <summary>
    /// İzin türü kayıtları. <see cref="YillikIzin"/> bayrağı türün yıllık izin olup olmadığını belirtir.
    /// </summary>
    public sealed class IkIzinTuru : IkMerkezliKayit
    {
        public string Kodu = "";
        public string Adi = "";
        public string SgkEksikGunKodu = "";
        public bool YillikIzin;
        /// <summary>
        /// New leave types count as paid unless this is set to false.
        /// </summary>
        public bool Ucretli = true;
        public bool BelgeZorunlu;
        public bool HaftaTatiliSayilir;
        public bool Saatlik;
        public decimal VarsayilanGun;
        public string Aciklama = "";
        public int Renk;
        public int Sira;

        /// <summary>
        /// Converting a leave type to text gives only its name, so that is what appears wherever
        /// the object is shown as a string.
        /// </summary>
        public override string ToString() => Adi;
    }

    public static class IkIzinDurum
    {
        public const int YoneticiBekliyor = 1;
        public const int IkBekliyor = 2;
        public const int Onaylandi = 3;
        public const int Reddedildi = 8;
        public const int Iptal = 9;

        /// <summary>
        /// Any code not listed falls through to the raw number, so a status of 5 displays as "5".
        /// </summary>
        public static string Ad(int d) => d switch
        {
            YoneticiBekliyor => "Yönetici Onayı Bekliyor",
            IkBekliyor => "İK Onayı Bekliyor",
            Onaylandi => "Onaylandı",
            Reddedildi => "Reddedildi",
            Iptal => "İptal",
            _ => d.ToString(),
        };

        /// <summary>
        /// Only the two waiting codes count as pending; approved, rejected, cancelled and unknown
        /// codes all return false.
        /// </summary>
        public static bool Bekliyor(int d) => d == YoneticiBekliyor || d == IkBekliyor;
    }

    public sealed class IkIzin
    {
        public int Id;
        public int PersonelId;
        public int IzinTuruId;
        public int VekilPersonelId;
        /// <summary>
        /// Start and end both default to today, so a new request begins as a one-day range.
        /// </summary>
        public DateTime Baslangic = DateTime.Today;
        public DateTime Bitis = DateTime.Today;
        public DateTime? IsBasi;
        public decimal Gun;
        public decimal Saat;
        public bool YillikIzin;
        public bool Ucretli;
        public bool Saatlik;
        public string IzinAdresi = "";
        public string Telefon = "";
        public string Aciklama = "";
        /// <summary>
        /// A new request starts at the manager approval stage.
        /// </summary>
        public int Durum = IkIzinDurum.YoneticiBekliyor;
        public DateTime? YoneticiOnayTarihi;
        public DateTime? IkOnayTarihi;
        public DateTime? RetTarihi;
        public string RetNedeni = "";

        /// <summary>Ekranda gösterilen durum metni.</summary>
        public string DurumAdi => IkIzinDurum.Ad(Durum);

        // Ekranda gösterilen yardımcı alanlar.
        public string PersonelAdi = "", SicilNo = "", DepartmanAdi = "", IsyeriAdi = "";
        public string IzinTuruAdi = "", VekilAdi = "";
        public string YoneticiOnaylayan = "", IkOnaylayan = "", Reddeden = "";
        public string Giren = "";
    }

    public sealed class IkIzinHakedis
    {
        public int Id;
        public int PersonelId;
        public int HakYili;
        public int Tip;            // 1=kıdem, 2=açılış devri, 3=düzeltme
        public DateTime HakTarihi;
        public decimal Gun;
        public string Aciklama = "";

        /// <summary>
        /// Unlisted types show their raw number, just as status codes do.
        /// </summary>
        public string TipAdi => Tip switch
        {
            1 => "Kıdem Hakedişi",
            2 => "Açılış Devri",
            3 => "Düzeltme",
            _ => Tip.ToString(),
        };
    }

    public sealed class IkIzinBakiye
    {
        public int PersonelId;
        public string SicilNo = "", PersonelAdi = "", DepartmanAdi = "", IsyeriAdi = "";
        public DateTime? KidemBaslangic;
        public int KidemYil;
        public DateTime? SonrakiHak;
        public int SonrakiHakGun;
        public decimal Hak;
        public decimal Kullanilan;
        public decimal Bekleyen;
        /// <summary>
        /// Pending days are not subtracted, so Hak 14, Kullanilan 5 and Bekleyen 3 give Kalan 9.
        /// The result goes negative when used days exceed the entitlement.
        /// </summary>
        public decimal Kalan => Hak - Kullanilan;
    }
}
