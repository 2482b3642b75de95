/*
 * Reads, saves and soft-deletes tour programs in T_PROGRAMLAR, always limited to the firm of the
 * user signed in through Oturum.Kullanici. Programlar builds a SELECT whose deletion filter comes
 * from SilKosul and maps each row into a TurProgram. ProgramKaydet inserts when the id is not
 * positive and updates otherwise. ProgramSil marks the row deleted. Each write is followed by a
 * LogServis call, and an update runs between LogServis.Izle and DuzeltLogla.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Tur
{
    public static class TurProgramServis
    {
        /// <summary>
        /// These are read from the session on every access, so each query uses whoever is signed in
        /// at call time and this class caches nothing.
        /// </summary>
        private static int FirmaId => Oturum.Kullanici.FirmaId;
        private static int SubeId => Oturum.Kullanici.SubeId;
        private static int UserId => Oturum.Kullanici.NovaUserId;

        /// <summary>
        /// Turns a record state into a SIL filter. Aktif matches 0 or NULL, Pasif matches -1, and
        /// any other state matches every remaining value, such as the -2 that ProgramSil writes.
        /// The alias lets the clause target a joined table: "p." gives ISNULL(p.SIL,0)=0.
        /// </summary>
        private static string SilKosul(KayitDurum d, string alias = "") => d switch
        {
            KayitDurum.Aktif => "ISNULL(" + alias + "SIL,0)=0",
            KayitDurum.Pasif => "ISNULL(" + alias + "SIL,0)=-1",
            _ => "ISNULL(" + alias + "SIL,0) NOT IN (0,-1)",
        };

        public static List<TurProgram> Programlar(KayitDurum durum)
        {
            var liste = new List<TurProgram>();
            // The LEFT JOIN keeps programs that have no income account. ISNULL turns missing text
            // and prices into '' and 0 so the mapping reads plain values. Only SilKosul's fixed
            // text is concatenated into the SQL; the firm id is passed as a parameter.
            var t = SpHelper.SorguTablo(@"SELECT p.PROGRAMID, ISNULL(p.PROGRAMKODU,'') PROGRAMKODU, ISNULL(p.PROGRAMADI,'') PROGRAMADI,
                      ISNULL(p.ACENTAFIYATI,0) ACENTAFIYATI, ISNULL(p.MUNFERITFIYATI,0) MUNFERITFIYATI,
                      ISNULL(p.ACENTACCKFIYATI,0) ACENTACCKFIYATI, ISNULL(p.MUNFERITCCKFIYATI,0) MUNFERITCCKFIYATI,
                      ISNULL(p.DVZ,'') DVZ, p.BASLAMASAATI, ISNULL(p.ZAMANTURU,'') ZAMANTURU,
                      ISNULL(p.GELIRHESAPID,0) GELIRHESAPID, ISNULL(h.ACIKLAMA,'') HESAPADI
               FROM T_PROGRAMLAR p WITH (NOLOCK)
               LEFT JOIN MUH_HESAP h WITH (NOLOCK) ON h.HESAPID=p.GELIRHESAPID AND h.FIRMAID=p.FIRMAID
               WHERE p.FIRMAID=@F AND " + SilKosul(durum, "p.") + @"
               ORDER BY p.PROGRAMADI", ("@F", FirmaId));
            foreach (DataRow r in t.Rows)
                liste.Add(new TurProgram
                {
                    Id = DrUzanti.Tam(r, "PROGRAMID"), ProgramKodu = DrUzanti.Str(r, "PROGRAMKODU"), ProgramAdi = DrUzanti.Str(r, "PROGRAMADI"),
                    AcentaFiyati = DrUzanti.Ondalik(r, "ACENTAFIYATI"), MunferitFiyati = DrUzanti.Ondalik(r, "MUNFERITFIYATI"),
                    AcentaCckFiyati = DrUzanti.Ondalik(r, "ACENTACCKFIYATI"), MunferitCckFiyati = DrUzanti.Ondalik(r, "MUNFERITCCKFIYATI"),
                    Dvz = DrUzanti.Str(r, "DVZ"),
                    BaslamaSaati = r.Table.Columns.Contains("BASLAMASAATI") && r["BASLAMASAATI"] != DBNull.Value ? (TimeSpan)r["BASLAMASAATI"] : null,
                    ZamanTuru = DrUzanti.Str(r, "ZAMANTURU"),
                    GelirHesapId = DrUzanti.Tam(r, "GELIRHESAPID"), GelirHesapAdi = DrUzanti.Str(r, "HESAPADI"),
                });
            return liste;
        }

        public static int ProgramKaydet(int id, string programKodu, string programAdi, decimal acentaFiyati,
            decimal munferitFiyati, decimal acentaCckFiyati, decimal munferitCckFiyati, string dvz,
            TimeSpan? baslamaSaati, string zamanTuru, int gelirHesapId)
        {
            // Trimming first means a name made only of spaces is rejected, and this happens before
            // any database write.
            programAdi = programAdi.Trim();
            if (programAdi.Length == 0) throw new Exception("Program adı boş olamaz.");

            // A zero or negative id means a new row, whose key comes back from SCOPE_IDENTITY in
            // the same batch.
            if (id <= 0)
            {
                id = Convert.ToInt32(SpHelper.Skaler(@"INSERT INTO T_PROGRAMLAR (FIRMAID, SUBEID, PROGRAMKODU, PROGRAMADI, ACENTAFIYATI, MUNFERITFIYATI,
                                              ACENTACCKFIYATI, MUNFERITCCKFIYATI, DVZ, BASLAMASAATI, ZAMANTURU,
                                              GELIRHESAPID, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @SUBE, @KODU, @ADI, @AFIYAT, @MFIYAT, @ACCK, @MCCK, @DVZ, @SAAT, @ZAMAN, @HESAP,
                          0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    ("@F", FirmaId), ("@SUBE", SubeId), ("@KODU", programKodu.Trim()), ("@ADI", programAdi),
                    ("@AFIYAT", acentaFiyati), ("@MFIYAT", munferitFiyati), ("@ACCK", acentaCckFiyati),
                    ("@MCCK", munferitCckFiyati), ("@DVZ", dvz), ("@SAAT", (object?)baslamaSaati ?? DBNull.Value),
                    ("@ZAMAN", zamanTuru), ("@HESAP", gelirHesapId), ("@U", UserId)));
                LogServis.Ekle("T_PROGRAMLAR", id, "Tur Programı Eklendi \\ " + programAdi);
            }
            else
            {
                // The tracker is created before the UPDATE and closed with DuzeltLogla after it;
                // keep that order.
                var log = LogServis.Izle("T_PROGRAMLAR", "PROGRAMID", id);
                // SUBEID is set only on insert. Matching on FIRMAID means an id from another firm
                // changes no row, yet that id is still returned.
                SpHelper.SorguCalistir(@"UPDATE T_PROGRAMLAR SET PROGRAMKODU=@KODU, PROGRAMADI=@ADI, ACENTAFIYATI=@AFIYAT,
                         MUNFERITFIYATI=@MFIYAT, ACENTACCKFIYATI=@ACCK, MUNFERITCCKFIYATI=@MCCK, DVZ=@DVZ,
                         BASLAMASAATI=@SAAT, ZAMANTURU=@ZAMAN, GELIRHESAPID=@HESAP, EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE PROGRAMID=@ID AND FIRMAID=@F",
                    ("@KODU", programKodu.Trim()), ("@ADI", programAdi), ("@AFIYAT", acentaFiyati),
                    ("@MFIYAT", munferitFiyati), ("@ACCK", acentaCckFiyati), ("@MCCK", munferitCckFiyati),
                    ("@DVZ", dvz), ("@SAAT", (object?)baslamaSaati ?? DBNull.Value), ("@ZAMAN", zamanTuru),
                    ("@HESAP", gelirHesapId), ("@U", UserId), ("@ID", id), ("@F", FirmaId));
                log.DuzeltLogla(null);
            }
            return id;
        }

        public static void ProgramSil(int id, string programAdi)
        {
            // Setting SIL to -2 removes the row from the Aktif and Pasif lists. The log entry is
            // written even if no row matched.
            SpHelper.SorguCalistir("UPDATE T_PROGRAMLAR SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE PROGRAMID=@ID AND FIRMAID=@F",
                ("@U", UserId), ("@ID", id), ("@F", FirmaId));
            LogServis.Sil("T_PROGRAMLAR", id, "Tur Programı Silindi \\ " + programAdi);
        }
    }
}
