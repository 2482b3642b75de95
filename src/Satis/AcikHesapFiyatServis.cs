/*
 * Finds open-account retail sale slips and either raises line prices to the stock list price or
 * puts back the price saved by an earlier raise, then reports on the history rows those runs
 * write. CariOzetListe feeds account selection with per-account counts, Guncelle and GeriAl both
 * route into IsleOrtak, and the Rapor methods only read the history table. Every query is scoped
 * to the firm of the current session user. Each slip is written line by line and then at header
 * level, and failures are caught per slip so one slip does not stop the batch.
 */
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

// v11.2.13 — Açık Hesap Liste Fiyatı Güncelle.
//
// Açık hesaba atılmış perakende SATIŞ fişlerinin kalemleri güncel liste fiyatına
// (STOK.SFIYAT1) çekilir; yalnız liste fiyatı kalem fiyatından yüksek olan kalemler güncellenir.
//
// Kalem tutarı: NET = ROUND(MIKTAR * BFIYAT * (1 - INDORAN/100), 2).
// KDV/ÖTV/ÖİV: eski kalem vergileri yeni NET / eski NET oranıyla ölçeklenir.
// Fiş üstü TOPLAM, TTUTAR, ACIK ve vergi toplamları kalem farklarıyla güncellenir
// (ACIK sıfırın altına inmez).
//
// Geri al: güncellemede eski fiyat kalemin ESKIFIYAT kolonuna, eski toplam fişin
// ESKITOPLAM kolonuna yazılır; geri alma BFIYAT'ı ESKIFIYAT'a döndürür ve bu kolonları boşaltır.
// Geçmiş: her kalem değişikliği ACIKHESAP_FIYAT_GECMISI tablosuna yazılır (raporlama).
// Bir fişte hata olursa fiş hatalı sayılır, diğer fişlerle devam edilir.
// Log: LogServis.Izle/DuzeltLogla.
//
// DİKKAT: Bekleme fişleri (ACIKLAMA='BEKLEME') ve silinmiş fişler atlanır.

namespace ElmeMex.Masaustu.Satis;

/// <summary>
/// Holds no state of its own; each method reads Oturum.Kullanici at call time, so it acts on
/// whichever firm is logged in then.
/// </summary>
public static class AcikHesapFiyatServis
{
    private const string AcikSatisWhere =
        "tf.FIRMAID=@F AND ISNULL(tf.ACIK,0)>0 AND tf.ISLEM='SATIS' " +
        "AND ISNULL(tf.ACIKLAMA,'')<>'BEKLEME' AND ISNULL(tf.SIL,0)=0";

    private const string RaporWhere =
        "g.FIRMAID=@F AND g.TARIH >= @T1 AND g.TARIH < @T2";

