/*
 * Reports and lists which desktop version each installation runs, using a table in the central
 * database reached through DbBaglanti.MerkezDizesi. Bildir upserts one row per company ID and
 * machine name with the hard-coded version string, and it swallows every error so that reporting
 * cannot interrupt work. Listele reads all rows, newest update first, into SurumTakipSatir
 * records, and unlike Bildir it lets database errors propagate.
 */
using System;
using System.Collections.Generic;
using ElmeMex.Masaustu.Auth;
using Microsoft.Data.SqlClient;

namespace ElmeMex.Masaustu.Data
{
    /// <summary>
    /// Hangi müşteri firma hangi masaüstü sürümünü çalıştırıyor raporu için pusula.
    /// Her kurulum merkez veritabanına bir upsert atar; hata olursa sessizce yutulur.
    /// </summary>
    public static class SurumTakipServis
    {
        public static void Bildir()
        {
            var k = Oturum.Kullanici;
            // Without a logged-in user there is no company ID to key the row on, so nothing is
            // reported.
            if (k is null)
                return;
            try
            {
                using var con = DbBaglanti.Ac(DbBaglanti.MerkezDizesi());
                // Tries an UPDATE first and inserts only when no row matched, so each company and
                // machine pair keeps a single row. The INSERT does not set ILKGORULME or
                // SONGUNCELLEME, so those columns get whatever the database supplies for them.
                using var cmd = new SqlCommand(
                    @"UPDATE NOVA_SURUM_KULLANIM SET FIRMAKODU=@FK, VERSIYON=@V, DBTURU=@DT, SONGUNCELLEME=GETDATE()
                  WHERE FIRMAID=@FID AND BILGISAYARADI=@PC;
                  IF @@ROWCOUNT = 0
                    INSERT INTO NOVA_SURUM_KULLANIM (FIRMAID, FIRMAKODU, BILGISAYARADI, VERSIYON, DBTURU)
                    VALUES (@FID, @FK, @PC, @V, @DT);",
                    con)
                {
                    CommandTimeout = 10
                };
                cmd.Parameters.AddWithValue("@FID", k.FirmaId);
                cmd.Parameters.AddWithValue("@FK", k.FirmaKodu);
                cmd.Parameters.AddWithValue("@PC", Environment.MachineName);
                cmd.Parameters.AddWithValue("@V", "2.86");
                // The session's database type is sent with the report; Listele reads this column
                // back as a nullable int.
                cmd.Parameters.AddWithValue("@DT", Oturum.DbTuru);
                cmd.ExecuteNonQuery();
            }
            catch
            {
                // Sürüm pusulası asla iş akışını durdurmaz.
            }
        }

        /// <summary>Merkezdeki tüm kurulum raporu — en yeni bağlanan üstte.</summary>
        public static List<SurumTakipSatir> Listele()
        {
            var sonuc = new List<SurumTakipSatir>();
            using var con = DbBaglanti.Ac(DbBaglanti.MerkezDizesi());
            using var cmd = new SqlCommand(
                @"SELECT FIRMAID, FIRMAKODU, BILGISAYARADI, VERSIYON, DBTURU, ILKGORULME, SONGUNCELLEME
              FROM NOVA_SURUM_KULLANIM WITH (NOLOCK) ORDER BY SONGUNCELLEME DESC", con)
            {
                CommandTimeout = 15
            };
            using var dr = cmd.ExecuteReader();
            // Text columns are trimmed, and a NULL DBTURU becomes a null DbTuru instead of a
            // conversion error.
            while (dr.Read())
                sonuc.Add(new SurumTakipSatir(
                    Convert.ToInt32(dr["FIRMAID"]),
                    Convert.ToString(dr["FIRMAKODU"])!.Trim(),
                    Convert.ToString(dr["BILGISAYARADI"])!.Trim(),
                    Convert.ToString(dr["VERSIYON"])!.Trim(),
                    dr["DBTURU"] == DBNull.Value ? null : Convert.ToInt32(dr["DBTURU"]),
                    Convert.ToDateTime(dr["ILKGORULME"]),
                    Convert.ToDateTime(dr["SONGUNCELLEME"])));
            return sonuc;
        }
    }

    /// <summary>
    /// One row of the version report, carrying the first-seen and last-update times read from the
    /// central table.
    /// </summary>
    public sealed record SurumTakipSatir(
        int FirmaId, string FirmaKodu, string BilgisayarAdi, string Versiyon,
        int? DbTuru, DateTime IlkGorulme, DateTime SonGuncelleme);
}
