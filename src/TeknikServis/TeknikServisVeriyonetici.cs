/*
 * Data holders for the technical service module: service statuses, staff, parts, service forms,
 * periodic contracts, their periods and the rows SozlesmeFaturaServis turns into invoices. String
 * fields start as empty strings rather than null, which the invoicing code relies on when it reads
 * Length. Only ServisParca, SozlesmeDonem and SozlesmeFaturaSatir compute values; the rest only
 * hold fields and defaults.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.TeknikServis
{
    public sealed class ServisDurum
    {
        public int Id; public bool SmsGider; public bool MailGider; public int Sira;
        public string Adi = ""; public string RenkKodu = ""; public string Sablon = "";
        /// <summary>
        /// The object converts to text as its name.
        /// </summary>
        public override string ToString() => Adi;
    }
    public sealed class ServisGorevli
    {
        public int Id; public DateTime? IseGiris; public DateTime? IstenAyrilis; public decimal Maas; public decimal PrimOran;
        public string AdSoyad = ""; public string Gorevi = ""; public string Telefon = ""; public string Telefon2 = ""; public string Adresi = ""; public string Aciklama = "";
        public override string ToString() => AdSoyad;
    }
    public sealed class ServisParca
    {
        public int Id; public int StokId; public decimal Miktar = 1; public decimal BFiyat; public decimal Kdv; public decimal IndYuzde; public decimal IndTutar; public bool KdvDahil = true;
        public string Barkod = ""; public string Adi = ""; public string Aciklama = ""; public string Birim = "";
        /// <summary>
        /// Quantity times unit price, rounded to two decimals with halves away from zero.
        /// </summary>
        public decimal Brut => Math.Round(Miktar * BFiyat, 2, MidpointRounding.AwayFromZero);
        /// <summary>
        /// Applies the percentage discount before rounding: 3 × 10.005 with 10% off is 27.0135,
        /// giving 27.01; IndTutar plays no part here.
        /// </summary>
        public decimal Toplam => Math.Round(Miktar * BFiyat * (100 - IndYuzde) / 100, 2, MidpointRounding.AwayFromZero);
        /// <summary>
        /// When prices already include VAT, Toplam is returned as is; otherwise VAT is added, e.g.
        /// 100 at 20 becomes 120.00.
        /// </summary>
        public decimal KdvliTutar => KdvDahil ? Toplam : Math.Round(Toplam * (100 + Kdv) / 100, 2, MidpointRounding.AwayFromZero);
    }
    public sealed class ServisFormKayit
    {
        public int Id;
        public string FormNo = "";
        /// <summary>
        /// Date and time of day are taken when the object is constructed.
        /// </summary>
        public DateTime Tarih = DateTime.Today;
        public TimeSpan Saat = DateTime.Now.TimeOfDay;
        public DateTime? PlanTarih; public DateTime? BitisTarih; public TimeSpan? PlanSaat; public TimeSpan? BitisSaat;
        public string DurumAdi = ""; public string RenkKodu = "";
        public int DurumId; public int CariId; public string CariKodu = ""; public string Unvani = ""; public string Adres = ""; public string Vd = ""; public string VdNo = ""; public string Yetkili = ""; public string CepTel = ""; public string Email = "";
        public string Marka = ""; public string Model = ""; public string PlakaNo = ""; public string Renk = ""; public string SeriNo = ""; public string SasiNo = ""; public string MotorNo = ""; public int? Km;
        public string EkBilgi = ""; public string MusteriTalebi = ""; public string TespitEdilenAriza = ""; public string YapilanIslemler = "";
        public int GorevliId; public string TeslimEden = ""; public string TeslimAlan = ""; public string GorevliAdi = "";
        public decimal Toplam; public decimal Indirim; public decimal NetToplam; public int FatId; public string FaturaNo = ""; public bool Onayli;
        public string Ekleyen = "";
        /// <summary>
        /// Starts empty so parts can be added without a null check.
        /// </summary>
        public List<ServisParca> Parcalar = new List<ServisParca>();
    }
    /// <summary>
    /// Dönemsel sözleşme.
    /// </summary>
    public sealed class Sozlesme
    {
        public int Id;
        public int HesapId;
        public string HesapKodu = "", HesapAdi = "";
        public DateTime BaslangicTarihi, BitisTarihi, IlkFaturaTarihi;
        public int Ay;
        public decimal AylikTutar, ToplamTutar;
        public bool KdvDahil;
        public decimal YazilimBedeli, DonanimBedeli, DigerBedel;
        public int YazilimHesapId; public int DonanimHesapId; public int DigerHesapId;
        public int YazilimStokId; public int DonanimStokId; public int DigerStokId;
        public int FisTurId;
        public string Aciklama = "";
        public int DonemSayisi;
        public int KesilenSayisi;
        public Sozlesme()
        {
            // The default term ends the day before the same date next year, spanning 12 months.
            BaslangicTarihi = DateTime.Today; BitisTarihi = DateTime.Today.AddYears(1).AddDays(-1); IlkFaturaTarihi = DateTime.Today;
            // FisTurId 62 is treated as a service invoice by the invoicing code, which uses stock
            // items only for 52.
            Ay = 12; KdvDahil = true; FisTurId = 62;
        }
    }
    public sealed class SozlesmeDonem
    {
        public int Id; public DateTime FTarih; public int Yil; public int Ay;
        public decimal YazilimBedeli, DonanimBedeli, DigerBedeli;
        /// <summary>
        /// Plain sum of the three amounts with no rounding.
        /// </summary>
        public decimal Toplam => YazilimBedeli + DonanimBedeli + DigerBedeli;
        public bool Kesildi; public int FatId; public string Aciklama = "";
    }
    public sealed class SozlesmeFaturaSatir
    {
        public int DetayId, SozlesmeId, HesapId, FisTurId;
        public string HesapKodu = "", Unvani = "", Vd = "", VdNo = "", Adres1 = "", Adres2 = "", Sehir = "", Email = "";
        public DateTime FTarih;
        public decimal YazilimBedeli, DonanimBedeli, DigerBedeli;
        /// <summary>
        /// Hazirla uses this sum to skip rows whose total is zero or less.
        /// </summary>
        public decimal Toplam => YazilimBedeli + DonanimBedeli + DigerBedeli;
        public int YazilimHesapId, DonanimHesapId, DigerHesapId, YazilimStokId, DonanimStokId, DigerStokId;
        /// <summary>
        /// FatId above zero means the row is invoiced; Hazirla skips such rows and Iptal takes only
        /// those.
        /// </summary>
        public bool KdvDahil, Kesildi; public int FatId; public string FtAciklama = "", FaturaNo = "";
    }
}
