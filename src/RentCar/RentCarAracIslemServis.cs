/*
 * Records and reads per-car income and expense entries in RENTCAR_ARACISLEM, scoped to the
 * signed-in user's firm, branch and user id, which are read from the session on every call.
 * Entries are listed for a date range and status, created or updated with validation and an audit
 * log, and soft-deleted. Income that comes from a rental is inserted through a separate internal
 * path tagged with the rental id. Karlilik sums the active entries of one car into income, expense
 * and net.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.RentCar
{
    /// <summary>
    /// Rent a Car araca bağlı gelir/gider (masraf, ceza, sigorta vb).
    /// Kiralama aktarımıyla kira geliri otomatik düşüyor.
    /// </summary>
    public static class RentCarAracIslemServis
    {
        /// <summary>
        /// Each query reads these from the session at call time, so every query and insert is
        /// limited to the current user's firm, and new rows carry its branch and user.
        /// </summary>
        private static int FirmaId => Oturum.Kullanici.FirmaId;
        private static int SubeId => Oturum.Kullanici.SubeId;
        private static int UserId => Oturum.Kullanici.NovaUserId;

        /// <summary>
        /// Builds the soft-delete filter: Aktif means SIL 0 or NULL, Pasif means -1, and any other
        /// status matches every other value, which includes the -2 written by IslemSil.
        /// </summary>
        private static string SilKosul(KayitDurum d, string alias = "") => d switch
        {
            KayitDurum.Aktif => "ISNULL(" + alias + "SIL,0)=0",
            KayitDurum.Pasif => "ISNULL(" + alias + "SIL,0)=-1",
            _ => "ISNULL(" + alias + "SIL,0) NOT IN (0,-1)"
        };

        /// <summary>Tarih aralığındaki işlemler; araç plakasıyla, en yeni üstte.</summary>
        public static List<RentCarAracIslem> Islemler(DateTime tarihBas, DateTime tarihBit, KayitDurum durum)
        {
            var l = new List<RentCarAracIslem>();
            // The upper bound is the day after tarihBit at midnight and is exclusive, so every
            // time on the last day is included; bas and bit on the same day return that whole day.
            DataTable t = SpHelper.SorguTablo(
                "SELECT i.ISLEMID, i.ARACID, ISNULL(a.PLAKA,'') PLAKA, i.TARIH, ISNULL(i.GELIRMI,0) GELIRMI,\n" +
                "                      ISNULL(i.KATEGORI,'') KATEGORI, ISNULL(i.TUTAR,0) TUTAR, ISNULL(i.ACIKLAMA,'') ACIKLAMA,\n" +
                "                      ISNULL(i.HESAPID,0) HESAPID, ISNULL(h.ACIKLAMA,'') HESAPADI, ISNULL(i.KIRALAMAID,0) KIRALAMAID\n" +
                "               FROM RENTCAR_ARACISLEM i WITH (NOLOCK)\n" +
                "               LEFT JOIN RENTCAR_ARAC a WITH (NOLOCK) ON a.ARACID=i.ARACID AND a.FIRMAID=i.FIRMAID\n" +
                "               LEFT JOIN MUH_HESAP h WITH (NOLOCK) ON h.HESAPID=i.HESAPID AND h.FIRMAID=i.FIRMAID\n" +
                "               WHERE i.FIRMAID=@F AND " + SilKosul(durum, "i.") + " AND i.TARIH>=@BAS AND i.TARIH<@BIT\n" +
                "               ORDER BY i.TARIH DESC",
                ("@F", FirmaId), ("@BAS", tarihBas.Date), ("@BIT", tarihBit.Date.AddDays(1)));
            foreach (DataRow r in t.Rows)
                l.Add(new RentCarAracIslem
                {
                    Id = DrUzanti.Tam(r, "ISLEMID"),
                    AracId = DrUzanti.Tam(r, "ARACID"),
                    AracPlaka = DrUzanti.Str(r, "PLAKA"),
                    Tarih = r["TARIH"] is DateTime dt ? dt : DateTime.Today,
                    GelirMi = DrUzanti.Bool(r, "GELIRMI"),
                    Kategori = DrUzanti.Str(r, "KATEGORI"),
                    Tutar = DrUzanti.Ondalik(r, "TUTAR"),
                    Aciklama = DrUzanti.Str(r, "ACIKLAMA"),
                    HesapId = DrUzanti.Tam(r, "HESAPID"),
                    HesapAdi = DrUzanti.Str(r, "HESAPADI"),
                    KiralamaId = DrUzanti.Tam(r, "KIRALAMAID"),
                });
            return l;
        }

        /// <summary>Yeni kayıtsa -> yeni Id. Mevcutsa güncellenir, aynı Id döner.</summary>
        public static int IslemKaydet(int id, int aracId, DateTime tarih, bool gelirMi, string kategori,
            decimal tutar, string aciklama, int hesapId)
        {
            // Both checks run before any database work, so an invalid call writes nothing; tutar
            // must be strictly positive, and whether an entry is income or expense is carried by
            // gelirMi, never by the sign.
            if (aracId <= 0) throw new Exception("Araç seçiniz.");
            if (tutar <= 0) throw new Exception("Tutar sıfırdan büyük olmalı.");

            // An id of zero or below means a new row; the batch inserts it and SCOPE_IDENTITY
            // returns the new key, which becomes the return value.
            if (id <= 0)
            {
                id = Convert.ToInt32(SpHelper.Skaler(
                    "INSERT INTO RENTCAR_ARACISLEM (FIRMAID, SUBEID, ARACID, TARIH, GELIRMI, KATEGORI, TUTAR, ACIKLAMA,\n" +
                    "                        HESAPID, SIL, ADD_DATE, ADD_USERID)\n" +
                    "                  VALUES (@F, @SUBE, @ARAC, @TARIH, @GELIR, @KATEGORI, @TUTAR, @ACK, @HESAP, 0, GETDATE(), @U);\n" +
                    "                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    ("@F", FirmaId), ("@SUBE", SubeId), ("@ARAC", aracId), ("@TARIH", tarih.Date),
                    ("@GELIR", gelirMi), ("@KATEGORI", kategori.Trim()), ("@TUTAR", tutar),
                    ("@ACK", aciklama.Trim()), ("@HESAP", hesapId > 0 ? (object)hesapId : DBNull.Value),
                    ("@U", UserId)));
                LogServis.Ekle("RENTCAR_ARACISLEM", id, $"Araç İşlemi Eklendi \\ {kategori} \\ {tutar:N2}");
            }
            else
            {
                // The log watch is opened before the UPDATE and DuzeltLogla is called after it, so
                // the two calls bracket the change.
                var log = LogServis.Izle("RENTCAR_ARACISLEM", "ISLEMID", id);
                // The WHERE also matches FIRMAID, so an id belonging to another firm updates no
                // row, yet the method still returns that id.
                SpHelper.SorguCalistir(
                    "UPDATE RENTCAR_ARACISLEM SET ARACID=@ARAC, TARIH=@TARIH, GELIRMI=@GELIR, KATEGORI=@KATEGORI,\n" +
                    "                         TUTAR=@TUTAR, ACIKLAMA=@ACK, HESAPID=@HESAP, EDIT_DATE=GETDATE(), EDIT_USERID=@U\n" +
                    "                  WHERE ISLEMID=@ID AND FIRMAID=@F",
                    ("@ARAC", aracId), ("@TARIH", tarih.Date), ("@GELIR", gelirMi),
                    ("@KATEGORI", kategori.Trim()), ("@TUTAR", tutar), ("@ACK", aciklama.Trim()),
                    ("@HESAP", hesapId > 0 ? (object)hesapId : DBNull.Value), ("@U", UserId),
                    ("@ID", id), ("@F", FirmaId));
                log.DuzeltLogla();
            }
            return id;
        }

        public static void IslemSil(int id, string kategori)
        {
            // The row is kept and only marked with SIL=-2, so Aktif and Pasif lists and Karlilik
            // no longer see it; kategori is used only in the log text.
            SpHelper.SorguCalistir("UPDATE RENTCAR_ARACISLEM SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE ISLEMID=@ID AND FIRMAID=@F",
                ("@U", UserId), ("@ID", id), ("@F", FirmaId));
            LogServis.Sil("RENTCAR_ARACISLEM", id, "Araç İşlemi Silindi \\ " + kategori);
        }

        /// <summary>Kiralamadan gelen kira geliri otomatik kaydı.</summary>
        internal static void OtomatikGelirEkle(int aracId, DateTime tarih, decimal tutar, string aciklama, int kiralamaId)
        {
            // Always saved as income in the 'Kira Geliri' category and linked by KIRALAMAID, with
            // no account, no checks on amount or car, no trimming and no log entry.
            SpHelper.SorguCalistir(
                "INSERT INTO RENTCAR_ARACISLEM (FIRMAID, SUBEID, ARACID, TARIH, GELIRMI, KATEGORI, TUTAR, ACIKLAMA,\n" +
                "                    KIRALAMAID, SIL, ADD_DATE, ADD_USERID)\n" +
                "              VALUES (@F, @SUBE, @ARAC, @TARIH, 1, 'Kira Geliri', @TUTAR, @ACK, @KIRALAMA, 0, GETDATE(), @U)",
                ("@F", FirmaId), ("@SUBE", SubeId), ("@ARAC", aracId), ("@TARIH", tarih.Date),
                ("@TUTAR", tutar), ("@ACK", aciklama), ("@KIRALAMA", kiralamaId), ("@U", UserId));
        }

        /// <summary>Bir aracın tarih aralığındaki gelir/gider özeti.</summary>
        public static (decimal gelir, decimal gider, decimal net) Karlilik(int aracId, DateTime tarihBas, DateTime tarihBit)
        {
            // ISNULL around SUM yields 0 when no rows match; only SIL 0 or NULL rows count, and
            // the end day is inclusive as in Islemler.
            DataTable t = SpHelper.SorguTablo(
                "SELECT ISNULL(SUM(CASE WHEN GELIRMI=1 THEN TUTAR ELSE 0 END),0) GELIR,\n" +
                "                     ISNULL(SUM(CASE WHEN GELIRMI=0 THEN TUTAR ELSE 0 END),0) GIDER\n" +
                "              FROM RENTCAR_ARACISLEM WITH (NOLOCK)\n" +
                "              WHERE FIRMAID=@F AND ARACID=@ARAC AND ISNULL(SIL,0)=0 AND TARIH>=@BAS AND TARIH<@BIT",
                ("@F", FirmaId), ("@ARAC", aracId), ("@BAS", tarihBas.Date), ("@BIT", tarihBit.Date.AddDays(1)));
            // An aggregate without GROUP BY still returns one row, so this guard only protects
            // against an empty table result.
            if (t.Rows.Count == 0) return (0m, 0m, 0m);
            decimal g = DrUzanti.Ondalik(t.Rows[0], "GELIR"), x = DrUzanti.Ondalik(t.Rows[0], "GIDER");
            // Net is income minus expense, for example 1500 income and 400 expense give (1500,
            // 400, 1100); it is negative when expenses are larger.
            return (g, x, g - x);
        }
    }
}