    /// <summary>Güncellenebilir veya geri alınabilir kalemi olan cariler (özet bilgisiyle).</summary>
    public static List<AcikCariOzet> CariOzetListe()
    {
        var k = Oturum.Kullanici;
        // An account is listed when at least one line is updatable (list price above line price by
        // more than 0.0001, the same test IsleOrtak uses) or revertable (ESKIFIYAT set). The LEFT
        // JOIN keeps lines with no stock row, which count toward KALEMSAYISI but never toward
        // GUNCELLENEBILIR. The title falls back to ACIKLAMA when UNVANI is blank or only spaces.
        var dt = SpHelper.SorguTablo(
            "SELECT h.HESAPID, h.KODU," +
            "       ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(h.UNVANI,''))),''), ISNULL(h.ACIKLAMA,'')) AS UNVAN," +
            "       COUNT(DISTINCT tf.DEPOFISID) AS FISSAYISI," +
            "       COUNT(isl.DEPOFISISLID) AS KALEMSAYISI," +
            "       SUM(CASE WHEN s.SFIYAT1 IS NOT NULL" +
            "                 AND ISNULL(s.SFIYAT1,0) > ISNULL(isl.BFIYAT,0) + 0.0001" +
            "                THEN 1 ELSE 0 END) AS GUNCELLENEBILIR," +
            "       SUM(CASE WHEN isl.ESKIFIYAT IS NOT NULL THEN 1 ELSE 0 END) AS GERIALINABILIR" +
            " FROM TUKETIMFIS tf WITH (NOLOCK)" +
            " JOIN TUKETIMFISISL isl WITH (NOLOCK) ON isl.DEPOFISID=tf.DEPOFISID" +
            " JOIN MUH_HESAP h WITH (NOLOCK) ON h.HESAPID=tf.CARIID" +
            " LEFT JOIN STOK s WITH (NOLOCK) ON s.STOKID=isl.STOKID AND s.FIRMAID=tf.FIRMAID" +
            " WHERE " + AcikSatisWhere +
            " GROUP BY h.HESAPID, h.KODU, ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(h.UNVANI,''))),''), ISNULL(h.ACIKLAMA,''))" +
            " HAVING SUM(CASE WHEN s.SFIYAT1 IS NOT NULL" +
            "                   AND ISNULL(s.SFIYAT1,0) > ISNULL(isl.BFIYAT,0) + 0.0001" +
            "                 THEN 1 ELSE 0 END) > 0" +
            "     OR SUM(CASE WHEN isl.ESKIFIYAT IS NOT NULL THEN 1 ELSE 0 END) > 0" +
            " ORDER BY UNVAN",
            ("@F", k.FirmaId));
        var list = new List<AcikCariOzet>();
        // The title is trimmed again here because the ACIKLAMA fallback is not trimmed in SQL.
        foreach (System.Data.DataRow r in dt.Rows)
            list.Add(new AcikCariOzet(
                r.Tam("HESAPID"), r.Str("KODU"), r.Str("UNVAN").Trim(),
                r.Tam("FISSAYISI"), r.Tam("KALEMSAYISI"),
                r.Tam("GUNCELLENEBILIR"), r.Tam("GERIALINABILIR")));
        return list;
    }

    /// <summary>Seçili açık hesapların açık satış fişlerinde liste fiyatı (SFIYAT1) daha yüksek
    /// olan kalemleri SFIYAT1'e eşitler. Fiş tutarları + KDV bileşenleri yeniden hesaplanır.</summary>
    public static IsleSonuc Guncelle(List<int> hesapIdler)
        => IsleOrtak(hesapIdler, false);

    /// <summary>v11.2.17 — Geri al: BFIYAT eski haline döner (ESKIFIYAT kolonu),
    /// fiş tutarları + KDV bileşenleri güncelleme ile aynı formülle geri alınır.</summary>
    public static IsleSonuc GeriAl(List<int> hesapIdler)
        => IsleOrtak(hesapIdler, true);

