/*
 * Reads and writes sales quotes for the session's firm: a header row in TEKLIF, item lines in
 * TEKLIFDETAY and condition texts in TEKLIFSART, plus a firm-wide catalogue of reusable condition
 * texts in TEKLIFSARTTANIM. Firm, branch and user ids are read from Oturum.Kullanici on each call,
 * and most queries and updates filter by FIRMAID. Ekle and Guncelle both store the header total as
 * the sum of the lines' Toplam, then write lines and conditions through SatirlariYaz and
 * SartlariYaz. Guncelle replaces lines and conditions by deleting and reinserting them. Deletes
 * are soft, setting SIL to -2, and each write is followed by a LogServis call.
 */
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis;

/// <summary>
/// Teklif iş kuralları: TEKLIF / TEKLIFDETAY / TEKLIFSART / TEKLIFSARTTANIM tabloları.
/// </summary>
public static class TeklifServis
{
    /// <summary>
    /// These are read from the session on every access, not cached, so each statement uses the user
    /// logged in at call time.
    /// </summary>
    private static int FirmaId => Oturum.Kullanici.FirmaId;
    private static int SubeId => Oturum.Kullanici.SubeId;
    private static int UserId => Oturum.Kullanici.NovaUserId;

    /// <summary>
    /// Builds a WHERE fragment on the alias T, so any query using it must alias its table as T.
    /// Aktif matches SIL 0 or NULL and Pasif matches -1. Any other KayitDurum matches rows whose
    /// SIL is neither, which includes the -2 written by Sil. The fragment is spliced into SQL text
    /// but is made only from constant strings.
    /// </summary>
    private static string SilKosul(KayitDurum durum) => durum switch
    {
        KayitDurum.Aktif => "ISNULL(T.SIL,0)=0",
        KayitDurum.Pasif => "ISNULL(T.SIL,0)=-1",
        _ => "ISNULL(T.SIL,0) NOT IN (0,-1)",
    };

