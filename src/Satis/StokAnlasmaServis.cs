/*
 * Reads and writes customer stock agreements for the session company: a header row in STOK_ANLASMA
 * and its detail lines in STOK_ANLASMA_DETAY. The list and lookup methods run read queries through
 * SpHelper, and every company filter takes its id from Oturum, so a logged-in user must exist.
 * Kaydet writes the header, the detail lines and the customer flag in one transaction, and writes
 * audit log entries only after commit. Sil marks the header with SIL=-2 instead of removing it,
 * and Listele's state filter decides which SIL values appear.
 */
using System.Data;
using System.Linq;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis;

/// <summary>Cari Stok Anlaşması — liste, kayıt/güncelle (satırlarla birlikte), sil.</summary>
public static class StokAnlasmaServis
{
    /// <summary>
    /// Read on each access, so queries follow the current session user's company.
    /// </summary>
    private static int FirmaId => Oturum.Kullanici.FirmaId;

    /// <summary>
    /// Maps a record state to a WHERE fragment on SIL, with NULL treated as 0: Aktif matches 0,
    /// Pasif matches -1, and any other state matches the remaining values, such as the -2 that Sil
    /// writes.
    /// </summary>
    private static string SilKosul(string alias, KayitDurum durum) => durum switch
    {
        KayitDurum.Aktif => $"ISNULL({alias}.SIL,0)=0",
        KayitDurum.Pasif => $"ISNULL({alias}.SIL,0)=-1",
        _ => $"ISNULL({alias}.SIL,0) NOT IN (0,-1)",
    };

