/*
 * Reads and writes the restaurant setup tables for the session's firm: halls, tables, waiters,
 * printer points and their hall links, product add-ons, discounts, menu groups and products,
 * recipes, customer accounts and their cash movements. The firm, user and branch come from
 * Oturum.Kullanici through three private properties, so a user must be signed in before any call.
 * Most Kaydet methods trim and validate input, reject a duplicate among rows whose SIL is 0 or
 * null, insert when the id is zero or less and otherwise update inside a LogServis.Izle /
 * DuzeltLogla bracket. Most deletes set SIL to -2, while child rows are replaced by
 * delete-then-insert.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Auth;

namespace ElmeMex.Masaustu.Satis
{
    /// <summary>
    /// Restoran tanım katmanı — DEPART, MASALAR, GARSON, POSYAZICITIP, DEPYAZICI, EKOZELLIK, POSINDIRIM, SGRUP/STOK (menü),
    /// RECETE, CARIKART ve KASAMUH tabloları. Hepsi firma kapsamlı (FirmaId), parametreli sorgularla.
    /// </summary>
    public static class RestoranTanimServis
    {
        // ============================================================
        // DEPARTMAN / SALON (DEPART)
        // ============================================================

        private static int FirmaId => Oturum.Kullanici!.FirmaId;
        /// <summary>
        /// User id taken from the session's NovaUserId and written into every ADD_USERID,
        /// EDIT_USERID and DEL_USERID column here. Like FirmaId, it applies the null-forgiving
        /// operator to Oturum.Kullanici, so reading it with no signed-in user throws a
        /// NullReferenceException rather than returning 0.
        /// </summary>
        private static int UserId => Oturum.Kullanici!.NovaUserId;
        /// <summary>Oturumun seçili şubesi (SUBEID).</summary>
        private static int SubeId => Oturum.Kullanici!.SubeId;

        /// <summary>
        /// Builds the hall list for grids and combos. Each row carries the count of active tables
        /// in that hall (MASALAR rows with SIL 0 or null and the same firm) and the ids and names
        /// of the three depots held in DEPOY, DEPOI and DEPOD. Which rows appear for the given
        /// status is decided by TanimServis.SilKosul with the alias D, and the result is ordered by
        /// hall code.
        /// </summary>
        public static List<DepartmanTanim> Departmanlar(Common.KayitDurum durum)
        {
            var l = new List<DepartmanTanim>();
            // The depot columns are stored as text, so TRY_CAST turns them into ints for both the
            // join and the returned id. A value such as "7" joins depot 7, while an empty or
            // non-numeric value gives NULL, which the ISNULL maps to id 0 and the LEFT JOIN to an
            // empty depot name.
            foreach (DataRow r in SpHelper.SorguTablo($@"SELECT D.DEPARTMANID, ISNULL(D.KODU,'') KODU, ISNULL(D.ADI,'') ADI,
                      (SELECT COUNT(*) FROM MASALAR M WITH (NOLOCK)
                       WHERE M.DEPID = D.DEPARTMANID AND M.FIRMAID = D.FIRMAID
                         AND ISNULL(M.SIL,0) = 0) MASASAYI,
                      ISNULL(TRY_CAST(D.DEPOY AS INT),0) DEPOYID, ISNULL(DY.DEPOADI,'') DEPOYADI,
                      ISNULL(TRY_CAST(D.DEPOI AS INT),0) DEPOIID, ISNULL(DI.DEPOADI,'') DEPOIADI,
                      ISNULL(TRY_CAST(D.DEPOD AS INT),0) DEPODID, ISNULL(DD.DEPOADI,'') DEPODADI
               FROM DEPART D WITH (NOLOCK)
               LEFT JOIN DEPO DY WITH (NOLOCK) ON DY.DEPOID = TRY_CAST(D.DEPOY AS INT) AND DY.FIRMAID = D.FIRMAID
               LEFT JOIN DEPO DI WITH (NOLOCK) ON DI.DEPOID = TRY_CAST(D.DEPOI AS INT) AND DI.FIRMAID = D.FIRMAID
               LEFT JOIN DEPO DD WITH (NOLOCK) ON DD.DEPOID = TRY_CAST(D.DEPOD AS INT) AND DD.FIRMAID = D.FIRMAID
               WHERE D.FIRMAID=@F AND { TanimServis.SilKosul(durum, "D") }
               ORDER BY D.KODU",
                ("@F", FirmaId)).Rows)
            {
                // Tam and Str read the aliased columns; since every column is wrapped in ISNULL in
                // the query, no DBNull reaches the model.
                l.Add(new DepartmanTanim
                {
                    Id = r.Tam("DEPARTMANID"), Kodu = r.Str("KODU"), Adi = r.Str("ADI"), MasaSayi = r.Tam("MASASAYI"),
                    DepoYId = r.Tam("DEPOYID"), DepoYAdi = r.Str("DEPOYADI"),
                    DepoIId = r.Tam("DEPOIID"), DepoIAdi = r.Str("DEPOIADI"),
                    DepoDId = r.Tam("DEPODID"), DepoDAdi = r.Str("DEPODADI")
                });
            }
            // Returns an empty list, not null, when the firm has no matching halls.
            return l;
        }

        /// <summary>Yeni departman (id=0) veya mevcut güncelle. Kodu zorunlu (en çok 5 krk.), adı zorunlu, firma içinde ad teklik kontrolü.</summary>
        public static int DepartmanKaydet(int id, string kodu, string adi, int depoYId, int depoIId, int depoDId)
        {
            // Trimming comes first so that an input of only spaces counts as empty and so that the
            // stored value and the duplicate check both use the trimmed text.
            kodu = kodu.Trim();
            adi = adi.Trim();
            if (adi.Length == 0) throw new Exception("Departman/salon adı boş olamaz.");
            if (kodu.Length == 0) throw new Exception("Departman kodu boş olamaz.");
            // The code limit is counted after trimming: "SALON" (5) passes, "SALON1" (6) is
            // rejected before any database call.
            if (kodu.Length > 5) throw new Exception("Departman kodu en çok 5 karakter olabilir.");

            // Only the name is checked for duplicates, case-insensitively through UPPER and only
            // among rows whose SIL is 0 or null, so the name of a hall soft-deleted with SIL -2
            // can be reused. DEPARTMANID<>@ID keeps a row from clashing with itself on update; for
            // a new hall the id is 0, which matches no real row, so every active hall is compared.
            if (Convert.ToInt32(SpHelper.Skaler(
                @"SELECT COUNT(*) FROM DEPART WITH (NOLOCK)
              WHERE FIRMAID=@F AND DEPARTMANID<>@ID AND ISNULL(SIL,0)=0 AND UPPER(ADI)=UPPER(@ADI)",
                ("@F", FirmaId), ("@ID", id), ("@ADI", adi))) > 0)
                throw new Exception($"“{adi}” adında bir departman/salon zaten var.");

            // 0 (seçim yok) → DBNull.
            object? depoY = depoYId > 0 ? depoYId.ToString() : DBNull.Value;
            // Depot ids go to the text columns as strings: 7 is written as "7", while 0 or a
            // negative id becomes NULL, which Departmanlar reads back as id 0.
            object? depoI = depoIId > 0 ? depoIId.ToString() : DBNull.Value;
            object? depoD = depoDId > 0 ? depoDId.ToString() : DBNull.Value;

            // Any id of zero or less means a new row, so a caller passing -1 also inserts.
            if (id <= 0)
            {
                // The INSERT and SELECT SCOPE_IDENTITY run in one batch so the identity of this
                // very insert is returned. SUBEID is fixed at 0, TUR at 'B' and SIL at 0 for new
                // halls.
                id = Convert.ToInt32(SpHelper.Skaler(
                    @"INSERT INTO DEPART (FIRMAID, SUBEID, KODU, ADI, TUR, DEPOY, DEPOI, DEPOD, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, 0, @KODU, @ADI, 'B', @DY, @DI, @DD, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    ("@F", FirmaId), ("@KODU", kodu), ("@ADI", adi),
                    ("@DY", depoY), ("@DI", depoI), ("@DD", depoD), ("@U", UserId)));
                // The log line joins code and name after a literal backslash separator, e.g.
                // "Departman/Salon Eklendi \ S1 Bahçe".
                LogServis.Ekle("DEPART", id, $"Departman/Salon Eklendi \\ {kodu} {adi}");
            }
            else
            {
                // Izle is taken before the UPDATE and DuzeltLogla is called after it; the same
                // bracket surrounds every update in this class that goes through LogServis.Izle.
                var log = LogServis.Izle("DEPART", "DEPARTMANID", id);
                // FIRMAID in the WHERE clause limits the update to the session firm; an id from
                // another firm simply updates no row and no error is raised.
                SpHelper.SorguCalistir(
                    @"UPDATE DEPART SET KODU=@KODU, ADI=@ADI, DEPOY=@DY, DEPOI=@DI, DEPOD=@DD,
                         EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE DEPARTMANID=@ID AND FIRMAID=@F",
                    ("@KODU", kodu), ("@ADI", adi), ("@DY", depoY), ("@DI", depoI), ("@DD", depoD),
                    ("@U", UserId), ("@ID", id), ("@F", FirmaId));
                log.DuzeltLogla();
            }
            // Returns the new identity after an insert, or the id passed in after an update.
            return id;
        }

        /// <summary>Departmanı pasife alır (DEPART.SIL = -2).</summary>
        public static void DepartmanSil(int id, string adi)
        {
            // Only the hall row is soft-deleted; its tables, printer links and other references
            // are left as they are. DepartmanKullanan gives the active table count that a caller
            // can check first.
            SpHelper.SorguCalistir("UPDATE DEPART SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE DEPARTMANID=@ID AND FIRMAID=@F",
                ("@U", UserId), ("@ID", id), ("@F", FirmaId));
            // The name is used only for the log text; the row is found by id and firm.
            LogServis.Sil("DEPART", id, $"Departman/Salon Silindi \\ {adi}");
        }

        /// <summary>Silmeden önce: bu salonda (DEPART) tanımlı aktif MASALAR sayısı.</summary>
        public static int DepartmanKullanan(int departmanId) => Convert.ToInt32(SpHelper.Skaler(
            @"SELECT COUNT(*) FROM MASALAR WITH (NOLOCK)
              WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 AND DEPID=@D",
            ("@F", FirmaId), ("@D", departmanId)));

        /// <summary>Combo listesi: aktif departmanlar.</summary>
        public static List<DepartmanTanim> DepartmanlarSecim() => Departmanlar(Common.KayitDurum.Aktif);

        // ============================================================
        // MASA (MASALAR) + Plan konumu
        // ============================================================

        public static List<MasaTanim> Masalar(Common.KayitDurum durum, bool sanalDahil = false)
        {
            var l = new List<MasaTanim>();
            // "Sanal" masa: MASALAR tablosunda karşılığı olmayan, yalnız açık ADISYON (KSAATI IS NULL, aktif) üzerinden görülen masa.
            string sanalSelect = sanalDahil
                ? @"
               UNION ALL
               SELECT -A.FISCOUNTER, ISNULL(A.MASANO,''), ISNULL(A.DEPID,0), ISNULL(D.ADI,''), ISNULL(A.KISI,0),
                      '', '', 1, 0, 0, 0, 0, 0, ISNULL(D.KODU,''), 1
               FROM ADISYON A WITH (NOLOCK)
               LEFT JOIN DEPART D WITH (NOLOCK) ON A.DEPID = D.DEPARTMANID AND D.FIRMAID = A.FIRMAID
               WHERE A.FIRMAID=@F AND A.KSAATI IS NULL AND ISNULL(A.SIL,0)=0
                 AND NOT EXISTS (SELECT 1 FROM MASALAR M2 WITH (NOLOCK)
                                  WHERE M2.FIRMAID=A.FIRMAID AND M2.MASANO=A.MASANO AND M2.DEPID=A.DEPID
                                    AND ISNULL(M2.SIL,0)=0)"
                : "";
            // The real-table query and the optional virtual part are wrapped in a derived table X
            // so one ORDER BY covers both. Virtual rows take the negated bill counter as MASAID,
            // so bill 1234 shows as table id -1234 and can never collide with a positive MASALAR
            // id. Both SELECTs must keep the same 15 columns in the same order; adding a column to
            // one needs the matching column in the other. Sorting by DEPKODU, SANAL, MASANO lists
            // each hall's real tables before its virtual ones.
            foreach (DataRow r in SpHelper.SorguTablo($@"SELECT * FROM (
               SELECT M.MASAID, ISNULL(M.MASANO,'') MASANO, ISNULL(M.DEPID,0) DEPID,
                      ISNULL(D.ADI,'') DEPARTMANADI, ISNULL(M.KISIS,0) KISIS,
                      ISNULL(M.MASAGRUP,'') MASAGRUP, ISNULL(M.ACIKLAMA,'') ACIKLAMA, ISNULL(M.STATU,0) STATU,
                      ISNULL(M.XPOS,0) XPOS, ISNULL(M.YPOS,0) YPOS, ISNULL(M.SEKIL,0) SEKIL,
                      ISNULL(M.GENISLIK,0) GENISLIK, ISNULL(M.YUKSEKLIK,0) YUKSEKLIK,
                      ISNULL(D.KODU,'') DEPKODU, 0 SANAL
               FROM MASALAR M WITH (NOLOCK)
               LEFT JOIN DEPART D WITH (NOLOCK) ON M.DEPID = D.DEPARTMANID AND D.FIRMAID = M.FIRMAID
               WHERE M.FIRMAID=@F AND { TanimServis.SilKosul(durum, "M") }{sanalSelect}
               ) X
               ORDER BY X.DEPKODU, X.SANAL, X.MASANO",
                ("@F", FirmaId)).Rows)
            {
                // Sanal is true only for rows from the ADISYON part, whose SANAL column is the
                // literal 1; virtual rows also carry STATU 1 and zero plan position and size.
                l.Add(new MasaTanim
                {
                    Id = r.Tam("MASAID"), MasaNo = r.Str("MASANO"), DepartmanId = r.Tam("DEPID"), DepartmanAdi = r.Str("DEPARTMANADI"),
                    KisiSayisi = r.Tam("KISIS"), MasaGrup = r.Str("MASAGRUP"), Aciklama = r.Str("ACIKLAMA"), Statu = r.Tam("STATU"),
                    XPos = r.Tam("XPOS"), YPos = r.Tam("YPOS"), Sekil = r.Tam("SEKIL"), Genislik = r.Tam("GENISLIK"), Yukseklik = r.Tam("YUKSEKLIK"),
                    Sanal = r.Tam("SANAL") == 1
                });
            }
            // The list mixes real and virtual tables only when sanalDahil is true; callers can
            // tell them apart by Sanal or a negative Id.
            return l;
        }

        /// <summary>Masa planı: sürükle-bırak sonrası konum/şekil/boyutu kaydet.</summary>
        public static void MasaPlanGuncelle(int masaId, int xpos, int ypos, int sekil, int genislik, int yukseklik)
        {
            // Used after a drag on the floor plan; only the five layout columns change, and
            // EDIT_DATE and EDIT_USERID are not touched. Logging uses LogServis.Ekle with a fixed
            // message instead of the Izle bracket.
            SpHelper.SorguCalistir(
                @"UPDATE MASALAR SET XPOS=@X, YPOS=@Y, SEKIL=@S, GENISLIK=@G, YUKSEKLIK=@H WHERE MASAID=@M AND FIRMAID=@F",
                ("@X", xpos), ("@Y", ypos), ("@S", sekil), ("@G", genislik), ("@H", yukseklik),
                ("@M", masaId), ("@F", FirmaId));
            LogServis.Ekle("MASALAR", masaId, "Masa Planı Konumu Güncellendi");
        }

        /// <summary>Yeni masa (id=0) veya güncelle. Masa No zorunlu, departman zorunlu, firma/departman içinde No teklik kontrolü.</summary>
        public static int MasaKaydet(int id, string masaNo, int departmanId, int kisiSayisi, string masaGrup, string aciklama)
        {
            // All three texts are trimmed before use, so descriptions and groups are stored
            // without outer spaces.
            masaNo = masaNo.Trim();
            masaGrup = masaGrup.Trim();
            aciklama = aciklama.Trim();
            if (masaNo.Length == 0) throw new Exception("Masa no boş olamaz.");
            // A table must belong to a hall; zero or negative ids are rejected before the database
            // is queried.
            if (departmanId <= 0) throw new Exception("Departman/salon seçiniz.");

            // Table numbers are unique per hall, not per firm: "A1" may exist in hall 3 and in
            // hall 4, but a second active "a1" in hall 3 is rejected because UPPER makes the match
            // case-insensitive.
            if (Convert.ToInt32(SpHelper.Skaler(
                @"SELECT COUNT(*) FROM MASALAR WITH (NOLOCK)
              WHERE FIRMAID=@F AND MASAID<>@ID AND ISNULL(SIL,0)=0 AND DEPID=@D AND UPPER(MASANO)=UPPER(@NO)",
                ("@F", FirmaId), ("@ID", id), ("@D", departmanId), ("@NO", masaNo))) > 0)
                throw new Exception($"Bu salonda “{masaNo}” masası zaten var.");

            if (id <= 0)
            {
                // New tables start with STATU 0 and SUBEID 0; the plan position and size columns
                // are not written here and stay as the table defaults until MasaPlanGuncelle sets
                // them.
                id = Convert.ToInt32(SpHelper.Skaler(
                    @"INSERT INTO MASALAR (FIRMAID, SUBEID, MASANO, DEPID, KISIS, STATU, MASAGRUP, ACIKLAMA,
                                       SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, 0, @NO, @D, @KISI, 0, @GRUP, @ACIK, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    ("@F", FirmaId), ("@NO", masaNo), ("@D", departmanId),
                    ("@KISI", kisiSayisi), ("@GRUP", masaGrup), ("@ACIK", aciklama), ("@U", UserId)));
                // The log records only the table number, not the hall.
                LogServis.Ekle("MASALAR", id, $"Masa Eklendi \\ {masaNo}");
            }
            else
            {
                // The update can move a table to another hall through DEPID; the duplicate check
                // above already ran against the target hall.
                var log = LogServis.Izle("MASALAR", "MASAID", id);
                SpHelper.SorguCalistir(
                    @"UPDATE MASALAR SET MASANO=@NO, DEPID=@D, KISIS=@KISI, MASAGRUP=@GRUP, ACIKLAMA=@ACIK,
                         EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE MASAID=@ID AND FIRMAID=@F",
                    ("@NO", masaNo), ("@D", departmanId), ("@KISI", kisiSayisi),
                    ("@GRUP", masaGrup), ("@ACIK", aciklama), ("@U", UserId), ("@ID", id), ("@F", FirmaId));
                log.DuzeltLogla();
            }
            // Returns the new identity after an insert, or the id passed in after an update.
            return id;
        }

        /// <summary>
        /// Soft-deletes the table by setting SIL to -2; open bills on it are not checked here, and
        /// MasaAcikAdisyon gives that count.
        /// </summary>
        public static void MasaSil(int id, string masaNo)
        {
            // The WHERE clause includes FIRMAID, so a table of another firm is left unchanged
            // without an error.
            SpHelper.SorguCalistir("UPDATE MASALAR SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE MASAID=@ID AND FIRMAID=@F",
                ("@U", UserId), ("@ID", id), ("@F", FirmaId));
            LogServis.Sil("MASALAR", id, $"Masa Silindi \\ {masaNo}");
        }

        /// <summary>Masa durumunu (STATU) değiştirir; açıklama verilmezse mevcut masa açıklaması olduğu gibi kalır,
        /// verilirse en çok 100 karakter olarak yazılır.</summary>
        public static void MasaStatuGuncelle(int masaId, int statu, string? aciklama = null)
        {
            // A null description leaves ACIKLAMA untouched and changes STATU only; an empty string
            // is different and clears the stored description.
            if (aciklama == null)
            {
                SpHelper.SorguCalistir("UPDATE MASALAR SET STATU=@S WHERE MASAID=@M AND FIRMAID=@F",
                    ("@S", statu), ("@M", masaId), ("@F", FirmaId));
            }
            else
            {
                aciklama = aciklama.Trim();
                // The limit is applied after trimming, so a 130-character note keeps its first 100
                // characters and a short note padded with spaces is not cut.
                if (aciklama.Length > 100) aciklama = aciklama.Substring(0, 100);
                SpHelper.SorguCalistir("UPDATE MASALAR SET STATU=@S, ACIKLAMA=@A WHERE MASAID=@M AND FIRMAID=@F",
                    ("@S", statu), ("@A", aciklama), ("@M", masaId), ("@F", FirmaId));
            }
            // The log line is written in both branches and records only the new status number.
            LogServis.Ekle("MASALAR", masaId, $"Masa Durumu Değişti \\ STATU={statu}");
        }

        /// <summary>Bu masada (MASANO+DEPID, aktif) açık adisyon sayısı.</summary>
        public static int MasaAcikAdisyon(int masaId)
        {
            // Bills link to a table by number and hall, not by MASAID, so the table's MASANO and
            // DEPID are read first.
            var dt = SpHelper.SorguTablo(
                "SELECT ISNULL(MASANO,'') MASANO, ISNULL(DEPID,0) DEPID FROM MASALAR WHERE MASAID=@M AND FIRMAID=@F",
                ("@M", masaId), ("@F", FirmaId));
            // An unknown id, an id of another firm or a negative virtual-table id has no MASALAR
            // row and yields 0 open bills.
            if (dt.Rows.Count == 0) return 0;
            // A bill counts as open when KSAATI is null and SIL is 0 or null, the same rule the
            // virtual-table query in Masalar uses.
            return Convert.ToInt32(SpHelper.Skaler(
                @"SELECT COUNT(*) FROM ADISYON WITH (NOLOCK)
              WHERE FIRMAID=@F AND MASANO=@MASANO AND DEPID=@DEP AND KSAATI IS NULL AND ISNULL(SIL,0)=0",
                ("@F", FirmaId), ("@MASANO", dt.Rows[0].Str("MASANO")), ("@DEP", dt.Rows[0].Tam("DEPID"))));
        }

        // ============================================================
        // GARSON / KASİYER (GARSON)
        // ============================================================

        public static List<GarsonTanim> Garsonlar(Common.KayitDurum durum)
        {
            // Loads waiters and cashiers with their password text and every permission flag; each
            // flag column is ISNULL'd to 0 so a missing value reads as false.
            var l = new List<GarsonTanim>();
            foreach (DataRow r in SpHelper.SorguTablo(
                $@"SELECT GARSONID, ISNULL(GKODU,'') GKODU, ISNULL(GADI,'') GADI, ISNULL(GSIFRE,'') GSIFRE,
                      ISNULL(DEPKODU,'') DEPKODU, ISNULL(GARSONPRIM,0) GARSONPRIM,
                      ISNULL(TELEFON,'') TELEFON, ISNULL(PAKETCI,0) PAKETCI,
                      ISNULL(YINDIRIM,0) YINDIRIM, ISNULL(YADISYONYAZ,0) YADISYONYAZ,
                      ISNULL(YHESAPAL,0) YHESAPAL, ISNULL(YODEMESIL,0) YODEMESIL,
                      ISNULL(YODEMEDUZELT,0) YODEMEDUZELT, ISNULL(YGUNSONU,0) YGUNSONU,
                      ISNULL(YRAPORLAR,0) YRAPORLAR, ISNULL(YMASAAKTAR,0) YMASAAKTAR,
                      ISNULL(YYEMEKSEPETI,0) YYEMEKSEPETI, ISNULL(YYEMEKSEPETIRED,0) YYEMEKSEPETIRED,
                      ISNULL(YYEMEKSEPETIKABUL,0) YYEMEKSEPETIKABUL, ISNULL(YXRAPORU,0) YXRAPORU,
                      ISNULL(YZRAPORU,0) YZRAPORU, ISNULL(YIADE,0) YIADE, ISNULL(YISLEMMENU,0) YISLEMMENU,
                      ISNULL(YADISYONGOR,0) YADISYONGOR, ISNULL(YADISYONDUZELT,0) YADISYONDUZELT,
                      ISNULL(YADISYONYAZDIR,0) YADISYONYAZDIR, ISNULL(YRENKSECENEK,0) YRENKSECENEK,
                      ISNULL(YUYECARI,0) YUYECARI, ISNULL(YACIKSATIS,0) YACIKSATIS,
                      ISNULL(YFIYATGUNCELLE,0) YFIYATGUNCELLE, ISNULL(YRESIMDEGISTIR,0) YRESIMDEGISTIR,
                      ISNULL(YMIKTARGIRIS,0) YMIKTARGIRIS, ISNULL(YSAYIM,0) YSAYIM,
                      ISNULL(YGUNKAPATMA,0) YGUNKAPATMA, ISNULL(YGUNGERIALMA,0) YGUNGERIALMA
               FROM GARSON WITH (NOLOCK)
               WHERE FIRMAID=@F AND { TanimServis.SilKosul(durum) }
               ORDER BY GADI",
                ("@F", FirmaId)).Rows)
            {
                // DEPKODU is kept raw for saving; an empty value is shown as "Tüm Departman" while
                // a non-empty list is shown as stored.
                string depKoduList = r.Str("DEPKODU");
                l.Add(new GarsonTanim
                {
                    Id = r.Tam("GARSONID"), Kodu = r.Str("GKODU"), Adi = r.Str("GADI"), Sifre = r.Str("GSIFRE"),
                    DepKoduHam = depKoduList, DepartmanGosterim = depKoduList.Length == 0 ? "Tüm Departman" : depKoduList,
                    PrimOrani = r.Ondalik("GARSONPRIM"), Telefon = r.Str("TELEFON"), Paketci = r.Bool("PAKETCI"),
                    Indirim = r.Bool("YINDIRIM"), AdisyonYaz = r.Bool("YADISYONYAZ"), HesapAl = r.Bool("YHESAPAL"),
                    OdemeSil = r.Bool("YODEMESIL"), OdemeDuzelt = r.Bool("YODEMEDUZELT"), GunSonuAl = r.Bool("YGUNSONU"),
                    Raporlar = r.Bool("YRAPORLAR"), MasaAktar = r.Bool("YMASAAKTAR"), YemekSepeti = r.Bool("YYEMEKSEPETI"),
                    YemekSepetiRed = r.Bool("YYEMEKSEPETIRED"), YemekSepetiKabul = r.Bool("YYEMEKSEPETIKABUL"),
                    XRaporu = r.Bool("YXRAPORU"), ZRaporu = r.Bool("YZRAPORU"), Iade = r.Bool("YIADE"),
                    IslemMenu = r.Bool("YISLEMMENU"), AdisyonGor = r.Bool("YADISYONGOR"), AdisyonDuzelt = r.Bool("YADISYONDUZELT"),
                    AdisyonYazdir = r.Bool("YADISYONYAZDIR"), RenkSecenek = r.Bool("YRENKSECENEK"), UyeCari = r.Bool("YUYECARI"),
                    AcikSatis = r.Bool("YACIKSATIS"), FiyatGuncelle = r.Bool("YFIYATGUNCELLE"), ResimDegistir = r.Bool("YRESIMDEGISTIR"),
                    MiktarVeSayim = r.Bool("YMIKTARGIRIS") || r.Bool("YSAYIM"),
                    GunKapatma = r.Bool("YGUNKAPATMA"), GunGeriAlma = r.Bool("YGUNGERIALMA")
                });
            }
            // Ordered by waiter name; an empty list comes back when no row matches.
            return l;
        }

        /// <summary>Yeni garson (Id=0) veya güncelle. Kodu ve adı zorunlu, kodu teklik kontrolü; şifre serbest metin.</summary>
        public static int GarsonKaydet(GarsonTanim g)
        {
            // Code, name and phone are trimmed; the password is stored exactly as given, spaces
            // included.
            g.Kodu = g.Kodu.Trim();
            g.Adi = g.Adi.Trim();
            g.Telefon = g.Telefon.Trim();
            if (g.Kodu.Length == 0) throw new Exception("Garson kodu boş olamaz.");
            if (g.Adi.Length == 0) throw new Exception("Garson adı boş olamaz.");

            // Uniqueness is on the code, compared case-insensitively among rows whose SIL is 0 or
            // null; two waiters may share a name.
            if (Convert.ToInt32(SpHelper.Skaler(
                @"SELECT COUNT(*) FROM GARSON WITH (NOLOCK)
              WHERE FIRMAID=@F AND GARSONID<>@ID AND ISNULL(SIL,0)=0 AND UPPER(GKODU)=UPPER(@KODU)",
                ("@F", FirmaId), ("@ID", g.Id), ("@KODU", g.Kodu))) > 0)
                throw new Exception($"“{g.Kodu}” kodlu bir garson/kasiyer zaten var.");

            if (g.Id <= 0)
            {
                // New waiters get SUBEID 0 and SIL 0. The single @MIKTARVESAYIM parameter fills
                // both YMIKTARGIRIS and YSAYIM, which is what keeps the merged flag consistent on
                // the next read.
                object? newId = SpHelper.Skaler(
                    @"INSERT INTO GARSON (FIRMAID, SUBEID, GKODU, GADI, GSIFRE, DEPKODU, GARSONPRIM, TELEFON, PAKETCI,
                                      YINDIRIM, YADISYONYAZ, YHESAPAL, YODEMESIL, YODEMEDUZELT, YGUNSONU, YRAPORLAR,
                                      YMASAAKTAR, YYEMEKSEPETI, YYEMEKSEPETIRED, YYEMEKSEPETIKABUL, YXRAPORU, YZRAPORU,
                                      YIADE, YISLEMMENU, YADISYONGOR, YADISYONDUZELT, YADISYONYAZDIR, YRENKSECENEK,
                                      YUYECARI, YACIKSATIS, YFIYATGUNCELLE, YRESIMDEGISTIR, YMIKTARGIRIS, YSAYIM,
                                      YGUNKAPATMA, YGUNGERIALMA, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, 0, @KODU, @ADI, @SIFRE, @DEP, @PRIM, @TEL, @PAKETCI,
                          @INDIRIM, @ADISYONYAZ, @HESAPAL, @ODEMESIL, @ODEMEDUZELT, @GUNSONUAL, @RAPORLAR,
                          @MASAAKTAR, @YEMEKSEPETI, @YEMEKSEPETIRED, @YEMEKSEPETIKABUL, @XRAPORU, @ZRAPORU,
                          @IADE, @ISLEMMENU, @ADISYONGOR, @ADISYONDUZELT, @ADISYONYAZDIR, @RENKSECENEK,
                          @UYECARI, @ACIKSATIS, @FIYATGUNCELLE, @RESIMDEGISTIR, @MIKTARVESAYIM, @MIKTARVESAYIM,
                          @GUNKAPATMA, @GUNGERIALMA, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    GarsonParams(g).Append(("@U", UserId)).ToArray());
                // The new identity is written back into the passed object, so the caller's
                // GarsonTanim carries its id after the call.
                g.Id = Convert.ToInt32(newId);
                LogServis.Ekle("GARSON", g.Id, $"Garson/Kasiyer Eklendi \\ {g.Kodu} {g.Adi}");
            }
            else
            {
                var log = LogServis.Izle("GARSON", "GARSONID", g.Id);
                // The update uses the same parameter set as the insert plus @U and @ID; @F,
                // already in GarsonParams, restricts the WHERE clause to the session firm.
                SpHelper.SorguCalistir(
                    @"UPDATE GARSON SET GKODU=@KODU, GADI=@ADI, GSIFRE=@SIFRE, DEPKODU=@DEP, GARSONPRIM=@PRIM,
                         TELEFON=@TEL, PAKETCI=@PAKETCI,
                         YINDIRIM=@INDIRIM, YADISYONYAZ=@ADISYONYAZ, YHESAPAL=@HESAPAL, YODEMESIL=@ODEMESIL,
                         YODEMEDUZELT=@ODEMEDUZELT, YGUNSONU=@GUNSONUAL, YRAPORLAR=@RAPORLAR, YMASAAKTAR=@MASAAKTAR,
                         YYEMEKSEPETI=@YEMEKSEPETI, YYEMEKSEPETIRED=@YEMEKSEPETIRED, YYEMEKSEPETIKABUL=@YEMEKSEPETIKABUL,
                         YXRAPORU=@XRAPORU, YZRAPORU=@ZRAPORU, YIADE=@IADE, YISLEMMENU=@ISLEMMENU,
                         YADISYONGOR=@ADISYONGOR, YADISYONDUZELT=@ADISYONDUZELT, YADISYONYAZDIR=@ADISYONYAZDIR,
                         YRENKSECENEK=@RENKSECENEK, YUYECARI=@UYECARI, YACIKSATIS=@ACIKSATIS,
                         YFIYATGUNCELLE=@FIYATGUNCELLE, YRESIMDEGISTIR=@RESIMDEGISTIR,
                         YMIKTARGIRIS=@MIKTARVESAYIM, YSAYIM=@MIKTARVESAYIM,
                         YGUNKAPATMA=@GUNKAPATMA, YGUNGERIALMA=@GUNGERIALMA,
                         EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE GARSONID=@ID AND FIRMAID=@F",
                    GarsonParams(g).Append(("@U", UserId)).Append(("@ID", g.Id)).ToArray());
                // Closes the Izle bracket opened before the update.
                log.DuzeltLogla();
            }
            return g.Id;
        }

        /// <summary>
        /// Shared parameter list for both waiter statements. Every name here must appear in both
        /// SQL texts, so adding a permission means adding a column to the SELECT, the INSERT column
        /// and value lists, the UPDATE SET list and an entry here. The flags are passed as bool
        /// values.
        /// </summary>
        private static (string, object)[] GarsonParams(GarsonTanim g) => new (string, object)[]
        {
            ("@F", FirmaId), ("@KODU", g.Kodu), ("@ADI", g.Adi), ("@SIFRE", g.Sifre), ("@DEP", g.DepKoduHam),
            ("@PRIM", g.PrimOrani), ("@TEL", g.Telefon), ("@PAKETCI", g.Paketci), ("@INDIRIM", g.Indirim),
            ("@ADISYONYAZ", g.AdisyonYaz), ("@HESAPAL", g.HesapAl), ("@ODEMESIL", g.OdemeSil), ("@ODEMEDUZELT", g.OdemeDuzelt),
            ("@GUNSONUAL", g.GunSonuAl), ("@RAPORLAR", g.Raporlar), ("@MASAAKTAR", g.MasaAktar), ("@YEMEKSEPETI", g.YemekSepeti),
            ("@YEMEKSEPETIRED", g.YemekSepetiRed), ("@YEMEKSEPETIKABUL", g.YemekSepetiKabul), ("@XRAPORU", g.XRaporu),
            ("@ZRAPORU", g.ZRaporu), ("@IADE", g.Iade), ("@ISLEMMENU", g.IslemMenu), ("@ADISYONGOR", g.AdisyonGor),
            ("@ADISYONDUZELT", g.AdisyonDuzelt), ("@ADISYONYAZDIR", g.AdisyonYazdir), ("@RENKSECENEK", g.RenkSecenek),
            ("@UYECARI", g.UyeCari), ("@ACIKSATIS", g.AcikSatis), ("@FIYATGUNCELLE", g.FiyatGuncelle),
            ("@RESIMDEGISTIR", g.ResimDegistir), ("@MIKTARVESAYIM", g.MiktarVeSayim), ("@GUNKAPATMA", g.GunKapatma),
            ("@GUNGERIALMA", g.GunGeriAlma)
        };

        /// <summary>
        /// Soft-deletes the waiter with SIL -2; the name is used only in the log text.
        /// </summary>
        public static void GarsonSil(int id, string adi)
        {
            SpHelper.SorguCalistir("UPDATE GARSON SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE GARSONID=@ID AND FIRMAID=@F",
                ("@U", UserId), ("@ID", id), ("@F", FirmaId));
            LogServis.Sil("GARSON", id, $"Garson/Kasiyer Silindi \\ {adi}");
        }

        // ============================================================
        // YAZICI NOKTASI (POSYAZICITIP)
        // ============================================================

        public static List<PosYaziciTanim> YaziciNoktalari(Common.KayitDurum durum)
        {
            // Printer points are listed by target name; YAZICIADI may be empty.
            var l = new List<PosYaziciTanim>();
            foreach (DataRow r in SpHelper.SorguTablo(
                $@"SELECT POSYAZICITIPID, ISNULL(HEDEFYERI,'') HEDEFYERI, ISNULL(YAZICIADI,'') YAZICIADI
               FROM POSYAZICITIP WITH (NOLOCK)
               WHERE FIRMAID=@F AND { TanimServis.SilKosul(durum) }
               ORDER BY HEDEFYERI",
                ("@F", FirmaId)).Rows)
            {
                l.Add(new PosYaziciTanim
                {
                    Id = r.Tam("POSYAZICITIPID"), HedefYeri = r.Str("HEDEFYERI"), YaziciAdi = r.Str("YAZICIADI")
                });
            }
            return l;
        }

        /// <summary>
        /// Saves a printer point. Only the target name is required and unique per firm
        /// (case-insensitive, active rows only); the printer name may be empty.
        /// </summary>
        public static int YaziciNoktasiKaydet(int id, string hedefYeri, string yaziciAdi)
        {
            hedefYeri = hedefYeri.Trim();
            yaziciAdi = yaziciAdi.Trim();
            if (hedefYeri.Length == 0) throw new Exception("Yazıcı hedef yeri boş olamaz.");

            if (Convert.ToInt32(SpHelper.Skaler(
                @"SELECT COUNT(*) FROM POSYAZICITIP WITH (NOLOCK)
              WHERE FIRMAID=@F AND POSYAZICITIPID<>@ID AND ISNULL(SIL,0)=0 AND UPPER(HEDEFYERI)=UPPER(@H)",
                ("@F", FirmaId), ("@ID", id), ("@H", hedefYeri))) > 0)
                throw new Exception($"“{hedefYeri}” adında bir yazıcı noktası zaten var.");

            // An id of zero or less inserts a new row with SUBEID 0.
            if (id <= 0)
            {
                id = Convert.ToInt32(SpHelper.Skaler(
                    @"INSERT INTO POSYAZICITIP (FIRMAID, SUBEID, HEDEFYERI, YAZICIADI, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, 0, @H, @Y, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    ("@F", FirmaId), ("@H", hedefYeri), ("@Y", yaziciAdi), ("@U", UserId)));
                LogServis.Ekle("POSYAZICITIP", id, $"Yazıcı Noktası Eklendi \\ {hedefYeri}");
            }
            else
            {
                // Updates both names inside the Izle / DuzeltLogla bracket, restricted to the
                // session firm.
                var log = LogServis.Izle("POSYAZICITIP", "POSYAZICITIPID", id);
                SpHelper.SorguCalistir(
                    @"UPDATE POSYAZICITIP SET HEDEFYERI=@H, YAZICIADI=@Y, EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE POSYAZICITIPID=@ID AND FIRMAID=@F",
                    ("@H", hedefYeri), ("@Y", yaziciAdi), ("@U", UserId), ("@ID", id), ("@F", FirmaId));
                log.DuzeltLogla();
            }
            return id;
        }

        /// <summary>
        /// Soft-deletes with SIL -2; hall links in DEPYAZICI and product references in STOK are
        /// left as they are.
        /// </summary>
        public static void YaziciNoktasiSil(int id, string hedefYeri)
        {
            SpHelper.SorguCalistir("UPDATE POSYAZICITIP SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE POSYAZICITIPID=@ID AND FIRMAID=@F",
                ("@U", UserId), ("@ID", id), ("@F", FirmaId));
            LogServis.Sil("POSYAZICITIP", id, $"Yazıcı Noktası Silindi \\ {hedefYeri}");
        }

        /// <summary>Silmeden önce: bu yazıcı noktasını kullanan aktif DEPYAZICI satırı sayısı.</summary>
        public static int YaziciNoktasiKullanan(int yaziciTipiId) => Convert.ToInt32(SpHelper.Skaler(
            @"SELECT COUNT(*) FROM DEPYAZICI WITH (NOLOCK)
              WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 AND YAZICITIPID=@Y",
            ("@F", FirmaId), ("@Y", yaziciTipiId)));

        // ============================================================
        // DEPARTMAN YAZICI BAĞLANTISI (DEPYAZICI)
        // ============================================================

        public static List<DepYaziciTanim> DepartmanYazicilari(Common.KayitDurum durum)
        {
            // LEFT JOINs keep a link row even when its hall or printer point is missing, showing
            // an empty name. Sorting is by hall name, then target name.
            var l = new List<DepYaziciTanim>();
            foreach (DataRow r in SpHelper.SorguTablo(
                $@"SELECT DY.DEPYAZICIID, ISNULL(DY.DEPID,0) DEPID, ISNULL(D.ADI,'') DEPARTMANADI,
                      ISNULL(DY.YAZICITIPID,0) YAZICITIPID, ISNULL(P.HEDEFYERI,'') HEDEFYERI,
                      ISNULL(DY.YAZICIADI,'') YAZICIADI, ISNULL(DY.TURU,0) TURU
               FROM DEPYAZICI DY WITH (NOLOCK)
               LEFT JOIN DEPART D WITH (NOLOCK) ON DY.DEPID = D.DEPARTMANID AND D.FIRMAID = DY.FIRMAID
               LEFT JOIN POSYAZICITIP P WITH (NOLOCK) ON DY.YAZICITIPID = P.POSYAZICITIPID AND P.FIRMAID = DY.FIRMAID
               WHERE DY.FIRMAID=@F AND { TanimServis.SilKosul(durum, "DY") }
               ORDER BY D.ADI, P.HEDEFYERI",
                ("@F", FirmaId)).Rows)
            {
                l.Add(new DepYaziciTanim
                {
                    Id = r.Tam("DEPYAZICIID"), DepartmanId = r.Tam("DEPID"), DepartmanAdi = r.Str("DEPARTMANADI"),
                    YaziciTipiId = r.Tam("YAZICITIPID"), HedefYeri = r.Str("HEDEFYERI"), YaziciAdi = r.Str("YAZICIADI"), Turu = r.Tam("TURU")
                });
            }
            return l;
        }

        /// <summary>
        /// Links a printer point to a hall. Both ids must be positive, and each hall–point pair may
        /// have only one active link; TURU and the printer name are stored as given.
        /// </summary>
        public static int DepartmanYazicisiKaydet(int id, int depId, int yaziciTipiId, string yaziciAdi, int turu)
        {
            yaziciAdi = yaziciAdi.Trim();
            if (depId <= 0) throw new Exception("Departman/salon seçiniz.");
            if (yaziciTipiId <= 0) throw new Exception("Yazıcı noktası seçiniz.");

            // The pair check excludes this row's own id, so an update that keeps the same hall and
            // point passes.
            if (Convert.ToInt32(SpHelper.Skaler(
                @"SELECT COUNT(*) FROM DEPYAZICI WITH (NOLOCK)
              WHERE FIRMAID=@F AND DEPYAZICIID<>@ID AND ISNULL(SIL,0)=0 AND DEPID=@D AND YAZICITIPID=@Y",
                ("@F", FirmaId), ("@ID", id), ("@D", depId), ("@Y", yaziciTipiId))) > 0)
                throw new Exception("Bu departman için bu yazıcı noktası zaten tanımlı.");

            if (id <= 0)
            {
                // New links get SUBEID 0 and SIL 0.
                id = Convert.ToInt32(SpHelper.Skaler(
                    @"INSERT INTO DEPYAZICI (FIRMAID, SUBEID, DEPID, YAZICITIPID, TURU, YAZICIADI, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, 0, @D, @Y, @T, @YA, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    ("@F", FirmaId), ("@D", depId), ("@Y", yaziciTipiId), ("@T", turu), ("@YA", yaziciAdi), ("@U", UserId)));
                LogServis.Ekle("DEPYAZICI", id, "Departman Yazıcısı Eklendi");
            }
            else
            {
                // The update may change both the hall and the point; the pair check above already
                // ran against the new values.
                var log = LogServis.Izle("DEPYAZICI", "DEPYAZICIID", id);
                SpHelper.SorguCalistir(
                    @"UPDATE DEPYAZICI SET DEPID=@D, YAZICITIPID=@Y, TURU=@T, YAZICIADI=@YA,
                         EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE DEPYAZICIID=@ID AND FIRMAID=@F",
                    ("@D", depId), ("@Y", yaziciTipiId), ("@T", turu), ("@YA", yaziciAdi), ("@U", UserId), ("@ID", id), ("@F", FirmaId));
                log.DuzeltLogla();
            }
            return id;
        }

        /// <summary>
        /// Soft-deletes the link with SIL -2; the log message has no hall or point name because
        /// none is passed in.
        /// </summary>
        public static void DepartmanYazicisiSil(int id)
        {
            SpHelper.SorguCalistir("UPDATE DEPYAZICI SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE DEPYAZICIID=@ID AND FIRMAID=@F",
                ("@U", UserId), ("@ID", id), ("@F", FirmaId));
            LogServis.Sil("DEPYAZICI", id, "Departman Yazıcısı Silindi");
        }

        // ============================================================
        // ÜRÜN EK ÖZELLİKLERİ / İLAVELER (EKOZELLIK, URUNEKOZELLIK)
        // ============================================================

        public static List<EkOzellikTanim> EkOzellikler(Common.KayitDurum durum)
        {
            // Lists add-ons by group then name, with price and the IKRAM, MANUEL, SURE and
            // TUMURUNLER settings.
            var l = new List<EkOzellikTanim>();
            foreach (DataRow r in SpHelper.SorguTablo(
                $@"SELECT EKOZELLIKID, ISNULL(GRUP,'') GRUP, ISNULL(OZELLIK,'') OZELLIK, ISNULL(FIYAT,0) FIYAT,
                      ISNULL(IKRAM,0) IKRAM, ISNULL(MANUEL,0) MANUEL, ISNULL(SURE,0) SURE,
                      ISNULL(TUMURUNLER,0) TUMURUNLER
               FROM EKOZELLIK WITH (NOLOCK)
               WHERE FIRMAID=@F AND { TanimServis.SilKosul(durum) }
               ORDER BY GRUP, OZELLIK",
                ("@F", FirmaId)).Rows)
            {
                l.Add(new EkOzellikTanim
                {
                    Id = r.Tam("EKOZELLIKID"), Grup = r.Str("GRUP"), Ozellik = r.Str("OZELLIK"), Fiyat = r.Ondalik("FIYAT"),
                    Ikram = r.Bool("IKRAM"), Manuel = r.Bool("MANUEL"), Sure = r.Tam("SURE"), TumUrunler = r.Bool("TUMURUNLER")
                });
            }
            return l;
        }

        /// <summary>Ürünün ilaveleri: tüm ürünlere açık olanlar + ürüne bağlananlar (ürüne özel fiyat varsa o fiyatla).
        /// Ürün seçilmemişse tüm aktif ilaveler.</summary>
        public static List<EkOzellikTanim> UrunEkOzellikleri(int stokId)
        {
            // With no product selected, this falls back to every active add-on, including those
            // not marked for all products.
            if (stokId <= 0) return EkOzellikler(Common.KayitDurum.Aktif);
            var l = new List<EkOzellikTanim>();
            // The price comes from the product link when it has one, otherwise from the add-on:
            // add-on 10 with link price 12 gives 12, and with link price null gives 10. A row is
            // kept when the add-on is open to all products or has a link row for this product;
            // only active add-ons of the session firm are included.
            foreach (DataRow r in SpHelper.SorguTablo(
                @"SELECT E.EKOZELLIKID, ISNULL(E.GRUP,'') GRUP, ISNULL(E.OZELLIK,'') OZELLIK,
                     ISNULL(U.FIYAT, ISNULL(E.FIYAT,0)) FIYAT,
                     ISNULL(E.IKRAM,0) IKRAM, ISNULL(E.MANUEL,0) MANUEL, ISNULL(E.SURE,0) SURE, ISNULL(E.TUMURUNLER,0) TUMURUNLER
              FROM EKOZELLIK E WITH (NOLOCK)
              LEFT JOIN URUNEKOZELLIK U WITH (NOLOCK) ON U.EKOZELLIKID=E.EKOZELLIKID AND U.STOKID=@S
              WHERE E.FIRMAID=@F AND ISNULL(E.SIL,0)=0
                AND (ISNULL(E.TUMURUNLER,0)=1 OR U.URUNEKOZELLIKID IS NOT NULL)
              ORDER BY E.GRUP, E.OZELLIK",
                ("@F", FirmaId), ("@S", stokId)).Rows)
            {
                l.Add(new EkOzellikTanim
                {
                    Id = r.Tam("EKOZELLIKID"), Grup = r.Str("GRUP"), Ozellik = r.Str("OZELLIK"), Fiyat = r.Ondalik("FIYAT"),
                    Ikram = r.Bool("IKRAM"), Manuel = r.Bool("MANUEL"), Sure = r.Tam("SURE"), TumUrunler = r.Bool("TUMURUNLER")
                });
            }
            return l;
        }

        /// <summary>Ürün ekranı: ürüne bağlı ilaveler (EKOZELLIKID → ürüne özel fiyat, yoksa null).</summary>
        public static Dictionary<int, decimal?> UrunIlaveBaglari(int stokId)
        {
            // Returns an empty map when no product is given, so callers need not check for null.
            var sonuc = new Dictionary<int, decimal?>();
            if (stokId <= 0) return sonuc;
            foreach (DataRow r in SpHelper.SorguTablo(
                "SELECT EKOZELLIKID, FIYAT FROM URUNEKOZELLIK WITH (NOLOCK) WHERE STOKID=@S AND EKOZELLIKID IS NOT NULL",
                ("@S", stokId)).Rows)
            {
                // A null FIYAT means the link exists without its own price and is kept as a null
                // entry; if two link rows share an add-on id the later one overwrites the earlier.
                sonuc[r.Tam("EKOZELLIKID")] = r["FIYAT"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(r["FIYAT"]);
            }
            return sonuc;
        }

        /// <summary>Ürün ekranı kaydet: değişiklik yoksa dokunmaz; varsa ürünün bağlarını tek işlemde silip yeniden yazar.</summary>
        public static void UrunIlaveBaglariKaydet(int stokId, string urunAdi, IReadOnlyDictionary<int, decimal?> baglar)
        {
            // Products without an id have no links to save, so nothing is done.
            if (stokId <= 0) return;
            var onceki = UrunIlaveBaglari(stokId);
            // Skips all writes and the log when the map is unchanged: same count and every key
            // present with an equal price, where two nulls count as equal. For example {5: null,
            // 8: 12} against stored {5: null, 8: 12} returns at once; changing 12 to 13 rewrites
            // both rows.
            if (onceki.Count == baglar.Count && baglar.All(b => onceki.TryGetValue(b.Key, out var onc) && onc == b.Value)) return;
            // Delete and inserts are sent as one batch between BEGIN TRAN and COMMIT, so the
            // product's links are replaced as a whole. An empty map leaves only the DELETE, which
            // removes every link for the product.
            var sql = new System.Text.StringBuilder("BEGIN TRAN;\nDELETE FROM URUNEKOZELLIK WHERE STOKID=@S;\n");
            var p = new List<(string Ad, object? Deger)> { ("@S", stokId) };
            // A counter numbers the parameters per link: two entries produce @E0, @P0, @E1 and
            // @P1.
            int si = 0;
            foreach (var (ekId, fiyat) in baglar)
            {
                sql.AppendLine($"INSERT INTO URUNEKOZELLIK (STOKID, EKOZELLIKID, FIYAT) VALUES (@S, @E{si}, @P{si});");
                p.Add(($"@E{si}", ekId));
                // A set price is sent as a double; a null price is stored as NULL so readers fall
                // back to the add-on's own price.
                p.Add(($"@P{si}", fiyat.HasValue ? (object)(double)fiyat.Value : DBNull.Value));
                si++;
            }
            sql.AppendLine("COMMIT;");
            SpHelper.SorguCalistir(sql.ToString(), p.ToArray());
            // The log records the product name and how many links were written.
            LogServis.Ekle("URUNEKOZELLIK", stokId, $"Ürün Ek İlaveleri Güncellendi \\ {urunAdi} \\ {baglar.Count} ilave");
        }

        public static int EkOzellikKaydet(EkOzellikTanim e)
        {
            // Group and name are trimmed; the group may be empty but the name may not.
            e.Grup = e.Grup.Trim();
            e.Ozellik = e.Ozellik.Trim();
            if (e.Ozellik.Length == 0) throw new Exception("İlave açıklaması boş olamaz.");

            // Uniqueness is on the group–name pair, case-insensitive, with a NULL group compared
            // as empty: "İçecek / Buz" and "Tatlı / Buz" may both exist, but a second active
            // "içecek / buz" is rejected.
            if (Convert.ToInt32(SpHelper.Skaler(
                @"SELECT COUNT(*) FROM EKOZELLIK WITH (NOLOCK)
              WHERE FIRMAID=@F AND EKOZELLIKID<>@ID AND ISNULL(SIL,0)=0
                AND UPPER(ISNULL(GRUP,''))=UPPER(@GRUP) AND UPPER(OZELLIK)=UPPER(@OZELLIK)",
                ("@F", FirmaId), ("@ID", e.Id), ("@GRUP", e.Grup), ("@OZELLIK", e.Ozellik))) > 0)
                throw new Exception($"“{e.Grup} / {e.Ozellik}” zaten tanımlı.");

            if (e.Id <= 0)
            {
                // New add-ons get SUBEID 0 and SIL 0; price, flags and SURE are stored as given.
                object? newIdEk = SpHelper.Skaler(
                    @"INSERT INTO EKOZELLIK (FIRMAID, SUBEID, GRUP, OZELLIK, FIYAT, IKRAM, MANUEL, SURE, TUMURUNLER,
                                         SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, 0, @GRUP, @OZELLIK, @FIYAT, @IKRAM, @MANUEL, @SURE, @TUM, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    ("@F", FirmaId), ("@GRUP", e.Grup), ("@OZELLIK", e.Ozellik), ("@FIYAT", e.Fiyat),
                    ("@IKRAM", e.Ikram), ("@MANUEL", e.Manuel), ("@SURE", e.Sure), ("@TUM", e.TumUrunler), ("@U", UserId));
                // The identity is written back into the passed object.
                e.Id = Convert.ToInt32(newIdEk);
                LogServis.Ekle("EKOZELLIK", e.Id, $"Ürün İlavesi Eklendi \\ {e.Grup} {e.Ozellik}");
            }
            else
            {
                // Updates every add-on field inside the Izle / DuzeltLogla bracket; per-product
                // link prices in URUNEKOZELLIK are not touched.
                var log = LogServis.Izle("EKOZELLIK", "EKOZELLIKID", e.Id);
                SpHelper.SorguCalistir(
                    @"UPDATE EKOZELLIK SET GRUP=@GRUP, OZELLIK=@OZELLIK, FIYAT=@FIYAT, IKRAM=@IKRAM, MANUEL=@MANUEL,
                         SURE=@SURE, TUMURUNLER=@TUM, EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE EKOZELLIKID=@ID AND FIRMAID=@F",
                    ("@GRUP", e.Grup), ("@OZELLIK", e.Ozellik), ("@FIYAT", e.Fiyat), ("@IKRAM", e.Ikram),
                    ("@MANUEL", e.Manuel), ("@SURE", e.Sure), ("@TUM", e.TumUrunler), ("@U", UserId), ("@ID", e.Id), ("@F", FirmaId));
                log.DuzeltLogla();
            }
            return e.Id;
        }

        /// <summary>
        /// Soft-deletes with SIL -2; existing product links stay in URUNEKOZELLIK.
        /// </summary>
        public static void EkOzellikSil(int id, string ozellik)
        {
            SpHelper.SorguCalistir("UPDATE EKOZELLIK SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE EKOZELLIKID=@ID AND FIRMAID=@F",
                ("@U", UserId), ("@ID", id), ("@F", FirmaId));
            LogServis.Sil("EKOZELLIK", id, $"Ürün İlavesi Silindi \\ {ozellik}");
        }

        // ============================================================
        // İNDİRİM / İKRAM (POSINDIRIM + POSINDIRIMDETAY)
        // ============================================================

        public static List<IndirimTanim> Indirimler(Common.KayitDurum durum)
        {
            // SATIRSAYI counts the detail lines of each discount, whatever their state.
            var l = new List<IndirimTanim>();
            foreach (DataRow r in 
                SpHelper.SorguTablo($@"SELECT P.POSINDIRIMID, ISNULL(P.INDIRIMADI,'') INDIRIMADI, P.BASLANGIC, P.BITIS,
                      ISNULL(P.INDORAN,0) INDORAN, ISNULL(P.INDTUTAR,0) INDTUTAR, ISNULL(P.INDSIRA,0) INDSIRA,
                      ISNULL(P.MANUEL,0) MANUEL, ISNULL(P.AKTIF,0) AKTIF,
                      (SELECT COUNT(*) FROM POSINDIRIMDETAY WHERE POSINDIRIMID = P.POSINDIRIMID) SATIRSAYI
               FROM POSINDIRIM P WITH (NOLOCK)
               WHERE P.FIRMAID=@F AND { TanimServis.SilKosul(durum, "P") }
               ORDER BY P.INDIRIMADI",
                    ("@F", FirmaId)).Rows)
            {
                // BASLANGIC and BITIS stay null when the columns are NULL, so an open-ended
                // discount is seen as such.
                l.Add(new IndirimTanim
                {
                    Id = r.Tam("POSINDIRIMID"), Adi = r.Str("INDIRIMADI"),
                    Baslangic = r["BASLANGIC"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(r["BASLANGIC"]),
                    Bitis = r["BITIS"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(r["BITIS"]),
                    IndOrani = r.Ondalik("INDORAN"), IndTutar = r.Ondalik("INDTUTAR"), Sira = r.Tam("INDSIRA"),
                    Manuel = r.Bool("MANUEL"), Aktif = r.Bool("AKTIF"), SatirSayi = r.Tam("SATIRSAYI")
                });
            }
            return l;
        }

        /// <summary>Düzenleme için: başlık + tüm satırlar.</summary>
        public static IndirimTanim? IndirimDetayGetir(int id)
        {
            // Reads the header by id within the session firm.
            var dt = SpHelper.SorguTablo(
                @"SELECT POSINDIRIMID, ISNULL(INDIRIMADI,'') INDIRIMADI, BASLANGIC, BITIS,
                     ISNULL(INDORAN,0) INDORAN, ISNULL(INDTUTAR,0) INDTUTAR, ISNULL(INDSIRA,0) INDSIRA,
                     ISNULL(MANUEL,0) MANUEL, ISNULL(AKTIF,0) AKTIF
              FROM POSINDIRIM WITH (NOLOCK) WHERE POSINDIRIMID=@ID AND FIRMAID=@F",
                ("@ID", id), ("@F", FirmaId));
            // Returns null for an unknown id or a discount of another firm.
            if (dt.Rows.Count == 0) return null;
            var r = dt.Rows[0];
            var t = new IndirimTanim
            {
                Id = id, Adi = r.Str("INDIRIMADI"),
                Baslangic = r["BASLANGIC"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(r["BASLANGIC"]),
                Bitis = r["BITIS"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(r["BITIS"]),
                IndOrani = r.Ondalik("INDORAN"), IndTutar = r.Ondalik("INDTUTAR"), Sira = r.Tam("INDSIRA"),
                Manuel = r.Bool("MANUEL"), Aktif = r.Bool("AKTIF")
            };
            // Detail lines have no firm column; they are reached only through a header already
            // confirmed to belong to the firm. The STOK join is firm-scoped, so a line whose
            // product is missing or of another firm shows an empty name. Lines are ordered by
            // product name.
            foreach (DataRow s in 
                SpHelper.SorguTablo(
                    @"SELECT DET.POSINDIRIMDETAYID, DET.STOKID, ISNULL(S.ADI,'') ADI,
                     ISNULL(DET.INDORAN,0) INDORAN, ISNULL(DET.INDTUTAR,0) INDTUTAR
              FROM POSINDIRIMDETAY DET WITH (NOLOCK)
              LEFT JOIN STOK S WITH (NOLOCK) ON DET.STOKID = S.STOKID AND S.FIRMAID=@F
              WHERE DET.POSINDIRIMID=@ID
              ORDER BY S.ADI",
                    ("@ID", id), ("@F", FirmaId)).Rows)
            {
                t.Satirlar.Add(new IndirimSatiri
                {
                    Id = s.Tam("POSINDIRIMDETAYID"), StokId = s.Tam("STOKID"), UrunAdi = s.Str("ADI"),
                    IndOrani = s.Ondalik("INDORAN"), IndTutari = s.Ondalik("INDTUTAR")
                });
            }
            return t;
        }

        /// <summary>Yeni indirim/ikram (id=0) veya güncelle. Ad teklik kontrolü; satırlar silinip yeniden yazılır.</summary>
        public static int IndirimKaydet(IndirimTanim t)
        {
            // Only the name is required; dates, rate, amount, order and flags are stored as given.
            t.Adi = t.Adi.Trim();
            if (t.Adi.Length == 0) throw new Exception("İndirim adı boş olamaz.");

            // Discount names are unique per firm among rows whose SIL is 0 or null, compared
            // case-insensitively.
            if (Convert.ToInt32(SpHelper.Skaler(
                @"SELECT COUNT(*) FROM POSINDIRIM WITH (NOLOCK)
              WHERE FIRMAID=@F AND POSINDIRIMID<>@ID AND ISNULL(SIL,0)=0 AND UPPER(INDIRIMADI)=UPPER(@ADI)",
                ("@F", FirmaId), ("@ID", t.Id), ("@ADI", t.Adi))) > 0)
                throw new Exception($"“{t.Adi}” adında bir indirim zaten var.");

            if (t.Id <= 0)
            {
                // Null start or end dates are sent as DBNull so the columns stay NULL.
                object? newIndId = SpHelper.Skaler(
                    @"INSERT INTO POSINDIRIM (FIRMAID, SUBEID, INDIRIMADI, BASLANGIC, BITIS, INDORAN, INDTUTAR,
                                          INDSIRA, MANUEL, AKTIF, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, 0, @ADI, @BAS, @BIT, @ORAN, @TUTAR, @SIRA, @MANUEL, @AKTIF, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    ("@F", FirmaId), ("@ADI", t.Adi), ("@BAS", (object?)t.Baslangic ?? DBNull.Value),
                    ("@BIT", (object?)t.Bitis ?? DBNull.Value), ("@ORAN", t.IndOrani), ("@TUTAR", t.IndTutar),
                    ("@SIRA", t.Sira), ("@MANUEL", t.Manuel), ("@AKTIF", t.Aktif), ("@U", UserId));
                // The identity is written back into the passed object before the detail lines are
                // saved, since those lines need it.
                t.Id = Convert.ToInt32(newIndId);
                LogServis.Ekle("POSINDIRIM", t.Id, $"İndirim Eklendi \\ {t.Adi}");
            }
            else
            {
                var log = LogServis.Izle("POSINDIRIM", "POSINDIRIMID", t.Id);
                // The header update uses the same null-to-DBNull handling for the dates.
                SpHelper.SorguCalistir(
                    @"UPDATE POSINDIRIM SET INDIRIMADI=@ADI, BASLANGIC=@BAS, BITIS=@BIT, INDORAN=@ORAN, INDTUTAR=@TUTAR,
                         INDSIRA=@SIRA, MANUEL=@MANUEL, AKTIF=@AKTIF, EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE POSINDIRIMID=@ID AND FIRMAID=@F",
                    ("@ADI", t.Adi), ("@BAS", (object?)t.Baslangic ?? DBNull.Value), ("@BIT", (object?)t.Bitis ?? DBNull.Value),
                    ("@ORAN", t.IndOrani), ("@TUTAR", t.IndTutar), ("@SIRA", t.Sira), ("@MANUEL", t.Manuel),
                    ("@AKTIF", t.Aktif), ("@U", UserId), ("@ID", t.Id), ("@F", FirmaId));
                log.DuzeltLogla();
            }

            // Detail lines are replaced wholesale after the header is saved, for new and existing
            // discounts alike. Only StokId and the two amounts of each line are written; the Id
            // values held in Satirlar are not.
            SpHelper.SorguCalistir("DELETE FROM POSINDIRIMDETAY WHERE POSINDIRIMID=@ID", ("@ID", t.Id));
            foreach (var s in t.Satirlar)
            {
                // Each line is inserted with its own statement, in the order of t.Satirlar.
                SpHelper.SorguCalistir(
                    @"INSERT INTO POSINDIRIMDETAY (POSINDIRIMID, STOKID, INDORAN, INDTUTAR)
                  VALUES (@ID, @STOK, @ORAN, @TUTAR)",
                    ("@ID", t.Id), ("@STOK", s.StokId), ("@ORAN", s.IndOrani), ("@TUTAR", s.IndTutari));
            }
            return t.Id;
        }

        /// <summary>
        /// Soft-deletes the header with SIL -2; its detail lines remain in POSINDIRIMDETAY.
        /// </summary>
        public static void IndirimSil(int id, string adi)
        {
            SpHelper.SorguCalistir("UPDATE POSINDIRIM SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE POSINDIRIMID=@ID AND FIRMAID=@F",
                ("@U", UserId), ("@ID", id), ("@F", FirmaId));
            LogServis.Sil("POSINDIRIM", id, $"İndirim Silindi \\ {adi}");
        }

        // ============================================================
        // MENÜ — ÜRÜN / GRUP (STOK / SGRUP)
        // ============================================================

        /// <summary>Menü ürün arama: ad veya koda göre ilk 50 menü ürünü.</summary>
        public static List<MenuUrunOzet> MenuUrunAra(string q)
        {
            // An empty search text drops the filter, so the first 50 menu products by name are
            // returned.
            q = q.Trim();
            var l = new List<MenuUrunOzet>();
            // The filter matches name or code; @Q is always passed and is simply unused when the
            // text is empty. A search for "kö" becomes "%kö%". Any % or _ typed by the user acts
            // as a LIKE wildcard.
            string extraWhere = q.Length > 0 ? "AND (ADI LIKE @Q OR KODU LIKE @Q)" : "";
            foreach (DataRow r in SpHelper.SorguTablo(
                $@"SELECT TOP 50 STOKID, ISNULL(KODU,'') KODU, ISNULL(ADI,'') ADI, ISNULL(SFIYAT1,0) SFIYAT1, ISNULL(POSTURU,'') POSTURU,
                      ISNULL(BARKOD,'') BARKOD, ISNULL(YARIMFIYAT,0) YARIMFIYAT, ISNULL(DUBLEFIYAT,0) DUBLEFIYAT
               FROM STOK WITH (NOLOCK)
               WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 AND ISNULL(TURU,'')='Mamul' {extraWhere}
               ORDER BY ADI",
                ("@F", FirmaId), ("@Q", "%" + q + "%")).Rows)
            {
                // Products are active stock rows whose TURU is 'Mamul'; the other query columns
                // default to empty text or 0.
                l.Add(new MenuUrunOzet(r.Tam("STOKID"), r.Str("KODU"), r.Str("ADI"), r.Ondalik("SFIYAT1"), r.Str("POSTURU"),
                    r.Str("BARKOD"), r.Ondalik("YARIMFIYAT"), r.Ondalik("DUBLEFIYAT")));
            }
            return l;
        }

        /// <summary>Grup butonu: gruptaki ilk 100 menü ürünü (sıra no, yoksa ada göre).</summary>
        public static List<MenuUrunOzet> MenuUrunleriGrup(int grupId)
        {
            // Reads the first 100 active menu products of one group.
            var l = new List<MenuUrunOzet>();
            // NULLIF turns an empty EKKOD into NULL so those products sort by name; the sort is
            // textual, so EKKOD "10" comes before "2", and an EKKOD and a product name share the
            // same sort order.
            foreach (DataRow r in SpHelper.SorguTablo(
                @"SELECT TOP 100 STOKID, ISNULL(KODU,'') KODU, ISNULL(ADI,'') ADI, ISNULL(SFIYAT1,0) SFIYAT1, ISNULL(POSTURU,'') POSTURU,
                     ISNULL(BARKOD,'') BARKOD, ISNULL(YARIMFIYAT,0) YARIMFIYAT, ISNULL(DUBLEFIYAT,0) DUBLEFIYAT
              FROM STOK WITH (NOLOCK)
              WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 AND ISNULL(TURU,'')='Mamul' AND GRUPID=@G
              ORDER BY ISNULL(NULLIF(EKKOD,''),ADI), ADI",
                ("@F", FirmaId), ("@G", grupId)).Rows)
            {
                l.Add(new MenuUrunOzet(r.Tam("STOKID"), r.Str("KODU"), r.Str("ADI"), r.Ondalik("SFIYAT1"), r.Str("POSTURU"),
                    r.Str("BARKOD"), r.Ondalik("YARIMFIYAT"), r.Ondalik("DUBLEFIYAT")));
            }
            return l;
        }

        /// <summary>"Tüm Ürünler": ada göre ilk 500 menü ürünü.</summary>
        public static List<MenuUrunOzet> MenuUrunTumu()
        {
            // Loads at most 500 menu products by name without barcode or half and double prices.
            var l = new List<MenuUrunOzet>();
            foreach (DataRow r in SpHelper.SorguTablo(
                @"SELECT TOP 500 STOKID, ISNULL(KODU,'') KODU, ISNULL(ADI,'') ADI, ISNULL(SFIYAT1,0) SFIYAT1, ISNULL(POSTURU,'') POSTURU
              FROM STOK WITH (NOLOCK)
              WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 AND ISNULL(TURU,'')='Mamul'
              ORDER BY ADI",
                ("@F", FirmaId)).Rows)
            {
                // Barcode is passed as empty and the half and double prices as 0 because this
                // query does not read them.
                l.Add(new MenuUrunOzet(r.Tam("STOKID"), r.Str("KODU"), r.Str("ADI"), r.Ondalik("SFIYAT1"), r.Str("POSTURU"),
                    "", 0m, 0m));
            }
            return l;
        }

        /// <summary>Tüm menü ürünleri tek sorguda: düz liste + grup kimliğine göre ayrılmış listeler.</summary>
        public static (List<MenuUrunOzet> Tum, Dictionary<int, List<MenuUrunOzet>> GrupBazli) MenuUrunleriTopluGrupBazli()
        {
            // Runs one query over every active menu product, with no TOP limit, and fills a flat
            // list and a per-group map in the same pass.
            var tum = new List<MenuUrunOzet>();
            var grupBazli = new Dictionary<int, List<MenuUrunOzet>>();
            // Rows are ordered by group, then EKKOD or name, so each group's list comes out in the
            // same order as MenuUrunleriGrup gives.
            foreach (DataRow r in SpHelper.SorguTablo(
                @"SELECT STOKID, ISNULL(GRUPID,0) GRUPID, ISNULL(KODU,'') KODU, ISNULL(ADI,'') ADI,
                     ISNULL(SFIYAT1,0) SFIYAT1, ISNULL(POSTURU,'') POSTURU
              FROM STOK WITH (NOLOCK)
              WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 AND ISNULL(TURU,'')='Mamul'
              ORDER BY GRUPID, ISNULL(NULLIF(EKKOD,''),ADI), ADI",
                ("@F", FirmaId)).Rows)
            {
                // One MenuUrunOzet is built per row and added to both collections; barcode and
                // half and double prices are not read here.
                var urun = new MenuUrunOzet(r.Tam("STOKID"), r.Str("KODU"), r.Str("ADI"), r.Ondalik("SFIYAT1"), r.Str("POSTURU"),
                    "", 0m, 0m);
                tum.Add(urun);
                int gid = r.Tam("GRUPID");
                // A group's list is created when its first product arrives. Products with a NULL
                // group land under key 0, and groups without products get no key.
                if (!grupBazli.TryGetValue(gid, out var liste)) grupBazli[gid] = liste = new List<MenuUrunOzet>();
                liste.Add(urun);
            }
            return (tum, grupBazli);
        }

        public static List<MenuGrupTanim> MenuGruplari(Common.KayitDurum durum)
        {
            var l = new List<MenuGrupTanim>();
            // Only groups whose GRUPTURU is 'URUN' are listed; a NULL GRUPTURU counts as 'STOK'
            // and is left out. URUNSAYI counts active 'Mamul' products in the group. OZELKOD1 is
            // the sort number: values "2", "10" and "x" sort as 2, 10, then x, because non-numeric
            // or empty values become 999999, and ties sort by name.
            foreach (DataRow r in SpHelper.SorguTablo(
                $@"SELECT SGRUPID, ISNULL(GRUPKODU,'') GRUPKODU, ISNULL(GRUPADI,'') GRUPADI,
                      ISNULL(ANAGRUPADI,'') ANAGRUPADI,
                      ISNULL(CAST(SGRUPPOSTURU AS VARCHAR(5)),'') POSTURU,
                      ISNULL(POSGRUBU,'') POSGRUBU, ISNULL(POSAKTIFMI,0) POSAKTIFMI,
                      ISNULL(OZELKOD1,'') OZELKOD1,
                      (SELECT COUNT(*) FROM STOK s WITH (NOLOCK)
                       WHERE s.GRUPID = SGRUP.SGRUPID AND s.FIRMAID = SGRUP.FIRMAID
                         AND ISNULL(s.SIL,0) = 0 AND ISNULL(s.TURU,'') = 'Mamul') URUNSAYI
               FROM SGRUP WITH (NOLOCK)
               WHERE FIRMAID=@F AND ISNULL(GRUPTURU,'STOK')='URUN' AND { TanimServis.SilKosul(durum) }
               ORDER BY ISNULL(TRY_CAST(OZELKOD1 AS INT), 999999), GRUPADI",
                ("@F", FirmaId)).Rows)
            {
                // PosTuru arrives as text because the query casts SGRUPPOSTURU to VARCHAR, giving
                // "" for NULL.
                l.Add(new MenuGrupTanim
                {
                    Id = r.Tam("SGRUPID"), Kodu = r.Str("GRUPKODU"), Adi = r.Str("GRUPADI"), UrunSayi = r.Tam("URUNSAYI"),
                    AnaGrupAdi = r.Str("ANAGRUPADI"), PosTuru = r.Str("POSTURU"), PosGrubu = r.Str("POSGRUBU"),
                    PosAktifMi = r.Bool("POSAKTIFMI"), SiraNo = r.Str("OZELKOD1")
                });
            }
            return l;
        }

        /// <summary>Combo listesi: aktif menü grupları.</summary>
        public static List<MenuGrupTanim> MenuGruplariSecim() => MenuGruplari(Common.KayitDurum.Aktif);

        /// <summary>Yeni grup (id=0) veya güncelle. Grup adı zorunlu ve teklik kontrolü; sıra no OZELKOD1'e yazılır.</summary>
        public static int MenuGrubuKaydet(int id, string kodu, string adi, string anaGrupAdi, string posTuru, string posGrubu,
                                          bool posAktifMi, string siraNo)
        {
            // Every text except posTuru is trimmed; posTuru is used only through int.TryParse
            // below.
            kodu = kodu.Trim();
            adi = adi.Trim();
            anaGrupAdi = anaGrupAdi.Trim();
            posGrubu = posGrubu.Trim();
            siraNo = siraNo.Trim();
            if (adi.Length == 0) throw new Exception("Menü grup adı boş olamaz.");

            // Group names are unique only among active 'URUN' groups, so a stock group with the
            // same name does not block a menu group.
            if (Convert.ToInt32(SpHelper.Skaler(
                @"SELECT COUNT(*) FROM SGRUP WITH (NOLOCK)
              WHERE FIRMAID=@F AND SGRUPID<>@ID AND ISNULL(SIL,0)=0
                AND ISNULL(GRUPTURU,'STOK')='URUN' AND UPPER(GRUPADI)=UPPER(@ADI)",
                ("@F", FirmaId), ("@ID", id), ("@ADI", adi))) > 0)
                throw new Exception($"“{adi}” adında bir menü grubu zaten var.");

            // A numeric type is stored as an int and anything else as NULL: "3" gives 3, while ""
            // or "abc" gives NULL.
            object posTuruValue = posTuru.Length > 0 && int.TryParse(posTuru, out var pt) ? pt : DBNull.Value;

            if (id <= 0)
            {
                // Unlike most inserts here, SUBEID is the session branch, and GRUPTURU is fixed to
                // 'URUN' so the new row shows up in MenuGruplari.
                id = Convert.ToInt32(SpHelper.Skaler(
                    @"INSERT INTO SGRUP (FIRMAID, SUBEID, GRUPKODU, GRUPADI, ANAGRUPADI, SGRUPPOSTURU,
                                      POSGRUBU, POSAKTIFMI, OZELKOD1, GRUPTURU, SIL, ADD_DATE, ADD_USERID)
                  -- SUBEID = oturum şubesi (kullanıcı 2026-10-12; önceden sabit 0)
                  VALUES (@F, @SUBE, @KODU, @ADI, @ANAGRUPADI, @POSTURU, @POSGRUBU, @POSAKTIF, @SIRANO,
                          'URUN', 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    ("@F", FirmaId), ("@SUBE", SubeId), ("@KODU", kodu), ("@ADI", adi), ("@ANAGRUPADI", anaGrupAdi),
                    ("@POSTURU", posTuruValue), ("@POSGRUBU", posGrubu), ("@POSAKTIF", posAktifMi), ("@SIRANO", siraNo),
                    ("@U", UserId)));
                LogServis.Ekle("SGRUP", id, $"Menü Grubu Eklendi \\ {adi}");
            }
            else
            {
                var log = LogServis.Izle("SGRUP", "SGRUPID", id);
                // The GRUPTURU condition keeps this from changing a non-menu group that happens to
                // have the same id.
                SpHelper.SorguCalistir(
                    @"UPDATE SGRUP SET GRUPKODU=@KODU, GRUPADI=@ADI, ANAGRUPADI=@ANAGRUPADI,
                                    SGRUPPOSTURU=@POSTURU, POSGRUBU=@POSGRUBU, POSAKTIFMI=@POSAKTIF,
                                    OZELKOD1=@SIRANO, EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE SGRUPID=@ID AND FIRMAID=@F AND ISNULL(GRUPTURU,'STOK')='URUN'",
                    ("@KODU", kodu), ("@ADI", adi), ("@ANAGRUPADI", anaGrupAdi), ("@POSTURU", posTuruValue),
                    ("@POSGRUBU", posGrubu), ("@POSAKTIF", posAktifMi), ("@SIRANO", siraNo), ("@U", UserId),
                    ("@ID", id), ("@F", FirmaId));
                log.DuzeltLogla();
            }
            // Returns the new identity after an insert, or the id passed in after an update.
            return id;
        }

        /// <summary>
        /// Soft-deletes a menu group with SIL -2; its products keep their GRUPID.
        /// </summary>
        public static void MenuGrubuSil(int id, string adi)
        {
            // The same GRUPTURU condition restricts the delete to menu groups of the session firm.
            SpHelper.SorguCalistir(
                @"UPDATE SGRUP SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U
              WHERE SGRUPID=@ID AND FIRMAID=@F AND ISNULL(GRUPTURU,'STOK')='URUN'",
                ("@U", UserId), ("@ID", id), ("@F", FirmaId));
            LogServis.Sil("SGRUP", id, $"Menü Grubu Silindi \\ {adi}");
        }

        public static List<MenuUrunKart> MenuUrunleri(Common.KayitDurum durum)
        {
            // Lists menu products ('Mamul') with group name and the first order printer's target
            // name from LEFT JOINs. Currencies 2 and 3 default to "TL" when NULL.
            var l = new List<MenuUrunKart>();
            foreach (DataRow r in SpHelper.SorguTablo(
                $@"SELECT S.STOKID, ISNULL(S.KODU,'') KODU, ISNULL(S.ADI,'') ADI, ISNULL(S.GRUPID,0) GRUPID,
                      ISNULL(G.GRUPADI,'') GRUPADI, ISNULL(S.SFIYAT1,0) SFIYAT1, ISNULL(S.SATISKDV,0) SATISKDV,
                      ISNULL(S.BIRIM,'') BIRIM, ISNULL(S.POSTURU,'') POSTURU, ISNULL(S.POSYAZICIID1,0) POSYAZICIID1,
                      ISNULL(P.HEDEFYERI,'') HEDEFYERI, ISNULL(S.GGRUP,'') GGRUP,
                      ISNULL(S.SFIYAT2,0) SFIYAT2, ISNULL(S.SFIYAT3,0) SFIYAT3,
                      ISNULL(S.SDOVIZ2,'TL') SDOVIZ2, ISNULL(S.SDOVIZ3,'TL') SDOVIZ3,
                      ISNULL(S.YARIMFIYAT,0) YARIMFIYAT, ISNULL(S.DUBLEFIYAT,0) DUBLEFIYAT
               FROM STOK S WITH (NOLOCK)
               LEFT JOIN SGRUP G WITH (NOLOCK) ON S.GRUPID = G.SGRUPID AND G.FIRMAID = S.FIRMAID
               LEFT JOIN POSYAZICITIP P WITH (NOLOCK) ON S.POSYAZICIID1 = P.POSYAZICITIPID AND P.FIRMAID = S.FIRMAID
               WHERE S.FIRMAID=@F AND ISNULL(S.TURU,'')='Mamul' AND { TanimServis.SilKosul(durum, "S") }
               ORDER BY S.ADI",
                ("@F", FirmaId)).Rows)
            {
                l.Add(new MenuUrunKart
                {
                    Id = r.Tam("STOKID"), Kodu = r.Str("KODU"), Adi = r.Str("ADI"), GrupId = r.Tam("GRUPID"),
                    GrupAdi = r.Str("GRUPADI"), Fiyat = r.Ondalik("SFIYAT1"), SatisKdv = r.Ondalik("SATISKDV"), Birim = r.Str("BIRIM"),
                    PosTuru = r.Str("POSTURU"), SipYazici1Id = r.Tam("POSYAZICIID1"), SipYazici1Adi = r.Str("HEDEFYERI"),
                    GelirGrubuKodu = r.Str("GGRUP"), Fiyat2 = r.Ondalik("SFIYAT2"), Fiyat3 = r.Ondalik("SFIYAT3"), Doviz2 = r.Str("SDOVIZ2"), Doviz3 = r.Str("SDOVIZ3"),
                    YarimFiyat = r.Ondalik("YARIMFIYAT"), DubleFiyat = r.Ondalik("DUBLEFIYAT")
                });
            }
            return l;
        }

        /// <summary>
        /// Carries the changes for a bulk product update; a null field means "leave this column as
        /// it is".
        /// </summary>
        public sealed class MenuUrunTopluGuncelleme
        {
            /// <summary>
            /// Set to a printer-point id to change POSYAZICIID1 on every selected product; a value
            /// of 0 is written as 0, not as null.
            /// </summary>
            public int? SipYazici1Id;
            public int? SipYazici2Id;
            public string? PosTuru;
            public int? GrupId;
            public string? GelirGrubuKodu;
            /// <summary>
            /// True when no field is set; MenuUrunTopluGuncelle then returns 0 without touching the
            /// database.
            /// </summary>
            public bool BosMu => !SipYazici1Id.HasValue && !SipYazici2Id.HasValue && PosTuru == null
                                 && !GrupId.HasValue && GelirGrubuKodu == null;
        }

        /// <summary>Menü ürünü kartındaki alerjen listesi.</summary>
        public static List<AlerjenTanim> AlerjenListesi()
        {
            // Allergens are read without a firm filter, ordered by SIRA with NULL treated as 999,
            // then by name.
            var l = new List<AlerjenTanim>();
            foreach (DataRow r in SpHelper.SorguTablo(
                "SELECT ALERJENID, KODU, ADI FROM ALERJEN WITH (NOLOCK) WHERE ISNULL(SIL,0)=0 ORDER BY ISNULL(SIRA,999), ADI").Rows)
                l.Add(new AlerjenTanim(r.Tam("ALERJENID"), r.Str("KODU"), r.Str("ADI")));
            return l;
        }

        public static MenuUrunKart? MenuUrunDetayGetir(int id)
        {
            // Reads one menu product with all card fields. Defaults differ by column: a NULL
            // SFIYAT1KDV reads as 1 (true) while prices 2–5 read as 0, POSTURU defaults to "1",
            // and every currency defaults to "TL". Group, income group and both printer names come
            // from LEFT JOINs, so missing references show as empty text.
            var dt = SpHelper.SorguTablo(
                @"SELECT S.STOKID, ISNULL(S.KODU,'') KODU, ISNULL(S.EKKOD,'') EKKOD, ISNULL(S.ADI,'') ADI,
                     ISNULL(S.GRUPID,0) GRUPID, ISNULL(G.GRUPADI,'') GRUPADI,
                     ISNULL(S.SFIYAT1,0) SFIYAT1, ISNULL(S.SDOVIZ1,'TL') SDOVIZ1, ISNULL(S.SFIYAT1KDV,1) SFIYAT1KDV,
                     ISNULL(S.YARIMFIYAT,0) YARIMFIYAT, ISNULL(S.DUBLEFIYAT,0) DUBLEFIYAT,
                     ISNULL(S.SATISKDV,0) SATISKDV, ISNULL(S.ALISKDV,0) ALISKDV, ISNULL(S.BIRIM,'') BIRIM,
                     ISNULL(S.GGRUP,'') GGRUP, ISNULL(GG.ADI,'') GGADI,
                     ISNULL(S.POSYAZICIID1,0) POSYAZICIID1, ISNULL(P1.HEDEFYERI,'') HEDEFYERI1,
                     ISNULL(S.POSYAZICIID2,0) POSYAZICIID2, ISNULL(P2.HEDEFYERI,'') HEDEFYERI2,
                     ISNULL(S.BARKOD,'') BARKOD, ISNULL(S.MALIYET,0) MALIYET, ISNULL(S.POSTURU,'1') POSTURU,
                     ISNULL(S.ETERAZI,0) ETERAZI, ISNULL(S.KGSATILIR,0) KGSATILIR,
                     ISNULL(S.ODENMEZ,0) ODENMEZ, ISNULL(S.HLISTE,0) HLISTE, ISNULL(S.DSATIS,0) DSATIS,
                     ISNULL(S.UHHOUR,0) UHHOUR,
                     ISNULL(S.SFIYAT2,0) SFIYAT2, ISNULL(S.SFIYAT3,0) SFIYAT3, ISNULL(S.SFIYAT4,0) SFIYAT4, ISNULL(S.SFIYAT5,0) SFIYAT5,
                     ISNULL(S.SDOVIZ2,'TL') SDOVIZ2, ISNULL(S.SDOVIZ3,'TL') SDOVIZ3, ISNULL(S.SDOVIZ4,'TL') SDOVIZ4, ISNULL(S.SDOVIZ5,'TL') SDOVIZ5,
                     ISNULL(S.SFIYAT2KDV,0) SFIYAT2KDV, ISNULL(S.SFIYAT3KDV,0) SFIYAT3KDV,
                     ISNULL(S.SFIYAT4KDV,0) SFIYAT4KDV, ISNULL(S.SFIYAT5KDV,0) SFIYAT5KDV,
                     ISNULL(S.EK1,'') EK1, ISNULL(S.EK2,'') EK2, ISNULL(S.EK3,'') EK3, ISNULL(S.EK4,'') EK4,
                     ISNULL(S.PISIRMEMETOD,'') PISIRMEMETOD,
                     ISNULL(S.PISIRMESURE,0) PISIRMESURE, ISNULL(S.PISIRMESICAKLIK,0) PISIRMESICAKLIK,
                     ISNULL(S.SUNUMSURE,0) SUNUMSURE, ISNULL(S.SUNUMSICAKLIK,0) SUNUMSICAKLIK,
                     ISNULL(S.SOGUTMASURE,0) SOGUTMASURE, ISNULL(S.SOGUTMASICAKLIK,0) SOGUTMASICAKLIK,
                     ISNULL(S.SAKLAMASURE,0) SAKLAMASURE, ISNULL(S.SAKLAMASICAKLIK,0) SAKLAMASICAKLIK,
                     ISNULL(S.KALORI,0) KALORI, ISNULL(S.HAZIRLIK,'') HAZIRLIK
              FROM STOK S WITH (NOLOCK)
              LEFT JOIN SGRUP G WITH (NOLOCK) ON S.GRUPID = G.SGRUPID AND G.FIRMAID = S.FIRMAID
              LEFT JOIN GELIRGRUP GG WITH (NOLOCK) ON S.GGRUP = GG.KODU AND GG.FIRMAID = S.FIRMAID
              LEFT JOIN POSYAZICITIP P1 WITH (NOLOCK) ON S.POSYAZICIID1 = P1.POSYAZICITIPID AND P1.FIRMAID = S.FIRMAID
              LEFT JOIN POSYAZICITIP P2 WITH (NOLOCK) ON S.POSYAZICIID2 = P2.POSYAZICITIPID AND P2.FIRMAID = S.FIRMAID
              WHERE S.STOKID=@ID AND S.FIRMAID=@F AND ISNULL(S.TURU,'')='Mamul'",
                ("@ID", id), ("@F", FirmaId));
            // Returns null when the id is unknown, belongs to another firm or is not a 'Mamul'
            // product.
            if (dt.Rows.Count == 0) return null;
            var r = dt.Rows[0];
            // EKKOD feeds SiraNo, ODENMEZ feeds PersoneleSatilmaz, HLISTE feeds FavoriListeyeAl
            // and EK1–EK4 feed the four foreign-name fields; MenuUrunParams maps the same pairs
            // back when saving. The allergen ids come from a second query.
            return new MenuUrunKart
            {
                Id = id, Kodu = r.Str("KODU"), SiraNo = r.Str("EKKOD"), Adi = r.Str("ADI"), GrupId = r.Tam("GRUPID"), GrupAdi = r.Str("GRUPADI"),
                Fiyat = r.Ondalik("SFIYAT1"), Doviz = r.Str("SDOVIZ1"), KdvDahil = r.Bool("SFIYAT1KDV"),
                YarimFiyat = r.Ondalik("YARIMFIYAT"), DubleFiyat = r.Ondalik("DUBLEFIYAT"),
                SatisKdv = r.Ondalik("SATISKDV"), AlisKdv = r.Ondalik("ALISKDV"), Birim = r.Str("BIRIM"), GelirGrubuKodu = r.Str("GGRUP"),
                GelirGrubuAdi = r.Str("GGADI"), SipYazici1Id = r.Tam("POSYAZICIID1"), SipYazici1Adi = r.Str("HEDEFYERI1"),
                SipYazici2Id = r.Tam("POSYAZICIID2"), SipYazici2Adi = r.Str("HEDEFYERI2"),
                Barkod = r.Str("BARKOD"), Maliyet = r.Ondalik("MALIYET"), PosTuru = r.Str("POSTURU"),
                ETerazi = r.Bool("ETERAZI"), KgSatilir = r.Bool("KGSATILIR"), PersoneleSatilmaz = r.Bool("ODENMEZ"), FavoriListeyeAl = r.Bool("HLISTE"),
                FaturaIleSatilir = r.Bool("DSATIS"), HappyHourUygulanir = r.Bool("UHHOUR"),
                Fiyat2 = r.Ondalik("SFIYAT2"), Fiyat3 = r.Ondalik("SFIYAT3"), Fiyat4 = r.Ondalik("SFIYAT4"), Fiyat5 = r.Ondalik("SFIYAT5"),
                Doviz2 = r.Str("SDOVIZ2"), Doviz3 = r.Str("SDOVIZ3"), Doviz4 = r.Str("SDOVIZ4"), Doviz5 = r.Str("SDOVIZ5"),
                KdvDahil2 = r.Bool("SFIYAT2KDV"), KdvDahil3 = r.Bool("SFIYAT3KDV"), KdvDahil4 = r.Bool("SFIYAT4KDV"), KdvDahil5 = r.Bool("SFIYAT5KDV"),
                IngilizceAdi = r.Str("EK1"), AlmancaAdi = r.Str("EK2"), RuscaAdi = r.Str("EK3"), ArapcaAdi = r.Str("EK4"),
                PisirmeMetod = r.Str("PISIRMEMETOD"), PisirmeSure = r.Ondalik("PISIRMESURE"), PisirmeSicaklik = r.Ondalik("PISIRMESICAKLIK"),
                SunumSure = r.Ondalik("SUNUMSURE"), SunumSicaklik = r.Ondalik("SUNUMSICAKLIK"), SogutmaSure = r.Ondalik("SOGUTMASURE"),
                SogutmaSicaklik = r.Ondalik("SOGUTMASICAKLIK"), SaklamaSure = r.Ondalik("SAKLAMASURE"), SaklamaSicaklik = r.Ondalik("SAKLAMASICAKLIK"),
                Kalori = r.Ondalik("KALORI"), Hazirlanis = r.Str("HAZIRLIK"),
                AlerjenIdler = AlerjenIdleriGetir(id)
            };
        }

        /// <summary>Ürünün seçili alerjen kimlikleri.</summary>
        private static List<int> AlerjenIdleriGetir(int stokId)
        {
            // Reads the allergen links of one product; the result is an empty list when it has
            // none.
            var l = new List<int>();
            foreach (DataRow r in SpHelper.SorguTablo(
                "SELECT ALERJENID FROM STOK_ALERJEN WITH (NOLOCK) WHERE STOKID=@S", ("@S", stokId)).Rows)
                l.Add(r.Tam("ALERJENID"));
            return l;
        }

        /// <summary>Yeni ürün (Id=0) veya güncelle. Kodu/Adı zorunlu, kodda teklik kontrolü; metin alanları kolon boyuna kırpılır.</summary>
        public static int MenuUrunKaydet(MenuUrunKart u)
        {
            // Local helper that cuts a string to at most n characters: a 40-character barcode
            // keeps its first 30.
            static string Kirp(string s, int n) => s.Length > n ? s[..n] : s;
            u.Kodu = u.Kodu.Trim();
            u.Adi = u.Adi.Trim();
            u.Birim = u.Birim.Trim();
            if (u.Kodu.Length == 0) throw new Exception("Ürün kodu boş olamaz.");
            if (u.Adi.Length == 0) throw new Exception("Ürün adı boş olamaz.");
            // An empty unit is replaced with "Adet" instead of being rejected.
            if (u.Birim.Length == 0) u.Birim = "Adet";
            // These fields are cut to their limits after trimming: 15 for the order number, 30 for
            // barcode and foreign names, 20 for cooking method. Code and name are trimmed but not
            // cut.
            u.SiraNo = Kirp(u.SiraNo.Trim(), 15);
            u.Barkod = Kirp(u.Barkod.Trim(), 30);
            u.PisirmeMetod = Kirp(u.PisirmeMetod.Trim(), 20);
            u.IngilizceAdi = Kirp(u.IngilizceAdi.Trim(), 30);
            u.AlmancaAdi = Kirp(u.AlmancaAdi.Trim(), 30);
            u.RuscaAdi = Kirp(u.RuscaAdi.Trim(), 30);
            u.ArapcaAdi = Kirp(u.ArapcaAdi.Trim(), 30);

            // Product codes are unique only among active 'Mamul' rows, so a stock item of another
            // type with the same code does not block the save.
            if (Convert.ToInt32(SpHelper.Skaler(
                @"SELECT COUNT(*) FROM STOK WITH (NOLOCK)
              WHERE FIRMAID=@F AND STOKID<>@ID AND ISNULL(SIL,0)=0 AND ISNULL(TURU,'')='Mamul'
                AND UPPER(KODU)=UPPER(@KODU)",
                ("@F", FirmaId), ("@ID", u.Id), ("@KODU", u.Kodu))) > 0)
                throw new Exception($"“{u.Kodu}” kodlu bir menü ürünü zaten var.");

            if (u.Id <= 0)
            {
                // The insert fixes TURU to 'Mamul' and SIL to 0 and takes SUBEID from the session;
                // @U and @SUBE are appended to the shared parameters, and their order does not
                // matter because parameters are named.
                object? newId = SpHelper.Skaler(
                    @"INSERT INTO STOK (FIRMAID, SUBEID, KODU, EKKOD, ADI, GRUPID, SFIYAT1, SDOVIZ1, SFIYAT1KDV,
                                    YARIMFIYAT, DUBLEFIYAT,
                                    SATISKDV, ALISKDV, BIRIM, GGRUP, POSYAZICIID1, POSYAZICIID2, BARKOD,
                                    MALIYET, TURU, POSTURU, ETERAZI, KGSATILIR, ODENMEZ, HLISTE, DSATIS, UHHOUR,
                                    SFIYAT2, SFIYAT3, SFIYAT4, SFIYAT5, SDOVIZ2, SDOVIZ3, SDOVIZ4, SDOVIZ5,
                                    SFIYAT2KDV, SFIYAT3KDV, SFIYAT4KDV, SFIYAT5KDV, EK1, EK2, EK3, EK4,
                                    PISIRMEMETOD, PISIRMESURE, PISIRMESICAKLIK, SUNUMSURE, SUNUMSICAKLIK,
                                    SOGUTMASURE, SOGUTMASICAKLIK, SAKLAMASURE, SAKLAMASICAKLIK,
                                    KALORI, HAZIRLIK,
                                    SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @SUBE, @KODU, @EKKOD, @ADI, @GRUP, @FIYAT, @DOVIZ, @KDVDAHIL,
                          @YARIMFIYAT, @DUBLEFIYAT,
                          @SATISKDV, @ALISKDV, @BIRIM, @GGRUP, @YAZICI1, @YAZICI2, @BARKOD,
                          @MALIYET, 'Mamul', @POSTURU, @ETERAZI, @KGSATILIR, @ODENMEZ, @HLISTE, @DSATIS, @UHHOUR,
                          @FIYAT2, @FIYAT3, @FIYAT4, @FIYAT5, @DOVIZ2, @DOVIZ3, @DOVIZ4, @DOVIZ5,
                          @KDVDAHIL2, @KDVDAHIL3, @KDVDAHIL4, @KDVDAHIL5, @EK1, @EK2, @EK3, @EK4,
                          @PISMETOD, @PISSURE, @PISSICAK, @SUNSURE, @SUNSICAK,
                          @SOGSURE, @SOGSICAK, @SAKSURE, @SAKSICAK,
                          @KALORI, @HAZIRLIK,
                          0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    MenuUrunParams(u).Append(("@U", UserId)).Append(("@SUBE", SubeId)).ToArray());
                // The identity is written back into the passed card before the allergen links
                // below, which need it.
                u.Id = Convert.ToInt32(newId);
                LogServis.Ekle("STOK", u.Id, $"Menü Ürünü Eklendi \\ {u.Kodu} {u.Adi}");
            }
            else
            {
                var log = LogServis.Izle("STOK", "STOKID", u.Id);
                // The TURU condition limits the update to menu products, so an id of another stock
                // type updates no row.
                SpHelper.SorguCalistir(
                    @"UPDATE STOK SET KODU=@KODU, EKKOD=@EKKOD, ADI=@ADI, GRUPID=@GRUP, SFIYAT1=@FIYAT,
                         SDOVIZ1=@DOVIZ, SFIYAT1KDV=@KDVDAHIL, YARIMFIYAT=@YARIMFIYAT, DUBLEFIYAT=@DUBLEFIYAT,
                         SATISKDV=@SATISKDV, ALISKDV=@ALISKDV,
                         BIRIM=@BIRIM, GGRUP=@GGRUP, POSYAZICIID1=@YAZICI1, POSYAZICIID2=@YAZICI2,
                         BARKOD=@BARKOD, MALIYET=@MALIYET, POSTURU=@POSTURU, ETERAZI=@ETERAZI,
                         KGSATILIR=@KGSATILIR, ODENMEZ=@ODENMEZ, HLISTE=@HLISTE, DSATIS=@DSATIS, UHHOUR=@UHHOUR,
                         SFIYAT2=@FIYAT2, SFIYAT3=@FIYAT3, SFIYAT4=@FIYAT4, SFIYAT5=@FIYAT5,
                         SDOVIZ2=@DOVIZ2, SDOVIZ3=@DOVIZ3, SDOVIZ4=@DOVIZ4, SDOVIZ5=@DOVIZ5,
                         SFIYAT2KDV=@KDVDAHIL2, SFIYAT3KDV=@KDVDAHIL3, SFIYAT4KDV=@KDVDAHIL4, SFIYAT5KDV=@KDVDAHIL5,
                         EK1=@EK1, EK2=@EK2, EK3=@EK3, EK4=@EK4,
                         PISIRMEMETOD=@PISMETOD, PISIRMESURE=@PISSURE, PISIRMESICAKLIK=@PISSICAK,
                         SUNUMSURE=@SUNSURE, SUNUMSICAKLIK=@SUNSICAK, SOGUTMASURE=@SOGSURE, SOGUTMASICAKLIK=@SOGSICAK,
                         SAKLAMASURE=@SAKSURE, SAKLAMASICAKLIK=@SAKSICAK,
                         KALORI=@KALORI, HAZIRLIK=@HAZIRLIK,
                         EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE STOKID=@ID AND FIRMAID=@F AND ISNULL(TURU,'')='Mamul'",
                    MenuUrunParams(u).Append(("@U", UserId)).Append(("@ID", u.Id)).ToArray());
                // Closes the Izle bracket opened before the product update.
                log.DuzeltLogla();
            }

            // Alerjen bağları — silip yeniden yaz
            SpHelper.SorguCalistir("DELETE FROM STOK_ALERJEN WHERE STOKID=@S", ("@S", u.Id));
            // Runs after both insert and update. Distinct stops a repeated id from being inserted
            // twice, and an empty list leaves the product with no allergens.
            foreach (int alId in u.AlerjenIdler.Distinct())
                SpHelper.SorguCalistir("INSERT INTO STOK_ALERJEN (STOKID, ALERJENID) VALUES (@S, @A)", ("@S", u.Id), ("@A", alId));

            // Returns the product id, new or existing.
            return u.Id;
        }

        private static (string, object)[] MenuUrunParams(MenuUrunKart u) => new (string, object)[]
        {
            ("@F", FirmaId), ("@KODU", u.Kodu), ("@EKKOD", u.SiraNo), ("@ADI", u.Adi), ("@GRUP", u.GrupId), ("@FIYAT", u.Fiyat),
            ("@DOVIZ", u.Doviz), ("@KDVDAHIL", u.KdvDahil), ("@YARIMFIYAT", u.YarimFiyat), ("@DUBLEFIYAT", u.DubleFiyat),
            ("@SATISKDV", u.SatisKdv), ("@ALISKDV", u.AlisKdv), ("@BIRIM", u.Birim),
            ("@GGRUP", u.GelirGrubuKodu), ("@YAZICI1", u.SipYazici1Id), ("@YAZICI2", u.SipYazici2Id),
            ("@BARKOD", u.Barkod), ("@MALIYET", u.Maliyet), ("@POSTURU", u.PosTuru),
            ("@ETERAZI", u.ETerazi), ("@KGSATILIR", u.KgSatilir), ("@ODENMEZ", u.PersoneleSatilmaz), ("@HLISTE", u.FavoriListeyeAl),
            ("@DSATIS", u.FaturaIleSatilir), ("@UHHOUR", u.HappyHourUygulanir),
            ("@FIYAT2", u.Fiyat2), ("@FIYAT3", u.Fiyat3), ("@FIYAT4", u.Fiyat4), ("@FIYAT5", u.Fiyat5),
            ("@DOVIZ2", u.Doviz2), ("@DOVIZ3", u.Doviz3), ("@DOVIZ4", u.Doviz4), ("@DOVIZ5", u.Doviz5),
            ("@KDVDAHIL2", u.KdvDahil2), ("@KDVDAHIL3", u.KdvDahil3), ("@KDVDAHIL4", u.KdvDahil4), ("@KDVDAHIL5", u.KdvDahil5),
            ("@EK1", u.IngilizceAdi), ("@EK2", u.AlmancaAdi), ("@EK3", u.RuscaAdi), ("@EK4", u.ArapcaAdi),
            ("@PISMETOD", u.PisirmeMetod), ("@PISSURE", u.PisirmeSure), ("@PISSICAK", u.PisirmeSicaklik),
            ("@SUNSURE", u.SunumSure), ("@SUNSICAK", u.SunumSicaklik), ("@SOGSURE", u.SogutmaSure), ("@SOGSICAK", u.SogutmaSicaklik),
            ("@SAKSURE", u.SaklamaSure), ("@SAKSICAK", u.SaklamaSicaklik), ("@KALORI", u.Kalori), ("@HAZIRLIK", u.Hazirlanis)
        };

        /// <summary>
        /// Applies the same changes to many products and returns the running total of what
        /// SorguCalistir reports for each id. Only the fields set in g are written.
        /// </summary>
        public static int MenuUrunTopluGuncelle(IReadOnlyList<int> stokIdler, MenuUrunTopluGuncelleme g,
                                                IProgress<int>? ilerleme = null)
        {
            var set = new List<string>();
            var p = new List<(string Ad, object? Deger)>();
            // Each set field adds one SET clause and its parameter. With only PosTuru "2" and
            // GrupId 5 the statement becomes "UPDATE STOK SET POSTURU=@PT, GRUPID=@GRUP,
            // EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE STOKID=@ID AND FIRMAID=@F AND
            // ISNULL(TURU,'')='Mamul'".
            if (g.SipYazici1Id is int y1) { set.Add("POSYAZICIID1=@Y1"); p.Add(("@Y1", y1)); }
            if (g.SipYazici2Id is int y2) { set.Add("POSYAZICIID2=@Y2"); p.Add(("@Y2", y2)); }
            if (g.PosTuru != null) { set.Add("POSTURU=@PT"); p.Add(("@PT", g.PosTuru)); }
            if (g.GrupId is int gr) { set.Add("GRUPID=@GRUP"); p.Add(("@GRUP", gr)); }
            if (g.GelirGrubuKodu != null) { set.Add("GGRUP=@GG"); p.Add(("@GG", g.GelirGrubuKodu)); }
            // With nothing to change no SQL runs and 0 is returned, matching BosMu.
            if (set.Count == 0) return 0;
            set.Add("EDIT_DATE=GETDATE()");
            set.Add("EDIT_USERID=@U");
            p.Add(("@U", UserId)); p.Add(("@F", FirmaId));

            // The statement text is built once and reused for every id; only @ID changes between
            // runs.
            string sql = "UPDATE STOK SET " + string.Join(", ", set) +
                         " WHERE STOKID=@ID AND FIRMAID=@F AND ISNULL(TURU,'')='Mamul'";
            int topluGuncellenen = 0;
            // Each product is updated with its own statement inside its own Izle / DuzeltLogla
            // bracket.
            foreach (int id in stokIdler)
            {
                var log = LogServis.Izle("STOK", "STOKID", id);
                // The shared parameters are copied per id so that @ID is not added to the list
                // more than once.
                var liste = new List<(string, object?)>(p) { ("@ID", id) };
                topluGuncellenen += SpHelper.SorguCalistir(sql, liste.ToArray());
                log.DuzeltLogla();
                // Progress is reported after each id with the running total, not with the number
                // of ids done.
                ilerleme?.Report(topluGuncellenen);
            }
            // The total counts only what SorguCalistir reported, so ids of another firm or of a
            // non-'Mamul' type add nothing.
            return topluGuncellenen;
        }

        /// <summary>
        /// Soft-deletes a menu product with SIL -2; the TURU condition keeps other stock types
        /// untouched. Recipe, allergen and add-on links remain.
        /// </summary>
        public static void MenuUrunSil(int id, string adi)
        {
            SpHelper.SorguCalistir(
                @"UPDATE STOK SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U
              WHERE STOKID=@ID AND FIRMAID=@F AND ISNULL(TURU,'')='Mamul'",
                ("@U", UserId), ("@ID", id), ("@F", FirmaId));
            LogServis.Sil("STOK", id, $"Menü Ürünü Silindi \\ {adi}");
        }

        // ============================================================
        // REÇETE (RECETE)
        // ============================================================

        public static List<MenuUrunReceteSatir> ReceteGetir(int urunStokId)
        {
            // Returns an empty list for a product without an id.
            var l = new List<MenuUrunReceteSatir>();
            if (urunStokId <= 0) return l;
            // A line's unit is its own BIRIM unless empty or NULL, in which case the ingredient's
            // stock unit is used. Lines come back in RECETEID order, which is the order they were
            // written by ReceteKaydet. The STOK and DEPO joins have no firm condition.
            foreach (DataRow r in SpHelper.SorguTablo(
                @"SELECT R.RECETEID, R.STOKID, ISNULL(S.KODU,'') KODU, ISNULL(S.ADI,'') ADI,
                     ISNULL(NULLIF(R.BIRIM,''), ISNULL(S.BIRIM,'')) BIRIM,
                     ISNULL(R.ORAN,0) ORAN, ISNULL(R.FIRE,0) FIRE,
                     ISNULL(R.SARFDEPOID,0) SARFDEPOID, ISNULL(D.DEPOADI,'') DEPOADI,
                     ISNULL(R.BMALIYET,0) BMALIYET
              FROM RECETE R WITH (NOLOCK)
              LEFT JOIN STOK S WITH (NOLOCK) ON R.STOKID = S.STOKID
              LEFT JOIN DEPO D WITH (NOLOCK) ON R.SARFDEPOID = D.DEPOID
              WHERE R.URUNID=@URUN
              ORDER BY R.RECETEID",
                ("@URUN", urunStokId)).Rows)
            {
                // ORAN is shown as Miktar and BMALIYET as BirimMaliyet.
                l.Add(new MenuUrunReceteSatir
                {
                    ReceteId = r.Tam("RECETEID"), StokId = r.Tam("STOKID"), Kodu = r.Str("KODU"), Adi = r.Str("ADI"),
                    Birim = r.Str("BIRIM"), Miktar = r.Ondalik("ORAN"), Fire = r.Ondalik("FIRE"),
                    SarfDepoId = r.Tam("SARFDEPOID"), SarfDepoAdi = r.Str("DEPOADI"), BirimMaliyet = r.Ondalik("BMALIYET")
                });
            }
            return l;
        }

        /// <summary>Reçeteyi silip geçerli satırları (stok seçili, miktar &gt; 0) yeniden yazar; ürün maliyeti reçete toplamına güncellenir.</summary>
        public static void ReceteKaydet(int urunStokId, List<MenuUrunReceteSatir> satirlar)
        {
            // A product without an id has no recipe to save.
            if (urunStokId <= 0) return;
            // The whole recipe is removed first and then rebuilt from the given lines, so a line
            // left out of the list is deleted.
            SpHelper.SorguCalistir("DELETE FROM RECETE WHERE URUNID=@URUN", ("@URUN", urunStokId));
            foreach (var s in satirlar)
            {
                // Lines without an ingredient or with a quantity of zero or less are skipped
                // instead of rejected.
                if (s.StokId <= 0 || s.Miktar <= 0) continue;
                // Each line stores the ingredient code as given in Kodu, a zero depot as NULL and
                // the session branch as SUBEID.
                SpHelper.SorguCalistir(
                    @"INSERT INTO RECETE (URUNID, STOKID, STOKKODU, ORAN, FIRE, BIRIM, SARFDEPOID, BMALIYET, SUBEID)
                  VALUES (@URUN, @STOK, @KODU, @ORAN, @FIRE, @BIRIM, @DEPO, @MALIYET, @SUBE)",
                    ("@URUN", urunStokId), ("@STOK", s.StokId), ("@KODU", s.Kodu), ("@ORAN", s.Miktar),
                    ("@FIRE", s.Fire), ("@BIRIM", s.Birim),
                    ("@DEPO", s.SarfDepoId > 0 ? (object)s.SarfDepoId : DBNull.Value),
                    ("@MALIYET", s.BirimMaliyet), ("@SUBE", SubeId));
            }
            SpHelper.SorguCalistir(
                @"UPDATE STOK SET MALIYET=(SELECT ISNULL(SUM(ISNULL(ORAN,0)*ISNULL(BMALIYET,0)),0) FROM RECETE WHERE URUNID=@URUN)
              WHERE STOKID=@URUN AND FIRMAID=@F",
                ("@URUN", urunStokId), ("@F", FirmaId));
        }

        // ============================================================
        // CARİ KART (CARIKART)
        // ============================================================

        /// <summary>Müşteri arama: firma içi cari arama (ad/kod/GSM), en az 2 karakter.</summary>
        public static List<RestoranCari> CariAra(string? q)
        {
            // Search is a quick lookup limited to 20 active accounts by name.
            var l = new List<RestoranCari>();
            // Null, blank or one-character input returns an empty list without a query: "a " is
            // too short after trimming, "ay" searches.
            if (string.IsNullOrWhiteSpace(q) || q.Trim().Length < 2) return l;
            foreach (DataRow r in SpHelper.SorguTablo(
                @"SELECT TOP 20 CARIID, ISNULL(KODU,'') KODU, ISNULL(UNVANI,'') UNVANI, ISNULL(GSM,'') GSM,
                     ISNULL(KARTTURU,'') KARTTURU, ISNULL(KLIMITI,0) KLIMITI, ISNULL(INDORAN,0) INDORAN,
                     ISNULL(HESAPID,0) HESAPID
              FROM CARIKART WITH (NOLOCK)
              WHERE FIRMAID=@F AND ISNULL(SIL,0)=0
                AND (UNVANI LIKE @ARA OR KODU LIKE @ARA OR GSM LIKE @ARA)
              ORDER BY UNVANI",
                ("@F", FirmaId), ("@ARA", "%" + q.Trim() + "%")).Rows)
            {
                // Text fields are trimmed and the card type is upper-cased, so a stored "satis "
                // reads as "SATIS".
                l.Add(new RestoranCari
                {
                    Id = r.Tam("CARIID"), Kodu = r.Str("KODU").Trim(), Unvan = r.Str("UNVANI").Trim(),
                    Gsm = r.Str("GSM").Trim(), KartTuru = r.Str("KARTTURU").Trim().ToUpperInvariant(),
                    Klimiti = r.Ondalik("KLIMITI"), IndOran = r.Ondalik("INDORAN"), HesapId = r.Tam("HESAPID")
                });
            }
            return l;
        }

        public static List<RestoranCari> Cariler(Common.KayitDurum durum)
        {
            // Loads every account field for the list screen, with the linked ledger account's name
            // from MUH_HESAP; a missing account shows as empty.
            var l = new List<RestoranCari>();
            foreach (DataRow r in SpHelper.SorguTablo(
                $@"SELECT C.CARIID, ISNULL(C.KODU,'') KODU, ISNULL(C.UNVANI,'') UNVANI, ISNULL(C.GSM,'') GSM,
                      ISNULL(C.ISTEL,'') ISTEL, ISNULL(C.EMAIL,'') EMAIL, ISNULL(C.ADRES1,'') ADRES1,
                      ISNULL(C.VD,'') VD, ISNULL(C.VDNO,'') VDNO, ISNULL(C.TCKIMLIKNO,'') TCKIMLIKNO,
                      ISNULL(C.KARTNO,'') KARTNO, ISNULL(C.KARTTURU,'') KARTTURU, ISNULL(C.KLIMITI,0) KLIMITI,
                      ISNULL(C.INDORAN,0) INDORAN, ISNULL(C.HESAPID,0) HESAPID, ISNULL(C.NOTLAR,'') NOTLAR,
                      ISNULL(C.EKTUTAR1,0) EKTUTAR1, ISNULL(C.EKTUTAR2,0) EKTUTAR2, ISNULL(C.EKTUTAR3,0) EKTUTAR3,
                      ISNULL(H.UNVANI,'') HESAPADI
               FROM CARIKART C WITH (NOLOCK)
               LEFT JOIN MUH_HESAP H WITH (NOLOCK) ON H.HESAPID = C.HESAPID AND H.FIRMAID = C.FIRMAID
               WHERE C.FIRMAID=@F AND { TanimServis.SilKosul(durum, "C") }
               ORDER BY C.UNVANI",
                ("@F", FirmaId)).Rows)
            {
                // EKTUTAR1–3 are read as the daily, weekly and monthly limits; KARTTURU is trimmed
                // and upper-cased as in CariAra.
                l.Add(new RestoranCari
                {
                    Id = r.Tam("CARIID"), Kodu = r.Str("KODU"), Unvan = r.Str("UNVANI"), Gsm = r.Str("GSM"),
                    IsTel = r.Str("ISTEL"), Email = r.Str("EMAIL"), Adres = r.Str("ADRES1"), Vd = r.Str("VD"),
                    VdNo = r.Str("VDNO"), TcNo = r.Str("TCKIMLIKNO"), KartNo = r.Str("KARTNO"),
                    KartTuru = r.Str("KARTTURU").Trim().ToUpperInvariant(), Klimiti = r.Ondalik("KLIMITI"),
                    IndOran = r.Ondalik("INDORAN"), HesapId = r.Tam("HESAPID"), Notlar = r.Str("NOTLAR"),
                    GunlukLimit = r.Ondalik("EKTUTAR1"), HaftalikLimit = r.Ondalik("EKTUTAR2"), AylikLimit = r.Ondalik("EKTUTAR3"),
                    HesapAdi = r.Str("HESAPADI")
                });
            }
            return l;
        }

        /// <summary>Kantin kartı: okutulan KARTNO'dan firma içinde aktif cari kartı bulur; bulunamazsa null.</summary>
        public static RestoranCari? KartNoIleGetir(string kartNo)
        {
            // A null card number is treated as empty, and the trimmed text must match KARTNO
            // exactly.
            kartNo = (kartNo ?? "").Trim();
            if (kartNo.Length == 0) return null;
            // Only active accounts of the session firm match; with TOP 1 and no ORDER BY, which
            // account comes back when two share a card number is left to the database.
            var t = SpHelper.SorguTablo(
                @"SELECT TOP 1 CARIID, ISNULL(KODU,'') KODU, ISNULL(UNVANI,'') UNVANI, ISNULL(GSM,'') GSM,
                     ISNULL(KARTTURU,'') KARTTURU, ISNULL(KLIMITI,0) KLIMITI, ISNULL(INDORAN,0) INDORAN,
                     ISNULL(HESAPID,0) HESAPID, ISNULL(EKTUTAR1,0) EKTUTAR1, ISNULL(EKTUTAR2,0) EKTUTAR2,
                     ISNULL(EKTUTAR3,0) EKTUTAR3
              FROM CARIKART WITH (NOLOCK)
              WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 AND KARTNO=@KARTNO",
                ("@F", FirmaId), ("@KARTNO", kartNo));
            // Returns null when no active account has this card.
            if (t.Rows.Count == 0) return null;
            var r = t.Rows[0];
            return new RestoranCari
            {
                Id = r.Tam("CARIID"), Kodu = r.Str("KODU").Trim(), Unvan = r.Str("UNVANI").Trim(),
                Gsm = r.Str("GSM").Trim(), KartTuru = r.Str("KARTTURU").Trim().ToUpperInvariant(),
                Klimiti = r.Ondalik("KLIMITI"), IndOran = r.Ondalik("INDORAN"), HesapId = r.Tam("HESAPID"),
                GunlukLimit = r.Ondalik("EKTUTAR1"), HaftalikLimit = r.Ondalik("EKTUTAR2"), AylikLimit = r.Ondalik("EKTUTAR3")
            };
        }

        /// <summary>Kantin kartı özeti: borç bakiyesi (açık adisyon + kasa hareketleri + açık satış fişleri) ve
        /// bugün / bu hafta (Pazartesi'den) / bu ay satış toplamları.</summary>
        public static (decimal Bakiye, decimal BugunToplam, decimal HaftaToplam, decimal AyToplam) KantinKartOzeti(int cariId)
        {
            // All period starts are midnight of the local date.
            var bugun = DateTime.Today;
            // Shifts DayOfWeek so Monday is 0: Sunday (0) gives (0 + 6) % 7 = 6 days back,
            // Wednesday (3) gives 2 days back, both landing on Monday.
            int gunDepoKabul = ((int)bugun.DayOfWeek + 6) % 7; // Pazartesi=0
            var haftaBas = bugun.AddDays(-gunDepoKabul);
            var ayBas = new DateTime(bugun.Year, bugun.Month, 1);
            // The balance adds three parts: open bill amounts (OACIK) with this account in MKNO,
            // cash movements where 'B' adds and every other type subtracts, and open sale receipts
            // (ACIK > 0). Bills of 100, a 'B' movement of 20, an 'A' movement of 50 and an open
            // receipt of 30 give 100 + 20 − 50 + 30 = 100. The three totals sum ACIK of sale
            // receipts dated on or after today, the week start and the month start.
            var t = SpHelper.SorguTablo(
                @"SELECT
                ISNULL((SELECT SUM(ISNULL(A.OACIK,0)) FROM ADISYON A WITH (NOLOCK)
                         WHERE A.FIRMAID=@F AND A.MKNO=@C AND ISNULL(A.SIL,0)=0 AND ISNULL(A.OACIK,0)<>0),0)
                + ISNULL((SELECT SUM(CASE WHEN K.ISLEMTIP='B' THEN ISNULL(K.TLTUTAR,0) ELSE -ISNULL(K.TLTUTAR,0) END)
                           FROM KASAMUH K WITH (NOLOCK) WHERE K.FIRMAID=@F AND K.CARIID=@C),0)
                + ISNULL((SELECT SUM(ISNULL(F.ACIK,0)) FROM TUKETIMFIS F WITH (NOLOCK)
                           WHERE F.FIRMAID=@F AND F.CARIID=@C AND F.ISLEM='SATIS' AND ISNULL(F.SIL,0)=0 AND ISNULL(F.ACIK,0)>0),0)
                AS BAKIYE,
                ISNULL(SUM(CASE WHEN F2.TARIH>=@BUGUN THEN F2.ACIK ELSE 0 END),0) AS BUGUNTOPLAM,
                ISNULL(SUM(CASE WHEN F2.TARIH>=@HAFTA THEN F2.ACIK ELSE 0 END),0) AS HAFTATOPLAM,
                ISNULL(SUM(CASE WHEN F2.TARIH>=@AY THEN F2.ACIK ELSE 0 END),0) AS AYTOPLAM
              FROM TUKETIMFIS F2 WITH (NOLOCK)
              WHERE F2.FIRMAID=@F AND F2.CARIID=@C AND F2.ISLEM='SATIS' AND ISNULL(F2.SIL,0)=0",
                ("@F", FirmaId), ("@C", cariId), ("@BUGUN", bugun), ("@HAFTA", haftaBas), ("@AY", ayBas));
            // Falls back to four zeros when the query returns no row.
            if (t.Rows.Count == 0) return (0m, 0m, 0m, 0m);
            var r = t.Rows[0];
            return (r.Ondalik("BAKIYE"), r.Ondalik("BUGUNTOPLAM"), r.Ondalik("HAFTATOPLAM"), r.Ondalik("AYTOPLAM"));
        }

        public static string CariYeniKod()
        {
            // Only codes of 1 to 18 characters made of digits alone are considered; the LIKE
            // pattern drops any code with a non-digit, and 18 digits always fit a BIGINT.
            // Soft-deleted accounts are included in the maximum.
            var v = SpHelper.Skaler(
                @"SELECT MAX(TRY_CAST(KODU AS BIGINT)) FROM CARIKART WITH (NOLOCK)
              WHERE FIRMAID=@F AND LEN(KODU) BETWEEN 1 AND 18 AND KODU NOT LIKE '%[^0-9]%'",
                ("@F", FirmaId));
            long son = v == null || v == DBNull.Value ? 0 : Convert.ToInt64(v);
            // The next number is padded to at least five digits: a maximum of 41 gives "00042", no
            // numeric code gives "00001", and 123456 gives "123457".
            return (son + 1).ToString("D5");
        }

        /// <summary>Yeni cari (Id=0) veya güncelle. Ünvan zorunlu; kod boşsa yeni numara verilir; kodda teklik kontrolü.</summary>
        public static int CariKaydet(RestoranCari c)
        {
            // Code and name are trimmed into locals; the passed object's Unvan keeps its original
            // text.
            var kod = c.Kodu.Trim();
            var unvan = c.Unvan.Trim();
            if (unvan.Length == 0) throw new Exception("Ünvan/Ad boş olamaz.");
            // An empty code is replaced by the next numeric code, and that code is also written
            // back into c.Kodu.
            if (kod.Length == 0) c.Kodu = kod = CariYeniKod();

            // Codes are unique per firm among active accounts, compared case-insensitively.
            if (Convert.ToInt32(SpHelper.Skaler(
                @"SELECT COUNT(*) FROM CARIKART WITH (NOLOCK)
              WHERE FIRMAID=@F AND CARIID<>@ID AND ISNULL(SIL,0)=0 AND UPPER(KODU)=UPPER(@KODU)",
                ("@F", FirmaId), ("@ID", c.Id), ("@KODU", kod))) > 0)
                throw new Exception($"“{kod}” kodlu bir cari kart zaten var.");

            // The card type is kept only when it is exactly "SATIS", "ODEMEZ" or "PERSONEL";
            // anything else, such as "", "VIP" or lowercase "personel", is stored as "SATIS".
            var turu = c.KartTuru is "SATIS" or "ODENMEZ" or "PERSONEL" ? c.KartTuru : "SATIS";

            if (c.Id <= 0)
            {
                // New accounts get SUBEID 0 and SIL 0. The tax number passes through
                // Common.Vkn.Temizle before storage; the other text fields are stored as given.
                object? newId = SpHelper.Skaler(
                    @"INSERT INTO CARIKART (FIRMAID, SUBEID, KODU, UNVANI, GSM, ISTEL, EMAIL, ADRES1, VD, VDNO,
                                         TCKIMLIKNO, KARTNO, KARTTURU, KLIMITI, INDORAN, HESAPID, NOTLAR,
                                         EKTUTAR1, EKTUTAR2, EKTUTAR3, SIL,
                                         ADD_DATE, ADD_USERID)
                  VALUES (@F, 0, @KODU, @UNVAN, @GSM, @ISTEL, @EMAIL, @ADRES, @VD, @VDNO, @TCNO, @KARTNO,
                          @TUR, @KLIMIT, @INDORAN, @HESAPID, @NOTLAR, @GUNLUK, @HAFTALIK, @AYLIK, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    ("@F", FirmaId), ("@KODU", kod), ("@UNVAN", unvan), ("@GSM", c.Gsm),
                    ("@ISTEL", c.IsTel), ("@EMAIL", c.Email), ("@ADRES", c.Adres), ("@VD", c.Vd),
                    ("@VDNO", Common.Vkn.Temizle(c.VdNo)), ("@TCNO", c.TcNo),
                    ("@KARTNO", c.KartNo), ("@TUR", turu), ("@KLIMIT", c.Klimiti), ("@INDORAN", c.IndOran),
                    ("@HESAPID", c.HesapId), ("@NOTLAR", c.Notlar),
                    ("@GUNLUK", c.GunlukLimit), ("@HAFTALIK", c.HaftalikLimit), ("@AYLIK", c.AylikLimit), ("@U", UserId));
                // The identity is written back into the passed object.
                c.Id = Convert.ToInt32(newId);
                LogServis.Ekle("CARIKART", c.Id, $"Cari Kart Eklendi \\ {kod} {unvan}");
            }
            else
            {
                var log = LogServis.Izle("CARIKART", "CARIID", c.Id);
                // The update writes the same fields as the insert, including the cleaned tax
                // number and the normalised card type.
                SpHelper.SorguCalistir(
                    @"UPDATE CARIKART SET KODU=@KODU, UNVANI=@UNVAN, GSM=@GSM, ISTEL=@ISTEL, EMAIL=@EMAIL,
                         ADRES1=@ADRES, VD=@VD, VDNO=@VDNO, TCKIMLIKNO=@TCNO, KARTNO=@KARTNO, KARTTURU=@TUR,
                         KLIMITI=@KLIMIT, INDORAN=@INDORAN, HESAPID=@HESAPID, NOTLAR=@NOTLAR,
                         EKTUTAR1=@GUNLUK, EKTUTAR2=@HAFTALIK, EKTUTAR3=@AYLIK,
                         EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE CARIID=@ID AND FIRMAID=@F",
                    ("@KODU", kod), ("@UNVAN", unvan), ("@GSM", c.Gsm),
                    ("@ISTEL", c.IsTel), ("@EMAIL", c.Email), ("@ADRES", c.Adres), ("@VD", c.Vd),
                    ("@VDNO", Common.Vkn.Temizle(c.VdNo)), ("@TCNO", c.TcNo),
                    ("@KARTNO", c.KartNo), ("@TUR", turu), ("@KLIMIT", c.Klimiti), ("@INDORAN", c.IndOran),
                    ("@HESAPID", c.HesapId), ("@NOTLAR", c.Notlar),
                    ("@GUNLUK", c.GunlukLimit), ("@HAFTALIK", c.HaftalikLimit), ("@AYLIK", c.AylikLimit), ("@U", UserId),
                    ("@ID", c.Id), ("@F", FirmaId));
                log.DuzeltLogla();
            }
            // Returns the new identity after an insert, or the id passed in after an update.
            return c.Id;
        }

        /// <summary>
        /// Soft-deletes the account with SIL -2; its bills, movements and receipts remain and still
        /// feed CariBakiyeler.
        /// </summary>
        public static void CariSil(int id, string unvan)
        {
            SpHelper.SorguCalistir("UPDATE CARIKART SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE CARIID=@ID AND FIRMAID=@F",
                ("@U", UserId), ("@ID", id), ("@F", FirmaId));
            LogServis.Sil("CARIKART", id, $"Cari Kart Silindi \\ {unvan}");
        }

        // ============================================================
        // CARİ HAREKET (KASAMUH) — Borç/Alacak, Tahsilat/Ödeme/Dekont işlemleri
        // ============================================================

        /// <summary>Cari ekstre: tarih aralığındaki (t1 dahil, t2 günü dahil) adisyon, kasa hareketi ve kantin satış satırları;
        /// BAKIYE kolonu satırlar üzerinde kümülatif borç − alacak.</summary>
        public static DataTable CariEkstre(int cariId, DateTime tarih1, DateTime tarih2)
        {
            // The range covers whole days: tarih2 is moved to midnight of the next day and
            // compared with <, so 1 to 31 March includes every time on 31 March.
            var t1 = tarih1.Date;
            var t2 = tarih2.Date.AddDays(1);
            // Three sources are merged: open bill amounts as debt, cash movements where 'B' is
            // debt and 'A' is credit (any other type adds neither), and open kantin sale receipts
            // as debt. KAYNAKTIP and KAYNAKID name the source table and row so a caller can open
            // it. Rows are sorted by TARIH only, so rows with the same time have no fixed order.
            var t = SpHelper.SorguTablo(
                @"SELECT A.TARIH, CAST(A.FISCOUNTER AS NVARCHAR(20)) BELGENO, 'Adisyon' FISTURADI,
                     ISNULL(A.ACIKLAMA,'') ACIKLAMA, ISNULL(A.OACIK,0) BORC, 0 AS ALACAK,
                     'ADISYON' KAYNAKTIP, A.FISCOUNTER KAYNAKID
              FROM ADISYON A WITH (NOLOCK)
              WHERE A.FIRMAID=@F AND A.MKNO=@CARIID AND ISNULL(A.SIL,0)=0
                AND A.TARIH >= @T1 AND A.TARIH < @T2 AND ISNULL(A.OACIK,0)<>0
              UNION ALL
              SELECT K.TARIH, ISNULL(K.ENO,'') BELGENO, ISNULL(K.ISLEMTURU,'') FISTURADI,
                     ISNULL(K.ACIKLAMA,'') ACIKLAMA,
                     CASE WHEN K.ISLEMTIP='B' THEN ISNULL(K.TLTUTAR,0) ELSE 0 END BORC,
                     CASE WHEN K.ISLEMTIP='A' THEN ISNULL(K.TLTUTAR,0) ELSE 0 END ALACAK,
                     'KASAMUH' KAYNAKTIP, K.KASAISLID KAYNAKID
              FROM KASAMUH K WITH (NOLOCK)
              WHERE K.FIRMAID=@F AND K.CARIID=@CARIID AND K.TARIH >= @T1 AND K.TARIH < @T2
              UNION ALL
              SELECT F.TARIH, CAST(F.DEPOFISID AS NVARCHAR(20)) BELGENO, 'Satış' FISTURADI,
                     'Kantin Satışı' ACIKLAMA, ISNULL(F.ACIK,0) BORC, 0 AS ALACAK,
                     'TUKETIMFIS' KAYNAKTIP, F.DEPOFISID KAYNAKID
              FROM TUKETIMFIS F WITH (NOLOCK)
              WHERE F.FIRMAID=@F AND F.CARIID=@CARIID AND F.ISLEM='SATIS' AND ISNULL(F.SIL,0)=0
                AND F.TARIH >= @T1 AND F.TARIH < @T2 AND ISNULL(F.ACIK,0)>0
              ORDER BY TARIH",
                ("@F", FirmaId), ("@CARIID", cariId), ("@T1", t1), ("@T2", t2));
            // BAKIYE is added on the client after the query; it is not a database column.
            var bakiyeKolon = t.Columns.Add("BAKIYE", typeof(decimal));
            // The running balance starts at 0 at tarih1, so movements before the range do not
            // carry in.
            decimal bakiye = 0;
            foreach (DataRow r in t.Rows)
            {
                decimal borc = r["BORC"] == DBNull.Value ? 0 : Convert.ToDecimal(r["BORC"]);
                decimal alacak = r["ALACAK"] == DBNull.Value ? 0 : Convert.ToDecimal(r["ALACAK"]);
                // Each row adds its debt and subtracts its credit: rows of debt 100, credit 30 and
                // debt 20 show balances 100, 70 and 90.
                bakiye += borc - alacak;
                r[bakiyeKolon] = bakiye;
            }
            return t;
        }

        /// <summary>Cariye kasa hareketi (KASAMUH) ekler. Garson şartı varsa aktif garson, yoksa kullanıcının varsayılan garsonu
        /// kullanılır; ikisi de yoksa (kantin kart okutma modu kapalıyken) hata verir.</summary>
        /// <param name="islemTuru">"NAKİT TAHSİLAT"/"NAKİT ÖDEME"/"KK TAHSİLAT"/"KK ÖDEME"/"BORÇ DEKONTU"/"ALACAK DEKONTU"</param>
        /// <param name="cariHesapId">carinin muhasebe hesabı (MHESAPID)</param>
        /// <param name="islemTip">"A"lacak / "B"orç</param>
        /// <param name="khesapIdOverride">&gt;0 ise karşı hesap (KHESAPID) doğrudan bu değer; aksi halde nakit/KK için ilk uygun hesap</param>
        public static int KasamuhEkle(int cariId, int cariHesapId, string islemTuru, string islemTip, DateTime tarih, string doviz,
                                      decimal kur, decimal dovizTutar, decimal tlTutar, string? eno, string? aciklama,
                                      int khesapIdOverride = 0, int? muhFisId = null, bool garsonSart = true)
        {
            // Local helper that cuts text to at most n characters to fit the KASAMUH columns.
            string Kirp(string s, int n) => s.Length > n ? s[..n] : s;

            // When a waiter is required, the signed-in restaurant waiter is preferred and the
            // user's default waiter is the fallback; when not required no waiter is looked up.
            var garson = garsonSart
                ? RestoranOturum.AktifGarson ?? VarsayilanGarson()
                : null;
            // A missing waiter is an error only when one is required and the "Kantin Kart Okutma
            // Modu" parameter is off; with the parameter on, the row is written with an empty
            // YETKILI and KASIYERID -1.
            if (garsonSart && garson == null
                && !ParamServis.Bool("Kantin Kart Okutma Modu", false))
                throw new Exception("Garson girişi yapılmadı ve kullanıcı tanımında varsayılan Garson/Kasiyer atanmamış (Kullanıcı Tanımları → Restoran Departman/Garson).");

            // A positive override is used as the counter account. Otherwise a type containing
            // "NAKİT" takes the first account from FisServis.Hesaplar(100) and one containing "KK"
            // the first from Hesaplar(102). Debit and credit notes match neither and get no
            // counter account. Contains is case-sensitive, so "nakit" matches nothing.
            int khesapId = khesapIdOverride;
            if (khesapId <= 0)
            {
                if (islemTuru.Contains("NAKİT")) khesapId = FisServis.Hesaplar(100).FirstOrDefault()?.HesapId ?? 0;
                else if (islemTuru.Contains("KK")) khesapId = FisServis.Hesaplar(102).FirstOrDefault()?.HesapId ?? 0;
            }

            // SAAT comes from the server's GETDATE while TARIH is the given date, so the two may
            // differ.
            const string insertSql =
                @"INSERT INTO KASAMUH (FIRMAID, SUBEID, TARIH, SAAT, DOVIZKODU, DOVIZTUTAR, DOVIZKURU,
                                    TLTUTAR, YETKILI, ENO, ACIKLAMA, ISLEMTURU, CARIID, ISLEMTIP, KASIYERID,
                                    KHESAPID, MHESAPID, MUHFISID)
              VALUES (@F, @S, @TARIH, GETDATE(), @DOVIZ, @DTUTAR, @KUR, @TLTUTAR, @YETKILI, @ENO, @ACIKLAMA,
                      @TUR, @CARIID, @TIP, @KASIYERID, @KHESAPID, @MHESAPID, @MUHFISID);
              SELECT CAST(SCOPE_IDENTITY() AS INT)";

            // Date is cut to the day, the waiter code to 15 characters and document number and
            // description to 50. Zero or negative account ids and voucher ids are stored as NULL.
            object? newId = SpHelper.Skaler(insertSql,
                ("@F", FirmaId), ("@S", SubeId), ("@TARIH", tarih.Date),
                ("@DOVIZ", doviz), ("@DTUTAR", dovizTutar), ("@KUR", kur), ("@TLTUTAR", tlTutar),
                ("@YETKILI", Kirp(garson?.Kodu ?? "", 15)),
                ("@ENO", Kirp(eno ?? "", 50)), ("@ACIKLAMA", Kirp(aciklama ?? "", 50)),
                ("@TUR", islemTuru), ("@CARIID", cariId), ("@TIP", islemTip), ("@KASIYERID", garson?.Id ?? -1),
                ("@KHESAPID", khesapId > 0 ? khesapId : DBNull.Value),
                ("@MHESAPID", cariHesapId > 0 ? cariHesapId : DBNull.Value),
                ("@MUHFISID", muhFisId.HasValue && muhFisId.Value > 0 ? (object)muhFisId.Value : DBNull.Value));
            int kasaislid = Convert.ToInt32(newId);
            // The log states the type and the TL amount with two decimals in the current culture's
            // number format.
            LogServis.Ekle("KASAMUH", kasaislid, $"{islemTuru} \\ {tlTutar:N2} TL");
            return kasaislid;
        }

        /// <summary>Bir KASAMUH satırı — düzenleme formunu doldurmak için.</summary>
        public sealed class KasamuhSatir
        {
            /// <summary>
            /// Holds one cash movement for the edit form; Doviz defaults to "TL" and Kur to 1 so a
            /// new instance reads as a TL entry.
            /// </summary>
            public int Id, MuhFisId;
            public DateTime Tarih;
            public string Doviz = "TL";
            public decimal Kur = 1, DovizTutar, TlTutar;
            public string Eno = "", Aciklama = "", IslemTuru = "", IslemTip = "";
        }

        /// <summary>KASAMUH satırını ID'siyle okur.</summary>
        public static KasamuhSatir? KasamuhGetir(int kasaislid)
        {
            // Reads one movement by id within the session firm; null when none matches.
            var t = SpHelper.SorguTablo(
                @"SELECT TOP 1 KASAISLID, TARIH, ISNULL(DOVIZKODU,'TL') DOVIZKODU, ISNULL(DOVIZKURU,1) DOVIZKURU,
                     ISNULL(DOVIZTUTAR,0) DOVIZTUTAR, ISNULL(TLTUTAR,0) TLTUTAR, ISNULL(ENO,'') ENO,
                     ISNULL(ACIKLAMA,'') ACIKLAMA, ISNULL(ISLEMTURU,'') ISLEMTURU, ISNULL(ISLEMTIP,'') ISLEMTIP,
                     ISNULL(MUHFISID,0) MUHFISID
              FROM KASAMUH WITH (NOLOCK)
              WHERE KASAISLID=@ID AND FIRMAID=@F",
                ("@ID", kasaislid), ("@F", FirmaId));
            return t.Rows.Count == 0 ? null : KasamuhOku(t.Rows[0]);
        }

        /// <summary>Bağlı muhasebe fişine (MUHFISID) göre KASAMUH satırını bulur.</summary>
        public static KasamuhSatir? KasamuhBulByMuhFisId(int muhFisId)
        {
            // Finds the movement linked to an accounting voucher; a non-positive voucher id
            // returns null without a query. With TOP 1 and no ORDER BY, which row comes back when
            // several share a voucher is left to the database.
            if (muhFisId <= 0) return null;
            var t = SpHelper.SorguTablo(
                @"SELECT TOP 1 KASAISLID, TARIH, ISNULL(DOVIZKODU,'TL') DOVIZKODU, ISNULL(DOVIZKURU,1) DOVIZKURU,
                     ISNULL(DOVIZTUTAR,0) DOVIZTUTAR, ISNULL(TLTUTAR,0) TLTUTAR, ISNULL(ENO,'') ENO,
                     ISNULL(ACIKLAMA,'') ACIKLAMA, ISNULL(ISLEMTURU,'') ISLEMTURU, ISNULL(ISLEMTIP,'') ISLEMTIP,
                     ISNULL(MUHFISID,0) MUHFISID
              FROM KASAMUH WITH (NOLOCK)
              WHERE MUHFISID=@ID AND FIRMAID=@F",
                ("@ID", muhFisId), ("@F", FirmaId));
            return t.Rows.Count == 0 ? null : KasamuhOku(t.Rows[0]);
        }

        /// <summary>
        /// Maps a KASAMUH row to KasamuhSatir; a NULL date becomes today and text fields are
        /// trimmed. The query already replaces a NULL currency with "TL" and a NULL rate with 1.
        /// </summary>
        private static KasamuhSatir KasamuhOku(DataRow r) => new()
        {
            Id = r.Tam("KASAISLID"), Tarih = r["TARIH"] == DBNull.Value ? DateTime.Today : Convert.ToDateTime(r["TARIH"]),
            Doviz = r.Str("DOVIZKODU", "TL").Trim(), Kur = r.Ondalik("DOVIZKURU"), DovizTutar = r.Ondalik("DOVIZTUTAR"), TlTutar = r.Ondalik("TLTUTAR"),
            Eno = r.Str("ENO").Trim(), Aciklama = r.Str("ACIKLAMA").Trim(), IslemTuru = r.Str("ISLEMTURU").Trim(),
            IslemTip = r.Str("ISLEMTIP").Trim(), MuhFisId = r.Tam("MUHFISID")
        };

        /// <summary>KASAMUH satırının tarih/döviz/tutar/fiş no/açıklama alanlarını günceller; işlem türü ve cari değişmez.
        /// Satır bir muhasebe fişine bağlıysa o fiş de aynı değerlerle güncellenir; fiş güncellemesi başarısızsa false döner.</summary>
        public static bool KasamuhGuncelle(int kasaislid, DateTime tarih, string doviz, decimal kur, decimal dovizTutar, decimal tlTutar,
                                           string? eno, string? aciklama)
        {
            // Same local cutting helper as in KasamuhEkle, used for document number and
            // description.
            static string Kirp(string s, int n) => s.Length > n ? s[..n] : s;

            // The linked voucher id is read before the update; the UPDATE below does not change
            // MUHFISID.
            int muhFisId = KasamuhGetir(kasaislid)?.MuhFisId ?? 0;

            var log = LogServis.Izle("KASAMUH", "KASAISLID", kasaislid);
            // The cash row is updated and logged first; the voucher update follows and cannot undo
            // this step, so a false return still leaves the new cash values saved.
            SpHelper.SorguCalistir(
                @"UPDATE KASAMUH SET TARIH=@TARIH, DOVIZKODU=@DOVIZ, DOVIZKURU=@KUR, DOVIZTUTAR=@DTUTAR,
                     TLTUTAR=@TLTUTAR, ENO=@ENO, ACIKLAMA=@ACIKLAMA
              WHERE KASAISLID=@ID AND FIRMAID=@F",
                ("@TARIH", tarih.Date),
                ("@DOVIZ", doviz), ("@KUR", kur), ("@DTUTAR", dovizTutar), ("@TLTUTAR", tlTutar),
                ("@ENO", Kirp(eno ?? "", 50)), ("@ACIKLAMA", Kirp(aciklama ?? "", 50)),
                ("@ID", kasaislid), ("@F", FirmaId));
            log.DuzeltLogla();

            // Without a linked voucher the cash update is the whole job and the method reports
            // success.
            if (muhFisId <= 0) return true;
            try
            {
                // A missing voucher throws, and the catch below turns that into a false return.
                var fis = FisServis.FisGetir(muhFisId, 0)
                    ?? throw new Exception("Fiş bulunamadı (silinmiş olabilir).");
                // The voucher type name is looked up by FisTurId in the mapping table; when no
                // entry matches, FirstOrDefault gives a default tuple whose null name becomes "".
                string tur = KasamuhMuhFisEslesme.Liste.FirstOrDefault(x => x.FisTurId == fis.FisTurId).FisTuru ?? "";
                // Date, document number, description, currency, rate and both amounts are
                // replaced; every other voucher field is passed back unchanged. Quantity, unit and
                // unit price are passed only when positive or non-empty, otherwise as null.
                FisServis.FisGuncelle(fis, fis.FisHesapId, tarih.Date, Kirp(eno ?? "", 50), Kirp(aciklama ?? "", 50),
                                      doviz, kur, tlTutar, dovizTutar, fis.SubeId, fis.Vade, fis.FisDurumId, fis.MasMerId, fis.ProjeId,
                                      fis.IslemGrubu1Id, fis.FisTurId, tur,
                                      fis.Miktar > 0 ? fis.Miktar : null, fis.Birim.Length > 0 ? fis.Birim : null,
                                      fis.BirimFiyat > 0 ? fis.BirimFiyat : null);
                // Any exception in reading or updating the voucher is swallowed and reported as
                // false.
                return true;
            }
            catch { return false; }
        }

        public static void KasamuhSil(int kasaislid)
        {
            // Unlike the other deletes here, the cash movement row is removed outright; any linked
            // accounting voucher is not touched.
            SpHelper.SorguCalistir("DELETE FROM KASAMUH WHERE KASAISLID=@ID AND FIRMAID=@F",
                ("@ID", kasaislid), ("@F", FirmaId));
            LogServis.Sil("KASAMUH", kasaislid, "Kayıt Silindi");
        }

        private static GarsonTanim? VarsayilanGarson()
        {
            // The user's default waiter is used only when both DepId and GarsonId are positive.
            var k = Auth.Oturum.Kullanici;
            if (k == null || k.DepId <= 0 || k.GarsonId <= 0) return null;
            // Loads every active waiter and picks the one with the user's GarsonId; a deleted or
            // missing waiter gives null.
            return Garsonlar(Common.KayitDurum.Aktif).FirstOrDefault(g => g.Id == k.GarsonId);
        }

        /// <summary>Tüm cariler için borç − alacak bakiyeleri: açık adisyon + kasa hareketi + açık kantin satış fişi; pozitif = borçlu.</summary>
        public static Dictionary<int, decimal> CariBakiyeler()
        {
            // Collects, for each account, debt from open bills (MKNO), cash movements split by 'B'
            // and 'A', and open kantin sale receipts, then sums per account. Rows with no account
            // (0 or NULL) are left out.
            var t = SpHelper.SorguTablo(
                @"SELECT CARIID, SUM(BORC) BORC, SUM(ALACAK) ALACAK FROM
              (
                SELECT A.MKNO CARIID, ISNULL(A.OACIK,0) BORC, 0 AS ALACAK
                  FROM ADISYON A WITH (NOLOCK)
                  WHERE A.FIRMAID=@F AND ISNULL(A.SIL,0)=0 AND ISNULL(A.MKNO,0)>0 AND ISNULL(A.OACIK,0)<>0
                UNION ALL
                SELECT K.CARIID,
                       CASE WHEN K.ISLEMTIP='B' THEN ISNULL(K.TLTUTAR,0) ELSE 0 END BORC,
                       CASE WHEN K.ISLEMTIP='A' THEN ISNULL(K.TLTUTAR,0) ELSE 0 END ALACAK
                  FROM KASAMUH K WITH (NOLOCK)
                  WHERE K.FIRMAID=@F AND ISNULL(K.CARIID,0)>0
                UNION ALL
                SELECT F.CARIID, ISNULL(F.ACIK,0) BORC, 0 AS ALACAK
                  FROM TUKETIMFIS F WITH (NOLOCK)
                  WHERE F.FIRMAID=@F AND ISNULL(F.CARIID,0)>0 AND F.ISLEM='SATIS'
                    AND ISNULL(F.SIL,0)=0 AND ISNULL(F.ACIK,0)>0
              ) X
              GROUP BY CARIID",
                ("@F", FirmaId));
            // Only accounts with at least one row get a key; a caller should treat a missing key
            // as zero balance.
            var sonuc = new Dictionary<int, decimal>();
            foreach (DataRow r in t.Rows)
            {
                decimal borc = r["BORC"] == DBNull.Value ? 0 : Convert.ToDecimal(r["BORC"]);
                decimal alacak = r["ALACAK"] == DBNull.Value ? 0 : Convert.ToDecimal(r["ALACAK"]);
                // Balance is debt minus credit, so positive means the account owes: debt 150 and
                // credit 40 store 110.
                sonuc[r.Tam("CARIID")] = borc - alacak;
            }
            return sonuc;
        }

        /// <summary>KASAMUH işlem türleri ↔ muhasebe fiş türleri eşleme tablosu.</summary>
        public static class KasamuhMuhFisEslesme
        {
            /// <summary>(FisTurId, muhasebe fiş türü adı, kasa hareketi işlem türü, ISLEMTIP)</summary>
            public static readonly (int FisTurId, string FisTuru, string IslemTuru, string IslemTip)[] Liste =
            {
                (1, "Nakit Tahsilat", "NAKİT TAHSİLAT", "A"),
                (2, "Nakit Ödeme", "NAKİT ÖDEME", "B"),
                (3, "Banka Tahsilat", "KK TAHSİLAT", "A"),
                (4, "Banka Ödeme", "KK ÖDEME", "B"),
                (5, "Borç Dekontu", "BORÇ DEKONTU", "B"),
                (6, "Alacak Dekontu", "ALACAK DEKONTU", "A")
            };

            /// <summary>
            /// Maps a voucher type id to the cash movement type and A/B sign; 2 gives ("NAKİT
            /// ÖDEME", "B"), and an id outside the six entries gives null.
            /// </summary>
            public static (string IslemTuru, string IslemTip)? RestoranVokabuleri(int fisTurId)
            {
                foreach (var s in Liste)
                    if (s.FisTurId == fisTurId) return (s.IslemTuru, s.IslemTip);
                return null;
            }

            /// <summary>
            /// Maps a cash movement type back to the voucher type; the comparison is exact and
            /// case-sensitive, so "NAKİT ÖDEME" gives (2, "Nakit Ödeme") while "Nakit Ödeme" gives
            /// null.
            /// </summary>
            public static (int FisTurId, string FisTuru)? MarketFisTuru(string islemTuru)
            {
                foreach (var s in Liste)
                    if (s.IslemTuru == islemTuru) return (s.FisTurId, s.FisTuru);
                return null;
            }
        }
    }
}