    public static List<TeklifBaslik> Listele(DateTime t1, DateTime t2, KayitDurum durum = KayitDurum.Aktif)
    {
        // Time parts are dropped and the end bound is the day after t2, exclusive, so the whole of
        // t2's day is included; with t1 equal to t2 the result is every quote of that one day. The
        // LEFT JOIN keeps quotes whose account row is missing.
        DataTable dt = SpHelper.SorguTablo($"""
            SELECT T.*, H.UNVANI, H.ACIKLAMA AS HESAPACIKLAMA FROM TEKLIF T WITH (NOLOCK)
               LEFT JOIN MUH_HESAP H WITH (NOLOCK) ON H.HESAPID=T.HESAPID AND H.FIRMAID=T.FIRMAID
               WHERE T.FIRMAID=@F AND {SilKosul(durum)}
                 AND T.TARIH>=@T1 AND T.TARIH<DATEADD(day,1,@T2)
               ORDER BY T.TARIH DESC, T.TEKLIFID DESC
            """, ("@F", FirmaId), ("@T1", t1.Date), ("@T2", t2.Date));
        var list = new List<TeklifBaslik>();
        foreach (DataRow r in dt.Rows)
            list.Add(new TeklifBaslik
            {
                TeklifId = r.Tam("TEKLIFID"),
                TeklifNo = r.Str("TEKLIFNO"),
                Tarih = r["TARIH"] == DBNull.Value ? DateTime.Today : Convert.ToDateTime(r["TARIH"]),
                Vade = r["VADE"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(r["VADE"]),
                HesapId = r.Tam("HESAPID"),
                Unvan = r.Str("UNVANI").Length > 0 ? r.Str("UNVANI") : r.Str("HESAPACIKLAMA"),
                Aciklama = r.Str("ACIKLAMA"),
                Doviz = r.Str("DOVIZ", "TL"),
                Kur = r.Ondalik("KUR"),
                TTutar = r.Ondalik("TTUTAR"),
                FtKesildi = r.Bool("FTKESILDI"),
                FatId = r.Tam("FATID"),
                SubeId = r.Tam("SUBEID"),
            });
        return list;
    }

    public static List<TeklifKalem> Satirlar(int teklifId)
    {
        // Lines are selected by quote id alone, in insertion order. The stored TUTAR column is not
        // read back into the model.
        DataTable dt = SpHelper.SorguTablo("SELECT * FROM TEKLIFDETAY WHERE TEKLIFID=@ID ORDER BY TEKLIFDETAYID",
            ("@ID", teklifId));
        var list = new List<TeklifKalem>();
        foreach (DataRow r in dt.Rows)
            list.Add(new TeklifKalem
            {
                StokId = r.Tam("STOKID"),
                Barkod = r.Str("BARKOD"),
                Adi = r.Str("ADI"),
                Marka = r.Str("MARKA"),
                Miktar = r.Ondalik("MIKTAR"),
                Birim = r.Str("BIRIM", "ADET"),
                BFiyat = r.Ondalik("BFIYAT"),
                KdvOran = r.Ondalik("KDVORAN"),
                KdvDahil = r.Bool("KDVDAHIL"),
            });
        return list;
    }

    public static List<TeklifSart> SartlarGetir(int teklifId)
    {
        // Sorting by SIRA, then ID keeps rows with equal SIRA in insertion order. TanimId stays
        // null for conditions not linked to a catalogue entry.
        DataTable dt = SpHelper.SorguTablo("SELECT * FROM TEKLIFSART WHERE TEKLIFID=@ID ORDER BY SIRA, ID",
            ("@ID", teklifId));
        var list = new List<TeklifSart>();
        foreach (DataRow r in dt.Rows)
            list.Add(new TeklifSart
            {
                Id = r.Tam("ID"),
                TanimId = r["TEKLIFSARTTANIMID"] == DBNull.Value ? null : r.Tam("TEKLIFSARTTANIMID"),
                Sira = r.Tam("SIRA"),
                Metin = r.Str("METIN"),
            });
        return list;
    }

    /// <summary>Yeni teklif: başlık, satırlar ve şartlar yazılır.</summary>
    public static int Ekle(TeklifBaslik b, IReadOnlyList<TeklifKalem> satirlar, IReadOnlyList<TeklifSart> sartlar)
    {
        // The INSERT and SCOPE_IDENTITY run in one batch so the new key comes back from the same
        // scope. A branch of 0 or less falls back to the session branch. SIL 0 makes the record
        // active. TTUTAR is the sum of line totals, e.g. lines of 100 and 50.25 give 150.25.
        int id = Convert.ToInt32(SpHelper.Skaler(
            """
            INSERT INTO TEKLIF (FIRMAID, SUBEID, TEKLIFNO, TARIH, VADE, HESAPID, ACIKLAMA, DOVIZ, KUR,
                     TTUTAR, SIL, ADD_DATE, ADD_USERID)
              VALUES (@F, @S, @NO, @TARIH, @VADE, @HESAP, @ACIKLAMA, @DOVIZ, @KUR, @TT, 0, GETDATE(), @U);
              SELECT CAST(SCOPE_IDENTITY() AS INT)
            """,
            ("@F", FirmaId), ("@S", b.SubeId > 0 ? b.SubeId : SubeId), ("@NO", b.TeklifNo),
            ("@TARIH", b.Tarih), ("@VADE", b.Vade ?? (object)DBNull.Value),
            ("@HESAP", b.HesapId), ("@ACIKLAMA", b.Aciklama), ("@DOVIZ", b.Doviz), ("@KUR", b.Kur),
            ("@TT", satirlar.Sum(s => s.Toplam)), ("@U", UserId)))!;
        // Lines and conditions need the new key, so they are written only after the header insert.
        SatirlariYaz(id, satirlar);
        SartlariYaz(id, sartlar);
        LogServis.Ekle("TEKLIF", id, $"Teklif Eklendi \\ {b.TeklifNo} \\ {satirlar.Sum(s => s.Toplam):N2}");
        return id;
    }

    /// <summary>
    /// Düzeltme: başlık güncellenir, satır ve şartlar silinip yeniden yazılır.
    /// </summary>
    public static void Guncelle(int teklifId, TeklifBaslik b, IReadOnlyList<TeklifKalem> satirlar, IReadOnlyList<TeklifSart> sartlar)
    {
        // The watcher is created before any change and closed with DuzeltLogla after all writes;
        // keep the update, deletes and inserts between these two calls.
        var log = LogServis.Izle("TEKLIF", "TEKLIFID", teklifId);
        // Unlike Ekle, SUBEID is written as given with no fallback to the session branch, so a
        // SubeId of 0 is stored as 0. The total is recomputed from the new lines.
        SpHelper.SorguCalistir(
            """
            UPDATE TEKLIF SET SUBEID=@S, TEKLIFNO=@NO, TARIH=@TARIH, VADE=@VADE, HESAPID=@HESAP,
                     ACIKLAMA=@ACIKLAMA, DOVIZ=@DOVIZ, KUR=@KUR, TTUTAR=@TT,
                     EDIT_DATE=GETDATE(), EDIT_USERID=@U
              WHERE TEKLIFID=@ID AND FIRMAID=@F
            """,
            ("@S", b.SubeId), ("@NO", b.TeklifNo), ("@TARIH", b.Tarih), ("@VADE", b.Vade ?? (object)DBNull.Value),
            ("@HESAP", b.HesapId), ("@ACIKLAMA", b.Aciklama), ("@DOVIZ", b.Doviz), ("@KUR", b.Kur),
            ("@TT", satirlar.Sum(s => s.Toplam)), ("@U", UserId),
            ("@ID", teklifId), ("@F", FirmaId));
        // Lines and conditions are replaced wholesale, so TEKLIFDETAYID values change on each
        // edit, and an empty list leaves the quote with no lines or conditions.
        SpHelper.SorguCalistir("DELETE FROM TEKLIFDETAY WHERE TEKLIFID=@ID", ("@ID", teklifId));
        SpHelper.SorguCalistir("DELETE FROM TEKLIFSART WHERE TEKLIFID=@ID", ("@ID", teklifId));
        SatirlariYaz(teklifId, satirlar);
        SartlariYaz(teklifId, sartlar);
        log.DuzeltLogla();
    }

    private static void SatirlariYaz(int teklifId, IReadOnlyList<TeklifKalem> satirlar)
    {
        // One INSERT per line. A StokId of 0 or less is stored as NULL, and TUTAR gets the same
        // Toplam that was summed into the header.
        foreach (TeklifKalem s in satirlar)
            SpHelper.SorguCalistir(
                """
                INSERT INTO TEKLIFDETAY (TEKLIFID, FIRMAID, STOKID, BARKOD, ADI, MARKA, MIKTAR, BIRIM,
                         BFIYAT, KDVORAN, KDVDAHIL, TUTAR)
                  VALUES (@ID, @F, @STOK, @BARKOD, @ADI, @MARKA, @MIKTAR, @BIRIM, @BFIYAT, @KDVORAN, @KDVDAHIL, @TUTAR)
                """,
                ("@ID", teklifId), ("@F", FirmaId), ("@STOK", s.StokId > 0 ? s.StokId : (object)DBNull.Value),
                ("@BARKOD", s.Barkod), ("@ADI", s.Adi), ("@MARKA", s.Marka), ("@MIKTAR", s.Miktar),
                ("@BIRIM", s.Birim), ("@BFIYAT", s.BFiyat), ("@KDVORAN", s.KdvOran), ("@KDVDAHIL", s.KdvDahil),
                ("@TUTAR", s.Toplam));
    }

    private static void SartlariYaz(int teklifId, IReadOnlyList<TeklifSart> sartlar)
    {
        // A null TanimId is stored as NULL; order and text are copied as given.
        foreach (TeklifSart s in sartlar)
            SpHelper.SorguCalistir(
                """
                INSERT INTO TEKLIFSART (TEKLIFID, FIRMAID, TEKLIFSARTTANIMID, SIRA, METIN)
                  VALUES (@ID, @F, @TANIM, @SIRA, @METIN)
                """,
                ("@ID", teklifId), ("@F", FirmaId), ("@TANIM", s.TanimId ?? (object)DBNull.Value),
                ("@SIRA", s.Sira), ("@METIN", s.Metin));
    }

    /// <summary>Silme: kayıt SIL=-2 olarak işaretlenir.</summary>
    public static void Sil(int teklifId, string teklifNo)
    {
        // SIL -2 hides the quote from both Aktif and Pasif lists; its lines and conditions are
        // left in place. teklifNo is used only in the log text.
        SpHelper.SorguCalistir("UPDATE TEKLIF SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE TEKLIFID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", teklifId), ("@F", FirmaId));
        LogServis.Sil("TEKLIF", teklifId, "Teklif Silindi \\ " + teklifNo);
    }