    /// <summary>
    /// Returns the company's agreement headers for the given state, newest start date first, with
    /// ANLASMAID descending as the tie-breaker.
    /// </summary>
    public static List<StokAnlasma> Listele(KayitDurum durum)
    {
        // CARIADI falls back to ACIKLAMA when UNVANI is null or blank, and SATIR counts each
        // header's detail lines with a correlated subquery. The LEFT JOINs keep headers whose
        // customer or sub-customer row is missing.
        var dt = SpHelper.SorguTablo(
            $@"SELECT A.ANLASMAID, ISNULL(A.CARIID,0) CARIID, LTRIM(RTRIM(ISNULL(H.KODU,''))) CARIKODU,
                      ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(H.UNVANI,''))),''), ISNULL(H.ACIKLAMA,'')) CARIADI,
                      ISNULL(A.ALTCARIID,0) ALTCARIID, ISNULL(AC.UNVANI,'') ALTCARIADI,
                      A.BTARIH, A.STARIH, ISNULL(A.AKTIF,0) AKTIF, ISNULL(A.ANLASMANO,'') ANLASMANO,
                      ISNULL(A.ACIKLAMA,'') ACIKLAMA, ISNULL(A.ANLASMATURU,'') ANLASMATURU,
                      (SELECT COUNT(*) FROM STOK_ANLASMA_DETAY D WITH (NOLOCK) WHERE D.ANLASMAID=A.ANLASMAID) SATIR
               FROM STOK_ANLASMA A WITH (NOLOCK)
               LEFT JOIN MUH_HESAP H WITH (NOLOCK) ON H.HESAPID=A.CARIID
               LEFT JOIN MUH_HESAP_ALTCARI AC WITH (NOLOCK) ON AC.ALTCARIID=A.ALTCARIID
               WHERE A.FIRMAID=@F AND {SilKosul("A", durum)}
               ORDER BY A.BTARIH DESC, A.ANLASMAID DESC", ("@F", FirmaId));

        var list = new List<StokAnlasma>();
        // A date stays null when its column holds DBNull, because only DateTime values pass the
        // pattern test.
        foreach (DataRow r in dt.Rows)
            list.Add(new StokAnlasma
            {
                Id = r.Tam("ANLASMAID"), CariId = r.Tam("CARIID"), CariKodu = r.Str("CARIKODU"),
                CariAdi = r.Str("CARIADI").Trim(), AltCariId = r.Tam("ALTCARIID"), AltCariAdi = r.Str("ALTCARIADI").Trim(),
                BTarih = r["BTARIH"] is DateTime bt ? bt : null, STarih = r["STARIH"] is DateTime st ? st : null,
                Aktif = r.Bool("AKTIF"), AnlasmaNo = r.Str("ANLASMANO").Trim(), Aciklama = r.Str("ACIKLAMA").Trim(),
                AnlasmaTuru = r.Str("ANLASMATURU").Trim(), SatirSayisi = r.Tam("SATIR"),
            });
        return list;
    }

    /// <summary>
    /// Returns one agreement's detail lines in ANLASMAISLID order. There is no company filter here,
    /// so the anlasmaId alone selects the rows.
    /// </summary>
    public static List<StokAnlasmaSatir> Satirlar(int anlasmaId)
    {
        // A line's own barcode wins, and a null or empty one falls back to the stock card's
        // barcode. A missing currency reads as TL and a missing KDVDAHILMI reads as HAYIR.
        var dt = SpHelper.SorguTablo(
            @"SELECT D.ANLASMAISLID, ISNULL(D.STOKID,0) STOKID, ISNULL(NULLIF(D.BARKOD,''), ISNULL(S.BARKOD,'')) BARKOD,
                     ISNULL(S.ADI,'') STOKADI, ISNULL(D.BIRIM,'') BIRIM, ISNULL(D.MARKAID,0) MARKAID,
                     ISNULL(D.FIYAT,0) FIYAT, ISNULL(D.KDVDAHILMI,'HAYIR') KDVDAHILMI, ISNULL(D.KDV,0) KDV,
                     ISNULL(NULLIF(D.DOVIZ,''),'TL') DOVIZ, ISNULL(D.GRUPID,0) GRUPID, ISNULL(G.GRUPADI,'') GRUPADI,
                     ISNULL(D.ACIKLAMA,'') ACIKLAMA, ISNULL(D.ISKONTOORAN,0) ISK1, ISNULL(D.ISKONTOORAN2,0) ISK2,
                     ISNULL(D.ISKONTOORAN3,0) ISK3, ISNULL(D.MARKANOTE,'') MARKANOTE
              FROM STOK_ANLASMA_DETAY D WITH (NOLOCK)
              LEFT JOIN STOK S WITH (NOLOCK) ON S.STOKID=D.STOKID
              LEFT JOIN SGRUP G WITH (NOLOCK) ON G.SGRUPID=D.GRUPID
              WHERE D.ANLASMAID=@ID
              ORDER BY D.ANLASMAISLID", ("@ID", anlasmaId));

        var list = new List<StokAnlasmaSatir>();
        // KdvDahil is normalized to exactly EVET or HAYIR, e.g. "evet " becomes EVET and "X"
        // becomes HAYIR.
        foreach (DataRow r in dt.Rows)
            list.Add(new StokAnlasmaSatir
            {
                Id = r.Tam("ANLASMAISLID"), StokId = r.Tam("STOKID"), Barkod = r.Str("BARKOD").Trim(),
                StokAdi = r.Str("STOKADI").Trim(), Birim = r.Str("BIRIM").Trim(), MarkaId = r.Tam("MARKAID"),
                Fiyat = r.Ondalik("FIYAT"), KdvDahil = r.Str("KDVDAHILMI").Trim().ToUpperInvariant() == "EVET" ? "EVET" : "HAYIR",
                Kdv = r.Ondalik("KDV"), Doviz = r.Str("DOVIZ").Trim(), GrupId = r.Tam("GRUPID"),
                GrupAdi = r.Str("GRUPADI").Trim(), Aciklama = r.Str("ACIKLAMA").Trim(),
                Iskonto1 = r.Ondalik("ISK1"), Iskonto2 = r.Ondalik("ISK2"), Iskonto3 = r.Ondalik("ISK3"),
                MarkaNot = r.Str("MARKANOTE").Trim(),
            });
        return list;
    }

    /// <summary>STOKMARKA listesi (id → marka).</summary>
    public static List<(int MarkaId, string MarkaAdi)> Markalar()
    {
        var dt = SpHelper.SorguTablo(
            "SELECT MARKAID, ISNULL(MARKAADI,'') MARKAADI FROM STOKMARKA WITH (NOLOCK) WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 ORDER BY MARKAADI",
            ("@F", FirmaId));
        // Projects the rows into (id, name) tuples sorted by brand name, with rows whose SIL is
        // nonzero already excluded.
        return dt.Rows.Cast<DataRow>().Select(r => ((int)r.Tam("MARKAID"), r.Str("MARKAADI").Trim())).ToList();
    }

    /// <summary>Cariye bağlı alt cariler (MUH_HESAP_ALTCARI) — id → ad.</summary>
    public static List<(int AltCariId, string Ad)> AltCariler(int hesapId)
    {
        // A zero or negative customer id returns an empty list without querying the database.
        if (hesapId <= 0) return new();
        // The name is UNVANI when it is non-blank, otherwise KODU, and ORDER BY 2 sorts on that
        // computed name.
        var dt = SpHelper.SorguTablo(
            @"SELECT ALTCARIID, ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(UNVANI,''))),''), ISNULL(KODU,'')) AD
              FROM MUH_HESAP_ALTCARI WITH (NOLOCK)
              WHERE HESAPID=@H AND FIRMAID=@F AND ISNULL(SIL,0)=0 ORDER BY 2",
            ("@H", hesapId), ("@F", FirmaId));
        return dt.Rows.Cast<DataRow>().Select(r => ((int)r.Tam("ALTCARIID"), r.Str("AD").Trim())).ToList();
    }

    /// <summary>Seçilen stokun bilgileri (fiyat, birim, kdv, grup, marka).</summary>
    public static StokAnlasmaStokBilgi? StokBilgi(int stokId)
    {
        // The lookup is limited to the session company, so a stock id from another company yields
        // no row.
        var dt = SpHelper.SorguTablo(
            @"SELECT ISNULL(S.SALISFIYAT,0) SALISFIYAT, ISNULL(S.SFIYAT1,0) SFIYAT1, ISNULL(S.ALISKDV,0) ALISKDV,
                     ISNULL(S.BIRIM,'') BIRIM, ISNULL(S.GRUPID,0) GRUPID, ISNULL(G.GRUPADI,'') GRUPADI, ISNULL(S.MARKAID,0) MARKAID
              FROM STOK S WITH (NOLOCK) LEFT JOIN SGRUP G WITH (NOLOCK) ON G.SGRUPID=S.GRUPID
              WHERE S.STOKID=@S AND S.FIRMAID=@F", ("@S", stokId), ("@F", FirmaId));
        // Returns null when no row matched, so callers must handle a missing stock.
        if (dt.Rows.Count == 0) return null;
        var r = dt.Rows[0];
        return new StokAnlasmaStokBilgi(r.Ondalik("SALISFIYAT"), r.Ondalik("SFIYAT1"), r.Ondalik("ALISKDV"),
            r.Str("BIRIM").Trim(), r.Tam("GRUPID"), r.Str("GRUPADI").Trim(), r.Tam("MARKAID"));
    }

    /// <summary>Ekleme (Id=0) veya güncelleme. Satırlar listede yoksa silinir, Id'li olanlar güncellenir, Id'siz eklenir.</summary>
    public static int Kaydet(StokAnlasma a, IReadOnlyList<StokAnlasmaSatir> satirlar)
    {
        var k = Oturum.Kullanici;
        // Any Id of zero or below is treated as a new agreement.
        bool yeni = a.Id <= 0;
        // For an update, the current header is captured before writing so that DuzeltLogla can
        // compare it after commit. A new record gets no tracker.
        var izle = yeni ? null : LogServis.Izle("STOK_ANLASMA", "ANLASMAID", a.Id);

        using var cn = DbBaglanti.Ac(Oturum.Dize);
        using var tx = cn.BeginTransaction();
        int id;
        try
        {
            // Both statements end with a SELECT of the agreement id, so ExecuteScalar returns the
            // new identity on insert and the existing id on update. The update is also limited by
            // FIRMAID, yet its SELECT returns @ID even when no row matched.
            var cmd = new Microsoft.Data.SqlClient.SqlCommand(yeni
                ? @"INSERT INTO STOK_ANLASMA (FIRMAID, SUBEID, CARIID, ALTCARIID, BTARIH, STARIH, AKTIF, ANLASMANO,
                                                  ACIKLAMA, ANLASMATURU, SIL, EKLEMETARIHI, ADD_DATE, ADD_USERID)
                        VALUES (@FIRMA, @SUBE, @CARI, @ALT, @BT, @ST, @AKTIF, @NO, @ACIK, @TUR, 0, GETDATE(), GETDATE(), @U);
                        SELECT CAST(SCOPE_IDENTITY() AS INT)"
                : @"UPDATE STOK_ANLASMA SET CARIID=@CARI, ALTCARIID=@ALT, BTARIH=@BT, STARIH=@ST, AKTIF=@AKTIF,
                               ANLASMANO=@NO, ACIKLAMA=@ACIK, ANLASMATURU=@TUR, EDIT_DATE=GETDATE(), EDIT_USERID=@U
                        WHERE ANLASMAID=@ID AND FIRMAID=@FIRMA;
                        SELECT @ID", cn, tx);
            cmd.Parameters.AddWithValue("@ID", a.Id);
            cmd.Parameters.AddWithValue("@FIRMA", k.FirmaId);
            cmd.Parameters.AddWithValue("@SUBE", k.SubeId);
            cmd.Parameters.AddWithValue("@CARI", a.CariId);
            // A zero or negative sub-customer id is stored as NULL rather than 0, as are brand and
            // group ids further down.
            cmd.Parameters.AddWithValue("@ALT", a.AltCariId > 0 ? a.AltCariId : DBNull.Value);
            // Only the date part is stored, and a null date becomes DBNull.
            cmd.Parameters.AddWithValue("@BT", (object?)a.BTarih?.Date ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ST", (object?)a.STarih?.Date ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@AKTIF", a.Aktif);
            // Kes trims the text and caps it at the column width, e.g. a 60-character number keeps
            // its first 50 characters.
            cmd.Parameters.AddWithValue("@NO", Kes(a.AnlasmaNo, 50));
            cmd.Parameters.AddWithValue("@ACIK", Kes(a.Aciklama, 150));
            cmd.Parameters.AddWithValue("@TUR", Kes(a.AnlasmaTuru, 20));
            cmd.Parameters.AddWithValue("@U", k.NovaUserId);
            id = Convert.ToInt32(cmd.ExecuteScalar());

            // Satırlar: formda olmayan (Id'si var ama listede yok) → sil; Id'siz → ekle
            var kalan = satirlar.Where(s => s.Id > 0).Select(s => s.Id).ToList();
            // Deletes lines of this agreement whose ids were not submitted. With no submitted ids,
            // e.g. when every line is new, all existing lines are deleted before the inserts. The
            // ids are joined into the SQL text as integers.
            var silCmd = new Microsoft.Data.SqlClient.SqlCommand(
                "DELETE FROM STOK_ANLASMA_DETAY WHERE ANLASMAID=@ID" +
                (kalan.Count > 0 ? " AND ANLASMAISLID NOT IN (" + string.Join(",", kalan) + ")" : ""), cn, tx);
            silCmd.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@ID", id));
            silCmd.ExecuteNonQuery();

            // Runs after the delete, so lines being updated still exist. Lines with Id>0 are
            // updated within this agreement and the rest are inserted, and an update whose id
            // belongs to another agreement affects no row.
            foreach (var s in satirlar)
            {
                var sc = new Microsoft.Data.SqlClient.SqlCommand(s.Id > 0
                    ? @"UPDATE STOK_ANLASMA_DETAY SET BARKOD=@BARKOD, STOKID=@STOK, BIRIM=@BIRIM, MARKAID=@MARKA,
                                   FIYAT=@FIYAT, KDVDAHILMI=@KDVD, KDV=@KDV, DOVIZ=@DOVIZ, ACIKLAMA=@ACIK,
                                   ISKONTOORAN=@I1, ISKONTOORAN2=@I2, ISKONTOORAN3=@I3, MARKANOTE=@MNOT, GRUPID=@GRUP
                            WHERE ANLASMAISLID=@SID AND ANLASMAID=@ID"
                    : @"INSERT INTO STOK_ANLASMA_DETAY (ANLASMAID, BARKOD, STOKID, BIRIM, MARKAID, FIYAT, KDVDAHILMI, KDV,
                                   DOVIZ, ACIKLAMA, ISKONTOORAN, ISKONTOORAN2, ISKONTOORAN3, MARKANOTE, GRUPID)
                            VALUES (@ID, @BARKOD, @STOK, @BIRIM, @MARKA, @FIYAT, @KDVD, @KDV, @DOVIZ, @ACIK, @I1, @I2, @I3, @MNOT, @GRUP)", cn, tx);
                // @SID is added for both statements, and the INSERT simply does not reference it.
                sc.Parameters.AddWithValue("@SID", s.Id);
                sc.Parameters.AddWithValue("@ID", id);
                sc.Parameters.AddWithValue("@BARKOD", Kes(s.Barkod, 20));
                sc.Parameters.AddWithValue("@STOK", s.StokId);
                sc.Parameters.AddWithValue("@BIRIM", Kes(s.Birim, 15));
                sc.Parameters.AddWithValue("@MARKA", s.MarkaId > 0 ? s.MarkaId : DBNull.Value);
                // Decimal amounts, discounts and VAT are sent as double.
                sc.Parameters.AddWithValue("@FIYAT", (double)s.Fiyat);
                sc.Parameters.AddWithValue("@KDVD", s.KdvDahil == "EVET" ? "EVET" : "HAYIR");
                sc.Parameters.AddWithValue("@KDV", (double)s.Kdv);
                // A blank currency defaults to TL before the 5-character cap.
                sc.Parameters.AddWithValue("@DOVIZ", Kes(string.IsNullOrWhiteSpace(s.Doviz) ? "TL" : s.Doviz, 5));
                sc.Parameters.AddWithValue("@ACIK", Kes(s.Aciklama, 100));
                sc.Parameters.AddWithValue("@I1", (double)s.Iskonto1);
                sc.Parameters.AddWithValue("@I2", (double)s.Iskonto2);
                sc.Parameters.AddWithValue("@I3", (double)s.Iskonto3);
                sc.Parameters.AddWithValue("@MNOT", Kes(s.MarkaNot, 50));
                sc.Parameters.AddWithValue("@GRUP", s.GrupId > 0 ? s.GrupId : DBNull.Value);
                sc.ExecuteNonQuery();
            }

            // Anlaşmalı cari bayrağı
            using (var bayrak = new Microsoft.Data.SqlClient.SqlCommand(
                "UPDATE MUH_HESAP SET ANLASMAOKU=1 WHERE HESAPID=@H AND ISNULL(ANLASMAOKU,0)<>1", cn, tx))
            {
                // Sets the customer's ANLASMAOKU flag to 1 only when it is not already 1, inside
                // the same transaction.
                bayrak.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@H", a.CariId));
                bayrak.ExecuteNonQuery();
            }

            tx.Commit();
        }
        catch
        {
            // A failure rolls back the header and the lines together and rethrows, so no log entry
            // is written.
            tx.Rollback();
            throw;
        }

        // The log text is built from the in-memory values, including the count of submitted lines.
        var et = $"Cari Stok Anlaşması \\ {a.AnlasmaTuru} \\ {a.CariAdi} \\ {a.AnlasmaNo} \\ {satirlar.Count} stok";
        // A new record logs an insert, while an update logs an edit and then flushes the tracker
        // captured before the transaction.
        if (yeni) LogServis.Ekle("STOK_ANLASMA", id, et + " eklendi");
        else { LogServis.Yaz("STOK_ANLASMA", "DUZELT", et + " düzeltildi", id); izle!.DuzeltLogla(); }
        return id;
    }

    /// <summary>
    /// Soft delete that sets SIL=-2 with the delete date and user, limited to the session company.
    /// Detail lines are left untouched, and afterwards Listele shows the agreement only under a
    /// state other than Aktif or Pasif.
    /// </summary>
    public static void Sil(StokAnlasma a)
    {
        var k = Oturum.Kullanici;
        SpHelper.SorguCalistir(
            "UPDATE STOK_ANLASMA SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE ANLASMAID=@ID AND FIRMAID=@F",
            ("@ID", a.Id), ("@F", k.FirmaId), ("@U", k.NovaUserId));
        LogServis.Sil("STOK_ANLASMA", a.Id, "Cari Stok Anlaşması Silindi \\ " + a.CariAdi + " \\ " + a.AnlasmaNo);
    }

    /// <summary>
    /// Null becomes an empty string, and the result is trimmed and then cut to n characters, e.g.
    /// Kes("  ABCDEF ", 3) returns "ABC".
    /// </summary>
    private static string Kes(string? s, int n)
    {
        var t = (s ?? "").Trim();
        return t.Length <= n ? t : t[..n];
    }
}
