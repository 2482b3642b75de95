/*
 * Records quick stock entries on a per-day "SAYIM" voucher and reads stock balances by depot, for
 * a list of stock rows, or as a single total. Every method takes the firm, and for vouchers the
 * branch and depot, from Oturum.Kullanici, so a logged-in user must exist before any call.
 * GirisEkle first gets today's voucher from GunlukFis, then adds a line and recomputes the voucher
 * totals. The balance queries all cover 2000-01-01 through today.
 */
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis;

/// <summary>
/// DEPOFIS / DEPOFISISL tablolarına hızlı stok girişi ve depo bazlı
/// bakiye sorguları.
/// </summary>
public static class DepoFisServis
{
    /// <summary>Günün "SAYIM" fişini bul yoksa aç.</summary>
    private static int GunlukFis()
    {
        Kullanici k = Oturum.Kullanici;
        // GDEPOID is compared through ISNULL(...,0), so a user with no depot (DepoId <= 0) matches
        // vouchers stored with a NULL depot; if several match, the highest id wins.
        object? mevcut = SpHelper.Skaler(
            @"SELECT TOP 1 DEPOFISID FROM DEPOFIS WITH (NOLOCK)
              WHERE FIRMAID=@F AND ISLEM='SAYIM' AND ISNULL(SIL,0)=0
                AND GSUBEID=@S AND ISNULL(GDEPOID,0)=@D AND TARIH=@T
              ORDER BY DEPOFISID DESC",
            ("@F", k.FirmaId), ("@S", k.SubeId), ("@D", k.DepoId > 0 ? k.DepoId : 0),
            ("@T", DateTime.Today));
        if (mevcut is not null && mevcut != DBNull.Value) return Convert.ToInt32(mevcut);
        // With no depot, GDEPOID is stored as NULL, which the lookup above maps back to 0. ENO is
        // the first 8 characters of the new GUID, and a null identity result becomes 0.
        return Convert.ToInt32(SpHelper.Skaler(
            @"DECLARE @U uniqueidentifier = NEWID();
              INSERT INTO DEPOFIS (FIRMAID, SUBEID, TARIH, GERCEKTARIH, ISLEM, GSUBEID, GDEPOID,
                                   ENO, ACIKLAMA, DEPOFISUUID, SIL)
              VALUES (@F, @S, @T, @T, 'SAYIM', @S, @DEPO,
                      LEFT(CONVERT(varchar(36), @U), 8), N'Stok Giriş İşlemi', @U, 0);
              SELECT CAST(SCOPE_IDENTITY() AS INT)",
            ("@F", k.FirmaId), ("@S", k.SubeId), ("@T", DateTime.Today),
            ("@DEPO", k.DepoId > 0 ? k.DepoId : (object)DBNull.Value)) ?? 0);
    }

    /// <summary>Stoğun hangi depoda ne kadar bakiyesi olduğu.</summary>
    public static Dictionary<int, decimal> DepoBakiyeleri(int stokId)
    {
        Kullanici k = Oturum.Kullanici;
        // Both dates and ids go to the table function as strings, with the range fixed from
        // 2000-01-01 to today.
        DataTable t = SpHelper.SorguTablo(
            @"SELECT ISNULL(DEPOID,0) DEPOID, SUM(GCADET) KALAN
              FROM dbo.FNCQ_STOKBAKIYEOZET(@T1, @T2, @F, @S)
              GROUP BY ISNULL(DEPOID,0)",
            ("@T1", "2000-01-01"), ("@T2", DateTime.Today.ToString("yyyy-MM-dd")),
            ("@F", k.FirmaId.ToString()), ("@S", stokId.ToString()));
        var sonuc = new Dictionary<int, decimal>();
        foreach (DataRow r in t.Rows)
            sonuc[r.Tam("DEPOID", 0)] = r.Ondalik("KALAN");
        return sonuc;
    }

