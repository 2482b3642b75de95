/*
 * Builds the restaurant analysis dashboard and the detail reports for the firm of the signed-in
 * session user. Ozet gathers eight summary sections. Each reader calls a stored procedure with the
 * firm id and date-only bounds, then maps every returned row into a record through the DrUzanti
 * column helpers. The detail reports instead build SQL text: they append optional filter clauses,
 * then GROUP BY and ORDER BY, and pass every filter parameter whether or not its clause was
 * appended. Several queries split each ticket's lines into a paid share and an open-account share,
 * using the ratio of the ticket's open amount to its total.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis;

/// <summary>Restoran analiz ekranı — MOBIL_RAPOR_RESTORAN_*.</summary>
public static class RestoranRaporServis
{
    /// <summary>
    /// Runs the eight section readers one after another as separate database calls, in initializer
    /// order. Only the open-table read inside OzetOku swallows errors, so a failure in any other
    /// reader aborts the whole dashboard.
    /// </summary>
    public static RestoranDashboardVerisi Ozet(DateTime bas, DateTime bit)
    {
        // The session user is read once and handed to every reader, so all sections query the same
        // FirmaId.
        var k = Oturum.Kullanici;
        // Time of day is dropped from both bounds; the end date is passed as-is, not moved to the
        // next day as the detail reports do, so end-day handling is up to each procedure.
        var b1 = bas.Date;
        var b2 = bit.Date;
        return new RestoranDashboardVerisi
        {
            Ozet = OzetOku(k, b1, b2),
            Odeme = OdemeOku(k, b1, b2),
            Saatlik = SaatlikOku(k, b1, b2),
            Grup = GrupOku(k, b1, b2),
            Urun = UrunOku(k, b1, b2),
            Garson = GarsonOku(k, b1, b2),
            IadeIkramZayi = IadeIkramZayiOku(k, b1, b2),
            Gunluk = GunlukOku(k, b1, b2)
        };
    }


    private static RestoranOzet OzetOku(Kullanici k, DateTime bas, DateTime bit)
    {
        var dt = SpHelper.SpTablo("MOBIL_RAPOR_RESTORAN_OZET",
            ("@FIRMAID", k.FirmaId), ("@TARIH1", bas), ("@TARIH2", bit));
        // On an empty summary every figure is zero, and the open-table query is not run at all, so
        // the open amount and count are zero too.
        if (dt.Rows.Count == 0)
        {
            return new RestoranOzet(0, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0);
        }
        var r = dt.Rows[0];
        // Live open-table figures come from a separate query and fill the last two constructor
        // arguments after the procedure's columns.
        var (acikTutar, acikAdet) = AcikMasaOku(k, bas, bit);
        return new RestoranOzet(
            DrUzanti.Tam(r, "ADISYONSAYISI"),
            DrUzanti.Ondalik(r, "TOPLAMCIRO"),
            DrUzanti.Ondalik(r, "ORTSEPET"),
            DrUzanti.Ondalik(r, "NAKITTUTAR"),
            DrUzanti.Ondalik(r, "KARTTUTAR"),
            DrUzanti.Ondalik(r, "ACIKTUTAR"),
            DrUzanti.Ondalik(r, "IADETUTAR"),
            DrUzanti.Ondalik(r, "IKRAMMALIYET"),
            DrUzanti.Ondalik(r, "ZAYIMALIYET"),
            DrUzanti.Ondalik(r, "ODENMEZPERSONELTUTAR"),
            acikTutar,
            acikAdet);
    }

    /// <summary>Günü henüz kapatılmamış (KSAATI boş) açık masaların tutarı ve
    /// adedi — canlı durum. Tutar; satır analizindeki satış tutarından
    /// ADSODEME ödemeleri düşülerek okunur.</summary>
    private static (decimal tutar, int adet) AcikMasaOku(Kullanici k, DateTime bas, DateTime bit)
    {
        // Any exception from the query or from reading its columns is swallowed and reported as
        // (0, 0), so the dashboard still loads without the open-table figures.
        try
        {
            // TUTAR is the SATIS line total of unclosed tickets from the analysis function, minus
            // payments already recorded on unclosed, undeleted tickets whose type is not ODENMEZ
            // or PERSONEL; e.g. 500 sold minus 200 paid gives 300. ADET counts unclosed, undeleted
            // tickets that have at least one undeleted line. BETWEEN makes both date-only bounds
            // inclusive.
            var dt = SpHelper.SorguTablo(
                @"SELECT ISNULL((SELECT SUM(F.TUTAR) FROM dbo.FNCQ_RESTORAN_SATIRANALIZ(@F,@T1,@T2) F
                                 INNER JOIN dbo.ADISYON A WITH (NOLOCK) ON A.FISCOUNTER=F.FISCOUNTER
                                 WHERE A.KSAATI IS NULL AND F.ISLEMTURU='SATIS' AND F.ADISYONTUR='SATIS'),0)
                       - ISNULL((SELECT SUM(O.TUTAR) FROM dbo.ADSODEME O WITH (NOLOCK)
                                 INNER JOIN dbo.ADISYON A WITH (NOLOCK) ON A.FISCOUNTER=O.FISCOUNTER
                                 WHERE A.FIRMAID=@F AND A.TARIH BETWEEN @T1 AND @T2 AND A.KSAATI IS NULL AND ISNULL(A.SIL,0)=0
                                   AND ISNULL(A.TUR,'SATIS') NOT IN ('ODENMEZ','PERSONEL')),0) AS TUTAR,
                         (SELECT COUNT(*) FROM dbo.ADISYON A WITH (NOLOCK)
                           WHERE A.FIRMAID=@F AND A.TARIH BETWEEN @T1 AND @T2 AND A.KSAATI IS NULL AND ISNULL(A.SIL,0)=0
                             AND EXISTS (SELECT 1 FROM dbo.ADSSATIR S WITH (NOLOCK) WHERE S.FISCOUNTER=A.FISCOUNTER AND ISNULL(S.SIL,0)=0)) AS ADET",
                ("@F", k.FirmaId), ("@T1", bas), ("@T2", bit));
            if (dt.Rows.Count == 0)
            {
                return (0m, 0);
            }
            // A negative remainder is clamped to zero, e.g. 200 sold and 250 paid gives -50,
            // reported as 0.
            return (Math.Max(0m, DrUzanti.Ondalik(dt.Rows[0], "TUTAR")), DrUzanti.Tam(dt.Rows[0], "ADET"));
        }
        catch
        {
            return (0m, 0);
        }
    }

    /// <summary>
    /// One row per payment type with its total and count, in the order the procedure returns them.
    /// </summary>
    private static List<RestoranOdemeSatir> OdemeOku(Kullanici k, DateTime bas, DateTime bit)
    {
        var dt = SpHelper.SpTablo("MOBIL_RAPOR_RESTORAN_ODEME",
            ("@FIRMAID", k.FirmaId), ("@TARIH1", bas), ("@TARIH2", bit));
        var liste = new List<RestoranOdemeSatir>();
        foreach (DataRow r in dt.Rows)
        {
            liste.Add(new RestoranOdemeSatir(DrUzanti.Str(r, "TUR"),
                DrUzanti.Ondalik(r, "TUTAR"), DrUzanti.Tam(r, "ADET")));
        }
        return liste;
    }

    /// <summary>
    /// Hourly buckets: SAAT is read as an integer hour and paired with that hour's amount.
    /// </summary>
    private static List<RestoranSaatSatir> SaatlikOku(Kullanici k, DateTime bas, DateTime bit)
    {
        var dt = SpHelper.SpTablo("MOBIL_RAPOR_RESTORAN_SAAT",
            ("@FIRMAID", k.FirmaId), ("@TARIH1", bas), ("@TARIH2", bit));
        var liste = new List<RestoranSaatSatir>();
        foreach (DataRow r in dt.Rows)
        {
            liste.Add(new RestoranSaatSatir(DrUzanti.Tam(r, "SAAT"), DrUzanti.Ondalik(r, "TUTAR")));
        }
        return liste;
    }

    /// <summary>
    /// Per-group quantity and amount; ADET is read as decimal, so fractional quantities survive.
    /// </summary>
    private static List<RestoranGrupSatir> GrupOku(Kullanici k, DateTime bas, DateTime bit)
    {
        var dt = SpHelper.SpTablo("MOBIL_RAPOR_RESTORAN_GRUP",
            ("@FIRMAID", k.FirmaId), ("@TARIH1", bas), ("@TARIH2", bit));
        var liste = new List<RestoranGrupSatir>();
        foreach (DataRow r in dt.Rows)
        {
            liste.Add(new RestoranGrupSatir(DrUzanti.Str(r, "AD"),
                DrUzanti.Ondalik(r, "ADET"), DrUzanti.Ondalik(r, "TUTAR")));
        }
        return liste;
    }

    private static List<RestoranUrunSatir> UrunOku(Kullanici k, DateTime bas, DateTime bit)
    {
        // @TOPN 50 is sent to the procedure, which decides how the product list is limited; no cap
        // is applied here.
        var dt = SpHelper.SpTablo("MOBIL_RAPOR_RESTORAN_URUN",
            ("@FIRMAID", k.FirmaId), ("@TARIH1", bas), ("@TARIH2", bit), ("@TOPN", 50));
        var liste = new List<RestoranUrunSatir>();
        foreach (DataRow r in dt.Rows)
        {
            liste.Add(new RestoranUrunSatir(DrUzanti.Str(r, "AD"),
                DrUzanti.Ondalik(r, "ADET"), DrUzanti.Ondalik(r, "TUTAR"),
                DrUzanti.Ondalik(r, "MALIYET")));
        }
        return liste;
    }

    /// <summary>
    /// Per-waiter sales, collections, ticket count and average bill, each copied straight from the
    /// procedure's columns.
    /// </summary>
    private static List<RestoranGarsonSatir> GarsonOku(Kullanici k, DateTime bas, DateTime bit)
    {
        var dt = SpHelper.SpTablo("MOBIL_RAPOR_RESTORAN_GARSON",
            ("@FIRMAID", k.FirmaId), ("@TARIH1", bas), ("@TARIH2", bit));
        var liste = new List<RestoranGarsonSatir>();
        foreach (DataRow r in dt.Rows)
        {
            liste.Add(new RestoranGarsonSatir(DrUzanti.Str(r, "AD"),
                DrUzanti.Ondalik(r, "SATIS"), DrUzanti.Ondalik(r, "TAHSILAT"),
                DrUzanti.Tam(r, "ADISYONSAYISI"), DrUzanti.Ondalik(r, "ORTHESAP")));
        }
        return liste;
    }

    private static List<RestoranIadeIkramZayiSatir> IadeIkramZayiOku(Kullanici k, DateTime bas, DateTime bit)
    {
        var dt = SpHelper.SpTablo("MOBIL_RAPOR_RESTORAN_IADEIKRAMZAYI",
            ("@FIRMAID", k.FirmaId), ("@TARIH1", bas), ("@TARIH2", bit));
        var liste = new List<RestoranIadeIkramZayiSatir>();
        foreach (DataRow r in dt.Rows)
        {
            // TUR on each row tells which of the three categories the row belongs to, so returns,
            // complimentary items and waste share one list.
            liste.Add(new RestoranIadeIkramZayiSatir(DrUzanti.Str(r, "TUR"), DrUzanti.Str(r, "AD"),
                DrUzanti.Ondalik(r, "ADET"), DrUzanti.Ondalik(r, "TUTAR"), DrUzanti.Ondalik(r, "MALIYET")));
        }
        return liste;
    }

    private static List<RestoranGunSatir> GunlukOku(Kullanici k, DateTime bas, DateTime bit)
    {
        var dt = SpHelper.SpTablo("MOBIL_RAPOR_RESTORAN_GUNLUK",
            ("@FIRMAID", k.FirmaId), ("@TARIH1", bas), ("@TARIH2", bit));
        var liste = new List<RestoranGunSatir>();
        foreach (DataRow r in dt.Rows)
        {
            // GUN is converted directly without a DBNull check, unlike TARIH in
            // AcikHesapHarcamaRapor.
            liste.Add(new RestoranGunSatir(Convert.ToDateTime(r["GUN"]), DrUzanti.Ondalik(r, "TUTAR")));
        }
        return liste;
    }

    // ---------------------------------------------------------------------
    // Restoran — detay / döküm raporları.
    // ---------------------------------------------------------------------

    /// <summary>Ürün bazında satış dökümü (grup/alt-grup filtreli).</summary>
    public static List<RestoranUrunSatisSatir> UrunSatisRapor(DateTime bas, DateTime bit,
        string arama = "", string tur = "", int depId = 0)
    {
        var k = Oturum.Kullanici;
        // T.ORAN is the ticket's open-account share: OACIK/TOPLAM, capped at 1, and 0 when TOPLAM
        // is not positive. Ordinary lines are split into a sold part ×(1−ORAN) and an open part
        // ×ORAN; e.g. TOPLAM 200, OACIK 50 gives ORAN 0.25, so a line of 4 items for 80 yields 3
        // sold for 60 and 1 open for 20. Complimentary and waste lines go whole into their own
        // columns. MALIYETBIRIM is the stock unit cost, not a total. Lines without a stock row
        // fall under '(silinmiş ürün)' and '(Grupsuz)'.
        var sql = @"
            SELECT ISNULL(SG.GRUPADI, '(Grupsuz)') GRUPADI,
                   ISNULL(ST.ADI, '(silinmiş ürün)') URUNADI,
                   SUM(CASE WHEN ISNULL(S.IKRAM,0)=0 AND ISNULL(S.ZAYII,0)=0
                            THEN ISNULL(S.ADET,0) * (1 - T.ORAN) ELSE 0 END) SATISADET,
                   SUM(CASE WHEN ISNULL(S.IKRAM,0)=0 AND ISNULL(S.ZAYII,0)=0
                            THEN ISNULL(S.TUTAR,0) * (1 - T.ORAN) ELSE 0 END) SATISTUTAR,
                   SUM(CASE WHEN ISNULL(S.IKRAM,0)=0 AND ISNULL(S.ZAYII,0)=0
                            THEN ISNULL(S.ADET,0) * T.ORAN ELSE 0 END) ACIKADET,
                   SUM(CASE WHEN ISNULL(S.IKRAM,0)=0 AND ISNULL(S.ZAYII,0)=0
                            THEN ISNULL(S.TUTAR,0) * T.ORAN ELSE 0 END) ACIKTUTAR,
                   SUM(CASE WHEN ISNULL(S.IKRAM,0)=1 THEN ISNULL(S.ADET,0) ELSE 0 END) IKRAMADET,
                   SUM(CASE WHEN ISNULL(S.IKRAM,0)=1 THEN ISNULL(S.TUTAR,0) ELSE 0 END) IKRAMTUTAR,
                   SUM(CASE WHEN ISNULL(S.ZAYII,0)=1 THEN ISNULL(S.ADET,0) ELSE 0 END) ZAYIADET,
                   SUM(CASE WHEN ISNULL(S.ZAYII,0)=1 THEN ISNULL(S.TUTAR,0) ELSE 0 END) ZAYITUTAR,
                   MAX(ISNULL(ST.MALIYET,0)) MALIYETBIRIM
              FROM ADSSATIR S WITH (NOLOCK)
              JOIN ADISYON AD WITH (NOLOCK) ON AD.FISCOUNTER = S.FISCOUNTER
              CROSS APPLY (SELECT CASE WHEN ISNULL(AD.TOPLAM,0)>0
                                       THEN CASE WHEN ISNULL(AD.OACIK,0) >= AD.TOPLAM THEN 1.0
                                                 ELSE 1.0*ISNULL(AD.OACIK,0)/AD.TOPLAM END
                                       ELSE 0 END) T(ORAN)
              LEFT JOIN STOK ST WITH (NOLOCK) ON ST.STOKID = S.STOKID AND ST.FIRMAID=@F
              LEFT JOIN SGRUP SG WITH (NOLOCK) ON SG.SGRUPID = ST.GRUPID
             WHERE AD.FIRMAID=@F AND ISNULL(S.SIL,0)=0 AND ISNULL(AD.SIL,0)=0
               AND AD.TARIH >= @T1 AND AD.TARIH < @T2 AND ISNULL(S.ADET,0)<>0";
        // Matches the search text anywhere in the product or group name; the % wrapping is added
        // where @ARA is bound.
        if (arama.Length > 0)
        {
            sql += " AND (ST.ADI LIKE @ARA OR SG.GRUPADI LIKE @ARA)";
        }
        if (tur.Length > 0)
        {
            // A null or empty ticket type counts as SATIS, so tur = "SATIS" also picks up untyped
            // tickets.
            sql += " AND ISNULL(NULLIF(AD.TUR,''),'SATIS') = @TUR";
        }
        // Zero or a negative depId means no department filter.
        if (depId > 0)
        {
            sql += " AND AD.DEPID = @DEP";
        }
        // GROUP BY repeats the ISNULL expressions so every missing group or product collapses into
        // one placeholder row; ORDER BY 1, 2 sorts by group, then product name.
        sql += @"
             GROUP BY ISNULL(SG.GRUPADI, '(Grupsuz)'), ISNULL(ST.ADI, '(silinmiş ürün)')
             ORDER BY 1, 2";
        // The end bound is the day after bit with a strict <, so the whole last day is included;
        // e.g. bas = bit covers exactly that one day.
        var dt = SpHelper.SorguTablo(sql,
            ("@F", k.FirmaId), ("@T1", bas.Date), ("@T2", bit.Date.AddDays(1)),
            ("@ARA", "%" + arama + "%"), ("@TUR", tur), ("@DEP", depId));
        var liste = new List<RestoranUrunSatisSatir>(dt.Rows.Count);
        foreach (DataRow r in dt.Rows)
        {
            liste.Add(new RestoranUrunSatisSatir(DrUzanti.Str(r, "GRUPADI"), DrUzanti.Str(r, "URUNADI"),
                DrUzanti.Ondalik(r, "SATISADET"), DrUzanti.Ondalik(r, "SATISTUTAR"),
                DrUzanti.Ondalik(r, "ACIKADET"), DrUzanti.Ondalik(r, "ACIKTUTAR"),
                DrUzanti.Ondalik(r, "IKRAMADET"), DrUzanti.Ondalik(r, "IKRAMTUTAR"),
                DrUzanti.Ondalik(r, "ZAYIADET"), DrUzanti.Ondalik(r, "ZAYITUTAR"),
                DrUzanti.Ondalik(r, "MALIYETBIRIM")));
        }
        return liste;
    }

    /// <summary>Cari bazında açık hesap harcama hareketleri döküm.</summary>
    public static List<CariHarcamaSatir> AcikHesapHarcamaRapor(DateTime bas, DateTime bit, string arama = "")
    {
        var k = Oturum.Kullanici;
        var b1 = bas.Date;
        // Half-open range: from the start of bas up to, but not including, the day after bit.
        var b2 = bit.Date.AddDays(1);
        // Unions three sources into debit/credit rows per account. Tickets linked to an account
        // contribute any nonzero OACIK as debit, so a negative open amount also appears. Cash/bank
        // movements count as debit when ISLEMTIP is 'B' and as credit when it is 'A'; any other
        // value gives zeros. Canteen sale vouchers with a positive ACIK count as debit. Numeric
        // ids are cast to text so BELGENO lines up across the union. Only accounts whose card type
        // is SATIS, with blank counted as SATIS, are kept.
        var sql = @"
            SELECT C.KODU, C.UNVANI, X.TARIH, X.BELGENO, X.FISTURADI, X.ACIKLAMA, X.BORC, X.ALACAK
              FROM CARIKART C WITH (NOLOCK)
              JOIN (
                SELECT A.MKNO CARIID, A.TARIH, CAST(A.FISCOUNTER AS NVARCHAR(20)) BELGENO,
                       'Adisyon' FISTURADI, ISNULL(A.ACIKLAMA,'') ACIKLAMA,
                       ISNULL(A.OACIK,0) BORC, 0 AS ALACAK
                  FROM ADISYON A WITH (NOLOCK)
                 WHERE A.FIRMAID=@F AND ISNULL(A.SIL,0)=0 AND ISNULL(A.MKNO,0)>0
                   AND A.TARIH >= @T1 AND A.TARIH < @T2 AND ISNULL(A.OACIK,0)<>0
                UNION ALL
                SELECT K.CARIID, K.TARIH, ISNULL(K.ENO,''), ISNULL(K.ISLEMTURU,''),
                       ISNULL(K.ACIKLAMA,''),
                       CASE WHEN K.ISLEMTIP='B' THEN ISNULL(K.TLTUTAR,0) ELSE 0 END,
                       CASE WHEN K.ISLEMTIP='A' THEN ISNULL(K.TLTUTAR,0) ELSE 0 END
                  FROM KASAMUH K WITH (NOLOCK)
                 WHERE K.FIRMAID=@F AND ISNULL(K.CARIID,0)>0 AND K.TARIH >= @T1 AND K.TARIH < @T2
                UNION ALL
                SELECT F.CARIID, F.TARIH, CAST(F.DEPOFISID AS NVARCHAR(20)), 'Satış',
                       'Kantin Satışı', ISNULL(F.ACIK,0), 0
                  FROM TUKETIMFIS F WITH (NOLOCK)
                 WHERE F.FIRMAID=@F AND F.ISLEM='SATIS' AND ISNULL(F.SIL,0)=0
                   AND F.TARIH >= @T1 AND F.TARIH < @T2 AND ISNULL(F.ACIK,0)>0
              ) X ON X.CARIID = C.CARIID
             WHERE C.FIRMAID=@F AND ISNULL(NULLIF(C.KARTTURU,''),'SATIS')='SATIS'";
        // The search matches account code or title only, not the description or document number.
        if (arama.Length > 0)
        {
            sql += " AND (C.KODU LIKE @ARA OR C.UNVANI LIKE @ARA)";
        }
        // Ordering by account code, then date lists each account's movements chronologically; it
        // must come after any filter clause.
        sql += " ORDER BY C.KODU, X.TARIH";
        var dt = SpHelper.SorguTablo(sql, ("@F", k.FirmaId), ("@T1", b1), ("@T2", b2),
            ("@ARA", "%" + arama + "%"));
        var liste = new List<CariHarcamaSatir>(dt.Rows.Count);
        foreach (DataRow r in dt.Rows)
        {
            liste.Add(new CariHarcamaSatir(
                DrUzanti.Str(r, "KODU"), DrUzanti.Str(r, "UNVANI"),
                r["TARIH"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(r["TARIH"]),
                DrUzanti.Str(r, "BELGENO"), DrUzanti.Str(r, "FISTURADI"), DrUzanti.Str(r, "ACIKLAMA"),
                DrUzanti.Ondalik(r, "BORC"), DrUzanti.Ondalik(r, "ALACAK")));
        }
        return liste;
    }

    /// <summary>Grup bazında toplu özet.</summary>
    public static List<RestoranGrupSatisSatir> GrupSatisRapor(DateTime bas, DateTime bit,
        string tur = "", int depId = 0, string arama = "")
    {
        var k = Oturum.Kullanici;
        // Uses the same sold/open split by T.ORAN as UrunSatisRapor, grouped by group only.
        // MALIYET here is a total: quantity × unit cost summed over all lines, complimentary and
        // waste included; e.g. 3 units at cost 10 add 30.
        var sql = @"
            SELECT ISNULL(SG.GRUPADI, '(Grupsuz)') GRUPADI,
                   SUM(CASE WHEN ISNULL(S.IKRAM,0)=0 AND ISNULL(S.ZAYII,0)=0
                            THEN ISNULL(S.ADET,0) * (1 - T.ORAN) ELSE 0 END) SATISADET,
                   SUM(CASE WHEN ISNULL(S.IKRAM,0)=0 AND ISNULL(S.ZAYII,0)=0
                            THEN ISNULL(S.TUTAR,0) * (1 - T.ORAN) ELSE 0 END) SATISTUTAR,
                   SUM(CASE WHEN ISNULL(S.IKRAM,0)=0 AND ISNULL(S.ZAYII,0)=0
                            THEN ISNULL(S.ADET,0) * T.ORAN ELSE 0 END) ACIKADET,
                   SUM(CASE WHEN ISNULL(S.IKRAM,0)=0 AND ISNULL(S.ZAYII,0)=0
                            THEN ISNULL(S.TUTAR,0) * T.ORAN ELSE 0 END) ACIKTUTAR,
                   SUM(CASE WHEN ISNULL(S.IKRAM,0)=1 THEN ISNULL(S.ADET,0) ELSE 0 END) IKRAMADET,
                   SUM(CASE WHEN ISNULL(S.IKRAM,0)=1 THEN ISNULL(S.TUTAR,0) ELSE 0 END) IKRAMTUTAR,
                   SUM(CASE WHEN ISNULL(S.ZAYII,0)=1 THEN ISNULL(S.ADET,0) ELSE 0 END) ZAYIADET,
                   SUM(CASE WHEN ISNULL(S.ZAYII,0)=1 THEN ISNULL(S.TUTAR,0) ELSE 0 END) ZAYITUTAR,
                   SUM(ISNULL(S.ADET,0) * ISNULL(ST.MALIYET,0)) MALIYET
              FROM ADSSATIR S WITH (NOLOCK)
              JOIN ADISYON AD WITH (NOLOCK) ON AD.FISCOUNTER = S.FISCOUNTER
              CROSS APPLY (SELECT CASE WHEN ISNULL(AD.TOPLAM,0)>0
                                       THEN CASE WHEN ISNULL(AD.OACIK,0) >= AD.TOPLAM THEN 1.0
                                                 ELSE 1.0*ISNULL(AD.OACIK,0)/AD.TOPLAM END
                                       ELSE 0 END) T(ORAN)
              LEFT JOIN STOK ST WITH (NOLOCK) ON ST.STOKID = S.STOKID AND ST.FIRMAID=@F
              LEFT JOIN SGRUP SG WITH (NOLOCK) ON SG.SGRUPID = ST.GRUPID
             WHERE AD.FIRMAID=@F AND ISNULL(S.SIL,0)=0 AND ISNULL(AD.SIL,0)=0
               AND AD.TARIH >= @T1 AND AD.TARIH < @T2 AND ISNULL(S.ADET,0)<>0";
        if (arama.Length > 0)
        {
            // Only group names are searched, and ungrouped lines have a null GRUPADI, so the
            // '(Grupsuz)' row disappears whenever a search term is given.
            sql += " AND SG.GRUPADI LIKE @ARA";
        }
        if (tur.Length > 0)
        {
            sql += " AND ISNULL(NULLIF(AD.TUR,''),'SATIS') = @TUR";
        }
        if (depId > 0)
        {
            sql += " AND AD.DEPID = @DEP";
        }
        // ORDER BY 1 sorts by the group name after the placeholder is applied.
        sql += @"
             GROUP BY ISNULL(SG.GRUPADI, '(Grupsuz)')
             ORDER BY 1";
        var dt = SpHelper.SorguTablo(sql,
            ("@F", k.FirmaId), ("@T1", bas.Date), ("@T2", bit.Date.AddDays(1)),
            ("@ARA", "%" + arama + "%"), ("@TUR", tur), ("@DEP", depId));
        var liste = new List<RestoranGrupSatisSatir>(dt.Rows.Count);
        foreach (DataRow r in dt.Rows)
        {
            liste.Add(new RestoranGrupSatisSatir(DrUzanti.Str(r, "GRUPADI"),
                DrUzanti.Ondalik(r, "SATISADET"), DrUzanti.Ondalik(r, "SATISTUTAR"),
                DrUzanti.Ondalik(r, "ACIKADET"), DrUzanti.Ondalik(r, "ACIKTUTAR"),
                DrUzanti.Ondalik(r, "IKRAMADET"), DrUzanti.Ondalik(r, "IKRAMTUTAR"),
                DrUzanti.Ondalik(r, "ZAYIADET"), DrUzanti.Ondalik(r, "ZAYITUTAR"),
                DrUzanti.Ondalik(r, "MALIYET")));
        }
        return liste;
    }

    /// <summary>Açık hesap ürün/gider analizi.
    /// SATIS cari türleri gerçek ürün harcaması, diğerleri (PERSONEL/KANTIN/ODENMEZ/KASA
    /// vb.) gider kategorisi olarak gösterilir: miktar/tutar/maliyet.</summary>
    public static List<AcikHesapUrunSatir> AcikHesapUrunRapor(DateTime bas, DateTime bit,
        string tur = "", string arama = "")
    {
        var k = Oturum.Kullanici;
        // Keeps only ordinary lines of undeleted tickets tied to an account of the same firm and
        // with a nonzero open amount, each scaled by T.ORAN so that only the open-account share
        // counts. E.g. ORAN 0.5 and a line of 2 items for 40 at unit cost 8 give ADET 1, TUTAR 20
        // and MALIYET 8. Blank card types are reported as SATIS.
        var sql = @"
            SELECT C.KODU, C.UNVANI, ISNULL(NULLIF(C.KARTTURU,''),'SATIS') KARTTURU,
                   ISNULL(ST.ADI, '(silinmiş ürün)') URUNADI,
                   SUM(ISNULL(S.ADET,0) * T.ORAN) ADET,
                   SUM(ISNULL(S.TUTAR,0) * T.ORAN) TUTAR,
                   SUM(ISNULL(S.ADET,0) * T.ORAN * ISNULL(ST.MALIYET,0)) MALIYET
              FROM ADISYON AD WITH (NOLOCK)
              JOIN ADSSATIR S WITH (NOLOCK) ON S.FISCOUNTER = AD.FISCOUNTER
              JOIN CARIKART C WITH (NOLOCK) ON C.CARIID = AD.MKNO AND C.FIRMAID = AD.FIRMAID
              CROSS APPLY (SELECT CASE WHEN ISNULL(AD.TOPLAM,0)>0
                                       THEN CASE WHEN ISNULL(AD.OACIK,0) >= AD.TOPLAM THEN 1.0
                                                 ELSE 1.0*ISNULL(AD.OACIK,0)/AD.TOPLAM END
                                       ELSE 0 END) T(ORAN)
              LEFT JOIN STOK ST WITH (NOLOCK) ON ST.STOKID = S.STOKID AND ST.FIRMAID=@F
             WHERE AD.FIRMAID=@F AND ISNULL(AD.SIL,0)=0 AND ISNULL(S.SIL,0)=0
               AND ISNULL(AD.MKNO,0)>0 AND ISNULL(AD.OACIK,0)<>0 AND ISNULL(S.ADET,0)<>0
               AND ISNULL(S.IKRAM,0)=0 AND ISNULL(S.ZAYII,0)=0
               AND AD.TARIH >= @T1 AND AD.TARIH < @T2";
        if (arama.Length > 0)
        {
            // The search matches account code, account title or product name.
            sql += " AND (C.KODU LIKE @ARA OR C.UNVANI LIKE @ARA OR ST.ADI LIKE @ARA)";
        }
        if (tur.Length > 0)
        {
            // Here tur filters by the account's card type, not by the ticket type as in the other
            // reports.
            sql += " AND ISNULL(NULLIF(C.KARTTURU,''),'SATIS') = @TUR";
        }
        sql += @"
             GROUP BY C.KODU, C.UNVANI, ISNULL(NULLIF(C.KARTTURU,''),'SATIS'), ISNULL(ST.ADI, '(silinmiş ürün)')
            HAVING SUM(ISNULL(S.ADET,0) * T.ORAN) <> 0
             ORDER BY C.KODU, URUNADI";
        var dt = SpHelper.SorguTablo(sql,
            ("@F", k.FirmaId), ("@T1", bas.Date), ("@T2", bit.Date.AddDays(1)),
            ("@ARA", "%" + arama + "%"), ("@TUR", tur));
        var liste = new List<AcikHesapUrunSatir>(dt.Rows.Count);
        foreach (DataRow r in dt.Rows)
        {
            liste.Add(new AcikHesapUrunSatir(DrUzanti.Str(r, "KODU"), DrUzanti.Str(r, "UNVANI"),
                DrUzanti.Str(r, "KARTTURU"), DrUzanti.Str(r, "URUNADI"),
                DrUzanti.Ondalik(r, "ADET"), DrUzanti.Ondalik(r, "TUTAR"), DrUzanti.Ondalik(r, "MALIYET")));
        }
        return liste;
    }

    /// <summary>Reçeteli mamul satış maliyet raporu: mamul stokların satış fiyatı,
    /// maliyeti ve reçetedeki malzeme sayısı.</summary>
    public static List<ReceteMaliyetSatir> ReceteMaliyetRapor(string arama = "")
    {
        var k = Oturum.Kullanici;
        // Has no date range. It lists undeleted stock items of type 'Mamul' with their first sale
        // price, cost and the number of RECETE rows whose URUNID is the item. A count of 0 still
        // lists the item, so items without recipe rows remain visible.
        var sql = @"
            SELECT ISNULL(SG.GRUPADI, '(Grupsuz)') GRUPADI, S.ADI URUNADI,
                   ISNULL(S.SFIYAT1,0) SFIYAT1, ISNULL(S.MALIYET,0) MALIYET,
                   (SELECT COUNT(*) FROM RECETE R WITH (NOLOCK) WHERE R.URUNID = S.STOKID) MALZEMESAYISI
              FROM STOK S WITH (NOLOCK)
              LEFT JOIN SGRUP SG WITH (NOLOCK) ON SG.SGRUPID = S.GRUPID
             WHERE S.FIRMAID=@F AND ISNULL(S.TURU,'')='Mamul' AND ISNULL(S.SIL,0)=0";
        if (arama.Length > 0)
        {
            sql += " AND (S.ADI LIKE @ARA OR SG.GRUPADI LIKE @ARA)";
        }
        // GRUPADI here is the output alias, so ungrouped items sort under '(Grupsuz)' with the
        // others.
        sql += " ORDER BY GRUPADI, S.ADI";
        var dt = SpHelper.SorguTablo(sql, ("@F", k.FirmaId), ("@ARA", "%" + arama + "%"));
        var liste = new List<ReceteMaliyetSatir>(dt.Rows.Count);
        foreach (DataRow r in dt.Rows)
        {
            liste.Add(new ReceteMaliyetSatir(DrUzanti.Str(r, "GRUPADI"), DrUzanti.Str(r, "URUNADI"),
                DrUzanti.Ondalik(r, "SFIYAT1"), DrUzanti.Ondalik(r, "MALIYET"),
                DrUzanti.Tam(r, "MALZEMESAYISI")));
        }
        return liste;
    }
}