    /// <summary>Ortak uygula: geriAl=false → fiyat SFIYAT1'e güncelle;
    /// geriAl=true → ESKIFIYAT'a geri çevir. KDV/ÖTV/ÖİV yeni/eski net oranıyla ölçeklenir.</summary>
    private static IsleSonuc IsleOrtak(List<int> hesapIdler, bool geriAl)
    {
        // An empty selection returns a zero result without querying, which also avoids building an
        // IN clause with no members.
        if (hesapIdler.Count == 0) return new IsleSonuc(0, 0, 0, 0m, 0);

        var k = Oturum.Kullanici;
        var pars = new List<(string, object?)> { ("@F", k.FirmaId) };
        // Each account id becomes its own parameter @H0, @H1, and so on, so ids never enter the
        // SQL text; for ids [12, 40], ph is "@H0,@H1". string.Join enumerates the Select at once,
        // so pars holds every @H name before ToArray runs below.
        var ph = string.Join(",", hesapIdler.Select((id, i) =>
        {
            var name = "@H" + i;
            pars.Add((name, id));
            return name;
        }));

        // Revert picks lines that carry a saved price; update picks lines whose list price beats
        // the current price by more than 0.0001, matching the counts from CariOzetListe.
        var toWhere = geriAl
            ? "isl.ESKIFIYAT IS NOT NULL"
            : "s.SFIYAT1 IS NOT NULL AND ISNULL(s.SFIYAT1,0) > ISNULL(isl.BFIYAT,0) + 0.0001";

        // One row per selected line, with the slip header repeated on each row and rows ordered by
        // slip id, so the grouping below can read header totals from any row of a slip.
        var dt = SpHelper.SorguTablo(
            "SELECT tf.DEPOFISID, tf.CARIID, tf.TOPLAM, tf.TTUTAR, tf.ACIK, tf.KDV, tf.OTV, tf.OIV," +
            "       isl.DEPOFISISLID, isl.STOKID, ISNULL(isl.ACIKLAMA,'') AS URUNADI," +
            "       isl.MIKTAR, isl.BFIYAT, ISNULL(isl.INDORAN,0) AS INDORAN," +
            "       isl.KDV AS ISLKDV, isl.OTV AS ISLOTV, isl.OIV AS ISLOIV, isl.ESKIFIYAT," +
            "       s.SFIYAT1" +
            " FROM TUKETIMFIS tf WITH (NOLOCK)" +
            " JOIN TUKETIMFISISL isl WITH (NOLOCK) ON isl.DEPOFISID=tf.DEPOFISID" +
            " LEFT JOIN STOK s WITH (NOLOCK) ON s.STOKID=isl.STOKID AND s.FIRMAID=tf.FIRMAID" +
            $" WHERE {AcikSatisWhere} AND tf.CARIID IN ({ph}) AND {toWhere}" +
            " ORDER BY tf.DEPOFISID",
            pars.ToArray());

        // Run totals: slips changed, lines changed, slips that threw, and net amount change;
        // carTum collects the distinct accounts that had at least one slip changed.
        int gFis = 0, gKalem = 0, gHata = 0;
        decimal gFark = 0m;
        var carTum = new HashSet<int>();

        foreach (var g in dt.Rows.Cast<System.Data.DataRow>().GroupBy(r => r.Tam("DEPOFISID")))
        {
            int fid = g.Key;
            try
            {
                // Header values come from the first row of the group, since every row of a slip
                // carries the same header columns.
                decimal oldTop = g.First().Ondalik("TOPLAM");
                decimal oldTT = g.First().Ondalik("TTUTAR");
                decimal oldAcik = g.First().Ondalik("ACIK");
                decimal oldKDV = g.First().Ondalik("KDV");
                decimal oldOTV = g.First().Ondalik("OTV");
                decimal oldOIV = g.First().Ondalik("OIV");

                decimal sumFark = 0m, sumKDV = 0m, sumOTV = 0m, sumOIV = 0m;
                // Every new value for the slip is computed into sim before any UPDATE runs. eskiF
                // is the price to save for a later revert (null on revert), and log carries the
                // values for the history row.
                var sim = new List<(int kalemId, decimal yeniF, decimal yeniKDV, decimal yeniOTV, decimal yeniOIV, decimal? eskiF, int? stokId, (string ad, decimal miktar, decimal esk, decimal oldT, decimal yeniT) log)>();

                foreach (var r in g)
                {
                    decimal mk = r.Ondalik("MIKTAR");
                    decimal bOld = r.Ondalik("BFIYAT");
                    decimal indo = r.Ondalik("INDORAN");
                    decimal newF = geriAl ? r.Ondalik("ESKIFIYAT") : r.Ondalik("SFIYAT1");
                    // A target price of zero or below is skipped, so a line is never set to a
                    // non-positive price.
                    if (newF <= 0m) continue;
                    if (!geriAl && newF <= bOld) continue;
                    // Such a line is not written, so its ESKIFIYAT stays set and it remains
                    // revertable.
                    if (geriAl && newF == bOld) continue; // zaten eski fiyatta

                    // Example: MIKTAR 3, BFIYAT 10, INDORAN 5 gives oldNet 3*10*0.95 = 28.50; a
                    // new price of 12 gives newNet 34.20 and ratio 1.2.
                    decimal oldNet = decimal.Round(mk * bOld * (1m - indo / 100m), 2);
                    decimal newNet = decimal.Round(mk * newF * (1m - indo / 100m), 2);
                    // A zero old net (zero quantity or a 100 percent discount) uses ratio 1, which
                    // leaves line taxes unchanged instead of dividing by zero.
                    decimal ratio = oldNet != 0 ? newNet / oldNet : 1m;

                    decimal islKDV = r.Ondalik("ISLKDV"), islOTV = r.Ondalik("ISLOTV"), islOIV = r.Ondalik("ISLOIV");
                    // Each tax is scaled and rounded to 2 places; with ratio 1.2, a line KDV of
                    // 2.85 becomes 3.42.
                    decimal newKDV = decimal.Round(islKDV * ratio, 2);
                    decimal newOTV = decimal.Round(islOTV * ratio, 2);
                    decimal newOIV = decimal.Round(islOIV * ratio, 2);

                    // Only differences accumulate, so header totals shift by the change in the
                    // chosen lines, and lines the query left out keep their share of the header.
                    sumFark += newNet - oldNet;
                    sumKDV += newKDV - islKDV;
                    sumOTV += newOTV - islOTV;
                    sumOIV += newOIV - islOIV;

                    // A STOKID of zero or below is stored as null in history; the product report
                    // groups those rows under 0.
                    int? stokId = r.Tam("STOKID") > 0 ? r.Tam("STOKID") : null;
                    sim.Add((r.Tam("DEPOFISISLID"), newF, newKDV, newOTV, newOIV, geriAl ? null : (decimal?)bOld, stokId,
                             (r.Str("URUNADI"), mk, bOld, oldNet, newNet)));
                }

                // A slip with no line left to change gets no log entry, no writes and no count.
                if (sim.Count == 0) continue;

                int hid = g.First().Tam("CARIID");
                // Logging is opened on this slip before any write, and DuzeltLogla is reached only
                // after the header update has succeeded.
                var log = LogServis.Izle("TUKETIMFIS", "DEPOFISID", fid);
                foreach (var s in sim)
                {
                    // On update, ESKIFIYAT gets the price held before this run; on revert it is
                    // set to null, so the line no longer counts as revertable. A second update
                    // before a revert replaces the saved price with the already raised one, so a
                    // revert then goes back one step only.
                    SpHelper.SorguCalistir(
                        "UPDATE TUKETIMFISISL SET BFIYAT=@BF, KDV=@KDV, OTV=@OTV, OIV=@OIV, ESKIFIYAT=@ESKI" +
                        " WHERE DEPOFISISLID=@ID",
                        ("@BF", s.yeniF), ("@KDV", s.yeniKDV), ("@OTV", s.yeniOTV),
                        ("@OIV", s.yeniOIV), ("@ESKI", s.eskiF), ("@ID", s.kalemId));
                    // Writes one history row per changed line. FARK is new net minus old net and
                    // is negative on a revert, so summing FARK over a period nets updates against
                    // reverts.
                    SpHelper.SorguCalistir(
                        "INSERT INTO ACIKHESAP_FIYAT_GECMISI" +
                        "  (FIRMAID, TARIH, ISLEM, DEPOFISID, DEPOFISISLID, HESAPID, STOKID, URUNADI," +
                        "   MIKTAR, ESKIFIYAT, YENIFIYAT, ESKITUTAR, YENITUTAR, FARK, USERID)" +
                        " VALUES (@F, GETDATE(), @ISLEM, @DFID, @DFISLID, @HID, @STOKID, @URUNADI," +
                        "         @MIKTAR, @ESKIFIYAT, @YENIFIYAT, @ESKITUTAR, @YENITUTAR, @FARK, @UID)",
                        ("@F", k.FirmaId),
                        ("@ISLEM", geriAl ? "GERIAL" : "GUNCELLE"),
                        ("@DFID", fid), ("@DFISLID", s.kalemId), ("@HID", hid),
                        ("@STOKID", s.stokId), ("@URUNADI", s.log.ad),
                        ("@MIKTAR", s.log.miktar), ("@ESKIFIYAT", s.log.esk),
                        ("@YENIFIYAT", s.yeniF), ("@ESKITUTAR", s.log.oldT),
                        ("@YENITUTAR", s.log.yeniT), ("@FARK", s.log.yeniT - s.log.oldT),
                        ("@UID", k.NovaUserId));
                }

                // The open balance moves by the net difference and is floored at zero. Example:
                // ACIK 5.00 with a revert difference of -5.70 stores 0, while TOPLAM and TTUTAR
                // still drop by 5.70.
                decimal newAcik = oldAcik + sumFark;
                if (newAcik < 0) newAcik = 0m;

                // Header taxes move by the sum of the rounded per-line changes, not by a
                // recomputed total. ESKITOPLAM gets the total held before this update, or null on
                // revert.
                SpHelper.SorguCalistir(
                    "UPDATE TUKETIMFIS SET TOPLAM=@TL, TTUTAR=@TT, ACIK=@ACIK, KDV=@KDV, OTV=@OTV, OIV=@OIV, ESKITOPLAM=@ESKI" +
                    " WHERE DEPOFISID=@ID",
                    ("@TL", oldTop + sumFark), ("@TT", oldTT + sumFark), ("@ACIK", newAcik),
                    ("@KDV", oldKDV + sumKDV), ("@OTV", oldOTV + sumOTV), ("@OIV", oldOIV + sumOIV),
                    ("@ESKI", geriAl ? null : (decimal?)oldTop), ("@ID", fid));
                log.DuzeltLogla(null);

                // Counters move only for slips whose writes all completed.
                gFis++; gKalem += sim.Count; gFark += sumFark; carTum.Add(hid);
            }
            catch
            {
                // The exception itself is dropped, so the result reports only how many slips
                // failed.
                gHata++;
            }
        }

        // The account count covers only accounts with a changed slip, not every id passed in.
        return new IsleSonuc(carTum.Count, gFis, gKalem, gFark, gHata);
    }

