/*
 * Reads and records cash handovers for one firm and branch. Ozet and Toplam sum net totals plus
 * over/short amounts through the table function chosen by Fonksiyon. TeslimListe reads KASATESLIM
 * rows. TeslimEkle inserts a row and TeslimSil flags one as deleted, and both write a log entry.
 * When the connection, firm or branch argument is null, each method uses the current session's
 * value, so a caller can pass explicit values to work on another branch.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis
{
    // Kasa teslim özeti, listesi, ekleme ve silme.
    public static class KasaServis
    {
        // Yazarkasa bağlı değilse ya da kullanıcı tam yetkiliyse normal özet fonksiyonu,
        // aksi hâlde resmi özet fonksiyonu kullanılır.
        private static string Fonksiyon()
            => !ParamServis.Bool("Yazarkasa Bağlı", false) || Oturum.Yetki.TamYetki
                ? "dbo.FNCQ_KASATESLIM_OZET" : "dbo.FNCQ_KASATESLIM_OZET_RESMI";

        /// <summary>
        /// When kasiyerBazli is true, returns one row per YETKILI; otherwise it returns a single
        /// 'TOPLAM' row. Each amount is SUM(NETTOPLAM)+SUM(KASAACIKFAZLA); for example, net totals
        /// 100 and 50 with over/short -5 and 0 give 145.
        /// </summary>
        public static List<KasaOzetSatir> Ozet(bool kasiyerBazli, DateTime an, string dize = null,
                                               int? firmaId = null, int? subeId = null)
        {
            var k = Oturum.Kullanici;
            var d = dize ?? Oturum.Dize;
            var f = firmaId ?? k.FirmaId;
            var sb = subeId ?? k.SubeId;
            // The function name is concatenated rather than bound because SQL Server cannot
            // parameterize an object name. Only the two fixed names from Fonksiyon reach the text.
            // The ungrouped form always yields exactly one row, which holds 0 when nothing
            // matches.
            string sql = kasiyerBazli
                ? @"SELECT ISNULL(YETKILI,'') AS YETKILI, SUM(NETTOPLAM)+SUM(KASAACIKFAZLA) AS TUTAR
                 FROM " + Fonksiyon() + @"(@FIRMAID, @SUBEID, @AN)
                 GROUP BY YETKILI ORDER BY YETKILI"
                : @"SELECT 'TOPLAM' AS YETKILI, ISNULL(SUM(NETTOPLAM)+SUM(KASAACIKFAZLA),0) AS TUTAR
                 FROM " + Fonksiyon() + @"(@FIRMAID, @SUBEID, @AN)";
            var dt = SpHelper.SorguTablo(d, sql, ("@FIRMAID", f), ("@SUBEID", sb), ("@AN", an));
            var list = new List<KasaOzetSatir>();
            foreach (DataRow r in dt.Rows)
                list.Add(new KasaOzetSatir(DrUzanti.Str(r, "YETKILI", "").Trim(), DrUzanti.Ondalik(r, "TUTAR")));
            return list;
        }

        /// <summary>
        /// Returns the same figure as the ungrouped Ozet, as a scalar. ISNULL turns an empty result
        /// into 0, and a null from Skaler also maps to 0m.
        /// </summary>
        public static decimal Toplam(DateTime an, string dize = null, int? firmaId = null, int? subeId = null)
        {
            var k = Oturum.Kullanici;
            var d = dize ?? Oturum.Dize;
            var f = firmaId ?? k.FirmaId;
            var sb = subeId ?? k.SubeId;
            object s = SpHelper.Skaler(d,
                "SELECT ISNULL(SUM(NETTOPLAM)+SUM(KASAACIKFAZLA),0) FROM " + Fonksiyon() + "(@FIRMAID, @SUBEID, @AN)",
                ("@FIRMAID", f), ("@SUBEID", sb), ("@AN", an));
            return s != null ? Convert.ToDecimal(s) : 0m;
        }

        /// <summary>
        /// Lists rows that are not deleted and whose TARIH lies between the dates of t1 and t2,
        /// with both ends inclusive. TeslimEkle stores TARIH without a time, so passing the same
        /// day twice returns that day's rows. Rows flagged by TeslimSil are dropped by the SIL
        /// filter.
        /// </summary>
        public static List<KasaTeslimSatir> TeslimListe(DateTime t1, DateTime t2, string dize = null,
                                                       int? firmaId = null, int? subeId = null)
        {
            var k = Oturum.Kullanici;
            var d = dize ?? Oturum.Dize;
            var f = firmaId ?? k.FirmaId;
            var sb = subeId ?? k.SubeId;
            var dt = SpHelper.SorguTablo(d,
                @"SELECT KASATESLIMID, TARIH, AKTIFZAMAN, ISNULL(TLTUTAR,0) AS TLTUTAR,
                     ISNULL(KASAACIKFAZLA,0) AS KASAACIKFAZLA, ISNULL(KALAN,0) AS KALAN,
                     ISNULL(YETKILI,'') AS YETKILI
              FROM KASATESLIM WITH (NOLOCK)
              WHERE FIRMAID=@FIRMAID AND SUBEID=@SUBEID AND ISNULL(SIL,0)=0
                AND TARIH BETWEEN @T1 AND @T2
              ORDER BY AKTIFZAMAN",
                ("@FIRMAID", f), ("@SUBEID", sb), ("@T1", t1.Date), ("@T2", t2.Date));
            var satirlar = new List<KasaTeslimSatir>();
            // A null TARIH becomes DateTime.MinValue, while a null AKTIFZAMAN stays null.
            foreach (DataRow r in dt.Rows)
                satirlar.Add(new KasaTeslimSatir
                {
                    Id = DrUzanti.Tam(r, "KASATESLIMID"),
                    Tarih = r["TARIH"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(r["TARIH"]),
                    AktifZaman = r["AKTIFZAMAN"] != DBNull.Value ? Convert.ToDateTime(r["AKTIFZAMAN"]) : (DateTime?)null,
                    TlTutar = DrUzanti.Ondalik(r, "TLTUTAR"),
                    AcikFazla = DrUzanti.Ondalik(r, "KASAACIKFAZLA"),
                    Kalan = DrUzanti.Ondalik(r, "KALAN"),
                    Yetkili = DrUzanti.Str(r, "YETKILI", "").Trim()
                });
            return satirlar;
        }

        /// <summary>
        /// Stores tlTutar in both TUTAR and TLTUTAR, with KUR 1 and DOVIZ 'TL'. TARIH gets the date
        /// part of an, and AKTIFZAMAN gets the full moment. SCOPE_IDENTITY in the same batch yields
        /// the new KASATESLIMID, which is then logged and returned.
        /// </summary>
        public static int TeslimEkle(string yetkili, decimal tlTutar, decimal acikFazla, decimal? kalan, DateTime an,
                                     string dize = null, int? firmaId = null, int? subeId = null)
        {
            var k = Oturum.Kullanici;
            var d = dize ?? Oturum.Dize;
            var f = firmaId ?? k.FirmaId;
            var sb = subeId ?? k.SubeId;
            object id = SpHelper.Skaler(d,
                @"INSERT INTO KASATESLIM
                (FIRMAID, SUBEID, TARIH, AKTIFZAMAN, ISLEM, TUTAR, KUR, DOVIZ, TLTUTAR, KASAACIKFAZLA, KALAN, YETKILI)
              VALUES (@FIRMAID, @SUBEID, @TARIH, @AN, N'KASA TESLİM', @TL, 1, 'TL', @TL, @FARK, @KALAN, @YETKILI);
              SELECT CAST(SCOPE_IDENTITY() AS INT)",
                ("@FIRMAID", f), ("@SUBEID", sb), ("@TARIH", an.Date), ("@AN", an),
                ("@TL", tlTutar), ("@FARK", acikFazla), ("@KALAN", kalan), ("@YETKILI", yetkili ?? ""));
            int yeniId = Convert.ToInt32(id);
            // Log parts are separated by backslashes, and the optional parts are added only when
            // non-zero. For example, acikFazla -20 with kalan null adds only the Açık/Fazla part,
            // shown with two decimals.
            LogServis.Ekle("KASATESLIM", yeniId,
                $"Kasa Teslim Alındı \\ {yetkili} \\ {tlTutar:N2}"
                + (acikFazla != 0 ? $" \\ Açık/Fazla {acikFazla:N2}" : "")
                + (kalan.HasValue && kalan.Value != 0 ? $" \\ Kasada Kalan {kalan.Value:N2}" : ""));
            return yeniId;
        }

        /// <summary>
        /// Performs a soft delete by setting SIL to -2, which removes the row from both list
        /// queries. The firm and branch conditions limit the update to that branch. The yetkili and
        /// tlTutar arguments only feed the log text.
        /// </summary>
        public static void TeslimSil(int kasaTeslimId, string yetkili, decimal tlTutar,
                                     string dize = null, int? firmaId = null, int? subeId = null)
        {
            var k = Oturum.Kullanici;
            var d = dize ?? Oturum.Dize;
            var f = firmaId ?? k.FirmaId;
            var sb = subeId ?? k.SubeId;
            SpHelper.SorguCalistir(d,
                "UPDATE KASATESLIM SET SIL=-2 WHERE KASATESLIMID=@ID AND FIRMAID=@FIRMAID AND SUBEID=@SUBEID",
                ("@ID", kasaTeslimId), ("@FIRMAID", f), ("@SUBEID", sb));
            LogServis.Sil("KASATESLIM", kasaTeslimId, $"Kasa Teslim Silindi \\ {yetkili} \\ {tlTutar:N2}");
        }
    }
}