    /// <summary>Teklifi faturaya aktarıldı olarak işaretler.</summary>
    public static void FaturayaAktarildiIsaretle(int teklifId, int fatId)
    {
        // The prior FTKESILDI value is not checked, so a repeated call overwrites FATID with the
        // latest invoice.
        SpHelper.SorguCalistir(
            "UPDATE TEKLIF SET FTKESILDI=1, FATID=@FAT, EDIT_DATE=GETDATE(), EDIT_USERID=@U\n" +
            "              WHERE TEKLIFID=@ID AND FIRMAID=@F",
            ("@FAT", fatId), ("@U", UserId), ("@ID", teklifId), ("@F", FirmaId));
        LogServis.Yaz("TEKLIF", "FATURA", $"Faturaya aktarıldı (FATID={fatId}).", teklifId);
    }

    //----------------------- Şart tanımları (TEKLIFSARTTANIM) -----------------------

    public static List<TeklifSartTanim> SartTanimListele(KayitDurum durum)
    {
        // The shared TanimServis.SilKosul is used with an empty second argument instead of the
        // local SilKosul, whose fragment is tied to the alias T that this query lacks. ISNULL
        // turns missing SIRA and METIN into 0 and an empty string.
        DataTable dt = SpHelper.SorguTablo(
            "SELECT ID, ISNULL(SIRA,0) SIRA, ISNULL(METIN,'') METIN FROM TEKLIFSARTTANIM WITH (NOLOCK)\n" +
            $"               WHERE FIRMAID=@F AND {TanimServis.SilKosul(durum, "")}\n" +
            "               ORDER BY SIRA, ID",
            ("@F", FirmaId));
        var list = new List<TeklifSartTanim>();
        foreach (DataRow r in dt.Rows)
            list.Add(new TeklifSartTanim { Id = r.Tam("ID"), Sira = r.Tam("SIRA"), Metin = r.Str("METIN") });
        return list;
    }