    /// <summary>
    /// NetKazanc is the summed history FARK, so reverts in the range subtract from updates.
    /// </summary>
    public sealed record RaporOzetSonuc(int IslemSayisi, int CariSayisi, int UrunSayisi, decimal NetKazanc);

    public sealed record RaporCariSatir(int HesapId, string Kodu, string Unvan, int IslemSayisi, decimal Fark);

    /// <summary>
    /// StokId 0 stands for history rows that have no stock id.
    /// </summary>
    public sealed record RaporUrunSatir(int StokId, string UrunAdi, int IslemSayisi, decimal ToplamMiktar, decimal Fark);

    /// <summary>
    /// One history row; Fark is new line net minus old line net.
    /// </summary>
    public sealed record RaporDetaySatir(
        DateTime Tarih,
        string Islem,
        string CariKodu,
        string Cari,
        string UrunAdi,
        decimal Miktar,
        decimal EskiFiyat,
        decimal YeniFiyat,
        decimal Fark,
        int DepoFisId);

    /// <summary>Rapor özeti (tarih aralığı, gün bazında).</summary>
    public static RaporOzetSonuc RaporOzet(DateTime t1, DateTime t2)
    {
        var k = Oturum.Kullanici;
        // The range covers whole days: from midnight of t1 up to, but not including, midnight
        // after t2, so t1 equal to t2 selects that one day. ISNULL turns the null sum over an
        // empty range into 0.
        var dt = SpHelper.SorguTablo(
            "SELECT COUNT(*) AS ISLEMSAYISI, COUNT(DISTINCT g.HESAPID) AS CARISAYISI," +
            "      COUNT(DISTINCT g.STOKID) AS URUNSAYISI, ISNULL(SUM(g.FARK),0) AS NETKAZANC" +
            " FROM ACIKHESAP_FIYAT_GECMISI g WHERE g.FIRMAID=@F AND g.TARIH >= @T1 AND g.TARIH < @T2",
            ("@F", k.FirmaId), ("@T1", t1.Date), ("@T2", t2.Date.AddDays(1)));
        if (dt.Rows.Count == 0) return new RaporOzetSonuc(0, 0, 0, 0m);
        var r = dt.Rows[0];
        return new RaporOzetSonuc(
            r.Tam("ISLEMSAYISI"),
            r.Tam("CARISAYISI"),
            r.Tam("URUNSAYISI"),
            r.Ondalik("NETKAZANC"));
    }

