/*
 * Reads and writes construction project data for the firm of the signed-in user: two name lists
 * (section definitions and work definitions) and contracts, each holding sections that in turn
 * hold detail rows. Every query and write is limited to the session's firm id, and every write
 * stamps the session's user id. Removal is a soft delete that sets SIL to -2 with a delete date
 * and user; reads keep live rows either with ISNULL(SIL,0)=0 or with the condition built by
 * TanimServis.SilKosul. Getir loads a contract in three queries (header, sections, then all
 * details of those sections) and joins them in memory. Kaydet writes the header and then compares
 * sections and details with the live rows in the database, inserting new rows, updating existing
 * ones and soft-deleting those no longer in the object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.InsaatProje
{
    // İnşaat Projesi (SÖzleşme—Bölüm—Detay) verisi

    public static class InsaatProjeServis
    {
        /// <summary>
        /// Both ids are read from Oturum.Kullanici on every access, so each query uses whoever is
        /// signed in when the call runs, not when the class was first touched.
        /// </summary>
        private static int FirmaId => Oturum.Kullanici.FirmaId;
        private static int UserId => Oturum.Kullanici.NovaUserId;

        // ---------------- Bölüm tanımları ----------------
        public static List<ProjeBolumTanim> BolumTanimlar(KayitDurum durum)
        {
            // Lists section definitions for the current firm, filtered by the requested record
            // state.
            var list = new List<ProjeBolumTanim>();
            // SilKosul gets an empty alias because this query has only one table. Rows sort by
            // SIRA and then by name, so definitions with equal SIRA come out alphabetically.
            var dt = SpHelper.SorguTablo(
                "SELECT TANIMID, ADI, SIRA FROM PROJEBOLUMTANIM WITH (NOLOCK)\n" +
                "               WHERE FIRMAID=@F AND " + TanimServis.SilKosul(durum, "") + "\n" +
                "               ORDER BY SIRA, ADI",
                ("@F", FirmaId));
            // A NULL ADI becomes an empty string, so callers never see a null name.
            foreach (DataRow r in dt.Rows)
                list.Add(new ProjeBolumTanim
                {
                    Id = DrUzanti.Tam(r, "TANIMID"),
                    Adi = DrUzanti.Str(r, "ADI", ""),
                    Sira = DrUzanti.Tam(r, "SIRA")
                });
            return list;
        }

        /// <summary>
        /// An Id of zero or less means a new definition: the method inserts it and returns the new
        /// identity. Otherwise it updates the row and returns the same Id. The name is trimmed
        /// before it is checked and stored, so a name of only spaces is rejected.
        /// </summary>
        public static int BolumTanimKaydet(ProjeBolumTanim x)
        {
            string adi = x.Adi.Trim();
            if (adi.Length == 0) throw new Exception("Bölüm adı boş olamaz.");
            if (x.Id <= 0)
            {
                // The INSERT and SELECT SCOPE_IDENTITY() run in one batch, so the value returned
                // is the identity created by this insert in this scope. The CAST to INT lets
                // Convert.ToInt32 take it directly.
                var id = Convert.ToInt32(SpHelper.Skaler(
                    "INSERT INTO PROJEBOLUMTANIM (FIRMAID, ADI, SIRA, SIL, ADD_DATE, ADD_USERID)\n" +
                    "                  VALUES (@F, @ADI, @SIRA, 0, GETDATE(), @U);\n" +
                    "                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    ("@F", FirmaId), ("@ADI", adi), ("@SIRA", x.Sira), ("@U", UserId)));
                // The insert log entry is written only after the new id is known, because the log
                // is keyed by that id.
                LogServis.Ekle("PROJEBOLUMTANIM", id, "Bölüm Tanımı Eklendi \\ " + adi);
                return id;
            }
            // The tracker is obtained before the UPDATE, and DuzeltLogla is called after it. Keep
            // this pairing and this order around any write added here.
            var log = LogServis.Izle("PROJEBOLUMTANIM", "TANIMID", x.Id);
            // FIRMAID in the WHERE clause means an id that belongs to another firm updates
            // nothing. The method still returns x.Id either way.
            SpHelper.SorguCalistir(
                "UPDATE PROJEBOLUMTANIM SET ADI=@ADI, SIRA=@SIRA, EDIT_DATE=GETDATE(), EDIT_USERID=@U\n" +
                "              WHERE TANIMID=@ID AND FIRMAID=@F",
                ("@ADI", adi), ("@SIRA", x.Sira), ("@U", UserId), ("@ID", x.Id), ("@F", FirmaId));
            log.DuzeltLogla();
            return x.Id;
        }

        /// <summary>
        /// The name is used only in the log text. The row is flagged, not removed, and nothing here
        /// checks whether sections still use this definition.
        /// </summary>
        public static void BolumTanimSil(int id, string adi)
        {
            SpHelper.SorguCalistir(
                "UPDATE PROJEBOLUMTANIM SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE TANIMID=@ID AND FIRMAID=@F",
                ("@U", UserId), ("@ID", id), ("@F", FirmaId));
            LogServis.Sil("PROJEBOLUMTANIM", id, "Bölüm Tanımı Silindi \\ " + adi);
        }

        // ---------------- İş tanımları ----------------
        public static List<ProjeIsTanim> IsTanimlar(KayitDurum durum)
        {
            // Same pattern as BolumTanimlar, applied to PROJEISTANIM, the work definitions that
            // detail rows reference through ISTANIMID.
            var list = new List<ProjeIsTanim>();
            var dt = SpHelper.SorguTablo(
                "SELECT TANIMID, ADI, SIRA FROM PROJEISTANIM WITH (NOLOCK)\n" +
                "               WHERE FIRMAID=@F AND " + TanimServis.SilKosul(durum, "") + "\n" +
                "               ORDER BY SIRA, ADI",
                ("@F", FirmaId));
            foreach (DataRow r in dt.Rows)
                list.Add(new ProjeIsTanim
                {
                    Id = DrUzanti.Tam(r, "TANIMID"),
                    Adi = DrUzanti.Str(r, "ADI", ""),
                    Sira = DrUzanti.Tam(r, "SIRA")
                });
            return list;
        }

        /// <summary>
        /// Same insert-or-update rule as BolumTanimKaydet: an Id of zero or less inserts and
        /// returns the new identity, and a trimmed blank name throws.
        /// </summary>
        public static int IsTanimKaydet(ProjeIsTanim x)
        {
            string adi = x.Adi.Trim();
            if (adi.Length == 0) throw new Exception("İş adı boş olamaz.");
            if (x.Id <= 0)
            {
                var id = Convert.ToInt32(SpHelper.Skaler(
                    "INSERT INTO PROJEISTANIM (FIRMAID, ADI, SIRA, SIL, ADD_DATE, ADD_USERID)\n" +
                    "                  VALUES (@F, @ADI, @SIRA, 0, GETDATE(), @U);\n" +
                    "                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    ("@F", FirmaId), ("@ADI", adi), ("@SIRA", x.Sira), ("@U", UserId)));
                LogServis.Ekle("PROJEISTANIM", id, "Yapılan İş Tanımı Eklendi \\ " + adi);
                return id;
            }
            // Same order as the section definitions: take the tracker before the UPDATE and log
            // the change after it.
            var log = LogServis.Izle("PROJEISTANIM", "TANIMID", x.Id);
            SpHelper.SorguCalistir(
                "UPDATE PROJEISTANIM SET ADI=@ADI, SIRA=@SIRA, EDIT_DATE=GETDATE(), EDIT_USERID=@U\n" +
                "              WHERE TANIMID=@ID AND FIRMAID=@F",
                ("@ADI", adi), ("@SIRA", x.Sira), ("@U", UserId), ("@ID", x.Id), ("@F", FirmaId));
            log.DuzeltLogla();
            return x.Id;
        }

        /// <summary>
        /// Soft-deletes a work definition. The name only feeds the log message.
        /// </summary>
        public static void IsTanimSil(int id, string adi)
        {
            SpHelper.SorguCalistir(
                "UPDATE PROJEISTANIM SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE TANIMID=@ID AND FIRMAID=@F",
                ("@U", UserId), ("@ID", id), ("@F", FirmaId));
            LogServis.Sil("PROJEISTANIM", id, "Yapılan İş Tanımı Silindi \\ " + adi);
        }

        // ---------------- Sözleşmeler (liste) ----------------
        public static List<ProjeSozlesme> Sozlesmeler(KayitDurum durum)
        {
            // Builds the contract list with two totals computed in SQL per contract, so no
            // sections or details are loaded here.
            var list = new List<ProjeSozlesme>();
            // ODENEN sums ODEMETUTARI over live sections that have a payment. GERCEKLESEN adds up,
            // for each live section, ODENECEKTUTAR times the summed ORAN of its live details with
            // DURUM=2, divided by 100. Example: a section of 10000 whose DURUM 2 details have ORAN
            // 30 and 20 gives 10000*50/100=5000. A section with no such details gets NULL from the
            // OUTER APPLY, which ISNULL turns into 0. LEFT JOINs keep contracts whose accounts are
            // missing, and each account name falls back from ACIKLAMA to UNVANI to an empty
            // string. Newest contract ids come first.
            var dt = SpHelper.SorguTablo(
                "SELECT S.SOZLESMEID, S.ISIVERENHESAPID, LTRIM(RTRIM(ISNULL(H1.KODU,''))) IVKODU,\n" +
                "                      ISNULL(H1.ACIKLAMA, ISNULL(H1.UNVANI,'')) IVADI,\n" +
                "                      S.ISIUSTLENENHESAPID, LTRIM(RTRIM(ISNULL(H2.KODU,''))) IUKODU,\n" +
                "                      ISNULL(H2.ACIKLAMA, ISNULL(H2.UNVANI,'')) IUADI,\n" +
                "                      S.ANLASMATUTARI, S.DOVIZ, S.TESLIMTARIHI, S.SOZLESMENO, S.NOTLAR,\n" +
                "                      ISNULL((SELECT SUM(B.ODEMETUTARI) FROM PROJESOZLESME_BOLUM B WITH (NOLOCK)\n" +
                "                              WHERE B.SOZLESMEID=S.SOZLESMEID AND ISNULL(B.SIL,0)=0 AND B.ODEMETUTARI IS NOT NULL), 0) ODENEN,\n" +
                "                      ISNULL((SELECT SUM(B.ODENECEKTUTAR * ISNULL(DT.GERORAN,0) / 100.0)\n" +
                "                              FROM PROJESOZLESME_BOLUM B WITH (NOLOCK)\n" +
                "                              OUTER APPLY (SELECT SUM(D.ORAN) GERORAN FROM PROJESOZLESMEBOLUM_DETAY D WITH (NOLOCK)\n" +
                "                                           WHERE D.BOLUMID = B.BOLUMID AND ISNULL(D.SIL,0)=0 AND D.DURUM=2) DT\n" +
                "                              WHERE B.SOZLESMEID=S.SOZLESMEID AND ISNULL(B.SIL,0)=0), 0) GERCEKLESEN\n" +
                "               FROM PROJESOZLESME S WITH (NOLOCK)\n" +
                "               LEFT JOIN MUH_HESAP H1 WITH (NOLOCK) ON H1.HESAPID = S.ISIVERENHESAPID\n" +
                "               LEFT JOIN MUH_HESAP H2 WITH (NOLOCK) ON H2.HESAPID = S.ISIUSTLENENHESAPID\n" +
                "               WHERE S.FIRMAID=@F AND " + TanimServis.SilKosul(durum, "S") + "\n" +
                "               ORDER BY S.SOZLESMEID DESC",
                ("@F", FirmaId));
            // One ProjeSozlesme is built per row. A NULL TESLIMTARIHI stays null instead of
            // becoming a default date.
            foreach (DataRow r in dt.Rows)
            {
                var s = new ProjeSozlesme
                {
                    Id = DrUzanti.Tam(r, "SOZLESMEID"),
                    IsiVerenHesapId = DrUzanti.Tam(r, "ISIVERENHESAPID"),
                    IsiVerenHesapKodu = DrUzanti.Str(r, "IVKODU", ""),
                    IsiVerenHesapAdi = DrUzanti.Str(r, "IVADI", "").Trim(),
                    IsiUstlenenHesapId = DrUzanti.Tam(r, "ISIUSTLENENHESAPID"),
                    IsiUstlenenHesapKodu = DrUzanti.Str(r, "IUKODU", ""),
                    IsiUstlenenHesapAdi = DrUzanti.Str(r, "IUADI", "").Trim(),
                    AnlasmaTutari = DrUzanti.Ondalik(r, "ANLASMATUTARI"),
                    Doviz = DrUzanti.Str(r, "DOVIZ", ""),
                    TeslimTarihi = r["TESLIMTARIHI"] != DBNull.Value ? Convert.ToDateTime(r["TESLIMTARIHI"]) : (DateTime?)null,
                    SozlesmeNo = DrUzanti.Str(r, "SOZLESMENO", ""),
                    Notlar = DrUzanti.Str(r, "NOTLAR", "")
                };
                // Remaining amount is the agreed amount minus ODENEN. Example: 100000 agreed with
                // 40000 paid gives 60000. Every non-null payment is subtracted here, while Getir
                // subtracts only payments above zero.
                s.KalanTutar = DrUzanti.Ondalik(r, "ANLASMATUTARI") - DrUzanti.Ondalik(r, "ODENEN");
                // This comes from the SQL column because the list loads no sections to sum.
                s.GerceklesenTutar = DrUzanti.Ondalik(r, "GERCEKLESEN");
                list.Add(s);
            }
            return list;
        }

        // Tek sözleşme + bölümleri + detayları
        public static ProjeSozlesme Getir(int sozlesmeId)
        {
            // The header query filters on id and firm but not on SIL, so a soft-deleted contract
            // still loads when it is asked for by id.
            var dt = SpHelper.SorguTablo(
                "SELECT S.SOZLESMEID, S.ISIVERENHESAPID, LTRIM(RTRIM(ISNULL(H1.KODU,''))) IVKODU,\n" +
                "                     ISNULL(H1.ACIKLAMA, ISNULL(H1.UNVANI,'')) IVADI,\n" +
                "                     S.ISIUSTLENENHESAPID, LTRIM(RTRIM(ISNULL(H2.KODU,''))) IUKODU,\n" +
                "                     ISNULL(H2.ACIKLAMA, ISNULL(H2.UNVANI,'')) IUADI,\n" +
                "                     S.ANLASMATUTARI, S.DOVIZ, S.TESLIMTARIHI, S.SOZLESMENO, S.NOTLAR\n" +
                "              FROM PROJESOZLESME S WITH (NOLOCK)\n" +
                "              LEFT JOIN MUH_HESAP H1 WITH (NOLOCK) ON H1.HESAPID = S.ISIVERENHESAPID\n" +
                "              LEFT JOIN MUH_HESAP H2 WITH (NOLOCK) ON H2.HESAPID = S.ISIUSTLENENHESAPID\n" +
                "              WHERE S.SOZLESMEID=@ID AND S.FIRMAID=@F",
                ("@ID", sozlesmeId), ("@F", FirmaId));
            // No matching row for this id and firm returns null rather than throwing.
            if (dt.Rows.Count == 0) return null;
            var r = dt.Rows[0];
            var s = new ProjeSozlesme
            {
                Id = DrUzanti.Tam(r, "SOZLESMEID"),
                IsiVerenHesapId = DrUzanti.Tam(r, "ISIVERENHESAPID"),
                IsiVerenHesapKodu = DrUzanti.Str(r, "IVKODU", ""),
                IsiVerenHesapAdi = DrUzanti.Str(r, "IVADI", "").Trim(),
                IsiUstlenenHesapId = DrUzanti.Tam(r, "ISIUSTLENENHESAPID"),
                IsiUstlenenHesapKodu = DrUzanti.Str(r, "IUKODU", ""),
                IsiUstlenenHesapAdi = DrUzanti.Str(r, "IUADI", "").Trim(),
                AnlasmaTutari = DrUzanti.Ondalik(r, "ANLASMATUTARI"),
                Doviz = DrUzanti.Str(r, "DOVIZ", ""),
                TeslimTarihi = r["TESLIMTARIHI"] != DBNull.Value ? Convert.ToDateTime(r["TESLIMTARIHI"]) : (DateTime?)null,
                SozlesmeNo = DrUzanti.Str(r, "SOZLESMENO", ""),
                Notlar = DrUzanti.Str(r, "NOTLAR", "")
            };

            // Only live sections of this contract are read, ordered by SIRA and then BOLUMID so
            // that equal SIRA values keep insertion order.
            var bolumDt = SpHelper.SorguTablo(
                "SELECT B.BOLUMID, B.BOLUMTANIMID, ISNULL(BT.ADI,'') BOLUMTANIMADI, B.BASLAMATARIHI,\n" +
                "                     B.ODENECEKORAN, B.ODENECEKTUTAR, B.ODEMETARIHI, B.ODEMETUTARI, B.ODEMETURU,\n" +
                "                     B.HEDEFHESAPID, LTRIM(RTRIM(ISNULL(H3.KODU,''))) HHKODU,\n" +
                "                     ISNULL(H3.ACIKLAMA, ISNULL(H3.UNVANI,'')) HHADI,\n" +
                "                     B.MUHFISID, B.CEKID, B.SIRA\n" +
                "              FROM PROJESOZLESME_BOLUM B WITH (NOLOCK)\n" +
                "              LEFT JOIN PROJEBOLUMTANIM BT WITH (NOLOCK) ON BT.TANIMID = B.BOLUMTANIMID\n" +
                "              LEFT JOIN MUH_HESAP H3 WITH (NOLOCK) ON H3.HESAPID = B.HEDEFHESAPID\n" +
                "              WHERE B.SOZLESMEID=@ID AND B.FIRMAID=@F AND ISNULL(B.SIL,0)=0\n" +
                "              ORDER BY B.SIRA, B.BOLUMID",
                ("@ID", sozlesmeId), ("@F", FirmaId));
            foreach (DataRow b in bolumDt.Rows)
            {
                // Columns that can be NULL map to nullable fields through the DBNull checks, so an
                // absent payment stays null instead of 0. The KalanTutar calculation below relies
                // on this.
                var bolum = new ProjeBolum
                {
                    Id = DrUzanti.Tam(b, "BOLUMID"),
                    SozlesmeId = sozlesmeId,
                    BolumTanimId = DrUzanti.Tam(b, "BOLUMTANIMID"),
                    BolumTanimAdi = DrUzanti.Str(b, "BOLUMTANIMADI", "").Trim(),
                    BaslamaTarihi = b["BASLAMATARIHI"] != DBNull.Value ? Convert.ToDateTime(b["BASLAMATARIHI"]) : (DateTime?)null,
                    OdenecekOran = DrUzanti.Ondalik(b, "ODENECEKORAN"),
                    OdenecekTutar = DrUzanti.Ondalik(b, "ODENECEKTUTAR"),
                    OdemeTarihi = b["ODEMETARIHI"] != DBNull.Value ? Convert.ToDateTime(b["ODEMETARIHI"]) : (DateTime?)null,
                    OdemeTutari = b["ODEMETUTARI"] != DBNull.Value ? DrUzanti.Ondalik(b, "ODEMETUTARI") : (decimal?)null,
                    OdemeTuru = b["ODEMETURU"] != DBNull.Value ? DrUzanti.Tam(b, "ODEMETURU") : (int?)null,
                    HedefHesapId = b["HEDEFHESAPID"] != DBNull.Value ? DrUzanti.Tam(b, "HEDEFHESAPID") : (int?)null,
                    HedefHesapKodu = DrUzanti.Str(b, "HHKODU", ""),
                    HedefHesapAdi = DrUzanti.Str(b, "HHADI", "").Trim(),
                    MuhFisId = b["MUHFISID"] != DBNull.Value ? DrUzanti.Tam(b, "MUHFISID") : (int?)null,
                    CekId = b["CEKID"] != DBNull.Value ? DrUzanti.Tam(b, "CEKID") : (int?)null,
                    Sira = DrUzanti.Tam(b, "SIRA")
                };
                s.Bolumler.Add(bolum);
            }

            // Detaylar
            if (s.Bolumler.Count > 0)
            {
                // Section ids are integers read from the database, so this string holds only
                // digits and commas. The surrounding Count check matters because an empty IN ()
                // list would be invalid SQL.
                string ids = string.Join(",", s.Bolumler.Select(b => b.Id));
                // One query fetches the details of all sections at once, instead of one query per
                // section.
                var detayDt = SpHelper.SorguTablo(
                    "SELECT D.DETAYID, D.BOLUMID, D.ISTANIMID, ISNULL(IT.ADI,'') ISTANIMADI,\n" +
                    "                          D.BASLAMATARIHI, D.DURUM, D.ORAN, D.TUTAR, D.SIRA\n" +
                    "                   FROM PROJESOZLESMEBOLUM_DETAY D WITH (NOLOCK)\n" +
                    "                   LEFT JOIN PROJEISTANIM IT WITH (NOLOCK) ON IT.TANIMID = D.ISTANIMID\n" +
                    "                   WHERE D.BOLUMID IN (" + ids + ") AND D.FIRMAID=@F AND ISNULL(D.SIL,0)=0\n" +
                    "                   ORDER BY D.SIRA, D.DETAYID",
                    ("@F", FirmaId));
                foreach (DataRow d in detayDt.Rows)
                {
                    // Because of the IN filter, every detail row belongs to a loaded section. The
                    // null check only guards the lookup, which scans the section list once per
                    // detail.
                    int bolumId = DrUzanti.Tam(d, "BOLUMID");
                    var bolum = s.Bolumler.FirstOrDefault(b => b.Id == bolumId);
                    if (bolum == null) continue;
                    bolum.Detaylar.Add(new ProjeDetay
                    {
                        Id = DrUzanti.Tam(d, "DETAYID"),
                        BolumId = bolumId,
                        IsTanimId = DrUzanti.Tam(d, "ISTANIMID"),
                        IsTanimAdi = DrUzanti.Str(d, "ISTANIMADI", "").Trim(),
                        BaslamaTarihi = d["BASLAMATARIHI"] != DBNull.Value ? Convert.ToDateTime(d["BASLAMATARIHI"]) : (DateTime?)null,
                        Durum = DrUzanti.Tam(d, "DURUM"),
                        Oran = DrUzanti.Ondalik(d, "ORAN"),
                        Tutar = DrUzanti.Ondalik(d, "TUTAR"),
                        Sira = DrUzanti.Tam(d, "SIRA")
                    });
                }
            }

            // Kalan tutar: anlaşma tutarı - tutarı dolu bölümlerin toplamı
            s.KalanTutar = s.AnlasmaTutari - s.Bolumler.Where(b => b.OdemeTutari.HasValue && b.OdemeTutari.Value > 0)
                                                      .Sum(b => b.OdemeTutari.Value);
            // The realised total adds up each loaded section's own GerceklesenTutar.
            s.GerceklesenTutar = s.Bolumler.Sum(b => b.GerceklesenTutar);
            return s;
        }

        // Sözleşme + bölümleri + detayları kaydet
        public static int Kaydet(ProjeSozlesme s)
        {
            // The contract number and notes are trimmed before they are stored. The header checks
            // run before any write, so a contract without both accounts or with a zero or negative
            // amount is never saved.
            string sozlesmeNo = s.SozlesmeNo.Trim();
            if (s.IsiVerenHesapId <= 0)
                throw new Exception("İşi Veren Firma seçin.");
            if (s.IsiUstlenenHesapId <= 0)
                throw new Exception("İşi Üstlenen Firma seçin.");
            if (s.AnlasmaTutari <= 0)
                throw new Exception("Anlaşma Tutarı girin.");

            // A new header gets its identity here, and s.Id is set on the caller's object. Section
            // inserts need this id, and saving the same object again then updates instead of
            // inserting a second contract.
            if (s.Id <= 0)
            {
                object obj = SpHelper.Skaler(
                    "INSERT INTO PROJESOZLESME (FIRMAID, ISIVERENHESAPID, ISIUSTLENENHESAPID, ANLASMATUTARI,\n" +
                    "                         DOVIZ, TESLIMTARIHI, SOZLESMENO, NOTLAR, SIL, ADD_DATE, ADD_USERID)\n" +
                    "                  VALUES (@F, @IV, @IU, @TUTAR, @DOVIZ, @TESLIM, @NO, @NOTLAR, 0, GETDATE(), @U);\n" +
                    "                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    ("@F", FirmaId), ("@IV", s.IsiVerenHesapId), ("@IU", s.IsiUstlenenHesapId),
                    ("@TUTAR", s.AnlasmaTutari), ("@DOVIZ", s.Doviz), ("@TESLIM", (object)s.TeslimTarihi ?? DBNull.Value),
                    ("@NO", sozlesmeNo), ("@NOTLAR", s.Notlar.Trim()), ("@U", UserId));
                s.Id = Convert.ToInt32(obj);
                LogServis.Ekle("PROJESOZLESME", s.Id, $"Proje Sözleşmesi Eklendi \\ {sozlesmeNo} \\ {s.AnlasmaTutari:N2} {s.Doviz}");
            }
            else
            {
                // Only header changes go through the tracker. Section and detail inserts, updates
                // and soft deletes below write no log entries.
                var log = LogServis.Izle("PROJESOZLESME", "SOZLESMEID", s.Id);
                SpHelper.SorguCalistir(
                    "UPDATE PROJESOZLESME SET ISIVERENHESAPID=@IV, ISIUSTLENENHESAPID=@IU, ANLASMATUTARI=@TUTAR,\n" +
                    "                         DOVIZ=@DOVIZ, TESLIMTARIHI=@TESLIM, SOZLESMENO=@NO, NOTLAR=@NOTLAR,\n" +
                    "                         EDIT_DATE=GETDATE(), EDIT_USERID=@U\n" +
                    "                  WHERE SOZLESMEID=@ID AND FIRMAID=@F",
                    ("@IV", s.IsiVerenHesapId), ("@IU", s.IsiUstlenenHesapId), ("@TUTAR", s.AnlasmaTutari),
                    ("@DOVIZ", s.Doviz), ("@TESLIM", (object)s.TeslimTarihi ?? DBNull.Value),
                    ("@NO", sozlesmeNo), ("@NOTLAR", s.Notlar.Trim()), ("@U", UserId),
                    ("@ID", s.Id), ("@F", FirmaId));
                log.DuzeltLogla();
            }

            // Mevcut bölüm id'lerini oku (silme tespiti için)
            var mevcutBolumIds = new List<int>();
            // Live section ids are read before the loop, so sections inserted during this save are
            // never in the list. Each existing section in the object is removed from the list as
            // it is updated, and the ids left over are soft-deleted after the loop. Example: the
            // database holds 5, 6 and 7, and the object has 5, 7 and a new section; the new one is
            // inserted, 5 and 7 are updated, and 6 is deleted.
            var bolumDt = SpHelper.SorguTablo(
                "SELECT BOLUMID FROM PROJESOZLESME_BOLUM WITH (NOLOCK) WHERE SOZLESMEID=@ID AND FIRMAID=@F AND ISNULL(SIL,0)=0",
                ("@ID", s.Id), ("@F", FirmaId));
            foreach (DataRow r in bolumDt.Rows)
                mevcutBolumIds.Add(Convert.ToInt32(r["BOLUMID"]));

            foreach (var bolum in s.Bolumler)
            {
                // This check runs inside the loop, after the header and any earlier sections and
                // details have been written by separate calls. A failure here leaves those earlier
                // writes in place.
                if (bolum.BolumTanimId <= 0)
                    throw new Exception("Bir Bölüm satırında Bölüm Tanımı seçilmemiş.");

                if (bolum.Id <= 0)
                {
                    // Nullable fields are sent as DBNull so that the columns store NULL. Getir
                    // reads NULL back as null, which keeps unpaid sections out of the
                    // remaining-amount sum.
                    object bObj = SpHelper.Skaler(
                        "INSERT INTO PROJESOZLESME_BOLUM (SOZLESMEID, FIRMAID, BOLUMTANIMID, BASLAMATARIHI,\n" +
                        "                             ODENECEKORAN, ODENECEKTUTAR, ODEMETARIHI, ODEMETUTARI, ODEMETURU, HEDEFHESAPID,\n" +
                        "                             MUHFISID, CEKID, SIRA, SIL, ADD_DATE, ADD_USERID)\n" +
                        "                      VALUES (@SID, @F, @BT, @BASLA, @OORAN, @OTUTAR, @OTARIH, @OTUTARI, @OTURU, @HH,\n" +
                        "                              @MFID, @CID, @SIRA, 0, GETDATE(), @U);\n" +
                        "                      SELECT CAST(SCOPE_IDENTITY() AS INT)",
                        ("@SID", s.Id), ("@F", FirmaId), ("@BT", bolum.BolumTanimId),
                        ("@BASLA", (object)bolum.BaslamaTarihi ?? DBNull.Value),
                        ("@OORAN", bolum.OdenecekOran), ("@OTUTAR", bolum.OdenecekTutar),
                        ("@OTARIH", (object)bolum.OdemeTarihi ?? DBNull.Value),
                        ("@OTUTARI", (object)bolum.OdemeTutari ?? DBNull.Value),
                        ("@OTURU", (object)bolum.OdemeTuru ?? DBNull.Value),
                        ("@HH", (object)bolum.HedefHesapId ?? DBNull.Value),
                        ("@MFID", (object)bolum.MuhFisId ?? DBNull.Value),
                        ("@CID", (object)bolum.CekId ?? DBNull.Value),
                        ("@SIRA", bolum.Sira), ("@U", UserId));
                    // The new id is written back to the section so its details are inserted under
                    // it and a later save updates it.
                    bolum.Id = Convert.ToInt32(bObj);
                }
                else
                {
                    // Removing the id marks this section as kept, so the soft delete after the
                    // loop skips it.
                    mevcutBolumIds.Remove(bolum.Id);
                    SpHelper.SorguCalistir(
                        "UPDATE PROJESOZLESME_BOLUM SET BOLUMTANIMID=@BT, BASLAMATARIHI=@BASLA, ODENECEKORAN=@OORAN,\n" +
                        "                             ODENECEKTUTAR=@OTUTAR, ODEMETARIHI=@OTARIH, ODEMETUTARI=@OTUTARI, ODEMETURU=@OTURU,\n" +
                        "                             HEDEFHESAPID=@HH, MUHFISID=@MFID, CEKID=@CID, SIRA=@SIRA,\n" +
                        "                             EDIT_DATE=GETDATE(), EDIT_USERID=@U\n" +
                        "                      WHERE BOLUMID=@ID AND FIRMAID=@F",
                        ("@BT", bolum.BolumTanimId), ("@BASLA", (object)bolum.BaslamaTarihi ?? DBNull.Value),
                        ("@OORAN", bolum.OdenecekOran), ("@OTUTAR", bolum.OdenecekTutar),
                        ("@OTARIH", (object)bolum.OdemeTarihi ?? DBNull.Value),
                        ("@OTUTARI", (object)bolum.OdemeTutari ?? DBNull.Value),
                        ("@OTURU", (object)bolum.OdemeTuru ?? DBNull.Value),
                        ("@HH", (object)bolum.HedefHesapId ?? DBNull.Value),
                        ("@MFID", (object)bolum.MuhFisId ?? DBNull.Value),
                        ("@CID", (object)bolum.CekId ?? DBNull.Value),
                        ("@SIRA", bolum.Sira), ("@U", UserId),
                        ("@ID", bolum.Id), ("@F", FirmaId));
                }

                // Detay id'lerini oku
                var mevcutDetayIds = new List<int>();
                // Live detail ids are read after the section has an id. For a newly inserted
                // section the list is therefore empty and nothing gets deleted.
                var detayDt = SpHelper.SorguTablo(
                    "SELECT DETAYID FROM PROJESOZLESMEBOLUM_DETAY WITH (NOLOCK) WHERE BOLUMID=@ID AND FIRMAID=@F AND ISNULL(SIL,0)=0",
                    ("@ID", bolum.Id), ("@F", FirmaId));
                foreach (DataRow r in detayDt.Rows)
                    mevcutDetayIds.Add(Convert.ToInt32(r["DETAYID"]));

                foreach (var d in bolum.Detaylar)
                {
                    // As with sections, this check comes after earlier rows in the same save have
                    // already been written.
                    if (d.IsTanimId <= 0)
                        throw new Exception("Bir Detay satırında Yapılan İş seçilmemiş.");
                    if (d.Id <= 0)
                    {
                        object dObj = SpHelper.Skaler(
                            "INSERT INTO PROJESOZLESMEBOLUM_DETAY (BOLUMID, FIRMAID, ISTANIMID, BASLAMATARIHI,\n" +
                            "                                 DURUM, ORAN, TUTAR, SIRA, SIL, ADD_DATE, ADD_USERID)\n" +
                            "                          VALUES (@BID, @F, @IT, @BASLA, @DURUM, @ORAN, @TUTAR, @SIRA, 0, GETDATE(), @U);\n" +
                            "                          SELECT CAST(SCOPE_IDENTITY() AS INT)",
                            ("@BID", bolum.Id), ("@F", FirmaId), ("@IT", d.IsTanimId),
                            ("@BASLA", (object)d.BaslamaTarihi ?? DBNull.Value),
                            ("@DURUM", d.Durum), ("@ORAN", d.Oran), ("@TUTAR", d.Tutar),
                            ("@SIRA", d.Sira), ("@U", UserId));
                        // The id is written back so the caller's object matches the database after
                        // the save.
                        d.Id = Convert.ToInt32(dObj);
                    }
                    else
                    {
                        // Keeps this detail out of the soft delete that follows.
                        mevcutDetayIds.Remove(d.Id);
                        SpHelper.SorguCalistir(
                            "UPDATE PROJESOZLESMEBOLUM_DETAY SET ISTANIMID=@IT, BASLAMATARIHI=@BASLA, DURUM=@DURUM,\n" +
                            "                                 ORAN=@ORAN, TUTAR=@TUTAR, SIRA=@SIRA, EDIT_DATE=GETDATE(), EDIT_USERID=@U\n" +
                            "                          WHERE DETAYID=@ID AND FIRMAID=@F",
                            ("@IT", d.IsTanimId), ("@BASLA", (object)d.BaslamaTarihi ?? DBNull.Value),
                            ("@DURUM", d.Durum), ("@ORAN", d.Oran), ("@TUTAR", d.Tutar),
                            ("@SIRA", d.Sira), ("@U", UserId),
                            ("@ID", d.Id), ("@F", FirmaId));
                    }
                }

                // Kalan detaylar listeden çıkarıldı → soft-delete
                foreach (int kalan in mevcutDetayIds)
                {
                    // Details that are live in the database but absent from the section's list are
                    // flagged with SIL=-2.
                    SpHelper.SorguCalistir(
                        "UPDATE PROJESOZLESMEBOLUM_DETAY SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE DETAYID=@ID AND FIRMAID=@F",
                        ("@U", UserId), ("@ID", kalan), ("@F", FirmaId));
                }
            }

            // Kalan bölümler listeden çıkarıldı → soft-delete
            foreach (int kalan in mevcutBolumIds)
            {
                // Details under a section deleted here keep their own SIL value. They still drop
                // out of Getir and of the list totals, because both read details only through live
                // sections.
                SpHelper.SorguCalistir(
                    "UPDATE PROJESOZLESME_BOLUM SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE BOLUMID=@ID AND FIRMAID=@F",
                    ("@U", UserId), ("@ID", kalan), ("@F", FirmaId));
            }

            return s.Id;
        }

        /// <summary>
        /// Only the header is flagged. Its sections and details keep their SIL values, and the
        /// number is used just for the log text.
        /// </summary>
        public static void Sil(int sozlesmeId, string sozlesmeNo)
        {
            SpHelper.SorguCalistir(
                "UPDATE PROJESOZLESME SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE SOZLESMEID=@ID AND FIRMAID=@F",
                ("@U", UserId), ("@ID", sozlesmeId), ("@F", FirmaId));
            LogServis.Sil("PROJESOZLESME", sozlesmeId, "Proje Sözleşmesi Silindi \\ " + sozlesmeNo);
        }
    }
}
