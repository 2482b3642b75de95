/*
 * Keeps bank statement import data for the signed-in user's firm in the database and turns
 * statement lines into accounting vouchers (fiş). It covers column-mapping templates per bank
 * account, statement headers with their detail lines, matching each line to a counter account by
 * keyword, and filling exchange rates. Lines are then posted either as separate payment and
 * collection vouchers per day or as one offsetting (mahsup) voucher per day. The voucher builders
 * share the same order: open the header, insert its lines, then link the statement lines through
 * FisKapatVeBagla. Posting can later be undone for a whole statement or for a single line.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Satis;

public static class BankaEkstreServis
{
    /// <summary>
    /// Read again from the session on every access. Every header and template query is filtered by
    /// this firm, and the posting queries are also filtered by the current branch (SubeId).
    /// </summary>
    private static int FirmaId => Oturum.Kullanici.FirmaId;
    private static int SubeId => Oturum.Kullanici.SubeId;
    private static int UserId => Oturum.Kullanici.NovaUserId;

    public static List<BankaEkstreSablon> Sablonlar(KayitDurum durum)
    {
        List<BankaEkstreSablon> list = new List<BankaEkstreSablon>();

        // Unset column positions come back as 0 through ISNULL. The bank name falls back from
        // ACIKLAMA to UNVANI, then to an empty string. The SilKosul fragment is joined straight
        // into the SQL text and works on alias T. Newest templates come first.
        foreach (DataRow row in SpHelper.SorguTablo(@"SELECT T.BANKAEXTRETANIMID, T.BANKAID, ISNULL(H.ACIKLAMA, ISNULL(H.UNVANI,'')) BANKAADI,
                      ISNULL(T.SATIRBASLANGIC,0) SATIRBASLANGIC, ISNULL(T.TARIH,0) TARIHKOLON,
                      ISNULL(T.ACIKLAMA,0) ACIKLAMAKOLON, ISNULL(T.BELGENO,0) BELGENOKOLON, ISNULL(T.TUTAR,0) TUTARKOLON
               FROM BANKAEXTRETANIM T WITH (NOLOCK)
               LEFT JOIN MUH_HESAP H WITH (NOLOCK) ON H.HESAPID = T.BANKAID
               WHERE T.FIRMAID=@F AND " + TanimServis.SilKosul(durum, "T") + @"
               ORDER BY T.BANKAEXTRETANIMID DESC", ("@F", FirmaId)).Rows)
        {
            list.Add(new BankaEkstreSablon
            {
                Id = row.Tam("BANKAEXTRETANIMID"),
                BankaHesapId = row.Tam("BANKAID"),
                BankaHesapAdi = row.Str("BANKAADI").Trim(),
                SatirBaslangic = row.Tam("SATIRBASLANGIC"),
                TarihKolon = row.Tam("TARIHKOLON"),
                AciklamaKolon = row.Tam("ACIKLAMAKOLON"),
                BelgeNoKolon = row.Tam("BELGENOKOLON"),
                TutarKolon = row.Tam("TUTARKOLON")
            });
        }

        return list;
    }

    /// <summary>
    /// Returns null when the account has no template with SIL 0. The query has no ORDER BY, so TOP
    /// 1 does not say which row wins when more than one matches. BankaHesapAdi is not filled here.
    /// </summary>
    public static BankaEkstreSablon? SablonGetir(int bankaHesapId)
    {
        DataTable dt = SpHelper.SorguTablo(@"SELECT TOP 1 BANKAEXTRETANIMID, BANKAID, ISNULL(SATIRBASLANGIC,0) SATIRBASLANGIC,
                     ISNULL(TARIH,0) TARIHKOLON, ISNULL(ACIKLAMA,0) ACIKLAMAKOLON,
                     ISNULL(BELGENO,0) BELGENOKOLON, ISNULL(TUTAR,0) TUTARKOLON
              FROM BANKAEXTRETANIM WITH (NOLOCK)
              WHERE FIRMAID=@F AND BANKAID=@B AND ISNULL(SIL,0)=0",
            ("@F", FirmaId), ("@B", bankaHesapId));
        if (dt.Rows.Count == 0) return null;

        DataRow row = dt.Rows[0];
        return new BankaEkstreSablon
        {
            Id = row.Tam("BANKAEXTRETANIMID"),
            BankaHesapId = row.Tam("BANKAID"),
            SatirBaslangic = row.Tam("SATIRBASLANGIC"),
            TarihKolon = row.Tam("TARIHKOLON"),
            AciklamaKolon = row.Tam("ACIKLAMAKOLON"),
            BelgeNoKolon = row.Tam("BELGENOKOLON"),
            TutarKolon = row.Tam("TUTARKOLON")
        };
    }

    public static int SablonKaydet(BankaEkstreSablon x)
    {
        // The account check runs before anything is written, so an invalid template leaves the
        // database unchanged.
        if (x.BankaHesapId <= 0) throw new Exception("Banka Hesabı seçin.");

        // An Id of zero or less means a new template. The new identity comes back from
        // SCOPE_IDENTITY in the same batch as the INSERT.
        if (x.Id <= 0)
        {
            int id = Convert.ToInt32(SpHelper.Skaler(@"INSERT INTO BANKAEXTRETANIM (FIRMAID, SUBEID, BANKAID, SATIRBASLANGIC, TARIH, ACIKLAMA, BELGENO, TUTAR, SIL, AD_DATE, ADD_USERID)
                  VALUES (@F, @S, @B, @SB, @T, @A, @BN, @TU, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                ("@F", FirmaId), ("@S", SubeId), ("@B", x.BankaHesapId), ("@SB", x.SatirBaslangic), ("@T", x.TarihKolon),
                ("@A", x.AciklamaKolon), ("@BN", x.BelgeNoKolon), ("@TU", x.TutarKolon), ("@U", UserId)));

            LogServis.Ekle("BANKAEXTRETANIM", id, $"Banka Ekstre Şablonu Eklendi \\ Banka Hesap {x.BankaHesapId}");
            return id;
        }

        // The tracker is created before the UPDATE and DuzeltLogla is called after it. Keep any
        // new write to this row between those two calls.
        LogIzleme log = LogServis.Izle("BANKAEXTRETANIM", "BANKAEXTRETANIMID", x.Id);
        SpHelper.SorguCalistir(@"UPDATE BANKAEXTRETANIM SET BANKAID=@B, SATIRBASLANGIC=@SB, TARIH=@T, ACIKLAMA=@A, BELGENO=@BN, TUTAR=@TU,
                     EDIT_DATE=GETDATE(), EDIT_USERID=@U
              WHERE BANKAEXTRETANIMID=@ID AND FIRMAID=@F",
            ("@B", x.BankaHesapId), ("@SB", x.SatirBaslangic), ("@T", x.TarihKolon), ("@A", x.AciklamaKolon),
            ("@BN", x.BelgeNoKolon), ("@TU", x.TutarKolon), ("@U", UserId), ("@ID", x.Id), ("@F", FirmaId));
        log.DuzeltLogla();
        return x.Id;
    }

    public static void SablonSil(int id, string bankaAdi)
    {
        // This is a soft delete. SIL is set to -2 and the row stays, so SablonGetir (which
        // requires SIL 0) no longer finds it.
        SpHelper.SorguCalistir("UPDATE BANKAEXTRETANIM SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE BANKAEXTRETANIMID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        LogServis.Sil("BANKAEXTRETANIM", id, "Banka Ekstre Şablonu Silindi \\ " + bankaAdi);
    }

    // ---- Ekstre banka hesapları ----
    public static List<FisHesap> BankaHesaplari()
    {
        // Currency is defaulted twice. A NULL becomes 'TL' in SQL, and a value that is blank after
        // trimming becomes "TL" in C#. For example, '  ' trims to '', which ISNULL does not
        // replace, so the C# length check turns it into "TL".
        DataTable dt = SpHelper.SorguTablo(@"SELECT HESAPID, LTRIM(RTRIM(ISNULL(KODU,''))) AS KODU,
                     ISNULL(ACIKLAMA, ISNULL(UNVANI,'')) AS ADI,
                     LTRIM(RTRIM(ISNULL(DOVIZ,'TL'))) AS DOVIZ
              FROM MUH_HESAP WITH (NOLOCK)
              WHERE FIRMAID=@F AND HESAPTIPID IN (102,108) AND ISNULL(SIL,0)=0
              ORDER BY ACIKLAMA", ("@F", FirmaId));
        var list = new List<FisHesap>();
        foreach (DataRow r in dt.Rows)
        {
            list.Add(new FisHesap(
                r.Tam("HESAPID"), r.Str("KODU"), r.Str("ADI").Trim(),
                r.Str("DOVIZ").Length > 0 ? r.Str("DOVIZ") : "TL"));
        }
        return list;
    }

    public static List<BankaEkstre> Ekstreler(KayitDurum durum)
    {
        var list = new List<BankaEkstre>();
        // Both account joins are LEFT JOINs, so a header keeps its row even when its bank or
        // sub-account record is missing. Codes and names then come back empty.
        DataTable dt = SpHelper.SorguTablo(@"SELECT E.ID, E.HESAPID, LTRIM(RTRIM(ISNULL(H.KODU,''))) HKODU,
                      ISNULL(H.ACIKLAMA, ISNULL(H.UNVANI,'')) HADI,
                      E.ALTCARIID, LTRIM(RTRIM(ISNULL(AC.KODU,''))) ACKODU, ISNULL(AC.ACIKLAMA, ISNULL(AC.UNVANI,'')) ACADI,
                      ISNULL(E.ACIKLAMA,'') ACIKLAMA, E.TARIHBAS, E.TARIHSON, ISNULL(E.MASRAF,0) MASRAF,
                      ISNULL(E.OZELKOD1,'') OZELKOD1, ISNULL(E.OZELKOD2,'') OZELKOD2, ISNULL(E.DOVIZ,'TL') DOVIZ
               FROM MUH_BANKAEKSTRE E WITH (NOLOCK)
               LEFT JOIN MUH_HESAP H WITH (NOLOCK) ON H.HESAPID = E.HESAPID
               LEFT JOIN MUH_HESAP AC WITH (NOLOCK) ON AC.HESAPID = E.ALTCARIID
               WHERE E.FIRMAID=@F AND " + TanimServis.SilKosul(durum, "E") + @"
               ORDER BY E.ID DESC", ("@F", FirmaId));
        foreach (DataRow r in dt.Rows)
        {
            list.Add(new BankaEkstre
            {
                Id = r.Tam("ID"), HesapId = r.Tam("HESAPID"),
                HesapKodu = r.Str("HKODU"), HesapAdi = r.Str("HADI").Trim(),
                AltCariId = r["ALTCARIID"] == DBNull.Value ? null : r.Tam("ALTCARIID"),
                AltCariKodu = r.Str("ACKODU"), AltCariAdi = r.Str("ACADI").Trim(),
                Aciklama = r.Str("ACIKLAMA"),
                TarihBas = Convert.ToDateTime(r["TARIHBAS"]), TarihSon = Convert.ToDateTime(r["TARIHSON"]),
                Masraf = r.Ondalik("MASRAF"), OzelKod1 = r.Str("OZELKOD1"), OzelKod2 = r.Str("OZELKOD2"),
                Doviz = r.Str("DOVIZ")
            });
        }
        return list;
    }

    public static BankaEkstre? Getir(int id)
    {
        DataTable dt = SpHelper.SorguTablo(@"SELECT E.ID, E.HESAPID, LTRIM(RTRIM(ISNULL(H.KODU,''))) HKODU,
                     ISNULL(H.ACIKLAMA, ISNULL(H.UNVANI,'')) HADI,
                     E.ALTCARIID, LTRIM(RTRIM(ISNULL(AC.KODU,''))) ACKODU, ISNULL(AC.ACIKLAMA, ISNULL(AC.UNVANI,'')) ACADI,
                     ISNULL(E.ACIKLAMA,'') ACIKLAMA, E.TARIHBAS, E.TARIHSON, ISNULL(E.MASRAF,0) MASRAF,
                     ISNULL(E.OZELKOD1,'') OZELKOD1, ISNULL(E.OZELKOD2,'') OZELKOD2, ISNULL(E.DOVIZ,'TL') DOVIZ
              FROM MUH_BANKAEKSTRE E WITH (NOLOCK)
              LEFT JOIN MUH_HESAP H WITH (NOLOCK) ON H.HESAPID = E.HESAPID
              LEFT JOIN MUH_HESAP AC WITH (NOLOCK) ON AC.HESAPID = E.ALTCARIID
              WHERE E.ID=@ID AND E.FIRMAID=@F", ("@ID", id), ("@F", FirmaId));
        // The firm filter applies to the header only. When the header is not found, the detail
        // lines are never read.
        if (dt.Rows.Count == 0) return null;

        DataRow r = dt.Rows[0];
        var e = new BankaEkstre
        {
            Id = r.Tam("ID"), HesapId = r.Tam("HESAPID"),
            HesapKodu = r.Str("HKODU"), HesapAdi = r.Str("HADI").Trim(),
            AltCariId = r["ALTCARIID"] == DBNull.Value ? null : r.Tam("ALTCARIID"),
            AltCariKodu = r.Str("ACKODU"), AltCariAdi = r.Str("ACADI").Trim(),
            Aciklama = r.Str("ACIKLAMA"),
            TarihBas = Convert.ToDateTime(r["TARIHBAS"]), TarihSon = Convert.ToDateTime(r["TARIHSON"]),
            Masraf = r.Ondalik("MASRAF"), OzelKod1 = r.Str("OZELKOD1"), OzelKod2 = r.Str("OZELKOD2"),
            Doviz = r.Str("DOVIZ")
        };

        // Lines are ordered by date, then by id, so the list follows statement order. Rate
        // defaults to 1 and currency to 'TL' when they are NULL.
        foreach (DataRow d in SpHelper.SorguTablo(@"SELECT D.ID, D.TARIH, ISNULL(D.ACIKLAMA,'') ACIKLAMA, ISNULL(D.BELGENO,'') BELGENO, ISNULL(D.TUTAR,0) TUTAR,
                     ISNULL(D.ANAHTAR,'') ANAHTAR, D.KARSIHESAPID, LTRIM(RTRIM(ISNULL(KH.KODU,''))) KHKODU,
                     ISNULL(KH.ACIKLAMA, ISNULL(KH.UNVANI,'')) KHADI, ISNULL(D.KUR,1) KUR, ISNULL(D.SDOVIZ,'TL') SDOVIZ,
                     ISNULL(D.AKTARMA,0) AKTARMA, D.FISID, D.FISUUID, ISNULL(D.FISACIKLAMA,'') FISACIKLAMA
              FROM MUH_BANKAEKSTRE_DETAY D WITH (NOLOCK)
              LEFT JOIN MUH_HESAP KH WITH (NOLOCK) ON KH.HESAPID = D.KARSIHESAPID
              WHERE D.BANKAEKSTREID=@ID
              ORDER BY D.TARIH, D.ID", ("@ID", id)).Rows)
        {
            // AKTARMA is read as nonzero = true. FISID and FISUUID stay null when the line has no
            // voucher yet.
            e.Detaylar.Add(new BankaEkstreDetay
            {
                Id = d.Tam("ID"), BankaEkstreId = id, Tarih = Convert.ToDateTime(d["TARIH"]),
                Aciklama = d.Str("ACIKLAMA"), BelgeNo = d.Str("BELGENO"), Tutar = d.Ondalik("TUTAR"),
                Anahtar = d.Str("ANAHTAR"),
                KarsiHesapId = d["KARSIHESAPID"] == DBNull.Value ? null : d.Tam("KARSIHESAPID"),
                KarsiHesapKodu = d.Str("KHKODU"), KarsiHesapAdi = d.Str("KHADI").Trim(),
                Kur = d.Ondalik("KUR"), SDoviz = d.Str("SDOVIZ"), Aktarma = d.Tam("AKTARMA") != 0,
                FisId = d["FISID"] == DBNull.Value ? null : d.Tam("FISID"),
                FisUuid = d["FISUUID"] == DBNull.Value ? null : (Guid)d["FISUUID"],
                FisAciklama = d.Str("FISACIKLAMA")
            });
        }
        return e;
    }

    public static int Kaydet(BankaEkstre e)
    {
        // The account check runs before the header or any line is written.
        if (e.HesapId <= 0) throw new Exception("Banka Hesabı seçin.");

        if (e.Id <= 0)
        {
            object? id = SpHelper.Skaler(@"INSERT INTO MUH_BANKAEKSTRE (FIRMAID, SUBEID, HESAPID, ACIKLAMA, TARIHBAS, TARIHSON, MASRAF, ALTCARIID,
                         OZELKOD1, OZELKOD2, DOVIZ, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @S, @H, @A, @TB, @TS, @M, @AC, @OK1, @OK2, @D, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                ("@F", FirmaId), ("@S", SubeId), ("@H", e.HesapId), ("@A", e.Aciklama), ("@TB", e.TarihBas), ("@TS", e.TarihSon),
                ("@M", e.Masraf), ("@AC", (object?)e.AltCariId ?? DBNull.Value), ("@OK1", e.OzelKod1), ("@OK2", e.OzelKod2), ("@D", e.Doviz), ("@U", UserId));
            // The new id is written back onto the object so the detail inserts below can use it,
            // and so a second save updates instead of inserting.
            e.Id = Convert.ToInt32(id);
            LogServis.Ekle("MUH_BANKAEKSTRE", e.Id, $"Banka Ekstre Eklendi \\ {e.HesapAdi} \\ {e.TarihBas:dd.MM.yyyy}-{e.TarihSon:dd.MM.yyyy}");
        }
        else
        {
            LogIzleme log = LogServis.Izle("MUH_BANKAEKSTRE", "ID", e.Id);
            SpHelper.SorguCalistir(@"UPDATE MUH_BANKAEKSTRE SET HESAPID=@H, ACIKLAMA=@A, TARIHBAS=@TB, TARIHSON=@TS, MASRAF=@M, ALTCARIID=@AC,
                         OZELKOD1=@OK1, OZELKOD2=@OK2, DOVIZ=@D, EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE ID=@ID AND FIRMAID=@F",
                ("@H", e.HesapId), ("@A", e.Aciklama), ("@TB", e.TarihBas), ("@TS", e.TarihSon), ("@M", e.Masraf),
                ("@AC", (object?)e.AltCariId ?? DBNull.Value), ("@OK1", e.OzelKod1), ("@OK2", e.OzelKod2), ("@D", e.Doviz),
                ("@U", UserId), ("@ID", e.Id), ("@F", FirmaId));
            log.DuzeltLogla();
        }

        // detaylar
        var mevcutId = new List<int>();
        // Snapshot of the line ids now stored for this statement. Every id still in this list
        // after the loop was dropped by the caller.
        foreach (DataRow r in SpHelper.SorguTablo("SELECT ID FROM MUH_BANKAEKSTRE_DETAY WHERE BANKAEKSTREID=@ID", ("@ID", e.Id)).Rows)
            mevcutId.Add(Convert.ToInt32(r["ID"]));

        foreach (var d in e.Detaylar)
        {
            // The description is cut to 250 characters and the document number to 50 before
            // writing. The caller's line objects are changed too.
            if (d.Aciklama.Length > 250) d.Aciklama = d.Aciklama.Substring(0, 250);
            if (d.BelgeNo.Length > 50) d.BelgeNo = d.BelgeNo.Substring(0, 50);
            // Lines with no id are inserted, and their new id is stored back on the object.
            if (d.Id <= 0)
            {
                object? x = SpHelper.Skaler(@"INSERT INTO MUH_BANKAEKSTRE_DETAY (BANKAEKSTREID, SUBEID, TARIH, ACIKLAMA, BELGENO, TUTAR, ANAHTAR,
                             KARSIHESAPID, KUR, SDOVIZ, AKTARMA, FISACIKLAMA)
                      VALUES (@EID, @S, @T, @A, @BN, @TU, @AN, @KH, @KUR, @SD, @AK, @FA);
                      SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    ("@EID", e.Id), ("@S", SubeId), ("@T", d.Tarih), ("@A", d.Aciklama), ("@BN", d.BelgeNo), ("@TU", d.Tutar),
                    ("@AN", d.Anahtar), ("@KH", (object?)d.KarsiHesapId ?? DBNull.Value), ("@KUR", d.Kur), ("@SD", d.SDoviz), ("@AK", d.Aktarma), ("@FA", d.FisAciklama));
                d.Id = Convert.ToInt32(x);
            }
            else
            {
                // Removing the id marks the line as still present, so the delete loop below spares
                // it.
                mevcutId.Remove(d.Id);
                SpHelper.SorguCalistir(@"UPDATE MUH_BANKAEKSTRE_DETAY SET TARIH=@T, ACIKLAMA=@A, BELGENO=@BN, TUTAR=@TU, ANAHTAR=@AN,
                             KARSIHESAPID=@KH, KUR=@KUR, SDOVIZ=@SD, AKTARMA=@AK, FISACIKLAMA=@FA
                      WHERE ID=@ID AND BANKAEKSTREID=@EID",
                    ("@T", d.Tarih), ("@A", d.Aciklama), ("@BN", d.BelgeNo), ("@TU", d.Tutar), ("@AN", d.Anahtar),
                    ("@KH", (object?)d.KarsiHesapId ?? DBNull.Value), ("@KUR", d.Kur), ("@SD", d.SDoviz), ("@AK", d.Aktarma), ("@FA", d.FisAciklama),
                    ("@ID", d.Id), ("@EID", e.Id));
            }
        }

        foreach (int did in mevcutId)
        {
            // fişi olmayan satırlar silinir
            SpHelper.SorguCalistir("DELETE FROM MUH_BANKAEKSTRE_DETAY WHERE ID=@ID AND BANKAEKSTREID=@EID AND ISNULL(FISID,0)=0",
                ("@ID", did), ("@EID", e.Id));
        }

        return e.Id;
    }

    public static void Sil(int id, string ozet)
    {
        // Only the header is soft-deleted. Its lines and any vouchers linked to them are left as
        // they are.
        SpHelper.SorguCalistir("UPDATE MUH_BANKAEKSTRE SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE ID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        LogServis.Sil("MUH_BANKAEKSTRE", id, "Banka Ekstre Silindi \\ " + ozet);
    }

    // ========== OTOMATİK ==========
    public static void HesaplariBul(int ekstreId)
    {
        // Fills only the lines of this statement that have a description and no counter account
        // yet. The source is the most recent line (highest ID) in the same branch, from any
        // statement, whose non-empty ANAHTAR appears in the description and which already has a
        // counter account. Example: key 'KIRA' matches 'OCAK KIRA ODEME' because CHARINDEX is
        // above 0. When nothing matches, the subquery yields NULL and the line stays unassigned.
        SpHelper.SorguCalistir(@"UPDATE MUH_BANKAEKSTRE_DETAY
                 SET KARSIHESAPID = (SELECT TOP 1 X.KARSIHESAPID FROM MUH_BANKAEKSTRE_DETAY X
                     WHERE X.SUBEID=@S AND ISNULL(X.ANAHTAR,'')<>'' AND X.KARSIHESAPID IS NOT NULL
                       AND CHARINDEX(X.ANAHTAR, MUH_BANKAEKSTRE_DETAY.ACIKLAMA)>0
                     ORDER BY X.ID DESC)
               WHERE SUBEID=@S AND ISNULL(ACIKLAMA,'')<>'' AND KARSIHESAPID IS NULL AND BANKAEKSTREID=@EID",
            ("@S", SubeId), ("@EID", ekstreId));
    }

    public static void KurBul(BankaEkstre e)
    {
        // TL statements keep their stored rates.
        if (e.Doviz == "TL") return;
        // Dates come from the in-memory lines, but the update goes to the database. Save the lines
        // with Kaydet first, or there is nothing to update.
        foreach (DateTime t in e.Detaylar.Select(d => d.Tarih.Date).Distinct())
        {
            Dictionary<string, (decimal Alis, decimal Satis)> m;
            // A failed rate lookup skips that day only. Its lines keep their current rate.
            try { m = TcmbKur.Getir(t, e.Doviz); } catch { continue; }
            // A day is also skipped when the currency is missing from the result or the buying
            // rate is zero or negative.
            if (!m.TryGetValue(e.Doviz, out var k) || k.Alis <= 0) continue;

            // Writes the buying rate to every line of the statement on that date, including lines
            // that are already posted.
            SpHelper.SorguCalistir(@"UPDATE MUH_BANKAEKSTRE_DETAY SET KUR=@K
                  FROM MUH_BANKAEKSTRE_DETAY D INNER JOIN MUH_BANKAEKSTRE E ON D.BANKAEKSTREID=E.ID
                  WHERE E.ID=@EID AND CAST(D.TARIH AS DATE)=@T",
                ("@K", k.Alis), ("@EID", e.Id), ("@T", t));
        }
    }

    /// <summary>
    /// The order of these columns must match the SELECT list in BankaFisiOlustur one to one.
    /// MahsupFisiOlustur keeps its own identical list.
    /// </summary>
    const string HesapIslemKolonlari =
        "FISID,ALTCARIID,HESAPID,ACIKLAMA,BORC,ALACAK,KUR,DOVIZ,DBORC,DALACAK,TUTAR,DTUTAR," +
        "MASMERID,PROJEID,BANKAEKSTREDETAYID,OZELKOD1,OZELKOD2,SILINDI,BELGETURU,BELGETARIH,BELGENO," +
        "ODEMEYONTEMI,BELGEACIKLAMA";

    public static void FisleriOlustur(BankaEkstre e, bool mahsupModu)
    {
        // Runs before any voucher is opened, over the counter accounts of unposted, non-AKTARMA
        // lines plus the statement's bank account. If it throws, nothing is written.
        CariServis.UcHesapZorunlu(e.Detaylar.Where(d => d.FisId == null && !d.Aktarma).Select(d => d.KarsiHesapId).Append(e.HesapId));

        // Days are taken from in-memory lines with no voucher, a counter account above 0 and
        // AKTARMA off, and are processed in date order. Each builder then checks the database
        // itself for that day.
        foreach (DateTime gun in e.Detaylar.Where(d => d.FisId == null && ((d.KarsiHesapId ?? 0) > 0) && !d.Aktarma).Select(d => d.Tarih.Date).Distinct().OrderBy(x => x).ToList())
        {
            // Mahsup mode makes one voucher per day. The other mode makes up to two per day: a
            // payment voucher for negative amounts and a collection voucher for positive ones.
            if (mahsupModu) MahsupFisiOlustur(e, gun);
            else { BankaFisiOlustur(e, gun, true); BankaFisiOlustur(e, gun, false); }
        }
    }

    private static void BankaFisiOlustur(BankaEkstre e, DateTime gun, bool borc)
    {
        // A zero amount matches neither condition, so such lines are never posted.
        string koşul = borc ? "TUTAR < 0" : "TUTAR > 0";
        // The count check stops an empty voucher header from being created for a day that has no
        // lines on this side.
        if (Convert.ToInt32(SpHelper.Skaler(@"SELECT COUNT(*) FROM MUH_BANKAEKSTRE_DETAY WHERE SUBEID=@S AND ISNULL(AKTARMA,0)=0
               AND KARSIHESAPID IS NOT NULL AND FISID IS NULL AND BANKAEKSTREID=@EID
               AND CAST(TARIH AS DATE)=@T AND " + koşul,
            ("@S", SubeId), ("@EID", e.Id), ("@T", gun))) == 0) return;

        int fisTurId = borc ? 4 : 3;
        string fisTuru = borc ? "Bankadan Ödeme" : "Bankaya Tahsilat";
        Guid fisUuid = Guid.NewGuid();

        // The bank account goes onto the voucher header as FISHESAPID. Only the counter-account
        // lines are inserted below.
        int fisId = FisAc(e, gun, fisUuid, fisTurId, fisTuru, e.HesapId, e.AltCariId);

        // Payments debit the counter account and collections credit it. Example: TUTAR -150 with
        // KUR 30 gives BORC 4500, DBORC 150, TUTAR 4500 and DTUTAR 150.
        string borcIfade = borc ? "ABS(TUTAR)*KUR" : "0.00";
        string alacakIfade = borc ? "0.00" : "ABS(TUTAR)*KUR";
        string dborcIfade = borc ? "ABS(TUTAR)" : "0.00";
        string dalacakIfade = borc ? "0.00" : "ABS(TUTAR)";

        // The filter repeats the count query above, so the lines inserted are exactly the lines
        // that were counted.
        SpHelper.SorguCalistir(@"INSERT INTO MUH_HESAPISL(" + HesapIslemKolonlari + $@")
               SELECT @FISID, ALTCARIID, KARSIHESAPID, ISNULL(NULLIF(FISACIKLAMA,''), ACIKLAMA),
                      {borcIfade}, {alacakIfade}, KUR, @DOVIZ, {dborcIfade}, {dalacakIfade}, ABS(TUTAR)*KUR, ABS(TUTAR),
                      MASMERID, PROJEID, ID, OZELKOD1, OZELKOD2, 0, -1, @TARIH, BELGENO, 'BANKA', 'Muhasebe Fişi'
               FROM MUH_BANKAEKSTRE_DETAY
               WHERE SUBEID=@SUBE AND ISNULL(AKTARMA,0)=0 AND KARSIHESAPID IS NOT NULL AND FISID IS NULL
                 AND BANKAEKSTREID=@EID AND CAST(TARIH AS DATE)=@GUN AND " + koşul,
            ("@FISID", fisId), ("@DOVIZ", e.Doviz), ("@TARIH", gun), ("@SUBE", SubeId), ("@EID", e.Id), ("@GUN", gun));

        // Totals and line links are written only after the insert, because FisKapatVeBagla finds
        // the lines through the new voucher's rows.
        FisKapatVeBagla(e.Id, fisId, fisUuid);
    }

    /// <summary>
    /// Mahsup fişi: her hareket için ekstre hesabı ve karşı hesap karşılıklı kaydedilir (fiş türü 41).
    /// </summary>
    private static void MahsupFisiOlustur(BankaEkstre e, DateTime gun)
    {
        // Without unposted lines for the day, no header is opened.
        if (Convert.ToInt32(SpHelper.Skaler(@"SELECT COUNT(*) FROM MUH_BANKAEKSTRE_DETAY WHERE SUBEID=@S AND ISNULL(AKTARMA,0)=0
              AND KARSIHESAPID IS NOT NULL AND FISID IS NULL AND BANKAEKSTREID=@EID AND CAST(TARIH AS DATE)=@T",
            ("@S", SubeId), ("@EID", e.Id), ("@T", gun))) == 0) return;

        Guid fisUuid = Guid.NewGuid();
        // The mahsup header has no header account and no sub-account. Both sides are written as
        // separate lines.
        int fisId = FisAc(e, gun, fisUuid, 41, "Mahsup", null, null);

        // Same columns as HesapIslemKolonlari, in the same order.
        const string kolon = "FISID,ALTCARIID,HESAPID,ACIKLAMA,BORC,ALACAK,KUR,DOVIZ,DBORC,DALACAK,TUTAR,DTUTAR," +
                             "MASMERID,PROJEID,BANKAEKSTREDETAYID,OZELKOD1,OZELKOD2,SILINDI,BELGETURU,BELGETARIH,BELGENO,ODEMEYONTEMI,BELGEACIKLAMA";

        // Ekstre hesabı ALACAK
        SpHelper.SorguCalistir(@"INSERT INTO MUH_HESAPISL(" + kolon + @")
               SELECT @FISID, @ALTCARI, @BANKA, ISNULL(NULLIF(D.FISACIKLAMA,''), D.ACIKLAMA),
                      0.00, ABS(D.TUTAR)*D.KUR, (CASE WHEN @DOVIZ='TL' THEN 1 ELSE D.KUR END), @DOVIZ,
                      0.00, ABS(D.TUTAR), ABS(D.TUTAR)*D.KUR, ABS(D.TUTAR),
                      D.MASMERID, D.PROJEID, D.ID, D.OZELKOD1, D.OZELKOD2, 0, -1, @TARIH, D.BELGENO, 'BANKA', 'Muhasebe Fişi'
               FROM MUH_BANKAEKSTRE_DETAY D
               WHERE D.SUBEID=@SUBE AND ISNULL(D.AKTARMA,0)=0 AND D.KARSIHESAPID IS NOT NULL AND D.FISID IS NULL
                 AND D.BANKAEKSTREID=@EID AND CAST(D.TARIH AS DATE)=@GUN AND D.TUTAR < 0",
            ("@FISID", fisId), ("@ALTCARI", (object?)e.AltCariId ?? DBNull.Value), ("@BANKA", e.HesapId),
            ("@DOVIZ", e.Doviz), ("@TARIH", gun), ("@SUBE", SubeId), ("@EID", e.Id), ("@GUN", gun));

        // The matching counter line for each payment is a debit, using the line's own rate and
        // currency (SDOVIZ).
        SpHelper.SorguCalistir(@"INSERT INTO MUH_HESAPISL(" + kolon + @")
               SELECT @FISID, D.ALTCARIID, D.KARSIHESAPID, ISNULL(NULLIF(D.FISACIKLAMA,''), D.ACIKLAMA),
                      ABS(D.TUTAR)*D.KUR, 0.00, D.KUR, D.SDOVIZ, ABS(D.TUTAR), 0.00, ABS(D.TUTAR)*D.KUR, ABS(D.TUTAR),
                      D.MASMERID, D.PROJEID, D.ID, D.OZELKOD1, D.OZELKOD2, 0, -1, @TARIH, D.BELGENO, 'BANKA', 'Muhasebe Fişi'
               FROM MUH_BANKAEKSTRE_DETAY D
               WHERE D.SUBEID=@SUBE AND ISNULL(D.AKTARMA,0)=0 AND D.KARSIHESAPID IS NOT NULL AND D.FISID IS NULL
                 AND D.BANKAEKSTREID=@EID AND CAST(D.TARIH AS DATE)=@GUN AND D.TUTAR < 0",
            ("@FISID", fisId), ("@TARIH", gun), ("@SUBE", SubeId), ("@EID", e.Id), ("@GUN", gun));

        // For receipts (TUTAR > 0), the bank line is debited. Example: TUTAR 200 at KUR 1 gives a
        // bank BORC of 200 and a counter ALACAK of 200.
        SpHelper.SorguCalistir(@"INSERT INTO MUH_HESAPISL(" + kolon + @")
               SELECT @FISID, @ALTCARI, @BANKA, ISNULL(NULLIF(D.FISACIKLAMA,''), D.ACIKLAMA),
                      ABS(D.TUTAR)*D.KUR, 0.00, (CASE WHEN @DOVIZ='TL' THEN 1 ELSE D.KUR END), @DOVIZ,
                      ABS(D.TUTAR), 0.00, ABS(D.TUTAR)*D.KUR, ABS(D.TUTAR),
                      D.MASMERID, D.PROJEID, D.ID, D.OZELKOD1, D.OZELKOD2, 0, -1, @TARIH, D.BELGENO, 'BANKA', 'Muhasebe Fişi'
               FROM MUH_BANKAEKSTRE_DETAY D
               WHERE D.SUBEID=@SUBE AND ISNULL(D.AKTARMA,0)=0 AND D.KARSIHESAPID IS NOT NULL AND D.FISID IS NULL
                 AND D.BANKAEKSTREID=@EID AND CAST(D.TARIH AS DATE)=@GUN AND D.TUTAR > 0",
            ("@FISID", fisId), ("@ALTCARI", (object?)e.AltCariId ?? DBNull.Value), ("@BANKA", e.HesapId),
            ("@DOVIZ", e.Doviz), ("@TARIH", gun), ("@SUBE", SubeId), ("@EID", e.Id), ("@GUN", gun));

        // The counter line for each receipt is a credit. The voucher TOPLAM then adds both lines,
        // so the 200 example totals 400.
        SpHelper.SorguCalistir(@"INSERT INTO MUH_HESAPISL(" + kolon + @")
               SELECT @FISID, D.ALTCARIID, D.KARSIHESAPID, ISNULL(NULLIF(D.FISACIKLAMA,''), D.ACIKLAMA),
                      0.00, ABS(D.TUTAR)*D.KUR, D.KUR, D.SDOVIZ, 0.00, ABS(D.TUTAR), ABS(D.TUTAR)*D.KUR, ABS(D.TUTAR),
                      D.MASMERID, D.PROJEID, D.ID, D.OZELKOD1, D.OZELKOD2, 0, -1, @TARIH, D.BELGENO, 'BANKA', 'Muhasebe Fişi'
               FROM MUH_BANKAEKSTRE_DETAY D
               WHERE D.SUBEID=@SUBE AND ISNULL(D.AKTARMA,0)=0 AND D.KARSIHESAPID IS NOT NULL AND D.FISID IS NULL
                 AND D.BANKAEKSTREID=@EID AND CAST(D.TARIH AS DATE)=@GUN AND D.TUTAR > 0",
            ("@FISID", fisId), ("@TARIH", gun), ("@SUBE", SubeId), ("@EID", e.Id), ("@GUN", gun));

        // All four inserts filter on FISID IS NULL, and FISID is set only here. Linking earlier
        // would leave the later inserts with no lines. AKTARMA is also set to 0 on the linked
        // lines.
        FisKapatVeBagla(e.Id, fisId, fisUuid, aktarmaSifirla: true);
    }

    /// <summary>Muhasebe fişi açar ve fiş numarasını döndürür.</summary>
    private static int FisAc(BankaEkstre e, DateTime gun, Guid fisUuid, int fisTurId, string fisTuru, int? fisHesapId, int? altCariId)
    {
        // The number always comes from the "Mahsup" sequence for that branch and date, whatever
        // the voucher type. A null result becomes an empty string.
        string fisNo = Convert.ToString(SpHelper.Skaler("SELECT dbo.FNMUH_FISNO_VER(@S, @T, @TARIH)", ("@S", SubeId), ("@T", "Mahsup"), ("@TARIH", gun))) ?? "";
        // The header starts with zero totals and rate 1. FisKapatVeBagla fills in the real totals
        // afterwards.
        SpHelper.SorguCalistir(@"INSERT INTO MUH_FIS (FISUUID, FISHESAPID, ALTCARIID, TARIH, FISNO, FISTURU, FISTURID, ACIKLAMA, OZELKOD1,
                     FIRMAID, SUBEID, ENTKAYNAK, ADD_USERID, ADD_DATE, TOPLAM, DTOPLAM, PASIF, FISDURUMID, DOVIZ, KUR,
                     BELGENO, BELGEACIKLAMA, ODEMEYONTEMI, BELGETURU, DETAYLIENTEGRE)
              VALUES (@UUID, @FH, @AC, @TARIH, @FISNO, @FTURU, @FTURID, 'Günlük Banka İşlemleri', '',
                     @F, @S, 'BankaEkstreOku', @U, GETDATE(), 0, 0, 0, 0, @DOVIZ, 1, '', 'Muhasebe Fişi', 'BANKA', -1, 1)",
            ("@UUID", fisUuid), ("@FH", (object?)fisHesapId ?? DBNull.Value), ("@AC", (object?)altCariId ?? DBNull.Value),
            ("@TARIH", gun), ("@FISNO", fisNo), ("@FTURU", fisTuru), ("@FTURID", fisTurId),
            ("@F", FirmaId), ("@S", SubeId), ("@U", UserId), ("@DOVIZ", e.Doviz));

        // The INSERT does not return the identity, so the id is read back by the fresh Guid, which
        // only this header carries.
        object? id = SpHelper.Skaler("SELECT FISID FROM MUH_FIS WHERE FISUUID=@UUID", ("@UUID", fisUuid));
        return Convert.ToInt32(id);
    }

    private static void FisKapatVeBagla(int ekstreId, int fisId, Guid fisUuid, bool aktarmaSifirla = false)
    {
        // Totals are sums of TUTAR and DTUTAR over lines not marked SILINDI.
        SpHelper.SorguCalistir(@"UPDATE MUH_FIS SET TOPLAM=(SELECT SUM(ISNULL(TUTAR,0)) FROM MUH_HESAPISL WHERE ISNULL(SILINDI,0)=0 AND FISID=@FID),
                     DTOPLAM=(SELECT SUM(ISNULL(DTUTAR,0)) FROM MUH_HESAPISL WHERE ISNULL(SILINDI,0)=0 AND FISID=@FID)
              WHERE FISID=@FID", ("@FID", fisId));

        string ak = aktarmaSifirla ? ", AKTARMA=0" : "";
        // Statement lines are linked when some voucher line points to them through
        // BANKAEKSTREDETAYID. The EID filter keeps the link to this statement.
        SpHelper.SorguCalistir(@"UPDATE MUH_BANKAEKSTRE_DETAY SET FISID=@FID, FISUUID=@UUID" + ak + @"
               WHERE BANKAEKSTREID=@EID AND ID IN (SELECT BANKAEKSTREDETAYID FROM MUH_HESAPISL WHERE FISID=@FID)",
            ("@FID", fisId), ("@UUID", fisUuid), ("@EID", ekstreId));
    }

    public static void FisleriSil(int ekstreId)
    {
        // Vouchers are marked deleted first, because the subquery finds them through FISID links
        // that the next statement clears. Their HESAPISL lines are not changed.
        SpHelper.SorguCalistir(@"UPDATE MUH_FIS SET FISDURUMID=-2, SIL=-2, OZELKOD4='GERIALINDI', DEL_DATE=GETDATE(), DEL_USERID=@U
              WHERE FIRMAID=@F AND FISID IN (SELECT FISID FROM MUH_BANKAEKSTRE_DETAY WHERE BANKAEKSTREID=@EID AND FISID IS NOT NULL)",
            ("@U", UserId), ("@F", FirmaId), ("@EID", ekstreId));
        // Unlinked lines keep their AKTARMA value. Lines with AKTARMA off can be posted again by
        // FisleriOlustur.
        SpHelper.SorguCalistir("UPDATE MUH_BANKAEKSTRE_DETAY SET FISID=NULL, FISUUID=NULL WHERE BANKAEKSTREID=@EID AND FISID IS NOT NULL",
            ("@EID", ekstreId));
        LogServis.Yaz("MUH_BANKAEKSTRE", "FIS_SIL", "Ekstreye Ait Muhasebe Fişleri Geri Alındı", ekstreId);
    }

    /// <summary>Tek hareketin fiş kaydını pasife alır.</summary>
    public static void IslemIptal(int fisId, int detayId)
    {
        // In mahsup vouchers the bank line and the counter line both carry the same statement line
        // id, so both are marked.
        SpHelper.SorguCalistir("UPDATE MUH_HESAPISL SET SILINDI=1 WHERE BANKAEKSTREDETAYID=@DID AND FISID=@FID",
            ("@DID", detayId), ("@FID", fisId));
        // Totals are recomputed from the lines that are still active.
        SpHelper.SorguCalistir(@"UPDATE MUH_FIS SET TOPLAM=(SELECT SUM(ISNULL(TUTAR,0)) FROM MUH_HESAPISL WHERE ISNULL(SILINDI,0)=0 AND FISID=@FID),
                     DTOPLAM=(SELECT SUM(ISNULL(DTUTAR,0)) FROM MUH_HESAPISL WHERE ISNULL(SILINDI,0)=0 AND FISID=@FID),
                     EDIT_DATE=GETDATE()
              WHERE FISID=@FID", ("@FID", fisId));
        // AKTARMA 1 keeps the line out of every later posting run, because every posting filter
        // needs AKTARMA to be 0.
        SpHelper.SorguCalistir("UPDATE MUH_BANKAEKSTRE_DETAY SET FISID=NULL, FISUUID=NULL, AKTARMA=1 WHERE ID=@DID", ("@DID", detayId));
    }

    /// <summary>
    /// Changes the account on every voucher line of that statement line in that voucher, which in
    /// mahsup vouchers includes the bank-side line. The statement line's KARSIHESAPID and the
    /// voucher totals are not changed.
    /// </summary>
    public static void FisDuzelt(int hesapId, int fisId, int detayId)
    {
        SpHelper.SorguCalistir("UPDATE MUH_HESAPISL SET HESAPID=@H WHERE FISID=@FID AND BANKAEKSTREDETAYID=@DID",
            ("@H", hesapId), ("@FID", fisId), ("@DID", detayId));
    }
}