    public static List<RaporCariSatir> RaporCariBazinda(DateTime t1, DateTime t2)
    {
        var k = Oturum.Kullanici;
        // The inner join drops history rows without a matching account, so totals here can fall
        // short of RaporOzet. Largest net difference comes first.
        var dt = SpHelper.SorguTablo(
            "SELECT g.HESAPID, h.KODU," +
            "      ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(h.UNVANI,''))),''), ISNULL(h.ACIKLAMA,'')) AS UNVAN," +
            "      COUNT(*) AS ISLEMSAYISI, SUM(g.FARK) AS FARK" +
            " FROM ACIKHESAP_FIYAT_GECMISI g" +
            " JOIN MUH_HESAP h WITH (NOLOCK) ON h.HESAPID=g.HESAPID" +
            " WHERE g.FIRMAID=@F AND g.TARIH >= @T1 AND g.TARIH < @T2" +
            " GROUP BY g.HESAPID, h.KODU, ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(h.UNVANI,''))),''), ISNULL(h.ACIKLAMA,''))" +
            " ORDER BY FARK DESC",
            ("@F", k.FirmaId), ("@T1", t1.Date), ("@T2", t2.Date.AddDays(1)));
        var list = new List<RaporCariSatir>();
        foreach (System.Data.DataRow r in dt.Rows)
            list.Add(new RaporCariSatir(
                r.Tam("HESAPID"), r.Str("KODU"), r.Str("UNVAN").Trim(),
                r.Tam("ISLEMSAYISI"), r.Ondalik("FARK")));
        return list;
    }

