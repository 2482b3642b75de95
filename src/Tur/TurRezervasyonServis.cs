/*
 * Defines the shapes of tour reservation data: a mutable reservation with ready defaults for a new
 * entry, and two immutable records for a price result and for a hotel's pickup details.
 */
using System;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Tur
{
    public sealed class TurRezervasyon
    {
        public int Id;
        /// <summary>
        /// These defaults are evaluated when an instance is created: the sale date is today and the
        /// tour date is the next day.
        /// </summary>
        public DateTime SatisTarihi = DateTime.Today;
        public DateTime Tarih = DateTime.Today.AddDays(1);
        public string Eno = "";
        public TimeSpan? Saat;
        public string ZamanTipi = "SABAH";
        public int AcentaId;
        public string AcentaUnvani = "";
        public int OtelId;
        public string OtelAdi = "";
        public int ProgramId;
        public string ProgramAdi = "";
        public int BolgeId;
        public string BolgeAdi = "";
        public int BeldeId;
        public string BeldeAdi = "";
        public string OdaNo = "";
        public string MisafirAdi = "";
        public string MisafirNotu = "";
        public decimal Kisi, FreeKisi, Cck, FreeCck, EkFiyat;
        public decimal ToplamKisi, ToplamUcret;
        public string GenelNot = "";
        public string OdemeNotu = "";
        public string Telefon = "";
        public string Rehber = "";
        /// <summary>
        /// The rate starts at 1 in TL, and TahsilatKur and TahsilatDoviz start the same way.
        /// </summary>
        public decimal DovizKuru = 1m;
        public string DovizKodu = "TL";
        public decimal TlTutar;
        public decimal Kapora;
        public decimal NakitAlinan;
        public decimal KkAlinan;
        public decimal AcikHesap;
        public decimal TahsilatKur = 1m;
        public string TahsilatDoviz = "TL";
        public int TSoforId;
        public string TSoforAdi = "";
        public int GSoforId;
        public string GSoforAdi = "";
        public int TekneId;
        public int BeldeSira;
        public int OtelSira;
        public string RezDurumu = "YENİ";
        public int MuhFisId;
        public Guid? RezUuid;
        public int FatId;
        public bool FtKesildi;
        public double OtelKm;
        public decimal SatisTutari;
        public decimal Tahsilat;
        public int AracPlakaId;
        public string AracPlaka = "";
        public int ProgramOtelSiraId;
        public string Uyruk = "";
        /// <summary>
        /// Computed on each read and never stored. SatisTutari 1000 with Tahsilat 400 gives 600,
        /// and overpayment gives a negative value.
        /// </summary>
        public decimal KalanTutar => SatisTutari - Tahsilat;
    }

    /// <summary>
    /// As a positional record it compares by value, so two results with equal fields are equal.
    /// </summary>
    public sealed record TurFiyatSonucu(decimal KisiFiyat, decimal CckFiyat, decimal ToplamFiyat, string Doviz, bool TarifeBulundu);

    /// <summary>
    /// Each of the three times of day is optional, and null means no time is set for that part of
    /// the day.
    /// </summary>
    public sealed record TurOtelBilgi(int BolgeId, int BeldeId, int SiraNo, double UzaklikKm,
        TimeSpan? SabahSaat, TimeSpan? OglenSaat, TimeSpan? AksamSaat);
}
