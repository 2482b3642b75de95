/*
 * Reads and writes the human-resources records of the session's current firm: workplaces,
 * departments, positions, coded definition lists, personnel, their career history, relatives,
 * documents and issued assets. Each list method runs one SQL query through SpHelper.SorguTablo and
 * maps the rows to model objects with DrUzanti. Save methods insert when Id is zero or negative
 * and return the new SCOPE_IDENTITY, otherwise they update by id and firm, and both paths write a
 * LogServis entry. Deletes are soft: SilYaz sets SIL to -2, and a personnel row with SIL -1 means
 * the person has left the job. Permissions from IkYetki.Al() blank salary and private fields on
 * read and drop them from writes. Two pieces of static state are shared: a per-firm cache of code
 * lists and a flag, cached per connection string, telling whether the extended personnel columns
 * exist.
 */
using System.Linq;
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.IK
{
    /// <summary>
    /// İnsan Kaynakları servis katmanı.
    ///   - ID'ler IDENTITY (manuel destek yok)
    ///   - Multi-tenant: yazma sorgularında FIRMAID = @F mantıkta zorunlu
    /// </summary>
    public static class IkServis
    {
        /// <summary>
        /// Read again from the session on every use rather than stored, so a change of firm in
        /// Oturum.Kullanici is seen by the next query; with no logged-in user the access throws.
        /// </summary>
        private static int FirmaId => Oturum.Kullanici.FirmaId;
        /// <summary>
        /// User id written into the ADD_USERID, EDIT_USERID and DEL_USERID audit columns of every
        /// write in this class.
        /// </summary>
        private static int UserId => Oturum.Kullanici.NovaUserId;

        /// <summary>
        /// Trims and cuts a string to at most n characters so it fits its column; null becomes "".
        /// Example: Kirp("  Ankara  ", 3) trims to "Ankara" and then returns "Ank".
        /// </summary>
        private static string Kirp(string s, int n)
        {
            // The null check comes first so callers can pass unset model properties without
            // guarding them.
            s = (s ?? "").Trim();
            // Substring is reached only when the trimmed text is longer than n, so shorter values
            // are returned unchanged.
            return s.Length <= n ? s : s.Substring(0, n);
        }

        /// <summary>0/-1 → NULL.</summary>
        private static object Nul(int id) => id <= 0 ? (object)System.DBNull.Value : id;

        /// <summary>Boş/min → NULL.</summary>
        private static object Nul(System.DateTime? t) =>
            t == null || t.Value.Year <= 1900 ? (object)System.DBNull.Value : t.Value.Date;

        /// <summary>
        /// Same trimming and cutting as Kirp, but an empty or whitespace-only result becomes
        /// DBNull, so optional text columns store NULL instead of "".
        /// </summary>
        private static object NulStr(string s, int n)
        {
            // Kirp already turned null into "", so the length test below covers null, empty and
            // blank input alike.
            var v = Kirp(s, n);
            // Example: NulStr("   ", 30) gives DBNull; NulStr(" 0212 ", 30) gives "0212".
            return v.Length == 0 ? (object)System.DBNull.Value : v;
        }

        /// <summary>
        /// Returns null when the column is absent from the result table or holds DBNull, so rows
        /// from queries that lack a date column still map without error.
        /// </summary>
        private static System.DateTime? Tarih(System.Data.DataRow r, string kol) =>
            !r.Table.Columns.Contains(kol) || r[kol] is System.DBNull ? (System.DateTime?)null : System.Convert.ToDateTime(r[kol]);

        /// <summary>Kartlardan silme — silinen personel bir daha asla listelenmez.</summary>
        private static void SilYaz(string tablo, string idKol, int id, string log)
        {
            // Soft delete shared by every card type: the row stays in the table with SIL=-2 and
            // the delete date and user. FIRMAID=@F stops an id from another firm being touched.
            // Table and column names are put into the SQL text, so callers pass only the constants
            // used in this class.
            SpHelper.SorguCalistir($"UPDATE {tablo} SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE {idKol}=@ID AND FIRMAID=@F",
                ("@U", (object)UserId), ("@ID", (object)id), ("@F", (object)FirmaId));
            // The audit entry is written only after the UPDATE returns; if the update throws, no
            // delete log is written.
            LogServis.Sil(tablo, id, log);
        }

        // ============================================================
        //  Depolar — ev tablosu (İK ve Stok ortak)
        // ============================================================

        /// <summary>Depo listesi (DEPO) — İK ayrı bir depo tablosu kurmadan kullanır.</summary>
        public static System.Collections.Generic.List<(int Id, string Adi)> Depolar() =>
            SpHelper.SorguTablo("SELECT DEPOID, ISNULL(DEPOADI,'') DEPOADI FROM DEPO WITH (NOLOCK) WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 ORDER BY DEPOADI",
                    ("@F", (object)FirmaId)).Rows.Cast<System.Data.DataRow>()
                .Select(r => (DrUzanti.Tam(r, "DEPOID", 0), DrUzanti.Str(r, "DEPOADI", ""))).ToList();

        // ============================================================
        //  İŞ YERLERİ
        // ============================================================

        public static System.Collections.Generic.List<IkIsyeri> Isyerleri(KayitDurum durum = KayitDurum.Aktif) =>
            SpHelper.SorguTablo($@"SELECT I.*, ISNULL(D.DEPOADI,'') DEPOADI,
                      (SELECT COUNT(*) FROM IK_PERSONEL P WITH (NOLOCK) WHERE P.FIRMAID=I.FIRMAID AND P.ISYERIID=I.IK_ISYERIID AND ISNULL(P.SIL,0)=0) PSAYI
               FROM IK_ISYERI I WITH (NOLOCK)
               LEFT JOIN DEPO D WITH (NOLOCK) ON D.DEPOID=I.DEPOID
               WHERE I.FIRMAID=@F AND {TanimServis.SilKosul(durum, "I")}
               ORDER BY I.ADI",
                    ("@F", (object)FirmaId)).Rows.Cast<System.Data.DataRow>()
                .Select(r => new IkIsyeri {
                    Id = DrUzanti.Tam(r, "IK_ISYERIID", 0), Adi = DrUzanti.Str(r, "ADI", ""),
                    SgkSicilNo = DrUzanti.Str(r, "SGKSICILNO", ""), SgkMudurluk = DrUzanti.Str(r, "SGKMUDURLUK", ""),
                    TehlikeSinifi = DrUzanti.Tam(r, "TEHLIKESINIFI", 1), NaceKodu = DrUzanti.Str(r, "NACEKODU", ""),
                    VergiDairesi = DrUzanti.Str(r, "VERGIDAIRESI", ""), VergiNo = DrUzanti.Str(r, "VERGINO", ""),
                    Il = DrUzanti.Str(r, "IL", ""), Ilce = DrUzanti.Str(r, "ILCE", ""),
                    Adres = DrUzanti.Str(r, "ADRES", ""), Tel = DrUzanti.Str(r, "TEL", ""),
                    DepoId = DrUzanti.Tam(r, "DEPOID", 0), DepoAdi = DrUzanti.Str(r, "DEPOADI", ""),
                    IsverenVekili = DrUzanti.Str(r, "ISVERENVEKILI", ""), Aciklama = DrUzanti.Str(r, "ACIKLAMA", ""),
                    PersonelSayisi = DrUzanti.Tam(r, "PSAYI", 0)
                }).ToList();

        /// <summary>
        /// Saves a workplace. An Id of zero or less inserts a new row and returns its identity; any
        /// other Id updates that row within the current firm and returns the same Id.
        /// </summary>
        public static int IsyeriKaydet(IkIsyeri x)
        {
            // The name is cut to 100 characters before the empty check, so a name made only of
            // spaces is rejected as empty.
            var ad = Kirp(x.Adi, 100);
            // The name is the only required field; every other text field becomes NULL when blank.
            if (ad.Length == 0) throw new System.Exception("İşyeri adı boş olamaz.");
            // One parameter array serves both the INSERT and the UPDATE; @ID is simply unused by
            // the INSERT. DepoId of zero or less goes in as NULL through Nul.
            var p = new[] {
                ("@AD", (object)ad), ("@SICIL", NulStr(x.SgkSicilNo, 30)), ("@MUD", NulStr(x.SgkMudurluk, 100)),
                ("@TS", (object)x.TehlikeSinifi), ("@NACE", NulStr(x.NaceKodu, 10)), ("@VD", NulStr(x.VergiDairesi, 50)),
                ("@VN", NulStr(x.VergiNo, 20)), ("@IL", NulStr(x.Il, 30)), ("@ILCE", NulStr(x.Ilce, 30)),
                ("@ADRES", NulStr(x.Adres, 250)), ("@TEL", NulStr(x.Tel, 30)), ("@DEPO", Nul(x.DepoId)),
                ("@IV", NulStr(x.IsverenVekili, 100)), ("@ACK", NulStr(x.Aciklama, 250)),
                ("@F", (object)FirmaId), ("@U", (object)UserId), ("@ID", (object)x.Id),
            };
            // Ids come from IDENTITY, so a non-positive Id is the signal that the record is new.
            if (x.Id <= 0)
            {
                // The INSERT and SELECT SCOPE_IDENTITY run as one batch, so the id returned is the
                // one generated by this INSERT. The CAST to INT lets Convert.ToInt32 take the
                // value directly.
                var y = System.Convert.ToInt32(SpHelper.Skaler(@"INSERT INTO IK_ISYERI (FIRMAID, ADI, SGKSICILNO, SGKMUDURLUK, TEHLIKESINIFI, NACEKODU, VERGIDAIRESI, VERGINO, IL, ILCE,
                                        ADRES, TEL, DEPOID, ISVERENVEKILI, ACIKLAMA, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @AD, @SICIL, @MUD, @TS, @NACE, @VD, @VN, @IL, @ILCE, @ADRES, @TEL, @DEPO, @IV, @ACK, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)", p));
                // The log text is the fixed label, a backslash separator and the trimmed name.
                LogServis.Ekle("IK_ISYERI", y, "SGK İşyeri Eklendi \\ " + ad);
                // The new id goes back to the caller, which is expected to store it on the object
                // so a later save updates instead of inserting again.
                return y;
            }
            // The change tracker is obtained before the UPDATE and DuzeltLogla is called after it,
            // the same order as in the other save methods of this class.
            var izle = LogServis.Izle("IK_ISYERI", "IK_ISYERIID", x.Id);
            // The WHERE holds both id and firm, so an id belonging to another firm updates
            // nothing.
            SpHelper.SorguCalistir(@"UPDATE IK_ISYERI SET ADI=@AD, SGKSICILNO=@SICIL, SGKMUDURLUK=@MUD, TEHLIKESINIFI=@TS, NACEKODU=@NACE, VERGIDAIRESI=@VD,
                     VERGINO=@VN, IL=@IL, ILCE=@ILCE, ADRES=@ADRES, TEL=@TEL, DEPOID=@DEPO, ISVERENVEKILI=@IV, ACIKLAMA=@ACK,
                     EDIT_DATE=GETDATE(), EDIT_USERID=@U
              WHERE IK_ISYERIID=@ID AND FIRMAID=@F", p);
            // Called after the UPDATE has completed; if the UPDATE throws, no edit log is written.
            izle.DuzeltLogla();
            // On update the caller's Id is returned unchanged, even if no row matched.
            return x.Id;
        }

        /// <summary>
        /// Soft-deletes a workplace after refusing when personnel are still assigned to it.
        /// </summary>
        public static void IsyeriSil(IkIsyeri x)
        {
            // PersonelSayisi is the PSAYI value read when the list was loaded, counting only
            // personnel with SIL 0; people who have left (SIL -1) or were deleted do not block.
            // The count is not queried again here.
            if (x.PersonelSayisi > 0) throw new System.Exception($"Bu işyerinde {x.PersonelSayisi} aktif personel var — önce personelin işyerini değiştirin.");
            // The workplace name from the passed object is appended to the log text; the row is
            // marked SIL=-2.
            SilYaz("IK_ISYERI", "IK_ISYERIID", x.Id, "SGK İşyeri Silindi \\ " + x.Adi);
        }

        // ============================================================
        //  DEPARTMANLAR
        // ============================================================

        public static System.Collections.Generic.List<IkDepartman> Departmanlar(KayitDurum durum = KayitDurum.Aktif) =>
            SpHelper.SorguTablo($@"SELECT D.*, ISNULL(U.ADI,'') USTADI, LTRIM(ISNULL(Y.ADI,'')+' '+ISNULL(Y.SOYADI,'')) YONETICIADI,
                      (SELECT COUNT(*) FROM IK_PERSONEL P WITH (NOLOCK) WHERE P.FIRMAID=D.FIRMAID AND P.DEPARTMANID=D.IK_DEPARTMANID AND ISNULL(P.SIL,0)=0) PSAYI
               FROM IK_DEPARTMAN D WITH (NOLOCK)
               LEFT JOIN IK_DEPARTMAN U WITH (NOLOCK) ON U.IK_DEPARTMANID=D.USTID
               LEFT JOIN IK_PERSONEL Y WITH (NOLOCK) ON Y.IK_PERSONELID=D.YONETICIID
               WHERE D.FIRMAID=@F AND {TanimServis.SilKosul(durum, "D")}
               ORDER BY D.KODU, D.ADI",
                    ("@F", (object)FirmaId)).Rows.Cast<System.Data.DataRow>()
                .Select(r => new IkDepartman {
                    Id = DrUzanti.Tam(r, "IK_DEPARTMANID", 0), Kodu = DrUzanti.Str(r, "KODU", ""), Adi = DrUzanti.Str(r, "ADI", ""),
                    UstId = DrUzanti.Tam(r, "USTID", 0), UstAdi = DrUzanti.Str(r, "USTADI", ""),
                    YoneticiId = DrUzanti.Tam(r, "YONETICIID", 0), YoneticiAdi = DrUzanti.Str(r, "YONETICIADI", ""),
                    GiderHesapKodu = DrUzanti.Str(r, "GIDERHESAPKODU", ""), Aciklama = DrUzanti.Str(r, "ACIKLAMA", ""),
                    PersonelSayisi = DrUzanti.Tam(r, "PSAYI", 0)
                }).ToList();

        /// <summary>
        /// Saves a department; the insert/update split by Id works as in IsyeriKaydet.
        /// </summary>
        public static int DepartmanKaydet(IkDepartman x)
        {
            // Kirp treats a null name as "", so null and blank names fail the same check below.
            var ad = Kirp(x.Adi, 100);
            // The name is required; code, parent, manager, expense account and note are optional.
            if (ad.Length == 0) throw new System.Exception("Departman adı boş olamaz.");
            // Only the direct case of a department naming itself as its parent is rejected here.
            // New records (Id 0 or less) skip the check because they have no id yet.
            if (x.Id > 0 && x.UstId == x.Id) throw new System.Exception("Departman kendisinin üst departmanı olamaz.");
            // UstId and YoneticiId of zero or less are stored as NULL, meaning no parent
            // department and no manager.
            var p = new[] {
                ("@KOD", NulStr(x.Kodu, 20)), ("@AD", (object)ad), ("@UST", Nul(x.UstId)), ("@YON", Nul(x.YoneticiId)),
                ("@GH", NulStr(x.GiderHesapKodu, 30)), ("@ACK", NulStr(x.Aciklama, 250)),
                ("@F", (object)FirmaId), ("@U", (object)UserId), ("@ID", (object)x.Id),
            };
            // A non-positive Id inserts; the parent and manager ids in p are used unchanged in
            // both branches.
            if (x.Id <= 0)
            {
                // INSERT and identity lookup run in one batch, so the id returned belongs to this
                // row.
                var y = System.Convert.ToInt32(SpHelper.Skaler(@"INSERT INTO IK_DEPARTMAN (FIRMAID, KODU, ADI, USTID, YONETICIID, GIDERHESAPKODU, ACIKLAMA, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @KOD, @AD, @UST, @YON, @GH, @ACK, 0, GETDATE(), @U); SELECT CAST(SCOPE_IDENTITY() AS INT)", p));
                // Logged with the department name after the row exists, so the log refers to the
                // new id.
                LogServis.Ekle("IK_DEPARTMAN", y, "Departman Eklendi \\ " + ad);
                // The identity value becomes the department's Id.
                return y;
            }
            // The tracker is created before the row changes and logged after it, as for
            // workplaces.
            var izle = LogServis.Izle("IK_DEPARTMAN", "IK_DEPARTMANID", x.Id);
            // All editable columns are overwritten from the object, so blank fields on the form
            // clear the stored values to NULL.
            SpHelper.SorguCalistir(@"UPDATE IK_DEPARTMAN SET KODU=@KOD, ADI=@AD, USTID=@UST, YONETICIID=@YON, GIDERHESAPKODU=@GH, ACIKLAMA=@ACK,
                     EDIT_DATE=GETDATE(), EDIT_USERID=@U
              WHERE IK_DEPARTMANID=@ID AND FIRMAID=@F", p);
            // Runs only when the UPDATE did not throw.
            izle.DuzeltLogla();
            // Returns the Id that was passed in.
            return x.Id;
        }

        /// <summary>
        /// Soft-deletes a department once no active personnel are counted in it.
        /// </summary>
        public static void DepartmanSil(IkDepartman x)
        {
            // Uses the count loaded with the list, which counts only SIL 0 personnel with this
            // DEPARTMANID.
            if (x.PersonelSayisi > 0) throw new System.Exception($"Bu departmanda {x.PersonelSayisi} aktif personel var — önce personelin departmanını değiştirin.");
            // Marks the department row SIL=-2; positions or sub-departments referring to it are
            // left as they are.
            SilYaz("IK_DEPARTMAN", "IK_DEPARTMANID", x.Id, "Departman Silindi \\ " + x.Adi);
        }

        // ============================================================
        //  POZİSYONLAR
        // ============================================================

        public static System.Collections.Generic.List<IkPozisyon> Pozisyonlar(KayitDurum durum = KayitDurum.Aktif) =>
            SpHelper.SorguTablo($@"SELECT Z.*, ISNULL(D.ADI,'') DEPARTMANADI,
                      (SELECT COUNT(*) FROM IK_PERSONEL P WITH (NOLOCK) WHERE P.FIRMAID=Z.FIRMAID AND P.POZISYONID=Z.IK_POZISYONID AND ISNULL(P.SIL,0)=0) PSAYI
               FROM IK_POZISYON Z WITH (NOLOCK)
               LEFT JOIN IK_DEPARTMAN D WITH (NOLOCK) ON D.IK_DEPARTMANID=Z.DEPARTMANID
               WHERE Z.FIRMAID=@F AND {TanimServis.SilKosul(durum, "Z")}
               ORDER BY Z.ADI",
                    ("@F", (object)FirmaId)).Rows.Cast<System.Data.DataRow>()
                .Select(r => new IkPozisyon {
                    Id = DrUzanti.Tam(r, "IK_POZISYONID", 0), Adi = DrUzanti.Str(r, "ADI", ""), MeslekKodu = DrUzanti.Str(r, "MESLEKKODU", ""),
                    DepartmanId = DrUzanti.Tam(r, "DEPARTMANID", 0), DepartmanAdi = DrUzanti.Str(r, "DEPARTMANADI", ""),
                    NormKadro = DrUzanti.Tam(r, "NORMKADRO", 0), Aciklama = DrUzanti.Str(r, "ACIKLAMA", ""),
                    PersonelSayisi = DrUzanti.Tam(r, "PSAYI", 0)
                }).ToList();

        /// <summary>
        /// Saves a position with the same insert/update split by Id as the other definition cards.
        /// </summary>
        public static int PozisyonKaydet(IkPozisyon x)
        {
            // The name is cut to 100 characters after trimming.
            var ad = Kirp(x.Adi, 100);
            // A blank name stops the save before any SQL runs.
            if (ad.Length == 0) throw new System.Exception("Pozisyon adı boş olamaz.");
            // MeslekKodu is cut to 12 characters. NormKadro of zero or less becomes NULL, so an
            // unset headcount target is stored as NULL rather than 0.
            var p = new[] {
                ("@AD", (object)ad), ("@MK", NulStr(x.MeslekKodu, 12)), ("@DEP", Nul(x.DepartmanId)),
                ("@NK", x.NormKadro > 0 ? (object)x.NormKadro : System.DBNull.Value), ("@ACK", NulStr(x.Aciklama, 250)),
                ("@F", (object)FirmaId), ("@U", (object)UserId), ("@ID", (object)x.Id),
            };
            // A non-positive Id inserts a new position.
            if (x.Id <= 0)
            {
                // The returned identity is the new IK_POZISYONID.
                var y = System.Convert.ToInt32(SpHelper.Skaler(@"INSERT INTO IK_POZISYON (FIRMAID, ADI, MESLEKKODU, DEPARTMANID, NORMKADRO, ACIKLAMA, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @AD, @MK, @DEP, @NK, @ACK, 0, GETDATE(), @U); SELECT CAST(SCOPE_IDENTITY() AS INT)", p));
                // Logged after the insert with the position name.
                LogServis.Ekle("IK_POZISYON", y, "Pozisyon Eklendi \\ " + ad);
                // Returns the identity to the caller.
                return y;
            }
            // Tracker obtained before the UPDATE so the edit can be logged afterwards.
            var izle = LogServis.Izle("IK_POZISYON", "IK_POZISYONID", x.Id);
            // Updates only when both the id and the current firm match.
            SpHelper.SorguCalistir(@"UPDATE IK_POZISYON SET ADI=@AD, MESLEKKODU=@MK, DEPARTMANID=@DEP, NORMKADRO=@NK, ACIKLAMA=@ACK,
                     EDIT_DATE=GETDATE(), EDIT_USERID=@U
              WHERE IK_POZISYONID=@ID AND FIRMAID=@F", p);
            // Edit log written after a successful UPDATE.
            izle.DuzeltLogla();
            // Returns the Id passed in.
            return x.Id;
        }

        /// <summary>
        /// Soft-deletes a position once no active personnel are counted in it.
        /// </summary>
        public static void PozisyonSil(IkPozisyon x)
        {
            // PersonelSayisi comes from the loaded list and counts only SIL 0 personnel with this
            // POZISYONID.
            if (x.PersonelSayisi > 0) throw new System.Exception($"Bu pozisyonda {x.PersonelSayisi} aktif personel var — önce personelin pozisyonunu değiştirin.");
            // The position name is appended to the delete log.
            SilYaz("IK_POZISYON", "IK_POZISYONID", x.Id, "Pozisyon Silindi \\ " + x.Adi);
        }

        // ============================================================
        //  KODLANABİLİR TANIMLAR (unvan, öğrenim, banka...)
        // ============================================================

        public static System.Collections.Generic.List<IkKod> Kodlar(string tip, KayitDurum durum = KayitDurum.Aktif) =>
            SpHelper.SorguTablo($@"SELECT IK_KODID, TIP, ISNULL(ADI,'') ADI, ISNULL(SIRA,0) SIRA, ISNULL(KODU,'') KODU, ISNULL(SISTEM,0) SISTEM,
                      ISNULL(MERKEZID,0) MERKEZID, ISNULL(FIRMADEGISTI,0) FIRMADEGISTI
               FROM IK_KOD WITH (NOLOCK)
               WHERE FIRMAID=@F AND TIP=@T AND {TanimServis.SilKosul(durum, "")}
               ORDER BY ISNULL(SIRA,999), KODU, ADI",
                    ("@F", (object)FirmaId), ("@T", (object)tip)).Rows.Cast<System.Data.DataRow>()
                .Select(r => new IkKod {
                    Id = DrUzanti.Tam(r, "IK_KODID", 0), Tip = DrUzanti.Str(r, "TIP", ""), Adi = DrUzanti.Str(r, "ADI", ""),
                    Sira = DrUzanti.Tam(r, "SIRA", 0), Kodu = DrUzanti.Str(r, "KODU", ""), Sistem = DrUzanti.Bool(r, "SISTEM"),
                    MerkezId = DrUzanti.Tam(r, "MERKEZID", 0), FirmaDegisti = DrUzanti.Bool(r, "FIRMADEGISTI")
                }).ToList();

        // ---- tek seferlik getirilen tanım listeleri ----
        // Personel formu unvan/öğrenim/banka/ödeme şekli için bir oturum boyunca aynı listeyi kullanır.
        private static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<IkKod>> _kodOnbellek = new();
        /// <summary>
        /// Firm id that the cached lists belong to; -1 means no firm yet, so the first call always
        /// clears and claims the cache.
        /// </summary>
        private static int _kodOnbellekFirma = -1;
        /// <summary>
        /// Guards both the dictionary and _kodOnbellekFirma; it is held only while they are read or
        /// written, never during the database query.
        /// </summary>
        private static readonly System.Object _kodKilit = new();

        /// <summary>
        /// Returns the code list for a tip, querying only on the first request per firm and tip and
        /// serving later calls from _kodOnbellek until it is cleared.
        /// </summary>
        public static System.Collections.Generic.List<IkKod> KodOnbellek(string tip)
        {
            // With no logged-in user FirmaId cannot be read, so an empty list is returned and
            // nothing is cached.
            if (Oturum.Kullanici == null) return new System.Collections.Generic.List<IkKod>();
            // The firm check and the lookup are done under one lock so a cleared cache is not read
            // half-way.
            lock (_kodKilit)
            {
                // A change of firm drops every cached list. Example: cache filled for firm 3, user
                // switches to firm 5, the next call clears the dictionary and records 5.
                if (_kodOnbellekFirma != FirmaId) { _kodOnbellek.Clear(); _kodOnbellekFirma = FirmaId; }
                // The cached list object itself is returned, so callers share one instance per
                // tip.
                if (_kodOnbellek.TryGetValue(tip, out var hazir)) return hazir;
            }
            // Filled outside the lock so the database query does not block other threads waiting
            // on _kodKilit.
            System.Collections.Generic.List<IkKod> liste;
            // A failed query gives an empty list, which is then cached like a real result for this
            // tip until the cache is cleared.
            try { liste = Kodlar(tip); } catch { liste = new System.Collections.Generic.List<IkKod>(); }
            // Two threads that miss together both query, and the later store replaces the earlier
            // list.
            lock (_kodKilit) _kodOnbellek[tip] = liste;
            // Returns the list just stored in the cache, the same instance later calls receive.
            return liste;
        }

        /// <summary>
        /// Drops every cached list but keeps _kodOnbellekFirma; KodKaydet and KodSil call this so
        /// the next KodOnbellek reads fresh data.
        /// </summary>
        public static void KodOnbellekTemizle() { lock (_kodKilit) _kodOnbellek.Clear(); }

        /// <summary>Düzenleme ekranlarındaki kısayol kutusu: aktif kodlar + henüz eklenmemiş varsayılanlar.</summary>
        public static System.Collections.Generic.List<string> Secenekler(string tip)
        {
            // Result list of display names only; codes are not included.
            var liste = new System.Collections.Generic.List<string>();
            // Names from the cached code list come first, in the cache's SIRA, KODU, ADI order;
            // blank names are skipped.
            liste.AddRange(KodOnbellek(tip).Select(k => k.Adi).Where(a => a.Length > 0));
            // When IkSabit.KodTipi knows no such tip, the empty array leaves only the stored
            // names.
            foreach (var v in IkSabit.KodTipi(tip)?.Varsayilan ?? System.Array.Empty<(string, string)>())
                if (!liste.Contains(v.Item2, System.StringComparer.CurrentCultureIgnoreCase)) liste.Add(v.Item2);
            // Example: stored "Lise", defaults ("Lise", "Üniversite") give "Lise", "Üniversite";
            // the default "lise" would also be skipped because the comparison ignores case.
            return liste;
        }

        /// <summary>
        /// Saves one coded definition, checks the SGK code for coded lists, and always clears the
        /// code cache on the way out, whether the save succeeded or threw.
        /// </summary>
        public static int KodKaydet(IkKod x)
        {
            // Name cut to 150 characters after trimming.
            var ad = Kirp(x.Adi, 150);
            // Code cut to 20 characters after trimming; an empty code becomes NULL further down.
            var kod = Kirp(x.Kodu, 20);
            // The name check runs before the tip check, so an entry missing both reports the name.
            if (ad.Length == 0) throw new System.Exception("Ad boş olamaz.");
            // Tip must be set because it selects both the list and the rules that IkSabit.KodTipi
            // returns.
            if (string.IsNullOrWhiteSpace(x.Tip)) throw new System.Exception("Tanım tipi seçilmedi.");
            // A tip unknown to IkSabit.KodTipi counts as not coded, so its code stays optional and
            // unchecked.
            bool kodlu = IkSabit.KodTipi(x.Tip)?.Kodlu == true;
            // For coded lists the code is mandatory.
            if (kodlu && kod.Length == 0) throw new System.Exception("Bu listede SGK kodu zorunludur.");
            // Counts rows of the same firm and tip with the same code that are not deleted and not
            // this row. A new record with Id 0 compares against every row, since identity ids are
            // positive.
            if (kodlu && System.Convert.ToInt32(SpHelper.Skaler(
                "SELECT COUNT(*) FROM IK_KOD WITH (NOLOCK) WHERE FIRMAID=@F AND TIP=@T AND KODU=@K AND ISNULL(SIL,0)=0 AND IK_KODID<>@ID",
                ("@F", (object)FirmaId), ("@T", (object)x.Tip), ("@K", (object)kod), ("@ID", (object)x.Id))) > 0)
                throw new System.Exception($"“{kod}” kodu bu listede zaten var.");
            // Explicit ValueTuple element type because the entries mix object values that the
            // compiler could not infer into one array type.
            var p = new System.ValueTuple<string, object>[] {
                ("@T", (object)x.Tip), ("@AD", (object)ad), ("@S", (object)x.Sira),
                ("@KOD", kod.Length > 0 ? (object)kod : (object)System.DBNull.Value),
                ("@SIS", (object)kodlu), ("@F", (object)FirmaId), ("@U", (object)UserId), ("@ID", (object)x.Id),
            };
            // The finally block below clears the cache on both success and failure.
            try
            {
                // A non-positive Id inserts a new code.
                if (x.Id <= 0)
                {
                    // SISTEM is written from kodlu, so rows of coded tips are stored with SISTEM
                    // set.
                    var y = System.Convert.ToInt32(SpHelper.Skaler(@"INSERT INTO IK_KOD (FIRMAID, TIP, KODU, ADI, SIRA, SISTEM, SIL, ADD_DATE, ADD_USERID) VALUES (@F, @T, @KOD, @AD, @S, @SIS, 0, GETDATE(), @U);
                      SELECT CAST(SCOPE_IDENTITY() AS INT)", p));
                    // Log text holds the tip and the name.
                    LogServis.Ekle("IK_KOD", y, "İK Tanımı Eklendi \\ " + x.Tip + " \\ " + ad);
                    // Returns the identity of the new code row.
                    return y;
                }
                // Tracker obtained before the UPDATE so the change can be logged after it.
                var izle = LogServis.Izle("IK_KOD", "IK_KODID", x.Id);
                // SISTEM and TIP are not changed on update. FIRMADEGISTI is set to 1 only for rows
                // that carry a MERKEZID and stays NULL for rows without one.
                SpHelper.SorguCalistir(@"UPDATE IK_KOD SET KODU=@KOD, ADI=@AD, SIRA=@S, FIRMADEGISTI = CASE WHEN MERKEZID IS NULL THEN NULL ELSE 1 END,
                         EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE IK_KODID=@ID AND FIRMAID=@F", p);
                // Edit log written once the UPDATE has run.
                izle.DuzeltLogla();
                // Returns the Id passed in; the finally block still runs before the caller gets
                // it.
                return x.Id;
            }
            finally { KodOnbellekTemizle(); }
        }

        /// <summary>
        /// Soft-deletes a code row directly instead of through SilYaz, because it also has to set
        /// FIRMADEGISTI.
        /// </summary>
        public static void KodSil(IkKod x)
        {
            // SIL=-2 as in SilYaz; FIRMADEGISTI becomes 1 only when MERKEZID is present, as in
            // KodKaydet.
            SpHelper.SorguCalistir(@"UPDATE IK_KOD SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U, FIRMADEGISTI = CASE WHEN MERKEZID IS NULL THEN NULL ELSE 1 END
              WHERE IK_KODID=@ID AND FIRMAID=@F",
                ("@U", (object)UserId), ("@ID", (object)x.Id), ("@F", (object)FirmaId));
            // Log text holds the tip and the name from the passed object.
            LogServis.Sil("IK_KOD", x.Id, "İK Tanımı Silindi \\ " + x.Tip + " \\ " + x.Adi);
            // Clears the cache so later KodOnbellek and Secenekler calls no longer show the
            // deleted entry.
            KodOnbellekTemizle();
        }

        /// <summary>
        /// Listeye henüz olmayan varsayılan tanımları yükler. Kodlu listede aynı kodu, diğerlerinde
        /// aynı adı ikinci kez eklemez. Eklenen sayısını döner.
        /// </summary>
        public static int VarsayilanlariEkle(string tip)
        {
            // Definition of the tip, including its default entries and whether it is coded.
            var kt = IkSabit.KodTipi(tip);
            // A tip unknown to IkSabit adds nothing and returns 0.
            if (kt == null) return 0;
            // Reads straight from the database, not from KodOnbellek, so rows saved in this
            // session are already included.
            var mevcut = Kodlar(tip);
            // Existing names compared with culture-aware case folding, as in Secenekler.
            var adlar = mevcut.Select(k => k.Adi).ToHashSet(System.StringComparer.CurrentCultureIgnoreCase);
            // Existing codes compared ordinally without case; rows with no code add "" to the set.
            var sistem = mevcut.Select(k => k.Kodu).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
            // New non-coded entries are numbered after the existing rows. Example: 3 rows exist,
            // so the first two added defaults get SIRA 4 and 5.
            int eklendi = 0, sira = mevcut.Count;
            // Defaults are processed in the order IkSabit lists them.
            foreach (var (kod, ad) in kt.Varsayilan)
            {
                // Mevcut bir kayda aynı ad/kodla karşılık geliyorsa atla (tekrar etme)
                if (kt.Kodlu ? sistem.Contains(kod) : adlar.Contains(ad)) continue;
                // For coded lists a numeric code doubles as the SIRA, so code "05" sorts as 5;
                // otherwise the running counter is used. KodKaydet still enforces code uniqueness
                // and may throw.
                KodKaydet(new IkKod { Tip = tip, Kodu = kod, Adi = ad, Sira = kt.Kodlu && int.TryParse(kod, out var n) ? n : ++sira });
                // Counted only after KodKaydet returned, so an entry that threw is not counted.
                eklendi++;
            }
            // Number of rows actually inserted; each KodKaydet call has already cleared the cache.
            return eklendi;
        }

        // ============================================================
        //  PERSONEL
        // ============================================================

        private static IkPersonel PersonelOku(System.Data.DataRow r, IkYetki y) => new() {
            Id = DrUzanti.Tam(r, "IK_PERSONELID", 0), Sil = DrUzanti.Tam(r, "SIL", 0),
            SicilNo = DrUzanti.Str(r, "SICILNO", ""), Tckn = DrUzanti.Str(r, "TCKN", ""),
            Adi = DrUzanti.Str(r, "ADI", ""), Soyadi = DrUzanti.Str(r, "SOYADI", ""),
            Cinsiyet = DrUzanti.Str(r, "CINSIYET", ""), DogumTarihi = Tarih(r, "DOGUMTARIHI"),
            DogumYeri = DrUzanti.Str(r, "DOGUMYERI", ""), Uyruk = DrUzanti.Str(r, "UYRUK", ""),
            BabaAdi = DrUzanti.Str(r, "BABAADI", ""), AnaAdi = DrUzanti.Str(r, "ANAADI", ""),
            MedeniHal = DrUzanti.Str(r, "MEDENIHAL", ""),
            KanGrubu = y.OzelBilgi ? DrUzanti.Str(r, "KANGRUBU", "") : "",
            Engellilik = y.OzelBilgi ? DrUzanti.Tam(r, "ENGELLILIK", 0) : 0,
            SaglikNotu = y.OzelBilgi ? DrUzanti.Str(r, "SAGLIKNOTU", "") : "",
            CepTel = DrUzanti.Str(r, "CEPTEL", ""), EvTel = DrUzanti.Str(r, "EVTEL", ""),
            Email = DrUzanti.Str(r, "EMAIL", ""), Il = DrUzanti.Str(r, "IL", ""),
            Ilce = DrUzanti.Str(r, "ILCE", ""), Adres = DrUzanti.Str(r, "ADRES", ""),
            EgitimDurumu = DrUzanti.Str(r, "EGITIMDURUMU", ""), Okul = DrUzanti.Str(r, "OKUL", ""),
            Bolum = DrUzanti.Str(r, "BOLUM", ""),
            IsyeriId = DrUzanti.Tam(r, "ISYERIID", 0), DepoId = DrUzanti.Tam(r, "DEPOID", 0),
            DepartmanId = DrUzanti.Tam(r, "DEPARTMANID", 0), PozisyonId = DrUzanti.Tam(r, "POZISYONID", 0),
            YoneticiId = DrUzanti.Tam(r, "YONETICIID", 0),
            IsyeriAdi = DrUzanti.Str(r, "ISYERIADI", ""), DepoAdi = DrUzanti.Str(r, "DEPOADI", ""),
            DepartmanAdi = DrUzanti.Str(r, "DEPARTMANADI", ""), PozisyonAdi = DrUzanti.Str(r, "POZISYONADI", ""),
            MeslekKodu = DrUzanti.Str(r, "MESLEKKODU", ""), YoneticiAdi = DrUzanti.Str(r, "YONETICIADI", ""),
            UnvanId = DrUzanti.Tam(r, "UNVANID", 0), UnvanAdi = DrUzanti.Str(r, "UNVANADI", ""),
            IseGirisTarihi = Tarih(r, "ISEGIRISTARIHI"), KidemBaslangic = Tarih(r, "KIDEMBASLANGIC"),
            CikisTarihi = Tarih(r, "CIKISTARIHI"), CikisKodu = DrUzanti.Str(r, "CIKISKODU", ""),
            CikisNedeni = DrUzanti.Str(r, "CIKISNEDENI", ""),
            SigortaTuru = DrUzanti.Tam(r, "SIGORTATURU", 0), CalismaSekli = DrUzanti.Tam(r, "CALISMASEKLI", 0),
            SozlesmeTuru = DrUzanti.Tam(r, "SOZLESMETURU", 0), SozlesmeBitis = Tarih(r, "SOZLESMEBITIS"),
            DenemeBitis = Tarih(r, "DENEMEBITIS"), BesKatilim = DrUzanti.Bool(r, "BESKATILIM"),
            UcretTipi = y.UcretGor ? DrUzanti.Tam(r, "UCRETTIPI", 0) : 0,
            Ucret = y.UcretGor ? DrUzanti.Ondalik(r, "UCRET", 0) : 0,
            UcretBrutNet = y.UcretGor ? DrUzanti.Tam(r, "UCRETBRUTNET", 0) : 0,
            Banka = DrUzanti.Str(r, "BANKA", ""), Iban = DrUzanti.Str(r, "IBAN", ""),
            Aciklama = DrUzanti.Str(r, "ACIKLAMA", ""),
            // ---- genişletilmiş alanlar ----
            Askida = EkBool(r, "ASKIDA"), IlkSoyadi = Ek(r, "ILKSOYADI"),
            KimlikTuru = Ek(r, "KIMLIKTURU"), SeriNo = Ek(r, "SERINO"), CuzdanNo = Ek(r, "CUZDANNO"),
            NufusIl = Ek(r, "NUFUSIL"), NufusIlce = Ek(r, "NUFUSILCE"), NufusMahalle = Ek(r, "NUFUSMAHALLE"),
            NufusKayitNo = Ek(r, "NUFUSKAYITNO"),
            EvlilikTarihi = Tarih(r, "EVLILIKTARIHI"), EmeklilikTarihi = Tarih(r, "EMEKLILIKTARIHI"),
            Adres2 = Ek(r, "ADRES2"), BarinmaAdres = Ek(r, "BARINMAADRES"), PostaKodu = Ek(r, "POSTAKODU"),
            Tel2 = Ek(r, "TEL2"), Email2 = Ek(r, "EMAIL2"), KepAdres = Ek(r, "KEPADRES"),
            MezuniyetTarihi = Tarih(r, "MEZUNIYETTARIHI"), YabanciDil = Ek(r, "YABANCIDIL"),
            ArgeProjeKodu = Ek(r, "ARGEPROJEKODU"), Ehliyet = Ek(r, "EHLIYET"),
            PasaportNo = Ek(r, "PASAPORTNO"), AnneKizlikSoyadi = Ek(r, "ANNEKIZLIKSOYADI"),
            Askerlik = Ek(r, "ASKERLIK"), TecilNedeni = Ek(r, "TECILNEDENI"),
            VizeBaslangic = Tarih(r, "VIZEBASLANGIC"), VizeBitis = Tarih(r, "VIZEBITIS"),
            OdemeSekli = Ek(r, "ODEMESEKLI"), OdemeDoviz = Ek(r, "ODEMEDOVIZ"),
            MaasGunu = EkTam(r, "MAASGUNU"), BordroTipi = Ek(r, "BORDROTIPI"),
            KismiSureliGun = EkOnd(r, "KISMISURELIGUN"), BesOran = EkOnd(r, "BESORAN"), BesEkTutar = EkOnd(r, "BESEKTUTAR"),
            DevirGvMatrah = y.UcretGor ? EkOnd(r, "DEVIRGVMATRAH") : 0,
            DevirAsgariGvMatrah = y.UcretGor ? EkOnd(r, "DEVIRASGARIGVMATRAH") : 0,
            DevirOncekiUcret = y.UcretGor ? EkOnd(r, "DEVIRONCEKIUCRET") : 0,
            DevirTarihi = Tarih(r, "DEVIRTARIHI"),
            Gorevi = Ek(r, "GOREVI"), PersonelGrubu = Ek(r, "PERSONELGRUBU"), Birim = Ek(r, "BIRIM"),
            GrubaGiris = Tarih(r, "GRUBAGIRIS"), LojmanOda = Ek(r, "LOJMANODA"), Dolap = Ek(r, "DOLAP"),
            PdksKartNo = Ek(r, "PDKSKARTNO"), PdksId = Ek(r, "PDKSID"),
            BankaKodu = Ek(r, "BANKAKODU"), BankaSubeKodu = Ek(r, "BANKASUBEKODU"), HesapNo = Ek(r, "HESAPNO"),
            SgkNo = Ek(r, "SGKNO"), SigortaKolu = EkTam(r, "SIGORTAKOLU"), GorevKodu = Ek(r, "GOREVKODU"),
            SgkKanunKodu = Ek(r, "SGKKANUNKODU"), SgkMeslekKodu = Ek(r, "SGKMESLEKKODU"),
            IskurMeslekKodu = Ek(r, "ISKURMESLEKKODU"), IskurCikisKodu = Ek(r, "ISKURCIKISKODU"),
            TesvikUygula = EkBool(r, "TESVIKUYGULA"), TesvikBaslangic = Tarih(r, "TESVIKBASLANGIC"),
            TesvikBitis = Tarih(r, "TESVIKBITIS"),
            GvIndOran = EkOnd(r, "GVINDORAN"), DvIndOran = EkOnd(r, "DVINDORAN"),
            OncekiEksikGun = EkTam(r, "ONCEKIEKSIKGUN"), OncekiKidemGun = EkTam(r, "ONCEKIKIDEMGUN"),
            OncekiKidemOdemeTarihi = Tarih(r, "ONCEKIKIDEMODEMETARIHI"),
            YakinEngellilik = y.OzelBilgi ? EkTam(r, "YAKINENGELLILIK") : 0,
        };

        // Sonradan eklenen personel kolonları. Kolon yoksa (veritabanı henüz şema güncellemesini almadıysa)
        // okuma bozulmaz, değer boş gelir.
        private static bool Var(System.Data.DataRow r, string k) => r.Table.Columns.Contains(k);
        /// <summary>
        /// Text read that yields "" when the column does not exist in the result.
        /// </summary>
        private static string Ek(System.Data.DataRow r, string k) => Var(r, k) ? DrUzanti.Str(r, k, "") : "";
        /// <summary>
        /// Integer read that yields 0 when the column does not exist.
        /// </summary>
        private static int EkTam(System.Data.DataRow r, string k) => Var(r, k) ? DrUzanti.Tam(r, k, 0) : 0;
        /// <summary>
        /// Decimal read that yields 0 when the column does not exist.
        /// </summary>
        private static decimal EkOnd(System.Data.DataRow r, string k) => Var(r, k) ? DrUzanti.Ondalik(r, k, 0) : 0;
        /// <summary>
        /// The &amp;&amp; short-circuit skips DrUzanti.Bool when the column is missing and returns
        /// false.
        /// </summary>
        private static bool EkBool(System.Data.DataRow r, string k) => Var(r, k) && DrUzanti.Bool(r, k);

        /// <summary>
        /// Cached answer of EkKolonlarVar; null means it has not been checked yet.
        /// </summary>
        private static bool? _ekKolonVar;
        /// <summary>
        /// Connection string the cached answer belongs to; a different Oturum.Dize forces a new
        /// check.
        /// </summary>
        private static string? _ekKolonDize;

        /// <summary>
        /// Genişletilmiş kolonlar veritabanında var mı? Sonuç önbelleklenir, bağlantı (Oturum.Dize)
        /// değişince tazelenir.
        /// </summary>
        private static bool EkKolonlarVar()
        {
            // The cached answer is used only when it exists and was taken on the same connection
            // string.
            if (_ekKolonVar != null && _ekKolonDize == Oturum.Dize) return _ekKolonVar.Value;
            // Stays false when the probe throws, so a failing check is treated as old schema.
            bool var = false;
            // Probe errors are swallowed so saving a personnel record never fails just because of
            // this check.
            try
            {
                // COL_LENGTH gives the column's byte length, or NULL when the table or column does
                // not exist; this one column stands as the marker for the whole extended set.
                object d = SpHelper.Skaler("SELECT COL_LENGTH('dbo.IK_PERSONEL','ONCEKIKIDEMODEMETARIHI')");
                // Both null and DBNull are treated as the column being absent.
                var = !(d == null || d is System.DBNull);
            }
            catch { }
            // The result is cached even after an exception, so a failed probe keeps answering
            // false until the connection string changes.
            _ekKolonVar = var;
            // Stored with the result so a later change of database triggers a new probe.
            _ekKolonDize = Oturum.Dize;
            // True lets PersonelKaydet add the extended columns to its INSERT and UPDATE.
            return var;
        }

        /// <summary>
        /// Lists personnel for the given record state, optionally filtered by a search text matched
        /// as a substring against several columns.
        /// </summary>
        public static System.Collections.Generic.List<IkPersonel> Personeller(KayitDurum durum = KayitDurum.Aktif, string? arama = null)
        {
            // Permissions are read once and passed to PersonelOku for every row, so salary and
            // private fields are blanked per user.
            var y = IkYetki.Al();
            // Stays empty when there is no search text, leaving the WHERE clause without the
            // search condition.
            var ara = "";
            // A null search is treated as empty.
            var a = (arama ?? "").Trim();
            // The full-name expression lets a search such as "Ali Yılmaz" match across the
            // first-name and surname columns.
            if (a.Length > 0)
                ara = " AND (P.ADI LIKE @A OR P.SOYADI LIKE @A OR (ISNULL(P.ADI,'')+' '+ISNULL(P.SOYADI,'')) LIKE @A OR P.TCKN LIKE @A OR P.SICILNO LIKE @A OR P.CEPTEL LIKE @A)";
            // @A is always sent; when no search was given it is just "%%" and is not referred to
            // in the SQL. Example: arama " ali " becomes "%ali%".
            return SpHelper.SorguTablo(PersonelSelect + $" WHERE P.FIRMAID=@F AND {TanimServis.SilKosul(durum, "P")}{ara} ORDER BY P.ADI, P.SOYADI",
                    ("@F", (object)FirmaId), ("@A", (object)("%" + a + "%"))).Rows.Cast<System.Data.DataRow>()
                .Select(r => PersonelOku(r, y)).ToList();
        }

        /// <summary>Silinmemiş tüm personel (işten ayrılmış dahil).</summary>
        public static System.Collections.Generic.List<IkPersonel> TumPersonel()
        {
            // Same permission-based masking as Personeller.
            var y = IkYetki.Al();
            // SIL 0 and -1 are included, so people who left are listed; only soft-deleted rows
            // (SIL -2) are left out.
            return SpHelper.SorguTablo(PersonelSelect + " WHERE P.FIRMAID=@F AND ISNULL(P.SIL,0) IN (0,-1) ORDER BY P.ADI, P.SOYADI",
                    ("@F", (object)FirmaId)).Rows.Cast<System.Data.DataRow>()
                .Select(r => PersonelOku(r, y)).ToList();
        }

        /// <summary>
        /// Shared SELECT head for personnel queries: all personnel columns plus display names from
        /// workplace, depot, department, position, title and manager. The LEFT JOINs keep personnel
        /// that have none of these set, giving "" names.
        /// </summary>
        private const string PersonelSelect = @"
        SELECT P.*, ISNULL(I.ADI,'') ISYERIADI, ISNULL(D.DEPOADI,'') DEPOADI, ISNULL(DP.ADI,'') DEPARTMANADI,
               ISNULL(Z.ADI,'') POZISYONADI, ISNULL(Z.MESLEKKODU,'') MESLEKKODU, ISNULL(UN.ADI,'') UNVANADI,
               LTRIM(ISNULL(Y.ADI,'')+' '+ISNULL(Y.SOYADI,'')) YONETICIADI
        FROM IK_PERSONEL P WITH (NOLOCK)
        LEFT JOIN IK_ISYERI I WITH (NOLOCK) ON I.IK_ISYERIID=P.ISYERIID
        LEFT JOIN DEPO D WITH (NOLOCK) ON D.DEPOID=P.DEPOID
        LEFT JOIN IK_DEPARTMAN DP WITH (NOLOCK) ON DP.IK_DEPARTMANID=P.DEPARTMANID
        LEFT JOIN IK_POZISYON Z WITH (NOLOCK) ON Z.IK_POZISYONID=P.POZISYONID
        LEFT JOIN IK_UNVAN UN WITH (NOLOCK) ON UN.IK_UNVANID=P.UNVANID
        LEFT JOIN IK_PERSONEL Y WITH (NOLOCK) ON Y.IK_PERSONELID=P.YONETICIID";

        /// <summary>
        /// Reads one person by id within the current firm, or returns null when no row matches.
        /// </summary>
        public static IkPersonel? PersonelGetir(int id)
        {
            // There is no SIL condition here, so deleted and departed personnel are also returned.
            var t = SpHelper.SorguTablo(PersonelSelect + " WHERE P.FIRMAID=@F AND P.IK_PERSONELID=@ID",
                ("@F", (object)FirmaId), ("@ID", (object)id));
            // Permissions are applied as in the list methods, so salary fields read as 0 for users
            // without salary permission.
            return t.Rows.Count == 0 ? null : PersonelOku(t.Rows[0], IkYetki.Al());
        }

        /// <summary>Yönetici seçimi için hafif liste (aktif personel, kendisi hariç).</summary>
        public static System.Collections.Generic.List<(int Id, string Ad)> PersonelKisaListe(int haricId = 0) =>
            SpHelper.SorguTablo(@"SELECT IK_PERSONELID, LTRIM(ISNULL(ADI,'')+' '+ISNULL(SOYADI,'')) AD, ISNULL(SICILNO,'') SICILNO
              FROM IK_PERSONEL WITH (NOLOCK) WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 AND IK_PERSONELID<>@H ORDER BY ADI, SOYADI",
                    ("@F", (object)FirmaId), ("@H", (object)haricId)).Rows.Cast<System.Data.DataRow>()
                .Select(r => (DrUzanti.Tam(r, "IK_PERSONELID", 0),
                    DrUzanti.Str(r, "SICILNO", "").Length > 0 ? DrUzanti.Str(r, "AD", "") + "  (" + DrUzanti.Str(r, "SICILNO", "") + ")" : DrUzanti.Str(r, "AD", ""))).ToList();

        /// <summary>En büyük sicil (sayısal) + 1. Boşsa "1".</summary>
        public static string SonrakiSicilNo()
        {
            // TRY_CAST turns non-numeric sicil numbers into NULL, which MAX ignores. Rows of every
            // SIL state are included, so numbers of deleted personnel are not reused.
            var s = SpHelper.Skaler(@"SELECT MAX(TRY_CAST(SICILNO AS INT)) FROM IK_PERSONEL WITH (NOLOCK) WHERE FIRMAID=@F",
                ("@F", (object)FirmaId));
            // With no rows or no numeric sicil, MAX returns NULL and counting starts from 0.
            var en = s == null || s is System.DBNull ? 0 : System.Convert.ToInt32(s);
            // Example: sicil numbers "7", "12" and "A3" give a maximum of 12 and return "13"; with
            // none, "1".
            return (en + 1).ToString();
        }

        /// <summary>TCKN başka bir personelde (aktif ya da işten ayrılmış) kullanılıyor mu? Varsa adını döner.</summary>
        public static string? TcknCakisma(string tckn, int haricId)
        {
            // A blank TCKN never counts as a clash.
            if (string.IsNullOrWhiteSpace(tckn)) return null;
            // Checks active and departed personnel other than haricId; a departed match gets the "
            // (işten ayrılmış)" suffix on the returned name.
            var s = SpHelper.Skaler(@"SELECT TOP 1 LTRIM(ISNULL(ADI,'')+' '+ISNULL(SOYADI,'')) + CASE WHEN ISNULL(SIL,0)=-1 THEN ' (işten ayrılmış)' ELSE '' END
              FROM IK_PERSONEL WITH (NOLOCK)
              WHERE FIRMAID=@F AND TCKN=@T AND ISNULL(SIL,0) IN (0,-1) AND IK_PERSONELID<>@H",
                ("@F", (object)FirmaId), ("@T", (object)tckn.Trim()), ("@H", (object)haricId));
            // Returns the found name, or null when no row matched and Skaler gave nothing back.
            return s as string;
        }

        /// <summary>
        /// Kaydet (varsa güncelle): personel kaydı + ilk HAREKET satırı (işe giriş) +
        /// ücret hareketi + departman/pozisyon/unvan ve işyeri/depo değişimleri.
        /// </summary>
        public static int PersonelKaydet(IkPersonel x, System.DateTime? ucretGecerlilik)
        {
            // Permissions decide which columns are written and whether salary history rows are
            // added.
            var y = IkYetki.Al();

            // DBNull.Value ile sayı arasında ternary CS0173 verir; bu yardımcılar sıfırı NULL'a çevirir.
            object Ond(decimal p) => p == 0 ? System.DBNull.Value : p;
            // Example: MaasGunu 0 is stored as NULL and 15 as 15; Ond does the same for decimal
            // fields such as BesOran.
            object TamN(int i) => i == 0 ? System.DBNull.Value : i;

            // Both name parts must be non-blank after trimming and cutting to 50 characters.
            if (Kirp(x.Adi, 50).Length == 0 || Kirp(x.Soyadi, 50).Length == 0)
                throw new System.Exception("Adı ve soyadı boş olamaz.");
            // The hire date is required because the first history row and the default seniority
            // start come from it.
            if (x.IseGirisTarihi == null) throw new System.Exception("İşe giriş tarihi girin.");

            // sicil no doluysa benzersiz olmalı
            var sicil = Kirp(x.SicilNo, 20);
            // A blank sicil gets the next numeric one; a given sicil must not be used by another
            // active or departed person. The count excludes this person's own id.
            if (sicil.Length == 0) sicil = SonrakiSicilNo();
            else if (System.Convert.ToInt32(SpHelper.Skaler(@"SELECT COUNT(*) FROM IK_PERSONEL WITH (NOLOCK) WHERE FIRMAID=@F AND SICILNO=@S AND ISNULL(SIL,0) IN (0,-1) AND IK_PERSONELID<>@H",
                    ("@F", (object)FirmaId), ("@S", (object)sicil), ("@H", (object)x.Id)) ?? 0) > 0)
                throw new System.Exception(sicil + " sicil numarası başka bir personelde kullanılıyor.");

            // All whitespace is removed and letters are upper-cased. Example: "tr12 0006 1"
            // becomes "TR1200061" before being cut to 34 characters.
            var iban = new string((x.Iban ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();

            // Each entry pairs a column name with its value and a permission class. KIDEMBASLANGIC
            // falls back to the hire date when no seniority start is given.
            var alanlar = new System.Collections.Generic.List<(string Kol, object Deger, int Tip)>
            {   // Tip: 0 = normal · 1 = sadece özel-bilgi yetkisi · 2 = sadece ücret yetkisi (yoksa kolon dokunulmaz)
                ("SICILNO", sicil, 0), ("TCKN", NulStr(x.Tckn, 11), 0),
                ("ADI", Kirp(x.Adi, 50), 0), ("SOYADI", Kirp(x.Soyadi, 50), 0),
                ("CINSIYET", NulStr(x.Cinsiyet, 1), 0), ("DOGUMTARIHI", Nul(x.DogumTarihi), 0),
                ("DOGUMYERI", NulStr(x.DogumYeri, 50), 0),
                ("UYRUK", NulStr(x.Uyruk, 30), 0), ("BABAADI", NulStr(x.BabaAdi, 50), 0), ("ANAADI", NulStr(x.AnaAdi, 50), 0),
                ("MEDENIHAL", NulStr(x.MedeniHal, 15), 0),
                ("CEPTEL", NulStr(x.CepTel, 30), 0), ("EVTEL", NulStr(x.EvTel, 30), 0), ("EMAIL", NulStr(x.Email, 100), 0),
                ("IL", NulStr(x.Il, 30), 0), ("ILCE", NulStr(x.Ilce, 30), 0), ("ADRES", NulStr(x.Adres, 300), 0),
                ("EGITIMDURUMU", NulStr(x.EgitimDurumu, 50), 0), ("OKUL", NulStr(x.Okul, 100), 0), ("BOLUM", NulStr(x.Bolum, 100), 0),
                ("ISYERIID", Nul(x.IsyeriId), 0), ("DEPOID", Nul(x.DepoId), 0), ("DEPARTMANID", Nul(x.DepartmanId),
                    0), ("POZISYONID", Nul(x.PozisyonId), 0), ("UNVANID", Nul(x.UnvanId), 0), ("YONETICIID", Nul(x.YoneticiId), 0),
                ("ISEGIRISTARIHI", Nul(x.IseGirisTarihi), 0), ("KIDEMBASLANGIC", Nul(x.KidemBaslangic ?? x.IseGirisTarihi), 0),
                ("SIGORTATURU", x.SigortaTuru, 0), ("CALISMASEKLI", x.CalismaSekli, 0), ("SOZLESMETURU", x.SozlesmeTuru, 0),
                ("SOZLESMEBITIS", Nul(x.SozlesmeBitis), 0), ("DENEMEBITIS", Nul(x.DenemeBitis), 0), ("BESKATILIM", x.BesKatilim, 0),
                ("BANKA", NulStr(x.Banka, 50), 0), ("IBAN", NulStr(iban, 34), 0), ("ACIKLAMA", NulStr(x.Aciklama, 500), 0),
                ("KANGRUBU", NulStr(x.KanGrubu, 6), 1), ("ENGELLILIK", x.Engellilik, 1), ("SAGLIKNOTU", NulStr(x.SaglikNotu, 500), 1),
                ("UCRETTIPI", x.UcretTipi, 2), ("UCRET", x.Ucret, 2), ("UCRETBRUTNET", x.UcretBrutNet, 2),
            };
            // The extended columns are added only when the schema probe finds them, so saving
            // still works on databases without them.
            if (EkKolonlarVar())
                alanlar.AddRange(new (string, object, int)[]
                {   // ---- genişletilmiş alanlar (Tip=3 herkes; devir matrahları ücret, yakın engelliliği özel-bilgi yetkisine bağlı) ----
                    ("ASKIDA", x.Askida, 3), ("ILKSOYADI", NulStr(x.IlkSoyadi, 50), 3),
                    ("KIMLIKTURU", NulStr(x.KimlikTuru, 40), 3), ("SERINO", NulStr(x.SeriNo, 20), 3), ("CUZDANNO", NulStr(x.CuzdanNo, 20), 3),
                    ("NUFUSIL", NulStr(x.NufusIl, 30), 3), ("NUFUSILCE", NulStr(x.NufusIlce, 30), 3), ("NUFUSMAHALLE", NulStr(x.NufusMahalle, 60), 3),
                    ("NUFUSKAYITNO", NulStr(x.NufusKayitNo, 30), 3),
                    ("EVLILIKTARIHI", Nul(x.EvlilikTarihi), 3), ("EMEKLILIKTARIHI", Nul(x.EmeklilikTarihi), 3),
                    ("ADRES2", NulStr(x.Adres2, 300), 3), ("BARINMAADRES", NulStr(x.BarinmaAdres, 300), 3), ("POSTAKODU", NulStr(x.PostaKodu, 10), 3),
                    ("TEL2", NulStr(x.Tel2, 30), 3), ("EMAIL2", NulStr(x.Email2, 100), 3), ("KEPADRES", NulStr(x.KepAdres, 100), 3),
                    ("MEZUNIYETTARIHI", Nul(x.MezuniyetTarihi), 3), ("YABANCIDIL", NulStr(x.YabanciDil, 100), 3),
                    ("ARGEPROJEKODU", NulStr(x.ArgeProjeKodu, 30), 3), ("EHLIYET", NulStr(x.Ehliyet, 60), 3),
                    ("PASAPORTNO", NulStr(x.PasaportNo, 30), 3), ("ANNEKIZLIKSOYADI", NulStr(x.AnneKizlikSoyadi, 50), 3),
                    ("ASKERLIK", NulStr(x.Askerlik, 30), 3), ("TECILNEDENI", NulStr(x.TecilNedeni, 100), 3),
                    ("VIZEBASLANGIC", Nul(x.VizeBaslangic), 3), ("VIZEBITIS", Nul(x.VizeBitis), 3),
                    ("ODEMESEKLI", NulStr(x.OdemeSekli, 30), 3), ("ODEMEDOVIZ", NulStr(x.OdemeDoviz, 5), 3),
                    ("MAASGUNU", TamN(x.MaasGunu), 3), ("BORDROTIPI", NulStr(x.BordroTipi, 40), 3),
                    ("KISMISURELIGUN", Ond(x.KismiSureliGun), 3), ("BESORAN", Ond(x.BesOran), 3), ("BESEKTUTAR", Ond(x.BesEkTutar), 3),
                    ("GOREVI", NulStr(x.Gorevi, 100), 3), ("PERSONELGRUBU", NulStr(x.PersonelGrubu, 50), 3), ("BIRIM", NulStr(x.Birim, 50), 3),
                    ("GRUBAGIRIS", Nul(x.GrubaGiris), 3), ("LOJMANODA", NulStr(x.LojmanOda, 30), 3), ("DOLAP", NulStr(x.Dolap, 30), 3),
                    ("PDKSKARTNO", NulStr(x.PdksKartNo, 30), 3), ("PDKSID", NulStr(x.PdksId, 30), 3),
                    ("BANKAKODU", NulStr(x.BankaKodu, 10), 3), ("BANKASUBEKODU", NulStr(x.BankaSubeKodu, 10), 3), ("HESAPNO", NulStr(x.HesapNo, 30), 3),
                    ("SGKNO", NulStr(x.SgkNo, 20), 3), ("SIGORTAKOLU", x.SigortaKolu, 3), ("GOREVKODU", NulStr(x.GorevKodu, 30), 3),
                    ("SGKKANUNKODU", NulStr(x.SgkKanunKodu, 10), 3), ("SGKMESLEKKODU", NulStr(x.SgkMeslekKodu, 12), 3),
                    ("ISKURMESLEKKODU", NulStr(x.IskurMeslekKodu, 12), 3), ("ISKURCIKISKODU", NulStr(x.IskurCikisKodu, 10), 3),
                    ("TESVIKUYGULA", x.TesvikUygula, 3), ("TESVIKBASLANGIC", Nul(x.TesvikBaslangic), 3), ("TESVIKBITIS", Nul(x.TesvikBitis), 3),
                    ("GVINDORAN", Ond(x.GvIndOran), 3), ("DVINDORAN", Ond(x.DvIndOran), 3),
                    ("ONCEKIEKSIKGUN", TamN(x.OncekiEksikGun), 3), ("ONCEKIKIDEMGUN", TamN(x.OncekiKidemGun), 3),
                    ("ONCEKIKIDEMODEMETARIHI", Nul(x.OncekiKidemOdemeTarihi), 3),
                    ("DEVIRTARIHI", Nul(x.DevirTarihi), 3), ("DEVIRGVMATRAH", Ond(x.DevirGvMatrah), 2), ("DEVIRASGARIGVMATRAH", Ond(x.DevirAsgariGvMatrah), 2),
                    ("DEVIRONCEKIUCRET", Ond(x.DevirOncekiUcret), 2), ("YAKINENGELLILIK", x.YakinEngellilik, 1),
                });

            // Class 1 needs OzelBilgi, class 2 needs UcretGor, classes 0 and 3 always pass.
            // Columns that are filtered out are not in the SQL at all, so an UPDATE by a user
            // without permission leaves those stored values as they were.
            var fAlan = alanlar.Where(k => k.Tip switch { 1 => y.OzelBilgi, 2 => y.UcretGor, _ => true }).ToList();

            // Fixed parameters first; the column values are added below as @P0, @P1 and so on.
            var p = new System.Collections.Generic.List<(string, object)> {
                ("@F", (object)FirmaId), ("@U", (object)UserId), ("@ID", (object)x.Id),
            };
            // Parameter names follow the index in fAlan, and the column lists below use the same
            // index, so column i always gets @Pi. Example: 40 allowed columns use @P0 to @P39.
            for (int i = 0; i < fAlan.Count; i++)
                p.Add(($"@P{i}", fAlan[i].Deger ?? (object)System.DBNull.Value));

            // A non-positive Id inserts a new person; otherwise the existing record is updated.
            if (x.Id <= 0)
            {
                // The column list and value list are built from the same fAlan sequence, so their
                // order matches.
                var y1 = System.Convert.ToInt32(SpHelper.Skaler($@"INSERT INTO IK_PERSONEL (FIRMAID, {string.Join(", ", fAlan.Select(k => k.Kol))}, SIL, ADD_DATE, ADD_USERID)
                   VALUES (@F, {string.Join(", ", fAlan.Select((_, i) => $"@P{i}"))}, 0, GETDATE(), @U);
                   SELECT CAST(SCOPE_IDENTITY() AS INT)", p.ToArray()));

                // ilk hareket satırı — İşe giriş
                HareketYaz(y1, x.IseGirisTarihi.Value, 1, "", x.IsyeriAdi.Length > 0 ? x.IsyeriAdi : x.DepoAdi, "İşe giriş");
                // The first salary history row is written only when the user may see salaries and
                // a salary was given; the validity date defaults to the hire date.
                if (y.UcretGor && x.Ucret > 0)
                    UcretHareketYaz(y1, ucretGecerlilik ?? x.IseGirisTarihi.Value, null, x);

                // Log text holds the sicil actually stored, which may have just been generated.
                LogServis.Ekle("IK_PERSONEL", y1, "Personel Eklendi \\ " + sicil + " \\ " + x.AdSoyad);
                // Returns the new personnel id.
                return y1;
            }

            // The old record is read before the UPDATE because the history rows below compare old
            // and new values. A missing row, for example one from another firm, stops the save
            // before anything is written.
            var eski = PersonelGetir(x.Id) ?? throw new System.Exception("Personel kaydı bulunamadı (silinmiş olabilir).");
            // Tracker obtained before the UPDATE for the edit log.
            var izle = LogServis.Izle("IK_PERSONEL", "IK_PERSONELID", x.Id);
            // Only the permitted columns are set, each to its numbered parameter.
            SpHelper.SorguCalistir(@"UPDATE IK_PERSONEL SET " + string.Join(", ", fAlan.Select((k, i) => $"{k.Kol}=@P{i}")) + @", EDIT_DATE=GETDATE(), EDIT_USERID=@U
               WHERE IK_PERSONELID=@ID AND FIRMAID=@F", p.ToArray());
            // Edit log written after the UPDATE has run.
            izle.DuzeltLogla();

            // Hareket satırları
            var bugun = System.DateTime.Today;
            // A salary row is added only for users with salary permission, when amount, type or
            // gross/net changed and the new amount is positive. The date defaults to today.
            if (y.UcretGor && (eski.Ucret != x.Ucret || eski.UcretTipi != x.UcretTipi || eski.UcretBrutNet != x.UcretBrutNet)
                && x.Ucret > 0)
                UcretHareketYaz(x.Id, ucretGecerlilik ?? bugun, eski, x);
            // One type 4 row records a change of department, position or title, using the display
            // names on the old record and the passed object. Example: "Muhasebe / Uzman" to
            // "Finans / Uzman".
            if (eski.DepartmanId != x.DepartmanId || eski.PozisyonId != x.PozisyonId || eski.UnvanId != x.UnvanId)
                HareketYaz(x.Id, bugun, 4, Birlestir(Birlestir(eski.DepartmanAdi, eski.PozisyonAdi), eski.UnvanAdi),
                    Birlestir(Birlestir(x.DepartmanAdi, x.PozisyonAdi), x.UnvanAdi), "");
            // One type 5 row records a change of workplace or depot.
            if (eski.IsyeriId != x.IsyeriId || eski.DepoId != x.DepoId)
                HareketYaz(x.Id, bugun, 5, Birlestir(eski.IsyeriAdi, eski.DepoAdi), Birlestir(x.IsyeriAdi, x.DepoAdi), "");
            // Returns the Id passed in.
            return x.Id;
        }

        /// <summary>
        /// Joins the non-empty parts with " / ". Example: ("Merkez", "") gives "Merkez"; ("Merkez",
        /// "Ana Depo") gives "Merkez / Ana Depo".
        /// </summary>
        private static string Birlestir(string a, string b) =>
            string.Join(" / ", new[] { a, b }.Where(s => s.Length > 0));

        /// <summary>
        /// Turkish culture used for salary text, giving a dot as thousands separator and a comma
        /// for decimals.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

        /// <summary>
        /// Example: 12500.5 becomes "12.500,50" followed, in parentheses, by the names IkSabit
        /// gives for the salary type and gross/net.
        /// </summary>
        private static string UcretMetni(decimal ucret, int tip, int brutNet) =>
            $"{ucret.ToString("N2", Tr)} ({IkSabit.Ad(IkSabit.UcretTipleri, tip)} {IkSabit.Ad(IkSabit.BrutNet, brutNet)})";

        /// <summary>
        /// Writes a type 3 history row holding both the display text and the raw salary figures;
        /// eski null marks the first salary.
        /// </summary>
        private static void UcretHareketYaz(int personelId, System.DateTime tarih, IkPersonel? eski, IkPersonel yeni)
        {
            // ESKIDEGER is NULL when there is no previous salary or it was zero or less; UCRET,
            // UCRETTIPI and UCRETBRUTNET keep the new values as numbers.
            SpHelper.SorguCalistir(@"INSERT INTO IK_PERSONEL_HAREKET (FIRMAID, PERSONELID, TARIH, TIP, ESKIDEGER, YENIDEGER, UCRET, UCRETTIPI, UCRETBRUTNET, ACIKLAMA,
                                              SIL, ADD_DATE, ADD_USERID)
              VALUES (@F, @P, @T, 3, @ESKI, @YENI, @UCRET, @UT, @UBN, @ACK, 0, GETDATE(), @U)",
                ("@F", (object)FirmaId), ("@P", (object)personelId), ("@T", (object)tarih.Date),
                ("@ESKI", eski == null || eski.Ucret <= 0 ? System.DBNull.Value : (object)UcretMetni(eski.Ucret, eski.UcretTipi, eski.UcretBrutNet)),
                ("@YENI", (object)UcretMetni(yeni.Ucret, yeni.UcretTipi, yeni.UcretBrutNet)),
                ("@UCRET", (object)yeni.Ucret), ("@UT", (object)yeni.UcretTipi), ("@UBN", (object)yeni.UcretBrutNet),
                ("@ACK", (object)(eski == null ? "İlk ücret" : "Ücret değişikliği")), ("@U", (object)UserId));
        }

        /// <summary>
        /// Writes one generic history row; the TIP values used in this class are 1 hire, 2 exit, 4
        /// organisation change, 5 workplace change and 9 note.
        /// </summary>
        private static void HareketYaz(int personelId, System.DateTime tarih, int tip, string eski, string yeni, string aciklama)
        {
            // Only the date part is stored; blank old and new values and blank notes become NULL
            // through NulStr.
            SpHelper.SorguCalistir(@"INSERT INTO IK_PERSONEL_HAREKET (FIRMAID, PERSONELID, TARIH, TIP, ESKIDEGER, YENIDEGER, ACIKLAMA, SIL, ADD_DATE, ADD_USERID)
              VALUES (@F, @P, @T, @TIP, @ESKI, @YENI, @ACK, 0, GETDATE(), @U)",
                ("@F", (object)FirmaId), ("@P", (object)personelId), ("@T", (object)tarih.Date), ("@TIP", (object)tip),
                ("@ESKI", NulStr(eski, 200)), ("@YENI", NulStr(yeni, 200)), ("@ACK", NulStr(aciklama, 500)), ("@U", (object)UserId));
        }

        /// <summary>Kartlardan silme — silinen personel bir daha asla listelenmez.</summary>
        public static void PersonelSil(IkPersonel x)
        {
            // Soft delete through SilYaz; the sicil and full name go into the log text.
            SilYaz("IK_PERSONEL", "IK_PERSONELID", x.Id, "Personel Silindi \\ " + x.SicilNo + " \\ " + x.AdSoyad);
        }

        /// <summary>
        /// Restores a soft-deleted person into the state that matches their exit date.
        /// </summary>
        public static void PersonelGeriAl(int id)
        {
            // Çıkış tarihi varsa geri alınan kayıt işten ayrılmış (SIL=-1) olarak döner; yoksa normal listeye (SIL=0).
            SpHelper.SorguCalistir("UPDATE IK_PERSONEL SET SIL = CASE WHEN CIKISTARIHI IS NULL THEN 0 ELSE -1 END WHERE IK_PERSONELID=@ID AND FIRMAID=@F",
                ("@ID", (object)id), ("@F", (object)FirmaId));
            // Logged as an addition with a fixed text, not through LogServis.Sil or Izle.
            LogServis.Ekle("IK_PERSONEL", id, "Kayıt geri alındı");
        }

        // ============================================================
        //  İŞTEN ÇIKIŞ / YENİDEN GİRİŞ
        // ============================================================

        public static int TeslimdekiZimmetSayisi(int personelId) =>
            System.Convert.ToInt32(SpHelper.Skaler(@"SELECT COUNT(*) FROM IK_ZIMMET WITH (NOLOCK) WHERE FIRMAID=@F AND PERSONELID=@P AND ISNULL(SIL,0)=0 AND IADETARIHI IS NULL",
                ("@F", (object)FirmaId), ("@P", (object)personelId)) ?? 0);

        /// <summary>
        /// Marks a person as having left: records exit date, code and reason, sets SIL -1, and adds
        /// a type 2 history row.
        /// </summary>
        public static void IstenCikis(IkPersonel x, System.DateTime tarih, string kod, string neden)
        {
            // The exit date may equal the hire date but not come before it; with no hire date this
            // check is skipped.
            if (x.IseGirisTarihi != null && tarih.Date < x.IseGirisTarihi.Value.Date)
                throw new System.Exception("Çıkış tarihi işe giriş tarihinden önce olamaz.");
            // The SGK exit code is required.
            if (string.IsNullOrWhiteSpace(kod)) throw new System.Exception("SGK işten ayrılış kodunu seçin.");
            // SIL=-1 takes the person out of the SIL 0 lists while keeping them in TumPersonel and
            // the TCKN and sicil checks. The code is cut to 5 characters.
            SpHelper.SorguCalistir(@"UPDATE IK_PERSONEL SET CIKISTARIHI=@T, CIKISKODU=@K, CIKISNEDENI=@N, SIL=-1, EDIT_DATE=GETDATE(), EDIT_USERID=@U
              WHERE IK_PERSONELID=@ID AND FIRMAID=@F",
                ("@T", (object)tarih.Date), ("@K", (object)Kirp(kod, 5)), ("@N", NulStr(neden, 250)),
                ("@U", (object)UserId), ("@ID", (object)x.Id), ("@F", (object)FirmaId));
            // The history row shows the code's name from IkSabit and the free-text reason.
            HareketYaz(x.Id, tarih, 2, "", IkSabit.CikisKoduAdi(kod), neden);
            // Logged as an edit with the date in dd.MM.yyyy form and the raw code.
            LogServis.Yaz("IK_PERSONEL", "DUZELT", $"İşten Çıkış \\ {x.AdSoyad} \\ {tarih:dd.MM.yyyy} \\ Kod {kod}", x.Id);
        }

        /// <summary>
        /// Re-hires a departed person: sets a new hire date, clears the exit fields and SIL, and
        /// can restart seniority from the new date.
        /// </summary>
        public static void YenidenIseGiris(IkPersonel x, System.DateTime tarih, bool kidemSifirla)
        {
            // The new hire date must be strictly after the last exit; an exit and re-entry on the
            // same day is rejected.
            if (x.CikisTarihi != null && tarih.Date <= x.CikisTarihi.Value.Date)
                throw new System.Exception("Yeni giriş tarihi son çıkış tarihinden sonra olmalı.");
            // KIDEMBASLANGIC is set to the new date only when kidemSifirla is true; otherwise the
            // earlier seniority start stays.
            SpHelper.SorguCalistir(@"UPDATE IK_PERSONEL SET ISEGIRISTARIHI=@T, CIKISTARIHI=NULL, CIKISKODU=NULL, CIKISNEDENI=NULL, SIL=0
                      " + (kidemSifirla ? ", KIDEMBASLANGIC=@T" : "") + @", EDIT_DATE=GETDATE(), EDIT_USERID=@U
               WHERE IK_PERSONELID=@ID AND FIRMAID=@F",
                ("@T", (object)tarih.Date), ("@U", (object)UserId), ("@ID", (object)x.Id), ("@F", (object)FirmaId));
            // Type 1 history row whose old value is the previous exit date as dd.MM.yyyy, or empty
            // when there was none.
            HareketYaz(x.Id, tarih, 1, x.CikisTarihi?.ToString("dd.MM.yyyy") ?? "", "",
                kidemSifirla ? "Yeniden işe giriş (kıdem sıfırlandı)" : "Yeniden işe giriş");
            // Logged as an edit with the re-hire date.
            LogServis.Yaz("IK_PERSONEL", "DUZELT", $"Yeniden İşe Giriş \\ {x.AdSoyad} \\ {tarih:dd.MM.yyyy}", x.Id);
        }

        // ============================================================
        //  KARİYER TARİHÇESİ (hareketler)
        // ============================================================

        public static System.Collections.Generic.List<IkHareket> Hareketler(int personelId, int[] tipler = null,
            System.DateTime? t1 = null, System.DateTime? t2 = null)
        {
            // Permissions decide whether salary rows are masked below.
            var y = IkYetki.Al();
            // Filters are added only for the given arguments: personelId 0 means every person, and
            // a null or empty tipler means every type. Type numbers are put into the SQL text as
            // invariant integers, for example [1,3] becomes " AND H.TIP IN (1,3)".
            var kosul = (personelId > 0 ? " AND H.PERSONELID=@P" : "")
                        + (tipler != null && tipler.Length > 0 ? " AND H.TIP IN (" + string.Join(",", tipler.Select(i => i.ToString(System.Globalization.CultureInfo.InvariantCulture))) + ")" : "")
                        + (t1 != null ? " AND H.TARIH>=@T1" : "") + (t2 != null ? " AND H.TARIH<=@T2" : "");
            // Newest first, and on the same date the higher history id first; the user name comes
            // from NOVAUSER through ADD_USERID.
            return SpHelper.SorguTablo(@"SELECT H.*, ISNULL(U.ADSOYAD,'') KULLANICI
               FROM IK_PERSONEL_HAREKET H WITH (NOLOCK)
               LEFT JOIN NOVAUSER U WITH (NOLOCK) ON U.NOVAUSERID=H.ADD_USERID
               WHERE H.FIRMAID=@F AND ISNULL(H.SIL,0)=0" + kosul + @"
               ORDER BY H.TARIH DESC, H.IK_PERSONEL_HAREKETID DESC",
                    ("@F", (object)FirmaId), ("@P", (object)personelId),
                    ("@T1", Nul(t1)), ("@T2", Nul(t2))).Rows.Cast<System.Data.DataRow>()
                .Select(r => {
                    // The type is read first because the masking below depends on it.
                    var tip = DrUzanti.Tam(r, "TIP", 0);
                    // Only salary rows (type 3) are hidden, and only from users without salary
                    // permission.
                    bool ucretGizle = tip == 3 && !y.UcretGor;
                    // For masked rows the old and new values show "•••" and Ucret is null; a
                    // stored NULL salary also gives null. A NULL date becomes DateTime.MinValue.
                    return new IkHareket {
                        Id = DrUzanti.Tam(r, "IK_PERSONEL_HAREKETID", 0), PersonelId = DrUzanti.Tam(r, "PERSONELID", 0),
                        Tarih = Tarih(r, "TARIH") ?? System.DateTime.MinValue, Tip = tip,
                        EskiDeger = ucretGizle ? "•••" : DrUzanti.Str(r, "ESKIDEGER", ""),
                        YeniDeger = ucretGizle ? "•••" : DrUzanti.Str(r, "YENIDEGER", ""),
                        Ucret = ucretGizle || r["UCRET"] is System.DBNull ? null : DrUzanti.Ondalik(r, "UCRET", 0),
                        UcretTipi = DrUzanti.Tam(r, "UCRETTIPI", 0), UcretBrutNet = DrUzanti.Tam(r, "UCRETBRUTNET", 0),
                        Aciklama = DrUzanti.Str(r, "ACIKLAMA", ""), Kullanici = DrUzanti.Str(r, "KULLANICI", ""),
                    };
                }).ToList();
        }

        /// <summary>Tarihçeye serbest not satırı ekler.</summary>
        public static void NotEkle(int personelId, System.DateTime tarih, string aciklama)
        {
            // An empty or blank note is refused.
            if (string.IsNullOrWhiteSpace(aciklama)) throw new System.Exception("Not boş olamaz.");
            // Notes are type 9 rows with empty old and new values, so only the description is
            // stored.
            HareketYaz(personelId, tarih, 9, "", "", aciklama);
        }

        /// <summary>Ücret hareketini yalnızca ücret görme yetkisi olan silebilir.</summary>
        public static void HareketSil(IkHareket h)
        {
            // Non-salary rows can be deleted by anyone who reaches this method; salary rows need
            // salary permission.
            if (h.Tip == 3 && !IkYetki.Al().UcretGor)
                throw new System.Exception("Ücret hareketini silme yetkiniz yok.");
            // Soft delete through SilYaz, logging the type name and date.
            SilYaz("IK_PERSONEL_HAREKET", "IK_PERSONEL_HAREKETID", h.Id, $"Personel Tarihçe Satırı Silindi \\ {h.TipAdi} \\ {h.Tarih:dd.MM.yyyy}");
        }

        // ============================================================
        //  AİLE YAKINLARI
        // ============================================================

        public static System.Collections.Generic.List<IkYakin> Yakinlar(int personelId) =>
            SpHelper.SorguTablo(@"SELECT * FROM IK_PERSONEL_YAKIN WITH (NOLOCK) WHERE FIRMAID=@F AND PERSONELID=@P AND ISNULL(SIL,0)=0
              ORDER BY ISNULL(ACILDURUM,0) DESC, ADSOYAD",
                    ("@F", (object)FirmaId), ("@P", (object)personelId)).Rows.Cast<System.Data.DataRow>()
                .Select(r => new IkYakin {
                    Id = DrUzanti.Tam(r, "IK_PERSONEL_YAKINID", 0), PersonelId = DrUzanti.Tam(r, "PERSONELID", 0),
                    Yakinlik = DrUzanti.Str(r, "YAKINLIK", ""), AdSoyad = DrUzanti.Str(r, "ADSOYAD", ""),
                    Tckn = DrUzanti.Str(r, "TCKN", ""), DogumTarihi = Tarih(r, "DOGUMTARIHI"),
                    Tel = DrUzanti.Str(r, "TEL", ""), AcilDurum = DrUzanti.Bool(r, "ACILDURUM"),
                    Calisiyor = DrUzanti.Bool(r, "CALISIYOR"), Engelli = DrUzanti.Bool(r, "ENGELLI"),
                    Aciklama = DrUzanti.Str(r, "ACIKLAMA", "")
                }).ToList();

        /// <summary>
        /// Saves a relative of a person, splitting insert and update by Id as the other cards do.
        /// </summary>
        public static int YakinKaydet(IkYakin x)
        {
            // Full name cut to 100 characters.
            var ad = Kirp(x.AdSoyad, 100);
            // Full name is the only required field.
            if (ad.Length == 0) throw new System.Exception("Ad soyad boş olamaz.");
            // The flags are stored as given; TCKN is cut to 11 characters and a DogumTarihi in
            // 1900 or earlier is stored as NULL.
            var p = new[] {
                ("@P", (object)x.PersonelId), ("@YK", NulStr(x.Yakinlik, 30)), ("@AD", (object)ad),
                ("@TC", NulStr(x.Tckn, 11)), ("@DT", Nul(x.DogumTarihi)), ("@TEL", NulStr(x.Tel, 30)),
                ("@ACIL", (object)x.AcilDurum), ("@CAL", (object)x.Calisiyor), ("@ENG", (object)x.Engelli),
                ("@ACK", NulStr(x.Aciklama, 250)), ("@F", (object)FirmaId), ("@U", (object)UserId), ("@ID", (object)x.Id),
            };
            // A non-positive Id inserts a new relative.
            if (x.Id <= 0)
            {
                // INSERT and identity lookup run as one batch.
                var y = System.Convert.ToInt32(SpHelper.Skaler(@"INSERT INTO IK_PERSONEL_YAKIN (FIRMAID, PERSONELID, YAKINLIK, ADSOYAD, TCKN, DOGUMTARIHI, TEL, ACILDURUM, CALISIYOR, ENGELLI,
                                                ACIKLAMA, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @P, @YK, @AD, @TC, @DT, @TEL, @ACIL, @CAL, @ENG, @ACK, 0, GETDATE(), @U); SELECT CAST(SCOPE_IDENTITY() AS INT)", p));
                // Logged with the relative's name.
                LogServis.Ekle("IK_PERSONEL_YAKIN", y, "Personel Yakını Eklendi \\ " + ad);
                // Returns the new relative id.
                return y;
            }
            // Tracker obtained before the UPDATE.
            var izle = LogServis.Izle("IK_PERSONEL_YAKIN", "IK_PERSONEL_YAKINID", x.Id);
            // PERSONELID is not changed on update, so a relative stays with the person it was
            // created for.
            SpHelper.SorguCalistir(@"UPDATE IK_PERSONEL_YAKIN SET YAKINLIK=@YK, ADSOYAD=@AD, TCKN=@TC, DOGUMTARIHI=@DT, TEL=@TEL, ACILDURUM=@ACIL, CALISIYOR=@CAL,
                     ENGELLI=@ENG, ACIKLAMA=@ACK, EDIT_DATE=GETDATE(), EDIT_USERID=@U
              WHERE IK_PERSONEL_YAKINID=@ID AND FIRMAID=@F", p);
            // Edit log written after the UPDATE.
            izle.DuzeltLogla();
            // Returns the Id passed in.
            return x.Id;
        }

        public static void YakinSil(IkYakin x)
        {
            // Soft delete through SilYaz with the relative's name in the log.
            SilYaz("IK_PERSONEL_YAKIN", "IK_PERSONEL_YAKINID", x.Id, "Personel Yakını Silindi \\ " + x.AdSoyad);
        }

        // ============================================================
        //  KİŞİSEL BELGELER
        // ============================================================

        public const string BelgeTablo = "IK_PERSONEL_BELGE";

        /// <summary>
        /// Lists non-deleted documents, for one person or, with personelId 0, for all; private
        /// documents are left out for users without private-data permission.
        /// </summary>
        public static System.Collections.Generic.List<IkBelge> Belgeler(int personelId)
        {
            // Permissions decide whether OZEL documents are shown.
            var y = IkYetki.Al();
            // The private-document filter is added to the SQL, so hidden rows never leave the
            // database.
            var kosul = (personelId > 0 ? " AND B.PERSONELID=@P" : "") + (y.OzelBilgi ? "" : " AND ISNULL(B.OZEL,0)=0");
            // DOSYA counts attached files in BELGELER linked by this table's name and the document
            // id. The inner JOIN drops documents whose personnel row does not exist, but keeps
            // those of departed or deleted personnel.
            return SpHelper.SorguTablo($@"SELECT B.*, LTRIM(ISNULL(P.ADI,'')+' '+ISNULL(P.SOYADI,'')) PERSONELADI, ISNULL(P.SICILNO,'') SICILNO,
                      ISNULL(D.DEPOADI,'') DEPOADI,
                      (SELECT COUNT(*) FROM BELGELER G WITH (NOLOCK)
                        WHERE G.FIRMAID=B.FIRMAID AND G.TABLO='{BelgeTablo}' AND G.TABLOID=B.IK_PERSONEL_BELGEID AND ISNULL(G.SIL,0)=0) DOSYA
               FROM IK_PERSONEL_BELGE B WITH (NOLOCK)
               JOIN IK_PERSONEL P WITH (NOLOCK) ON P.IK_PERSONELID=B.PERSONELID
               LEFT JOIN DEPO D WITH (NOLOCK) ON D.DEPOID=P.DEPOID
               WHERE B.FIRMAID=@F AND ISNULL(B.SIL,0)=0{kosul}
               ORDER BY B.GECERLILIKTARIHI, B.BELGETURU",
                    ("@F", (object)FirmaId), ("@P", (object)personelId)).Rows.Cast<System.Data.DataRow>()
                .Select(r => new IkBelge {
                    Id = DrUzanti.Tam(r, "IK_PERSONEL_BELGEID", 0), PersonelId = DrUzanti.Tam(r, "PERSONELID", 0),
                    BelgeTuru = DrUzanti.Str(r, "BELGETURU", ""), BelgeNo = DrUzanti.Str(r, "BELGENO", ""),
                    VerilisTarihi = Tarih(r, "VERILISTARIHI"), GecerlilikTarihi = Tarih(r, "GECERLILIKTARIHI"),
                    Ozel = DrUzanti.Bool(r, "OZEL"), Aciklama = DrUzanti.Str(r, "ACIKLAMA", ""),
                    PersonelAdi = DrUzanti.Str(r, "PERSONELADI", ""), SicilNo = DrUzanti.Str(r, "SICILNO", ""),
                    DepoAdi = DrUzanti.Str(r, "DEPOADI", ""), DosyaSayisi = DrUzanti.Tam(r, "DOSYA", 0),
                }).ToList();
        }

        /// <summary>Aktif personelin tüm belgeleri.</summary>
        public static System.Collections.Generic.List<IkBelge> AktifPersonelBelgeleri()
        {
            // Sadece aktif (işten ayrılmamış) personel
            var hepsi = Personeller(KayitDurum.Aktif).Select(p => p.Id).ToHashSet();
            // Filters in memory against the ids of SIL 0 personnel, so documents of people who
            // have left or were deleted are dropped; two queries run for this.
            return Belgeler(0).Where(b => hepsi.Contains(b.PersonelId)).ToList();
        }

        /// <summary>
        /// Saves a personal document; only users with private-data permission may save one marked
        /// private.
        /// </summary>
        public static int BelgeKaydet(IkBelge x)
        {
            // Document type is required and is cut to 60 characters.
            if (Kirp(x.BelgeTuru, 60).Length == 0) throw new System.Exception("Belge türünü seçin.");
            // Marking a document private needs OzelBilgi; saving a non-private one does not.
            if (x.Ozel && !IkYetki.Al().OzelBilgi) throw new System.Exception("Özel nitelikli belge kaydetme yetkiniz yok.");
            // Empty dates and blank numbers or notes become NULL.
            var p = new[] {
                ("@P", (object)x.PersonelId), ("@TUR", (object)Kirp(x.BelgeTuru, 60)), ("@NO", NulStr(x.BelgeNo, 50)),
                ("@VT", Nul(x.VerilisTarihi)), ("@GT", Nul(x.GecerlilikTarihi)), ("@OZEL", (object)x.Ozel),
                ("@ACK", NulStr(x.Aciklama, 250)), ("@F", (object)FirmaId), ("@U", (object)UserId), ("@ID", (object)x.Id),
            };
            // A non-positive Id inserts a new document.
            if (x.Id <= 0)
            {
                // INSERT and identity lookup run as one batch.
                var y = System.Convert.ToInt32(SpHelper.Skaler($@"INSERT INTO IK_PERSONEL_BELGE (FIRMAID, PERSONELID, BELGETURU, BELGENO, VERILISTARIHI, GECERLILIKTARIHI, OZEL, ACIKLAMA,
                                                SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @P, @TUR, @NO, @VT, @GT, @OZEL, @ACK, 0, GETDATE(), @U); SELECT CAST(SCOPE_IDENTITY() AS INT)", p));
                // Logged under the document table name with the type.
                LogServis.Ekle(BelgeTablo, y, "Personel Belgesi Eklendi \\ " + x.BelgeTuru);
                // Returns the new document id; files are attached to it separately through
                // BELGELER.
                return y;
            }
            // Tracker obtained before the UPDATE.
            var izle = LogServis.Izle(BelgeTablo, "IK_PERSONEL_BELGEID", x.Id);
            // PERSONELID is not changed on update.
            SpHelper.SorguCalistir($@"UPDATE IK_PERSONEL_BELGE SET BELGETURU=@TUR, BELGENO=@NO, VERILISTARIHI=@VT, GECERLILIKTARIHI=@GT, OZEL=@OZEL, ACIKLAMA=@ACK,
                     EDIT_DATE=GETDATE(), EDIT_USERID=@U
              WHERE IK_PERSONEL_BELGEID=@ID AND FIRMAID=@F", p);
            // Edit log written after the UPDATE.
            izle.DuzeltLogla();
            // Returns the Id passed in.
            return x.Id;
        }

        public static void BelgeSil(IkBelge x)
        {
            // Soft delete through SilYaz; rows in BELGELER linked to this document are not touched
            // here.
            SilYaz(BelgeTablo, "IK_PERSONEL_BELGEID", x.Id, "Personel Belgesi Silindi \\ " + x.BelgeTuru);
        }

        // ============================================================
        //  ZİMMET
        // ============================================================

        /// <summary>
        /// null → tüm zimmetler · true → henüz iade edilmemişler · false → iade edilenler.
        /// </summary>
        public static System.Collections.Generic.List<IkZimmet> Zimmetler(int personelId, bool? teslimde, KayitDurum durum = KayitDurum.Aktif)
        {
            // personelId 0 lists every person's items; teslimde true keeps items with no return
            // date, false keeps returned ones, null keeps both.
            var kosul = (personelId > 0 ? " AND Z.PERSONELID=@P" : "")
                + (teslimde == true ? " AND Z.IADETARIHI IS NULL" : teslimde == false ? " AND Z.IADETARIHI IS NOT NULL" : "");
            // The inner JOIN keeps items of every person state. PSIL gives the person's SIL so
            // that items held by someone who has left can be marked.
            return SpHelper.SorguTablo(@"SELECT Z.*, LTRIM(ISNULL(P.ADI,'')+' '+ISNULL(P.SOYADI,'')) PERSONELADI, ISNULL(P.SICILNO,'') SICILNO,
                      ISNULL(DP.ADI,'') DEPARTMANADI, ISNULL(P.SIL,0) PSIL
               FROM IK_ZIMMET Z WITH (NOLOCK)
               JOIN IK_PERSONEL P WITH (NOLOCK) ON P.IK_PERSONELID=Z.PERSONELID
               LEFT JOIN IK_DEPARTMAN DP WITH (NOLOCK) ON DP.IK_DEPARTMANID=P.DEPARTMANID
               WHERE Z.FIRMAID=@F AND " + TanimServis.SilKosul(durum, "Z") + kosul + @"
               ORDER BY Z.VERILISTARIHI DESC, Z.IK_ZIMMETID DESC",
                    ("@F", (object)FirmaId), ("@P", (object)personelId)).Rows.Cast<System.Data.DataRow>()
                .Select(r => new IkZimmet {
                    Id = DrUzanti.Tam(r, "IK_ZIMMETID", 0), PersonelId = DrUzanti.Tam(r, "PERSONELID", 0),
                    ZimmetTuru = DrUzanti.Str(r, "ZIMMETTURU", ""), Aciklama = DrUzanti.Str(r, "ACIKLAMA", ""),
                    SeriNo = DrUzanti.Str(r, "SERINO", ""), Adet = DrUzanti.Ondalik(r, "ADET", 1),
                    Deger = DrUzanti.Ondalik(r, "DEGER", 0), VerilisTarihi = Tarih(r, "VERILISTARIHI"), IadeTarihi = Tarih(r, "IADETARIHI"),
                    IadeAciklama = DrUzanti.Str(r, "IADEACIKLAMA", ""),
                    PersonelAdi = DrUzanti.Str(r, "PERSONELADI", ""), SicilNo = DrUzanti.Str(r, "SICILNO", ""),
                    DepartmanAdi = DrUzanti.Str(r, "DEPARTMANADI", ""), PersonelAyrildi = DrUzanti.Tam(r, "PSIL", 0) == -1,
                }).ToList();
        }

        /// <summary>
        /// Saves an issued item; a return date may be included directly, which marks it returned.
        /// </summary>
        public static int ZimmetKaydet(IkZimmet x)
        {
            // A person must be chosen, since every item belongs to one.
            if (x.PersonelId <= 0) throw new System.Exception("Personel seçin.");
            // Item type is required and cut to 60 characters.
            if (Kirp(x.ZimmetTuru, 60).Length == 0) throw new System.Exception("Zimmet türünü seçin.");
            // When both dates are present the return may be on the issue day but not earlier.
            if (x.IadeTarihi != null && x.VerilisTarihi != null && x.IadeTarihi.Value.Date < x.VerilisTarihi.Value.Date)
                throw new System.Exception("İade tarihi veriliş tarihinden önce olamaz.");
            // A quantity of zero or less is stored as 1; the value is stored even when zero.
            var p = new[] {
                ("@P", (object)x.PersonelId), ("@TUR", (object)Kirp(x.ZimmetTuru, 60)), ("@ACK", NulStr(x.Aciklama, 250)),
                ("@SN", NulStr(x.SeriNo, 60)), ("@ADET", (object)(x.Adet <= 0 ? 1 : x.Adet)), ("@DEGER", (object)x.Deger),
                ("@VT", Nul(x.VerilisTarihi)), ("@IT", Nul(x.IadeTarihi)), ("@IACK", NulStr(x.IadeAciklama, 250)),
                ("@F", (object)FirmaId), ("@U", (object)UserId), ("@ID", (object)x.Id),
            };
            // A non-positive Id inserts a new item.
            if (x.Id <= 0)
            {
                // INSERT and identity lookup run as one batch.
                var y = System.Convert.ToInt32(SpHelper.Skaler(@"INSERT INTO IK_ZIMMET (FIRMAID, PERSONELID, ZIMMETTURU, ACIKLAMA, SERINO, ADET, DEGER, VERILISTARIHI, IADETARIHI, IADEACIKLAMA,
                                        SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @P, @TUR, @ACK, @SN, @ADET, @DEGER, @VT, @IT, @IACK, 0, GETDATE(), @U); SELECT CAST(SCOPE_IDENTITY() AS INT)", p));
                // TrimEnd removes the trailing space left when there is no serial number.
                LogServis.Ekle("IK_ZIMMET", y, ("Zimmet Eklendi \\ " + x.ZimmetTuru + " " + x.SeriNo).TrimEnd());
                // Returns the new item id.
                return y;
            }
            // Tracker obtained before the UPDATE.
            var izle = LogServis.Izle("IK_ZIMMET", "IK_ZIMMETID", x.Id);
            // PERSONELID is updated too, so an item can be moved to another person by saving it.
            SpHelper.SorguCalistir(@"UPDATE IK_ZIMMET SET PERSONELID=@P, ZIMMETTURU=@TUR, ACIKLAMA=@ACK, SERINO=@SN, ADET=@ADET, DEGER=@DEGER, VERILISTARIHI=@VT,
                     IADETARIHI=@IT, IADEACIKLAMA=@IACK, EDIT_DATE=GETDATE(), EDIT_USERID=@U
              WHERE IK_ZIMMETID=@ID AND FIRMAID=@F", p);
            // Edit log written after the UPDATE.
            izle.DuzeltLogla();
            // Returns the Id passed in.
            return x.Id;
        }

        /// <summary>
        /// Records the return of an item by setting its return date and note; the other fields stay
        /// as they are.
        /// </summary>
        public static void ZimmetIade(IkZimmet x, System.DateTime tarih, string aciklama)
        {
            // The return date may equal the issue date but not come before it.
            if (x.VerilisTarihi != null && tarih.Date < x.VerilisTarihi.Value.Date)
                throw new System.Exception("İade tarihi veriliş tarihinden önce olamaz.");
            // Tracker obtained before the UPDATE so the return is logged as an edit.
            var izle = LogServis.Izle("IK_ZIMMET", "IK_ZIMMETID", x.Id);
            // Only the return fields and the edit audit columns change; a blank note becomes NULL.
            SpHelper.SorguCalistir(@"UPDATE IK_ZIMMET SET IADETARIHI=@T, IADEACIKLAMA=@A, EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE IK_ZIMMETID=@ID AND FIRMAID=@F",
                ("@T", (object)tarih.Date), ("@A", NulStr(aciklama, 250)), ("@U", (object)UserId), ("@ID", (object)x.Id), ("@F", (object)FirmaId));
            // Edit log written after the UPDATE.
            izle.DuzeltLogla();
        }

        /// <summary>
        /// Soft-deletes an issued item.
        /// </summary>
        public static void ZimmetSil(IkZimmet x)
        {
            // TrimEnd drops the trailing space when there is no serial number.
            SilYaz("IK_ZIMMET", "IK_ZIMMETID", x.Id, ("Zimmet Silindi \\ " + x.ZimmetTuru + " " + x.SeriNo).TrimEnd());
        }

        // ============================================================
        //  ENGELLİ PERSONEL RAPORU (panel)
        // ============================================================

        public static System.Collections.Generic.List<(string IsYeri, int Calisan, int Engelli)> EngelliSayilari() =>
            SpHelper.SorguTablo(@"SELECT ISNULL(I.ADI,'(işyeri seçilmemiş)') ISYERI, COUNT(*) CALISAN,
                     SUM(CASE WHEN ISNULL(P.ENGELLILIK,0) > 0 THEN 1 ELSE 0 END) ENGELLI
              FROM IK_PERSONEL P WITH (NOLOCK)
              LEFT JOIN IK_ISYERI I WITH (NOLOCK) ON I.IK_ISYERIID=P.ISYERIID
              WHERE P.FIRMAID=@F AND ISNULL(P.SIL,0)=0
              GROUP BY ISNULL(I.ADI,'(işyeri seçilmemiş)')
              ORDER BY 1", ("@F", (object)FirmaId)).Rows.Cast<System.Data.DataRow>()
                .Select(r => (DrUzanti.Str(r, "ISYERI", ""), DrUzanti.Tam(r, "CALISAN", 0), DrUzanti.Tam(r, "ENGELLI", 0))).ToList();
    }
}