    public static List<RaporUrunSatir> RaporUrunBazinda(DateTime t1, DateTime t2)
    {
        var k = Oturum.Kullanici;
        // Rows are grouped by stock id only; MAX picks one name when history holds several names
        // for the same id, and all rows without a stock id form the single group 0.
        var dt = SpHelper.SorguTablo(
            "SELECT ISNULL(g.STOKID,0) AS STOKID, MAX(g.URUNADI) AS URUNADI," +
            "      COUNT(*) AS ISLEMSAYISI, SUM(g.MIKTAR) AS TOPLAMMIKTAR, SUM(g.FARK) AS FARK" +
            " FROM ACIKHESAP_FIYAT_GECMISI g" +
            " WHERE g.FIRMAID=@F AND g.TARIH >= @T1 AND g.TARIH < @T2" +
            " GROUP BY ISNULL(g.STOKID,0)" +
            " ORDER BY FARK DESC",
            ("@F", k.FirmaId), ("@T1", t1.Date), ("@T2", t2.Date.AddDays(1)));
        var list = new List<RaporUrunSatir>();
        foreach (System.Data.DataRow r in dt.Rows)
            list.Add(new RaporUrunSatir(
                r.Tam("STOKID"), r.Str("URUNADI"),
                r.Tam("ISLEMSAYISI"), r.Ondalik("TOPLAMMIKTAR"),
                r.Ondalik("FARK")));
        return list;
    }

    public static List<RaporDetaySatir> RaporDetay(DateTime t1, DateTime t2)
    {
        var k = Oturum.Kullanici;
        // Newest first, using the same account join and title fallback as RaporCariBazinda.
        var dt = SpHelper.SorguTablo(
            "SELECT g.TARIH, g.ISLEM, h.KODU AS CARIKODU," +
            "      ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(h.UNVANI,''))),''), ISNULL(h.ACIKLAMA,'')) AS CARI," +
            "      g.URUNADI, g.MIKTAR, g.ESKIFIYAT, g.YENIFIYAT, g.FARK, g.DEPOFISID" +
            " FROM ACIKHESAP_FIYAT_GECMISI g" +
            " JOIN MUH_HESAP h WITH (NOLOCK) ON h.HESAPID=g.HESAPID" +
            " WHERE g.FIRMAID=@F AND g.TARIH >= @T1 AND g.TARIH < @T2" +
            " ORDER BY g.TARIH DESC",
            ("@F", k.FirmaId), ("@T1", t1.Date), ("@T2", t2.Date.AddDays(1)));
        var list = new List<RaporDetaySatir>();
        foreach (System.Data.DataRow r in dt.Rows)
            list.Add(new RaporDetaySatir(
                Convert.ToDateTime(r["TARIH"]), r.Str("ISLEM"),
                r.Str("CARIKODU"), r.Str("CARI").Trim(),
                r.Str("URUNADI"), r.Ondalik("MIKTAR"),
                r.Ondalik("ESKIFIYAT"), r.Ondalik("YENIFIYAT"),
                r.Ondalik("FARK"), r.Tam("DEPOFISID")));
        return list;
    }
}
