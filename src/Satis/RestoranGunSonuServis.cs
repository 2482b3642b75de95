/*
 * Keeps a per-firm, per-branch working day (the program date) in RESTORAN_PTARIH and builds the
 * end-of-day report. Reads go through PtarihOku, which returns null both when there is no row and
 * when the query fails. GunuKapat, GunuGeriAl and PtarihAyarla each compute a new day and pass it
 * to Yaz, which overwrites the stored row or creates it. ProgramTarihi uses the stored day only
 * when the named parameter is on. Rapor combines several aggregate queries over the closed
 * adisyons of one day with the live list of open tables. Every call takes the firm and branch from
 * the current session user.
 */
using Microsoft.Data.SqlClient;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis;

/// <summary>RestoranGunSonu + RestoranPtarih — program tarihi (Ptarih) idaresi + gün sonu rapor + gün kapatma.</summary>
public static class RestoranGunSonuServis
{
    /// <summary>
    /// Parameter name looked up through ParamServis; when it reads false or is absent (default
    /// false), the program date is just the clock.
    /// </summary>
    private const string ProgramTarihiParametresi = "Restoran Program Tarihini Kullan";

    /// <summary>Şubenin program tarihi: parametre açıksa ve RESTORAN_PTARIH kaydı varsa Ptarih (time-of-day korunsun), aksi halde bugün.</summary>
    public static DateTime ProgramTarihi()
    {
        if (!ParamServis.Bool(ProgramTarihiParametresi, false)) return DateTime.Now;
        var p = PtarihOku();
        // `+` binds tighter than `??`: if p is null, the lifted sum is null and the clock wins;
        // otherwise the stored day gets the current time of day, so a stored day D read at 14:30
        // yields D 14:30.
        return p?.Date + DateTime.Now.TimeOfDay ?? DateTime.Now;
    }

    /// <summary>Şubenin Ptarih'i (yoksa null).</summary>
    public static DateTime? PtarihOku()
    {
        // Any exception from the query is swallowed and reported as null, the same as having no
        // row, so callers cannot tell the two cases apart.
        try
        {
            var k = Oturum.Kullanici;
            var tablo = SpHelper.SorguTablo(
                @"SELECT TOP 1 TARIH FROM RESTORAN_PTARIH WITH (NOLOCK)
                  WHERE FIRMAID=@FIRMAID AND SUBEID=@SUBEID ORDER BY PTARIHID DESC",
                ("@FIRMAID", k.FirmaId), ("@SUBEID", k.SubeId));
            // Only the newest row by PTARIHID counts, and its time part is dropped; a value that
            // is not a DateTime, such as DBNull, also falls through to null.
            if (tablo.Rows.Count > 0 && tablo.Rows[0]["TARIH"] is DateTime d) return d.Date;
        }
        catch { /* tablo henüz kurulu değilse */ }
        return null;
    }

    /// <summary>Gün sonu (Restoran): Ptarih'i +1 gün ilerletir.</summary>
    public static DateTime GunuKapat()
    {
        var k = Oturum.Kullanici;
        // With no stored day the close starts from today, so the first close ever writes tomorrow;
        // a stored day D becomes D+1 whatever the real date is.
        var acilis = PtarihOku() ?? DateTime.Today;
        var yeni = acilis.Date.AddDays(1);
        Yaz(k.FirmaId, k.SubeId, yeni);
        return yeni;
    }

    /// <summary>Bir önceki güne dön (Ptarih'i -1 gün). Hiç kaydı yoksa null.</summary>
    public static DateTime? GunuGeriAl()
    {
        var k = Oturum.Kullanici;
        var p = PtarihOku();
        // Unlike GunuKapat, there is no fallback to today: without a stored day nothing is
        // written.
        if (p == null) return null;
        var yeni = p.Value.AddDays(-1).Date;
        Yaz(k.FirmaId, k.SubeId, yeni);
        return yeni;
    }

    /// <summary>RestoranGunSonu — Ptarih'i manuel ayarla (UPDATE mevcut kaydı, INSERT yoksa).</summary>
    public static void PtarihAyarla(DateTime tarih)
    {
        var k = Oturum.Kullanici;
        // The date is stored with only its time removed; no check against the current program date
        // is made.
        Yaz(k.FirmaId, k.SubeId, tarih.Date);
    }

