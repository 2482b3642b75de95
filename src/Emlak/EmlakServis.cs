/*
 * Business logic for the real-estate module. Every method is static and reaches the database
 * through SpHelper, taking the company, branch and user from the signed-in session. Lookup readers
 * return project, apartment and operation groups, accounts, sub-accounts, currencies and settings.
 * Definitions, meetings, rentals and sales all save the same way: an Id of zero or less inserts
 * and returns the new identity, a positive Id updates inside a LogServis tracker, and their delete
 * methods only set SIL to -2. Rental and sale saves write the header first, then delete and
 * rewrite their child rows against the header Id. A sale is posted to the ledger by
 * MuhasebeyeEntegreEt, and its cancellation by IptalEntegreEt once the sale has been saved as
 * cancelled; EntegrasyonuIptalEt removes both vouchers and clears the marks.
 */
using System.Data;
using System.Linq;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;



namespace ElmeMex.Masaustu.Emlak;

/// <summary>
/// Emlak modülünün iş kuralları: tanımlar, görüşmeler, kiralama, satış, muhasebe entegrasyonu ve durum raporu.
/// </summary>
public static class EmlakServis
{
    // ======== SİLİNDİ ALANLARI ========
    public const int SatisIptalSil = -3;          // satış iptal edildi ama kayıt duruyor
    /// <summary>
    /// Table names shared by the log calls and by EskiBelgeTablo, which picks the rental document
    /// table only when it is given KiraTablo.
    /// </summary>
    public const string SatisTablo = "EMLAKSATIS";
    public const string KiraTablo  = "EMLAKKIRALAMA";

    // ======= PARAMETRELER (VARSAYILAN) =======
    public const string ParamKomHesaplama = "Komisyon Reel net Rakam üstünden hesaplansın 0  BRUT*0.85-REEL Hesaplansın";
    /// <summary>
    /// These Param* strings are key names, not values: Param looks each one up, so editing the text
    /// changes which stored setting is read.
    /// </summary>
    public const string ParamKendimizin   = "Varsayılan kendi mülkümüz işaretli gelsin";
    /// <summary>
    /// Read by DengeHesapId, which keeps only the part before the first '|' and accepts it only as
    /// a positive account id.
    /// </summary>
    public const string ParamDengeHesabi  = "Entegrasyon fiş farkının yazılacağı HESAPID";
    /// <summary>
    /// Read by DurumRaporu and passed, cut to 20 characters, as the report's commission account
    /// code.
    /// </summary>
    public const string ParamKomGiderKodu = "Genel Emlak Analiz Komisyon Gider Hesabı";

    /// <summary>
    /// Passed to ParamServis.Metin as the fallback; getting this same string back is how Param
    /// tells that the key was absent there and the CONFIG table must be queried.
    /// </summary>
    private const string Yok = "\x01";

    /// <summary>
    /// Shared head of every rental query. The LEFT JOINs keep rentals that have no project or
    /// apartment and give empty names for them. Callers append WHERE and ORDER BY using the alias
    /// K, so that alias must stay.
    /// </summary>
    private const string KiraSelect = @"SELECT K.*, ISNULL(P.GRUPADI,'') PROJEADI, ISNULL(D.GRUPADI,'') DAIREADI
          FROM EMLAKKIRALAMA K WITH (NOLOCK)
          LEFT JOIN MUH_GRUP P WITH (NOLOCK) ON P.GRUPID=K.PROJEID
          LEFT JOIN MUH_GRUP D WITH (NOLOCK) ON D.GRUPID=K.DAIREID";

    /// <summary>
    /// Shared head of the sale queries. Each joined name falls back to an empty string, and account
    /// names prefer ACIKLAMA over UNVANI, so SatisOku can read every alias even when a foreign key
    /// is null. SatisGetir appends to it inside a const, so it must stay a compile-time constant.
    /// </summary>
    private const string SatisSelect = @"SELECT S.*, ISNULL(P.GRUPADI,'') PROJEADI, ISNULL(D1.GRUPADI,'') DAIREADI, ISNULL(D2.GRUPADI,'') DAIREADI2,
                 ISNULL(D3.GRUPADI,'') DAIREADI3, ISNULL(IG.GRUPADI,'') ISLEMGRUPADI,
                 ISNULL(HS.ACIKLAMA, ISNULL(HS.UNVANI,'')) SATICIHESAPADI, ISNULL(HA.ACIKLAMA, ISNULL(HA.UNVANI,'')) ALICIHESAPADI,
                 ISNULL(HG.ACIKLAMA, ISNULL(HG.UNVANI,'')) GELIRHESAPADI, ISNULL(U.ADSOYAD,'') EKLEYEN
          FROM EMLAKSATIS S WITH (NOLOCK)
          LEFT JOIN MUH_GRUP P  WITH (NOLOCK) ON P.GRUPID=S.PROJEID
          LEFT JOIN MUH_GRUP D1 WITH (NOLOCK) ON D1.GRUPID=S.DAIREID
          LEFT JOIN MUH_GRUP D2 WITH (NOLOCK) ON D2.GRUPID=S.DAIREID2
          LEFT JOIN MUH_GRUP D3 WITH (NOLOCK) ON D3.GRUPID=S.DAIREID3
          LEFT JOIN MUH_GRUP IG WITH (NOLOCK) ON IG.GRUPID=S.ISLEMGRUPID1
          LEFT JOIN MUH_HESAP HS WITH (NOLOCK) ON HS.HESAPID=S.MULKSATICIHESAPID
          LEFT JOIN MUH_HESAP HA WITH (NOLOCK) ON HA.HESAPID=S.ALICIHESAPID
          LEFT JOIN MUH_HESAP HG WITH (NOLOCK) ON HG.HESAPID=S.EMLAKFIRMAHESAPID
          LEFT JOIN NOVAUSER U WITH (NOLOCK) ON U.NOVAUSERID=S.ADD_USERID";

    /// <summary>
    /// Read from the session on every access, so each call uses whoever is signed in at that
    /// moment.
    /// </summary>
    private static int FirmaId => Oturum.Kullanici.FirmaId;
    /// <summary>
    /// Stored on new rows; also the fallback branch for sales and vouchers whose own SubeId is
    /// zero.
    /// </summary>
    private static int SubeId  => Oturum.Kullanici.SubeId;
    /// <summary>
    /// The value written into the ADD_USERID, EDIT_USERID and DEL_USERID columns.
    /// </summary>
    private static int UserId  => Oturum.Kullanici.NovaUserId;

    // ================================================================
    // ==================== YARDIMCILAR ==================================
    // ================================================================

    private static string Kirp(string s, int n) { s = (s ?? "").Trim(); return s.Length <= n ? s : s[..n]; }

    /// <summary>
    /// Ids of zero or less are stored as NULL rather than 0, so optional links stay empty; for
    /// example, a meeting with no project sends PROJEID as NULL.
    /// </summary>
    private static object Nul(int id) => id > 0 ? id : DBNull.Value;
    /// <summary>
    /// The time part is dropped before storing, so a birth date or title date keeps only its day; a
    /// null date becomes NULL.
    /// </summary>
    private static object Nul(DateTime? t) => t.HasValue ? (object)t.Value.Date : DBNull.Value;
    /// <summary>
    /// Unlike the date overload, a time span is passed unchanged, which keeps the meeting hour.
    /// </summary>
    private static object Nul(TimeSpan? t) => t.HasValue ? (object)t.Value : DBNull.Value;

    /// <summary>
    /// Gives null for a database NULL instead of a default date, so optional dates such as rent end
    /// or title date round-trip as empty.
    /// </summary>
    private static DateTime? TarihOku(DataRow r, string k) => r[k] == DBNull.Value ? null : Convert.ToDateTime(r[k]);

    /// <summary>
    /// Parametre önce ParamServis'ten, yoksa CONFIG tablosundan (önce şube, sonra PROGNAME=NOVABMS) okunur.
    /// </summary>
    public static string Param(string key, string vars)
    {
        // ParamServis wins whenever it knows the key; CONFIG is only queried when it does not.
        var p = ParamServis.Metin(key, Yok);
        if (p != Yok) return p;
        try
        {
            // The ORDER BY ranks rows of the current branch first and, within each group, rows of
            // the preferred program name first. A branch-level value therefore overrides a
            // company-wide one. Rows with an empty VALUESTR are never chosen.
            var v = SpHelper.Skaler(
                "SELECT TOP 1 VALUESTR FROM CONFIG WITH (NOLOCK)\n                  WHERE FIRMAID=@F AND KEYNAME=@K AND ISNULL(VALUESTR,'')<>''\n                  ORDER BY CASE WHEN SUBEID=@S THEN 0 ELSE 1 END, CASE WHEN PROGNAME='NOVABMS' THEN 0 ELSE 1 END",
                ("@F", FirmaId), ("@K", key), ("@S", SubeId)) as string;
            // A null or empty result, and any exception from the query, both fall back to the
            // caller's default vars.
            return v is { Length: > 0 } ? v : vars;
        }
        catch { return vars; }
    }

    /// <summary>Komisyon hesaplama parametresi "0" değilse true.</summary>
    public static bool KomisyonListeUstunden => Param(ParamKomHesaplama, "1").Trim() != "0";
    /// <summary>Varsayılan kendi mülkümüz işaretli gelsin.</summary>
    public static bool VarsayilanKendiMulkumuz => Param(ParamKendimizin, "0").Trim() == "1";
    /// <summary>Entegrasyon fişinde denge (fark) hesabı — DENGEHESABI → HESAPID.</summary>
    public static int DengeHesapId => int.TryParse(Param(ParamDengeHesabi, "0").Split('|')[0].Trim(), out var id) && id > 0 ? id : 0;

    // ================================================================
    // ==================== MENÜ PARAMETRELERİ — GRUPLAR ==================
    // ================================================================

