/*
 * Reads stock cards, stock lists, stock groups and currency codes for the logged-in user's firm,
 * and writes stock price and card changes back. Every read query filters by the FIRMAID taken from
 * Oturum.Kullanici. Barcode lookup in Getir tries STOK.BARKOD first, then the BARKOD table, and in
 * that second case reloads the card through GetirId; both paths build the card with OkuKart from
 * the shared KartSec column list. The two Liste overloads build the same status, Mamul-exclusion
 * and search conditions, and the second also accepts caller filters and ordering. Guncelle and
 * Fiyat1Guncelle place their writes between LogServis.Izle and DuzeltLogla.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis;

/// <summary>STOK/SGRUP/DOVIZ sorgulari ve stok fiyat guncellemeleri.</summary>
public static class StokFiyatServis
{
    /// <summary>
    /// Shared SELECT prefix that ends on an open WHERE FIRMAID clause, so callers append " AND ..."
    /// conditions. The ISNULL defaults give every column a value, and the currency columns are
    /// trimmed with TL as the default. It has no SIL filter of its own, so each caller decides
    /// whether deleted stocks can match.
    /// </summary>
    private const string KartSec = @"SELECT TOP 1 STOKID, ISNULL(GRUPID,0) AS GRUPID, ISNULL(BARKOD,'') AS BARKOD, ISNULL(ADI,'') AS ADI,
                 ISNULL(SFIYAT1,0) AS SFIYAT1, ISNULL(SFIYAT2,0) AS SFIYAT2, ISNULL(SFIYAT3,0) AS SFIYAT3,
                 ISNULL(SFIYAT4,0) AS SFIYAT4,
                 LTRIM(RTRIM(ISNULL(SDOVIZ1,'TL'))) AS SDOVIZ1,
                 LTRIM(RTRIM(ISNULL(SDOVIZ2,'TL'))) AS SDOVIZ2,
                 LTRIM(RTRIM(ISNULL(SDOVIZ3,'TL'))) AS SDOVIZ3,
                 LTRIM(RTRIM(ISNULL(SDOVIZ4,'TL'))) AS SDOVIZ4,
                 ISNULL(BIRIM,'ADET') AS BIRIM, ISNULL(ALISKDV,0) AS ALISKDV,
                 ISNULL(SATISKDV,0) AS SATISKDV, ISNULL(SFIYAT1KDV,0) AS SFIYAT1KDV, ISNULL(ETERAZI,0) AS ETERAZI,
                 LTRIM(RTRIM(ISNULL(KODU,''))) AS KODU, ISNULL(SALISFIYAT,0) AS SALISFIYAT, ISNULL(MALIYET,0) AS MALIYET,
                 LTRIM(RTRIM(ISNULL(GGRUP,''))) AS GGRUP
          FROM STOK WITH (NOLOCK)
          WHERE FIRMAID=@FIRMAID ";

    /// <summary>LIKE ile STOK.ADI, STOK.BARKOD, STOK.KODU veya BARKOD tablosundaki barkodu arayan kosul.</summary>
    private const string AramaKosul = @" AND (s.ADI LIKE @ARA OR s.BARKOD LIKE @ARA OR s.KODU LIKE @ARA
             OR s.STOKID IN (SELECT b.STOKID FROM BARKOD b WITH (NOLOCK)
                             WHERE b.FIRMAID=@FIRMAID AND ISNULL(b.SIL,0)=0
                               AND b.BARKOD LIKE @ARA))";

    /// <summary>Mamul turundeki stoklar listelerden haric tutulur.</summary>
    private const string MamulHaric = @" AND ISNULL(s.TURU,'')<>'Mamul'";

    /// <summary>
    /// Barkoddan stok arar. Eslesme varsa karti doner, yoksa null.
    ///   1) STOK.BARKOD = barkod (silinmemis stok)
    ///   2) BARKOD tablosundaki barkod, silinmemis bir stoka bagliysa
    /// </summary>
    public static StokFiyatKarti? Getir(string barkod)
    {
        var k = Oturum.Kullanici;
        // A null, empty or whitespace barcode returns null before any query runs.
        string b = (barkod ?? "").Trim();
        if (b.Length == 0) return null;

        // First step is an exact match on STOK.BARKOD among non-deleted stocks; only the first
        // returned row is used.
        var tbl = SpHelper.SorguTablo(KartSec + @" AND ISNULL(SIL,0)=0 AND BARKOD=@BARKOD",
            ("@FIRMAID", k.FirmaId), ("@BARKOD", b));
        if (tbl.Rows.Count > 0) return OkuKart(tbl.Rows[0]);

        // Aktif-stok kosulu eklenerek silinmis stoka bagli barkodun eslesmesi onlenir.
        object? bSonuc = SpHelper.Skaler(@"SELECT TOP 1 B.STOKID
              FROM BARKOD B WITH (NOLOCK)
              INNER JOIN STOK S WITH (NOLOCK)
                      ON S.STOKID = B.STOKID AND S.FIRMAID = @FIRMAID AND ISNULL(S.SIL,0) = 0
              WHERE B.FIRMAID = @FIRMAID AND LTRIM(RTRIM(ISNULL(B.BARKOD,''))) = @BARKOD",
            ("@FIRMAID", k.FirmaId), ("@BARKOD", b));
        // A null or DBNull scalar means no barcode row joined to an active stock. Otherwise the
        // full card is reloaded by id so both steps return the same shape. This step trims the
        // stored BARKOD value before comparing, which the first step does not do.
        if (bSonuc != null && bSonuc != DBNull.Value)
            return GetirId(Convert.ToInt32(bSonuc));

        return null;
    }

    /// <summary>
    /// Loads a card by id with no SIL condition, so passive or deleted stocks are returned too; an
    /// unknown id gives null.
    /// </summary>
    public static StokFiyatKarti? GetirId(int stokId)
    {
        var k = Oturum.Kullanici;
        var tbl = SpHelper.SorguTablo(KartSec + @" AND STOKID=@STOKID",
            ("@FIRMAID", k.FirmaId), ("@STOKID", stokId));
        if (tbl.Rows.Count == 0) return null;
        return OkuKart(tbl.Rows[0]);
    }

    /// <summary>
    /// Maps a KartSec row to a card. The fallback arguments repeat the SQL defaults (TL, ADET), and
    /// the SALISFIYAT column fills AlisFiyat.
    /// </summary>
    private static StokFiyatKarti OkuKart(DataRow r) => new()
    {
        StokId = r.Tam("STOKID"),
        GrupId = r.Tam("GRUPID"),
        Barkod = r.Str("BARKOD"),
        Adi = r.Str("ADI"),
        SFiyat1 = r.Ondalik("SFIYAT1"), SFiyat2 = r.Ondalik("SFIYAT2"),
        SFiyat3 = r.Ondalik("SFIYAT3"), SFiyat4 = r.Ondalik("SFIYAT4"),
        SDoviz1 = r.Str("SDOVIZ1", "TL"), SDoviz2 = r.Str("SDOVIZ2", "TL"),
        SDoviz3 = r.Str("SDOVIZ3", "TL"), SDoviz4 = r.Str("SDOVIZ4", "TL"),
        Birim = r.Str("BIRIM", "ADET"),
        AlisKdv = r.Ondalik("ALISKDV"), SatisKdv = r.Ondalik("SATISKDV"),
        SFiyat1Kdv = r.Bool("SFIYAT1KDV"), ETerazi = r.Bool("ETERAZI"),
        Kodu = r.Str("KODU"), AlisFiyat = r.Ondalik("SALISFIYAT"),
        Maliyet = r.Ondalik("MALIYET"), GGrup = r.Str("GGRUP")
    };

    /// <summary>
    /// SIL of 0 or NULL means active, -1 means passive, and any other value means deleted. Stocks
    /// of type Mamul are always excluded. At most limit rows are returned, ordered by name.
    /// </summary>
    public static List<StokListeSatir> Liste(string? arama, KayitDurum durum, int limit = 1000)
    {
        var k = Oturum.Kullanici;
        var p = new List<(string, object)> { ("@FIRMAID", k.FirmaId), ("@LIMIT", limit) };
        string kosul = durum switch
        {
            KayitDurum.Pasif => "s.FIRMAID=@FIRMAID AND ISNULL(s.SIL,0)=-1",
            KayitDurum.Silinen => "s.FIRMAID=@FIRMAID AND ISNULL(s.SIL,0) NOT IN (0,-1)",
            _ => "s.FIRMAID=@FIRMAID AND ISNULL(s.SIL,0)=0"
        } + MamulHaric;
        // The trimmed term is wrapped in wildcards, so "cola" becomes "%cola%". It matches
        // anywhere in name, main barcode or code, or in any non-deleted extra barcode in the
        // BARKOD table.
        if (!string.IsNullOrWhiteSpace(arama)) { kosul += AramaKosul; p.Add(("@ARA", "%" + arama.Trim() + "%")); }

        // The MALIYET column falls back to SALISFIYAT when MALIYET is 0 or NULL. For example,
        // MALIYET 0 and SALISFIYAT 12.5 give 12.5.
        var tbl = SpHelper.SorguTablo(
            @"SELECT TOP (@LIMIT) s.STOKID, ISNULL(g.GRUPADI,'') AS GRUPADI, ISNULL(s.ADI,'') AS ADI,
                      ISNULL(s.BIRIM,'') AS BIRIM, ISNULL(s.GGRUP,'') AS GGRUP,
                      ISNULL(s.SFIYAT1,0) AS SFIYAT1, ISNULL(s.ALISKDV,0) AS ALISKDV, ISNULL(s.SATISKDV,0) AS SATISKDV,
                      LTRIM(RTRIM(ISNULL(s.SDOVIZ1,'TL'))) AS SDOVIZ1, ISNULL(s.BARKOD,'') AS BARKOD,
                      CASE WHEN ISNULL(s.MALIYET,0)<>0 THEN s.MALIYET ELSE ISNULL(s.SALISFIYAT,0) END AS MALIYET,
                      ISNULL(s.SFIYAT2,0) AS SFIYAT2, LTRIM(RTRIM(ISNULL(s.SDOVIZ2,'TL'))) AS SDOVIZ2,
                      ISNULL(s.SFIYAT3,0) AS SFIYAT3, LTRIM(RTRIM(ISNULL(s.SDOVIZ3,'TL'))) AS SDOVIZ3
               FROM STOK s WITH (NOLOCK)
               LEFT JOIN SGRUP g WITH (NOLOCK) ON g.SGRUPID=s.GRUPID AND g.FIRMAID=s.FIRMAID
               WHERE " + kosul + @"
               ORDER BY s.ADI", p.ToArray());

        var liste = new List<StokListeSatir>();
        foreach (DataRow r in tbl.Rows)
            liste.Add(new StokListeSatir(r.Tam("STOKID"), r.Str("GRUPADI"), r.Str("ADI"), r.Str("BIRIM"),
                r.Str("GGRUP"), r.Ondalik("SFIYAT1"), r.Ondalik("ALISKDV"), r.Ondalik("SATISKDV"), r.Str("SDOVIZ1", "TL"), r.Str("BARKOD"),
                r.Ondalik("MALIYET"), r.Ondalik("SFIYAT2"), r.Str("SDOVIZ2", "TL"), r.Ondalik("SFIYAT3"), r.Str("SDOVIZ3", "TL")));
        return liste;
    }

    /// <summary>
    /// Stok Fiyat penceresi için birleşik listeleme:
    /// arama + aktif/pasif/silinen ve filtre (FiltreSql+Parametreler) + sıralama.
    /// </summary>
    public static List<StokListeSatir> Liste(ElmeMex.Masaustu.Common.GridSorgu sorgu)
    {
        // Same status, Mamul and search rules as the other overload, with sorgu.Limit as the row
        // cap.
        var k = Oturum.Kullanici;
        var p = new List<(string, object)> { ("@FIRMAID", k.FirmaId), ("@LIMIT", sorgu.Limit) };
        string kosul = sorgu.Durum switch
        {
            KayitDurum.Pasif => "s.FIRMAID=@FIRMAID AND ISNULL(s.SIL,0)=-1",
            KayitDurum.Silinen => "s.FIRMAID=@FIRMAID AND ISNULL(s.SIL,0) NOT IN (0,-1)",
            _ => "s.FIRMAID=@FIRMAID AND ISNULL(s.SIL,0)=0"
        } + MamulHaric;
        if (!string.IsNullOrWhiteSpace(sorgu.Arama))
        {
            kosul += AramaKosul; p.Add(("@ARA", "%" + sorgu.Arama.Trim() + "%"));
        }
        if (!string.IsNullOrWhiteSpace(sorgu.FiltreSql))
        {
            // FiltreSql is appended as given, and its parameters join the same list as @FIRMAID,
            // @LIMIT and @ARA. The filter text can therefore also refer to those names.
            kosul += " AND " + sorgu.FiltreSql;
            foreach (var (ad, deger) in sorgu.Parametreler) p.Add((ad, deger));
        }

        // An empty SiralamaSql falls back to ordering by name.
        string sira = string.IsNullOrWhiteSpace(sorgu.SiralamaSql) ? "s.ADI" : sorgu.SiralamaSql;
        var tbl = SpHelper.SorguTablo(
            @"SELECT TOP (@LIMIT) s.STOKID, ISNULL(g.GRUPADI,'') AS GRUPADI, ISNULL(s.ADI,'') AS ADI,
                      ISNULL(s.BIRIM,'') AS BIRIM, ISNULL(s.GGRUP,'') AS GGRUP,
                      ISNULL(s.SFIYAT1,0) AS SFIYAT1, ISNULL(s.ALISKDV,0) AS ALISKDV, ISNULL(s.SATISKDV,0) AS SATISKDV,
                      LTRIM(RTRIM(ISNULL(s.SDOVIZ1,'TL'))) AS SDOVIZ1, ISNULL(s.BARKOD,'') AS BARKOD,
                      CASE WHEN ISNULL(s.MALIYET,0)<>0 THEN s.MALIYET ELSE ISNULL(s.SALISFIYAT,0) END AS MALIYET,
                      ISNULL(s.SFIYAT2,0) AS SFIYAT2, LTRIM(RTRIM(ISNULL(s.SDOVIZ2,'TL'))) AS SDOVIZ2,
                      ISNULL(s.SFIYAT3,0) AS SFIYAT3, LTRIM(RTRIM(ISNULL(s.SDOVIZ3,'TL'))) AS SDOVIZ3,
                      ISNULL(s.SALISFIYAT,0) AS SALISFIYAT, LTRIM(RTRIM(ISNULL(s.PLUNO,''))) AS PLUNO
               FROM STOK s WITH (NOLOCK)
               LEFT JOIN SGRUP g WITH (NOLOCK) ON g.SGRUPID=s.GRUPID AND g.FIRMAID=s.FIRMAID
               WHERE " + kosul + @"
               ORDER BY " + sira, p.ToArray());

        var liste = new List<StokListeSatir>();
        foreach (DataRow r in tbl.Rows)
            liste.Add(new StokListeSatir(r.Tam("STOKID"), r.Str("GRUPADI"), r.Str("ADI"), r.Str("BIRIM"),
                r.Str("GGRUP"), r.Ondalik("SFIYAT1"), r.Ondalik("ALISKDV"), r.Ondalik("SATISKDV"), r.Str("SDOVIZ1", "TL"), r.Str("BARKOD"),
                r.Ondalik("MALIYET"), r.Ondalik("SFIYAT2"), r.Str("SDOVIZ2", "TL"), r.Ondalik("SFIYAT3"), r.Str("SDOVIZ3", "TL"))
            { AlisFiyat = r.Ondalik("SALISFIYAT"), PluNo = r.Str("PLUNO") });
        return liste;
    }

    /// <summary>Verilen stoklarin maliyeti (MALIYET yoksa alis fiyati).</summary>
    public static Dictionary<int, decimal> Maliyetler(IEnumerable<int> stokIds)
    {
        // Non-positive and duplicate ids are dropped, so [5, 0, 5, 7] queries IN (5,7). An empty
        // result skips the query. Ids not found for the firm are simply absent from the
        // dictionary.
        var idler = stokIds.Where(i => i > 0).Distinct().ToList();
        var sonuc = new Dictionary<int, decimal>();
        if (idler.Count == 0) return sonuc;

        var tbl = SpHelper.SorguTablo(
            @"SELECT STOKID,
                      CASE WHEN ISNULL(MALIYET,0)<>0 THEN MALIYET ELSE ISNULL(SALISFIYAT,0) END AS MALIYET
               FROM STOK WITH (NOLOCK)
               WHERE FIRMAID=@FIRMAID AND STOKID IN (" + string.Join(",", idler) + ")",
            ("@FIRMAID", Oturum.Kullanici.FirmaId));
        foreach (DataRow r in tbl.Rows)
            sonuc[r.Tam("STOKID")] = r.Ondalik("MALIYET");
        return sonuc;
    }

    /// <summary>
    /// Returns non-deleted groups of type STOK, sorted by name. POSGRUBU is cast to text and is
    /// empty when NULL.
    /// </summary>
    public static List<StokGrup> Gruplar()
    {
        var k = Oturum.Kullanici;
        var liste = new List<StokGrup>();
        var tbl = SpHelper.SorguTablo(
            @"SELECT SGRUPID AS GRUPID, ISNULL(GRUPADI,'') AS GRUPADI,
                     LTRIM(RTRIM(ISNULL(CAST(POSGRUBU AS VARCHAR(20)),''))) AS POSGRUBU
              FROM SGRUP WITH (NOLOCK)
              WHERE FIRMAID=@FIRMAID AND ISNULL(SIL,0)=0 AND GRUPTURU='STOK' ORDER BY GRUPADI",
            ("@FIRMAID", k.FirmaId));
        foreach (DataRow r in tbl.Rows)
            liste.Add(new StokGrup(r.Tam("GRUPID"), r.Str("GRUPADI"), r.Str("POSGRUBU").Trim()));
        return liste;
    }

    /// <summary>Doviz kodlari: sabit liste + DOVIZ tablosu; tablo okunamazsa varsayilan adlar eklenir.</summary>
    public static List<string> Dovizler()
    {
        var k = Oturum.Kullanici;
        // The four fixed codes always come first; database entries are added after them.
        var liste = new List<string> { "TL", "USD", "EUR", "GBP" };
        // Tries the KODU column first, then DOVIZADI. The first query that runs returns the list
        // at once, so the second runs only if the first throws.
        foreach (string sql in new[]
        {
            "SELECT LTRIM(RTRIM(KODU)) AS D FROM DOVIZ WITH (NOLOCK) WHERE FIRMAID=@FIRMAID AND ISNULL(SIL,0)=0 ORDER BY DOVIZID",
            "SELECT LTRIM(RTRIM(DOVIZADI)) AS D FROM DOVIZ WITH (NOLOCK) WHERE FIRMAID=@FIRMAID AND ISNULL(SIL,0)=0 ORDER BY DOVIZID"
        })
        {
            try
            {
                foreach (DataRow r in SpHelper.SorguTablo(sql, ("@FIRMAID", k.FirmaId)).Rows)
                {
                    string d = r.Str("D").Trim();
                    // Blank values and case-insensitive duplicates are skipped, so "usd" is not
                    // added after "USD".
                    if (d.Length > 0 && !liste.Contains(d, StringComparer.OrdinalIgnoreCase)) liste.Add(d);
                }
                return liste;
            }
            catch
            {
                // Any exception moves on to the next query without adding anything.
                continue;
            }
        }
        // Reached only when both queries failed; four extra names are appended to the fixed codes.
        liste.AddRange(new[] { "EURO", "DOLAR", "STERLIN", "RUBLE" });
        return liste;
    }

    /// <summary>
    /// Runs one stored procedure call per id, skipping ids at or below zero. KGFIYATI, SALISFIYAT,
    /// ASGARI and OPTIMAL are always sent as -1. The other values are passed through as given,
    /// including their -1 or empty defaults, and null birim or gGrup is sent as empty.
    /// </summary>
    public static void TopluIslem(IReadOnlyCollection<int> stokIdler, string islemTuru, decimal fiyat = -1m, int kdvOran = -1,
        int grupId = -1, string birim = "", string gGrup = "", decimal karOrani = -1m)
    {
        var k = Oturum.Kullanici;
        foreach (int stokId in stokIdler)
        {
            if (stokId <= 0) continue;
            SpHelper.SpCalistir("MOBIL_STOK_FIYAT_ISLEM",
                ("@FIRMAID", k.FirmaId), ("@GRUPID", grupId), ("@STOKID", stokId),
                ("@KGFIYATI", -1m), ("@SALISFIYAT", -1m), ("@KARORANI", karOrani),
                ("@ISLEMTURU", islemTuru), ("@ASGARI", -1m), ("@OPTIMAL", -1m),
                ("@FIYAT", fiyat), ("@KDVORAN", kdvOran),
                ("@BIRIM", birim ?? ""), ("@GGRUP", gGrup ?? ""));
        }
    }

    public static void Guncelle(StokFiyatKarti kart)
    {
        var k = Oturum.Kullanici;
        // The log tracker is created before any write. DuzeltLogla runs only if both writes
        // complete; if either throws, it is not reached.
        LogIzleme log = LogServis.Izle("STOK", "STOKID", kart.StokId);
        // The stored procedure receives name, barcode, prices 1 to 3, unit, first currency, KDV
        // rates and the editing user. A blank unit becomes ADET, a blank first currency becomes
        // TL, and the SFIYAT1KDV flag is sent as 1 or 0.
        SpHelper.SpCalistir("MOBIL_STOK_DUZELT",
            ("@STOKID", kart.StokId), ("@GRUPID", kart.GrupId),
            ("@BARKOD", kart.Barkod ?? ""), ("@ADI", kart.Adi ?? ""),
            ("@SFIYAT1", kart.SFiyat1), ("@SFIYAT2", kart.SFiyat2), ("@SFIYAT3", kart.SFiyat3),
            ("@BIRIM", string.IsNullOrWhiteSpace(kart.Birim) ? "ADET" : kart.Birim),
            ("@SDOVIZ1", string.IsNullOrWhiteSpace(kart.SDoviz1) ? "TL" : kart.SDoviz1),
            ("@SFIYAT1KDV", kart.SFiyat1Kdv ? 1 : 0),
            ("@ALISKDV", kart.AlisKdv), ("@SATISKDV", kart.SatisKdv),
            ("@EDIT_USERID", k.NovaUserId));

        // Writes the fields the procedure call does not take, and writes GRUPID again. Blank
        // currencies become TL, and a blank GGrup is stored as NULL, otherwise trimmed. This
        // UPDATE filters by STOKID only.
        SpHelper.SorguCalistir(
            @"UPDATE STOK SET SDOVIZ2=@SDOVIZ2, SDOVIZ3=@SDOVIZ3, SDOVIZ4=@SDOVIZ4,
                     SFIYAT4=@SFIYAT4, GRUPID=@GRUPID, ETERAZI=@ETERAZI,
                     SALISFIYAT=@ALISFIYAT, MALIYET=@MALIYET, GGRUP=@GGRUP
              WHERE STOKID=@STOKID",
            ("@SDOVIZ2", string.IsNullOrWhiteSpace(kart.SDoviz2) ? "TL" : kart.SDoviz2),
            ("@SDOVIZ3", string.IsNullOrWhiteSpace(kart.SDoviz3) ? "TL" : kart.SDoviz3),
            ("@SDOVIZ4", string.IsNullOrWhiteSpace(kart.SDoviz4) ? "TL" : kart.SDoviz4),
            ("@SFIYAT4", kart.SFiyat4), ("@GRUPID", kart.GrupId),
            ("@ETERAZI", kart.ETerazi ? 1 : 0),
            ("@ALISFIYAT", kart.AlisFiyat), ("@MALIYET", kart.Maliyet),
            ("@GGRUP", (object)(string.IsNullOrWhiteSpace(kart.GGrup) ? null : kart.GGrup.Trim())!),
            ("@STOKID", kart.StokId));

        // Closes the log entry opened by Izle after the writes, passing null as its argument.
        log.DuzeltLogla(null);
    }

    /// <summary>
    /// Changes only SFIYAT1, leaving its currency and KDV flag untouched, and brackets the write
    /// with the same log calls.
    /// </summary>
    public static void Fiyat1Guncelle(int stokId, decimal fiyat)
    {
        LogIzleme log = LogServis.Izle("STOK", "STOKID", stokId);
        SpHelper.SorguCalistir("UPDATE STOK SET SFIYAT1=@FIYAT WHERE STOKID=@STOKID",
            ("@FIYAT", fiyat), ("@STOKID", stokId));
        log.DuzeltLogla(null);
    }
}