    private static void Yaz(int firmaId, int subeId, DateTime tarih)
    {
        // Upsert keyed by firm and branch: the UPDATE touches every matching row, so if several
        // exist they all get the new day.
        SpHelper.SorguCalistir(
            @"IF EXISTS (SELECT 1 FROM RESTORAN_PTARIH WHERE FIRMAID=@FIRMAID AND SUBEID=@SUBEID)
                UPDATE RESTORAN_PTARIH SET TARIH=@TARIH WHERE FIRMAID=@FIRMAID AND SUBEID=@SUBEID
              ELSE
                INSERT INTO RESTORAN_PTARIH (FIRMAID, SUBEID, TARIH) VALUES (@FIRMAID, @SUBEID, @TARIH);",
            ("@FIRMAID", firmaId), ("@SUBEID", subeId), ("@TARIH", tarih));
    }

    /// <summary>
    /// Builds the report for the calendar day of tarih. Closed adisyons are those with KSAATI set
    /// and not soft-deleted, and the queries filter on firm and that day. The open-table part is
    /// read live, not for tarih, so it reflects the moment the report runs.
    /// </summary>
    public static RestoranGunSonuRaporu Rapor(DateTime tarih)
    {
        var k = Oturum.Kullanici;
        var t = tarih.Date;

        // Ciro/Fiş sayısı — sadece kapanmış adisyonlar (KSAATI dolu).
        var toplam = SpHelper.SorguTablo(
            @"SELECT COUNT(*) FISADEDI, ISNULL(SUM(A.TOPLAM),0) CIRO
               FROM ADISYON A WITH (NOLOCK) WHERE A.FIRMAID=@FIRMAID AND ISNULL(A.SIL,0)=0
                AND A.KSAATI IS NOT NULL AND A.TARIH=@TARIH",
            ("@FIRMAID", k.FirmaId), ("@TARIH", t));
        // COUNT returns one row even when nothing matches, so the zero fallback only guards an
        // empty result table.
        var fisAdedi = toplam.Rows.Count > 0 ? toplam.Rows[0].Tam("FISADEDI") : 0;

        // Tip dağılımı — ISLEMTIPI: 1=Nakit, 2=Kredi Kartı, 3=Açık Hesap.
        var tip = SpHelper.SorguTablo(
            @"SELECT ISNULL(SUM(CASE WHEN O.ISLEMTIPI=1 THEN O.TUTAR ELSE 0 END),0) NAKIT,
                      ISNULL(SUM(CASE WHEN O.ISLEMTIPI=2 THEN O.TUTAR ELSE 0 END),0) KART,
                      ISNULL(SUM(CASE WHEN O.ISLEMTIPI=3 THEN O.TUTAR ELSE 0 END),0) ACIK
               FROM ADSODEME O WITH (NOLOCK)
               JOIN ADISYON A WITH (NOLOCK) ON A.FISCOUNTER=O.FISCOUNTER
               WHERE A.FIRMAID=@FIRMAID AND ISNULL(A.SIL,0)=0
                AND A.KSAATI IS NOT NULL AND A.TARIH=@TARIH",
            ("@FIRMAID", k.FirmaId), ("@TARIH", t));
        // Sums come from payment rows, so an adisyon paid partly in cash and partly by card adds
        // to both columns; payments with any other ISLEMTIPI land in none of them.
        var nakit = tip.Rows.Count > 0 ? tip.Rows[0].Ondalik("NAKIT") : 0m;
        var kart = tip.Rows.Count > 0 ? tip.Rows[0].Ondalik("KART") : 0m;
        var acik = tip.Rows.Count > 0 ? tip.Rows[0].Ondalik("ACIK") : 0m;

        // Açık masalar — o an hâlâ açık (kapatılmamış) adisyonlar.
        List<AdisyonBaslik> acikMasalar;
        try { acikMasalar = AdisyonServis.AcikAdisyonlar(); }
        catch { acikMasalar = new(); }   // okunamazsa sadece bu kısım boş gelir
        // Summed from each open header's Toplam; an empty list gives 0.
        var masa = acikMasalar.Sum(a => a.Toplam);

        // The summary total adds the three payment sums to the open-table amount, for example 100
        // cash + 50 card + 0 on account + 30 open = 180.
        var ozet = new RestoranGunSonuOzet(fisAdedi, nakit + kart + acik + masa, nakit, kart, acik, masa);
        // Salon/Garson/Ürün/Grup: sadece kapanmışlar.
        var salonlar = SpHelper.SorguTablo(
            @"SELECT ISNULL(D.ADI,'(Salonsuz)') SALONADI, SUM(A.TOPLAM) TUTAR
               FROM ADISYON A WITH (NOLOCK)
               LEFT JOIN DEPART D WITH (NOLOCK) ON D.DEPARTMANID=A.DEPID AND D.FIRMAID=A.FIRMAID
               WHERE A.FIRMAID=@FIRMAID AND ISNULL(A.SIL,0)=0
                AND A.KSAATI IS NOT NULL AND A.TARIH=@TARIH
               GROUP BY D.ADI
               ORDER BY TUTAR DESC",
            ("@FIRMAID", k.FirmaId), ("@TARIH", t))
            .Rows.Cast<System.Data.DataRow>()
            .Select(r => new RestoranGunSonuSalon(r.Str("SALONADI"), r.Ondalik("TUTAR")))
            .ToList();

        // Garson = A.GARSONKODU.
        var garsonlar = SpHelper.SorguTablo(
            @"SELECT ISNULL(NULLIF(A.GARSONKODU,''), '(Belirsiz)') GARSONADI, SUM(A.TOPLAM) TUTAR
               FROM ADISYON A WITH (NOLOCK)
               WHERE A.FIRMAID=@FIRMAID AND ISNULL(A.SIL,0)=0
                AND A.KSAATI IS NOT NULL AND A.TARIH=@TARIH
               GROUP BY A.GARSONKODU
               ORDER BY TUTAR DESC",
            ("@FIRMAID", k.FirmaId), ("@TARIH", t))
            .Rows.Cast<System.Data.DataRow>()
            .Select(r => new RestoranGunSonuGarson(r.Str("GARSONADI"), r.Ondalik("TUTAR")))
            .ToList();

        // Line-level totals from ADSSATIR, skipping deleted lines; grouping on the same ISNULL
        // expression folds every line whose product is missing from STOK into one '(silinmiş
        // ürün)' row.
        var urunler = SpHelper.SorguTablo(
            @"SELECT ISNULL(ST.ADI,'(silinmiş ürün)') ADI, SUM(S.ADET) MIKTAR, SUM(S.TUTAR) TUTAR
               FROM ADSSATIR S WITH (NOLOCK)
               JOIN ADISYON A WITH (NOLOCK) ON A.FISCOUNTER=S.FISCOUNTER
               LEFT JOIN STOK ST WITH (NOLOCK) ON ST.STOKID=S.STOKID AND ST.FIRMAID=A.FIRMAID
               WHERE A.FIRMAID=@FIRMAID AND ISNULL(A.SIL,0)=0
                AND A.KSAATI IS NOT NULL AND A.TARIH=@TARIH AND ISNULL(S.SIL,0)=0
               GROUP BY ISNULL(ST.ADI,'(silinmiş ürün)')
               ORDER BY TUTAR DESC",
            ("@FIRMAID", k.FirmaId), ("@TARIH", t))
            .Rows.Cast<System.Data.DataRow>()
            .Select(r => new RestoranGunSonuUrun(r.Str("ADI"), r.Ondalik("MIKTAR"), r.Ondalik("TUTAR")))
            .ToList();

        // Uses the same set of lines as the product list, rolled up by product group; lines with
        // no product and lines with no group share a null GRUPADI, so both fall into the
        // '(Grupsuz)' row.
        var gruplar = SpHelper.SorguTablo(
            @"SELECT ISNULL(G.GRUPADI,'(Grupsuz)') GRUPADI, SUM(S.ADET) MIKTAR, SUM(S.TUTAR) TUTAR
               FROM ADSSATIR S WITH (NOLOCK)
               JOIN ADISYON A WITH (NOLOCK) ON A.FISCOUNTER=S.FISCOUNTER
               LEFT JOIN STOK ST WITH (NOLOCK) ON ST.STOKID=S.STOKID AND ST.FIRMAID=A.FIRMAID
               LEFT JOIN SGRUP G WITH (NOLOCK) ON G.SGRUPID=ST.GRUPID AND G.FIRMAID=A.FIRMAID
               WHERE A.FIRMAID=@FIRMAID AND ISNULL(A.SIL,0)=0
                AND A.KSAATI IS NOT NULL AND A.TARIH=@TARIH AND ISNULL(S.SIL,0)=0
               GROUP BY G.GRUPADI
               ORDER BY TUTAR DESC",
            ("@FIRMAID", k.FirmaId), ("@TARIH", t))
            .Rows.Cast<System.Data.DataRow>()
            .Select(r => new RestoranGunSonuGrup(r.Str("GRUPADI"), r.Ondalik("MIKTAR"), r.Ondalik("TUTAR")))
            .ToList();

        // Each list is ordered by amount, largest first, and the report carries the normalized day
        // t.
        return new RestoranGunSonuRaporu(t, ozet, salonlar, garsonlar, gruplar, urunler, acikMasalar);
    }
}