    /// <summary>TIPID: 7 PROJELER · 8 DAİRELER · 3 İŞLEM GRUPLARI (MUH_GRUP, şube yok).</summary>
    private static List<EmlakGrup> Gruplar(int tipId, int anaGrupId = 0) =>
        SpHelper.SorguTablo(
            @"SELECT GRUPID, LTRIM(RTRIM(ISNULL(GRUPKODU,''))) GRUPKODU, ISNULL(GRUPADI,'') GRUPADI,
                     ISNULL(ANAGRUPID,0) ANAGRUPID, ISNULL(DURUM,'') DURUM
              FROM MUH_GRUP WITH (NOLOCK)
              WHERE FIRMAID=@F AND TIPID=@T AND ISNULL(SIL,0)=0 AND (@A=0 OR ANAGRUPID=@A)
              ORDER BY GRUPADI", ("@F", FirmaId), ("@T", tipId), ("@A", anaGrupId))
            .Rows.Cast<DataRow>().Select(r => new EmlakGrup(DrUzanti.Tam(r, "GRUPID"), DrUzanti.Str(r, "GRUPKODU"), DrUzanti.Str(r, "GRUPADI"),
                DrUzanti.Tam(r, "ANAGRUPID"), DrUzanti.Str(r, "DURUM"))).ToList();

    /// <summary>Projeler MUH_GRUP kayıtlarından gelir.</summary>
    public static List<EmlakGrup> Projeler() => Gruplar(7);
    /// <summary>
    /// A projeId of 0 lists every apartment of the company; a positive id returns only apartments
    /// whose ANAGRUPID is that project.
    /// </summary>
    public static List<EmlakGrup> Daireler(int projeId = 0) => Gruplar(8, projeId);
    /// <summary>
    /// Operation groups are never filtered by parent, because anaGrupId keeps its default of 0.
    /// </summary>
    public static List<EmlakGrup> IslemGruplari() => Gruplar(3);

    /// <summary>Projenin Grup kartındaki ADA/PARSEL/MAHALLE + komisyon gelir ve satıcı hesapları.</summary>
    public static (string Ada, string Parsel, string Mahalle, int KomGelirHesapId, int SaticiHesapId)? ProjeBilgi(int projeId)
    {
        // Non-positive ids return null without querying.
        if (projeId <= 0) return null;
        var t = SpHelper.SorguTablo(
            @"SELECT ISNULL(ADA,'') ADA, ISNULL(PARSEL,'') PARSEL, ISNULL(MAHALLE,'') MAHALLE,
                     ISNULL(KOMGELIRHESAPID,0) KOMGELIRHESAPID, ISNULL(SATICIHESAPID,0) SATICIHESAPID
              FROM MUH_GRUP WITH (NOLOCK) WHERE GRUPID=@ID AND FIRMAID=@F", ("@ID", projeId), ("@F", FirmaId));
        // Null is also returned when the id does not exist or belongs to another company, because
        // the query filters by FirmaId.
        if (t.Rows.Count == 0) return null;
        var r = t.Rows[0];
        return (DrUzanti.Str(r, "ADA"), DrUzanti.Str(r, "PARSEL"), DrUzanti.Str(r, "MAHALLE"),
                DrUzanti.Tam(r, "KOMGELIRHESAPID"), DrUzanti.Tam(r, "SATICIHESAPID"));
    }

    /// <summary>Döviz kodları — DOVIZ tablosundan, eksikse TL/EURO/USD/GBP eklenir.</summary>
    public static List<string> Dovizler()
    {
        // Starts empty; the database codes go in first, so their DOVIZID order and spelling come
        // before the fixed fallbacks.
        var l = new List<string>();
        try
        {
            // Codes come back trimmed and in DOVIZID order; blank codes and deleted rows are left
            // out by the WHERE clause.
            foreach (DataRow r in SpHelper.SorguTablo("SELECT LTRIM(RTRIM(KODU)) KODU FROM DOVIZ WITH (NOLOCK) WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 AND ISNULL(KODU,'')<>'' ORDER BY DOVIZID", ("@F", FirmaId)).Rows)
            {
                // Duplicates are compared without regard to case, so "USD" and "usd" give one
                // entry, spelled as first seen.
                var k = DrUzanti.Str(r, "KODU"); if (k.Length > 0 && !l.Contains(k, StringComparer.OrdinalIgnoreCase)) l.Add(k);
            }
        }
        catch { }
        // Runs even after a failed query, so the list is never empty. For example, a database
        // holding "usd" and "TL" yields usd, TL, EURO, GBP.
        foreach (var d in new[] { "TL", "EURO", "USD", "GBP" })
            if (!l.Contains(d, StringComparer.OrdinalIgnoreCase)) l.Add(d);
        // Callers can feed this list straight into VarsayilanDoviz, which then finds EURO because
        // the fallback loop adds it whenever it is missing.
        return l;
    }

    /// <summary>Varsayılan döviz: EURO, yoksa EUR, yoksa listenin ilki.</summary>
    public static string VarsayilanDoviz(List<string> dovizler) =>
        dovizler.FirstOrDefault(d => d.Equals("EURO", StringComparison.OrdinalIgnoreCase))
        ?? dovizler.FirstOrDefault(d => d.Equals("EUR", StringComparison.OrdinalIgnoreCase))
        ?? dovizler.FirstOrDefault()
        ?? "EURO";

    /// <summary>
    /// Hesap kartı bilgisi (MUH_HESAP).
    /// </summary>
    public static EmlakHesap HesapBilgi(int hesapId)
    {
        // Non-positive ids return null without querying.
        if (hesapId <= 0) return null;
        // The name prefers ACIKLAMA over UNVANI. The two address lines are joined with a space and
        // trimmed, so an account with only ADRES2 gets no leading blank.
        const string Sql = @"SELECT HESAPID, LTRIM(RTRIM(ISNULL(KODU,''))) KODU, ISNULL(ACIKLAMA, ISNULL(UNVANI,'')) ADI,
                     LTRIM(RTRIM(ISNULL(ADRES1,'') + ' ' + ISNULL(ADRES2,''))) ADRES, ISNULL(GSM,'') GSM, ISNULL(EMAIL,'') EMAIL
              FROM MUH_HESAP WITH (NOLOCK) WHERE HESAPID=@ID AND FIRMAID=@F";
        var t = SpHelper.SorguTablo(Sql, ("@ID", hesapId), ("@F", FirmaId));
        // A missing row, or a row of another company, also gives null.
        if (t.Rows.Count == 0) return null;
        var r = t.Rows[0];
        // The name is trimmed again in C#, because the SQL side trims only KODU and ADRES.
        return new EmlakHesap(DrUzanti.Tam(r, "HESAPID"), DrUzanti.Str(r, "KODU"), DrUzanti.Str(r, "ADI").Trim(),
            DrUzanti.Str(r, "ADRES"), DrUzanti.Str(r, "GSM"), DrUzanti.Str(r, "EMAIL"));
    }

    /// <summary>Seçilen hesabın alt carileri.</summary>
    public static List<EmlakAltCari> AltCariler(int hesapId) =>
        SpHelper.SorguTablo(
            @"SELECT ALTCARIID, ISNULL(HESAPID,0) HESAPID, LTRIM(RTRIM(ISNULL(KODU,''))) KODU, ISNULL(UNVANI,'') UNVANI
              FROM MUH_HESAP_ALTCARI WITH (NOLOCK)
              WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 AND (@H=0 OR HESAPID=@H)
              ORDER BY UNVANI", ("@F", FirmaId), ("@H", hesapId))
            .Rows.Cast<DataRow>().Select(r => new EmlakAltCari(DrUzanti.Tam(r, "ALTCARIID"), DrUzanti.Tam(r, "HESAPID"),
                DrUzanti.Str(r, "KODU"), DrUzanti.Str(r, "UNVANI"))).ToList();

    // ================================================================
    // ==================== TANIMLAR =====================================
    // ================================================================

    // ---- Taşınmaz tipleri ----
    public static List<EmlakTip> Tipler(KayitDurum durum = KayitDurum.Aktif)
    {
        // TanimServis.SilKosul supplies the SIL filter for the chosen KayitDurum. The empty alias
        // argument matches this query, which uses no table alias.
        var sql = @"SELECT EMLAKTIPID, ISNULL(EMLAKTURU,'') EMLAKTURU, ISNULL(ACIKLAMA,'') ACIKLAMA,
                      ISNULL(AIDAT,0) AIDAT, ISNULL(ADOVIZ,'') ADOVIZ
               FROM EMLAKTIP WITH (NOLOCK)
               WHERE FIRMAID=@F AND " + TanimServis.SilKosul(durum, "") + @"
               ORDER BY EMLAKTURU";
        var t = SpHelper.SorguTablo(sql, ("@F", FirmaId));
        // Nullable columns were already turned into 0 or empty by ISNULL, so each property gets a
        // plain value.
        return t.Rows.Cast<DataRow>().Select(r => new EmlakTip
        {
            Id = DrUzanti.Tam(r, "EMLAKTIPID"),
            Turu = DrUzanti.Str(r, "EMLAKTURU"),
            Aciklama = DrUzanti.Str(r, "ACIKLAMA"),
            Aidat = DrUzanti.Ondalik(r, "AIDAT"),
            ADoviz = DrUzanti.Str(r, "ADOVIZ"),
        }).ToList();
    }

    /// <summary>
    /// An Id of zero or less inserts and returns the new EMLAKTIPID; otherwise it updates the row
    /// of the same company and returns the given Id unchanged.
    /// </summary>
    public static int TipKaydet(EmlakTip x)
    {
        // Text is trimmed and cut to the column width before the empty check, so a value made only
        // of spaces is rejected.
        var tr = Kirp(x.Turu, 20);
        if (tr.Length == 0) throw new Exception("Taşınmaz türü boş olamaz.");
        // One parameter array serves both statements: @S is read only by the insert and @ID only
        // by the update.
        var p = new[] { ("@TUR", (object)tr), ("@ACK", Kirp(x.Aciklama, 50)), ("@AIDAT", x.Aidat), ("@DVZ", Kirp(x.ADoviz, 5)),
                        ("@F", FirmaId), ("@S", SubeId), ("@U", UserId), ("@ID", x.Id) };
        if (x.Id <= 0)
        {
            // SCOPE_IDENTITY in the same batch returns the identity created by this insert, which
            // is read back as the new id and logged.
            var yeni = Convert.ToInt32(SpHelper.Skaler(
                @"INSERT INTO EMLAKTIP (FIRMAID, SUBEID, EMLAKTURU, ACIKLAMA, AIDAT, ADOVIZ, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @S, @TUR, @ACK, @AIDAT, @DVZ, 0, GETDATE(), @U); SELECT CAST(SCOPE_IDENTITY() AS INT)", p));
            LogServis.Ekle("EMLAKTIP", yeni, "Taşınmaz Türü Eklendi \\ " + tr);
            return yeni;
        }
        // The tracker is created before the UPDATE and closed by DuzeltLogla after it. Every edit
        // in this class follows this Izle, update, DuzeltLogla order.
        var log = LogServis.Izle("EMLAKTIP", "EMLAKTIPID", x.Id);
        SpHelper.SorguCalistir(
            @"UPDATE EMLAKTIP SET EMLAKTURU=@TUR, ACIKLAMA=@ACK, AIDAT=@AIDAT, ADOVIZ=@DVZ, EDIT_DATE=GETDATE(), EDIT_USERID=@U
              WHERE EMLAKTIPID=@ID AND FIRMAID=@F", p);
        log.DuzeltLogla(null);
        return x.Id;
    }

    /// <summary>
    /// Soft-deletes a property type only when no active PROJEEMLAKTIP row points to it; ad is used
    /// only in the log text.
    /// </summary>
    public static void TipSil(int id, string ad)
    {
        var kullanan = Convert.ToInt32(SpHelper.Skaler(
            "SELECT COUNT(*) FROM PROJEEMLAKTIP WITH (NOLOCK) WHERE FIRMAID=@F AND EMLAKTIPID=@ID AND ISNULL(SIL,0)=0",
            ("@F", FirmaId), ("@ID", id)));
        // For example, a type used by 2 project rows throws a message naming 2, and nothing is
        // changed.
        if (kullanan > 0)
            throw new Exception($"Bu taşınmaz türü {kullanan} proje emlak tipinde kullanılıyor — önce onları silin.");
        // Only SIL and the delete stamp change; the row stays and can be listed again through the
        // deleted-records filter of Tipler.
        SpHelper.SorguCalistir(
            "UPDATE EMLAKTIP SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE EMLAKTIPID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        LogServis.Sil("EMLAKTIP", id, "Taşınmaz Türü Silindi \\ " + ad);
    }

    // ---- Satış Temsilcisi / Acenta ----
    public static List<SatisTemsilci> Temsilciler(KayitDurum durum = KayitDurum.Aktif)
    {
        // Uses the same SilKosul filter as Tipler; KOMORANI comes back as 0 when it is not set.
        var sql = @"SELECT SATISTEMSILCIID, ISNULL(ADSOYAD,'') ADSOYAD, ISNULL(TEL,'') TEL, ISNULL(EMAIL,'') EMAIL,
                      ISNULL(GOREV,'') GOREV, ISNULL(ADRES,'') ADRES, ISNULL(KOMORANI,0) KOMORANI, ISNULL(TIPI,'') TIPI
               FROM SATISTEMSILCI WITH (NOLOCK)
               WHERE FIRMAID=@F AND " + TanimServis.SilKosul(durum, "") + @"
               ORDER BY ADSOYAD";
        var t = SpHelper.SorguTablo(sql, ("@F", FirmaId));
        return t.Rows.Cast<DataRow>().Select(r => new SatisTemsilci
        {
            Id = DrUzanti.Tam(r, "SATISTEMSILCIID"),
            AdSoyad = DrUzanti.Str(r, "ADSOYAD"),
            Tel = DrUzanti.Str(r, "TEL"),
            Email = DrUzanti.Str(r, "EMAIL"),
            Gorev = DrUzanti.Str(r, "GOREV"),
            Adres = DrUzanti.Str(r, "ADRES"),
            KomOrani = DrUzanti.Ondalik(r, "KOMORANI"),
            Tipi = DrUzanti.Str(r, "TIPI"),
        }).ToList();
    }

    /// <summary>
    /// Follows the same insert-or-update pattern as TipKaydet, with the name as the only required
    /// field.
    /// </summary>
    public static int TemsilciKaydet(SatisTemsilci x)
    {
        var ad = Kirp(x.AdSoyad, 50);
        if (ad.Length == 0) throw new Exception("Ad soyad boş olamaz.");
        // An empty Tipi is saved as "TEMSİLCİ", the first entry of TemsilciTipleri, and every type
        // is cut to 10 characters.
        var p = new[] { ("@AD", (object)ad), ("@TEL", Kirp(x.Tel, 30)), ("@MAIL", Kirp(x.Email, 50)),
                        ("@GOR", Kirp(x.Gorev, 30)), ("@ADR", Kirp(x.Adres, 150)), ("@KOM", x.KomOrani),
                        ("@TIP", Kirp(x.Tipi.Length > 0 ? x.Tipi : "TEMSİLCİ", 10)),
                        ("@F", FirmaId), ("@S", SubeId), ("@U", UserId), ("@ID", x.Id) };
        if (x.Id <= 0)
        {
            var yeni = Convert.ToInt32(SpHelper.Skaler(
                @"INSERT INTO SATISTEMSILCI (FIRMAID, SUBEID, ADSOYAD, TEL, EMAIL, GOREV, ADRES, KOMORANI, TIPI, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @S, @AD, @TEL, @MAIL, @GOR, @ADR, @KOM, @TIP, 0, GETDATE(), @U); SELECT CAST(SCOPE_IDENTITY() AS INT)", p));
            LogServis.Ekle("SATISTEMSILCI", yeni, "Satış Temsilcisi Eklendi \\ " + ad);
            return yeni;
        }
        var log = LogServis.Izle("SATISTEMSILCI", "SATISTEMSILCIID", x.Id);
        SpHelper.SorguCalistir(
            @"UPDATE SATISTEMSILCI SET ADSOYAD=@AD, TEL=@TEL, EMAIL=@MAIL, GOREV=@GOR, ADRES=@ADR, KOMORANI=@KOM, TIPI=@TIP,
                     EDIT_DATE=GETDATE(), EDIT_USERID=@U
              WHERE SATISTEMSILCIID=@ID AND FIRMAID=@F", p);
        log.DuzeltLogla(null);
        return x.Id;
    }

    /// <summary>
    /// Soft delete with no usage check, unlike TipSil.
    /// </summary>
    public static void TemsilciSil(int id, string ad)
    {
        SpHelper.SorguCalistir(
            "UPDATE SATISTEMSILCI SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE SATISTEMSILCIID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        LogServis.Sil("SATISTEMSILCI", id, "Satış Temsilcisi Silindi \\ " + ad);
    }

    // ---- Proje Bloğu ----
    public static List<ProjeBlok> Bloklar(KayitDurum durum = KayitDurum.Aktif)
    {
        // Blocks are listed with their project name. The alias "B" makes SilKosul test the block
        // table's SIL column rather than the project's.
        var sql = @"SELECT B.PROJEBLOKID, ISNULL(B.PROJEID,0) PROJEID, ISNULL(P.GRUPADI,'') PROJEADI, ISNULL(B.BLOKADI,'') BLOKADI,
                      ISNULL(B.DAIRESAYISI,0) DAIRESAYISI, ISNULL(B.KATSAYISI,0) KATSAYISI, ISNULL(B.ACIKLAMA,'') ACIKLAMA
               FROM PROJEBLOK B WITH (NOLOCK)
               LEFT JOIN MUH_GRUP P WITH (NOLOCK) ON P.GRUPID=B.PROJEID
               WHERE B.FIRMAID=@F AND " + TanimServis.SilKosul(durum, "B") + @"
               ORDER BY P.GRUPADI, B.BLOKADI";
        var t = SpHelper.SorguTablo(sql, ("@F", FirmaId));
        return t.Rows.Cast<DataRow>().Select(r => new ProjeBlok
        {
            Id = DrUzanti.Tam(r, "PROJEBLOKID"),
            ProjeId = DrUzanti.Tam(r, "PROJEID"),
            ProjeAdi = DrUzanti.Str(r, "PROJEADI"),
            BlokAdi = DrUzanti.Str(r, "BLOKADI"),
            DaireSayisi = DrUzanti.Tam(r, "DAIRESAYISI"),
            KatSayisi = DrUzanti.Tam(r, "KATSAYISI"),
            Aciklama = DrUzanti.Str(r, "ACIKLAMA"),
        }).ToList();
    }

    /// <summary>
    /// Saves a block under a project and returns its id, using the same insert-or-update pattern.
    /// </summary>
    public static int BlokKaydet(ProjeBlok x)
    {
        var ad = Kirp(x.BlokAdi, 20);
        // The project is checked before the name, so a form missing both reports the project
        // first.
        if (x.ProjeId <= 0) throw new Exception("Proje seçin.");
        if (ad.Length == 0) throw new Exception("Blok no / adı boş olamaz.");
        var p = new[] { ("@P", (object)x.ProjeId), ("@AD", (object)ad), ("@DS", x.DaireSayisi), ("@KS", x.KatSayisi),
                        ("@ACK", Kirp(x.Aciklama, 50)), ("@F", FirmaId), ("@S", SubeId), ("@U", UserId), ("@ID", x.Id) };
        if (x.Id <= 0)
        {
            var yeni = Convert.ToInt32(SpHelper.Skaler(
                @"INSERT INTO PROJEBLOK (FIRMAID, SUBEID, PROJEID, BLOKADI, DAIRESAYISI, KATSAYISI, ACIKLAMA, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @S, @P, @AD, @DS, @KS, @ACK, 0, GETDATE(), @U); SELECT CAST(SCOPE_IDENTITY() AS INT)", p));
            LogServis.Ekle("PROJEBLOK", yeni, "Proje Bloğu Eklendi \\ " + ad);
            return yeni;
        }
        var log = LogServis.Izle("PROJEBLOK", "PROJEBLOKID", x.Id);
        SpHelper.SorguCalistir(
            @"UPDATE PROJEBLOK SET PROJEID=@P, BLOKADI=@AD, DAIRESAYISI=@DS, KATSAYISI=@KS, ACIKLAMA=@ACK, EDIT_DATE=GETDATE(), EDIT_USERID=@U
              WHERE PROJEBLOKID=@ID AND FIRMAID=@F", p);
        log.DuzeltLogla(null);
        return x.Id;
    }

    /// <summary>
    /// Soft delete: only SIL and the delete stamp change.
    /// </summary>
    public static void BlokSil(int id, string ad)
    {
        SpHelper.SorguCalistir(
            "UPDATE PROJEBLOK SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE PROJEBLOKID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        LogServis.Sil("PROJEBLOK", id, "Proje Bloğu Silindi \\ " + ad);
    }

    // ---- Projeye göre taşınmaz tipleri ----
    public static List<ProjeEmlakTip> ProjeTipleri(KayitDurum durum = KayitDurum.Aktif)
    {
        // Each row pairs a project with a property type and an optional operation group. The LEFT
        // JOINs keep rows whose project, group or type is gone, giving them empty names.
        var sql = @"SELECT X.PROJEEMLAKTIPID, ISNULL(X.PROJEID,0) PROJEID, ISNULL(P.GRUPADI,'') PROJEADI,
                      ISNULL(X.ISLEMGRUPID,0) ISLEMGRUPID, ISNULL(G.GRUPADI,'') ISLEMGRUPADI,
                      ISNULL(X.EMLAKTIPID,0) EMLAKTIPID, ISNULL(T.EMLAKTURU,'') EMLAKTURU,
                      ISNULL(X.AIDAT,0) AIDAT, ISNULL(X.DVZ,'') DVZ
               FROM PROJEEMLAKTIP X WITH (NOLOCK)
               LEFT JOIN MUH_GRUP P WITH (NOLOCK) ON P.GRUPID=X.PROJEID
               LEFT JOIN MUH_GRUP G WITH (NOLOCK) ON G.GRUPID=X.ISLEMGRUPID
               LEFT JOIN EMLAKTIP T WITH (NOLOCK) ON T.EMLAKTIPID=X.EMLAKTIPID
               WHERE X.FIRMAID=@F AND " + TanimServis.SilKosul(durum, "X") + @"
               ORDER BY P.GRUPADI, T.EMLAKTURU";
        var t = SpHelper.SorguTablo(sql, ("@F", FirmaId));
        return t.Rows.Cast<DataRow>().Select(r => new ProjeEmlakTip
        {
            Id = DrUzanti.Tam(r, "PROJEEMLAKTIPID"),
            ProjeId = DrUzanti.Tam(r, "PROJEID"),
            ProjeAdi = DrUzanti.Str(r, "PROJEADI"),
            IslemGrupId = DrUzanti.Tam(r, "ISLEMGRUPID"),
            IslemGrupAdi = DrUzanti.Str(r, "ISLEMGRUPADI"),
            EmlakTipId = DrUzanti.Tam(r, "EMLAKTIPID"),
            EmlakTuru = DrUzanti.Str(r, "EMLAKTURU"),
            Aidat = DrUzanti.Ondalik(r, "AIDAT"),
            Dvz = DrUzanti.Str(r, "DVZ"),
        }).ToList();
    }

    /// <summary>
    /// Project and type are required; the operation group is optional and is stored as NULL when it
    /// is zero.
    /// </summary>
    public static int ProjeTipKaydet(ProjeEmlakTip x)
    {
        if (x.ProjeId <= 0) throw new Exception("Proje seçin.");
        if (x.EmlakTipId <= 0) throw new Exception("Emlak tipi seçin.");
        var p = new (string, object)[] { ("@P", x.ProjeId), ("@G", Nul(x.IslemGrupId)), ("@T", x.EmlakTipId), ("@AIDAT", x.Aidat),
                        ("@DVZ", Kirp(x.Dvz, 5)), ("@F", FirmaId), ("@S", SubeId), ("@U", UserId), ("@ID", x.Id) };
        if (x.Id <= 0)
        {
            var yeni = Convert.ToInt32(SpHelper.Skaler(
                @"INSERT INTO PROJEEMLAKTIP (FIRMAID, SUBEID, PROJEID, ISLEMGRUPID, EMLAKTIPID, AIDAT, DVZ, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @S, @P, @G, @T, @AIDAT, @DVZ, 0, GETDATE(), @U); SELECT CAST(SCOPE_IDENTITY() AS INT)", p));
            // The log text uses the names carried on x, not names looked up from the database.
            LogServis.Ekle("PROJEEMLAKTIP", yeni, "Proje Emlak Tipi Eklendi \\ " + x.ProjeAdi + " \\ " + x.EmlakTuru);
            return yeni;
        }
        var log = LogServis.Izle("PROJEEMLAKTIP", "PROJEEMLAKTIPID", x.Id);
        SpHelper.SorguCalistir(
            @"UPDATE PROJEEMLAKTIP SET PROJEID=@P, ISLEMGRUPID=@G, EMLAKTIPID=@T, AIDAT=@AIDAT, DVZ=@DVZ, EDIT_DATE=GETDATE(), EDIT_USERID=@U
              WHERE PROJEEMLAKTIPID=@ID AND FIRMAID=@F", p);
        log.DuzeltLogla(null);
        return x.Id;
    }

    /// <summary>
    /// Soft delete with no check of other rows.
    /// </summary>
    public static void ProjeTipSil(int id, string ad)
    {
        SpHelper.SorguCalistir(
            "UPDATE PROJEEMLAKTIP SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE PROJEEMLAKTIPID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        LogServis.Sil("PROJEEMLAKTIP", id, "Proje Emlak Tipi Silindi \\ " + ad);
    }

    /// <summary>
    /// "Toplu Oluştur" — her projeye her taşınmaz tipinden bir satır. Aktif kayıt varsa yapılmaz.
    /// </summary>
    public static int ProjeTipOtomatikOlustur()
    {
        // Counts the active rows of the whole company; any such row blocks the bulk run, even a
        // single hand-made one.
        var mevcut = Convert.ToInt32(SpHelper.Skaler(
            "SELECT COUNT(*) FROM PROJEEMLAKTIP WITH (NOLOCK) WHERE FIRMAID=@F AND ISNULL(SIL,0)=0", ("@F", FirmaId)));
        if (mevcut > 0)
            throw new Exception("Toplu oluşturma işlemi daha önce yapılmış. Manuel ekleme yapın.");
        // Inserts one row for each active project (TIPID 7) and each active type, copying the
        // type's AIDAT and ADOVIZ. For example, 4 projects and 3 types give 12 rows. ISLEMGRUPID
        // is not filled in.
        var n = SpHelper.SorguCalistir(
            @"INSERT INTO PROJEEMLAKTIP (FIRMAID, SUBEID, PROJEID, EMLAKTIPID, AIDAT, DVZ, SIL, ADD_DATE, ADD_USERID)
              SELECT @F, @S, P.GRUPID, T.EMLAKTIPID, ISNULL(T.AIDAT,0), T.ADOVIZ, 0, GETDATE(), @U
              FROM MUH_GRUP P WITH (NOLOCK)
              CROSS JOIN EMLAKTIP T WITH (NOLOCK)
              WHERE P.FIRMAID=@F AND P.TIPID=7 AND ISNULL(P.SIL,0)=0
                AND T.FIRMAID=@F AND ISNULL(T.SIL,0)=0",
            ("@F", FirmaId), ("@S", SubeId), ("@U", UserId));
        // Logged under Id 0 because many rows were added; nothing is logged when the cross join
        // produced no rows.
        if (n > 0) LogServis.Ekle("PROJEEMLAKTIP", 0, $"Proje Emlak Tipleri Toplu Oluşturuldu \\ {n} kayıt");
        return n;
    }

    // ================================================================
    // ==================== GÖRÜŞME =====================================
    // ================================================================

    public static List<EmlakGorusme> Gorusmeler(DateTime t1, DateTime t2, KayitDurum durum)
    {
        // TARIH runs from @T1 up to, but not including, the day after @T2. With t1 on 1 March and
        // t2 on 31 March, any time on 31 March is included.
        var sql = @"SELECT G.*, ISNULL(P.GRUPADI,'') PROJEADI
               FROM EMLAKGORUSMELER G WITH (NOLOCK)
               LEFT JOIN MUH_GRUP P WITH (NOLOCK) ON P.GRUPID=G.PROJEID
               WHERE G.FIRMAID=@F AND " + TanimServis.SilKosul(durum, "G") + @" AND G.TARIH>=@T1 AND G.TARIH<DATEADD(day,1,@T2)
               ORDER BY G.TARIH DESC, G.EMLAKGORUSMELERID DESC";
        // Only the date parts are sent, so any time of day on t1 or t2 is ignored.
        var t = SpHelper.SorguTablo(sql, ("@F", FirmaId), ("@T1", t1.Date), ("@T2", t2.Date));
        return t.Rows.Cast<DataRow>().Select(GorusmeOku).ToList();
    }

    /// <summary>
    /// Returns null when the id does not exist or belongs to another company.
    /// </summary>
    public static EmlakGorusme GorusmeGetir(int id)
    {
        var t = SpHelper.SorguTablo(
            @"SELECT G.*, ISNULL(P.GRUPADI,'') PROJEADI FROM EMLAKGORUSMELER G WITH (NOLOCK)
              LEFT JOIN MUH_GRUP P WITH (NOLOCK) ON P.GRUPID=G.PROJEID
              WHERE G.EMLAKGORUSMELERID=@ID AND G.FIRMAID=@F", ("@ID", id), ("@F", FirmaId));
        return t.Rows.Count == 0 ? null : GorusmeOku(t.Rows[0]);
    }

    /// <summary>
    /// Shared by the list and single-record readers. A NULL TARIH reads as today, and a NULL SAAT
    /// stays null. The estate-agent name comes from the column ILGILIEMLKACI, the same column the
    /// insert and update write.
    /// </summary>
    private static EmlakGorusme GorusmeOku(DataRow r) => new()
    {
        Id = DrUzanti.Tam(r, "EMLAKGORUSMELERID"),
        Tarih = r["TARIH"] == DBNull.Value ? DateTime.Today : Convert.ToDateTime(r["TARIH"]),
        Saat = r["SAAT"] == DBNull.Value ? null : (TimeSpan)r["SAAT"],
        ArayanMusteriId = DrUzanti.Tam(r, "ARAYANMUSTERIID"),
        ArayanMusteri = DrUzanti.Str(r, "ARAYANMUSTERI"),
        Telefon = DrUzanti.Str(r, "TELEFON"), Email = DrUzanti.Str(r, "EMAIL"),
        Ulke = DrUzanti.Str(r, "ULKE"), Sehir = DrUzanti.Str(r, "SEHIR"),
        ProjeId = DrUzanti.Tam(r, "PROJEID"), ProjeAdi = DrUzanti.Str(r, "PROJEADI"),
        DaireId = DrUzanti.Tam(r, "DAIREID"), Daire = DrUzanti.Str(r, "DAIRE"),
        IlgiliPersonelId = DrUzanti.Tam(r, "ILGILIPERSONELID"), IlgiliPersonel = DrUzanti.Str(r, "ILGILIPERSONEL"),
        IlgiliEmlakciId = DrUzanti.Tam(r, "ILGILIEMLAKCIID"), IlgiliEmlakci = DrUzanti.Str(r, "ILGILIEMLKACI"),
        TransferVarMi = DrUzanti.Bool(r, "TRANSFERVARMI"), KonaklamaVarMi = DrUzanti.Bool(r, "KONAKLAMAVARMI"),
        VipMusteri = DrUzanti.Bool(r, "VIPMUSTERI"),
        ListeFiyati = DrUzanti.Ondalik(r, "LISTEFIYATI"),
        Doviz = DrUzanti.Str(r, "DOVIZ"),
        IndirimYuzde = DrUzanti.Ondalik(r, "INDIRIMYUZDE"),
        NetToplam = DrUzanti.Ondalik(r, "NETTOPLAM"),
        KomisyonOran = DrUzanti.Ondalik(r, "KOMISYONORAN"),
        KomisyonTutar = DrUzanti.Ondalik(r, "KOMISYONTUTAR"),
        MusteriNotu = DrUzanti.Str(r, "MUSTERINOTU"), EmlakciNotu = DrUzanti.Str(r, "EMLAKCINOTU"),
        GenelNot = DrUzanti.Str(r, "GENELNOT"),
    };

    /// <summary>
    /// Only the caller's name is required; every other field may be blank or zero.
    /// </summary>
    public static int GorusmeKaydet(EmlakGorusme x)
    {
        var musteri = Kirp(x.ArayanMusteri, 30);
        if (musteri.Length == 0) throw new Exception("Arayan müşteri adı boş olamaz.");
        // Link ids pass through Nul, so zero means no link, while the matching name columns keep
        // free text; a caller or agent can therefore be recorded by name alone.
        var p = new[] { ("@TARIH", (object)x.Tarih.Date), ("@SAAT", Nul(x.Saat)), ("@MID", Nul(x.ArayanMusteriId)),
                        ("@MUS", (object)musteri), ("@TEL", Kirp(x.Telefon, 30)), ("@MAIL", Kirp(x.Email, 50)),
                        ("@ULKE", Kirp(x.Ulke, 50)), ("@SEHIR", Kirp(x.Sehir, 30)),
                        ("@P", Nul(x.ProjeId)), ("@D", Nul(x.DaireId)), ("@DAIRE", Kirp(x.Daire, 30)),
                        ("@PID", Nul(x.IlgiliPersonelId)), ("@PER", Kirp(x.IlgiliPersonel, 50)),
                        ("@EID", Nul(x.IlgiliEmlakciId)), ("@EML", Kirp(x.IlgiliEmlakci, 50)),
                        ("@TRF", x.TransferVarMi), ("@KON", x.KonaklamaVarMi), ("@VIP", x.VipMusteri),
                        ("@LF", x.ListeFiyati), ("@DVZ", Kirp(x.Doviz, 5)), ("@IND", x.IndirimYuzde),
                        ("@NET", x.NetToplam), ("@KO", x.KomisyonOran), ("@KT", x.KomisyonTutar),
                        ("@MN", Kirp(x.MusteriNotu, 150)), ("@EN", Kirp(x.EmlakciNotu, 150)), ("@GN", Kirp(x.GenelNot, 150)),
                        ("@F", FirmaId), ("@S", SubeId), ("@U", UserId), ("@ID", x.Id) };
        if (x.Id <= 0)
        {
            var yeni = Convert.ToInt32(SpHelper.Skaler(
                @"INSERT INTO EMLAKGORUSMELER (FIRMAID, SUBEID, TARIH, SAAT, ARAYANMUSTERIID, ARAYANMUSTERI, TELEFON, EMAIL, ULKE, SEHIR,
                        PROJEID, DAIREID, DAIRE, ILGILIPERSONELID, ILGILIPERSONEL, ILGILIEMLAKCIID, ILGILIEMLKACI,
                        TRANSFERVARMI, KONAKLAMAVARMI, VIPMUSTERI, LISTEFIYATI, DOVIZ, INDIRIMYUZDE, NETTOPLAM,
                        KOMISYONORAN, KOMISYONTUTAR, MUSTERINOTU, EMLAKCINOTU, GENELNOT, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @S, @TARIH, @SAAT, @MID, @MUS, @TEL, @MAIL, @ULKE, @SEHIR, @P, @D, @DAIRE, @PID, @PER, @EID, @EML,
                        @TRF, @KON, @VIP, @LF, @DVZ, @IND, @NET, @KO, @KT, @MN, @EN, @GN, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)", p));
            LogServis.Ekle("EMLAKGORUSMELER", yeni, "Emlak Görüşmesi Eklendi \\ " + musteri);
            return yeni;
        }
        var log = LogServis.Izle("EMLAKGORUSMELER", "EMLAKGORUSMELERID", x.Id);
        SpHelper.SorguCalistir(
            @"UPDATE EMLAKGORUSMELER SET TARIH=@TARIH, SAAT=@SAAT, ARAYANMUSTERIID=@MID, ARAYANMUSTERI=@MUS, TELEFON=@TEL, EMAIL=@MAIL,
                     ULKE=@ULKE, SEHIR=@SEHIR, PROJEID=@P, DAIREID=@D, DAIRE=@DAIRE, ILGILIPERSONELID=@PID, ILGILIPERSONEL=@PER,
                     ILGILIEMLAKCIID=@EID, ILGILIEMLKACI=@EML, TRANSFERVARMI=@TRF, KONAKLAMAVARMI=@KON, VIPMUSTERI=@VIP,
                     LISTEFIYATI=@LF, DOVIZ=@DVZ, INDIRIMYUZDE=@IND, NETTOPLAM=@NET, KOMISYONORAN=@KO, KOMISYONTUTAR=@KT,
                     MUSTERINOTU=@MN, EMLAKCINOTU=@EN, GENELNOT=@GN, EDIT_DATE=GETDATE(), EDIT_USERID=@U
              WHERE EMLAKGORUSMELERID=@ID AND FIRMAID=@F", p);
        log.DuzeltLogla(null);
        return x.Id;
    }

    /// <summary>
    /// Soft delete; ad is used only in the log text.
    /// </summary>
    public static void GorusmeSil(int id, string ad)
    {
        SpHelper.SorguCalistir(
            "UPDATE EMLAKGORUSMELER SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE EMLAKGORUSMELERID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        LogServis.Sil("EMLAKGORUSMELER", id, "Emlak Görüşmesi Silindi \\ " + ad);
    }

    // ================================================================
    // ==================== KİRALAMA =====================================
    // ================================================================

    public static List<EmlakKira> Kiralar(DateTime t1, DateTime t2, KayitDurum durum)
    {
        // Uses the same inclusive date window as Gorusmeler; list rows come back without
        // instalments.
        var sql = KiraSelect + @"
          WHERE K.FIRMAID=@F AND " + TanimServis.SilKosul(durum, "K") + @" AND K.TARIH>=@T1 AND K.TARIH<DATEADD(day,1,@T2)
          ORDER BY K.TARIH DESC, K.EMLAKKIRALAMAID DESC";
        var t = SpHelper.SorguTablo(sql, ("@F", FirmaId), ("@T1", t1.Date), ("@T2", t2.Date));
        return t.Rows.Cast<DataRow>().Select(KiraOku).ToList();
    }

    /// <summary>
    /// Loads the contract and then its instalments. It returns null before the second query when
    /// the contract is missing or belongs to another company.
    /// </summary>
    public static EmlakKira KiraGetir(int id)
    {
        var t = SpHelper.SorguTablo(
            KiraSelect + " WHERE K.EMLAKKIRALAMAID=@ID AND K.FIRMAID=@F",
            ("@ID", id), ("@F", FirmaId));
        if (t.Rows.Count == 0) return null;
        var k = KiraOku(t.Rows[0]);
        k.Taksitler = KiraTaksitleri(id);
        return k;
    }

    /// <summary>
    /// A NULL TARIH falls back to today, while the start and end dates go through TarihOku and stay
    /// null when they are not set.
    /// </summary>
    private static EmlakKira KiraOku(DataRow r) => new()
    {
        Id = DrUzanti.Tam(r, "EMLAKKIRALAMAID"),
        Tarih = r["TARIH"] == DBNull.Value ? DateTime.Today : Convert.ToDateTime(r["TARIH"]),
        ProjeId = DrUzanti.Tam(r, "PROJEID"), DaireId = DrUzanti.Tam(r, "DAIREID"),
        ProjeAdi = DrUzanti.Str(r, "PROJEADI"), DaireAdi = DrUzanti.Str(r, "DAIREADI"),
        TapuDairesi = DrUzanti.Str(r, "TAPUDAIRESI"), Mahalle = DrUzanti.Str(r, "MAHALLE"),
        CaddeSokak = DrUzanti.Str(r, "CADDESOKAK"), DaireNo = DrUzanti.Str(r, "DAIRENO"),
        Kiralanan = DrUzanti.Str(r, "KIRALANAN"),
        KvId = DrUzanti.Tam(r, "KVID"), KvAdSoyad = DrUzanti.Str(r, "KVADSOYAD"), KvTcNo = DrUzanti.Str(r, "KVTCNO"),
        KvAdres = DrUzanti.Str(r, "KVADRES"), KvTelefon = DrUzanti.Str(r, "KVTELEFON"),
        KiraciId = DrUzanti.Tam(r, "KIRACIID"), KiraciAdSoyad = DrUzanti.Str(r, "KIRACIADSOYAD"), KiraciTcNo = DrUzanti.Str(r, "KIRACITCNO"),
        KiraciAdres = DrUzanti.Str(r, "KIRACIADRES"), KiraciTelefon = DrUzanti.Str(r, "KIRACITELEFON"),
        KiraBaslangic = TarihOku(r, "KIRABASLANGIC"), KiraBitis = TarihOku(r, "KIRABITIS"),
        SureAy = DrUzanti.Tam(r, "SUREAY"), AylikKira = DrUzanti.Ondalik(r, "AYLIKKIRABEDELI"),
        YillikKira = DrUzanti.Ondalik(r, "YILLIKKIRABEDELI"), KiraDoviz = DrUzanti.Str(r, "KIRADOVIZ"),
        Kapora = DrUzanti.Ondalik(r, "KAPORA"), EmlakKomisyon = DrUzanti.Ondalik(r, "EMLAKKOMISYON"),
        OdemeSekli = DrUzanti.Str(r, "ODEMESEKLI"), KullanimAmaci = DrUzanti.Str(r, "KULLANIMAMACI"),
        Durumu = DrUzanti.Str(r, "DURUMU"), Demirbaslar = DrUzanti.Str(r, "DEMIRBASLAR"),
        SozlesmeDurumu = DrUzanti.Str(r, "SOZLESMEDURUMU"), Aciklamalar = DrUzanti.Str(r, "ACIKLAMALAR"),
    };

    /// <summary>
    /// Filters only by contract id and orders by date, then id, so instalments on the same day keep
    /// their insert order.
    /// </summary>
    public static List<EmlakKiraTaksit> KiraTaksitleri(int kiraId) =>
        SpHelper.SorguTablo(
            @"SELECT EMLAKKIRATAKSITID, TARIH, ISNULL(ODEMETURU,'') ODEMETURU, ISNULL(ACIKLAMA,'') ACIKLAMA,
                     ISNULL(TUTAR,0) TUTAR, ISNULL(DOVIZ,'') DOVIZ, ISNULL(ODENDI,0) ODENDI, ISNULL(ODENENTUTAR,0) ODENENTUTAR,
                     ISNULL(ONCEHATIRLAT,0) ONCEHATIRLAT, ISNULL(SMSGITTI,0) SMSGITTI
              FROM EMLAKKIRATAKSIT WITH (NOLOCK) WHERE EMLAKKIRALAMAID=@ID ORDER BY TARIH, EMLAKKIRATAKSITID", ("@ID", kiraId))
            .Rows.Cast<DataRow>().Select(r => new EmlakKiraTaksit
            {
                Id = DrUzanti.Tam(r, "EMLAKKIRATAKSITID"),
                Tarih = r["TARIH"] == DBNull.Value ? DateTime.Today : Convert.ToDateTime(r["TARIH"]),
                OdemeTuru = DrUzanti.Str(r, "ODEMETURU"), Aciklama = DrUzanti.Str(r, "ACIKLAMA"),
                Tutar = DrUzanti.Ondalik(r, "TUTAR"), Doviz = DrUzanti.Str(r, "DOVIZ"),
                Odendi = DrUzanti.Bool(r, "ODENDI"), OdenenTutar = DrUzanti.Ondalik(r, "ODENENTUTAR"),
                OnceHatirlat = DrUzanti.Tam(r, "ONCEHATIRLAT"), SmsGitti = DrUzanti.Bool(r, "SMSGITTI"),
            }).ToList();

    /// <summary>
    /// Saves the contract, then replaces all of its instalments with x.Taksitler, and returns the
    /// contract id.
    /// </summary>
    public static int KiraKaydet(EmlakKira x)
    {
        // Either a tenant name or a tenant account is enough; a blank name with KiraciId 0 throws
        // before anything is written.
        if (Kirp(x.KiraciAdSoyad, 50).Length == 0 && x.KiraciId <= 0)
            throw new Exception("Kiracı ad soyad girin ya da kiracı hesabı seçin.");

        var p = new[] { ("@TARIH", (object)x.Tarih.Date), ("@P", Nul(x.ProjeId)), ("@D", Nul(x.DaireId)),
                        ("@TAPU", Kirp(x.TapuDairesi, 30)), ("@MAH", Kirp(x.Mahalle, 50)), ("@CAD", Kirp(x.CaddeSokak, 50)),
                        ("@DNO", Kirp(x.DaireNo, 30)), ("@KIR", Kirp(x.Kiralanan, 20)),
                        ("@KVID", Nul(x.KvId)), ("@KVAD", Kirp(x.KvAdSoyad, 50)), ("@KVTC", Kirp(x.KvTcNo, 11)),
                        ("@KVADR", Kirp(x.KvAdres, 250)), ("@KVTEL", Kirp(x.KvTelefon, 25)),
                        ("@KID", Nul(x.KiraciId)), ("@KAD", Kirp(x.KiraciAdSoyad, 50)), ("@KTC", Kirp(x.KiraciTcNo, 11)),
                        ("@KADR", Kirp(x.KiraciAdres, 250)), ("@KTEL", Kirp(x.KiraciTelefon, 25)),
                        ("@BAS", Nul(x.KiraBaslangic)), ("@BIT", Nul(x.KiraBitis)), ("@SURE", x.SureAy),
                        ("@AYLIK", x.AylikKira), ("@YILLIK", x.YillikKira), ("@DVZ", Kirp(x.KiraDoviz, 5)),
                        ("@KAPORA", x.Kapora), ("@KOM", x.EmlakKomisyon), ("@ODS", Kirp(x.OdemeSekli, 10)),
                        ("@KUL", Kirp(x.KullanimAmaci, 20)), ("@DUR", Kirp(x.Durumu, 50)), ("@DEM", Kirp(x.Demirbaslar, 500)),
                        ("@SOZ", Kirp(x.SozlesmeDurumu, 20)), ("@ACK", Kirp(x.Aciklamalar, 150)),
                        ("@F", FirmaId), ("@S", SubeId), ("@U", UserId), ("@ID", x.Id) };
        // Log label such as "Ali Veli \ 12"; Trim only removes blanks at the ends.
        var adSoyad = (Kirp(x.KiraciAdSoyad, 50) + " \\ " + x.DaireNo).Trim();
        if (x.Id <= 0)
        {
            // The id is assigned to x.Id rather than a local, which lets the instalment DELETE and
            // INSERTs below target the new contract.
            x.Id = Convert.ToInt32(SpHelper.Skaler(
                @"INSERT INTO EMLAKKIRALAMA (FIRMAID, SUBEID, TARIH, PROJEID, DAIREID, TAPUDAIRESI, MAHALLE, CADDESOKAK, DAIRENO, KIRALANAN,
                        KVID, KVADSOYAD, KVTCNO, KVADRES, KVTELEFON, KIRACIID, KIRACIADSOYAD, KIRACITCNO, KIRACIADRES, KIRACITELEFON,
                        KIRABASLANGIC, KIRABITIS, SUREAY, AYLIKKIRABEDELI, YILLIKKIRABEDELI, KIRADOVIZ, KAPORA, EMLAKKOMISYON,
                        ODEMESEKLI, KULLANIMAMACI, DURUMU, DEMIRBASLAR, SOZLESMEDURUMU, ACIKLAMALAR, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @S, @TARIH, @P, @D, @TAPU, @MAH, @CAD, @DNO, @KIR, @KVID, @KVAD, @KVTC, @KVADR, @KVTEL,
                        @KID, @KAD, @KTC, @KADR, @KTEL, @BAS, @BIT, @SURE, @AYLIK, @YILLIK, @DVZ, @KAPORA, @KOM,
                        @ODS, @KUL, @DUR, @DEM, @SOZ, @ACK, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)", p));
            LogServis.Ekle(KiraTablo, x.Id, "Kira Kontratı Eklendi \\ " + adSoyad);
        }
        else
        {
            var log = LogServis.Izle(KiraTablo, "EMLAKKIRALAMAID", x.Id);
            SpHelper.SorguCalistir(
                @"UPDATE EMLAKKIRALAMA SET TARIH=@TARIH, PROJEID=@P, DAIREID=@D, TAPUDAIRESI=@TAPU, MAHALLE=@MAH, CADDESOKAK=@CAD,
                         DAIRENO=@DNO, KIRALANAN=@KIR, KVID=@KVID, KVADSOYAD=@KVAD, KVTCNO=@KVTC, KVADRES=@KVADR, KVTELEFON=@KVTEL,
                         KIRACIID=@KID, KIRACIADSOYAD=@KAD, KIRACITCNO=@KTC, KIRACIADRES=@KADR, KIRACITELEFON=@KTEL,
                         KIRABASLANGIC=@BAS, KIRABITIS=@BIT, SUREAY=@SURE, AYLIKKIRABEDELI=@AYLIK, YILLIKKIRABEDELI=@YILLIK,
                         KIRADOVIZ=@DVZ, KAPORA=@KAPORA, EMLAKKOMISYON=@KOM, ODEMESEKLI=@ODS, KULLANIMAMACI=@KUL, DURUMU=@DUR,
                         DEMIRBASLAR=@DEM, SOZLESMEDURUMU=@SOZ, ACIKLAMALAR=@ACK, EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE EMLAKKIRALAMAID=@ID AND FIRMAID=@F", p);
            log.DuzeltLogla(null);
        }

        // Taksitler: eskisi silinir, yenisi yazılır.
        SpHelper.SorguCalistir("DELETE FROM EMLAKKIRATAKSIT WHERE EMLAKKIRALAMAID=@ID", ("@ID", x.Id));
        // Instalments get new ids on every save, and an empty list leaves the contract with none.
        // Each statement runs separately after the header has been saved.
        foreach (var ts in x.Taksitler)
            SpHelper.SorguCalistir(
                @"INSERT INTO EMLAKKIRATAKSIT (EMLAKKIRALAMAID, TARIH, ODEMETURU, ACIKLAMA, TUTAR, DOVIZ, ODENDI, ODENENTUTAR, ONCEHATIRLAT, SMSGITTI)
                  VALUES (@ID, @T, @OT, @ACK, @TUT, @DVZ, @OD, @ODT, @OH, @SMS)",
                ("@ID", x.Id), ("@T", ts.Tarih.Date), ("@OT", Kirp(ts.OdemeTuru, 30)), ("@ACK", Kirp(ts.Aciklama, 50)),
                ("@TUT", ts.Tutar), ("@DVZ", Kirp(ts.Doviz, 5)), ("@OD", ts.Odendi), ("@ODT", ts.OdenenTutar),
                ("@OH", ts.OnceHatirlat), ("@SMS", ts.SmsGitti));
        return x.Id;
    }

    /// <summary>
    /// Only the contract row is soft-deleted; its EMLAKKIRATAKSIT rows are left as they are.
    /// </summary>
    public static void KiraSil(int id, string ad)
    {
        SpHelper.SorguCalistir(
            "UPDATE EMLAKKIRALAMA SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE EMLAKKIRALAMAID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        LogServis.Sil(KiraTablo, id, "Kira Kontratı Silindi \\ " + ad);
    }

    /// <summary>Kira taksitleri — süre boyunca her ay için bir taksit satırı.</summary>
    public static List<EmlakKiraTaksit> KiraTaksitUret(EmlakKira k)
    {
        // Builds the list only and writes nothing; KiraKaydet stores it later.
        var l = new List<EmlakKiraTaksit>();
        // A duration of zero or less gives an empty list.
        if (k.SureAy <= 0) return l;
        // A start date in or before the year 2000, including the default value, counts as not set,
        // and the contract date is used instead.
        var t = k.KiraBaslangic is { Year: > 2000 } b ? b.Date : k.Tarih.Date;
        for (var i = 0; i < k.SureAy; i++)
        {
            // The first instalment falls on the start date and each later one a month after the
            // previous. For example, SureAy 3 from 15 January gives 15 January, 15 February and 15
            // March.
            if (i > 0) t = t.AddMonths(1);
            // Every row carries AylikKira, the contract currency, the payment type and the notes;
            // ids and payment fields keep the type's defaults.
            l.Add(new EmlakKiraTaksit
            {
                Tarih = t, OdemeTuru = k.OdemeSekli, Aciklama = k.Aciklamalar,
                Tutar = k.AylikKira, Doviz = k.KiraDoviz,
            });
        }
        return l;
    }

    // ================================================================
    // ==================== SATIŞ ========================================
    // ================================================================

    /// <summary>Aktif listede iptal edilmiş satışlar da görünür.</summary>
    public static List<EmlakSatis> Satislar(DateTime t1, DateTime t2, KayitDurum durum)
    {
        // The active list holds live sales (SIL 0) together with cancelled ones (-3). Pasif shows
        // -1, and any other KayitDurum shows everything else, such as soft-deleted -2 rows.
        var silKosul = durum switch
        {
            KayitDurum.Aktif => $"ISNULL(S.SIL,0) IN (0,{SatisIptalSil})",
            KayitDurum.Pasif => "ISNULL(S.SIL,0)=-1",
            _ => $"ISNULL(S.SIL,0) NOT IN (0,-1,{SatisIptalSil})",
        };
        var sql = SatisSelect + @"
          WHERE S.FIRMAID=@F AND " + silKosul + @" AND S.TARIH>=@T1 AND S.TARIH<DATEADD(day,1,@T2)
          ORDER BY S.TARIH DESC, S.EMLAKSATISID DESC";
        var t = SpHelper.SorguTablo(sql, ("@F", FirmaId), ("@T1", t1.Date), ("@T2", t2.Date));
        return t.Rows.Cast<DataRow>().Select(SatisOku).ToList();
    }

    /// <summary>
    /// Also loads instalments, commissions and apartment rows; the posting methods rely on this,
    /// for example to count instalments.
    /// </summary>
    public static EmlakSatis SatisGetir(int id)
    {
        const string Sql = SatisSelect + " WHERE S.EMLAKSATISID=@ID AND S.FIRMAID=@F";
        var t = SpHelper.SorguTablo(Sql, ("@ID", id), ("@F", FirmaId));
        if (t.Rows.Count == 0) return null;
        var s = SatisOku(t.Rows[0]);
        s.Taksitler = SatisTaksitleri(id);
        s.Komisyonlar = SatisKomisyonlari(id);
        s.DaireSatirlari = SatisDaireleri(id);
        return s;
    }

    /// <summary>
    /// Keeps SIL in Sil so a cancelled sale (-3) can be recognised. The income-account name comes
    /// from the GELIRHESAPADI alias of the EMLAKFIRMAHESAPID join.
    /// </summary>
    private static EmlakSatis SatisOku(DataRow r) => new()
    {
        Id = DrUzanti.Tam(r, "EMLAKSATISID"), SubeId = DrUzanti.Tam(r, "SUBEID"), Sil = DrUzanti.Tam(r, "SIL"),
        Tarih = r["TARIH"] == DBNull.Value ? DateTime.Today : Convert.ToDateTime(r["TARIH"]),
        KendiMulkumuz = DrUzanti.Bool(r, "KENDIMULKUMUZ"), KomDahil = DrUzanti.Bool(r, "KOMDAHIL"),
        SaticiHesapId = DrUzanti.Tam(r, "MULKSATICIHESAPID"), SaticiAltCariId = DrUzanti.Tam(r, "MULKSATICIALTCARIID"),
        SaticiHesapAdi = DrUzanti.Str(r, "SATICIHESAPADI"), SaticiAdSoyad = DrUzanti.Str(r, "SATICIADSOYAD"),
        SaticiAdres = DrUzanti.Str(r, "SATICIADRES"), SaticiTel = DrUzanti.Str(r, "SATICITEL"), SaticiEmail = DrUzanti.Str(r, "SATICIEMAIL"),
        AliciHesapId = DrUzanti.Tam(r, "ALICIHESAPID"), AliciAltCariId = DrUzanti.Tam(r, "ALICIALTCARIID"),
        AliciHesapAdi = DrUzanti.Str(r, "ALICIHESAPADI"), AliciAdSoyad = DrUzanti.Str(r, "ALICIADSOYAD"),
        AliciAdres = DrUzanti.Str(r, "ALICIADRES"), AliciTel = DrUzanti.Str(r, "ALICITEL"), AliciEmail = DrUzanti.Str(r, "ALICIEMAIL"),
        AliciDogumTarihi = TarihOku(r, "ALICIDOGUMTARIHI"), AliciVatNo = DrUzanti.Str(r, "ALICIVATNO"),
        AliciAnneAdi = DrUzanti.Str(r, "ALICIANNEADI"), AliciBabaAdi = DrUzanti.Str(r, "ALICIBABAADI"),
        IslemGrupId1 = DrUzanti.Tam(r, "ISLEMGRUPID1"), IslemGrupAdi = DrUzanti.Str(r, "ISLEMGRUPADI"),
        ProjeId = DrUzanti.Tam(r, "PROJEID"), DaireId = DrUzanti.Tam(r, "DAIREID"), DaireId2 = DrUzanti.Tam(r, "DAIREID2"), DaireId3 = DrUzanti.Tam(r, "DAIREID3"),
        ProjeAdi = DrUzanti.Str(r, "PROJEADI"), DaireAdi = DrUzanti.Str(r, "DAIREADI"), DaireAdi2 = DrUzanti.Str(r, "DAIREADI2"), DaireAdi3 = DrUzanti.Str(r, "DAIREADI3"),
        ProjeMah = DrUzanti.Str(r, "PROJEMAH"), ProjeAdaNo = DrUzanti.Str(r, "PROJEADANO"), ProjeParsel = DrUzanti.Str(r, "PROJEPARSEL"),
        BagimsizBolum = DrUzanti.Str(r, "BAGIMSIZBOLUM"), Kat = DrUzanti.Str(r, "KAT"), GmAcikAdres = DrUzanti.Str(r, "GMACIKADRES"),
        SatisTemsilciId = DrUzanti.Tam(r, "SATISTEMSILCIID"), SatisTemsilci = DrUzanti.Str(r, "SATISTEMSILCI"),
        SirketYetkilisi = DrUzanti.Str(r, "SIRKETYETKILISI"), AcentaHesapId = DrUzanti.Tam(r, "ACENTAHESAPID"),
        SatisNotlari = DrUzanti.Str(r, "SATISNOTLARI"), Daireler = DrUzanti.Str(r, "DAIRELER"),
        ListeFiyati = DrUzanti.Ondalik(r, "LISTEFIYATI"), Indirim = DrUzanti.Ondalik(r, "INDIRIM"), ReelFiyat = DrUzanti.Ondalik(r, "REELFIYAT"),
        Doviz = DrUzanti.Str(r, "DOVIZ"), Kur = DrUzanti.Ondalik(r, "KUR"),
        EmlakFirmaHesapId = DrUzanti.Tam(r, "EMLAKFIRMAHESAPID"), EmlakFirmaHesapAdi = DrUzanti.Str(r, "GELIRHESAPADI"),
        KomisyonOran = DrUzanti.Ondalik(r, "KOMISYONORAN"), KomisyonTutar = DrUzanti.Ondalik(r, "KOMISYONTUTAR"),
        AraciFirmaSahis = DrUzanti.Str(r, "ARACIFIRMASAHIS"), BeyazEsya = DrUzanti.Str(r, "BEYAZESYA"),
        EkstraTalep = DrUzanti.Str(r, "EKSTRATALEP"), Transfer = DrUzanti.Str(r, "TRANSFER"), BiletFiyati = DrUzanti.Ondalik(r, "BILETFIYATI"),
        TapuIskanEs = DrUzanti.Str(r, "TAPUISKANES"), TapuTarih = TarihOku(r, "TAPUTARIH"), TapudakiAd = DrUzanti.Str(r, "TAPUDAKIAD"),
        ElektrikAbonesi = DrUzanti.Str(r, "ELEKTRIKABONESI"), SigortaPolicesi = DrUzanti.Str(r, "SIGORTAPOLICESI"),
        TaksitSayisi = DrUzanti.Tam(r, "TAKSITSAYISI"), IlkTaksitVade = TarihOku(r, "ILKTAKSITVADE"), IlkTaksitTutar = DrUzanti.Ondalik(r, "ILKTAKSITTUTAR"),
        TaksitAciklama = DrUzanti.Str(r, "TAKSITACIKLAMA"), SonTaksitVade = TarihOku(r, "SONTAKSITVADE"),
        Muhasebelesti = DrUzanti.Tam(r, "MUHASEBELESTI"), MuhFisId = DrUzanti.Tam(r, "MUHFISID"), IptalFisId = DrUzanti.Tam(r, "IPTALFISID"),
        IptalTarih = TarihOku(r, "IPTALTARIH"), IptalAciklama = DrUzanti.Str(r, "IPTALACIKLAMA"), Ekleyen = DrUzanti.Str(r, "EKLEYEN"),
    };

    /// <summary>Satışın taksit satırları (EMLAKTAKSIT).</summary>
    public static List<EmlakTaksit> SatisTaksitleri(int satisId) =>
        SpHelper.SorguTablo(
            @"SELECT T.EMLAKTAKSITID, T.TARIH, ISNULL(T.TUR,'') TUR, ISNULL(T.ACIKLAMA,'') ACIKLAMA, ISNULL(T.TUTAR,0) TUTAR,
                     ISNULL(T.DOVIZ,'') DOVIZ, ISNULL(T.KUR,0) KUR, ISNULL(T.ODEMEHESAPID,0) ODEMEHESAPID, ISNULL(T.ODENDI,0) ODENDI,
                     ISNULL(H.ACIKLAMA, ISNULL(H.UNVANI,'')) HESAPADI
              FROM EMLAKTAKSIT T WITH (NOLOCK)
              LEFT JOIN MUH_HESAP H WITH (NOLOCK) ON H.HESAPID=T.ODEMEHESAPID
              WHERE T.EMLAKSATISID=@ID ORDER BY T.TARIH, T.EMLAKTAKSITID", ("@ID", satisId))
            .Rows.Cast<DataRow>().Select(r => new EmlakTaksit
            {
                Id = DrUzanti.Tam(r, "EMLAKTAKSITID"),
                Tarih = r["TARIH"] == DBNull.Value ? DateTime.Today : Convert.ToDateTime(r["TARIH"]),
                Tur = DrUzanti.Str(r, "TUR"), Aciklama = DrUzanti.Str(r, "ACIKLAMA"), Tutar = DrUzanti.Ondalik(r, "TUTAR"),
                Doviz = DrUzanti.Str(r, "DOVIZ"), Kur = DrUzanti.Ondalik(r, "KUR"),
                OdemeHesapId = DrUzanti.Tam(r, "ODEMEHESAPID"), OdemeHesapAdi = DrUzanti.Str(r, "HESAPADI"), Odendi = DrUzanti.Bool(r, "ODENDI"),
            }).ToList();

    /// <summary>Satışın komisyoncu satırları (EMLAKSATISKOM).</summary>
    public static List<EmlakSatisKom> SatisKomisyonlari(int satisId) =>
        SpHelper.SorguTablo(
            @"SELECT K.EMLAKSATISKOMID, ISNULL(K.KOMISYONCUID,0) KOMISYONCUID, ISNULL(K.ACIKLAMA,'') ACIKLAMA,
                     ISNULL(K.KOMISYONORAN,0) KOMISYONORAN, ISNULL(K.KOMISYONTUTAR,0) KOMISYONTUTAR,
                     ISNULL(H.ACIKLAMA, ISNULL(H.UNVANI,'')) HESAPADI
              FROM EMLAKSATISKOM K WITH (NOLOCK)
              LEFT JOIN MUH_HESAP H WITH (NOLOCK) ON H.HESAPID=K.KOMISYONCUID
              WHERE K.EMLAKSATISID=@ID ORDER BY K.EMLAKSATISKOMID", ("@ID", satisId))
            .Rows.Cast<DataRow>().Select(r => new EmlakSatisKom { Id = DrUzanti.Tam(r, "EMLAKSATISKOMID"), KomisyoncuId = DrUzanti.Tam(r, "KOMISYONCUID"),
                KomisyoncuAdi = DrUzanti.Str(r, "HESAPADI"), Aciklama = DrUzanti.Str(r, "ACIKLAMA"),
                Oran = DrUzanti.Ondalik(r, "KOMISYONORAN"), Tutar = DrUzanti.Ondalik(r, "KOMISYONTUTAR") })
            .ToList();

    /// <summary>Satışın daire satırları (EMLAKDAIRE) — her satır bir daire.</summary>
    public static List<EmlakDaire> SatisDaireleri(int satisId) =>
        SpHelper.SorguTablo(
            @"SELECT D.EMLAKDAIREID, ISNULL(D.PROJEID,0) PROJEID, ISNULL(D.DAIREID,0) DAIREID, ISNULL(D.SATICIHESAPID,0) SATICIHESAPID,
                     ISNULL(D.SATICIALTCARIID,0) SATICIALTCARIID, ISNULL(D.LISTEFIYATI,0) LISTEFIYATI, ISNULL(D.REELFIYATI,0) REELFIYATI,
                     ISNULL(D.DOVIZ,'') DOVIZ, ISNULL(D.KUR,0) KUR, ISNULL(D.KOMISYONORAN,0) KOMISYONORAN,
                     ISNULL(D.KOMISYONTUTAR,0) KOMISYONTUTAR, ISNULL(D.DAIREACIKLAMA,'') DAIREACIKLAMA,
                     ISNULL(P.GRUPADI,'') PROJEADI, ISNULL(G.GRUPADI,'') DAIREADI, LTRIM(RTRIM(ISNULL(G.GRUPKODU,''))) DAIREKODU,
                     ISNULL(H.ACIKLAMA, ISNULL(H.UNVANI,'')) HESAPADI
              FROM EMLAKDAIRE D WITH (NOLOCK)
              LEFT JOIN MUH_GRUP P WITH (NOLOCK) ON P.GRUPID=D.PROJEID
              LEFT JOIN MUH_GRUP G WITH (NOLOCK) ON G.GRUPID=D.DAIREID
              LEFT JOIN MUH_HESAP H WITH (NOLOCK) ON H.HESAPID=D.SATICIHESAPID
              WHERE D.EMLAKSATISID=@ID ORDER BY D.EMLAKDAIREID", ("@ID", satisId))
            .Rows.Cast<DataRow>().Select(r => new EmlakDaire
            {
                Id = DrUzanti.Tam(r, "EMLAKDAIREID"), ProjeId = DrUzanti.Tam(r, "PROJEID"), DaireId = DrUzanti.Tam(r, "DAIREID"),
                SaticiHesapId = DrUzanti.Tam(r, "SATICIHESAPID"), SaticiAltCariId = DrUzanti.Tam(r, "SATICIALTCARIID"),
                SaticiHesapAdi = DrUzanti.Str(r, "HESAPADI"), ListeFiyati = DrUzanti.Ondalik(r, "LISTEFIYATI"),
                ReelFiyati = DrUzanti.Ondalik(r, "REELFIYATI"), Doviz = DrUzanti.Str(r, "DOVIZ"), Kur = DrUzanti.Ondalik(r, "KUR"),
                KomisyonOran = DrUzanti.Ondalik(r, "KOMISYONORAN"), KomisyonTutar = DrUzanti.Ondalik(r, "KOMISYONTUTAR"),
                Aciklama = DrUzanti.Str(r, "DAIREACIKLAMA"),
                ProjeAdi = DrUzanti.Str(r, "PROJEADI"), DaireAdi = DrUzanti.Str(r, "DAIREADI"), DaireKodu = DrUzanti.Str(r, "DAIREKODU"),
            }).ToList();

    /// <summary>
    /// Steps run in this order: permission check, deriving the apartment fields, writing the
    /// header, rewriting the instalments and commissions, clearing the apartment status, rewriting
    /// the apartment rows, and finally marking them sold.
    /// </summary>
    public static int SatisKaydet(EmlakSatis x)
    {
        // An existing sale that is already posted (MUHASEBELESTI = 1) can be saved only by a user
        // with TamYetki; a missing row reads as 0 and passes.
        if (x.Id > 0 && Convert.ToInt32(SpHelper.Skaler("SELECT ISNULL(MUHASEBELESTI,0) FROM EMLAKSATIS WHERE EMLAKSATISID=@ID AND FIRMAID=@F", ("@ID", x.Id), ("@F", FirmaId)) ?? 0) == 1
            && !Oturum.Yetki.TamYetki)
            throw new Exception("Muhasebeleşmiş satış değiştirilemez (yalnız tam yetkili kullanıcı).");

        // Daire satırları varsa proje/daire alanları ve DAIRELER metni satırlardan, yoksa üç daire kutusundan oluşur.
        if (x.DaireSatirlari.Count > 0)
        {
            // The first apartment row sets the header project, and rows two and three fill
            // DaireId2 and DaireId3. Any further rows appear only in the Daireler text and in
            // EMLAKDAIRE.
            x.ProjeId = x.DaireSatirlari[0].ProjeId;
            x.DaireId = x.DaireSatirlari[0].DaireId;
            x.DaireId2 = x.DaireSatirlari.Count > 1 ? x.DaireSatirlari[1].DaireId : 0;
            x.DaireId3 = x.DaireSatirlari.Count > 2 ? x.DaireSatirlari[2].DaireId : 0;
            // Each row adds its code, or its name when the code is empty, and empty results are
            // dropped. For example, code "A-1", then an empty code with name "B2", give "A-1,B2".
            x.Daireler = string.Join(",", x.DaireSatirlari.Select(d => d.DaireKodu.Length > 0 ? d.DaireKodu : d.DaireAdi)
                .Where(s => s.Length > 0));
        }
        else
        {
            // Only boxes with both an id and a name count: (5,"A1"), (0,"X") and (7,"") give "A1".
            x.Daireler = string.Join(",", new[] { (x.DaireId, x.DaireAdi), (x.DaireId2, x.DaireAdi2), (x.DaireId3, x.DaireAdi3) }
                .Where(d => d.Item1 > 0 && d.Item2.Length > 0).Select(d => d.Item2));
        }
        // The last due date defaults to the latest instalment date; a value already set by the
        // caller is kept.
        if (x.SonTaksitVade == null && x.Taksitler.Count > 0) x.SonTaksitVade = x.Taksitler.Max(t => t.Tarih);
        // For example, ListeFiyati 0 with ReelFiyat 120000 stores 120000 as both prices.
        if (x.ListeFiyati <= 0) x.ListeFiyati = x.ReelFiyat;

        // @SIL keeps -3 for a cancelled sale and writes 0 for any other value. The cancellation
        // date and note are written only when the sale is cancelled, the date falling back to
        // today. The branch falls back to the session branch when the sale has none.
        var p = new (string, object)[]
        {
            ("@TARIH", x.Tarih.Date), ("@KENDI", x.KendiMulkumuz), ("@KOMDAHIL", x.KomDahil),
            ("@SH", Nul(x.SaticiHesapId)), ("@SAC", Nul(x.SaticiAltCariId)), ("@SAD", Kirp(x.SaticiAdSoyad, 80)), ("@SADR", Kirp(x.SaticiAdres, 200)), ("@STEL", Kirp(x.SaticiTel, 25)), ("@SMAIL", Kirp(x.SaticiEmail, 40)),
            ("@AH", Nul(x.AliciHesapId)), ("@AAC", Nul(x.AliciAltCariId)), ("@AAD", Kirp(x.AliciAdSoyad, 80)), ("@AADR", Kirp(x.AliciAdres, 200)), ("@ATEL", Kirp(x.AliciTel, 25)), ("@AMAIL", Kirp(x.AliciEmail, 40)),
            ("@ADOG", Nul(x.AliciDogumTarihi)), ("@AVAT", Kirp(x.AliciVatNo, 20)), ("@AANNE", Kirp(x.AliciAnneAdi, 20)), ("@ABABA", Kirp(x.AliciBabaAdi, 20)),
            ("@IG", Nul(x.IslemGrupId1)), ("@P", Nul(x.ProjeId)), ("@D1", Nul(x.DaireId)), ("@D2", Nul(x.DaireId2)), ("@D3", Nul(x.DaireId3)),
            ("@MAH", Kirp(x.ProjeMah, 20)), ("@ADA", Kirp(x.ProjeAdaNo, 10)), ("@PARSEL", Kirp(x.ProjeParsel, 10)),
            ("@BB", Kirp(x.BagimsizBolum, 20)), ("@KAT", Kirp(x.Kat, 10)), ("@GMADR", Kirp(x.GmAcikAdres, 200)),
            ("@TID", Nul(x.SatisTemsilciId)), ("@TEM", Kirp(x.SatisTemsilci, 50)), ("@YET", Kirp(x.SirketYetkilisi, 30)), ("@ACENTA", Nul(x.AcentaHesapId)),
            ("@LF", x.ListeFiyati), ("@IND", x.Indirim), ("@REEL", x.ReelFiyat), ("@NOT", Kirp(x.SatisNotlari, 150)),
            ("@GELIR", Nul(x.EmlakFirmaHesapId)), ("@KO", x.KomisyonOran), ("@KT", x.KomisyonTutar),
            ("@DVZ", Kirp(x.Doviz, 5)), ("@KUR", x.Kur), ("@TS", x.TaksitSayisi), ("@ILKV", Nul(x.IlkTaksitVade)), ("@ILKT", x.IlkTaksitTutar),
            ("@TACK", Kirp(x.TaksitAciklama, 250)), ("@SONV", Nul(x.SonTaksitVade)),
            ("@ARACI", Kirp(x.AraciFirmaSahis, 30)), ("@BEYAZ", Kirp(x.BeyazEsya, 20)), ("@EKSTRA", Kirp(x.EkstraTalep, 50)), ("@TRF", Kirp(x.Transfer, 50)), ("@BILET", x.BiletFiyati),
            ("@TAPUIS", Kirp(x.TapuIskanEs, 50)), ("@TAPUT", Nul(x.TapuTarih)), ("@TAPUAD", Kirp(x.TapudakiAd, 50)), ("@ELK", Kirp(x.ElektrikAbonesi, 30)), ("@SIG", Kirp(x.SigortaPolicesi, 30)),
            ("@DAIRELER", Kirp(x.Daireler, 150)), ("@SIL", x.Sil == SatisIptalSil ? SatisIptalSil : 0),
            ("@IPT", x.Sil == SatisIptalSil ? Nul(x.IptalTarih ?? DateTime.Today) : DBNull.Value), ("@IPTACK", x.Sil == SatisIptalSil ? Kirp(x.IptalAciklama, 50) : ""),
            ("@F", FirmaId), ("@S", x.SubeId > 0 ? x.SubeId : SubeId), ("@U", UserId), ("@ID", x.Id),
        };

        // Log label built from the buyer and the apartment list, for example "Ali Veli \ A-1,B2".
        var adSoyad = (Kirp(x.AliciAdSoyad, 80) + " \\ " + x.Daireler).Trim();
        if (x.Id <= 0)
        {
            // New sales start with MUHASEBELESTI 0. x.Id is set here so the child rows below use
            // the new id.
            x.Id = Convert.ToInt32(SpHelper.Skaler(
                @"INSERT INTO EMLAKSATIS (FIRMAID, SUBEID, TARIH, KENDIMULKUMUZ, KOMDAHIL, MULKSATICIHESAPID, MULKSATICIALTCARIID,
                        SATICIADSOYAD, SATICIADRES, SATICITEL, SATICIEMAIL, ALICIHESAPID, ALICIALTCARIID, ALICIADSOYAD, ALICIADRES,
                        ALICITEL, ALICIEMAIL, ALICIDOGUMTARIHI, ALICIVATNO, ALICIANNEADI, ALICIBABAADI, ISLEMGRUPID1, PROJEID,
                        DAIREID, DAIREID2, DAIREID3, PROJEMAH, PROJEADANO, PROJEPARSEL, BAGIMSIZBOLUM, KAT, GMACIKADRES,
                        SATISTEMSILCIID, SATISTEMSILCI, SIRKETYETKILISI, ACENTAHESAPID, LISTEFIYATI, INDIRIM, REELFIYAT, SATISNOTLARI,
                        EMLAKFIRMAHESAPID, KOMISYONORAN, KOMISYONTUTAR, DOVIZ, KUR, TAKSITSAYISI, ILKTAKSITVADE, ILKTAKSITTUTAR,
                        TAKSITACIKLAMA, SONTAKSITVADE, ARACIFIRMASAHIS, BEYAZESYA, EKSTRATALEP, TRANSFER, BILETFIYATI, TAPUISKANES,
                        TAPUTARIH, TAPUDAKIAD, ELEKTRIKABONESI, SIGORTAPOLICESI, DAIRELER, SIL, IPTALTARIH, IPTALACIKLAMA,
                        MUHASEBELESTI, ADD_DATE, ADD_USERID)
                  VALUES (@F, @S, @TARIH, @KENDI, @KOMDAHIL, @SH, @SAC, @SAD, @SADR, @STEL, @SMAIL, @AH, @AAC, @AAD, @AADR,
                        @ATEL, @AMAIL, @ADOG, @AVAT, @AANNE, @ABABA, @IG, @P, @D1, @D2, @D3, @MAH, @ADA, @PARSEL, @BB, @KAT, @GMADR,
                        @TID, @TEM, @YET, @ACENTA, @LF, @IND, @REEL, @NOT, @GELIR, @KO, @KT, @DVZ, @KUR, @TS, @ILKV, @ILKT,
                        @TACK, @SONV, @ARACI, @BEYAZ, @EKSTRA, @TRF, @BILET, @TAPUIS, @TAPUT, @TAPUAD, @ELK, @SIG, @DAIRELER,
                        @SIL, @IPT, @IPTACK, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)", p));
            LogServis.Ekle(SatisTablo, x.Id, "Emlak Satış Sözleşmesi Eklendi \\ " + adSoyad);
        }
        else
        {
            var log = LogServis.Izle(SatisTablo, "EMLAKSATISID", x.Id);
            // The update also rewrites SUBEID and SIL, so saving a cancelled card keeps or sets -3
            // and saving any other card writes 0.
            SpHelper.SorguCalistir(
                @"UPDATE EMLAKSATIS SET SUBEID=@S, TARIH=@TARIH, KENDIMULKUMUZ=@KENDI, KOMDAHIL=@KOMDAHIL, MULKSATICIHESAPID=@SH,
                         MULKSATICIALTCARIID=@SAC, SATICIADSOYAD=@SAD, SATICIADRES=@SADR, SATICITEL=@STEL, SATICIEMAIL=@SMAIL,
                         ALICIHESAPID=@AH, ALICIALTCARIID=@AAC, ALICIADSOYAD=@AAD, ALICIADRES=@AADR, ALICITEL=@ATEL, ALICIEMAIL=@AMAIL,
                         ALICIDOGUMTARIHI=@ADOG, ALICIVATNO=@AVAT, ALICIANNEADI=@AANNE, ALICIBABAADI=@ABABA, ISLEMGRUPID1=@IG,
                         PROJEID=@P, DAIREID=@D1, DAIREID2=@D2, DAIREID3=@D3, PROJEMAH=@MAH, PROJEADANO=@ADA, PROJEPARSEL=@PARSEL,
                         BAGIMSIZBOLUM=@BB, KAT=@KAT, GMACIKADRES=@GMADR, SATISTEMSILCIID=@TID, SATISTEMSILCI=@TEM,
                         SIRKETYETKILISI=@YET, ACENTAHESAPID=@ACENTA, LISTEFIYATI=@LF, INDIRIM=@IND, REELFIYAT=@REEL,
                         SATISNOTLARI=@NOT, EMLAKFIRMAHESAPID=@GELIR, KOMISYONORAN=@KO, KOMISYONTUTAR=@KT, DOVIZ=@DVZ, KUR=@KUR,
                         TAKSITSAYISI=@TS, ILKTAKSITVADE=@ILKV, ILKTAKSITTUTAR=@ILKT, TAKSITACIKLAMA=@TACK, SONTAKSITVADE=@SONV,
                         ARACIFIRMASAHIS=@ARACI, BEYAZESYA=@BEYAZ, EKSTRATALEP=@EKSTRA, TRANSFER=@TRF, BILETFIYATI=@BILET,
                         TAPUISKANES=@TAPUIS, TAPUTARIH=@TAPUT, TAPUDAKIAD=@TAPUAD, ELEKTRIKABONESI=@ELK, SIGORTAPOLICESI=@SIG,
                         DAIRELER=@DAIRELER, SIL=@SIL, IPTALTARIH=@IPT, IPTALACIKLAMA=@IPTACK, EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE EMLAKSATISID=@ID AND FIRMAID=@F", p);
            log.DuzeltLogla(null);
        }

        // ---- EMLAKTAKSIT ve EMLAKSATISKOM: eski satırlar silinip yeniden yazılır ----
        SpHelper.SorguCalistir("DELETE FROM EMLAKTAKSIT WHERE EMLAKSATISID=@ID", ("@ID", x.Id));
        // Each instalment is inserted on its own; an OdemeHesapId of zero stores a NULL payment
        // account.
        foreach (var t in x.Taksitler)
            SpHelper.SorguCalistir(
                @"INSERT INTO EMLAKTAKSIT (EMLAKSATISID, TARIH, TUR, ACIKLAMA, TUTAR, DOVIZ, KUR, ODEMEHESAPID, ODENDI)
                  VALUES (@ID, @T, @TUR, @ACK, @TUT, @DVZ, @KUR, @OH, @OD)",
                ("@ID", x.Id), ("@T", t.Tarih.Date), ("@TUR", Kirp(t.Tur, 10)), ("@ACK", Kirp(t.Aciklama, 250)),
                ("@TUT", t.Tutar), ("@DVZ", Kirp(t.Doviz, 5)), ("@KUR", t.Kur), ("@OH", Nul(t.OdemeHesapId)), ("@OD", t.Odendi));

        SpHelper.SorguCalistir("DELETE FROM EMLAKSATISKOM WHERE EMLAKSATISID=@ID", ("@ID", x.Id));
        // Commission rows are rewritten the same way; the header's commission rate and amount are
        // saved as given, not totalled from these rows.
        foreach (var k in x.Komisyonlar)
            SpHelper.SorguCalistir(
                @"INSERT INTO EMLAKSATISKOM (EMLAKSATISID, KOMISYONCUID, ACIKLAMA, KOMISYONORAN, KOMISYONTUTAR)
                  VALUES (@ID, @K, @ACK, @O, @T)",
                ("@ID", x.Id), ("@K", Nul(k.KomisyoncuId)), ("@ACK", Kirp(k.Aciklama, 50)), ("@O", k.Oran), ("@T", k.Tutar));

        // ---- EMLAKDAIRE — eski dairelerin durumu temizlenir, satırlar yeniden yazılır, sonra SATILDI işaretlenir ----
        DaireDurumIsaretle(x.Id, "");
        // At this point the header already holds the new DAIREID columns while EMLAKDAIRE still
        // holds the previous rows, so the clearing call above reached both the old rows and the
        // new header apartments.
        SpHelper.SorguCalistir("DELETE FROM EMLAKDAIRE WHERE EMLAKSATISID=@ID", ("@ID", x.Id));
        foreach (var d in x.DaireSatirlari)
            SpHelper.SorguCalistir(
                @"INSERT INTO EMLAKDAIRE (EMLAKSATISID, PROJEID, DAIREID, SATICIHESAPID, SATICIALTCARIID, LISTEFIYATI, REELFIYATI,
                                         DOVIZ, KUR, KOMISYONORAN, KOMISYONTUTAR, DAIREACIKLAMA)
                  VALUES (@ID, @P, @D, @SH, @SAC, @LF, @RF, @DVZ, @KUR, @KO, @KT, @ACK)",
                ("@ID", x.Id), ("@P", Nul(d.ProjeId)), ("@D", Nul(d.DaireId)), ("@SH", Nul(d.SaticiHesapId)), ("@SAC", Nul(d.SaticiAltCariId)),
                ("@LF", d.ListeFiyati), ("@RF", d.ReelFiyati), ("@DVZ", Kirp(d.Doviz, 5)), ("@KUR", d.Kur),
                ("@KO", d.KomisyonOran), ("@KT", d.KomisyonTutar), ("@ACK", Kirp(d.Aciklama, 150)));
        // Only a sale with Sil 0 marks its apartments SATILDI; a cancelled sale (-3) leaves them
        // cleared.
        DaireDurumIsaretle(x.Id, x.Sil == 0 ? "SATILDI" : "");
        return x.Id;
    }

    /// <summary>
    /// Sets DURUM on each company apartment linked to the sale, through EMLAKDAIRE rows or any of
    /// the three header columns. UNION removes repeats, and non-positive ids are skipped.
    /// </summary>
    private static void DaireDurumIsaretle(int satisId, string durum) =>
        SpHelper.SorguCalistir(
            @"UPDATE MUH_GRUP SET DURUM=@DURUM
              WHERE FIRMAID=@F AND GRUPID IN (
                    SELECT DAIREID FROM EMLAKDAIRE WHERE EMLAKSATISID=@ID AND ISNULL(DAIREID,0)>0
                    UNION SELECT DAIREID  FROM EMLAKSATIS WHERE EMLAKSATISID=@ID AND ISNULL(DAIREID,0)>0
                    UNION SELECT DAIREID2 FROM EMLAKSATIS WHERE EMLAKSATISID=@ID AND ISNULL(DAIREID2,0)>0
                    UNION SELECT DAIREID3 FROM EMLAKSATIS WHERE EMLAKSATISID=@ID AND ISNULL(DAIREID3,0)>0)",
            ("@DURUM", durum), ("@F", FirmaId), ("@ID", satisId));

    /// <summary>
    /// A posted sale is refused here even with TamYetki. Otherwise the apartment status is cleared
    /// first, then SIL becomes -2; instalment, commission and apartment rows stay in place.
    /// </summary>
    public static void SatisSil(int id, string ad)
    {
        if (Convert.ToInt32(SpHelper.Skaler("SELECT ISNULL(MUHASEBELESTI,0) FROM EMLAKSATIS WHERE EMLAKSATISID=@ID AND FIRMAID=@F", ("@ID", id), ("@F", FirmaId)) ?? 0) == 1)
            throw new Exception("Muhasebeleşmiş satış silinemez — önce Muhasebe → Entegrasyonu İptal Et.");
        DaireDurumIsaretle(id, "");
        SpHelper.SorguCalistir(
            "UPDATE EMLAKSATIS SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE EMLAKSATISID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        // ad is used only in the log text.
        LogServis.Sil(SatisTablo, id, "Emlak Satış Sözleşmesi Silindi \\ " + ad);
    }

    /// <summary>"Taksit Oluştur" — reel fiyat TAKSITSAYISI aylık taksite bölünür; ilk taksit tutarı girilmişse ilk taksit odur, kalan kuruş farkı son taksite eklenir.</summary>
    public static List<EmlakTaksit> SatisTaksitUret(EmlakSatis s)
    {
        var l = new List<EmlakTaksit>();
        var adet = s.TaksitSayisi;
        // A count of zero or less gives an empty list.
        if (adet <= 0) return l;
        // An empty currency defaults to "EURO".
        var doviz = s.Doviz.Length > 0 ? s.Doviz : "EURO";
        // The first due date follows the same year-2000 rule as the rental instalments, falling
        // back to the sale date.
        var vade = s.IlkTaksitVade is { Year: > 2000 } d ? d.Date : s.Tarih.Date;
        // With a first amount and more than one instalment, the rest is split evenly: ReelFiyat
        // 10000, IlkTaksitTutar 4000 and 3 instalments give 6000 / 2 = 3000 each. Otherwise the
        // whole price is split: 10000 / 3 rounds to 3333.33. Math.Round without a mode rounds
        // midpoints to even.
        var ortalama = s.IlkTaksitTutar > 0 && adet > 1 ? Math.Round((s.ReelFiyat - s.IlkTaksitTutar) / (adet - 1), 2) : Math.Round(s.ReelFiyat / adet, 2);
        var v = vade;
        for (var i = 0; i < adet; i++)
        {
            if (i > 0) v = v.AddMonths(1);
            // The first row takes IlkTaksitTutar when it is set. With a single instalment this
            // makes that row 4000 before the correction below.
            var tutar = i == 0 && s.IlkTaksitTutar > 0 ? s.IlkTaksitTutar : ortalama;
            // Descriptions are numbered, for example "Note (2/3)"; an empty TaksitAciklama leaves
            // "(2/3)" after Trim.
            l.Add(new EmlakTaksit { Tur = "TAKSİT", Tarih = v, Aciklama = $"{s.TaksitAciklama} ({i + 1}/{adet})".Trim(), Tutar = tutar, Doviz = doviz });
        }
        // The gap between the price and the sum goes to the last row. For example, 3 × 3333.33 =
        // 9999.99, so the last row becomes 3333.34; with one instalment and a 4000 first amount,
        // that single row becomes 10000.
        var fark = s.ReelFiyat - l.Sum(t => t.Tutar);
        if (fark != 0 && l.Count > 0) l[^1].Tutar += fark;   // kuruş farkı son taksite
        return l;
    }

    // ================================================================
    // ==================== ESKİ BELGELER ================================
    // ================================================================

    /// <summary>Satışa / kira kontratına eklenmiş eski belgeler; tablo yoksa boş liste.</summary>
    public static List<EmlakEskiBelge> EskiBelgeler(string tablo, int id)
    {
        // The table and key columns come from the fixed pairs in EskiBelgeTablo, so only those
        // names are put into the SQL text.
        var (tab, idKolon, anaKolon) = EskiBelgeTablo(tablo);
        // OBJECT_ID with type 'U' returns NULL when the dbo user table does not exist; the method
        // then returns an empty list without running the SELECT.
        var varMi = SpHelper.Skaler("SELECT OBJECT_ID('dbo." + tab + "','U')");
        if (varMi is null or DBNull) return new List<EmlakEskiBelge>();
        return SpHelper.SorguTablo(
            $@"SELECT {idKolon} ID, EKLEMEZAMANI, ISNULL(DOSYAADI,'') DOSYAADI, ISNULL(TURU,'') TURU
               FROM {tab} WITH (NOLOCK) WHERE {anaKolon}=@ID ORDER BY EKLEMEZAMANI", ("@ID", id))
            .Rows.Cast<DataRow>().Select(r => new EmlakEskiBelge
            {
                Id = DrUzanti.Tam(r, "ID"), EklemeZamani = TarihOku(r, "EKLEMEZAMANI"),
                DosyaAdi = DrUzanti.Str(r, "DOSYAADI"), Turu = DrUzanti.Str(r, "TURU"),
            }).ToList();
    }

    /// <summary>
    /// Returns the stored DOSYA bytes, or null when no row matches or the value is not a byte
    /// array.
    /// </summary>
    public static byte[] EskiBelgeIcerik(string tablo, int belgeId)
    {
        var (tab, idKolon, _) = EskiBelgeTablo(tablo);
        return SpHelper.Skaler($"SELECT DOSYA FROM {tab} WHERE {idKolon}=@ID", ("@ID", belgeId)) as byte[];
    }

    /// <summary>
    /// Removes the document row for good, unlike the SIL-based deletes elsewhere in this class.
    /// </summary>
    public static void EskiBelgeSil(string tablo, int belgeId)
    {
        var (tab, idKolon, _) = EskiBelgeTablo(tablo);
        SpHelper.SorguCalistir($"DELETE FROM {tab} WHERE {idKolon}=@ID", ("@ID", belgeId));
    }

    /// <summary>
    /// Any name other than KiraTablo, including SatisTablo or an unknown string, selects the sale
    /// document table.
    /// </summary>
    private static (string Tablo, string IdKolon, string AnaKolon) EskiBelgeTablo(string tablo) =>
        tablo == KiraTablo
            ? ("EMLAKKIRADOSYA", "EMLAKKIRADOSYAID", "EMLAKKIRALAMAID")
            : ("EMLAKDOSYA", "EMLAKDOSYAID", "EMLAKSATISID");

    // ================================================================
    // ==================== MUHASEBE ENTEGRASYONU =======================
    // ================================================================

    /// <summary>
    /// PRL_EMLAKSATIS_HESAPISL2'nin ürettiği satırlarla satış için muhasebe fişi yazar: fiş numarası FNMUH_FISNO_VER'den,
    /// satırlar MUH_HESAPISL'e, toplamlar PRE_MUHFISTOPLAM ile; borç/alacak farkı denge hesabına yazılır.
    /// </summary>
    public static int MuhasebeyeEntegreEt(int satisId)
    {
        // Reloads the sale through SatisGetir, so the checks below see stored data, including its
        // instalments.
        var s = SatisGetir(satisId) ?? throw new Exception("Satış bulunamadı.");
        // A sale that already holds a voucher id is refused, which stops a second posting.
        if (s.MuhFisId > 0) throw new Exception("Bu satış zaten muhasebeye entegre edilmiş.");
        // At least one instalment row is required before posting.
        if (s.Taksitler.Count == 0) throw new Exception("Satışta taksit yok — önce Taksit Bilgileri'nden ödeme planı oluşturun.");

        // The stored procedure builds the voucher lines from the sale; KENDIMIZIN is passed as 1
        // or 0 from KendiMulkumuz.
        var satirlar = SpHelper.SorguTablo(
            "EXEC dbo.PRL_EMLAKSATIS_HESAPISL2 @EMLAKSATISID=@ID, @KENDIMIZIN=@K",
            ("@ID", satisId), ("@K", s.KendiMulkumuz ? 1 : 0));
        // An empty result stops the posting before any header is written.
        if (satirlar.Rows.Count == 0) throw new Exception("Muhasebe satırı üretilemedi (proje/daire/hesap bilgilerini kontrol edin).");
        // Every line must carry a positive HESAPID. The check runs before the header is written,
        // so a failure here leaves no voucher.
        if (satirlar.Rows.Cast<DataRow>().Any(r => DrUzanti.Tam(r, "HESAPID") <= 0))
            throw new Exception("Satıcı / alıcı / gelir hesabı seçilmemiş satırlar var — sözleşmedeki hesapları kontrol edin.");

        // The header note is the instalment note, or the apartment name followed by "Satış
        // Sözleşmesi" when the note is empty.
        var aciklama = s.TaksitAciklama.Length > 0 ? s.TaksitAciklama : (s.DaireAdi + " Satış Sözleşmesi").Trim();
        // The header is written first because each line needs its FISID and the shared UUID.
        var (fisId, uuid) = FisBaslikYaz(s, s.Tarih, aciklama);

        // Local and foreign-currency totals are gathered while the lines are written; they size
        // the balancing line afterwards.
        decimal borc = 0, alacak = 0, dborc = 0, dalacak = 0;
        DataRow son = null;
        foreach (var r in satirlar.Rows.Cast<DataRow>())
        {
            borc += DrUzanti.Ondalik(r, "BORC");
            alacak += DrUzanti.Ondalik(r, "ALACAK");
            dborc += DrUzanti.Ondalik(r, "DBORC");
            dalacak += DrUzanti.Ondalik(r, "DALACAK");
            // Line fields come straight from the procedure's columns. MBDOVIZSATIS is passed as
            // the rate, and DAIREID lands in OZELKODID through the ozelKodId parameter.
            FisSatirYaz(fisId, uuid, DrUzanti.Tam(r, "HESAPID"), DrUzanti.Tam(r, "ALTCARIID"), DrUzanti.Tam(r, "ISLEMGRUPID1"),
                DrUzanti.Tam(r, "MASMERID"), TarihOku(r, "VADE"), DrUzanti.Str(r, "ACIKLAMA"),
                DrUzanti.Ondalik(r, "BORC"), DrUzanti.Ondalik(r, "ALACAK"), DrUzanti.Ondalik(r, "DBORC"), DrUzanti.Ondalik(r, "DALACAK"),
                DrUzanti.Ondalik(r, "MBDOVIZSATIS"), DrUzanti.Str(r, "DOVIZ"), DrUzanti.Tam(r, "PROJEID"), DrUzanti.Tam(r, "DAIREID"));
            // son keeps the last line; the balancing line copies its rate, currency, project and
            // apartment.
            son = r;
        }

        // Fark denge hesabına (DENGEHESABI → HESAPID) — fark yoksa veya hesap yoksa atlanır.
        var denge = DengeHesapId;
        // The local-currency gap is rounded to cents before the test. Debits of 1000.00 against
        // credits of 990.50 leave 9.50, written as a 9.50 credit on the balancing account; a 0.004
        // gap rounds to 0 and adds nothing. Foreign amounts on that line are the unrounded foreign
        // gap.
        if (Math.Round(borc - alacak, 2) != 0 && denge > 0 && son != null)
            FisSatirYaz(fisId, uuid, denge, 0, 0, 0, null, "SATIŞ FARKI",
                alacak > borc ? alacak - borc : 0, borc > alacak ? borc - alacak : 0,
                dalacak > dborc ? dalacak - dborc : 0, dborc > dalacak ? dborc - dalacak : 0,
                DrUzanti.Ondalik(son, "MBDOVIZSATIS"), DrUzanti.Str(son, "DOVIZ"),
                DrUzanti.Tam(son, "PROJEID"), DrUzanti.Tam(son, "DAIREID"));

        // PRE_MUHFISTOPLAM runs after every line exists and is keyed by the voucher UUID.
        SpHelper.SorguCalistir("EXEC dbo.PRE_MUHFISTOPLAM @FISUUID=@UUID", ("@UUID", uuid.ToString()));
        // Marks the sale as posted and stores the voucher id; this mark is what later blocks edits
        // without TamYetki and blocks deletes.
        SpHelper.SorguCalistir(
            "UPDATE EMLAKSATIS SET MUHASEBELESTI=1, MUHFISID=@FIS WHERE EMLAKSATISID=@ID AND FIRMAID=@F",
            ("@FIS", fisId), ("@ID", satisId), ("@F", FirmaId));
        LogServis.Ekle(SatisTablo, satisId, $"Emlak Satış Muhasebeye Entegre Edildi \\ FISID {fisId}");
        return fisId;
    }

    /// <summary>İptal için entegre fişin ters kayıtlı yeni bir fişi yazılır (eski fiş korunur).</summary>
    public static int IptalEntegreEt(int satisId)
    {
        // Requires a posted sale, no earlier cancellation voucher, and a sale saved as cancelled,
        // checked in that order.
        var s = SatisGetir(satisId) ?? throw new Exception("Satış bulunamadı.");
        if (s.MuhFisId <= 0) throw new Exception("Entegrasyon yapılmamış — iptal fişi oluşturulamaz.");
        if (s.IptalFisId > 0) throw new Exception("Bu satışın iptal fişi zaten oluşturulmuş.");
        if (!s.Iptal) throw new Exception("Satış iptal edilmemiş — önce kartta \"Satışı İptal Et\" işaretleyip kaydedin.");

        // The reversal copies the lines stored under the posted voucher rather than running the
        // procedure again, so it mirrors whatever that voucher holds now.
        var satirlar = SpHelper.SorguTablo("SELECT * FROM MUH_HESAPISL WITH (NOLOCK) WHERE FISID=@FIS", ("@FIS", s.MuhFisId));
        if (satirlar.Rows.Count == 0) throw new Exception("Entegre muhasebe fişinin satırları bulunamadı.");
        // The reversal is dated on the cancellation date, or today when none is set.
        var tarih = s.IptalTarih ?? DateTime.Today;
        // The header note is "IPT-" followed by the apartment list and the cancellation note.
        var (fisId, uuid) = FisBaslikYaz(s, tarih, ("IPT-" + s.Daireler + " " + s.IptalAciklama).Trim());
        // Debit and credit swap in both currencies: a line debiting 500 is written as a 500
        // credit. Each note gets the IPT- prefix, and rate, currency, project and OZELKODID are
        // copied as stored.
        foreach (var r in satirlar.Rows.Cast<DataRow>())
            FisSatirYaz(fisId, uuid, DrUzanti.Tam(r, "HESAPID"), DrUzanti.Tam(r, "ALTCARIID"), DrUzanti.Tam(r, "ISLEMGRUPID1"),
                DrUzanti.Tam(r, "MASMERID"), TarihOku(r, "VADE"), "IPT-" + DrUzanti.Str(r, "ACIKLAMA"),
                DrUzanti.Ondalik(r, "ALACAK"), DrUzanti.Ondalik(r, "BORC"), DrUzanti.Ondalik(r, "DALACAK"), DrUzanti.Ondalik(r, "DBORC"),
                DrUzanti.Ondalik(r, "KUR"), DrUzanti.Str(r, "DOVIZ"), DrUzanti.Tam(r, "PROJEID"), DrUzanti.Tam(r, "OZELKODID"));
        // Totals are refreshed for the new voucher's UUID only; the original voucher is left
        // untouched.
        SpHelper.SorguCalistir("EXEC dbo.PRE_MUHFISTOPLAM @FISUUID=@UUID", ("@UUID", uuid.ToString()));
        // MUHASEBELESTI stays 1 and IPTALFISID is set, so a second reversal is refused by the
        // check above.
        SpHelper.SorguCalistir(
            "UPDATE EMLAKSATIS SET MUHASEBELESTI=1, IPTALFISID=@FIS WHERE EMLAKSATISID=@ID AND FIRMAID=@F",
            ("@FIS", fisId), ("@ID", satisId), ("@F", FirmaId));
        LogServis.Ekle(SatisTablo, satisId, $"Emlak Satış İptali Muhasebeye Entegre Edildi \\ FISID {fisId}");
        return fisId;
    }

    /// <summary>Entegrasyon ve iptal fişlerini siler, satışın muhasebe işaretlerini kaldırır.</summary>
    public static void EntegrasyonuIptalEt(int satisId)
    {
        // Reloads the sale so both voucher ids are read from the database.
        var s = SatisGetir(satisId) ?? throw new Exception("Satış bulunamadı.");
        // At least one of the two voucher ids must be set.
        if (s.MuhFisId <= 0 && s.IptalFisId <= 0) throw new Exception("Bu satışın muhasebe entegrasyonu yok.");
        // PRE_MUHFISSIL is called with the voucher id sent as text and with empty UUID and
        // parameter strings. The vouchers are removed first; the sale's marks are cleared
        // afterwards.
        foreach (var fis in new[] { s.MuhFisId, s.IptalFisId }.Where(f => f > 0))
            SpHelper.SorguCalistir(
                "EXEC dbo.PRE_MUHFISSIL @FISUUID=@BOS1, @FISID=@FISID, @PARAMETRE=@BOS2",
                ("@BOS1", ""), ("@FISID", fis.ToString()), ("@BOS2", ""));
        // After this the sale can again be edited, deleted and posted anew.
        SpHelper.SorguCalistir(
            "UPDATE EMLAKSATIS SET MUHASEBELESTI=0, MUHFISID=NULL, IPTALFISID=NULL WHERE EMLAKSATISID=@ID AND FIRMAID=@F",
            ("@ID", satisId), ("@F", FirmaId));
        LogServis.Ekle(SatisTablo, satisId, "Emlak Satış Muhasebe Entegrasyonu İptal Edildi");
    }

    /// <summary>
    /// Gets a voucher number, inserts the MUH_FIS header under a fresh UUID, and returns the new id
    /// with that UUID for FisSatirYaz and PRE_MUHFISTOPLAM.
    /// </summary>
    private static (int FisId, Guid Uuid) FisBaslikYaz(EmlakSatis s, DateTime tarih, string aciklama)
    {
        // The number is requested for the session branch, type "Mahsup" and the date sent as
        // yyyy-MM-dd text, while the header below uses the sale's branch when that is positive.
        var ftip = SpHelper.Skaler("SELECT dbo.FNMUH_FISNO_VER(@SUBE, @TUR, @TARIH)",
            ("@SUBE", SubeId.ToString()), ("@TUR", "Mahsup"), ("@TARIH", tarih.ToString("yyyy-MM-dd")));
        var uuid = Guid.NewGuid();
        // The numeric literals in VALUES are fixed header codes, the same for every voucher
        // written here. ENTKAYNAK and ENTKAYNAKID link the voucher back to EMLAKSATIS and the sale
        // id. A null voucher number is stored as an empty string.
        var id = Convert.ToInt32(SpHelper.Skaler(
            @"INSERT INTO MUH_FIS (FIRMAID, SUBEID, TARIH, FISNO, FISTURID, FISTURU, MODULID, MODULEKRANID, FISDURUMID,
                     PROJEID, OZELKODID, ISLEMGRUPID1, DETAYLIENTEGRE, ACIKLAMA, BELGENO, ENTKAYNAKID, ENTKAYNAK, FISUUID,
                     SIL, ADD_DATE, ADD_USERID)
              VALUES (@F, @SUBE, @TARIH, @FISNO, 41, @TUR, 1, 1, 0, @P, @D, @IG, 1, @ACK, 'SATIS', @ID, 'EMLAKSATIS', @UUID,
                     0, GETDATE(), @U);
              SELECT CAST(SCOPE_IDENTITY() AS INT)",
            ("@F", FirmaId), ("@SUBE", s.SubeId > 0 ? s.SubeId : SubeId), ("@TARIH", tarih.Date), ("@FISNO", ftip as string ?? ""),
            ("@TUR", "Mahsup"), ("@P", Nul(s.ProjeId)), ("@D", Nul(s.DaireId)), ("@IG", Nul(s.IslemGrupId1)),
            ("@ACK", Kirp(aciklama, 150)), ("@ID", s.Id), ("@UUID", uuid), ("@U", UserId)));
        return (id, uuid);
    }

    /// <summary>
    /// Writes one MUH_HESAPISL line. TUTAR is borc + alacak and DTUTAR is dborc + dalacak, so a
    /// line debiting 500 stores TUTAR 500.
    /// </summary>
    private static void FisSatirYaz(int fisId, Guid uuid, int hesapId, int altCariId, int islemGrupId, int masMerId, DateTime? vade,
        string aciklama, decimal borc, decimal alacak, decimal dborc, decimal dalacak, decimal kur, string doviz,
        int projeId, int ozelKodId)
    {
        // An empty currency becomes "TL". Zero ids for sub-account, ISLEMGRUPID1, MASMERID,
        // project and OZELKODID are stored as NULL, while HESAPID is written as given.
        SpHelper.SorguCalistir(
            @"INSERT INTO MUH_HESAPISL (FISID, FISUUID, HESAPID, ALTCARIID, ISLEMGRUPID1, MASMERID, VADE, ACIKLAMA, DOVIZ, KUR,
                                       TUTAR, DTUTAR, BORC, ALACAK, DBORC, DALACAK, PROJEID, OZELKODID)
              VALUES (@FIS, @UUID, @H, @AC, @IG, @MM, @VADE, @ACK, @DVZ, @KUR, @TUT, @DTUT, @B, @A, @DB, @DA, @P, @OK)",
            ("@FIS", fisId), ("@UUID", uuid.ToString()), ("@H", hesapId), ("@AC", Nul(altCariId)), ("@IG", Nul(islemGrupId)), ("@MM", Nul(masMerId)),
            ("@VADE", Nul(vade)), ("@ACK", Kirp(aciklama, 150)), ("@DVZ", Kirp(doviz.Length > 0 ? doviz : "TL", 5)), ("@KUR", kur),
            ("@TUT", borc + alacak), ("@DTUT", dborc + dalacak), ("@B", borc), ("@A", alacak), ("@DB", dborc), ("@DA", dalacak),
            ("@P", Nul(projeId)), ("@OK", Nul(ozelKodId)));
    }

    // ================================================================
    // ==================== DURUM RAPORU ==================================
    // ================================================================

    public static List<EmlakDurumSatir> DurumRaporu(DateTime t1, DateTime t2, string doviz, bool raporDovizi)
    {
        // Dates and the company id reach the procedure as text. When raporDovizi is true the
        // currency argument is empty and RAPORDOVIZI is "EVET"; otherwise the trimmed currency and
        // "HAYIR" are sent. The commission account comes from Param.
        var t = SpHelper.SorguTablo(
            @"EXEC dbo.PRL_EMLAKDURUM_RAPOR @DOVIZ=@DVZ, @TARIH=@T1, @TARIH2=@T2, @FIRMAID=@F, @KOMHESABI=@KOM, @RAPORDOVIZI=@RD, @PARAMETRE=@P",
            ("@DVZ", raporDovizi ? "" : Kirp(doviz, 5)), ("@T1", t1.ToString("yyyy-MM-dd")), ("@T2", t2.ToString("yyyy-MM-dd")),
            ("@F", FirmaId.ToString()), ("@KOM", Kirp(Param(ParamKomGiderKodu, "653.01"), 20)),
            ("@RD", raporDovizi ? "EVET" : "HAYIR"), ("@P", ""));
        // Each returned row becomes one EmlakDurumSatir keyed by PROJEID, with the project name
        // taken from GRUPADI.
        return t.Rows.Cast<DataRow>().Select(r => new EmlakDurumSatir
        {
            ProjeId = DrUzanti.Tam(r, "PROJEID"), Proje = DrUzanti.Str(r, "GRUPADI"),
            ListeFiyati = DrUzanti.Ondalik(r, "LISTEFIYATI"), NetFiyat = DrUzanti.Ondalik(r, "NETFIYAT"),
            Komisyon = DrUzanti.Ondalik(r, "KOMISYON"), KomOdemeleri = DrUzanti.Ondalik(r, "KOMODEMELERI"),
            AliciBorc = DrUzanti.Ondalik(r, "ALICIBORC"), Tahsilat = DrUzanti.Ondalik(r, "TAHSILAT"),
            ToplamDaire = DrUzanti.Tam(r, "TOPLAMDAIRE"), Satilan = DrUzanti.Tam(r, "SATILAN"), Kalan = DrUzanti.Tam(r, "KALAN"),
        }).ToList();
    }

    // ================================================================
    // ==================== SABİT LİSTELER ================================
    // ================================================================

    public static readonly string[] TemsilciTipleri = { "TEMSİLCİ", "ACENTA", "EMLAK", "PERSONEL", "DİĞER", "REHBER" };
    /// <summary>
    /// Choice values for the rented-item field, which KiraKaydet stores cut to 20 characters.
    /// </summary>
    public static readonly string[] KiralananTurleri = { "DAİRE", "VİLLA", "DÜKKAN", "OTEL", "APART", "ARSA", "DİĞER" };
    /// <summary>
    /// Contract-status choices, which KiraKaydet stores cut to 20 characters.
    /// </summary>
    public static readonly string[] SozlesmeDurumlari = { "SÜRELİ", "SÜRESİZ", "BİTTİ", "İPTAL", "SATILDI", "DİĞER" };
    /// <summary>
    /// Payment-method choices. KiraKaydet stores the chosen value cut to 10 characters, and
    /// KiraTaksitUret copies it into each instalment's OdemeTuru.
    /// </summary>
    public static readonly string[] OdemeSekilleri = { "NAKİT", "BANKA", "KREDİ KARTI", "SENET", "DİĞER" };
    /// <summary>
    /// Usage choices, which KiraKaydet stores cut to 20 characters.
    /// </summary>
    public static readonly string[] KullanimAmaclari = { "MESKEN", "TİCARİ", "DİĞER" };
    /// <summary>
    /// Property-condition choices for the rental screen.
    /// </summary>
    public static readonly string[] MulkDurumlari = { "BOŞ", "EŞYALI", "MOBİLYALI", "BEYAZ EŞYALI", "İNŞAAT", "DİĞER" };
    /// <summary>
    /// "TAKSİT" is the Tur that SatisTaksitUret gives every generated row; SatisKaydet stores Tur
    /// cut to 10 characters.
    /// </summary>
    public static readonly string[] TaksitTurleri = { "TAKSİT", "ÖN ÖDEME" };
}
