/*
 * Builds the sales report figures for a dashboard from SQL Server tables, each through its own
 * inline, parameterised query. SatisOzet is the public entry point for the dashboard. It
 * normalises the date range and branch scope once, then calls one reader per section and packs
 * their results into a DashboardVerisi. Most readers first read TUKETIMFIS and then, when
 * faturaDahil is set, read FATURA with the shared Fatura* fragments and merge those rows by name,
 * day or total. StokSatisRapor is a separate entry point that always limits results to the session
 * user's branch.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis;

// ===================================================================
//  RaporServis  —  Satış Raporlama veri katmanı. Tüm SQL satır içi ve
//  parametrelidir. Günlük Özet, Saatlik, Grup, Ürün, Kasa/Döviz, Kasiyer,
//  Açık Hesap, İade ve Gün bazı toplamları TUKETIMFIS'ten okunur;
//  "faturalar dahil" seçiliyse FATURA kayıtları da eklenir.
// ===================================================================
public static class RaporServis
{
    // ===================================================================
    //  Fatura yardımcı ifadeleri: iade fiş tipleri (54,64) eksi işaretle
    //  sayılır; nakit/kart ödeme hesabının tipinden (100/102), açık kısım
    //  GTOPLAM'dan ödenen tutar düşülerek bulunur.
    // ===================================================================
    private const string FaturaIsaret =
        "(CASE WHEN F.FISTURID IN (54,64) THEN -1 ELSE 1 END)";

    /// <summary>
    /// Adds the payment account as alias HO, which FaturaNakit, FaturaKart and FaturaAcik all read,
    /// so any query using those fragments must include this join. It is a LEFT JOIN, so a fatura
    /// with no matching account stays in the result with a NULL HO.HESAPTIPID.
    /// </summary>
    private const string FaturaOdemeJoin =
        "LEFT JOIN MUH_HESAP HO WITH (NOLOCK) ON HO.HESAPID=F.ODEMEHESAPID AND HO.FIRMAID=F.FIRMAID";

    /// <summary>
    /// Counts the paid amount as cash only when the payment account type is 100. When the type is
    /// NULL or any other value, the CASE gives 0.
    /// </summary>
    private const string FaturaNakit =
        "(CASE WHEN HO.HESAPTIPID=100 THEN ISNULL(F.ODENENTUTAR,0) ELSE 0 END)";

    /// <summary>
    /// Works the same way as FaturaNakit, but for account type 102. A fatura paid to a type 100
    /// account therefore adds 0 here.
    /// </summary>
    private const string FaturaKart =
        "(CASE WHEN HO.HESAPTIPID=102 THEN ISNULL(F.ODENENTUTAR,0) ELSE 0 END)";

    /// <summary>
    /// Example: GTOPLAM 1000 paid 400 to a type 100 account gives nakit 400 and açık 600. If the
    /// same payment goes to an account of another type, the result is açık 1000 and nakit 0.
    /// Multiplied by FaturaIsaret on an iade type, the 600 becomes -600.
    /// </summary>
    private const string FaturaAcik =
        "(F.GTOPLAM - CASE WHEN HO.HESAPTIPID IN (100,102) THEN ISNULL(F.ODENENTUTAR,0) ELSE 0 END)";

    /// <summary>
    /// Every section runs its own query against the same normalised range and scope, so the
    /// sections are consistent with each other only as far as their WHERE clauses match.
    /// sadeceResmi and depoFiltre default to off and 0, which means all depots.
    /// </summary>
    public static DashboardVerisi SatisOzet(DateTime bas, DateTime bit, bool sadeceResmi = false,
        int depoFiltre = 0, bool faturaDahil = false)
    {
        var k = Oturum.Kullanici;
        // The end date becomes an exclusive bound at the next midnight. Example: bas 5 March 14:30
        // and bit 7 March give b = 5 March 00:00 and c = 8 March 00:00. The queries' TARIH>=@BAS
        // AND TARIH<@BIT then cover all of 7 March, including 23:59.
        var b = bas.Date; var c = bit.Date.AddDays(1);
        // Users with TamYetki get 0, which SubeSart turns into no branch filter at all. Everyone
        // else is limited to their own SubeId.
        int sube = Oturum.Yetki.TamYetki ? 0 : k.SubeId;
        var ozet = OzetOku(k, b, c, sadeceResmi, depoFiltre, sube, faturaDahil);

        // The hourly section takes no faturaDahil argument, so invoices never appear in it.
        var saatlik = SaatlikOku(k, b, c, sadeceResmi, depoFiltre, sube);
        var grup = GrupOku(k, b, c, sadeceResmi, depoFiltre, sube, faturaDahil);
        var urun = UrunOku(k, b, c, sadeceResmi, depoFiltre, sube, faturaDahil);
        var kasaDoviz = KasaDovizOku(k, b, c, sadeceResmi, depoFiltre, sube, faturaDahil);
        var kasiyer = KasiyerOku(k, b, c, sadeceResmi, depoFiltre, sube, faturaDahil);
        var acik = AcikHesapOku(k, b, c, sadeceResmi, depoFiltre, sube, faturaDahil);
        var iade = IadeOku(k, b, c, sadeceResmi, depoFiltre, sube, faturaDahil);
        var gunluk = GunlukOku(k, b, c, sadeceResmi, depoFiltre, sube, faturaDahil);
        return new DashboardVerisi
        {
            Ozet = ozet, Saatlik = saatlik, Grup = grup, Urun = urun, KasaDoviz = kasaDoviz,
            Kasiyer = kasiyer, AcikHesap = acik, Iade = iade, Gunluk = gunluk
        };
    }

    /// <summary>
    /// Assumes the FATURA table is aliased F. It keeps undeleted rows of the four listed fiş types
    /// within the half-open date range. The branch clause is added only when sube is positive.
    /// </summary>
    private static string FaturaSart(int sube) =>
        "F.FIRMAID=@FIRMAID" + SubeSart(sube, "F.") +
        " AND ISNULL(F.SIL,0)=0 AND F.FISTURID IN (52,54,62,64) AND F.TARIH>=@BAS AND F.TARIH<@BIT";

    /// <summary>
    /// FATURA filters on DEPOID, while DepoSart filters TUKETIMFIS on CDEPOID, so the two helpers
    /// cannot be swapped.
    /// </summary>
    private static string FaturaDepoSart(int depo) =>
        depo <= 0 ? "" : " AND F.DEPOID=@DEPOID";

    /// <summary>Bekletilen fişler (ACIKLAMA='BEKLEME') satış değildir; sadece OKÇ (resmi) fişler modunda yalnız resmi fişler.</summary>
    private static string ResmiSart(bool sadeceResmi) =>
        " AND ISNULL(TUKETIMFIS.ACIKLAMA,'')<>'BEKLEME'" + (sadeceResmi ? " AND ISNULL(OKCFISNO,'')<>''" : "");

    /// <summary>Depo filtresi; depo 0 = tüm depolar.</summary>
    private static string DepoSart(int depo, string alias = "") =>
        depo <= 0 ? "" : $" AND {alias}CDEPOID=@DEPOID";

    /// <summary>Şube filtresi; sube 0 = tüm şubeler (TamYetki).</summary>
    private static string SubeSart(int sube, string alias = "") =>
        sube <= 0 ? "" : $" AND {alias}SUBEID=@SUBEID";

    /// <summary>Günlük Özet: TUKETIMFIS satış özeti + (faturalar dahil ise) FATURA özeti.
    /// Faturalarda Nakit/Kart ödeme hesabının tipinden, Açık = GTOPLAM - ödenen tutar.</summary>
    private static RaporOzet OzetOku(Kullanici k, DateTime bas, DateTime bit, bool sadeceResmi,
        int depo, int sube, bool faturaDahil)
    {
        // An aggregate without GROUP BY still returns one row when nothing matches, and
        // ISNULL(SUM) turns the empty sums into 0. All five parameters are passed even when
        // SubeSart or DepoSart added nothing that uses them.
        var f = SpHelper.SorguTablo(
            @"SELECT COUNT(*) AS FISADEDI, ISNULL(SUM(TTUTAR),0) AS BRUT, ISNULL(SUM(TOPLAM),0) AS NET,
                     ISNULL(SUM(NAKIT),0) AS NAKIT, ISNULL(SUM(KKARTI),0) AS KKARTI, ISNULL(SUM(ACIK),0) AS ACIK
              FROM TUKETIMFIS WITH (NOLOCK)
              WHERE FIRMAID=@FIRMAID AND ISNULL(SIL,0)=0 AND ISLEM='SATIS'
                AND TARIH>=@BAS AND TARIH<@BIT" + SubeSart(sube) + ResmiSart(sadeceResmi) + DepoSart(depo),
            ("@FIRMAID", k.FirmaId), ("@SUBEID", sube), ("@BAS", bas), ("@BIT", bit), ("@DEPOID", depo));
        // The zero defaults are what is returned when the query yields no row and invoices are not
        // included.
        int adet = 0; decimal brut = 0, net = 0, nakit = 0, kart = 0, acik = 0;
        if (f.Rows.Count > 0)
        {
            var r = f.Rows[0];
            adet = DrUzanti.Tam(r, "FISADEDI"); brut = DrUzanti.Ondalik(r, "BRUT");
            net = DrUzanti.Ondalik(r, "NET"); nakit = DrUzanti.Ondalik(r, "NAKIT");
            kart = DrUzanti.Ondalik(r, "KKARTI"); acik = DrUzanti.Ondalik(r, "ACIK");
        }
        // Invoice figures are added on top of the receipt totals. Iade types have already been
        // negated inside SQL, so returns lower brut, net, nakit, kart and açık here.
        if (faturaDahil)
        {
            var ft = SpHelper.SorguTablo(
                $@"SELECT COUNT(*) AS ADET,
                          ISNULL(SUM(F.TOPLAM*{FaturaIsaret}),0) AS BRUT,
                          ISNULL(SUM(F.GTOPLAM*{FaturaIsaret}),0) AS NET,
                          ISNULL(SUM({FaturaNakit}*{FaturaIsaret}),0) AS NAKIT,
                          ISNULL(SUM({FaturaKart}*{FaturaIsaret}),0) AS KART,
                          ISNULL(SUM({FaturaAcik}*{FaturaIsaret}),0) AS ACIK
                   FROM FATURA F WITH (NOLOCK)
                   {FaturaOdemeJoin}
                   WHERE {FaturaSart(sube)}" + FaturaDepoSart(depo),
                ("@FIRMAID", k.FirmaId), ("@SUBEID", sube), ("@BAS", bas), ("@BIT", bit), ("@DEPOID", depo));
            if (ft.Rows.Count > 0)
            {
                var r = ft.Rows[0];
                adet += DrUzanti.Tam(r, "ADET"); brut += DrUzanti.Ondalik(r, "BRUT");
                net += DrUzanti.Ondalik(r, "NET"); nakit += DrUzanti.Ondalik(r, "NAKIT");
                kart += DrUzanti.Ondalik(r, "KART"); acik += DrUzanti.Ondalik(r, "ACIK");
            }
        }
        // Builds the summary from the receipt values, plus the invoice values when faturaDahil was
        // set.
        return new RaporOzet(adet, brut, net, nakit, kart, acik);
    }

    private static List<SaatSatir> SaatlikOku(Kullanici k, DateTime bas, DateTime bit, bool sadeceResmi,
        int depo, int sube)
    {
        // The hour is taken from GERCEKTARIH when it is present, otherwise from TARIH. The range
        // filter still uses TARIH. Hours with no sales produce no row, so the list can have gaps
        // and at most 24 entries.
        var t = SpHelper.SorguTablo(
            @"SELECT DATEPART(HOUR, ISNULL(GERCEKTARIH, TARIH)) AS SAAT,
                     COUNT(*) AS FISADEDI, ISNULL(SUM(TOPLAM),0) AS TUTAR
              FROM TUKETIMFIS WITH (NOLOCK)
              WHERE FIRMAID=@FIRMAID AND ISNULL(SIL,0)=0 AND ISLEM='SATIS'
                AND TARIH>=@BAS AND TARIH<@BIT" + SubeSart(sube) + ResmiSart(sadeceResmi) + DepoSart(depo) + @"
              GROUP BY DATEPART(HOUR, ISNULL(GERCEKTARIH, TARIH))
              ORDER BY SAAT",
            ("@FIRMAID", k.FirmaId), ("@SUBEID", sube), ("@BAS", bas), ("@BIT", bit), ("@DEPOID", depo));
        // Rows are added in the order SQL returns them, which is ascending by hour.
        var liste = new List<SaatSatir>();
        foreach (DataRow r in t.Rows)
            liste.Add(new SaatSatir(
                DrUzanti.Tam(r, "SAAT"),
                DrUzanti.Tam(r, "FISADEDI"),
                DrUzanti.Ondalik(r, "TUTAR")));
        return liste;
    }

    private static List<AcikHesapSatir> AcikHesapOku(Kullanici k, DateTime bas, DateTime bit, bool sadeceResmi,
        int depo, int sube, bool faturaDahil)
    {
        // Only receipts with a positive ACIK are listed. The BEKLEME and OKCFISNO conditions are
        // written out on alias f instead of calling ResmiSart, because ResmiSart names TUKETIMFIS
        // directly, and that name cannot be used once the table is aliased. The cashier is YETKILI
        // when non-blank, otherwise the user's KODU, otherwise an empty string.
        var t = SpHelper.SorguTablo(
            @"SELECT ISNULL(f.GERCEKTARIH, f.TARIH) AS TARIH,
                     ISNULL(NULLIF(LTRIM(RTRIM(f.YETKILI)),''), ISNULL(NU.KODU,'')) AS KASIYER,
                     ISNULL(NULLIF(LTRIM(RTRIM(h.ACIKLAMA)),''), '(Cari yok)') AS CARI,
                     ISNULL(f.ACIK,0) AS TUTAR
              FROM TUKETIMFIS f WITH (NOLOCK)
              LEFT JOIN MUH_HESAP h WITH (NOLOCK) ON h.HESAPID=f.HESAPID AND h.FIRMAID=f.FIRMAID
              LEFT JOIN NOVAUSER NU WITH (NOLOCK) ON NU.NOVAUSERID=f.USERID
              WHERE f.FIRMAID=@FIRMAID AND ISNULL(f.SIL,0)=0 AND f.ISLEM='SATIS'
                AND f.TARIH>=@BAS AND f.TARIH<@BIT AND ISNULL(f.ACIK,0)>0 AND ISNULL(f.ACIKLAMA,'')<>'BEKLEME'" + SubeSart(sube, "f.") +
                (sadeceResmi ? " AND ISNULL(f.OKCFISNO,'')<>''" : "") + DepoSart(depo, "f."),
            ("@FIRMAID", k.FirmaId), ("@SUBEID", sube), ("@BAS", bas), ("@BIT", bit), ("@DEPOID", depo));
        var liste = new List<AcikHesapSatir>();
        foreach (DataRow r in t.Rows)
            liste.Add(new AcikHesapSatir(
                Convert.ToDateTime(r["TARIH"]),
                DrUzanti.Str(r, "KASIYER").Trim(),
                DrUzanti.Str(r, "CARI").Trim(),
                DrUzanti.Ondalik(r, "TUTAR")));
        // Invoice rows use the FaturaAcik amount with its sign, so an iade invoice with an open
        // part appears as a negative entry.
        if (faturaDahil)
        {
            // On invoices the cashier is the user who added the record (ADD_USERID). A missing or
            // empty code is shown as (belirsiz).
            var ft = SpHelper.SorguTablo(
                $@"SELECT F.TARIH,
                          ISNULL(NULLIF(NU.KODU,''), '(belirsiz)') AS KASIYER,
                          ISNULL(NULLIF(LTRIM(RTRIM(H.ACIKLAMA)),''), '(Cari yok)') AS CARI,
                          {FaturaAcik}*{FaturaIsaret} AS TUTAR
                   FROM FATURA F WITH (NOLOCK)
                   LEFT JOIN MUH_HESAP H WITH (NOLOCK) ON H.HESAPID=F.HESAPID AND H.FIRMAID=F.FIRMAID
                   LEFT JOIN NOVAUSER NU WITH (NOLOCK) ON NU.NOVAUSERID=F.ADD_USERID
                   {FaturaOdemeJoin}
                   WHERE {FaturaSart(sube)}" + FaturaDepoSart(depo),
                ("@FIRMAID", k.FirmaId), ("@SUBEID", sube), ("@BAS", bas), ("@BIT", bit), ("@DEPOID", depo));
            foreach (DataRow r in ft.Rows)
            {
                decimal tutar = DrUzanti.Ondalik(r, "TUTAR"); // iade faturalarında negatif olabilir
                if (tutar == 0) continue;                     // açık kalanı olmayan faturalar atlanır
                liste.Add(new AcikHesapSatir(
                    Convert.ToDateTime(r["TARIH"]),
                    DrUzanti.Str(r, "KASIYER").Trim(),
                    DrUzanti.Str(r, "CARI").Trim(),
                    tutar));
            }
        }
        // TUKETIMFIS+FATURA birleşik; hangi kaynaktan gelirse gelsin sıralama tarih desc.
        return liste.OrderByDescending(x => x.Tarih).ToList();
    }

    /// <summary>
    /// Lists returned products with positive quantity and amount, merged across receipts and,
    /// optionally, iade invoices.
    /// </summary>
    private static List<IadeSatir> IadeOku(Kullanici k, DateTime bas, DateTime bit, bool sadeceResmi,
        int depo, int sube, bool faturaDahil)
    {
        // Receipt lines with negative FMIKTAR count as returns, and both sums are negated so the
        // result is positive. Example: FMIKTAR -2, FBFIYAT 50, INDORAN 10 gives quantity 2 and
        // amount 100/100*90 = 90. A line without a stock card is named by its ACIKLAMA or by the
        // placeholder.
        var t = SpHelper.SorguTablo(
            @"SELECT ISNULL(s.ADI, ISNULL(NULLIF(i.ACIKLAMA,''), '(Stok kartı yok)')) AS ADI,
                     SUM(-i.FMIKTAR) AS MIKTAR,
                     SUM(-(i.FMIKTAR*i.FBFIYAT)/100*(100-ISNULL(i.INDORAN,0))) AS TUTAR
              FROM TUKETIMFIS f WITH (NOLOCK)
              INNER JOIN TUKETIMFISISL i WITH (NOLOCK) ON i.DEPOFISID=f.DEPOFISID
              LEFT JOIN STOK s WITH (NOLOCK) ON s.STOKID=i.STOKID
              WHERE f.FIRMAID=@FIRMAID AND ISNULL(f.SIL,0)=0 AND f.ISLEM='SATIS'
                AND ISNULL(i.SILINDI,0)=0 AND f.TARIH>=@BAS AND f.TARIH<@BIT AND i.FMIKTAR<0 AND ISNULL(f.ACIKLAMA,'')<>'BEKLEME'" +
                SubeSart(sube, "f.") + (sadeceResmi ? " AND ISNULL(f.OKCFISNO,'')<>''" : "") + DepoSart(depo, "f.") + @"
              GROUP BY ISNULL(s.ADI, ISNULL(NULLIF(i.ACIKLAMA,''), '(Stok kartı yok)'))
              ORDER BY TUTAR DESC",
            ("@FIRMAID", k.FirmaId), ("@SUBEID", sube), ("@BAS", bas), ("@BIT", bit), ("@DEPOID", depo));
        // FATURA iadeleri (FISTURID 54/64). Aynı ürün adı hem TUKETIMFISISL'den hem FATISL'den
        // gelirse tek satırda toplanır.
        var birlesik = new Dictionary<string, (decimal Mik, decimal Ttr)>();
        // The keys are trimmed names, so the invoice loop below can match on them.
        foreach (DataRow r in t.Rows)
            birlesik[DrUzanti.Str(r, "ADI").Trim()] = (DrUzanti.Ondalik(r, "MIKTAR"), DrUzanti.Ondalik(r, "TUTAR"));
        if (faturaDahil)
        {
            // Only iade invoice types and lines linked to stock (STOKID>0) are read. Here the
            // amounts are not multiplied by FaturaIsaret, so they are added as stored.
            var ft = SpHelper.SorguTablo(
                @"SELECT ISNULL(S.ADI, ISNULL(NULLIF(FI.ACIKLAMA,''), '(Stok kartı yok)')) AS ADI,
                         SUM(FI.ADET) AS MIKTAR,
                         SUM(FI.ADET*FI.BFIYAT*(1-ISNULL(FI.SATIRIND,0)/100.0)*(1-ISNULL(FI.SATIRIND2,0)/100.0)*(1-ISNULL(FI.SATIRIND3,0)/100.0)) AS TUTAR
                  FROM FATURA F WITH (NOLOCK)
                  INNER JOIN FATISL FI WITH (NOLOCK) ON FI.FATID=F.FATID
                  LEFT JOIN STOK S WITH (NOLOCK) ON S.STOKID=FI.STOKID
                  WHERE F.FIRMAID=@FIRMAID AND ISNULL(F.SIL,0)=0 AND ISNULL(FI.SIL,0)=0
                    AND F.FISTURID IN (54,64) AND FI.STOKID>0
                    AND F.TARIH>=@BAS AND F.TARIH<@BIT" + SubeSart(sube, "F.") + FaturaDepoSart(depo) + @"
                  GROUP BY ISNULL(S.ADI, ISNULL(NULLIF(FI.ACIKLAMA,''), '(Stok kartı yok)'))",
                ("@FIRMAID", k.FirmaId), ("@SUBEID", sube), ("@BAS", bas), ("@BIT", bit), ("@DEPOID", depo));
            foreach (DataRow r in ft.Rows)
            {
                string stad = DrUzanti.Str(r, "ADI").Trim();
                // A name seen only on invoices starts from zero quantity and amount.
                var mevcut = birlesik.TryGetValue(stad, out var mt) ? mt : (Mik: 0m, Ttr: 0m);
                birlesik[stad] = (mevcut.Mik + DrUzanti.Ondalik(r, "MIKTAR"), mevcut.Ttr + DrUzanti.Ondalik(r, "TUTAR"));
            }
        }
        // The SQL ORDER BY is lost in the dictionary, so the merged list is sorted again by
        // amount, largest first.
        return birlesik.Select(kv => new IadeSatir(kv.Key, kv.Value.Mik, kv.Value.Ttr))
            .OrderByDescending(x => x.Tutar).ToList();
    }

    private static List<GunSatir> GunlukOku(Kullanici k, DateTime bas, DateTime bit, bool sadeceResmi,
        int depo, int sube, bool faturaDahil)
    {
        // Groups by calendar date of TARIH, so the time of day is dropped before summing.
        var t = SpHelper.SorguTablo(
            @"SELECT CAST(TARIH AS DATE) AS GUN, ISNULL(SUM(TOPLAM),0) AS TUTAR
              FROM TUKETIMFIS WITH (NOLOCK)
              WHERE FIRMAID=@FIRMAID AND ISNULL(SIL,0)=0 AND ISLEM='SATIS'
                AND TARIH>=@BAS AND TARIH<@BIT" + SubeSart(sube) + ResmiSart(sadeceResmi) + DepoSart(depo) + @"
              GROUP BY CAST(TARIH AS DATE)
              ORDER BY GUN",
            ("@FIRMAID", k.FirmaId), ("@SUBEID", sube), ("@BAS", bas), ("@BIT", bit), ("@DEPOID", depo));
        // Keys are midnight DateTime values, which is what lets receipt and invoice rows for the
        // same day fall on one key.
        var dict = new Dictionary<DateTime, decimal>();
        foreach (DataRow r in t.Rows)
            dict[Convert.ToDateTime(r["GUN"])] = DrUzanti.Ondalik(r, "TUTAR");
        if (faturaDahil)
        {
            // Adds signed GTOPLAM per day, so a day with only iade invoices can end with a
            // negative total.
            var ft = SpHelper.SorguTablo(
                $@"SELECT CAST(F.TARIH AS DATE) AS GUN, ISNULL(SUM(F.GTOPLAM*{FaturaIsaret}),0) AS TUTAR
                   FROM FATURA F WITH (NOLOCK)
                   WHERE " + FaturaSart(sube) + FaturaDepoSart(depo) + @"
                   GROUP BY CAST(F.TARIH AS DATE)",
                ("@FIRMAID", k.FirmaId), ("@SUBEID", sube), ("@BAS", bas), ("@BIT", bit), ("@DEPOID", depo));
            foreach (DataRow r in ft.Rows)
            {
                DateTime gun = Convert.ToDateTime(r["GUN"]);
                decimal tutar = DrUzanti.Ondalik(r, "TUTAR");
                dict[gun] = dict.TryGetValue(gun, out var onceki) ? onceki + tutar : tutar; // aynı gün iki kaynak toplanır
            }
        }
        // Sorts by date ascending. Days with no sales from either source are missing, not zero.
        return dict.OrderBy(kv => kv.Key).Select(kv => new GunSatir(kv.Key, kv.Value)).ToList();
    }

    private static List<GrupSatir> GrupOku(Kullanici k, DateTime bas, DateTime bit, bool sadeceResmi,
        int depo, int sube, bool faturaDahil)
    {
        // Lines are linked to their stock group with inner joins, so lines without a stock card or
        // group are left out. The net amount uses a single percentage discount. Example: FMIKTAR
        // 3, FBFIYAT 40, INDORAN 25 gives 120/100*75 = 90.
        var t = SpHelper.SorguTablo(
            @"SELECT SGRUP.GRUPKODU, SGRUP.GRUPADI, SUM(FMIKTAR) AS MIKTAR,
                     SUM((FMIKTAR*FBFIYAT)/100*(100-TUKETIMFISISL.INDORAN)) AS NETTOPLAM
              FROM TUKETIMFIS WITH (NOLOCK)
              INNER JOIN TUKETIMFISISL WITH (NOLOCK) ON TUKETIMFIS.DEPOFISID=TUKETIMFISISL.DEPOFISID
              INNER JOIN STOK WITH (NOLOCK) ON TUKETIMFISISL.STOKID=STOK.STOKID
              INNER JOIN SGRUP WITH (NOLOCK) ON STOK.GRUPID=SGRUP.SGRUPID
              WHERE ISNULL(TUKETIMFIS.SIL,0)=0 AND ISNULL(TUKETIMFISISL.SILINDI,0)=0
                AND TUKETIMFIS.FIRMAID=@FIRMAID
                AND TUKETIMFIS.TARIH>=@BAS AND TUKETIMFIS.TARIH<@BIT" + SubeSart(sube, "TUKETIMFIS.") + ResmiSart(sadeceResmi) + DepoSart(depo, "TUKETIMFIS.") + @"
              GROUP BY SGRUP.GRUPKODU, SGRUP.GRUPADI
              ORDER BY SUM((FMIKTAR*FBFIYAT)/100*(100-TUKETIMFISISL.INDORAN)) DESC, SGRUP.GRUPKODU",
            ("@FIRMAID", k.FirmaId), ("@SUBEID", sube), ("@BAS", bas), ("@BIT", bit), ("@DEPOID", depo));
        var birlesik = new Dictionary<string, (decimal Mik, decimal Net)>();
        foreach (DataRow r in t.Rows)
        {
            // The group is keyed by name, falling back to its code when the name is blank. The
            // invoice query applies the same fallback through NULLIF, so the two sources merge on
            // the same key.
            string ad = DrUzanti.Str(r, "GRUPADI").Trim();
            if (ad.Length == 0) ad = DrUzanti.Str(r, "GRUPKODU").Trim();
            birlesik[ad] = (DrUzanti.Ondalik(r, "MIKTAR"), DrUzanti.Ondalik(r, "NETTOPLAM"));
        }
        if (faturaDahil)
        {
            // Ürün sekmesiyle aynı mantık; stoğa bağlı satırlar (iade dahil, eksi işaretle)
            var ft = SpHelper.SorguTablo(
                $@"SELECT ISNULL(NULLIF(SG.GRUPADI,''), SG.GRUPKODU) AS AD,
                          SUM(FI.ADET*{FaturaIsaret}) AS MIKTAR,
                          SUM(FI.ADET*FI.BFIYAT*(1-ISNULL(FI.SATIRIND,0)/100.0)*(1-ISNULL(FI.SATIRIND2,0)/100.0)*(1-ISNULL(FI.SATIRIND3,0)/100.0)*{FaturaIsaret}) AS NET
                   FROM FATURA F WITH (NOLOCK)
                   INNER JOIN FATISL FI WITH (NOLOCK) ON FI.FATID=F.FATID
                   INNER JOIN STOK S WITH (NOLOCK) ON S.STOKID=FI.STOKID
                   INNER JOIN SGRUP SG WITH (NOLOCK) ON SG.SGRUPID=S.GRUPID
                   WHERE {FaturaSart(sube)} AND ISNULL(FI.SIL,0)=0 AND FI.STOKID>0" + FaturaDepoSart(depo) + @"
                   GROUP BY SG.GRUPKODU, SG.GRUPADI",
                ("@FIRMAID", k.FirmaId), ("@SUBEID", sube), ("@BAS", bas), ("@BIT", bit), ("@DEPOID", depo));
            foreach (DataRow r in ft.Rows)
            {
                string ad = DrUzanti.Str(r, "AD").Trim();
                var onceki = birlesik.TryGetValue(ad, out var o) ? o : (Mik: 0m, Net: 0m);
                birlesik[ad] = (onceki.Mik + DrUzanti.Ondalik(r, "MIKTAR"), onceki.Net + DrUzanti.Ondalik(r, "NET"));
            }
        }
        // Sorted by net amount, largest first. The SQL ordering on code is not kept.
        return birlesik.Select(kv => new GrupSatir(kv.Key, kv.Value.Net, kv.Value.Mik))
            .OrderByDescending(g => g.Net).ToList();
    }

    private static List<UrunSatir> UrunOku(Kullanici k, DateTime bas, DateTime bit, bool sadeceResmi,
        int depo, int sube, bool faturaDahil)
    {
        // Inner joins to STOK and SGRUP mean only lines with a stock card that has a group are
        // counted. The result is keyed by trimmed STOK.ADI.
        var t = SpHelper.SorguTablo(
            @"SELECT STOK.ADI, SUM(FMIKTAR) AS MIKTAR,
                     SUM((FMIKTAR*FBFIYAT)/100*(100-TUKETIMFISISL.INDORAN)) AS NETTOPLAM
              FROM TUKETIMFIS WITH (NOLOCK)
              INNER JOIN TUKETIMFISISL WITH (NOLOCK) ON TUKETIMFIS.DEPOFISID=TUKETIMFISISL.DEPOFISID
              INNER JOIN STOK WITH (NOLOCK) ON TUKETIMFISISL.STOKID=STOK.STOKID
              INNER JOIN SGRUP WITH (NOLOCK) ON STOK.GRUPID=SGRUP.SGRUPID
              WHERE ISNULL(TUKETIMFIS.SIL,0)=0 AND ISNULL(TUKETIMFISISL.SILINDI,0)=0
                AND TUKETIMFIS.FIRMAID=@FIRMAID
                AND TUKETIMFIS.TARIH>=@BAS AND TUKETIMFIS.TARIH<@BIT" + SubeSart(sube, "TUKETIMFIS.") + ResmiSart(sadeceResmi) + DepoSart(depo, "TUKETIMFIS.") + @"
              GROUP BY STOK.ADI, SGRUP.GRUPKODU, SGRUP.GRUPADI
              ORDER BY SUM(FMIKTAR) DESC, SGRUP.GRUPKODU",
            ("@FIRMAID", k.FirmaId), ("@SUBEID", sube), ("@BAS", bas), ("@BIT", bit), ("@DEPOID", depo));
        var birlesik = new Dictionary<string, (decimal Mik, decimal Net)>();
        foreach (DataRow r in t.Rows)
            birlesik[DrUzanti.Str(r, "ADI").Trim()] = (DrUzanti.Ondalik(r, "MIKTAR"), DrUzanti.Ondalik(r, "NETTOPLAM"));
        if (faturaDahil)
        {
            // Unlike the receipt query, this query does not join SGRUP, so invoice lines only need
            // a stock card.
            var ft = SpHelper.SorguTablo(
                $@"SELECT S.ADI,
                          SUM(FI.ADET*{FaturaIsaret}) AS MIKTAR,
                          SUM(FI.ADET*FI.BFIYAT*(1-ISNULL(FI.SATIRIND,0)/100.0)*(1-ISNULL(FI.SATIRIND2,0)/100.0)*(1-ISNULL(FI.SATIRIND3,0)/100.0)*{FaturaIsaret}) AS NET
                   FROM FATURA F WITH (NOLOCK)
                   INNER JOIN FATISL FI WITH (NOLOCK) ON FI.FATID=F.FATID
                   INNER JOIN STOK S WITH (NOLOCK) ON S.STOKID=FI.STOKID
                   WHERE {FaturaSart(sube)} AND ISNULL(FI.SIL,0)=0 AND FI.STOKID>0" + FaturaDepoSart(depo) + @"
                   GROUP BY S.ADI",
                ("@FIRMAID", k.FirmaId), ("@SUBEID", sube), ("@BAS", bas), ("@BIT", bit), ("@DEPOID", depo));
            foreach (DataRow r in ft.Rows)
            {
                string ad = DrUzanti.Str(r, "ADI").Trim();
                var o = birlesik.TryGetValue(ad, out var v) ? v : (Mik: 0m, Net: 0m);
                birlesik[ad] = (o.Mik + DrUzanti.Ondalik(r, "MIKTAR"), o.Net + DrUzanti.Ondalik(r, "NET"));
            }
        }
        // Sorted by quantity, largest first, which matches the SQL order used for the receipt
        // rows.
        return birlesik.Select(kv => new UrunSatir(kv.Key, kv.Value.Mik, kv.Value.Net))
            .OrderByDescending(u => u.Miktar).ToList();
    }

    private static List<KasaDovizSatir> KasaDovizOku(Kullanici k, DateTime bas, DateTime bit, bool sadeceResmi,
        int depo, int sube, bool faturaDahil)
    {
        // TUTAR is the amount converted with KUR, and a NULL KUR counts as 1. DVZTUTAR is the
        // amount in the original currency. Example: 100 in a currency with KUR 30 gives TUTAR 3000
        // and DVZTUTAR 100. A NULL DOVIZ is shown as TL.
        var t = SpHelper.SorguTablo(
            @"SELECT ODEMETURU, ODEMETURID, SUM(TUTAR*ISNULL(KUR,1)) AS TUTAR, SUM(TUTAR) AS DVZTUTAR,
                     ISNULL(SATISODEME.DOVIZ,'TL') AS DOVIZ
              FROM SATISODEME WITH (NOLOCK)
              INNER JOIN TUKETIMFIS WITH (NOLOCK) ON SATISODEME.DEPOFISID=TUKETIMFIS.DEPOFISID
              WHERE ISNULL(SIL,0)=0 AND ISLEM='SATIS'
                AND TUKETIMFIS.FIRMAID=@FIRMAID
                AND TUKETIMFIS.TARIH>=@BAS AND TUKETIMFIS.TARIH<@BIT" + SubeSart(sube, "TUKETIMFIS.") + ResmiSart(sadeceResmi) + DepoSart(depo, "TUKETIMFIS.") + @"
              GROUP BY ODEMETURU, ODEMETURID, SATISODEME.DOVIZ
              ORDER BY ODEMETURID",
            ("@FIRMAID", k.FirmaId), ("@SUBEID", sube), ("@BAS", bas), ("@BIT", bit), ("@DEPOID", depo));
        // Her ödeme türü/döviz ayrı satır; faturalar dahil ise Nakit, Kart ve Açık Hesap
        // toplamları TL olarak ayrı satırlarda eklenir.
        var liste = new List<KasaDovizSatir>();
        // Writes the invoice totals as TL rows, with the same value for the currency amount and
        // the TL amount.
        void EkleSatir(string ad, decimal tutar)
        {
            // Zero totals are skipped, so a payment kind with no invoices produces no row.
            if (tutar == 0) return;
            liste.Add(new KasaDovizSatir(ad, "TL", tutar, tutar));
        }
        foreach (DataRow r in t.Rows)
        {
            // The constructor takes the currency amount before the TL amount, matching the order
            // EkleSatir uses.
            liste.Add(new KasaDovizSatir(
                DrUzanti.Str(r, "ODEMETURU").Trim(),
                DrUzanti.Str(r, "DOVIZ").Trim(),
                DrUzanti.Ondalik(r, "DVZTUTAR"),
                DrUzanti.Ondalik(r, "TUTAR")));
        }
        if (faturaDahil)
        {
            // With no GROUP BY this query always returns one row, and ISNULL turns empty sums into
            // 0, which EkleSatir then drops.
            var ft = SpHelper.SorguTablo(
                $@"SELECT ISNULL(SUM({FaturaNakit}*{FaturaIsaret}),0) AS NAKIT,
                          ISNULL(SUM({FaturaKart}*{FaturaIsaret}),0) AS KART,
                          ISNULL(SUM({FaturaAcik}*{FaturaIsaret}),0) AS ACIK
                   FROM FATURA F WITH (NOLOCK)
                   {FaturaOdemeJoin}
                   WHERE {FaturaSart(sube)}" + FaturaDepoSart(depo),
                ("@FIRMAID", k.FirmaId), ("@SUBEID", sube), ("@BAS", bas), ("@BIT", bit), ("@DEPOID", depo));
            if (ft.Rows.Count > 0)
            {
                var r = ft.Rows[0];
                EkleSatir("Fatura — Nakit", DrUzanti.Ondalik(r, "NAKIT"));
                EkleSatir("Fatura — Kredi Kartı", DrUzanti.Ondalik(r, "KART"));
                EkleSatir("Fatura — Açık Hesap", DrUzanti.Ondalik(r, "ACIK"));
            }
        }
        return liste;
    }

    /// <summary>Stok bazlı satış raporu: oturumdaki şubenin TUKETIMFIS kalemleri grup, ürün ve birim
    /// bazında toplanır. Stok kartı yoksa ürün adı TUKETIMFISISL.ACIKLAMA'dan gelir. Arama metni
    /// stok adı, stok barkodu ve ek barkodlarda aranır.</summary>
    public static List<StokSatisRaporSatir> StokSatisRapor(DateTime bas, DateTime bit, string arama = "",
        bool sadeceResmi = false, int depoFiltre = 0)
    {
        var k = Oturum.Kullanici;
        // Lines without a stock card are kept through LEFT JOINs. Their name comes from ACIKLAMA,
        // their unit from FBIRIM, and their group becomes (Grupsuz). Unlike SatisOzet, this report
        // always filters on the session's SubeId, whatever TamYetki says.
        string topla = "\n            SELECT ISNULL(SGRUP.GRUPADI, '(Grupsuz)') AS GRUPADI,\n                   ISNULL(STOK.ADI, ISNULL(NULLIF(TUKETIMFISISL.ACIKLAMA,''), '(Stok kartı yok)')) AS ADI,\n                   ISNULL(STOK.BIRIM, ISNULL(TUKETIMFISISL.FBIRIM,'')) AS BIRIM,\n                   SUM(FMIKTAR) AS MIKTAR,\n                   SUM((FMIKTAR*FBFIYAT)/100*(100-ISNULL(TUKETIMFISISL.INDORAN,0))) AS NETTOPLAM,\n                   SUM(FMIKTAR*ISNULL(FBMALIYET,0)) AS MALIYET\n            FROM TUKETIMFIS WITH (NOLOCK)\n            INNER JOIN TUKETIMFISISL WITH (NOLOCK) ON TUKETIMFIS.DEPOFISID=TUKETIMFISISL.DEPOFISID\n            LEFT JOIN STOK  WITH (NOLOCK) ON TUKETIMFISISL.STOKID=STOK.STOKID\n            LEFT JOIN SGRUP WITH (NOLOCK) ON STOK.GRUPID=SGRUP.SGRUPID\n            WHERE ISNULL(TUKETIMFIS.SIL,0)=0 AND ISNULL(TUKETIMFISISL.SILINDI,0)=0\n              AND TUKETIMFIS.FIRMAID=@FIRMAID AND TUKETIMFIS.SUBEID=@SUBEID\n              AND TUKETIMFIS.TARIH>=@T1 AND TUKETIMFIS.TARIH<@T2 AND ISNULL(TUKETIMFIS.ACIKLAMA,'')<>'BEKLEME'";
        if (sadeceResmi)
            topla += " AND ISNULL(TUKETIMFIS.OKCFISNO,'')<>''";
        if (depoFiltre > 0)
            topla += " AND TUKETIMFIS.CDEPOID=@DEPOID";
        // Search matches the stock name, the main barcode, or any undeleted extra barcode in
        // BARKOD. An empty search adds no condition.
        if (arama.Length > 0)
            topla += @" AND (STOK.ADI LIKE @ARA OR STOK.BARKOD LIKE @ARA
                       OR STOK.STOKID IN (SELECT B.STOKID FROM BARKOD B WITH (NOLOCK)
                                          WHERE B.FIRMAID=@FIRMAID AND ISNULL(B.SIL,0)=0
                                            AND B.BARKOD LIKE @ARA))";
        // The GROUP BY repeats the ISNULL expressions from the SELECT. ORDER BY 1, 2 sorts by
        // group name, then by product name.
        topla += @"
            GROUP BY ISNULL(SGRUP.GRUPADI, '(Grupsuz)'),
                     ISNULL(STOK.ADI, ISNULL(NULLIF(TUKETIMFISISL.ACIKLAMA,''), '(Stok kartı yok)')),
                     ISNULL(STOK.BIRIM, ISNULL(TUKETIMFISISL.FBIRIM,''))
            ORDER BY 1, 2";
        // The bounds are sent as invariant yyyy-MM-dd strings. T2 is the day after bit, so the end
        // day is fully included. @ARA wraps the text in % for a contains match.
        var t = SpHelper.SorguTablo(topla,
            ("@FIRMAID", k.FirmaId), ("@SUBEID", k.SubeId),
            ("@T1", bas.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)),
            ("@T2", bit.Date.AddDays(1).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)),
            ("@ARA", "%" + arama + "%"), ("@DEPOID", depoFiltre));
        // The list is sized up front to the row count, since each row gives exactly one entry.
        var liste = new List<StokSatisRaporSatir>(t.Rows.Count);
        foreach (System.Data.DataRow r in t.Rows)
            liste.Add(new StokSatisRaporSatir(
                DrUzanti.Str(r, "GRUPADI").Trim(), DrUzanti.Str(r, "ADI").Trim(), DrUzanti.Str(r, "BIRIM").Trim(),
                DrUzanti.Ondalik(r, "MIKTAR"), DrUzanti.Ondalik(r, "NETTOPLAM"), DrUzanti.Ondalik(r, "MALIYET")));
        return liste;
    }

    // Kasiyer kolonu: TUKETIMFIS.YETKILI birincil; boşsa NOVAUSER.KODU'ya düşülür.
    // Farklı şubelerde aynı ada düşen satırlar tek kasiyer satırında toplanır.
    private static List<KasiyerSatir> KasiyerOku(Kullanici k, DateTime bas, DateTime bit, bool sadeceResmi,
        int depo, int sube, bool faturaDahil)
    {
        // The query groups by branch name and cashier. Rows for the same cashier name in different
        // branches are then added together in the dictionary below.
        var t = SpHelper.SorguTablo(
            @"SELECT ISNULL(NULLIF(LTRIM(RTRIM(TUKETIMFIS.YETKILI)),''),ISNULL(NU.KODU,'')) AS YETKILI,
                     SUM(TOPLAM) AS TOPLAM, SUM(NAKIT) AS NAKIT, SUM(KKARTI) AS KKARTI
              FROM TUKETIMFIS WITH (NOLOCK)
              INNER JOIN SUBELER WITH (NOLOCK) ON TUKETIMFIS.SUBEID=SUBELER.SUBEID
              LEFT JOIN NOVAUSER NU WITH (NOLOCK) ON NU.NOVAUSERID=TUKETIMFIS.USERID
              WHERE ISNULL(TUKETIMFIS.SIL,0)=0
                AND TUKETIMFIS.FIRMAID=@FIRMAID
                AND TUKETIMFIS.TARIH>=@BAS AND TUKETIMFIS.TARIH<@BIT" + SubeSart(sube, "TUKETIMFIS.") + ResmiSart(sadeceResmi) + DepoSart(depo, "TUKETIMFIS.") + @"
              GROUP BY SUBELER.SUBEADI, ISNULL(NULLIF(LTRIM(RTRIM(TUKETIMFIS.YETKILI)),''),ISNULL(NU.KODU,''))
              ORDER BY SUBELER.SUBEADI, 2",
            ("@FIRMAID", k.FirmaId), ("@SUBEID", sube), ("@BAS", bas), ("@BIT", bit), ("@DEPOID", depo));
        var dict = new Dictionary<string, (decimal Toplam, decimal Nakit, decimal Kkarti)>();
        foreach (DataRow r in t.Rows)
        {
            string ad = DrUzanti.Str(r, "YETKILI").Trim();
            // A blank name becomes (belirsiz), which is the same label the invoice query gives
            // when there is no code. Unknown cashiers from both sources therefore merge into one
            // row.
            if (ad.Length == 0) ad = "(belirsiz)";
            // The first time a name appears, it starts from three zero totals.
            var y = dict.TryGetValue(ad, out var cur) ? cur : (0m, 0m, 0m);
            dict[ad] = (y.Item1 + DrUzanti.Ondalik(r, "TOPLAM"), y.Item2 + DrUzanti.Ondalik(r, "NAKIT"),
                y.Item3 + DrUzanti.Ondalik(r, "KKARTI"));
        }
        // Invoice totals use signed GTOPLAM, and cash and card come from the payment account type.
        // The results are added to the cashier rows with the same name.
        if (faturaDahil)
        {
            // Faturada kasiyer: kaydı ekleyen kullanıcının NOVAUSER.KODU'su; nakit/kart
            // ödeme hesabının tipinden (100/102).
            var ft = SpHelper.SorguTablo(
                $@"SELECT ISNULL(NULLIF(NU.KODU,''), '(belirsiz)') AS YETKILI,
                          ISNULL(SUM(F.GTOPLAM*{FaturaIsaret}),0) AS TOPLAM,
                          ISNULL(SUM({FaturaNakit}*{FaturaIsaret}),0) AS NAKIT,
                          ISNULL(SUM({FaturaKart}*{FaturaIsaret}),0) AS KART
                   FROM FATURA F WITH (NOLOCK)
                   LEFT JOIN NOVAUSER NU WITH (NOLOCK) ON NU.NOVAUSERID=F.ADD_USERID
                   {FaturaOdemeJoin}
                   WHERE {FaturaSart(sube)}" + FaturaDepoSart(depo) + @"
                   GROUP BY NU.KODU",
                ("@FIRMAID", k.FirmaId), ("@SUBEID", sube), ("@BAS", bas), ("@BIT", bit), ("@DEPOID", depo));
            foreach (DataRow r in ft.Rows)
            {
                string ad = DrUzanti.Str(r, "YETKILI").Trim();
                var y = dict.TryGetValue(ad, out var cur) ? cur : (0m, 0m, 0m);
                dict[ad] = (y.Item1 + DrUzanti.Ondalik(r, "TOPLAM"), y.Item2 + DrUzanti.Ondalik(r, "NAKIT"),
                    y.Item3 + DrUzanti.Ondalik(r, "KART"));
            }
        }
        // No sort is applied here, so the order is whatever order the dictionary enumerates in.
        return dict.Select(kv => new KasiyerSatir(kv.Key, kv.Value.Toplam, kv.Value.Nakit, kv.Value.Kkarti)).ToList();
    }
}