    /// <summary>Stok listesindeki her satıra giren / çıkan / kalan bakiyeyi
    /// doldurur; depoId &gt; 0 ise yalnız o depo hesaba katılır.</summary>
    public static void BakiyeDoldur(IReadOnlyCollection<StokListeSatir> liste, int depoId = 0)
    {
        // Returns without touching any row when no item has a positive StokId.
        if (liste.Select(s => s.StokId).Where(x => x > 0).Distinct().ToList().Count == 0) return;
        Kullanici k = Oturum.Kullanici;
        // The procedure returns balances for the whole firm, not only the listed stocks; @DEPOID
        // is sent only when depoId > 0.
        DataTable t = depoId > 0
            ? SpHelper.SpTablo("MOBIL_STOKBAKIYE_YENI",
                ("@FIRMAID", k.FirmaId), ("@TARIH1", new DateTime(2000, 1, 1)),
                ("@TARIH2", DateTime.Today), ("@DEPOID", depoId))
            : SpHelper.SpTablo("MOBIL_STOKBAKIYE_YENI",
                ("@FIRMAID", k.FirmaId), ("@TARIH1", new DateTime(2000, 1, 1)),
                ("@TARIH2", DateTime.Today));
        var bakiye = new Dictionary<int, (decimal Giren, decimal Cikan, decimal Kalan)>();
        foreach (DataRow r in t.Rows)
            bakiye[r.Tam("STOKID")] = (r.Ondalik("GIREN"), r.Ondalik("CIKAN"), r.Ondalik("KALAN"));
        foreach (StokListeSatir s in liste)
        {
            (decimal giren, decimal cikan, decimal kalan) = bakiye.TryGetValue(s.StokId, out var b) ? b : (0, 0, 0);
            s.Giren = giren; s.Cikan = cikan; s.Kalan = kalan;
        }
    }

    /// <summary>Tek stoğun tüm depolardaki toplam bakiyesi.</summary>
    public static decimal Bakiye(int stokId)
    {
        Kullanici k = Oturum.Kullanici;
        DataTable t = SpHelper.SpTablo("MOBIL_STOKBAKIYE_TEK",
            ("@FIRMAID", k.FirmaId), ("@TARIH1", new DateTime(2000, 1, 1)),
            ("@TARIH2", DateTime.Today), ("@STOKID", stokId));
        // SP'nin döndürdüğü tüm satırların KALAN toplamı.
        decimal kalan = 0;
        // NULL KALAN values are skipped, and an empty result gives 0.
        foreach (DataRow r in t.Rows)
            if (r["KALAN"] != DBNull.Value) kalan += Convert.ToDecimal(r["KALAN"]);
        return kalan;
    }

    /// <summary>Tek kalem stok girişi: günlük fişe satır ekler ve fişin
    /// toplamlarını (TADET, TTUTAR) yeniden hesaplar.</summary>
    public static int GirisEkle(int stokId, string barkod, decimal miktar, decimal maliyet)
    {
        if (stokId <= 0) throw new ArgumentException("Geçersiz stok.", nameof(stokId));
        // Only zero is rejected; a negative quantity is accepted as an entry.
        if (miktar == 0) throw new ArgumentException("Miktar 0 olamaz.", nameof(miktar));
        int fisId = GunlukFis();
        SpHelper.SorguCalistir(
            @"INSERT INTO DEPOFISISL (DEPOFISID, STOKID, BARKOD, ACIKLAMA, MIKTAR, FMIKTAR,
                                      BFIYAT, FBFIYAT, FBMALIYET, YETKILI)
              VALUES (@FIS, @STOKID, @BARKOD, N'Hızlı Stok Giriş', @MIKTAR, @MIKTAR,
                      @MALIYET, @MALIYET, @MALIYET, 'SYSTEM');
              UPDATE DEPOFIS SET
                     TADET  = (SELECT SUM(MIKTAR) FROM DEPOFISISL WITH (NOLOCK) WHERE DEPOFISID=@FIS),
                     TTUTAR = (SELECT SUM(MIKTAR * ISNULL(BFIYAT,0)) FROM DEPOFISISL WITH (NOLOCK) WHERE DEPOFISID=@FIS)
              WHERE DEPOFISID=@FIS",
            ("@FIS", fisId), ("@STOKID", stokId), ("@BARKOD", (barkod ?? "").Trim()),
            ("@MIKTAR", miktar), ("@MALIYET", maliyet));
        // The log entry is tied to the voucher id that is also returned.
        LogServis.Yaz("DEPOFISISL", "KAYDET", $"Hızlı Stok Giriş \\ STOKID : {stokId} \\ Miktar : {miktar:0.##} \\ Maliyet : {maliyet:N2}", fisId);
        return fisId;
    }
}