    public static int SartTanimKaydet(int id, string metin, int sira)
    {
        // Text is trimmed first, so whitespace-only input is rejected like empty input.
        metin = metin.Trim();
        if (metin.Length == 0) throw new Exception("Şart metni boş olamaz.");
        // An id of 0 or less means a new catalogue entry and the new identity is returned;
        // otherwise the row is updated under the current firm and the same id is returned.
        if (id <= 0)
        {
            id = Convert.ToInt32(SpHelper.Skaler(
                """
                INSERT INTO TEKLIFSARTTANIM (FIRMAID, SIRA, METIN, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @S, @M, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)
                """,
                ("@F", FirmaId), ("@S", sira), ("@M", metin), ("@U", UserId)))!;
            LogServis.Ekle("TEKLIFSARTTANIM", id, "Teklif Şartı Eklendi \\ " + metin);
        }
        else
        {
            var log = LogServis.Izle("TEKLIFSARTTANIM", "ID", id);
            SpHelper.SorguCalistir(
                "UPDATE TEKLIFSARTTANIM SET SIRA=@S, METIN=@M, EDIT_DATE=GETDATE(), EDIT_USERID=@U\n" +
                "                  WHERE ID=@ID AND FIRMAID=@F",
                ("@S", sira), ("@M", metin), ("@U", UserId), ("@ID", id), ("@F", FirmaId));
            log.DuzeltLogla();
        }
        return id;
    }

    public static void SartTanimSil(int id, string metin)
    {
        // Soft delete like Sil. Quote conditions already copied from this entry keep their own
        // METIN in TEKLIFSART.
        SpHelper.SorguCalistir("UPDATE TEKLIFSARTTANIM SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE ID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        LogServis.Sil("TEKLIFSARTTANIM", id, "Teklif Şartı Silindi \\ " + metin);
    }

    //----------------------- Gönderen firma -----------------------

    /// <summary>Gönderen firma: SUBELER'den unvan ve şube adresi.</summary>
    public static TeklifFirmaBilgi GonderenFirmaBilgisi(int subeId)
    {
        // Any failure, including a database error, yields the same fallback as a missing row:
        // FirmaKodu as the title and empty address, phone, e-mail and web.
        try
        {
            // The branch row must belong to the session firm and not be deleted; otherwise no row
            // is returned.
            DataTable dt = SpHelper.SorguTablo(
                "SELECT TOP 1 ISNULL(YAZUNVANI,'') YAZUNVANI, ISNULL(ADRES1,'') ADRES1,\n                         ISNULL(SUBEIL,'') SUBEIL, ISNULL(SUBEILCE,'') SUBEILCE,\n                         ISNULL(SUBETEL,'') SUBETEL, ISNULL(EMAIL,'') EMAIL, ISNULL(WEB,'') WEB\n                  FROM SUBELER WITH (NOLOCK) WHERE SUBEID=@S AND FIRMAID=@F AND ISNULL(SIL,0)=0",
                ("@S", subeId), ("@F", FirmaId));
            if (dt.Rows.Count == 0)
                return new TeklifFirmaBilgi(Oturum.Kullanici.FirmaKodu, "", "", "", "");
            DataRow r = dt.Rows[0];
            // Only non-empty parts are joined, with single spaces: ADRES1 "A", SUBEILCE "" and
            // SUBEIL "B" give "A B".
            string adres = string.Join(" ", new[] { r.Str("ADRES1"), r.Str("SUBEILCE"), r.Str("SUBEIL") }
                .Where(x => x.Length > 0));
            // An empty YAZUNVANI falls back to the session's FirmaKodu.
            return new TeklifFirmaBilgi(
                r.Str("YAZUNVANI").Length > 0 ? r.Str("YAZUNVANI") : Oturum.Kullanici.FirmaKodu,
                adres, r.Str("SUBETEL"), r.Str("EMAIL"), r.Str("WEB"));
        }
        catch
        {
            return new TeklifFirmaBilgi(Oturum.Kullanici.FirmaKodu, "", "", "", "");
        }
    }
}
