/*
 * Spa sales service built from static methods that run SQL directly through SpHelper. It maintains
 * the spa definitions: venues, staff, service groups and service cards, which are STOK rows with
 * TURU='HIZMET'. It also runs the sale flow. FisKaydet creates a header, HizmetEkle writes AJANDA
 * lines, IslemKaydet and IslemZamanla place lines on the schedule, discount and currency edits
 * rewrite line prices, and OdemeleriKaydet stores payments and can close the sale. Each method
 * that changes lines ends with FisToplamGuncelle, which rebuilds the header totals from the live
 * lines. Firm, branch and user ids are read from the session on every call, and KapaliKontrol
 * guards most edits of a closed sale.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Spa;

/// <summary>
/// Spa modülü iş kuralları:
/// Fiş başlığı (SPAFIS) + hizmet satırları (AJANDA) + ödemeler (SPAODEME) + mekan/görevli/hizmet tanımları.
/// </summary>
public static class SpaServis
{
    /// <summary>
    /// Table name passed to LogServis for entries about AJANDA lines in IslemKaydet, IslemZamanla,
    /// IslemAjandadanKaldir and IslemSil.
    /// </summary>
    public const string IslemTablo = "AJANDA";

    // ── Ajanda renkleri (LABELCOLOR) ──────────────────────────────
    public const int RenkBekliyor = 536870912;
    /// <summary>
    /// Of these label colours, the methods below write two directly: RenkBekliyor when a line is
    /// scheduled or a sale is reopened, and RenkKapali when a sale is closed. Any other value
    /// reaches LABELCOLOR only through IslemDurumYaz.
    /// </summary>
    public const int RenkBasladi = 6610596;
    public const int RenkBitti = 9910596;
    /// <summary>
    /// RenkKapali also acts as a lock: IslemAjandadanKaldir and IslemSil refuse a line with this
    /// colour even when its header's KAPANDI flag is clear.
    /// </summary>
    public const int RenkKapali = 1510596;

    // ── Parametreler ─
    public const string ParamSatisDovizi = "SPA Satış Dovizi";

    /// <summary>
    /// Sentinel passed to ParamServis.Metin as its fallback. Getting this exact string back means
    /// that call found no value of its own, so Param goes on to query CONFIG.
    /// </summary>
    private const string Yok = "\u0001";

    /// <summary>
    /// These accessors read the session again on every use, so each query filters by whichever
    /// firm, branch and user is current at call time.
    /// </summary>
    private static int FirmaId => ElmeMex.Masaustu.Auth.Oturum.Kullanici.FirmaId;
    private static int SubeId => ElmeMex.Masaustu.Auth.Oturum.Kullanici.SubeId;
    private static int UserId => ElmeMex.Masaustu.Auth.Oturum.Kullanici.NovaUserId;
    /// <summary>
    /// Unlike the three id accessors above, this one tolerates a missing user and then yields an
    /// empty name.
    /// </summary>
    private static string KullaniciAdi => ElmeMex.Masaustu.Auth.Oturum.Kullanici?.AdSoyad ?? "";

    /// <summary>
    /// Turns null into "", trims, then cuts the text to n characters to fit a column width. For
    /// example, "  Spa Salonu  " with n=5 becomes "Spa S".
    /// </summary>
    private static string Kirp(string? s, int n) {
        s = (s ?? "").Trim();
        return s.Length <= n ? s : s.Substring(0, n);
    }

    /// <summary>
    /// Ids of zero or below stand for "nothing selected" and are stored as NULL rather than as an
    /// id that matches no row.
    /// </summary>
    private static object Nul(int id) => id <= 0 ? DBNull.Value : (object)id;

    /// <summary>
    /// Stores a time of day as a datetime on today's date. SaatOku reads back only TimeOfDay, so
    /// that date part is ignored on the way back.
    /// </summary>
    private static object Nul(TimeSpan? t) => t.HasValue ? (object)DateTime.Today.Add(t.Value) : DBNull.Value;

    /// <summary>
    /// NULL becomes a null DateTime. Callers such as FisOku and Odemeler supply their own default
    /// with ??.
    /// </summary>
    private static DateTime? TarihOku(DataRow r, string k)
        => r[k] != DBNull.Value ? (DateTime?)Convert.ToDateTime(r[k]) : null;

    /// <summary>
    /// Keeps only the time portion of a datetime column, matching how Nul(TimeSpan?) writes opening
    /// and closing hours.
    /// </summary>
    private static TimeSpan? SaatOku(DataRow r, string k)
        => r[k] != DBNull.Value ? (TimeSpan?)Convert.ToDateTime(r[k]).TimeOfDay : null;

    /// <summary>
    /// Resolves a setting in two stages: ParamServis first, then a direct CONFIG query. Any
    /// exception, or a missing or empty value, returns the caller's default in vars.
    /// </summary>
    public static string Param(string key, string vars) {
        var v = ParamServis.Metin(key, Yok);
        if (v != Yok) return v;
        try {
            // Among non-empty rows for the firm, a row for the current branch wins over other
            // branches, and within that a NOVABMS row wins over other programs.
            var d = SpHelper.Skaler(
                "SELECT TOP 1 VALUESTR FROM CONFIG WITH (NOLOCK)\n" +
                "                  WHERE FIRMAID=@F AND KEYNAME=@K AND ISNULL(VALUESTR,'')<>''\n" +
                "                  ORDER BY CASE WHEN SUBEID=@S THEN 0 ELSE 1 END, CASE WHEN PROGNAME='NOVABMS' THEN 0 ELSE 1 END",
                ("@F", FirmaId), ("@K", key), ("@S", SubeId)) as string;
            // The property pattern rejects both null and "" in one test. A non-string value is
            // null after the `as` cast.
            return d is { Length: > 0 } ? d : vars;
        } catch { return vars; }
    }

    /// <summary>Satış dövizi parametresi — varsayılan TL; EUR, EURO olarak döner.</summary>
    public static string SatisDovizi {
        get {
            // Example: a stored " eur " becomes "EUR" and is then mapped to "EURO"; a value that
            // trims to empty falls back to "TL".
            var d = Param(ParamSatisDovizi, "TL").Trim().ToUpperInvariant();
            return d == "EUR" ? "EURO" : (d.Length > 0 ? d : "TL");
        }
    }

    /// <summary>Kur tablosu: döviz → TL karşılığı (TL=1; EUR, EURO olarak tutulur).</summary>
    public static Dictionary<string, decimal> Kurlar() {
        // Builds a case-insensitive currency-to-TL map. TL is seeded with 1, but a TL entry from
        // KurGetir would overwrite it, and a later duplicate currency in the list overwrites an
        // earlier one.
        var liste = SatisServis.KurGetir();
        var k = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase) { ["TL"] = 1m };
        // "EUR" is stored under "EURO", so lookups through Kur find it under either spelling.
        foreach (var (d, v) in liste)
            k[d.Equals("EUR", StringComparison.OrdinalIgnoreCase) ? "EURO" : d.ToUpperInvariant()] = v;
        return k;
    }

    /// <summary>
    /// Returns the TL value of one unit of the currency and never fails. An empty value, TL or TRY
    /// gives 1, and so does a currency that is missing or has a non-positive rate. Example: "usd"
    /// with USD=32 gives 32, while an unknown "CHF" gives 1.
    /// </summary>
    public static decimal Kur(Dictionary<string, decimal> kurlar, string? doviz) {
        var d = (doviz ?? "").Trim().ToUpperInvariant();
        if (d is "" or "TL" or "TRY") return 1m;
        if (d == "EUR") d = "EURO";
        return kurlar.TryGetValue(d, out var v) && v > 0 ? v : 1m;
    }

    // ── Mekan tanımları (SPAMEKAN) ────────────────────────────────
    public static List<SpaMekan> Mekanlar(KayitDurum durum = KayitDurum.Aktif)
    {
        // Record-state filtering comes from TanimServis.SilKosul for the requested durum. The LEFT
        // JOIN keeps venues that have no depot, and those show an empty depot name.
        var dt = SpHelper.SorguTablo(
            @"SELECT M.SPAMEKANID, ISNULL(M.MEKANADI,'') MEKANADI, ISNULL(M.DEPOID,0) DEPOID, ISNULL(D.DEPOADI,'') DEPOADI,
                      M.ASAATI, M.KSAATI, ISNULL(M.AKTIF,0) AKTIF, ISNULL(M.KAPASITE,0) KAPASITE, ISNULL(M.SORUMLUSU,'') SORUMLUSU
               FROM SPAMEKAN M WITH (NOLOCK)
               LEFT JOIN DEPO D WITH (NOLOCK) ON D.DEPOID=M.DEPOID
               WHERE M.FIRMAID=@F AND " + TanimServis.SilKosul(durum, "M") + @"
               ORDER BY M.MEKANADI", ("@F", FirmaId));
        return dt.Rows.Cast<DataRow>().Select(r => new SpaMekan {
            Id = r.Tam("SPAMEKANID"), Adi = r.Str("MEKANADI"), DepoId = r.Tam("DEPOID"), DepoAdi = r.Str("DEPOADI"),
            Acilis = SaatOku(r, "ASAATI"), Kapanis = SaatOku(r, "KSAATI"), Aktif = r.Bool("AKTIF"),
            Kapasite = r.Tam("KAPASITE"), Sorumlusu = r.Str("SORUMLUSU")
        }).ToList();
    }

    /// <summary>
    /// Id of zero or below inserts a row; otherwise the existing row is updated. Either way the
    /// saved id is returned. The same parameter array is sent to both statements, and each
    /// statement uses only the names it needs.
    /// </summary>
    public static int MekanKaydet(SpaMekan x)
    {
        var ad = Kirp(x.Adi, 30);
        // The check runs after trimming, so a name made only of spaces is rejected too.
        if (ad.Length == 0) throw new Exception("Mekan adı boş olamaz.");
        var p = new[] { ("@AD", (object)ad), ("@DEPO", Nul(x.DepoId)), ("@AS", Nul(x.Acilis)), ("@KS", Nul(x.Kapanis)),
            ("@AKTIF", (object)x.Aktif), ("@KAP", (object)x.Kapasite), ("@SOR", (object)Kirp(x.Sorumlusu, 30)),
            ("@F", (object)FirmaId), ("@S", (object)SubeId), ("@U", (object)UserId), ("@ID", (object)x.Id) };
        if (x.Id <= 0) {
            // SCOPE_IDENTITY in the same batch returns the id generated by this INSERT.
            int id = Convert.ToInt32(SpHelper.Skaler(
                @"INSERT INTO SPAMEKAN (FIRMAID, SUBEID, DEPOID, MEKANADI, ASAATI, KSAATI, AKTIF, KAPASITE, SORUMLUSU, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @S, @DEPO, @AD, @AS, @KS, @AKTIF, @KAP, @SOR, 0, GETDATE(), @U); SELECT CAST(SCOPE_IDENTITY() AS INT)", p));
            LogServis.Ekle("SPAMEKAN", id, "Spa Mekanı Eklendi \\ " + ad);
            return id;
        }
        // The change tracker is created before the UPDATE and DuzeltLogla runs after it;
        // statements added in between fall inside the tracked edit.
        var log = LogServis.Izle("SPAMEKAN", "SPAMEKANID", x.Id);
        // FIRMAID in the WHERE clause means an id belonging to another firm matches no row and is
        // left unchanged.
        SpHelper.SorguCalistir(
            @"UPDATE SPAMEKAN SET MEKANADI=@AD, DEPOID=@DEPO, ASAATI=@AS, KSAATI=@KS, AKTIF=@AKTIF, KAPASITE=@KAP, SORUMLUSU=@SOR,
                     EDIT_DATE=GETDATE(), EDIT_USERID=@U
              WHERE SPAMEKANID=@ID AND FIRMAID=@F", p);
        log.DuzeltLogla();
        return x.Id;
    }

    /// <summary>
    /// Soft delete: the row stays with SIL=-2 and drops out of listings whose SilKosul filter
    /// excludes it. The ad argument is used only in the log text.
    /// </summary>
    public static void MekanSil(int id, string ad)
    {
        SpHelper.SorguCalistir("UPDATE SPAMEKAN SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE SPAMEKANID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        LogServis.Sil("SPAMEKAN", id, "Spa Mekanı Silindi \\ " + ad);
    }

    // ── Depolar (stok çıkışında depo seçimi) ──────────────────────
    public static List<(int Id, string Adi)> Depolar()
    {
        // Lists non-deleted depots of the firm by name; the list is used for choosing the
        // stock-issue depot.
        var dt = SpHelper.SorguTablo("SELECT DEPOID, ISNULL(DEPOADI,'') DEPOADI FROM DEPO WITH (NOLOCK) WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 ORDER BY DEPOADI",
            ("@F", FirmaId));
        return dt.Rows.Cast<DataRow>().Select(r => (r.Tam("DEPOID"), r.Str("DEPOADI"))).ToList();
    }

    // ── Spa görevlileri (SPAGOREVLI) ─
    public static List<SpaGorevli> Gorevliler(KayitDurum durum = KayitDurum.Aktif, int mekanId = 0, bool yalnizAjanda = false)
    {
        // Optional filters are appended only when requested. @M is always sent, and the SQL
        // ignores it when mekanId is 0.
        var kosul = (mekanId > 0 ? " AND G.SPAMEKANID=@M" : "")
                  + (yalnizAjanda ? " AND ISNULL(G.AKTIF,0)=1 AND ISNULL(G.AJANDAGOSTER,0)=1" : "");
        // NULL SIRA sorts as 999, so unnumbered staff come after numbered ones, yet the column is
        // returned as 0 for display.
        var dt = SpHelper.SorguTablo(
            @"SELECT G.SPAGOREVLIID, ISNULL(G.GOREVLIADI,'') GOREVLIADI, ISNULL(G.TEL,'') TEL, ISNULL(G.AKTIF,0) AKTIF,
                      ISNULL(G.SIRA,0) SIRA, G.ASAATI, G.KSAATI, ISNULL(G.PRIMORAN,0) PRIMORAN, ISNULL(G.PRIMTUTAR,0) PRIMTUTAR,
                      ISNULL(G.DOVIZ,'') DOVIZ, ISNULL(G.PRIMSURE,0) PRIMSURE, ISNULL(G.SUREYEGOREPRIM,0) SUREYEGOREPRIM,
                      ISNULL(G.AJANDAGOSTER,0) AJANDAGOSTER, ISNULL(G.SPAMEKANID,0) SPAMEKANID, ISNULL(M.MEKANADI,'') MEKANADI
               FROM SPAGOREVLI G WITH (NOLOCK)
               LEFT JOIN SPAMEKAN M WITH (NOLOCK) ON M.SPAMEKANID=G.SPAMEKANID
               WHERE G.FIRMAID=@F AND " + TanimServis.SilKosul(durum, "G") + kosul + @"
               ORDER BY ISNULL(G.SIRA,999), G.GOREVLIADI", ("@F", FirmaId), ("@M", mekanId));
        return dt.Rows.Cast<DataRow>().Select(r => new SpaGorevli {
            Id = r.Tam("SPAGOREVLIID"), Adi = r.Str("GOREVLIADI"), Tel = r.Str("TEL"), Aktif = r.Bool("AKTIF"),
            Sira = r.Tam("SIRA"), Baslangic = SaatOku(r, "ASAATI"), Bitis = SaatOku(r, "KSAATI"),
            PrimOran = r.Ondalik("PRIMORAN"), PrimTutar = r.Ondalik("PRIMTUTAR"), Doviz = r.Str("DOVIZ"),
            PrimSure = r.Ondalik("PRIMSURE"), SureyeGorePrim = r.Bool("SUREYEGOREPRIM"),
            AjandaGoster = r.Bool("AJANDAGOSTER"), MekanId = r.Tam("SPAMEKANID"), MekanAdi = r.Str("MEKANADI")
        }).ToList();
    }

    /// <summary>
    /// Same insert-or-update pattern as MekanKaydet. The name is cut to 50 characters and the
    /// commission currency to 5; a venue id of zero or below is stored as NULL.
    /// </summary>
    public static int GorevliKaydet(SpaGorevli x)
    {
        var ad = Kirp(x.Adi, 50);
        if (ad.Length == 0) throw new Exception("Görevli adı boş olamaz.");
        var p = new[] { ("@AD", (object)ad), ("@TEL", (object)Kirp(x.Tel, 30)), ("@AKTIF", (object)x.Aktif), ("@SIRA", (object)x.Sira),
            ("@AS", Nul(x.Baslangic)), ("@KS", Nul(x.Bitis)), ("@PORAN", (object)x.PrimOran), ("@PTUTAR", (object)x.PrimTutar),
            ("@DVZ", (object)Kirp(x.Doviz, 5)), ("@PSURE", (object)x.PrimSure), ("@SGP", (object)x.SureyeGorePrim),
            ("@AJ", (object)x.AjandaGoster), ("@M", Nul(x.MekanId)), ("@F", (object)FirmaId), ("@S", (object)SubeId), ("@U", (object)UserId), ("@ID", (object)x.Id) };
        if (x.Id <= 0) {
            int id = Convert.ToInt32(SpHelper.Skaler(
                @"INSERT INTO SPAGOREVLI (FIRMAID, SUBEID, GOREVLIADI, TEL, AKTIF, SIRA, ASAATI, KSAATI, PRIMORAN, PRIMTUTAR, DOVIZ,
                                         PRIMSURE, SUREYEGOREPRIM, AJANDAGOSTER, SPAMEKANID, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @S, @AD, @TEL, @AKTIF, @SIRA, @AS, @KS, @PORAN, @PTUTAR, @DVZ, @PSURE, @SGP, @AJ, @M, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)", p));
            LogServis.Ekle("SPAGOREVLI", id, "Spa Görevlisi Eklendi \\ " + ad);
            return id;
        }
        var log = LogServis.Izle("SPAGOREVLI", "SPAGOREVLIID", x.Id);
        SpHelper.SorguCalistir(
            @"UPDATE SPAGOREVLI SET GOREVLIADI=@AD, TEL=@TEL, AKTIF=@AKTIF, SIRA=@SIRA, ASAATI=@AS, KSAATI=@KS, PRIMORAN=@PORAN,
                     PRIMTUTAR=@PTUTAR, DOVIZ=@DVZ, PRIMSURE=@PSURE, SUREYEGOREPRIM=@SGP, AJANDAGOSTER=@AJ, SPAMEKANID=@M,
                     EDIT_DATE=GETDATE(), EDIT_USERID=@U
              WHERE SPAGOREVLIID=@ID AND FIRMAID=@F", p);
        log.DuzeltLogla();
        return x.Id;
    }

    /// <summary>
    /// Soft delete with SIL=-2, like MekanSil; the name argument only feeds the log.
    /// </summary>
    public static void GorevliSil(int id, string ad)
    {
        SpHelper.SorguCalistir("UPDATE SPAGOREVLI SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE SPAGOREVLIID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        LogServis.Sil("SPAGOREVLI", id, "Spa Görevlisi Silindi \\ " + ad);
    }

    // ── Hizmet grupları (SGRUP, GRUPTURU='HIZMET') ─
    public static List<HizmetGrup> HizmetGruplari(KayitDurum durum = KayitDurum.Aktif) {
        // Only groups whose GRUPTURU is HIZMET are listed, and a NULL GRUPTURU counts as STOK, so
        // it is excluded. HSAYI counts the live service cards in each group, and the accounting
        // ids come back as 0 when NULL.
        var dt = SpHelper.SorguTablo(
            @"SELECT SGRUPID, ISNULL(GRUPKODU,'') GRUPKODU, ISNULL(GRUPADI,'') GRUPADI, ISNULL(ANAGRUPADI,'') ANAGRUPADI,
                      ISNULL(POSAKTIFMI,0) POSAKTIFMI,
                      ISNULL(MUHALISHESAPID,0) MA, ISNULL(MUHAISKHESAPID,0) MAI, ISNULL(MUHALISIADEHESAPID,0) MAIA,
                      ISNULL(MUHSATISHESAPID,0) MS, ISNULL(MUHSISKHESAPID,0) MSI, ISNULL(MUHSATISIADEHESAPID,0) MSIA,
                      ISNULL(MUHSARFHESAPID,0) MSARF,
                      (SELECT COUNT(*) FROM STOK s WITH (NOLOCK) WHERE s.GRUPID=SGRUP.SGRUPID AND s.FIRMAID=SGRUP.FIRMAID
                         AND ISNULL(s.SIL,0)=0 AND ISNULL(s.TURU,'')='HIZMET') HSAYI
               FROM SGRUP WITH (NOLOCK)
               WHERE FIRMAID=@F AND ISNULL(GRUPTURU,'STOK')='HIZMET' AND " + TanimServis.SilKosul(durum) + @"
               ORDER BY GRUPADI", ("@F", FirmaId));
        return dt.Rows.Cast<DataRow>().Select(r => new HizmetGrup {
            Id = r.Tam("SGRUPID"), Kodu = r.Str("GRUPKODU"), Adi = r.Str("GRUPADI"), AnaGrupAdi = r.Str("ANAGRUPADI"),
            PosAktif = r.Bool("POSAKTIFMI"), HizmetSayi = r.Tam("HSAYI"),
            MuhAlis = r.Tam("MA"), MuhAlisIsk = r.Tam("MAI"), MuhAlisIade = r.Tam("MAIA"),
            MuhSatis = r.Tam("MS"), MuhSatisIsk = r.Tam("MSI"), MuhSatisIade = r.Tam("MSIA"), MuhSarf = r.Tam("MSARF")
        }).ToList();
    }

    /// <summary>
    /// Rejects an empty name and any name that duplicates another live service group, compared
    /// case-insensitively. Codes are not checked for duplicates. Accounting ids of zero or below
    /// are stored as NULL through Nul.
    /// </summary>
    public static int HizmetGrupKaydet(HizmetGrup g)
    {
        string ad = Kirp(g.Adi, 150), kod = Kirp(g.Kodu, 30);
        if (ad.Length == 0) throw new Exception("Grup adı boş olamaz.");
        // SGRUPID<>@ID excludes the group being edited from the duplicate check; a new group has
        // an id of 0 or below, which matches no row.
        int mukerrer = Convert.ToInt32(SpHelper.Skaler(
            @"SELECT COUNT(*) FROM SGRUP WITH (NOLOCK)
              WHERE FIRMAID=@F AND SGRUPID<>@ID AND ISNULL(SIL,0)=0 AND ISNULL(GRUPTURU,'STOK')='HIZMET' AND UPPER(GRUPADI)=UPPER(@ADI)",
            ("@F", FirmaId), ("@ID", g.Id), ("@ADI", ad)));
        if (mukerrer > 0) throw new Exception("“" + ad + "” adında bir hizmet grubu zaten var.");
        var p = new[] { ("@KODU", (object)kod), ("@ADI", (object)ad), ("@ANA", (object)Kirp(g.AnaGrupAdi, 50)),
            ("@POS", (object)g.PosAktif), ("@MA", Nul(g.MuhAlis)), ("@MAI", Nul(g.MuhAlisIsk)), ("@MAIA", Nul(g.MuhAlisIade)),
            ("@MS", Nul(g.MuhSatis)), ("@MSI", Nul(g.MuhSatisIsk)), ("@MSIA", Nul(g.MuhSatisIade)), ("@MSARF", Nul(g.MuhSarf)),
            ("@F", (object)FirmaId), ("@S", (object)SubeId), ("@U", (object)UserId), ("@ID", (object)g.Id) };
        if (g.Id <= 0) {
            int id = Convert.ToInt32(SpHelper.Skaler(
                @"INSERT INTO SGRUP (FIRMAID, SUBEID, GRUPKODU, GRUPADI, ANAGRUPADI, POSAKTIFMI, MUHALISHESAPID, MUHAISKHESAPID,
                                     MUHALISIADEHESAPID, MUHSATISHESAPID, MUHSISKHESAPID, MUHSATISIADEHESAPID, MUHSARFHESAPID,
                                     GRUPTURU, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @S, @KODU, @ADI, @ANA, @POS, @MA, @MAI, @MAIA, @MS, @MSI, @MSIA, @MSARF, 'HIZMET', 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)", p));
            LogServis.Ekle("SGRUP", id, "Hizmet Grubu Eklendi \\ " + ad);
            return id;
        }
        var log = LogServis.Izle("SGRUP", "SGRUPID", g.Id);
        // The GRUPTURU condition means an id of a stock or product group is never changed through
        // this method.
        SpHelper.SorguCalistir(
            @"UPDATE SGRUP SET GRUPKODU=@KODU, GRUPADI=@ADI, ANAGRUPADI=@ANA, POSAKTIFMI=@POS, MUHALISHESAPID=@MA, MUHAISKHESAPID=@MAI,
                     MUHALISIADEHESAPID=@MAIA, MUHSATISHESAPID=@MS, MUHSISKHESAPID=@MSI, MUHSATISIADEHESAPID=@MSIA, MUHSARFHESAPID=@MSARF,
                     EDIT_DATE=GETDATE(), EDIT_USERID=@U
              WHERE SGRUPID=@ID AND FIRMAID=@F AND ISNULL(GRUPTURU,'STOK')='HIZMET'", p);
        log.DuzeltLogla();
        return g.Id;
    }

    /// <summary>
    /// Deletion is refused while any live HIZMET card still points at the group. Cards of other
    /// types are not counted.
    /// </summary>
    public static void HizmetGrupSil(int id, string ad)
    {
        int hizmet = Convert.ToInt32(SpHelper.Skaler(
            "SELECT COUNT(*) FROM STOK WITH (NOLOCK) WHERE FIRMAID=@F AND GRUPID=@ID AND ISNULL(SIL,0)=0 AND ISNULL(TURU,'')='HIZMET'",
            ("@F", FirmaId), ("@ID", id)));
        // The message includes the count; for example, 3 cards give "Bu grupta 3 hizmet var".
        if (hizmet > 0) throw new Exception($"Bu grupta {hizmet} hizmet var — önce hizmetleri başka gruba taşıyın.");
        SpHelper.SorguCalistir("UPDATE SGRUP SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE SGRUPID=@ID AND FIRMAID=@F AND ISNULL(GRUPTURU,'STOK')='HIZMET'",
            ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        LogServis.Sil("SGRUP", id, "Hizmet Grubu Silindi \\ " + ad);
    }

    /// <summary>Muhasebe hesabı seçimi için: "KODU — ADI" biçiminde tek metin.</summary>
    public static string HesapMetni(int hesapId) {
        // Example: code "120.01" and name "Cari" give "120.01 — Cari". An empty code gives just
        // the name, and an unknown id or one of zero or below gives "". ACIKLAMA is preferred over
        // UNVANI for the name.
        if (hesapId <= 0) return "";
        var dt = SpHelper.SorguTablo("SELECT LTRIM(RTRIM(ISNULL(KODU,''))) KODU, ISNULL(ACIKLAMA, ISNULL(UNVANI,'')) ADI FROM MUH_HESAP WITH (NOLOCK) WHERE HESAPID=@ID AND FIRMAID=@F",
            ("@ID", hesapId), ("@F", FirmaId));
        if (dt.Rows.Count == 0) return "";
        var r = dt.Rows[0];
        return r.Str("KODU").Length > 0 ? r.Str("KODU") + " — " + r.Str("ADI") : r.Str("ADI");
    }

    // ── Hizmet kartları (STOK, TURU='HIZMET') ─
    public static List<Hizmet> Hizmetler(KayitDurum durum = KayitDurum.Aktif)
    {
        // Lists service cards with the group name; the LEFT JOIN keeps cards whose group is
        // missing, and those show an empty group name.
        var dt = SpHelper.SorguTablo(
            @"SELECT S.STOKID, ISNULL(S.KODU,'') KODU, ISNULL(S.ADI,'') ADI, ISNULL(S.GRUPID,0) GRUPID, ISNULL(G.GRUPADI,'') GRUPADI,
                      ISNULL(S.SFIYAT1,0) SFIYAT1, ISNULL(S.SDOVIZ1,'') SDOVIZ1, ISNULL(S.SURE,0) SURE, ISNULL(S.PSTOK,0) PSTOK,
                      ISNULL(S.SKOMORAN,0) SKOMORAN, ISNULL(S.BKOMORAN,0) BKOMORAN, ISNULL(S.SDOVIZ,'') SDOVIZ,
                      ISNULL(S.DSATIS,0) DSATIS, ISNULL(S.KKALDIR,0) KKALDIR, ISNULL(S.BIRIM,'') BIRIM
               FROM STOK S WITH (NOLOCK)
               LEFT JOIN SGRUP G WITH (NOLOCK) ON G.SGRUPID=S.GRUPID AND G.FIRMAID=S.FIRMAID
               WHERE S.FIRMAID=@F AND ISNULL(S.TURU,'')='HIZMET' AND " + TanimServis.SilKosul(durum, "S") + @"
               ORDER BY S.ADI", ("@F", FirmaId));
        // KKALDIR is read as an integer, and any non-zero value counts as retired.
        return dt.Rows.Cast<DataRow>().Select(r => new Hizmet {
            Id = r.Tam("STOKID"), Kodu = r.Str("KODU"), Adi = r.Str("ADI"), GrupId = r.Tam("GRUPID"), GrupAdi = r.Str("GRUPADI"),
            Fiyat1 = r.Ondalik("SFIYAT1"), Doviz1 = r.Str("SDOVIZ1"), Sure = r.Tam("SURE"), Paket = r.Bool("PSTOK"),
            KomOran = r.Ondalik("SKOMORAN"), KomTutar = r.Ondalik("BKOMORAN"), KomDoviz = r.Str("SDOVIZ"),
            SatisAktif = r.Bool("DSATIS"), KullanimdanKaldir = r.Tam("KKALDIR") != 0, Birim = r.Str("BIRIM")
        }).ToList();
    }

    public static Hizmet? HizmetGetir(int id)
    {
        // Fills NULL columns with editing defaults: VAT included, unit 'Adet', maximum discount
        // 100, discount allowed and sales active. No TURU or SIL filter applies, so any stock id
        // of the firm is found.
        var dt = SpHelper.SorguTablo(
            @"SELECT S.STOKID, ISNULL(S.KODU,'') KODU, ISNULL(S.ADI,'') ADI, ISNULL(S.GRUPID,0) GRUPID, ISNULL(S.BARKOD,'') BARKOD,
                     ISNULL(S.SFIYAT1,0) F1, ISNULL(S.SFIYAT2,0) F2, ISNULL(S.SFIYAT3,0) F3, ISNULL(S.SFIYAT4,0) F4, ISNULL(S.SFIYAT5,0) F5,
                     ISNULL(S.SDOVIZ1,'') D1, ISNULL(S.SDOVIZ2,'') D2, ISNULL(S.SDOVIZ3,'') D3, ISNULL(S.SDOVIZ4,'') D4, ISNULL(S.SDOVIZ5,'') D5,
                     ISNULL(S.SFIYAT1KDV,1) KDVD, ISNULL(S.BIRIM,'Adet') BIRIM, ISNULL(S.MALIYET,0) MALIYET,
                     ISNULL(S.SKOMORAN,0) SKOMORAN, ISNULL(S.BKOMORAN,0) BKOMORAN, ISNULL(S.SDOVIZ,'') SDOVIZ,
                     ISNULL(S.SATISIND,100) SATISIND, ISNULL(S.INDVERILIR,1) INDVERILIR, ISNULL(S.DSATIS,1) DSATIS,
                     ISNULL(S.KKALDIR,0) KKALDIR, ISNULL(S.PSTOK,0) PSTOK, ISNULL(S.SURE,0) SURE
              FROM STOK S WITH (NOLOCK) WHERE S.STOKID=@ID AND S.FIRMAID=@F", ("@ID", id), ("@F", FirmaId));
        // Unknown id returns null; otherwise the package content is loaded by a second query on
        // every call.
        if (dt.Rows.Count == 0) return null;
        var r = dt.Rows[0];
        return new Hizmet {
            Id = id, Kodu = r.Str("KODU"), Adi = r.Str("ADI"), GrupId = r.Tam("GRUPID"), Barkod = r.Str("BARKOD"),
            Fiyat1 = r.Ondalik("F1"), Fiyat2 = r.Ondalik("F2"), Fiyat3 = r.Ondalik("F3"), Fiyat4 = r.Ondalik("F4"), Fiyat5 = r.Ondalik("F5"),
            Doviz1 = r.Str("D1"), Doviz2 = r.Str("D2"), Doviz3 = r.Str("D3"), Doviz4 = r.Str("D4"), Doviz5 = r.Str("D5"),
            KdvDahil = r.Bool("KDVD"), Birim = r.Str("BIRIM"), Maliyet = r.Ondalik("MALIYET"),
            KomOran = r.Ondalik("SKOMORAN"), KomTutar = r.Ondalik("BKOMORAN"), KomDoviz = r.Str("SDOVIZ"),
            MaxInd = r.Ondalik("SATISIND"), IndVerilir = r.Bool("INDVERILIR"), SatisAktif = r.Bool("DSATIS"),
            KullanimdanKaldir = r.Tam("KKALDIR") != 0, Paket = r.Bool("PSTOK"), Sure = r.Tam("SURE"),
            PaketIcerik = PaketIcerigi(id)
        };
    }

    public static List<HizmetPaketSatir> PaketIcerigi(int stokId)
    {
        // Returns component rows in STOKPAKETID order, which is the order HizmetKaydet inserted
        // them. A missing component card still yields a row, with empty code and name, and a NULL
        // quantity reads as 1.
        var dt = SpHelper.SorguTablo(
            @"SELECT P.STOKPAKETID, ISNULL(P.SECSTOKID,0) SECSTOKID, ISNULL(S.KODU,'') KODU, ISNULL(S.ADI,'') ADI,
                     ISNULL(P.MIKTAR,1) MIKTAR, ISNULL(P.BIRIM,'') BIRIM, ISNULL(P.SURE,0) SURE,
                     ISNULL(P.FIYAT,0) F1, ISNULL(P.FIYAT2,0) F2, ISNULL(P.FIYAT3,0) F3, ISNULL(P.FIYAT4,0) F4,
                     ISNULL(P.DOVIZ,'') D1, ISNULL(P.DOVIZ2,'') D2, ISNULL(P.DOVIZ3,'') D3, ISNULL(P.DOVIZ4,'') D4
              FROM STOKPAKET P WITH (NOLOCK)
              LEFT JOIN STOK S WITH (NOLOCK) ON S.STOKID=P.SECSTOKID
              WHERE P.STOKID=@ID ORDER BY P.STOKPAKETID", ("@ID", stokId));
        return dt.Rows.Cast<DataRow>().Select(r => new HizmetPaketSatir {
            Id = r.Tam("STOKPAKETID"), SecStokId = r.Tam("SECSTOKID"), Kodu = r.Str("KODU"), Adi = r.Str("ADI"),
            Miktar = r.Ondalik("MIKTAR"), Birim = r.Str("BIRIM"), Sure = r.Tam("SURE"),
            Fiyat = r.Ondalik("F1"), Fiyat2 = r.Ondalik("F2"), Fiyat3 = r.Ondalik("F3"), Fiyat4 = r.Ondalik("F4"),
            Doviz = r.Str("D1"), Doviz2 = r.Str("D2"), Doviz3 = r.Str("D3"), Doviz4 = r.Str("D4")
        }).ToList();
    }

    /// <summary>
    /// Mutates the object passed in: it trims fields, fills defaults and sets Id after an insert.
    /// The steps are validate, default, check for a duplicate code, save the card, refresh the main
    /// barcode, then rewrite the package rows.
    /// </summary>
    public static int HizmetKaydet(Hizmet h)
    {
        h.Kodu = Kirp(h.Kodu, 30); h.Adi = Kirp(h.Adi, 100); h.Birim = Kirp(h.Birim, 15); h.Barkod = Kirp(h.Barkod, 30);
        if (h.GrupId <= 0) throw new Exception("Hizmet grubu seçmek zorunlu.");
        if (h.Adi.Length == 0) throw new Exception("Hizmet adı boş olamaz.");
        // The code default runs before the barcode default, so an empty barcode copies the
        // generated code.
        if (h.Kodu.Length == 0) h.Kodu = StokKartServis.YeniBarkod();
        if (h.Birim.Length == 0) h.Birim = "Adet";
        if (h.Barkod.Length == 0) h.Barkod = h.Kodu;
        // The code must be unique across all live STOK rows of the firm, not only service cards,
        // compared case-insensitively and excluding this card.
        int mukerrer = Convert.ToInt32(SpHelper.Skaler(
            @"SELECT COUNT(*) FROM STOK WITH (NOLOCK) WHERE FIRMAID=@F AND STOKID<>@ID AND ISNULL(SIL,0)=0 AND UPPER(KODU)=UPPER(@KODU)",
            ("@F", FirmaId), ("@ID", h.Id), ("@KODU", h.Kodu)));
        if (mukerrer > 0) throw new Exception("“" + h.Kodu + "” kodu daha önce kullanılmış.");

        var p = new[] {
            ("@KODU", (object)h.Kodu), ("@ADI", (object)h.Adi), ("@GRUP", (object)h.GrupId), ("@BARKOD", (object)h.Barkod),
            ("@BIRIM", (object)h.Birim), ("@F1", (object)h.Fiyat1), ("@F2", (object)h.Fiyat2), ("@F3", (object)h.Fiyat3),
            ("@F4", (object)h.Fiyat4), ("@F5", (object)h.Fiyat5), ("@D1", (object)Kirp(h.Doviz1, 10)), ("@D2", (object)Kirp(h.Doviz2, 10)),
            ("@D3", (object)Kirp(h.Doviz3, 10)), ("@D4", (object)Kirp(h.Doviz4, 10)), ("@D5", (object)Kirp(h.Doviz5, 10)),
            ("@KDVD", (object)h.KdvDahil), ("@MALIYET", (object)h.Maliyet), ("@KOMORAN", (object)h.KomOran),
            ("@KOMTUTAR", (object)h.KomTutar), ("@KOMDVZ", (object)Kirp(h.KomDoviz, 10)), ("@MAXIND", (object)h.MaxInd),
            ("@INDV", (object)h.IndVerilir), ("@DSATIS", (object)h.SatisAktif), ("@KKALDIR", (object)(h.KullanimdanKaldir ? 1 : 0)),
            ("@PSTOK", (object)h.Paket), ("@SURE", (object)h.Sure), ("@F", (object)FirmaId), ("@S", (object)SubeId), ("@U", (object)UserId), ("@ID", (object)h.Id)
        };
        if (h.Id <= 0) {
            // Assigning Id here lets the barcode and package steps below use the new card's id.
            h.Id = Convert.ToInt32(SpHelper.Skaler(
                @"INSERT INTO STOK (FIRMAID, SUBEID, KODU, ADI, GRUPID, BARKOD, BIRIM, FATURABIRIMI, SFIYAT1, SFIYAT2, SFIYAT3, SFIYAT4, SFIYAT5,
                                    SDOVIZ1, SDOVIZ2, SDOVIZ3, SDOVIZ4, SDOVIZ5, SFIYAT1KDV, SFIYAT2KDV, SFIYAT3KDV, SFIYAT4KDV,
                                    MALIYET, SKOMORAN, BKOMORAN, SDOVIZ, SATISIND, INDVERILIR, DSATIS, KKALDIR, PSTOK, SURE,
                                    OTV, OIV, TURU, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @S, @KODU, @ADI, @GRUP, @BARKOD, @BIRIM, @BIRIM, @F1, @F2, @F3, @F4, @F5,
                          @D1, @D2, @D3, @D4, @D5, @KDVD, 1, 1, 1,
                          @MALIYET, @KOMORAN, @KOMTUTAR, @KOMDVZ, @MAXIND, @INDV, @DSATIS, @KKALDIR, @PSTOK, @SURE,
                          0, 0, 'HIZMET', 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)", p));
            LogServis.Ekle("STOK", h.Id, "Hizmet Eklendi \\ " + h.Kodu + " " + h.Adi);
        } else {
            var log = LogServis.Izle("STOK", "STOKID", h.Id);
            // Only service cards are updated. Columns set only on insert, such as FATURABIRIMI,
            // the extra VAT flags, OTV, OIV and TURU, keep their stored values.
            SpHelper.SorguCalistir(
                @"UPDATE STOK SET KODU=@KODU, ADI=@ADI, GRUPID=@GRUP, BARKOD=@BARKOD, BIRIM=@BIRIM,
                         SFIYAT1=@F1, SFIYAT2=@F2, SFIYAT3=@F3, SFIYAT4=@F4, SFIYAT5=@F5,
                         SDOVIZ1=@D1, SDOVIZ2=@D2, SDOVIZ3=@D3, SDOVIZ4=@D4, SDOVIZ5=@D5, SFIYAT1KDV=@KDVD,
                         MALIYET=@MALIYET, SKOMORAN=@KOMORAN, BKOMORAN=@KOMTUTAR, SDOVIZ=@KOMDVZ, SATISIND=@MAXIND,
                         INDVERILIR=@INDV, DSATIS=@DSATIS, KKALDIR=@KKALDIR, PSTOK=@PSTOK, SURE=@SURE,
                         EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE STOKID=@ID AND FIRMAID=@F AND ISNULL(TURU,'')='HIZMET'", p);
            log.DuzeltLogla();
        }
        // Ana barkodu (STOKBARKOD) güncel tut; hata kaydı engellemez
        try { BarkodServis.AnaBarkodGaranti(h.Id, h.Barkod, h.Birim); } catch { }

        // Package rows are replaced wholesale: all are deleted first, so clearing Paket leaves the
        // card with no components.
        SpHelper.SorguCalistir("DELETE FROM STOKPAKET WHERE STOKID=@ID", ("@ID", h.Id));
        if (h.Paket) {
            // Component rows without a selected stock (SecStokId of zero or below) are skipped
            // rather than rejected.
            foreach (var s in h.PaketIcerik.Where(s => s.SecStokId > 0))
                SpHelper.SorguCalistir(
                    @"INSERT INTO STOKPAKET (STOKID, SECSTOKID, MIKTAR, BIRIM, FIYAT, DOVIZ, SURE, FIYAT2, DOVIZ2, FIYAT3, DOVIZ3, FIYAT4, DOVIZ4)
                      VALUES (@ID, @SEC, @MIK, @BIRIM, @F1, @D1, @SURE, @F2, @D2, @F3, @D3, @F4, @D4)",
                    ("@ID", h.Id), ("@SEC", s.SecStokId), ("@MIK", s.Miktar), ("@BIRIM", Kirp(s.Birim, 10)), ("@SURE", s.Sure),
                    ("@F1", s.Fiyat), ("@D1", Kirp(s.Doviz, 5)), ("@F2", s.Fiyat2), ("@D2", Kirp(s.Doviz2, 5)),
                    ("@F3", s.Fiyat3), ("@D3", Kirp(s.Doviz3, 5)), ("@F4", s.Fiyat4), ("@D4", Kirp(s.Doviz4, 5)));
        }
        return h.Id;
    }

    /// <summary>
    /// Soft delete limited to service cards of the firm.
    /// </summary>
    public static void HizmetSil(int id, string ad)
    {
        SpHelper.SorguCalistir("UPDATE STOK SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE STOKID=@ID AND FIRMAID=@F AND ISNULL(TURU,'')='HIZMET'",
            ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        LogServis.Sil("STOK", id, "Hizmet Silindi \\ " + ad);
    }

    // ── Hizmet seçim listesi (AJANDA'ya yazılacak stoklar) ────────
    public static List<SpaStok> SatisStoklari(string turu = "HIZMET", int grupId = 0, string arama = "")
    {
        // An empty turu drops the type filter. The search matches a substring of name or code, and
        // @T, @G and @Q are always sent even when unused. Deleted and retired cards are always
        // excluded, and at most 1000 rows come back.
        var kosul = (turu.Length > 0 ? " AND ISNULL(TURU,'')=@T" : "")
                  + (grupId > 0 ? " AND GRUPID=@G" : "")
                  + (arama.Trim().Length > 0 ? " AND (ADI LIKE @Q OR KODU LIKE @Q)" : "");
        var dt = SpHelper.SorguTablo(
            @"SELECT TOP 1000 STOKID, ISNULL(KODU,'') KODU, ISNULL(ADI,'') ADI, ISNULL(BIRIM,'') BIRIM, ISNULL(GRUPID,0) GRUPID,
                      ISNULL(SFIYAT1,0) F1, ISNULL(SFIYAT2,0) F2, ISNULL(SFIYAT3,0) F3, ISNULL(SFIYAT4,0) F4,
                      ISNULL(SDOVIZ1,'') D1, ISNULL(SDOVIZ2,'') D2, ISNULL(SDOVIZ3,'') D3, ISNULL(SDOVIZ4,'') D4,
                      ISNULL(SURE,0) SURE, ISNULL(PSTOK,0) PSTOK, ISNULL(SKOMORAN,0) SKOMORAN, ISNULL(BKOMORAN,0) BKOMORAN,
                      ISNULL(SDOVIZ,'') SDOVIZ
               FROM STOK WITH (NOLOCK)
               WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 AND ISNULL(KKALDIR,0)=0" + kosul + @"
               ORDER BY ADI",
            ("@F", FirmaId), ("@T", turu), ("@G", grupId), ("@Q", "%" + arama.Trim() + "%"));
        // The price and currency arrays hold price types 1–4 at indexes 0–3, which is how
        // HizmetEkle picks by fiyatTuru.
        return dt.Rows.Cast<DataRow>().Select(r => new SpaStok {
            StokId = r.Tam("STOKID"), Kodu = r.Str("KODU"), Adi = r.Str("ADI"), Birim = r.Str("BIRIM"), GrupId = r.Tam("GRUPID"),
            Fiyat = [r.Ondalik("F1"), r.Ondalik("F2"), r.Ondalik("F3"), r.Ondalik("F4")],
            Doviz = [r.Str("D1"), r.Str("D2"), r.Str("D3"), r.Str("D4")],
            Sure = r.Tam("SURE"), Paket = r.Bool("PSTOK"),
            KomOran = r.Ondalik("SKOMORAN"), KomTutar = r.Ondalik("BKOMORAN"), KomDoviz = r.Str("SDOVIZ")
        }).ToList();
    }

    /// <summary>
    /// These strings match the values StokGruplari maps to group types.
    /// </summary>
    public static readonly string[] HizmetTurleri = { "HIZMET", "Hammadde", "Mamul" };

    /// <summary>Hizmet grubu seçimi: TURU'ya göre GRUPTURU — Hammadde=STOK, Mamul=URUN, Hizmet=HIZMET.</summary>
    public static List<(int Id, string Adi)> StokGruplari(string turu) {
        // Example: "Mamul" maps to URUN and "Hammadde" to STOK, while "HIZMET" or any other string
        // maps to HIZMET.
        string gt = turu == "Hammadde" ? "STOK" : turu == "Mamul" ? "URUN" : "HIZMET";
        var dt = SpHelper.SorguTablo("SELECT SGRUPID, ISNULL(GRUPADI,'') GRUPADI FROM SGRUP WITH (NOLOCK)\n" +
            "              WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 AND ISNULL(GRUPTURU,'STOK')=@GT ORDER BY GRUPADI",
            ("@F", FirmaId), ("@GT", gt));
        return dt.Rows.Cast<DataRow>().Select(r => (r.Tam("SGRUPID"), r.Str("GRUPADI"))).ToList();
    }

    // ── Oteller (T_OTELLER) ───────
    public static List<(int Id, string Adi)> Oteller() {
        // Any query failure is swallowed and returns an empty list, so to the caller it looks like
        // no hotels exist.
        try {
            var dt = SpHelper.SorguTablo("SELECT OTELLERID, ISNULL(OTELADI, ISNULL(KODU,'')) OTELADI FROM T_OTELLER WITH (NOLOCK) WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 ORDER BY OTELADI",
                ("@F", FirmaId));
            return dt.Rows.Cast<DataRow>().Select(r => (r.Tam("OTELLERID"), r.Str("OTELADI"))).ToList();
        } catch { return []; }
    }

    /// <summary>Otel adı girilerek yeni otel kaydı ekler.</summary>
    public static int OtelEkle(string ad) {
        // The name, cut to 20 characters, is written to both KODU and OTELADI.
        ad = Kirp(ad, 20);
        if (ad.Length == 0) throw new Exception("Otel adı boş olamaz.");
        int id = Convert.ToInt32(SpHelper.Skaler(
            @"INSERT INTO T_OTELLER (FIRMAID, SUBEID, KODU, OTELADI, SIL, ADD_DATE, ADD_USERID)
              VALUES (@F, @S, @AD, @AD, 0, GETDATE(), @U); SELECT CAST(SCOPE_IDENTITY() AS INT)",
            ("@F", FirmaId), ("@S", SubeId), ("@AD", ad), ("@U", UserId)));
        LogServis.Ekle("T_OTELLER", id, "Otel Eklendi (Spa) \\ " + ad);
        return id;
    }

    // ── Fiş başlıkları (SPAFIS) ───────────────────────────────────
    private static SpaFis FisOku(DataRow r) => new() {
        Id = r.Tam("SPAFISID"), Tarih = TarihOku(r, "TARIH") ?? DateTime.Today, Saat = TarihOku(r, "SAAT") ?? DateTime.Now,
        MekanId = r.Tam("SPAMEKANID"), SatisciId = r.Tam("SPAGOREVLIID"), OdaNo = r.Str("ODANO"), Misafir = r.Str("MISAFIRADI"),
        Aciklama = r.Str("ACIKLAMA"), Tel = r.Str("TEL"), Kisi = r.Tam("KISI"), OtelId = r.Tam("OTELID"),
        ServisVar = r.Bool("SERVISVAR"), CariId = r.Tam("CARIID"), Tutar = r.Ondalik("TUTAR"), IndOran = r.Ondalik("INDORAN"),
        IndTutar = r.Ondalik("INDTUTAR"), NetTutar = r.Ondalik("NETTUTAR"), Kur = r.Ondalik("KUR"), Doviz = r.Str("DOVIZ"),
        Nakit = r.Ondalik("NAKIT"), KKarti = r.Ondalik("KKARTI"), Ticket = r.Ondalik("TICKET"), Acik = r.Ondalik("ACIK"),
        Kapandi = r.Bool("KAPANDI"), Sil = r.Tam("SIL"),
        MekanAdi = r.Str("MEKANADI"), SatisciAdi = r.Str("SATISCI"), OtelAdi = r.Str("OTELADI"), CariAdi = r.Str("CARIADI"), NetTl = r.Ondalik("NETTL")
    };

    /// <summary>
    /// Shared header query; callers append their own WHERE. NETTL sums each live line's price ×
    /// (100 − discount)/100 × rate. For example, a line of 100 at 10% and rate 35 adds 3150.
    /// </summary>
    private const string FisSelect =
        @"SELECT F.SPAFISID, F.TARIH, F.SAAT, ISNULL(F.SPAMEKANID,0) SPAMEKANID, ISNULL(F.SPAGOREVLIID,0) SPAGOREVLIID,
                 ISNULL(F.ODANO,'') ODANO, ISNULL(F.MISAFIRADI,'') MISAFIRADI, ISNULL(F.ACIKLAMA,'') ACIKLAMA, ISNULL(F.TEL,'') TEL,
                 ISNULL(F.KISI,0) KISI, ISNULL(F.OTELID,0) OTELID, ISNULL(F.SERVISVAR,0) SERVISVAR, ISNULL(F.CARIID,0) CARIID,
                 ISNULL(F.TUTAR,0) TUTAR, ISNULL(F.INDORAN,0) INDORAN, ISNULL(F.INDTUTAR,0) INDTUTAR, ISNULL(F.NETTUTAR,0) NETTUTAR,
                 ISNULL(F.KUR,1) KUR, ISNULL(F.DOVIZ,'') DOVIZ, ISNULL(F.NAKIT,0) NAKIT, ISNULL(F.KKARTI,0) KKARTI,
                 ISNULL(F.TICKET,0) TICKET, ISNULL(F.ACIK,0) ACIK, ISNULL(F.KAPANDI,0) KAPANDI, ISNULL(F.SIL,0) SIL,
                 ISNULL(M.MEKANADI,'') MEKANADI, ISNULL(G.GOREVLIADI,'') SATISCI, ISNULL(O.OTELADI,'') OTELADI,
                 ISNULL(H.ACIKLAMA, ISNULL(H.UNVANI,'')) CARIADI,
                 ISNULL((SELECT SUM(ISNULL(A.BIRIMFIYAT,0)*(100-ISNULL(A.INDORAN,0))/100*ISNULL(A.KUR,1))
                         FROM AJANDA A WITH (NOLOCK) WHERE A.SPAFISID=F.SPAFISID AND ISNULL(A.SIL,0)=0),0) NETTL
          FROM SPAFIS F WITH (NOLOCK)
          LEFT JOIN SPAMEKAN M WITH (NOLOCK) ON M.SPAMEKANID=F.SPAMEKANID
          LEFT JOIN SPAGOREVLI G WITH (NOLOCK) ON G.SPAGOREVLIID=F.SPAGOREVLIID
          LEFT JOIN T_OTELLER O WITH (NOLOCK) ON O.OTELLERID=F.OTELID
          LEFT JOIN MUH_HESAP H WITH (NOLOCK) ON H.HESAPID=F.CARIID";

    /// <summary>
    /// No SIL or KAPANDI filter applies, so deleted, cancelled and closed headers are all returned.
    /// </summary>
    public static SpaFis? FisGetir(int id)
    {
        var dt = SpHelper.SorguTablo(FisSelect + " WHERE F.SPAFISID=@ID AND F.FIRMAID=@F", ("@ID", id), ("@F", FirmaId));
        return dt.Rows.Count == 0 ? null : FisOku(dt.Rows[0]);
    }

    /// <param name="durum">0=açık; 1=kapanmış; 3=silinmiş; diğer=silinmemiş tümü</param>
    public static List<SpaFisOzet> Fisler(DateTime t1, DateTime t2, int durum)
    {
        // Value 3 selects SIL=-2, which both FisVazgec and FisIptalDegistir write. Any value other
        // than 0, 1 or 3 lists every non-deleted header.
        var kosul = durum switch {
            0 => " AND ISNULL(F.SIL,0)=0 AND ISNULL(F.KAPANDI,0)=0",
            1 => " AND ISNULL(F.SIL,0)=0 AND ISNULL(F.KAPANDI,0)=1",
            3 => " AND ISNULL(F.SIL,0)=-2",
            _ => " AND ISNULL(F.SIL,0)=0"
        };
        // FisKaydet stores TARIH as a bare date, so BETWEEN on the two dates includes both end
        // days. Headers without a branch are shown in every branch.
        var dt = SpHelper.SorguTablo(FisSelect + @" WHERE F.FIRMAID=@F AND (F.SUBEID=@S OR F.SUBEID IS NULL) AND F.TARIH BETWEEN @T1 AND @T2" + kosul + @"
                           ORDER BY F.TARIH DESC, F.SPAFISID DESC",
            ("@F", FirmaId), ("@S", SubeId), ("@T1", t1.Date), ("@T2", t2.Date));
        // Each row goes through FisOku and is then copied into the lighter summary shape.
        return dt.Rows.Cast<DataRow>().Select(r => {
            var f = FisOku(r);
            return new SpaFisOzet {
                Id = f.Id, Tarih = f.Tarih, Saat = f.Saat, Mekan = f.MekanAdi, Satisci = f.SatisciAdi, OdaNo = f.OdaNo,
                Misafir = f.Misafir, Aciklama = f.Aciklama, Kisi = f.Kisi, Tutar = f.Tutar, IndOran = f.IndOran, Net = f.NetTutar,
                Doviz = f.Doviz, Kur = f.Kur, NetTl = f.NetTl, Kapandi = f.Kapandi, Nakit = f.Nakit, KKarti = f.KKarti,
                Ticket = f.Ticket, Acik = f.Acik, Cari = f.CariAdi, Otel = f.OtelAdi, Sil = f.Sil
            };
        }).ToList();
    }

    /// <summary>
    /// A customer name and a salesperson are required. A new header starts with all totals at zero,
    /// rate 1 and open; its amounts are filled later by FisToplamGuncelle and OdemeToplamYaz.
    /// </summary>
    public static int FisKaydet(SpaFis f)
    {
        if (f.Misafir.Trim().Length == 0) throw new Exception("Müşteri adı boş geçilemez.");
        if (f.SatisciId <= 0) throw new Exception("Satış personeli boş geçilemez.");
        // SAAT joins the date of Tarih with the time of Saat. For example, Saat at 14:30 gives
        // Tarih's day at 14:30.
        var p = new[] { ("@TARIH", (object)f.Tarih.Date), ("@SAAT", (object)(f.Tarih.Date + f.Saat.TimeOfDay)),
            ("@M", Nul(f.MekanId)), ("@G", Nul(f.SatisciId)), ("@ODA", (object)Kirp(f.OdaNo, 20)), ("@MIS", (object)Kirp(f.Misafir, 50)),
            ("@ACK", (object)Kirp(f.Aciklama, 150)), ("@TEL", (object)Kirp(f.Tel, 20)), ("@KISI", (object)f.Kisi),
            ("@OTEL", Nul(f.OtelId)), ("@SRV", (object)f.ServisVar), ("@CARI", Nul(f.CariId)),
            ("@DEPO", (object)(ElmeMex.Masaustu.Auth.Oturum.Kullanici?.DepoId is { } dp && dp > 0 ? dp : -1)),
            ("@F", (object)FirmaId), ("@S", (object)SubeId), ("@U", (object)UserId), ("@ID", (object)f.Id) };
        if (f.Id <= 0) {
            f.Id = Convert.ToInt32(SpHelper.Skaler(
                @"INSERT INTO SPAFIS (FIRMAID, SUBEID, DEPOID, TARIH, SAAT, SPAMEKANID, SPAGOREVLIID, ODANO, MISAFIRADI, ACIKLAMA, TEL,
                                      KISI, OTELID, SERVISVAR, CARIID, TUTAR, INDORAN, INDTUTAR, NETTUTAR, KUR, NAKIT, KKARTI, TICKET, ACIK,
                                      KAPANDI, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @S, @DEPO, @TARIH, @SAAT, @M, @G, @ODA, @MIS, @ACK, @TEL, @KISI, @OTEL, @SRV, @CARI,
                          0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)", p));
            LogServis.Ekle("SPAFIS", f.Id, "Spa Satışı Eklendi \\ " + f.OdaNo + " " + f.Misafir);
            return f.Id;
        }
        var log = LogServis.Izle("SPAFIS", "SPAFISID", f.Id);
        // Only descriptive fields are updated. Totals, currency, payments and the closed flag are
        // left to their own methods.
        SpHelper.SorguCalistir(
            @"UPDATE SPAFIS SET TARIH=@TARIH, SAAT=@SAAT, SPAMEKANID=@M, SPAGOREVLIID=@G, ODANO=@ODA, MISAFIRADI=@MIS, ACIKLAMA=@ACK,
                     TEL=@TEL, KISI=@KISI, OTELID=@OTEL, SERVISVAR=@SRV, CARIID=@CARI, EDIT_DATE=GETDATE(), EDIT_USERID=@U
              WHERE SPAFISID=@ID AND FIRMAID=@F", p);
        log.DuzeltLogla();
        // Ajandadaki rezervasyon başlıkları (CAPTION) güncellenir
        SpHelper.SorguCalistir("UPDATE AJANDA SET CAPTION=@CAP WHERE SPAFISID=@ID AND FIRMAID=@F AND ISNULL(SIL,0)=0 AND RESOURCEID IS NOT NULL",
            ("@CAP", (object)Kirp(f.OdaNo + " / " + f.Misafir, 255)), ("@ID", f.Id), ("@F", FirmaId));
        return f.Id;
    }

    /// <summary>Satırlar değiştiğinde fiş toplamları yeniden hesaplanır.</summary>
    public static void FisToplamGuncelle(int fisId)
    {
        // Rebuilds header amounts from live lines. T is the gross sum and N the sum after each
        // line's discount. Example: lines of 100 at 10% and 50 at 0% give T=150, N=140,
        // INDTUTAR=10 and INDORAN≈6.67. With no lines, T=0 and INDORAN=0. KUR and DOVIZ come from
        // the newest live line (highest ID). When there are none, the OUTER APPLY yields NULLs and
        // the header keeps its own.
        SpHelper.SorguCalistir(
            @"UPDATE F SET TUTAR=X.T, NETTUTAR=X.N, INDTUTAR=X.T-X.N,
                     INDORAN=CASE WHEN X.T<>0 THEN 100-X.N/X.T*100 ELSE 0 END,
                     KUR=ISNULL(L.KUR, F.KUR), DOVIZ=ISNULL(L.DOVIZ, F.DOVIZ)
              FROM SPAFIS F
              CROSS APPLY (SELECT ISNULL(SUM(ISNULL(BIRIMFIYAT,0)),0) T,
                                  ISNULL(SUM(ISNULL(BIRIMFIYAT,0)*(100-ISNULL(INDORAN,0))/100),0) N
                           FROM AJANDA WITH (NOLOCK) WHERE SPAFISID=F.SPAFISID AND ISNULL(SIL,0)=0) X
              OUTER APPLY (SELECT TOP 1 KUR, DOVIZ FROM AJANDA WITH (NOLOCK)
                           WHERE SPAFISID=F.SPAFISID AND ISNULL(SIL,0)=0 ORDER BY ID DESC) L
              WHERE F.SPAFISID=@ID AND F.FIRMAID=@F", ("@ID", fisId), ("@F", FirmaId));
    }

    /// <summary>Fiş kapalıysa verilen mesajla hata verir.</summary>
    private static void KapaliKontrol(int fisId, string mesaj) {
        // `is true` matches only a boxed bool true. A header that does not exist returns no value,
        // so nothing is thrown.
        if (SpHelper.Skaler("SELECT ISNULL(KAPANDI,0) FROM SPAFIS WITH (NOLOCK) WHERE SPAFISID=@ID AND FIRMAID=@F",
                ("@ID", fisId), ("@F", FirmaId)) is true)
            throw new Exception(mesaj);
    }

    /// <summary>Tahsilatı olmayan satıştan vazgeçer: fiş ve satırları silinir; tahsilat varsa İptal kullanılır.</summary>
    public static void FisVazgec(int fisId) {
        // The closed check comes first, then the payment check; only a sale with neither is
        // soft-deleted together with its lines.
        KapaliKontrol(fisId, "Kapalı satıştan vazgeçilemez.");
        if (Convert.ToInt32(SpHelper.Skaler("SELECT COUNT(*) FROM SPAODEME WITH (NOLOCK) WHERE SPAFISID=@ID", ("@ID", fisId))) > 0)
            throw new Exception("Bu satışta tahsilat var — vazgeçilemez (Satış İptal kullanın).");
        // The lines get SIL=-2 here, not -3, so FisIptalDegistir's undo, which restores only -3
        // lines, does not bring them back.
        SpHelper.SorguCalistir(
            @"UPDATE AJANDA SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE SPAFISID=@ID AND FIRMAID=@F;
              UPDATE SPAFIS SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE SPAFISID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", fisId), ("@F", FirmaId));
        LogServis.Sil("SPAFIS", fisId, "Spa Satışından Vazgeçildi");
    }

    /// <summary>Fişi iptal eder (fiş SIL=-2, satırlar SIL=-3) ya da iptali geri alır (SIL=0).</summary>
    public static void FisIptalDegistir(int fisId, bool iptalEt)
    {
        // When cancelling, only the lines that are live get -3; lines deleted earlier keep -2.
        // Undo therefore restores exactly the lines the cancel removed, and returns the header to
        // SIL=0.
        if (iptalEt) {
            SpHelper.SorguCalistir(
                @"UPDATE SPAFIS SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE SPAFISID=@ID AND FIRMAID=@F;
                  UPDATE AJANDA SET SIL=-3 WHERE SPAFISID=@ID AND FIRMAID=@F AND ISNULL(SIL,0)=0",
                ("@U", UserId), ("@ID", fisId), ("@F", FirmaId));
        } else {
            SpHelper.SorguCalistir(
                @"UPDATE SPAFIS SET SIL=0, EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE SPAFISID=@ID AND FIRMAID=@F;
                  UPDATE AJANDA SET SIL=0 WHERE SPAFISID=@ID AND FIRMAID=@F AND SIL=-3",
                ("@U", UserId), ("@ID", fisId), ("@F", FirmaId));
        }
        if (iptalEt) LogServis.Sil("SPAFIS", fisId, "Spa Satışı İptal Edildi");
        else LogServis.Yaz("SPAFIS", "DUZELT", $"Spa Satışı İptali Geri Alındı \\ {fisId}");
    }

    /// <summary>Kapanmış satışı düzeltme için yeniden açar; rezervasyon rengi beklemeye döner.</summary>
    public static void FisAc(int fisId)
    {
        // Every AJANDA row of the header gets the waiting colour, whatever its previous colour or
        // SIL value, so lines coloured closed become editable again.
        SpHelper.SorguCalistir(
            @"UPDATE SPAFIS SET KAPANDI=0, EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE SPAFISID=@ID AND FIRMAID=@F;
              UPDATE AJANDA SET LABELCOLOR=@R WHERE SPAFISID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", fisId), ("@F", FirmaId), ("@R", RenkBekliyor));
        LogServis.Yaz("SPAFIS", "DUZELT", $"Kapalı Spa Satışı Düzeltme İçin Açıldı \\ {fisId}");
    }

    // ══════════════════════════════════════════════════════════════
    // HİZMET SATIRLARI (AJANDA) — işlem + rezervasyon
    // ══════════════════════════════════════════════════════════════
    private static SpaIslem IslemOku(DataRow r) => new() {
        Id = r.Tam("ID"), SpaFisId = r.Tam("SPAFISID"), StokId = r.Tam("STOKID"), AnaStokId = r.Tam("ANASTOKID"),
        HizmetAdi = r.Str("HIZMETADI"), PaketAdi = r.Str("PAKETADI"), Aciklama = r.Str("MESAJ"), Caption = r.Str("CAPTION"),
        BirimFiyat = r.Ondalik("BIRIMFIYAT"), IndOran = r.Ondalik("INDORAN"), Kur = r.Ondalik("KUR"), Doviz = r.Str("DOVIZ"),
        Sure = r.Tam("SURE"), GorevliId = r.Tam("RESOURCEID"), GorevliAdi = r.Str("GOREVLIADI"), MekanId = r.Tam("SPAMEKANID"),
        Baslangic = TarihOku(r, "START"), Bitis = TarihOku(r, "FINISH"), SatisTarihi = TarihOku(r, "SATISTARIHI"),
        LabelColor = r.Tam("LABELCOLOR"), State = r.Tam("DURUM"),
        OdaNo = r.Str("ODANO"), Misafir = r.Str("MISAFIRADI"), FisKapandi = r.Bool("KAPANDI")
    };

    /// <summary>
    /// S is the line's own service and P the parent package card (ANASTOKID). Staff are joined
    /// through RESOURCEID. KAPANDI from the header lets line operations refuse closed sales without
    /// another query.
    /// </summary>
    private const string IslemSelect =
        @"SELECT A.ID, ISNULL(A.SPAFISID,0) SPAFISID, ISNULL(A.STOKID,0) STOKID, ISNULL(A.ANASTOKID,0) ANASTOKID,
                 ISNULL(S.ADI,'') HIZMETADI, ISNULL(P.ADI,'') PAKETADI, ISNULL(A.[MESSAGE],'') MESAJ, ISNULL(A.CAPTION,'') CAPTION,
                 ISNULL(A.BIRIMFIYAT,0) BIRIMFIYAT, ISNULL(A.INDORAN,0) INDORAN, ISNULL(A.KUR,1) KUR, ISNULL(A.DOVIZ,'') DOVIZ,
                 ISNULL(A.SURE,0) SURE, ISNULL(A.RESOURCEID,0) RESOURCEID, ISNULL(G.GOREVLIADI,'') GOREVLIADI,
                 ISNULL(A.SPAMEKANID,0) SPAMEKANID, A.[START], A.FINISH, A.SATISTARIHI, ISNULL(A.LABELCOLOR,0) LABELCOLOR,
                 ISNULL(A.[STATE],0) DURUM, ISNULL(F.ODANO,'') ODANO, ISNULL(F.MISAFIRADI,'') MISAFIRADI, ISNULL(F.KAPANDI,0) KAPANDI
          FROM AJANDA A WITH (NOLOCK)
          LEFT JOIN SPAFIS F WITH (NOLOCK) ON F.SPAFISID=A.SPAFISID
          LEFT JOIN STOK S WITH (NOLOCK) ON S.STOKID=A.STOKID
          LEFT JOIN STOK P WITH (NOLOCK) ON P.STOKID=A.ANASTOKID
          LEFT JOIN SPAGOREVLI G WITH (NOLOCK) ON G.SPAGOREVLIID=A.RESOURCEID";

    /// <summary>
    /// Live lines in ID order, which is insertion order; package components therefore stay
    /// together.
    /// </summary>
    public static List<SpaIslem> Islemler(int fisId)
        => SpHelper.SorguTablo(IslemSelect + " WHERE A.SPAFISID=@ID AND A.FIRMAID=@F AND ISNULL(A.SIL,0)=0 ORDER BY A.ID",
            ("@ID", fisId), ("@F", FirmaId)).Rows.Cast<DataRow>().Select(IslemOku).ToList();

    /// <summary>
    /// No SIL filter applies, so a deleted line is still returned.
    /// </summary>
    public static SpaIslem? IslemGetir(int id)
    {
        var dt = SpHelper.SorguTablo(IslemSelect + " WHERE A.ID=@ID AND A.FIRMAID=@F", ("@ID", id), ("@F", FirmaId));
        return dt.Rows.Count == 0 ? null : IslemOku(dt.Rows[0]);
    }

    /// <summary>Ajanda: gün penceresinde görevliye yerleşmiş hizmet satırları.</summary>
    public static List<SpaIslem> AjandaKayitlari(DateTime gun, int fisId = 0)
    {
        // Only lines that belong to a sale and have staff assigned appear. The day window is
        // half-open [midnight, next midnight), so a start at exactly the next midnight belongs to
        // the next day. @FIS is always sent and used only when fisId is positive.
        var dt = SpHelper.SorguTablo(IslemSelect + @" WHERE A.FIRMAID=@F AND (A.SUBEID=@S OR A.SUBEID IS NULL) AND ISNULL(A.SIL,0)=0
                              AND ISNULL(A.SPAFISID,0)>0 AND ISNULL(A.RESOURCEID,0)>0
                              AND A.[START]>=@G1 AND A.[START]<@G2" + (fisId > 0 ? " AND A.SPAFISID=@FIS" : "") + @"
                              ORDER BY A.[START]",
            ("@F", FirmaId), ("@S", SubeId), ("@G1", gun.Date), ("@G2", gun.Date.AddDays(1)), ("@FIS", fisId));
        return dt.Rows.Cast<DataRow>().Select(IslemOku).ToList();
    }

    /// <summary>Hizmeti sepete (fiş satırı) ekler — paketse içeriğindeki her hizmet ayrıca satır olur.
    /// fiyatTuru 1-4; elleFiyat>0 ise liste fiyatı yerine elle girilen.</summary>
    public static int HizmetEkle(int fisId, SpaStok s, int fiyatTuru, decimal elleFiyat,
        Dictionary<string, decimal> kurlar) {
        // The closed check comes first, then price selection, venue lookup and line insertion, and
        // finally the header totals are rebuilt. The return value is the number of rows inserted:
        // 1 for a single service, or the component count for a package.
        KapaliKontrol(fisId, "Kapalı satışa hizmet eklenemez.");
        // Out-of-range types are clamped; 0 uses price 1 and 7 uses price 4. ix is the array index
        // 0–3.
        int ix = Math.Clamp(fiyatTuru, 1, 4) - 1;
        // Currency falls back from the chosen price's currency to price 1's currency, and then to
        // "EURO".
        string doviz = s.Doviz[ix].Trim().Length > 0 ? s.Doviz[ix].Trim() :
                       s.Doviz[0].Trim().Length > 0 ? s.Doviz[0].Trim() : "EURO";
        decimal kur = Kur(kurlar, doviz);
        // The header's venue is copied onto every new line. A missing header yields 0, which Nul
        // stores as NULL.
        int mekanId = Convert.ToInt32(SpHelper.Skaler("SELECT ISNULL(SPAMEKANID,0) FROM SPAFIS WITH (NOLOCK) WHERE SPAFISID=@ID", ("@ID", fisId)) ?? 0);
        int adet = 0;
        // Every inserted row shares the currency, rate, venue and the selected card's commission
        // values, starts with no discount and today's sale date, and increments adet.
        void Satir(int stokId, int anaStokId, decimal fiyat, int sure, string mesaj) {
            SpHelper.SorguCalistir(
                @"INSERT INTO AJANDA (FIRMAID, SUBEID, SPAFISID, STOKID, ANASTOKID, [MESSAGE], BIRIMFIYAT, INDORAN, DOVIZ, KUR, SURE,
                                      KOMORAN, KOMTUTAR, KOMDOVIZ, SPAMEKANID, SATISTARIHI, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @S, @FIS, @STOK, @ANA, @MSG, @FIYAT, 0, @DVZ, @KUR, @SURE, @KOMO, @KOMT, @KOMD, @M,
                          CAST(GETDATE() AS DATE), 0, GETDATE(), @U)",
                ("@F", FirmaId), ("@S", SubeId), ("@FIS", fisId), ("@STOK", stokId), ("@ANA", Nul(anaStokId)),
                ("@MSG", Kirp(mesaj, 255)), ("@FIYAT", fiyat), ("@DVZ", Kirp(doviz, 5)), ("@KUR", kur), ("@SURE", sure),
                ("@KOMO", s.KomOran), ("@KOMT", s.KomTutar), ("@KOMD", Kirp(s.KomDoviz, 5)),
                ("@M", Nul(mekanId)), ("@U", UserId));
            adet++;
        }
        if (s.Paket) {
            // Each component becomes its own line, with ANASTOKID pointing to the package card. An
            // empty package is rejected before anything is written.
            var iceriik = PaketIcerigi(s.StokId);
            if (iceriik.Count == 0) throw new Exception("Paket içeriği yok — Hizmet kartında paket içeriğini tanımlayın.");
            decimal elleToplam = elleFiyat > 0 ? elleFiyat : s.Fiyat[ix];
            decimal listeToplam = iceriik.Sum(x => x.Fiyat);
            // The package price is spread as one discount percentage over the components, measured
            // against the sum of their first prices. Example: components at 60 and 40 with a
            // package price of 80 give pkOran=20 and lines of 48 and 32. A package price above the
            // sum gives a negative percentage, which marks the lines up, and a zero sum leaves
            // prices unchanged.
            decimal pkOran = listeToplam != 0 ? 100 - elleToplam / listeToplam * 100 : 0;
            foreach (var x in iceriik) {
                decimal f = ix == 1 ? x.Fiyat2 : ix == 2 ? x.Fiyat3 : ix == 3 ? x.Fiyat4 : x.Fiyat;
                if (elleFiyat > 0) f = x.Fiyat;   // elle fiyatta oran 1. fiyat toplamından hesaplandığı için bileşenin 1. fiyatı esas alınır
                // Each component price is rounded to 4 decimals, so the line total can differ from
                // the package price by rounding.
                Satir(x.SecStokId, s.StokId, Math.Round(f * (100 - pkOran) / 100, 4), x.Sure, x.Adi);
            }
        } else {
            // A single service takes the manual price when positive, otherwise the listed price
            // for the chosen type, and uses the card's own duration.
            decimal f = elleFiyat > 0 ? elleFiyat : s.Fiyat[ix];
            Satir(s.StokId, 0, f, s.Sure, s.Adi);
        }
        FisToplamGuncelle(fisId);
        LogServis.Yaz("SPAFIS", "DUZELT", $"Spa Satışına Hizmet Eklendi \\ {fisId} \\ {s.Adi}");
        return adet;
    }

    /// <summary>Hizmet satırını kaydeder; görevli ve başlangıç varsa ajandada rezervasyon olarak işaretler
    /// (STATE=2, renk yoksa bekliyor rengi).</summary>
    public static void IslemKaydet(SpaIslem x)
    {
        // The closed check uses the header id carried on the object. An end time before the start
        // is rejected; missing times are allowed.
        KapaliKontrol(x.SpaFisId, "Kapalı satış hizmeti düzeltilemez.");
        if (x.StokId <= 0) throw new Exception("Hizmet seçin.");
        if (x.Baslangic.HasValue && x.Bitis.HasValue && x.Bitis < x.Baslangic) throw new Exception("Bitiş, başlangıçtan önce olamaz.");
        var log = LogServis.Izle(IslemTablo, "ID", x.Id);
        // A line counts as scheduled only when both staff and a start time are given. That
        // switches on the STATE, colour, caption and location updates below.
        bool takvim = x.GorevliId > 0 && x.Baslangic.HasValue;
        // When both times are set, SURE becomes the minutes between them; for example 10:00–11:15
        // gives 75. The colour and caption are filled only while still NULL, so an existing colour
        // or caption survives. RESOURCEID and SPAGOREVLIID are always rewritten, so a cleared
        // staff choice stores NULL.
        SpHelper.SorguCalistir(
            @"UPDATE AJANDA SET STOKID=@STOK, [MESSAGE]=@MSG, BIRIMFIYAT=@FIYAT, INDORAN=@IND, DOVIZ=@DVZ, KUR=@KUR,
                     SPAMEKANID=@M, SATISTARIHI=@ST, [START]=@BAS, FINISH=@BIT,
                     RESOURCEID=@G, SPAGOREVLIID=@G, SURE=CASE WHEN @BAS IS NOT NULL AND @BIT IS NOT NULL THEN DATEDIFF(MINUTE, @BAS, @BIT) ELSE SURE END,
                     [STATE]=CASE WHEN @Z=1 THEN 2 ELSE [STATE] END,
                     LABELCOLOR=CASE WHEN @Z=1 AND LABELCOLOR IS NULL THEN @RB ELSE LABELCOLOR END,
                     CAPTION=CASE WHEN @Z=1 THEN ISNULL(CAPTION, @CAP) ELSE CAPTION END, [LOCATION]=CASE WHEN @Z=1 THEN 'SPA' ELSE [LOCATION] END,
                     EDIT_DATE=GETDATE(), EDIT_USERID=@U
              WHERE ID=@ID AND FIRMAID=@F",
            ("@STOK", x.StokId), ("@MSG", Kirp(x.Aciklama, 255)), ("@FIYAT", x.BirimFiyat), ("@IND", x.IndOran),
            ("@DVZ", Kirp(x.Doviz, 5)), ("@KUR", x.Kur <= 0 ? 1m : x.Kur), ("@M", Nul(x.MekanId)), ("@ST", x.SatisTarihi?.Date ?? (object)DBNull.Value),
            ("@BAS", x.Baslangic ?? (object)DBNull.Value), ("@BIT", x.Bitis ?? (object)DBNull.Value),
            ("@G", Nul(x.GorevliId)), ("@Z", takvim ? 1 : 0), ("@RB", RenkBekliyor), ("@CAP", Kirp(x.OdaNo + " / " + x.Misafir, 255)),
            ("@U", UserId), ("@ID", x.Id), ("@F", FirmaId));
        log.DuzeltLogla();
        // Price, discount or currency may have changed, so the header totals are rebuilt.
        FisToplamGuncelle(x.SpaFisId);
    }

    /// <summary>Hizmeti ajandadaki başka bir zaman/görevliye taşır (sürükle-bırak).</summary>
    public static void IslemZamanla(int islemId, int gorevliId, DateTime baslangic)
    {
        var x = IslemGetir(islemId) ?? throw new Exception("İşlem bulunamadı.");
        if (x.FisKapandi) throw new Exception("Kapalı satışın işlemi taşınamaz.");
        // The line keeps its length. That is end minus start when positive, else the stored SURE,
        // else 30 minutes. Example: a 09:00–09:50 line dropped at 14:00 ends at 14:50.
        int dk = x.Bitis.HasValue && x.Baslangic.HasValue && x.Bitis.Value > x.Baslangic.Value
            ? (int)(x.Bitis.Value - x.Baslangic.Value).TotalMinutes : (x.Sure > 0 ? x.Sure : 30);
        // The reminder is set 15 minutes before the start. MESSAGE is filled with the service name
        // only when empty, and an existing colour is kept. Prices are untouched, so no total
        // rebuild follows.
        SpHelper.SorguCalistir(
            @"UPDATE AJANDA SET SYNCIDFFIELD='0', CAPTION=@CAP, [LOCATION]='SPA', [MESSAGE]=ISNULL(NULLIF([MESSAGE],''), @MSG),
                     RESOURCEID=@G, SPAGOREVLIID=@G, [START]=@BAS, FINISH=@BIT, REMINDERDATE=@HAT, OPTIONS=2, RECURRENCEINDEX=-1,
                     [STATE]=2, LABELCOLOR=ISNULL(LABELCOLOR, @RB), EDIT_DATE=GETDATE(), EDIT_USERID=@U
              WHERE ID=@ID AND FIRMAID=@F",
            ("@CAP", Kirp(x.OdaNo + " / " + x.Misafir, 255)), ("@MSG", Kirp(x.HizmetAdi, 255)), ("@G", gorevliId),
            ("@BAS", baslangic), ("@BIT", baslangic.AddMinutes(dk)), ("@HAT", baslangic.AddMinutes(-15)), ("@RB", RenkBekliyor),
            ("@U", UserId), ("@ID", islemId), ("@F", FirmaId));
        LogServis.Yaz(IslemTablo, "DUZELT", $"Spa İşlemi Ajandaya Yerleşti \\ {x.HizmetAdi} \\ {baslangic:dd.MM.yyyy HH:mm}");
    }

    /// <summary>Ajanda rengi: bekliyor/başladı/bitti/kapalı.</summary>
    public static void IslemDurumYaz(int islemId, int renk)
        => SpHelper.SorguCalistir("UPDATE AJANDA SET LABELCOLOR=@R, EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE ID=@ID AND FIRMAID=@F",
            ("@R", renk), ("@U", UserId), ("@ID", islemId), ("@F", FirmaId));

    /// <summary>Rezervasyonu ajandadan kaldırır (görevli ve durum boşaltılır) — satır fişte kalır.</summary>
    public static void IslemAjandadanKaldir(int islemId)
    {
        var x = IslemGetir(islemId) ?? throw new Exception("İşlem bulunamadı.");
        // Both the header's closed flag and the line's closed colour block removal.
        if (x.FisKapandi || x.LabelColor == RenkKapali) throw new Exception("Kapalı satış rezervasyonu silinemez.");
        // START, FINISH and the colour are kept; only staff and state are cleared. Because
        // AjandaKayitlari requires a staff member, the line leaves the schedule but stays on the
        // sale.
        SpHelper.SorguCalistir(
            "UPDATE AJANDA SET SPAGOREVLIID=NULL, RESOURCEID=NULL, [STATE]=NULL, EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE ID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", islemId), ("@F", FirmaId));
        LogServis.Yaz(IslemTablo, "DUZELT", "Spa İşlemi Ajandadan Kaldırıldı \\ " + x.HizmetAdi);
    }

    public static void IslemSil(int islemId)
    {
        // The line is read first to check it and to name it in the log.
        var x = IslemGetir(islemId) ?? throw new Exception("İşlem bulunamadı.");
        if (x.FisKapandi || x.LabelColor == RenkKapali) throw new Exception("Kapalı satış hizmeti silinemez.");
        SpHelper.SorguCalistir("UPDATE AJANDA SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE ID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", islemId), ("@F", FirmaId));
        LogServis.Sil(IslemTablo, islemId, "Spa İşlemi Silindi \\ " + x.HizmetAdi);
        // Totals are rebuilt only when the line belongs to a header.
        if (x.SpaFisId > 0) FisToplamGuncelle(x.SpaFisId);
    }

    /// <summary>Fişin dövizini değiştirir; satır fiyatları ve kurları yeni dövize göre yeniden hesaplanır.</summary>
    public static void FisDovizDegistir(int fisId, string doviz, Dictionary<string, decimal> kurlar) {
        // Each live line is converted through TL: new price = price × old rate / new rate.
        // Example: 100 EURO at 35 moved to TL (rate 1) becomes 3500; moved to USD at 32 it becomes
        // 109.375. An unknown currency gets rate 1 from Kur and is therefore valued like TL.
        KapaliKontrol(fisId, "Kapalı satış düzeltilemez.");
        decimal yeni = Kur(kurlar, doviz);
        SpHelper.SorguCalistir(
            @"UPDATE AJANDA SET BIRIMFIYAT=ISNULL(BIRIMFIYAT,0)*ISNULL(KUR,1)/@K, DOVIZ=@D, KUR=@K, EDIT_DATE=GETDATE(), EDIT_USERID=@U
              WHERE SPAFISID=@ID AND FIRMAID=@F AND ISNULL(SIL,0)=0",
            ("@K", yeni), ("@D", Kirp(doviz, 5)), ("@U", UserId), ("@ID", fisId), ("@F", FirmaId));
        FisToplamGuncelle(fisId);
        LogServis.Yaz("SPAFIS", "DUZELT", $"Spa Satışı Dövizi Değişti \\ {fisId} \\ {doviz}");
    }

    /// <summary>Fiş geneline indirim — tur 0=Oran %, 1=İndirim tutarı, 2=Son tutar.
    /// Tutarlar satırların toplam fiyatına oranlanarak yüzdeye çevrilir.</summary>
    public static void IndirimUygula(int fisId, int tur, decimal deger)
    {
        KapaliKontrol(fisId, "Kapalı satışa indirim verilemez.");
        // The gross total of live lines, before discounts, is the base for turning amounts into a
        // percentage.
        decimal toplam = Convert.ToDecimal(SpHelper.Skaler(
            "SELECT ISNULL(SUM(ISNULL(BIRIMFIYAT,0)),0) FROM AJANDA WITH (NOLOCK) WHERE SPAFISID=@ID AND ISNULL(SIL,0)=0", ("@ID", fisId)) ?? 0m);
        if (toplam == 0) throw new Exception("Satışta hizmet yok.");
        // Example with a total of 200: type 1 with 30 gives 15%, type 2 with 170 gives 15%, and
        // type 0 uses the value as the percentage.
        decimal oran = tur switch {
            1 => deger > toplam ? throw new Exception("Toplam tutardan daha fazla indirim girildi!") : deger / toplam * 100m,
            2 => deger > toplam ? throw new Exception("Son tutar, toplam tutardan büyük olamaz.") : (100m - (deger / toplam * 100m)),
            _ => deger
        };
        // The range check also catches negative amounts and negative percentages.
        if (oran < 0 || oran > 100) throw new Exception("İndirim oranı 0 ile 100 arasında olmalı.");
        // The percentage replaces any earlier per-line discount, rounded to 6 decimals. It is
        // written only to lines whose ISLEMID is NULL, although the total above includes every
        // live line.
        SpHelper.SorguCalistir(
            "UPDATE AJANDA SET INDORAN=@O, EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE SPAFISID=@ID AND FIRMAID=@F AND ISNULL(SIL,0)=0 AND ISLEMID IS NULL",
            ("@O", Math.Round(oran, 6)), ("@U", UserId), ("@ID", fisId), ("@F", FirmaId));
        FisToplamGuncelle(fisId);
        LogServis.Yaz("SPAFIS", "DUZELT", $"Spa Satışına İndirim \\ {fisId} \\ %{oran:0.##}");
    }

    // ── Ödemeler ──────────────────────────────────────────────────
    /// <summary>Ödeme türleri: 1=Nakit, 2=Kredi Kartı, 3=Açık Hesap, 4=Diğer.</summary>
    public static readonly (int Id, string Adi)[] OdemeTurleri =
        { (1, "Nakit"), (2, "Kredi Kartı"), (3, "Açık Hesap"), (4, "Diğer") };
    /// <summary>
    /// "EURO" is spelled the way Kurlar and Kur normalise euros, so these values find their rates.
    /// </summary>
    public static readonly string[] Dovizler = { "TL", "EURO", "USD", "GBP", "RUB" };

    /// <summary>
    /// Payments in insertion order. A NULL time reads as now and a NULL ISLEMTIPI as 1.
    /// </summary>
    public static List<SpaOdeme> Odemeler(int fisId) => SpHelper.SorguTablo(
            @"SELECT SPAODEMEID, ISNULL(ODEMETURID,0) ODEMETURID, ISNULL(ODEMETURU,'') ODEMETURU, ISNULL(TUTAR,0) TUTAR, ISNULL(KUR,1) KUR,
                     ISNULL(DOVIZ,'') DOVIZ, ISNULL(KASIYER,'') KASIYER, ISNULL(CARIID,0) CARIID, ZAMAN, ISNULL(ACIKLAMA,'') ACIKLAMA,
                     ISNULL(ISLEMTIPI,1) ISLEMTIPI
              FROM SPAODEME WITH (NOLOCK) WHERE SPAFISID=@ID ORDER BY SPAODEMEID", ("@ID", fisId))
        .Rows.Cast<DataRow>().Select(r => new SpaOdeme {
            Id = r.Tam("SPAODEMEID"), TurId = r.Tam("ODEMETURID"), Tur = r.Str("ODEMETURU"), Tutar = r.Ondalik("TUTAR"),
            Kur = r.Ondalik("KUR"), Doviz = r.Str("DOVIZ"), Kasiyer = r.Str("KASIYER"), CariId = r.Tam("CARIID"),
            Zaman = TarihOku(r, "ZAMAN") ?? DateTime.Now, Aciklama = r.Str("ACIKLAMA"), IslemTipi = r.Tam("ISLEMTIPI")
        }).ToList();

    /// <summary>Tahsilat satırlarını ekler + (kapat=true ise) fişi kapatır.</summary>
    public static void OdemeleriKaydet(int fisId, IEnumerable<SpaOdeme> yeniler, int cariId, bool kapat)
    {
        // Payments are checked, inserted, totalled and then optionally the sale is closed, in that
        // order. The cashier is the session user's name cut to 20 characters, and a rate of zero
        // or below is stored as 1.
        KapaliKontrol(fisId, "Kapalı satışa tahsilat girilemez.");
        SpaOdeme? son = null;
        foreach (var x in yeniler) {
            SpHelper.SorguCalistir(
                @"INSERT INTO SPAODEME (SPAFISID, ODEMETURID, ODEMETURU, TUTAR, KUR, DOVIZ, KASIYER, CARIID, ZAMAN, ACIKLAMA, YETKILIID, ISLEMTIPI)
                  VALUES (@FIS, @TID, @TUR, @TUTAR, @KUR, @DVZ, @KAS, @CARI, @Z, @ACK, @U, @IT)",
                ("@FIS", fisId), ("@TID", x.TurId), ("@TUR", Kirp(x.Tur, 20)), ("@TUTAR", x.Tutar),
                ("@KUR", x.Kur <= 0 ? 1m : x.Kur), ("@DVZ", Kirp(x.Doviz, 5)), ("@KAS", Kirp(KullaniciAdi, 20)),
                ("@CARI", Nul(x.CariId)), ("@Z", x.Zaman), ("@ACK", Kirp(x.Aciklama, 30)), ("@U", UserId), ("@IT", x.IslemTipi));
            // son ends as the last payment in the sequence; it supplies the log text and the
            // closing currency and rate.
            son = x;
        }
        // A positive cariId replaces the header's account; zero leaves it unchanged.
        if (cariId > 0) SpHelper.SorguCalistir("UPDATE SPAFIS SET CARIID=@C WHERE SPAFISID=@ID AND FIRMAID=@F", ("@C", cariId), ("@ID", fisId), ("@F", FirmaId));
        OdemeToplamYaz(fisId);
        if (son != null) LogServis.Yaz("SPAODEME", "KAYDET", $"Spa Tahsilatı \\ {fisId} \\ {son.Tur} {son.Tutar:N2} {son.Doviz}");
        if (kapat) {
            // Closing sets KAPANDI and resets SAAT to the closing time. DOVIZ and KUR come from
            // the last payment, or are kept when no payment was passed. Every line of the sale
            // gets the closed colour.
            SpHelper.SorguCalistir(
                @"UPDATE SPAFIS SET KAPANDI=1, SAAT=GETDATE(), DOVIZ=ISNULL(@DVZ, DOVIZ), KUR=ISNULL(@KUR, KUR), EDIT_DATE=GETDATE(), EDIT_USERID=@U
              WHERE SPAFISID=@ID AND FIRMAID=@F;
              UPDATE AJANDA SET LABELCOLOR=@R WHERE SPAFISID=@ID AND FIRMAID=@F",
                ("@DVZ", son == null ? DBNull.Value : (object)Kirp(son.Doviz, 5)), ("@KUR", son == null ? DBNull.Value : (object)son.Kur), ("@U", UserId), ("@ID", fisId), ("@F", FirmaId), ("@R", RenkKapali));
            LogServis.Yaz("SPAFIS", "KAYDET", $"Spa Satışı Kapandı \\ {fisId}");
        }
    }

    /// <summary>
    /// Recomputes all four payment columns in TL from every payment of the sale, so both additions
    /// and deletions are reflected. The type ids follow OdemeTurleri; type 3 goes to ACIK and type
    /// 4 to TICKET. Example: 100 EURO at 35 plus 500 TL, both cash, gives NAKIT=4000.
    /// </summary>
    private static void OdemeToplamYaz(int fisId)
        => SpHelper.SorguCalistir(
            @"UPDATE SPAFIS SET
                NAKIT =ISNULL((SELECT SUM(TUTAR*ISNULL(KUR,1)) FROM SPAODEME WHERE ODEMETURID=1 AND SPAFISID=@ID),0),
                KKARTI=ISNULL((SELECT SUM(TUTAR*ISNULL(KUR,1)) FROM SPAODEME WHERE ODEMETURID=2 AND SPAFISID=@ID),0),
                ACIK  =ISNULL((SELECT SUM(TUTAR*ISNULL(KUR,1)) FROM SPAODEME WHERE ODEMETURID=3 AND SPAFISID=@ID),0),
                TICKET=ISNULL((SELECT SUM(TUTAR*ISNULL(KUR,1)) FROM SPAODEME WHERE ODEMETURID=4 AND SPAFISID=@ID),0)
              WHERE SPAFISID=@ID AND FIRMAID=@F", ("@ID", fisId), ("@F", FirmaId));

    public static void OdemeSil(int fisId, int odemeId)
    {
        KapaliKontrol(fisId, "Kapalı satış tahsilatı silinemez!");
        // Payments are deleted outright rather than soft-deleted, then the header totals are
        // recomputed.
        SpHelper.SorguCalistir("DELETE FROM SPAODEME WHERE SPAODEMEID=@ID AND SPAFISID=@FIS", ("@ID", odemeId), ("@FIS", fisId));
        OdemeToplamYaz(fisId);
        LogServis.Sil("SPAODEME", odemeId, $"Spa Tahsilatı Silindi \\ {fisId}");
    }

    // ══════════════════════════════════════════════════════════════
    // RAPORLAR
    // ══════════════════════════════════════════════════════════════
    /// <summary>Hizmet satırı bazlı analiz çekirdeği: silinmemiş fişlerin silinmemiş hizmet satırları,
    /// işlem tarihi (başlangıç, yoksa satış tarihi) aralığında; tutarlar kurla TL'ye çevrilir,
    /// görevli ve satışçı primleri hesaplanır.</summary>
    public static List<SpaAnalizSatir> Analiz(DateTime t1, DateTime t2, bool? kapandi)
    {
        // The INNER JOIN to STOK drops lines whose service card no longer exists, and lines
        // without a package are labelled 'GENEL'. Staff commission uses the line's SPAGOREVLIID
        // and salesperson commission the header's. The date is the start date, else the sale date.
        // kapandi=null includes both open and closed sales.
        var dt = SpHelper.SorguTablo(
            @"SELECT A.ID, F.SPAFISID, ISNULL(F.KAPANDI,0) KAPANDI, ISNULL(F.MISAFIRADI,'') MISAFIRADI, ISNULL(F.ODANO,'') ODANO,
                      CAST(ISNULL(A.[START], A.SATISTARIHI) AS DATE) ISLEMTARIHI, ISNULL(M.MEKANADI,'') MEKANADI,
                      ISNULL(P.ADI,'GENEL') PAKETADI, ISNULL(S.ADI,'') HIZMETADI, ISNULL(A.SURE,0) SURE,
                      ISNULL(A.BIRIMFIYAT,0) BIRIMFIYAT, ISNULL(A.INDORAN,0) INDORAN, ISNULL(A.KUR,1) KUR, ISNULL(A.DOVIZ,'') DOVIZ,
                      ISNULL(G.GOREVLIADI,'') GOREVLI, ISNULL(G.PRIMORAN,0) G_ORAN, ISNULL(G.PRIMTUTAR,0) G_TUTAR,
                      ISNULL(G.PRIMSURE,0) G_SURE, ISNULL(G.DOVIZ,'') G_DOVIZ,
                      ISNULL(SC.GOREVLIADI,'') SATISCI, ISNULL(SC.PRIMORAN,0) S_ORAN, ISNULL(SC.PRIMTUTAR,0) S_TUTAR,
                      ISNULL(SC.PRIMSURE,0) S_SURE, ISNULL(SC.DOVIZ,'') S_DOVIZ
               FROM AJANDA A WITH (NOLOCK)
               INNER JOIN SPAFIS F WITH (NOLOCK) ON F.SPAFISID=A.SPAFISID
               INNER JOIN STOK S WITH (NOLOCK) ON S.STOKID=A.STOKID
               LEFT JOIN STOK P WITH (NOLOCK) ON P.STOKID=A.ANASTOKID
               LEFT JOIN SPAGOREVLI G WITH (NOLOCK) ON G.SPAGOREVLIID=A.SPAGOREVLIID
               LEFT JOIN SPAGOREVLI SC WITH (NOLOCK) ON SC.SPAGOREVLIID=F.SPAGOREVLIID
               LEFT JOIN SPAMEKAN M WITH (NOLOCK) ON M.SPAMEKANID=F.SPAMEKANID
               WHERE F.FIRMAID=@F AND ISNULL(F.SIL,0)=0 AND ISNULL(A.SIL,0)=0
                 AND CAST(ISNULL(A.[START], A.SATISTARIHI) AS DATE) BETWEEN @T1 AND @T2
                 " + (kapandi == null ? "" : kapandi.Value ? " AND ISNULL(F.KAPANDI,0)=1" : " AND ISNULL(F.KAPANDI,0)=0") + @"
               ORDER BY ISLEMTARIHI, F.SPAFISID, A.ID", ("@F", FirmaId), ("@T1", t1.Date), ("@T2", t2.Date));
        // Current rates are fetched once per report and used only to convert commissions paid in
        // their own currency.
        var kurlar = Kurlar();
        var list = new List<SpaAnalizSatir>();
        foreach (DataRow r in dt.Rows) {
            decimal fiyat = r.Ondalik("BIRIMFIYAT"), indOran = r.Ondalik("INDORAN"), kur = r.Ondalik("KUR");
            // A rate of zero or below counts as 1, so TL values are never zeroed by a bad rate.
            if (kur <= 0) kur = 1m;
            int sure = r.Tam("SURE");
            // Example: price 200 at 15% gives a net of 170. With rate 35, NetTl is 5950, BrutTl
            // 7000 and IndTl 1050.
            decimal indirimli = fiyat * (100 - indOran) / 100;
            string iDoviz = r.Str("DOVIZ");
            // The same rule computes two commissions for each line: one for the line's staff
            // member and one for the sale's salesperson.
            var (gPrim, gDoviz, gTl) = Prim(r.Ondalik("G_ORAN"), r.Ondalik("G_TUTAR"), r.Ondalik("G_SURE"), r.Str("G_DOVIZ"), indirimli, iDoviz, kur, sure, kurlar);
            var (sPrim, sDoviz, sTl) = Prim(r.Ondalik("S_ORAN"), r.Ondalik("S_TUTAR"), r.Ondalik("S_SURE"), r.Str("S_DOVIZ"), indirimli, iDoviz, kur, sure, kurlar);
            list.Add(new SpaAnalizSatir {
                IslemId = r.Tam("ID"), FisId = r.Tam("SPAFISID"), Kapandi = r.Bool("KAPANDI"),
                Misafir = r.Str("MISAFIRADI"), OdaNo = r.Str("ODANO"), Tarih = TarihOku(r, "ISLEMTARIHI") ?? DateTime.Today,
                Mekan = r.Str("MEKANADI"), Paket = r.Str("PAKETADI"), Hizmet = r.Str("HIZMETADI"), Sure = sure,
                BirimFiyat = fiyat, IndOran = indOran, Kur = kur, Doviz = iDoviz, Net = indirimli,
                NetTl = indirimli * kur, BrutTl = fiyat * kur, IndTl = (fiyat - indirimli) * kur,
                Gorevli = r.Str("GOREVLI"), GorevliPrim = gPrim, GorevliPrimDoviz = gDoviz, GorevliPrimTl = gTl,
                Satisci = r.Str("SATISCI"),
                SatisciPrim = sPrim, SatisciPrimDoviz = sDoviz, SatisciPrimTl = sTl
            });
        }
        return list;
    }

    /// <summary>Prim hesabı: süreye göre tutar, yoksa net üzerinden oran, yoksa sabit tutar;
    /// prim, dövizi ve TL karşılığı döner.</summary>
    private static (decimal Prim, string Doviz, decimal PrimTl) Prim(decimal oran, decimal tutar, decimal primSure, string primDoviz,
        decimal net, string islemDoviz, decimal islemKur, int sure, Dictionary<string, decimal> kurlar) {
        // Duration-based commission comes first. Example: PRIMSURE 60, PRIMTUTAR 20 and a
        // 90-minute line give 30 in the commission currency, converted at current rates. A line
        // without duration earns 0 under this rule.
        if (primSure > 0) {
            decimal p = sure > 0 ? sure / primSure * tutar : 0;
            return (p, primDoviz, p * Kur(kurlar, primDoviz));
        }
        // A percentage applies to the discounted net and stays in the line's currency, converted
        // with the line's own stored rate. Example: 10% of 170 is 17.
        if (oran > 0) {
            decimal p = net * oran / 100;
            return (p, islemDoviz, p * islemKur);
        }
        // A fixed amount is paid per line in the commission currency. With no rule set, the result
        // is zero with an empty currency.
        if (tutar > 0) return (tutar, primDoviz, tutar * Kur(kurlar, primDoviz));
        return (0, "", 0);
    }

    /// <summary>Hizmet bazında özet: satışçı ve görevli başına, hizmet ve döviz gruplarıyla adet, süre, net ve prim.</summary>
    public static List<SpaHizmetRaporSatir> HizmetRaporu(DateTime t1, DateTime t2, bool? kapandi)
    {
        // Every analysis line is counted twice, once under its salesperson and once under its
        // staff member. Lines without a name group under "".
        var analiz = Analiz(t1, t2, kapandi);
        // Grouping by currency keeps Net a same-currency sum; NetTl and PrimTl are TL totals.
        List<SpaHizmetRaporSatir> satisci = analiz.GroupBy(x => (x.Satisci, x.Hizmet, x.Doviz)).Select(g => new SpaHizmetRaporSatir {
            Rol = "Satışçı", Personel = g.Key.Satisci, Hizmet = g.Key.Hizmet, Doviz = g.Key.Doviz,
            Adet = g.Count(), Sure = g.Sum(x => x.Sure), Net = g.Sum(x => x.Net), NetTl = g.Sum(x => x.NetTl),
            PrimTl = g.Sum(x => x.SatisciPrimTl)
        }).ToList();
        List<SpaHizmetRaporSatir> gorevli = analiz.GroupBy(x => (x.Gorevli, x.Hizmet, x.Doviz)).Select(g => new SpaHizmetRaporSatir {
            Rol = "Görevli", Personel = g.Key.Gorevli, Hizmet = g.Key.Hizmet, Doviz = g.Key.Doviz,
            Adet = g.Count(), Sure = g.Sum(x => x.Sure), Net = g.Sum(x => x.Net), NetTl = g.Sum(x => x.NetTl),
            PrimTl = g.Sum(x => x.GorevliPrimTl)
        }).ToList();
        // Salesperson rows come first, then staff rows, each sorted by name and service.
        return satisci.Concat(gorevli).OrderBy(x => x.Rol == "Satışçı" ? 0 : 1).ThenBy(x => x.Personel).ThenBy(x => x.Hizmet).ToList();
    }

    /// <summary>Satışçı/görevli başına prim özeti: adet, süre, brüt/indirim/net TL ve prim TL.</summary>
    public static List<SpaPrimRaporSatir> PrimRaporu(DateTime t1, DateTime t2, bool? kapandi)
    {
        // Grouping is by person only, so mixed currencies meet only in the TL columns.
        var analiz = Analiz(t1, t2, kapandi);
        List<SpaPrimRaporSatir> satisci = analiz.GroupBy(x => x.Satisci).Select(g => new SpaPrimRaporSatir {
            Rol = "Satışçı", Personel = g.Key, Adet = g.Count(), Sure = g.Sum(x => x.Sure),
            BrutTl = g.Sum(x => x.BrutTl), IndTl = g.Sum(x => x.IndTl),
            NetTl = g.Sum(x => x.NetTl), PrimTl = g.Sum(x => x.SatisciPrimTl)
        }).ToList();
        List<SpaPrimRaporSatir> gorevli = analiz.GroupBy(x => x.Gorevli).Select(g => new SpaPrimRaporSatir {
            Rol = "Görevli", Personel = g.Key, Adet = g.Count(), Sure = g.Sum(x => x.Sure),
            BrutTl = g.Sum(x => x.BrutTl), IndTl = g.Sum(x => x.IndTl),
            NetTl = g.Sum(x => x.NetTl), PrimTl = g.Sum(x => x.GorevliPrimTl)
        }).ToList();
        return satisci.Concat(gorevli).OrderBy(x => x.Rol == "Satışçı" ? 0 : 1).ThenBy(x => x.Personel).ToList();
    }

    /// <summary>Kasa/ödeme hareketleri: ödeme türü ve döviz bazında (istenirse satışçı bazında) tutar, ortalama kur,
    /// TL karşılığı ve satışçı prim oranına göre prim.</summary>
    public static List<SpaKasaSatir> KasaRaporu(DateTime t1, DateTime t2, bool satisciBazinda)
    {
        // Two SQL shapes come from these fragments. Per salesperson, the query adds the header
        // salesperson's name and commission rate to the select and the grouping. Otherwise
        // constant '' and 0 columns stand in and grouping is by payment type and currency only.
        string secim = satisciBazinda ? "ISNULL(G.GOREVLIADI,'') SATISCI, ISNULL(G.PRIMORAN,0) PRIMORAN," : "'' SATISCI, 0 PRIMORAN,";
        string grup = satisciBazinda ? ", G.GOREVLIADI, G.PRIMORAN" : "";
        string sira = satisciBazinda ? "G.GOREVLIADI, " : "";
        // Payments of deleted or cancelled sales are excluded. The end date is extended by one day
        // and compared with <, so the whole last day is included.
        var dt = SpHelper.SorguTablo(
            "SELECT " + secim + " ISNULL(O.ODEMETURU,'') ODEMETURU, ISNULL(O.DOVIZ,'') DOVIZ, SUM(ISNULL(O.TUTAR,0)) TUTAR,\n" +
            "                      AVG(ISNULL(O.KUR,1)) ORTKUR, SUM(ISNULL(O.TUTAR,0)*ISNULL(O.KUR,1)) TL\n" +
            "               FROM SPAODEME O WITH (NOLOCK)\n" +
            "               INNER JOIN SPAFIS F WITH (NOLOCK) ON F.SPAFISID=O.SPAFISID\n" +
            "               LEFT JOIN SPAGOREVLI G WITH (NOLOCK) ON G.SPAGOREVLIID=F.SPAGOREVLIID\n" +
            "               WHERE F.FIRMAID=@F AND ISNULL(F.SIL,0)=0 AND O.ZAMAN>=@T1 AND O.ZAMAN<@T2\n" +
            "               GROUP BY O.ODEMETURU, O.DOVIZ" + grup + "\n" +
            "               ORDER BY " + sira + "O.DOVIZ, O.ODEMETURU",
            ("@F", FirmaId), ("@T1", t1.Date), ("@T2", t2.Date.AddDays(1)));
        return dt.Rows.Cast<DataRow>().Select(r => {
            // ORTKUR is a plain average of rates, while TL is exact. Example: 100 at 30 and 300 at
            // 40 give TL 15000 but ORTKUR 35, so a 10% commission gives Prim 40 and PrimTl 40 × 35
            // = 1400.
            decimal tutar = r.Ondalik("TUTAR"), primOran = r.Ondalik("PRIMORAN"), ortKur = r.Ondalik("ORTKUR");
            return new SpaKasaSatir {
                Satisci = r.Str("SATISCI"), OdemeTuru = r.Str("ODEMETURU"), Doviz = r.Str("DOVIZ"), Tutar = tutar,
                OrtKur = ortKur, Tl = r.Ondalik("TL"), PrimOran = primOran, Prim = tutar * primOran / 100,
                PrimTl = tutar * primOran / 100 * ortKur
            };
        }).ToList();
    }
}
