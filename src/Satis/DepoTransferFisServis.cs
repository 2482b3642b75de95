/*
 * Reads and writes depot slips in DEPOFIS and their lines in DEPOFISISL, always scoped to the
 * logged-in user's firm from Oturum.Kullanici. The listing methods run plain queries through
 * SpHelper and map each DataRow with DrUzanti into header or line objects. Ekle and Guncelle open
 * their own connection and transaction and write the header first. They then pass the same
 * connection and transaction to SatirlariYaz for the lines, and write an audit entry through
 * LogServis only after commit. Sil only marks the header as deleted and leaves the row in place.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis
{
    /// <summary>Depo Transfer (ISLEM=TRANSFER) ve Stok Giriş Sayımı (ISLEM=SAYIM) fişi işlemleri.</summary>
    public static class DepoTransferFisServis
    {
        /// <summary>
        /// Builds the SIL filter text that is spliced into Listele's WHERE clause, with a NULL SIL
        /// counting as 0. Active slips have SIL 0 and passive ones -1. Any other state, including
        /// the -2 that Sil writes, falls to the last branch.
        /// </summary>
        private static string SilKosul(KayitDurum durum) => durum switch
        {
            KayitDurum.Aktif => "ISNULL(DF.SIL,0)=0",
            KayitDurum.Pasif => "ISNULL(DF.SIL,0)=-1",
            _ => "ISNULL(DF.SIL,0) NOT IN (0,-1)"
        };

        public static List<SubeDepoOge> SubeDepoListesi()
        {
            // Kullanici is dereferenced without a null check, so a session must exist before any
            // method here is called.
            var f = Oturum.Kullanici!;
            var listele = new List<SubeDepoOge>();
            // Returns only non-deleted depots of the current firm, sorted by branch name and then
            // depot name. The LEFT JOIN keeps a depot whose branch row is missing, giving it an
            // empty branch name.
            var dt = SpHelper.SorguTablo(
                @"SELECT D.DEPOID, ISNULL(D.DEPOADI,'') DEPOADI, D.SUBEID, ISNULL(S.SUBEADI,'') SUBEADI
              FROM DEPO D WITH (NOLOCK)
              LEFT JOIN SUBELER S WITH (NOLOCK) ON D.SUBEID = S.SUBEID AND S.FIRMAID = @F
              WHERE D.FIRMAID = @F AND ISNULL(D.SIL,0) = 0
              ORDER BY S.SUBEADI, D.DEPOADI", ("@F", f.FirmaId));
            foreach (DataRow r in dt.Rows)
                listele.Add(new SubeDepoOge(
                    DrUzanti.Tam(r, "SUBEID"), DrUzanti.Str(r, "SUBEADI"),
                    DrUzanti.Tam(r, "DEPOID"), DrUzanti.Str(r, "DEPOADI")));
            return listele;
        }

        public static List<DepoTransferBaslik> Listele(KayitDurum durum, DateTime t1, DateTime t2, string islem)
        {
            var f = Oturum.Kullanici!;
            var listele = new List<DepoTransferBaslik>();
            // Both dates are cut to their day and the upper bound is moved one day forward and
            // made exclusive. So when t1 and t2 fall on the same day, the query returns slips from
            // that midnight up to, but not including, the next midnight. The SIL condition comes
            // only from SilKosul's three fixed strings, and the newest slips come first by id.
            var dt = SpHelper.SorguTablo(
                @"SELECT DF.DEPOFISID, DF.TARIH, DF.CSUBEID, DF.CDEPOID, DF.GSUBEID, DF.GDEPOID,
                      ISNULL(DF.ENO,'') ENO, ISNULL(DF.ACIKLAMA,'') ACIKLAMA,
                      ISNULL(DF.TADET,0) TADET, ISNULL(DF.TTUTAR,0) TTUTAR,
                      ISNULL(CS.SUBEADI,'') CSUBEADI, ISNULL(CD.DEPOADI,'') CDEPOADI,
                      ISNULL(GS.SUBEADI,'') GSUBEADI, ISNULL(GD.DEPOADI,'') GDEPOADI
               FROM DEPOFIS DF WITH (NOLOCK)
               LEFT JOIN SUBELER CS WITH (NOLOCK) ON DF.CSUBEID = CS.SUBEID AND CS.FIRMAID = @F
               LEFT JOIN DEPO    CD WITH (NOLOCK) ON DF.CDEPOID = CD.DEPOID AND CD.FIRMAID = @F
               LEFT JOIN SUBELER GS WITH (NOLOCK) ON DF.GSUBEID = GS.SUBEID AND GS.FIRMAID = @F
               LEFT JOIN DEPO    GD WITH (NOLOCK) ON DF.GDEPOID = GD.DEPOID AND GD.FIRMAID = @F
               WHERE DF.FIRMAID = @F AND DF.ISLEM = @ISLEM AND " + SilKosul(durum) + @"
                 AND DF.TARIH >= @T1 AND DF.TARIH < @T2
               ORDER BY DF.DEPOFISID DESC",
                ("@F", f.FirmaId), ("@ISLEM", islem), ("@T1", t1.Date), ("@T2", t2.Date.AddDays(1)));
            foreach (DataRow r in dt.Rows)
                listele.Add(new DepoTransferBaslik
                {
                    DepoFisId = DrUzanti.Tam(r, "DEPOFISID"),
                    Tarih = r.Table.Columns.Contains("TARIH") && r["TARIH"] != DBNull.Value
                        ? Convert.ToDateTime(r["TARIH"]) : DateTime.Today,
                    Islem = islem,
                    CSubeId = DrUzanti.Tam(r, "CSUBEID"),
                    CDepoId = DrUzanti.Tam(r, "CDEPOID"),
                    GSubeId = DrUzanti.Tam(r, "GSUBEID"),
                    GDepoId = DrUzanti.Tam(r, "GDEPOID"),
                    Eno = DrUzanti.Str(r, "ENO"),
                    Aciklama = DrUzanti.Str(r, "ACIKLAMA"),
                    TAdet = DrUzanti.Ondalik(r, "TADET"),
                    TTutar = DrUzanti.Ondalik(r, "TTUTAR"),
                    CSubeAdi = DrUzanti.Str(r, "CSUBEADI"),
                    CDepoAdi = DrUzanti.Str(r, "CDEPOADI"),
                    GSubeAdi = DrUzanti.Str(r, "GSUBEADI"),
                    GDepoAdi = DrUzanti.Str(r, "GDEPOADI")
                });
            return listele;
        }

        public static List<DepoTransferKalem> Satirlar(int depoFisId)
        {
            var listele = new List<DepoTransferKalem>();
            // Lines come back in DEPOFISISLID order. A NULL unit becomes ADET, both in SQL and
            // through the Str fallback, and a stock id with no STOK row gets an empty name.
            var dt = SpHelper.SorguTablo(
                @"SELECT DFI.DEPOFISISLID, DFI.STOKID, ISNULL(DFI.BARKOD,'') BARKOD,
                     ISNULL(S.ADI,'') STOKADI, ISNULL(DFI.ACIKLAMA,'') ACIKLAMA,
                     ISNULL(DFI.MIKTAR,0) MIKTAR, ISNULL(DFI.FBIRIM,'ADET') FBIRIM,
                     ISNULL(DFI.BFIYAT,0) BFIYAT
              FROM DEPOFISISL DFI WITH (NOLOCK)
              LEFT JOIN STOK S WITH (NOLOCK) ON DFI.STOKID = S.STOKID
              WHERE DFI.DEPOFISID = @F
              ORDER BY DFI.DEPOFISISLID", ("@F", depoFisId));
            foreach (DataRow r in dt.Rows)
                listele.Add(new DepoTransferKalem
                {
                    DepoFisIslId = DrUzanti.Tam(r, "DEPOFISISLID"),
                    StokId = DrUzanti.Tam(r, "STOKID"),
                    Barkod = DrUzanti.Str(r, "BARKOD"),
                    StokAdi = DrUzanti.Str(r, "STOKADI"),
                    Aciklama = DrUzanti.Str(r, "ACIKLAMA"),
                    Miktar = DrUzanti.Ondalik(r, "MIKTAR"),
                    Birim = DrUzanti.Str(r, "FBIRIM", "ADET"),
                    BirimFiyat = DrUzanti.Ondalik(r, "BFIYAT")
                });
            return listele;
        }

        public static int Ekle(DepoTransferBaslik b, IReadOnlyList<DepoTransferKalem> satirlar)
        {
            var f = Oturum.Kullanici!;
            // Any Islem other than the exact text SAYIM is handled as a transfer.
            bool sayim = b.Islem == "SAYIM";
            // The header totals are derived from the lines. For example, lines of 3 and 2 units
            // give TADET 5, and TTUTAR is the sum of each line's Toplam.
            decimal tadet = satirlar.Sum(s => s.Miktar);
            decimal ttutar = satirlar.Sum(s => s.Toplam);
            using var con = DbBaglanti.Ac(Oturum.Dize);
            using var tran = con.BeginTransaction();
            int id;
            try
            {
                // Each new slip gets a fresh GUID and GERCEKTARIH is set equal to TARIH.
                // SCOPE_IDENTITY in the same batch reads back the id created by this INSERT.
                using var cmd = new SqlCommand(
                    @"DECLARE @U uniqueidentifier = NEWID();
                  INSERT INTO DEPOFIS (FIRMAID, SUBEID, TARIH, GERCEKTARIH, ISLEM, ENO, ACIKLAMA,
                                       CSUBEID, CDEPOID, GSUBEID, GDEPOID, TADET, TTUTAR,
                                       DEPOFISUUID, USERID, ADD_DATE, ADD_USERID, SIL)
                  VALUES (@FIRMAID, @SUBEID, @TARIH, @TARIH, @ISLEM, @ENO, @ACIKLAMA,
                          @CSUBEID, @CDEPOID, @GSUBEID, @GDEPOID, @TADET, @TTUTAR,
                          @U, @USERID, GETDATE(), @USERID, 0);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)", con, tran);
                cmd.Parameters.AddWithValue("@FIRMAID", f.FirmaId);
                // A count slip has no source side, so its owning branch is the destination branch
                // and the source columns are stored as NULL.
                cmd.Parameters.AddWithValue("@SUBEID", sayim ? b.GSubeId : b.CSubeId);
                cmd.Parameters.AddWithValue("@TARIH", b.Tarih.Date);
                cmd.Parameters.AddWithValue("@ISLEM", b.Islem);
                cmd.Parameters.AddWithValue("@ENO", b.Eno);
                cmd.Parameters.AddWithValue("@ACIKLAMA", b.Aciklama);
                cmd.Parameters.AddWithValue("@CSUBEID", sayim ? (object)DBNull.Value : b.CSubeId);
                cmd.Parameters.AddWithValue("@CDEPOID", sayim ? (object)DBNull.Value : b.CDepoId);
                cmd.Parameters.AddWithValue("@GSUBEID", b.GSubeId);
                cmd.Parameters.AddWithValue("@GDEPOID", b.GDepoId);
                // The decimal totals are sent as double, so digits beyond double precision are
                // rounded.
                cmd.Parameters.AddWithValue("@TADET", (double)tadet);
                cmd.Parameters.AddWithValue("@TTUTAR", (double)ttutar);
                cmd.Parameters.AddWithValue("@USERID", f.NovaUserId);
                id = Convert.ToInt32(cmd.ExecuteScalar());
                // The lines use the same connection and transaction, so a failing line insert also
                // rolls back the header.
                SatirlariYaz(con, tran, id, satirlar);
                tran.Commit();
            }
            catch
            {
                // The rollback is followed by a rethrow, so the caller still receives the original
                // exception.
                tran.Rollback();
                throw;
            }
            // The log entry is written after commit and outside the transaction, so a logging
            // failure throws after the slip is already saved.
            LogServis.Ekle("DEPOFIS", id,
                sayim ? $"Stok Giriş Fişi Eklendi \\ {b.GDepoAdi} \\ {ttutar:N2}"
                      : $"Depo Transfer Fişi Eklendi \\ {b.CDepoAdi} → {b.GDepoAdi} \\ {ttutar:N2}");
            return id;
        }

        public static void Guncelle(int fisId, DepoTransferBaslik b, IReadOnlyList<DepoTransferKalem> satirlar)
        {
            var f = Oturum.Kullanici!;
            bool sayim = b.Islem == "SAYIM";
            decimal tadet = satirlar.Sum(s => s.Miktar);
            decimal ttutar = satirlar.Sum(s => s.Toplam);
            // The tracker is obtained before the transaction opens and before any change to this
            // slip is written. DuzeltLogla is called on it only after commit.
            var izle = LogServis.Izle("DEPOFIS", "DEPOFISID", fisId);
            using var con = DbBaglanti.Ac(Oturum.Dize);
            using var tran = con.BeginTransaction();
            try
            {
                // FIRMAID in the WHERE clause stops the update from touching another firm's slip
                // that has the same id.
                using var cmd = new SqlCommand(
                    @"UPDATE DEPOFIS SET
                    TARIH=@TARIH, GERCEKTARIH=@TARIH, ISLEM=@ISLEM, ENO=@ENO, ACIKLAMA=@ACIKLAMA,
                    CSUBEID=@CSUBEID, CDEPOID=@CDEPOID, GSUBEID=@GSUBEID, GDEPOID=@GDEPOID,
                    TADET=@TADET, TTUTAR=@TTUTAR, SUBEID=@SUBEID,
                    EDIT_DATE=GETDATE(), EDIT_USERID=@USERID
                  WHERE DEPOFISID=@ID AND FIRMAID=@FIRMAID", con, tran);
                cmd.Parameters.AddWithValue("@ID", fisId);
                cmd.Parameters.AddWithValue("@FIRMAID", f.FirmaId);
                cmd.Parameters.AddWithValue("@TARIH", b.Tarih.Date);
                cmd.Parameters.AddWithValue("@ISLEM", b.Islem);
                cmd.Parameters.AddWithValue("@ENO", b.Eno);
                cmd.Parameters.AddWithValue("@ACIKLAMA", b.Aciklama);
                cmd.Parameters.AddWithValue("@SUBEID", sayim ? b.GSubeId : b.CSubeId);
                cmd.Parameters.AddWithValue("@CSUBEID", sayim ? (object)DBNull.Value : b.CSubeId);
                cmd.Parameters.AddWithValue("@CDEPOID", sayim ? (object)DBNull.Value : b.CDepoId);
                cmd.Parameters.AddWithValue("@GSUBEID", b.GSubeId);
                cmd.Parameters.AddWithValue("@GDEPOID", b.GDepoId);
                cmd.Parameters.AddWithValue("@TADET", (double)tadet);
                cmd.Parameters.AddWithValue("@TTUTAR", (double)ttutar);
                cmd.Parameters.AddWithValue("@USERID", f.NovaUserId);
                cmd.ExecuteNonQuery();
                // Lines are not compared: every existing line is deleted and the given list is
                // inserted again. As a result, line ids change on every save, and an empty list
                // leaves the slip with no lines.
                using var sil = new SqlCommand("DELETE FROM DEPOFISISL WHERE DEPOFISID=@ID", con, tran);
                sil.Parameters.Add(new SqlParameter("@ID", fisId));
                sil.ExecuteNonQuery();
                SatirlariYaz(con, tran, fisId, satirlar);
                tran.Commit();
            }
            catch
            {
                tran.Rollback();
                throw;
            }
            izle.DuzeltLogla(null);
        }

        public static void Sil(int fisId, string eno)
        {
            var f = Oturum.Kullanici!;
            // The row stays in DEPOFIS with SIL set to -2 and the deleting user and time recorded.
            // Listele therefore shows it only for a durum other than Aktif or Pasif.
            SpHelper.SorguCalistir(
                "UPDATE DEPOFIS SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE DEPOFISID=@F AND FIRMAID=@FIRMAID",
                ("@F", fisId), ("@FIRMAID", f.FirmaId), ("@U", f.NovaUserId));
            LogServis.Sil("DEPOFIS", fisId, "Depo Transfer Fişi Silindi \\ " + eno);
        }

        /// <summary>
        /// Must run inside the caller's open transaction. It inserts one row per line, never
        /// commits, and writes nothing for an empty list.
        /// </summary>
        private static void SatirlariYaz(SqlConnection con, SqlTransaction tran, int fisId, IReadOnlyList<DepoTransferKalem> satirlar)
        {
            foreach (var k in satirlar)
            {
                // The quantity fills both MIKTAR and FMIKTAR, and the unit price fills both BFIYAT
                // and FBFIYAT.
                using var cmd = new SqlCommand(
                    @"INSERT INTO DEPOFISISL (DEPOFISID, STOKID, BARKOD, ACIKLAMA, MIKTAR, FMIKTAR,
                                          FBIRIM, BFIYAT, FBFIYAT, YETKILI)
                  VALUES (@FIS, @STOKID, @BARKOD, @ACIKLAMA, @MIKTAR, @MIKTAR,
                          @FBIRIM, @BFIYAT, @BFIYAT, @YETKILI)", con, tran);
                cmd.Parameters.AddWithValue("@FIS", fisId);
                cmd.Parameters.AddWithValue("@STOKID", k.StokId);
                cmd.Parameters.AddWithValue("@BARKOD", k.Barkod);
                cmd.Parameters.AddWithValue("@ACIKLAMA", k.Aciklama);
                cmd.Parameters.AddWithValue("@MIKTAR", (double)k.Miktar);
                // An empty unit is stored as ADET, which matches the default Satirlar applies when
                // reading.
                cmd.Parameters.AddWithValue("@FBIRIM", k.Birim.Length > 0 ? k.Birim : "ADET");
                cmd.Parameters.AddWithValue("@BFIYAT", (double)k.BirimFiyat);
                // Each line records the current user's Kodu as YETKILI.
                cmd.Parameters.AddWithValue("@YETKILI", Oturum.Kullanici!.Kodu);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
