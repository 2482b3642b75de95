/*
 * Builds rent-a-car report figures for the session firm over a date range: a summary of counts and
 * totals, daily occupancy, daily income, per-plate profit, overdue rentals and rentals due back
 * soon. Income and expense amounts are read from RENTCAR_ARACISLEM through SQL. Rental counts are
 * computed in memory from lists supplied by RentCarKiralamaServis and RentCarAracServis. Ozet
 * combines the other methods. Its overdue and upcoming counts are measured from the current time,
 * not from the given range.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.RentCar
{
    /// <summary>Rent a Car rapor DTO'su: tüm KPI'ları tek nesnede toplar.</summary>
    public sealed class RentCarRaporOzet
    {
        /// <summary>
        /// ToplamKiralama excludes cancelled rentals. The other three rental counts each cover one
        /// state.
        /// </summary>
        public int ToplamKiralama;
        public int AktifKiralama;
        public int RezerveKiralama;
        public int TamamlananKiralama;
        public decimal ToplamGelir;
        public decimal ToplamGider;
        /// <summary>
        /// NetKar equals ToplamGelir minus ToplamGider.
        /// </summary>
        public decimal NetKar;
        public int ToplamArac;
        public int KiradakiArac;
        /// <summary>
        /// MusaitArac is never below zero.
        /// </summary>
        public int MusaitArac;
        public int GecikenSayisi;
        public int YaklasanSayisi;
    }

    /// <summary>
    /// Rent a Car raporlama servisi. Kullanılan tablolar: RENTCAR_KIRALAMA,
    /// RENTCAR_ARACISLEM, RENTCAR_ARAC — hepsi proje standardı firma filtresiyle.
    /// </summary>
    public static class RentCarRaporServis
    {
        private static int FirmaId => Oturum.Kullanici.FirmaId;

        /// <summary>Tarih aralığındaki tüm KPI'yi tek seferde getirir.</summary>
        public static RentCarRaporOzet Ozet(DateTime bas, DateTime bit)
        {
            var kir = RentCarKiralamaServis.Kiralamalar(bas, bit);
            var (gelir, gider) = GelirGiderToplam(bas, bit);
            // Only vehicles in the Aktif record state are counted.
            int toplamArac = RentCarAracServis.Araclar(KayitDurum.Aktif).Count;
            // Counts distinct vehicles that have at least one Aktif rental, taken from all rentals
            // and not limited by the date range.
            int kiradaki = RentCarKiralamaServis.TumKiralamalar()
                .Where(k => k.Durum == RentCarKiralamaDurum.Aktif).Select(k => k.AracId).Distinct().Count();
            return new RentCarRaporOzet
            {
                ToplamKiralama = kir.Count(k => k.Durum != RentCarKiralamaDurum.Iptal),
                AktifKiralama = kir.Count(k => k.Durum == RentCarKiralamaDurum.Aktif),
                RezerveKiralama = kir.Count(k => k.Durum == RentCarKiralamaDurum.Rezerve),
                TamamlananKiralama = kir.Count(k => k.Durum == RentCarKiralamaDurum.Tamamlandi),
                ToplamGelir = gelir,
                ToplamGider = gider,
                NetKar = gelir - gider,
                ToplamArac = toplamArac,
                KiradakiArac = kiradaki,
                MusaitArac = Math.Max(0, toplamArac - kiradaki),
                GecikenSayisi = GecikenKiralamalar().Count,
                YaklasanSayisi = YaklasanDonusler(3).Count,
            };
        }

        private static (decimal gelir, decimal gider) GelirGiderToplam(DateTime bas, DateTime bit)
        {
            // A row with GELIRMI=1 counts as income and one with 0 counts as expense; any other
            // value is left out of both sums. The upper bound is exclusive: for bas = 1 Mar and
            // bit = 31 Mar 14:00, TARIH must be at least 1 Mar 00:00 and earlier than 1 Apr 00:00.
            var dt = SpHelper.SorguTablo(@"SELECT ISNULL(SUM(CASE WHEN GELIRMI=1 THEN TUTAR ELSE 0 END),0) GELIR,
                     ISNULL(SUM(CASE WHEN GELIRMI=0 THEN TUTAR ELSE 0 END),0) GIDER
              FROM RENTCAR_ARACISLEM WITH (NOLOCK)
              WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 AND TARIH>=@BAS AND TARIH<@BIT",
                ("@F", FirmaId), ("@BAS", bas.Date), ("@BIT", bit.Date.AddDays(1)));
            if (dt.Rows.Count == 0) return (0, 0);
            return (dt.Rows[0].Ondalik("GELIR"), dt.Rows[0].Ondalik("GIDER"));
        }

        /// <summary>Gün bazında dolu araç sayısı. Kiralama aralığına giren tüm günleri tarar.</summary>
        public static List<(DateTime gun, decimal oran)> GunlukDoluluk(DateTime bas, DateTime bit)
        {
            var kir = RentCarKiralamaServis.Kiralamalar(bas, bit)
                .Where(k => k.Durum == RentCarKiralamaDurum.Aktif || k.Durum == RentCarKiralamaDurum.Tamamlandi)
                .ToList();
            var liste = new List<(DateTime, decimal)>();
            // Produces one entry per calendar day from bas to bit inclusive, and the value is a
            // count of rentals. A rental is counted on day g when it starts on or before g and its
            // actual return, or else its planned end, is later than g 00:00. For example, a rental
            // from 5 Mar 10:00 to 7 Mar 09:00 is counted on 5, 6 and 7 Mar.
            for (var g = bas.Date; g <= bit.Date; g = g.AddDays(1))
            {
                int dolu = kir.Count(k => k.BasTarihi.Date <= g && (k.GercekBitTarihi ?? k.BitTarihi) > g);
                liste.Add((g, dolu));
            }
            return liste;
        }

        /// <summary>Gün bazında gelir toplamı (tüm araç gelir kalemleri).</summary>
        public static List<(DateTime gun, decimal tutar)> GunlukGelir(DateTime bas, DateTime bit)
        {
            var liste = new List<(DateTime, decimal)>();
            var dt = SpHelper.SorguTablo(@"SELECT TARIH, SUM(TUTAR) TUTAR FROM RENTCAR_ARACISLEM WITH (NOLOCK)
              WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 AND GELIRMI=1 AND TARIH>=@BAS AND TARIH<@BIT
              GROUP BY TARIH ORDER BY TARIH",
                ("@F", FirmaId), ("@BAS", bas.Date), ("@BIT", bit.Date.AddDays(1)));
            // Days that have no income row keep a value of 0, so the result has one entry for
            // every day in the range.
            var tum = new Dictionary<DateTime, decimal>();
            foreach (DataRow r in dt.Rows)
                tum[((DateTime)r["TARIH"]).Date] = r.Ondalik("TUTAR");
            for (var g = bas.Date; g <= bit.Date; g = g.AddDays(1))
                liste.Add((g, tum.TryGetValue(g, out var v) ? v : 0));
            return liste;
        }

        /// <summary>Araç plakasına göre gelir/gider kırılımı (araç bazlı karlılık).</summary>
        public static List<(string plaka, decimal gelir, decimal gider, decimal net)> AracBazliKarlilik(DateTime bas, DateTime bit, int topN = 15)
        {
            var liste = new List<(string, decimal, decimal, decimal)>();
            // Movements whose vehicle is not found are grouped under a single placeholder plate.
            // The rows are sorted by net profit, highest first.
            var dt = SpHelper.SorguTablo(@"SELECT ISNULL(a.PLAKA,'(silinmiş)') PLAKA,
                     ISNULL(SUM(CASE WHEN i.GELIRMI=1 THEN i.TUTAR ELSE 0 END),0) GELIR,
                     ISNULL(SUM(CASE WHEN i.GELIRMI=0 THEN i.TUTAR ELSE 0 END),0) GIDER
              FROM RENTCAR_ARACISLEM i WITH (NOLOCK)
              LEFT JOIN RENTCAR_ARAC a WITH (NOLOCK) ON a.ARACID=i.ARACID AND a.FIRMAID=i.FIRMAID
              WHERE i.FIRMAID=@F AND ISNULL(i.SIL,0)=0 AND i.TARIH>=@BAS AND i.TARIH<@BIT
              GROUP BY a.PLAKA
              ORDER BY (SUM(CASE WHEN i.GELIRMI=1 THEN i.TUTAR ELSE 0 END) - SUM(CASE WHEN i.GELIRMI=0 THEN i.TUTAR ELSE 0 END)) DESC",
                ("@F", FirmaId), ("@BAS", bas.Date), ("@BIT", bit.Date.AddDays(1)));
            // The topN limit is applied here, after the query has returned every group.
            foreach (DataRow r in dt.Rows.Cast<DataRow>().Take(topN))
            {
                decimal gelir = r.Ondalik("GELIR"), gider = r.Ondalik("GIDER");
                liste.Add((r.Str("PLAKA"), gelir, gider, gelir - gider));
            }
            return liste;
        }

        /// <summary>Dönüş tarihi geçmiş ama hâlâ Aktif olan kiralamalar.</summary>
        public static List<RentCarKiralama> GecikenKiralamalar()
        {
            // Rentals are overdue when they are still Aktif and their planned end is earlier than
            // the current time. The oldest end comes first.
            var simdi = DateTime.Now;
            return RentCarKiralamaServis.TumKiralamalar()
                .Where(k => k.Durum == RentCarKiralamaDurum.Aktif && k.BitTarihi < simdi)
                .OrderBy(k => k.BitTarihi).ToList();
        }

        /// <summary>Önümüzdeki N gün içinde dönecek kiralamalar.</summary>
        public static List<RentCarKiralama> YaklasanDonusler(int gunSayisi = 3)
        {
            var simdi = DateTime.Now;
            // The window runs from now to now plus gunSayisi days, both ends included. Its lower
            // bound of "at or after now" keeps these rentals separate from the overdue ones.
            var ufuk = simdi.AddDays(gunSayisi);
            return RentCarKiralamaServis.TumKiralamalar()
                .Where(k => k.Durum == RentCarKiralamaDurum.Aktif && k.BitTarihi >= simdi && k.BitTarihi <= ufuk)
                .OrderBy(k => k.BitTarihi).ToList();
        }
    }
}
