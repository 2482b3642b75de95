/*
 * Keeps a per-firm, per-branch working date in the PTARIH table and builds an end-of-day sales
 * report. Both use the firm and branch of the current user from Oturum.Kullanici. Closing, rolling
 * back and manual setting all write through PtarihYaz and return the date they wrote. Rapor runs
 * five queries that share one parameter set and one slip filter, then packs their results into a
 * GunSonuRaporu.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis;

/// <summary>
/// Satış gün sonu: PTARIH (firma/şube başına çalışma günü) ve "Program Tarihini Kullan"
/// parametresi. Günü kapatma, geri alma ve gün sonu raporu.
/// </summary>
public static class GunSonuServis
{
    /// <summary>Program tarihi: parametre açıksa PTARIH (yoksa sistem tarihi), kapalıysa sistem tarihi.</summary>
    public static DateTime ProgramTarihi()
    {
        // When the parameter is on but no PTARIH row can be read, this falls back to the system
        // clock.
        if (!ParamServis.Bool("Program Tarihini Kullan", false)) return DateTime.Now;
        var pt = PtarihOku();
        // The stored date keeps only its day, and the current clock time is added so callers still
        // get a full timestamp.
        return pt is null ? DateTime.Now : pt.Value.Date + DateTime.Now.TimeOfDay;
    }

    /// <summary>Çalışma tarihi (PTARIH son kayıt, firma/şube); kayıt yoksa veya hata olursa null.</summary>
    public static DateTime? PtarihOku()
    {
        // Any query failure is swallowed and reported as null, the same result as having no row.
        try
        {
            Kullanici k = Oturum.Kullanici;
            DataTable d = SpHelper.SorguTablo(@"SELECT TOP 1 TARIH FROM PTARIH WITH (NOLOCK)
                  WHERE FIRMAID=@FIRMAID AND SUBEID=@SUBEID ORDER BY PTARIHID DESC",
                ("@FIRMAID", k.FirmaId), ("@SUBEID", k.SubeId));
            // The newest row by PTARIHID is used, and a non-DateTime value such as DBNull gives
            // null.
            return d.Rows.Count > 0 && d.Rows[0]["TARIH"] is DateTime dt ? dt.Date : null;
        }
        catch { return null; }
    }

    /// <summary>Günü Kapat: PTARIH +1 ile çalışma tarihini sonraki güne ilerletir.</summary>
    public static DateTime GunuKapat()
    {
        Kullanici k = Oturum.Kullanici;
        // With no stored date the base is today, so the first close moves the working date to
        // tomorrow. Each later call moves it forward by one more day.
        DateTime yeni = (PtarihOku() ?? DateTime.Today).AddDays(1).Date;
        PtarihYaz(k.FirmaId, k.SubeId, yeni);
        return yeni;
    }

    /// <summary>Günü Geri Al: çalışma tarihini bir önceki güne çeker.</summary>
    public static DateTime? GunuGeriAl()
    {
        Kullanici k = Oturum.Kullanici;
        DateTime? mevcut = PtarihOku();
        // With no stored date, nothing is written and null is returned.
        if (mevcut is null) return null;
        DateTime onceki = mevcut.Value.AddDays(-1).Date;
        PtarihYaz(k.FirmaId, k.SubeId, onceki);
        return onceki;
    }

    /// <summary>Çalışma tarihini elle ayarla.</summary>
    public static void PtarihAyarla(DateTime tarih)
    {
        Kullanici k = Oturum.Kullanici;
        PtarihYaz(k.FirmaId, k.SubeId, tarih.Date);
    }

    /// <summary>
    /// The row is updated when one exists for the firm and branch, and inserted otherwise. The
    /// UPDATE sets every matching row, so repeated writes do not add rows.
    /// </summary>
    private static void PtarihYaz(int firmaId, int subeId, DateTime tarih) =>
        SpHelper.SorguCalistir(@"IF EXISTS (SELECT 1 FROM PTARIH WHERE FIRMAID=@FIRMAID AND SUBEID=@SUBEID)
                UPDATE PTARIH SET TARIH=@TARIH WHERE FIRMAID=@FIRMAID AND SUBEID=@SUBEID
              ELSE
                INSERT INTO PTARIH (FIRMAID, SUBEID, TARIH) VALUES (@FIRMAID, @SUBEID, @TARIH);",
            ("@FIRMAID", firmaId), ("@SUBEID", subeId), ("@TARIH", tarih));

    /// <summary>Verilen tarihli Satış fişleri özeti + açık cariler + grup dökümü + ÖKC kısımları + en çok satan ürünler.</summary>
    public static GunSonuRaporu Rapor(DateTime tarih)
    {
        Kullanici k = Oturum.Kullanici;
        DateTime gun = tarih.Date;

        // Günlük özet — TUKETIMFIS satış fişleri
        var ozetParam = new[] { ("@FIRMAID", (object)k.FirmaId), ("@SUBEID", (object)k.SubeId), ("@TARIH", (object)gun) };
        // All five report queries use the same filter: SATIS slips for this firm and branch, not
        // deleted, not marked 'BEKLEME', whose date part equals the requested day.
        DataTable ot = SpHelper.SorguTablo(@"SELECT COUNT(*) AS FISADEDI, ISNULL(SUM(f.TOPLAM),0) AS CIRO, ISNULL(SUM(f.NAKIT),0) AS NAKIT,
                      ISNULL(SUM(f.KKARTI),0) AS KART, ISNULL(SUM(f.ACIK),0) AS ACIKT
               FROM TUKETIMFIS f WITH (NOLOCK) WHERE f.FIRMAID=@FIRMAID AND f.SUBEID=@SUBEID AND f.ISLEM='SATIS'
                AND ISNULL(f.SIL,0)=0 AND ISNULL(f.ACIKLAMA,'')<>'BEKLEME' AND CAST(f.TARIH AS DATE)=@TARIH", ozetParam);
        // An aggregate COUNT with no GROUP BY returns one row even for an empty day, with the sums
        // made 0 by ISNULL. The all-zero branch is a fallback.
        GunSonuOzet ozet = ot.Rows.Count > 0
            ? new GunSonuOzet(ot.Rows[0].Tam("FISADEDI"), ot.Rows[0].Ondalik("CIRO"),
                ot.Rows[0].Ondalik("NAKIT"), ot.Rows[0].Ondalik("KART"), ot.Rows[0].Ondalik("ACIKT"))
            : new GunSonuOzet(0, 0, 0, 0, 0);

        // Açık hesaplar (seçilen günde Satış fişi bu carilere açıkta çıkmış, fiş başı ACIK>0)
        var acik = new List<GunSonuAcikCari>();
        // Only slips with a positive ACIK amount count here. The name is UNVANI, or ACIKLAMA when
        // UNVANI is empty.
        foreach (DataRow r in SpHelper.SorguTablo(@"SELECT f.CARIID, ISNULL(NULLIF(h.UNVANI,''), ISNULL(h.ACIKLAMA,'')) AS CARIADI,
                      COUNT(*) AS FISADEDI, SUM(f.ACIK) AS TUTAR
               FROM TUKETIMFIS f WITH (NOLOCK)
               LEFT JOIN MUH_HESAP h WITH (NOLOCK) ON h.HESAPID=f.CARIID
               WHERE f.FIRMAID=@FIRMAID AND f.SUBEID=@SUBEID AND f.ISLEM='SATIS'
                AND ISNULL(f.SIL,0)=0 AND ISNULL(f.ACIKLAMA,'')<>'BEKLEME' AND CAST(f.TARIH AS DATE)=@TARIH AND ISNULL(f.ACIK,0)>0
               GROUP BY f.CARIID, h.UNVANI, h.ACIKLAMA
               ORDER BY TUTAR DESC", ozetParam).Rows)
        {
            acik.Add(new GunSonuAcikCari(r.Tam("CARIID"), r.Str("CARIADI", "(Tanımsız)"), r.Tam("FISADEDI"), r.Ondalik("TUTAR")));
        }

        // Grup bazında — stok grubu
        var gruplar = new List<GunSonuGrup>();
        // Line amount is quantity × price × (1 − discount/100); for example 2 × 50 at 10% gives
        // 90. Lines whose stock has no group fall under '(Grupsuz)'.
        foreach (DataRow r in SpHelper.SorguTablo(@"SELECT ISNULL(g.GRUPADI,'(Grupsuz)') AS GRUPADI, SUM(isl.MIKTAR) AS MIKTAR,
                      SUM(isl.MIKTAR*isl.BFIYAT*(1-ISNULL(isl.INDORAN,0)/100.0)) AS TUTAR
               FROM TUKETIMFISISL isl WITH (NOLOCK)
               JOIN TUKETIMFIS f WITH (NOLOCK) ON f.DEPOFISID=isl.DEPOFISID
               LEFT JOIN STOK s WITH (NOLOCK) ON s.STOKID=isl.STOKID AND s.FIRMAID=f.FIRMAID
               LEFT JOIN SGRUP g WITH (NOLOCK) ON g.SGRUPID=s.GRUPID AND g.FIRMAID=f.FIRMAID
               WHERE f.FIRMAID=@FIRMAID AND f.SUBEID=@SUBEID AND f.ISLEM='SATIS'
                AND ISNULL(f.SIL,0)=0 AND ISNULL(f.ACIKLAMA,'')<>'BEKLEME' AND CAST(f.TARIH AS DATE)=@TARIH
               GROUP BY g.GRUPADI
               ORDER BY TUTAR DESC", ozetParam).Rows)
        {
            gruplar.Add(new GunSonuGrup(r.Str("GRUPADI"), r.Ondalik("MIKTAR"), r.Ondalik("TUTAR")));
        }

        // ÖKC kısım dökümü (stok -> kısım haritası)
        var satislar = new List<(int StokId, decimal Miktar, decimal Tutar)>();
        foreach (DataRow s in SpHelper.SorguTablo(@"SELECT ISNULL(isl.STOKID,0) AS STOKID, isl.MIKTAR, isl.BFIYAT, ISNULL(isl.INDORAN,0) AS INDORAN
               FROM TUKETIMFISISL isl WITH (NOLOCK)
               JOIN TUKETIMFIS f WITH (NOLOCK) ON f.DEPOFISID=isl.DEPOFISID
               WHERE f.FIRMAID=@FIRMAID AND f.SUBEID=@SUBEID AND f.ISLEM='SATIS'
                AND ISNULL(f.SIL,0)=0 AND ISNULL(f.ACIKLAMA,'')<>'BEKLEME' AND CAST(f.TARIH AS DATE)=@TARIH", ozetParam).Rows)
        {
            // Each line is rounded to 2 decimals with banker's rounding before summing; for
            // example 3 × 3.335 = 10.005 becomes 10.00. Kısım totals can therefore differ slightly
            // from the unrounded group totals.
            satislar.Add((s.Tam("STOKID"), s.Ondalik("MIKTAR"),
                decimal.Round(s.Ondalik("MIKTAR") * s.Ondalik("BFIYAT") * (1 - s.Ondalik("INDORAN") / 100m), 2)));
        }
        Dictionary<int, (int Kod, string Ad)> kisimMap = SatisServis.OkcKisimHaritasi(satislar.Select(s => s.StokId));
        // Stocks missing from the kısım map, including STOKID 0, are gathered under kısım code 0.
        var kisimlar = satislar.GroupBy(s => kisimMap.TryGetValue(s.StokId, out var k0) ? k0.Kod : 0)
            .Select(g => new GunSonuOkcKisim(g.Key, g.Sum(x => x.Miktar), g.Sum(x => x.Tutar)))
            .OrderByDescending(g => g.Tutar).ToList();

        // En çok satan ürünler (opsiyonel — parametre)
        var urunler = new List<GunSonuUrun>();
        // When the parameter is off, the product list stays empty instead of null.
        if (ParamServis.Bool("Gün Sonu Ürün Analizi", false))
        {
            // Rows are grouped per STOKID, and the name shown is the largest ACIKLAMA among that
            // stock's lines.
            foreach (DataRow r in SpHelper.SorguTablo(@"SELECT ISNULL(isl.STOKID,0) AS STOKID, MAX(ISNULL(isl.ACIKLAMA,'')) AS ADI,
                          SUM(isl.MIKTAR) AS MIKTAR,
                          SUM(isl.MIKTAR*isl.BFIYAT*(1-ISNULL(isl.INDORAN,0)/100.0)) AS TUTAR
                   FROM TUKETIMFISISL isl WITH (NOLOCK)
                   JOIN TUKETIMFIS f WITH (NOLOCK) ON f.DEPOFISID=isl.DEPOFISID
                   WHERE f.FIRMAID=@FIRMAID AND f.SUBEID=@SUBEID AND f.ISLEM='SATIS'
                AND ISNULL(f.SIL,0)=0 AND ISNULL(f.ACIKLAMA,'')<>'BEKLEME' AND CAST(f.TARIH AS DATE)=@TARIH
                   GROUP BY isl.STOKID
                   ORDER BY TUTAR DESC", ozetParam).Rows)
            {
                urunler.Add(new GunSonuUrun(r.Str("ADI"), r.Ondalik("MIKTAR"), r.Ondalik("TUTAR")));
            }
        }

        return new GunSonuRaporu(gun, ozet, acik, gruplar, kisimlar, urunler);
    }
}
