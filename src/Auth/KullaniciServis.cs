/*
 * Reads and writes user accounts in NOVAUSER and their per-screen permission grid in NOVAUSERD,
 * and lists the branches, depots and screens that the editing form shows. Every query goes through
 * Tablo, Calistir or Skal, which take the connection string from Dize; FirmaNo supplies the firm
 * id. Both come from the session unless FirmaBaglami has opened a scope on the current thread, and
 * then they come from that scope. Permission columns come from the SatisYetkileri, IkYetkileri and
 * MatrisBitleri tables at the bottom, so adding an entry there changes the generated SQL. Optional
 * NOVAUSER columns are probed once per connection string and cached, so older databases skip flags
 * they lack.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Auth;

/// <summary>
/// NOVAUSER kullanı́cı hesaplarının veritabanı işlemleri (KullanicilarForm'a mı́ras) —
/// NOVAUSERD ekran-yetki matrisi de bu servisin içinde.
/// </summary>
public static class KullaniciServis
{
    /// <summary>
    /// Firm id whose EKRANLAR rows are read together with the current firm's rows in the screen
    /// queries.
    /// </summary>
    private const int KatalogFirma = 1;

    // — platform mı́rası —
    // Platform FirmaListesi'nden bir firma şifreleriyle oturum açınca Oturum.Kullanici/FirmaNo hâlâ
    // Masaüstü patronunun; aşağıdaki "yabancı" metodlar o FİRMANIN kendi ya FirmaNo'suna göre
    // çalışıyordu. Kapsam açıkken hepsi bu firmaya sapar.
    [System.ThreadStatic] private static FirmaBaglam _baglam;
    /// <summary>
    /// Opens a scope that sends every query and log call on this thread to the given firm and
    /// connection string. Disposing it restores the context that was active before, so nested
    /// scopes unwind correctly only when they are disposed in reverse order.
    /// </summary>
    public static IDisposable FirmaBaglami(int firmaId, string dize, string firmaKodu)
    {
        // Captured so the closure can restore the outer scope, or null, rather than always
        // clearing it.
        FirmaBaglam onceki = _baglam;
        _baglam = new FirmaBaglam { FirmaId = firmaId, Dize = dize, FirmaKodu = firmaKodu };
        return new Kapsam(() => _baglam = onceki);
    }
    private sealed class FirmaBaglam
    {
        public int FirmaId;
        public string Dize = "", FirmaKodu = "";
    }
    /// <summary>Platform kapsamı açık mı?  — KullaniciFormu o pencerelerde düzenlemeyi kapatır.</summary>
    public static bool YabanciFirma => _baglam != null;
    /// <summary>
    /// Firm id used in every WHERE clause: the scoped firm if a scope is open, otherwise the
    /// session user's firm.
    /// </summary>
    private static int FirmaNo => _baglam?.FirmaId ?? Oturum.Kullanici.FirmaId;
    /// <summary>
    /// Connection string for all helper calls; switching it is what makes a scope reach another
    /// firm's database.
    /// </summary>
    private static string Dize => _baglam?.Dize ?? Oturum.Dize;
    /// <summary>
    /// Runs the given action once per Dispose call; FirmaBaglami uses it to put the previous
    /// context back.
    /// </summary>
    private sealed class Kapsam : IDisposable
    {
        private readonly Action bitir;
        public Kapsam(Action bitir) => this.bitir = bitir;
        public void Dispose() => bitir();
    }
    /// <summary>
    /// These three wrappers bind Dize at call time, so a scope opened later still affects them.
    /// </summary>
    private static DataTable Tablo(string sql, params (string, object)[] p) => SpHelper.SorguTablo(Dize, sql, p);
    private static int Calistir(string sql, params (string, object)[] p) => SpHelper.SorguCalistir(Dize, sql, p);
    private static object Skal(string sql, params (string, object)[] p) => SpHelper.Skaler(Dize, sql, p);
    // Platform mirasinda devir defterine yazilir.
    private static void LogYaz(string tablo, string islem, int id, string aciklama)
    {
        // Inside a scope the entry goes to BayiServis under the scoped firm, with the NOVAUSER id
        // appended to the text, and the tablo and islem arguments are not used.
        if (_baglam != null) BayiServis.LogYaz(_baglam.FirmaId, "KULLANICI", aciklama + $" (NOVAUSER #{id})");
        else LogServis.Yaz(tablo, islem, aciklama, id);
    }

    // IK yetki bayrakları NOVAUSER'da 4 sütun — eski veritabanlarında olmayabilir; sessizce atlanır
    private static bool _ikKolonVar;
    /// <summary>
    /// Connection string that _ikKolonVar was computed for; a different Dize forces a new check.
    /// </summary>
    private static string _ikKolonDize;
    /// <summary>
    /// Returns true only when all four HR columns named in the query exist; any query error is
    /// cached as false.
    /// </summary>
    public static bool IkKolonlariVar()
    {
        // Cache hit: the answer is reused until Dize changes, for example when a scope to another
        // firm opens.
        if (_ikKolonDize == Dize) return _ikKolonVar;
        try
        {
            // COL_LENGTH is NULL for a missing column, so one absent column makes the result 0.
            object s = Skal("SELECT CASE WHEN COL_LENGTH('NOVAUSER','IKUCRETGOR') IS NOT NULL AND COL_LENGTH('NOVAUSER','IKOZELBILGI') IS NOT NULL AND COL_LENGTH('NOVAUSER','IKIZINONAY') IS NOT NULL AND COL_LENGTH('NOVAUSER','IKBORDROONAY') IS NOT NULL THEN 1 ELSE 0 END");
            _ikKolonVar = Convert.ToInt32(s ?? 0) == 1;
        }
        catch { _ikKolonVar = false; }
        _ikKolonDize = Dize;
        return _ikKolonVar;
    }

    /// <summary>
    /// CyvoDor — NOVAUSER sütun (yetki bayrağı) varlığı kontrolü; eski veritabanlarında olmayan bayrağı
    /// UPDATE/INSERT ile YAZMAMAK için sonuç önbelleğe alınır.
    /// </summary>
    private static readonly Dictionary<(string dize, string kolon), bool> _kolonVar = new();
    /// <summary>
    /// Tells whether NOVAUSER has the named column on the current connection; the answer is cached
    /// per (connection string, column) pair.
    /// </summary>
    public static bool NovaUserKolonVar(string kolon)
    {
        var anah = (Dize, kolon);
        // Only the dictionary access is locked; the database query runs outside the lock.
        lock (_kolonVar) if (_kolonVar.TryGetValue(anah, out bool c)) return c;
        bool var;
        // A missing column comes back as NULL, which Skal may return as null or DBNull; both count
        // as absent, and so does a failed query.
        try { var = Skal("SELECT COL_LENGTH('NOVAUSER', @K)", ("@K", kolon)) is not null and not DBNull; }
        catch { var = false; }
        lock (_kolonVar) _kolonVar[anah] = var;
        return var;
    }

    /// <summary>
    /// CyvoDor — NOVAUSER'a toplu yazılan bayraklar: SatisYetkileri + (kolonu olan) IkYetkileri + TAMYETKI.
    /// </summary>
    private static IEnumerable<string> TumBitler()
        => SatisYetkileri.Select(y => y.Kolon).Concat(IkYetkileri.Select(y => y.Kolon).Where(NovaUserKolonVar)).Append("TAMYETKI");
    /// <summary>Kullanı́cı listesi (kodu/ada göre) — TAM YETKİ bilgisi de dahil.</summary>
    public static DataTable Listele(string arama = null)
    {
        // Rows marked as deleted (SIL other than 0) are hidden; GOREVI and TAMYETKI are turned
        // into '' and 0 when they are NULL.
        string sql = @"SELECT NOVAUSERID, KODU, ADSOYAD, ISNULL(GOREVI,'') AS GOREVI, ISNULL(TAMYETKI,0) AS TAMYETKI
                       FROM NOVAUSER WITH (NOLOCK)
                       WHERE FIRMAID=@F AND ISNULL(SIL,0)=0";
        // The @A parameter is always sent but only used when a search term is given; " ali "
        // becomes "%ali%" and matches code or name.
        if (!string.IsNullOrWhiteSpace(arama))
            sql += " AND (KODU LIKE @A OR ADSOYAD LIKE @A)";
        sql += " ORDER BY KODU";
        return Tablo(sql, ("@F", FirmaNo), ("@A", "%" + (arama ?? "").Trim() + "%"));
    }

    // — Kullanı́cı kartı (düzenleme formunun modeli) ve yetki matrisi —

    /// <summary>Düzenleme formunda gösterilen kullanı́cı bilgisi.</summary>
    public sealed class Kart
    {
        /// <summary>
        /// DepId and GarsonId stay 0 when the column is absent or NULL; Ekle and Guncelle write 0
        /// back as NULL.
        /// </summary>
        public int Id, SubeId, DepoId, DepId, GarsonId;
        public string Kodu = "", AdSoyad = "", Gorevi = "", Departmani = "", Email = "", Adres = "", Ceptel = "";
        /// <summary>
        /// Case-insensitive so a flag is found whatever the case of the column name used as the
        /// key.
        /// </summary>
        public Dictionary<string, bool> Yetki = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Kullanı́cı kartı (NOVAUSER satırı + TAM YETKİ + tüm yazma yetkileri).</summary>
    public static Kart Getir(int id)
    {
        // Filtering on FIRMAID as well means an id from another firm gives no row and null is
        // returned.
        var dt = Tablo("SELECT * FROM NOVAUSER WITH (NOLOCK) WHERE FIRMAID=@F AND NOVAUSERID=@ID",
            ("@F", FirmaNo), ("@ID", id));
        if (dt.Rows.Count == 0) return null;
        // For DBNull values ToString() already gives "", so the text fields are never null.
        DataRow r = dt.Rows[0];
        var kart = new Kart
        {
            Id = id, Kodu = r["KODU"].ToString() ?? "", AdSoyad = r["ADSOYAD"].ToString() ?? "",
            Gorevi = r["GOREVI"].ToString() ?? "", Departmani = r["DEPARTMANI"].ToString() ?? "",
            Email = r["EMAIL"].ToString() ?? "", Adres = r["ADRES"].ToString() ?? "", Ceptel = r["CEPTEL"].ToString() ?? "",
            SubeId = r["SUBEID"] is DBNull ? 0 : Convert.ToInt32(r["SUBEID"]),
            DepoId = r["DEPOID"] is DBNull ? 0 : Convert.ToInt32(r["DEPOID"]),
            DepId = r.Table.Columns.Contains("DEPID") && r["DEPID"] is not DBNull ? Convert.ToInt32(r["DEPID"]) : 0,
            GarsonId = r.Table.Columns.Contains("GARSONID") && r["GARSONID"] is not DBNull ? Convert.ToInt32(r["GARSONID"]) : 0
        };
        // TumBitler lists only the HR columns that exist, so reading r[kolon] here does not hit a
        // missing column; a NULL flag reads as false.
        foreach (string kolon in TumBitler())
            kart.Yetki[kolon] = r[kolon] is not DBNull && Convert.ToBoolean(r[kolon]);
        return kart;
    }

    /// <summary>Mevcut kodlarda kod çakışması olup olmadı́ğını söyler (id verilirse o satı́r dı́şlanır).</summary>
    public static bool KodVar(string kodu, int haricId = 0) =>
        Convert.ToInt32(Skal(@"SELECT COUNT(*) FROM NOVAUSER WITH (NOLOCK)
              WHERE FIRMAID=@F AND KODU=@K AND ISNULL(SIL,0)=0 AND NOVAUSERID<>@H",
            ("@F", FirmaNo), ("@K", kodu.Trim()), ("@H", haricId)) ?? 0) > 0;

    /// <summary>Yeni kullanı́cı oluşturur (şifre de yazı́lı olarak kaydedilir); yeni NOVAUSERID döndürür.</summary>
    public static int Ekle(Kart kart, string sifre)
    {
        Kullanici u = Oturum.Kullanici;
        // The same array builds the column list and the value list below, so names and parameters
        // line up in position.
        var bitler = TumBitler().ToArray(); // satış + İK bayrakları + TAMYETKI
        string sql = $@"INSERT INTO NOVAUSER (FIRMAID, SUBEID, KODU, SIFRESI, ADSOYAD, DEPARTMANI, GOREVI,
                            EMAIL, ADRES, CEPTEL, DEPOID, DEPID, GARSONID, {string.Join(", ", bitler)}, ADD_DATE, ADD_USERID, SIL)
                        VALUES (@F, @SUBE, @KODU, @SIFRE, @AD, @DEP, @GOR, @EMAIL, @ADRES, @CEP, @DEPO, @RDEPID, @RGARSONID,
                            {string.Join(", ", bitler.Select(b => "@" + b))}, GETDATE(), @U, 0);
                        SELECT CAST(SCOPE_IDENTITY() AS INT)";
        // DepId and GarsonId of 0 are stored as NULL, not as 0.
        var p = new List<(string, object)>
        {
            ("@F", FirmaNo), ("@SUBE", kart.SubeId), ("@KODU", kart.Kodu.Trim()), ("@SIFRE", sifre),
            ("@AD", kart.AdSoyad.Trim()), ("@DEP", kart.Departmani), ("@GOR", kart.Gorevi),
            ("@EMAIL", kart.Email), ("@ADRES", kart.Adres), ("@CEP", kart.Ceptel), ("@DEPO", kart.DepoId),
            ("@U", u.NovaUserId), ("@RDEPID", kart.DepId > 0 ? kart.DepId : DBNull.Value),
            ("@RGARSONID", kart.GarsonId > 0 ? kart.GarsonId : DBNull.Value)
        };
        // A flag missing from kart.Yetki is written as 0.
        foreach (var k in bitler)
            p.Add(("@" + k, kart.Yetki.TryGetValue(k, out bool v) && v ? 1 : 0));
        // The batch ends with SELECT SCOPE_IDENTITY(), so Skal returns the new NOVAUSERID; a null
        // result becomes 0.
        int yeniId = Convert.ToInt32(Skal(sql, p.ToArray()) ?? 0);
        LogYaz("NOVAUSER", "KAYDET", yeniId, "Kullanıcı eklendi: " + kart.Kodu + " — " + kart.AdSoyad);
        return yeniId;
    }

    /// <summary>Var olan kullanı́cının kartı kaydedilir; şifre verilirse değişir, verilmezse eski şifre kalı́r.</summary>
    public static void Guncelle(Kart kart, string sifre)
    {
        // Session user recorded as EDIT_USERID even when a scope points at another firm.
        Kullanici u = Oturum.Kullanici;
        // — CyvoDor: Log_İzleme — kullanıcı/yetki düzenlendiğinde DÜZELT de düşer —
        LogIzleme izIzleme = _baglam == null ? LogServis.Izle("NOVAUSER", "NOVAUSERID", kart.Id) : null;
        var bitler = TumBitler().ToArray();
        // A blank or whitespace password leaves SIFRESI out of the SET list, so the stored
        // password is kept.
        string sifreKisim = string.IsNullOrWhiteSpace(sifre) ? "" : ", SIFRESI=@SIFRE";
        // Inside a scope DEPID and GARSONID are neither set nor sent as parameters.
        string depSatır = _baglam == null ? "DEPID=@RDEPID, GARSONID=@RGARSONID" : "";
        // The separator is added only when the DEPID part is present, so the SET list never gets
        // an empty item between two commas.
        string depSep = depSatır.Length > 0 ? ",\n                            " : "";
        string sql = $@"UPDATE NOVAUSER SET KODU=@KODU, ADSOYAD=@AD, DEPARTMANI=@DEP, GOREVI=@GOR,
                            EMAIL=@EMAIL, ADRES=@ADRES, CEPTEL=@CEP, DEPOID=@DEPO, SUBEID=@SUBE{depSep}{depSatır}{sifreKisim},
                            {string.Join(", ", bitler.Select(b => b + "=@" + b))},
                            EDIT_DATE=GETDATE(), EDIT_USERID=@U
                        WHERE NOVAUSERID=@ID AND FIRMAID=@F";
        var p = new List<(string, object)>
        {
            ("@ID", kart.Id), ("@F", FirmaNo), ("@KODU", kart.Kodu.Trim()), ("@AD", kart.AdSoyad.Trim()),
            ("@DEP", kart.Departmani), ("@GOR", kart.Gorevi), ("@EMAIL", kart.Email), ("@ADRES", kart.Adres),
            ("@CEP", kart.Ceptel), ("@DEPO", kart.DepoId), ("@SUBE", kart.SubeId), ("@U", u.NovaUserId)
        };
        // Adds the two parameters only when depSatır put their names into the SQL.
        if (_baglam == null)
        {
            p.Add(("@RDEPID", kart.DepId > 0 ? kart.DepId : DBNull.Value));
            p.Add(("@RGARSONID", kart.GarsonId > 0 ? kart.GarsonId : DBNull.Value));
        }
        if (sifreKisim.Length > 0) p.Add(("@SIFRE", sifre));
        foreach (var k in bitler)
            p.Add(("@" + k, kart.Yetki.TryGetValue(k, out bool v) && v ? 1 : 0));
        // FIRMAID in the WHERE clause means a card from another firm updates no row.
        Calistir(sql, p.ToArray());
        // When tracking ran it writes the DUZELT entry; otherwise the plain log notes whether the
        // password changed.
        if (izIzleme != null) izIzleme.DuzeltLogla(null);
        else LogYaz("NOVAUSER", "DUZELT", kart.Id, "Kullanıcı düzeltildi: " + kart.Kodu + " — " + kart.AdSoyad
            + (sifreKisim.Length > 0 ? " (şifre değişti)" : ""));
    }

    /// <summary>CyvoDor — kullanıcı silinir (kendi kullanıcısı silinmez).</summary>
    public static void Sil(int id, string kodu)
    {
        Kullanici u = Oturum.Kullanici;
        // Compared with the session user's id, whether or not a scope is open.
        if (id == u.NovaUserId) throw new InvalidOperationException("Kendi kullanıcınızı silemezsiniz.");
        // SIL=-2 + DEL_* + KODU bilinçli geçersiz kılınır — eski EXE ile uyum.
        Calistir(@"UPDATE NOVAUSER SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U, KODU='X'+KODU
              WHERE NOVAUSERID=@ID AND FIRMAID=@F", ("@ID", id), ("@F", FirmaNo), ("@U", u.NovaUserId));
        // The row is only marked, never removed: SIL becomes -2 and code "AHMET" becomes "XAHMET",
        // so Listele and KodVar no longer see it.
        LogYaz("NOVAUSER", "SIL", id, "Kullanıcı silindi: " + kodu);
    }

    /// <summary>Şube/depo açılır listeleri için basit liste.</summary>
    public static DataTable Subeler() =>
        Tablo("SELECT SUBEID, SUBEADI FROM SUBELER WITH (NOLOCK) WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 ORDER BY SUBEADI", ("@F", FirmaNo));
    /// <summary>
    /// Same pattern as Subeler: active depots of the current firm ordered by name, for drop-down
    /// lists.
    /// </summary>
    public static DataTable Depolar() =>
        Tablo("SELECT DEPOID, DEPOADI FROM DEPO WITH (NOLOCK) WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 ORDER BY DEPOADI", ("@F", FirmaNo));

    /// <summary>
    /// CyvoDor — matris ekranı listelerinde gösterilen ana modüller (katalog firması ve aktif firma):
    /// yalnızca firmada AKTİF olan modüller.
    /// </summary>
    public static DataTable Moduller() =>
        Tablo(@"SELECT E.EKRANID, E.EKRANADI FROM EKRANLAR E WITH (NOLOCK)
              WHERE E.FIRMAID IN (@F, @FIRMA) AND ISNULL(E.SIL,0)=0 AND E.ANAMODULMU=1 AND ISNULL(E.AKTIF,1)=1
                AND EXISTS (SELECT 1 FROM FIRMAMODUL M WITH (NOLOCK)
                            WHERE M.FIRMAID=@FIRMA AND M.EKRANID=E.EKRANID AND ISNULL(M.AKTIF,0)=1)
              ORDER BY E.EKRANSIRA", ("@F", KatalogFirma), ("@FIRMA", FirmaNo));

    /// <summary>
    /// CyvoDor — oturumdaki firmanin etkin modullerinin id kumesi.
    /// </summary>
    public static HashSet<int> AktifFirmaModulleri()
    {
        // Reads the session firm and calls SpHelper directly, so an open scope changes neither the
        // firm nor the connection here.
        var u = Oturum.Kullanici;
        DataTable t = SpHelper.SorguTablo(
            "SELECT EKRANID FROM FIRMAMODUL WITH (NOLOCK) WHERE FIRMAID=@F AND ISNULL(AKTIF,0)=1",
            ("@F", u.FirmaId));
        var set = new HashSet<int>();
        // Only ids with AKTIF=1 are added; a NULL AKTIF counts as inactive.
        foreach (DataRow r in t.Rows) set.Add(Convert.ToInt32(r["EKRANID"]));
        return set;
    }
    /// <summary>
    /// CyvoDor — bir ana modülün (ANAMODULMU=1) alt sayfaları (BAGLIMODULID=..), her biri ayrı satır.
    /// </summary>
    public static DataTable ModulEkranlari(int modulEkranId) =>
        Tablo(@"SELECT EKRANID, EKRANADI FROM EKRANLAR WITH (NOLOCK)
              WHERE FIRMAID IN (@F, @FIRMA) AND ISNULL(SIL,0)=0 AND ISNULL(ANAMODULMU,0)=0 AND ISNULL(AKTIF,1)=1
                AND BAGLIMODULID=@M
              ORDER BY EKRANSIRA, EKRANADI", ("@F", KatalogFirma), ("@FIRMA", FirmaNo), ("@M", modulEkranId));
    /// <summary>NOVAUSERD matrisini okur — EKRANID → tüm yetki bitleri.</summary>
    public static Dictionary<int, Dictionary<string, bool>> YetkiMatrisi(int novauserid)
    {
        // A user with no NOVAUSERD rows gives an empty dictionary.
        DataTable t = Tablo("SELECT * FROM NOVAUSERD WITH (NOLOCK) WHERE NOVAUSERID=@U", ("@U", novauserid));
        // Keyed by EKRANID; if two rows share a screen id, the later row overwrites the earlier
        // one.
        var dict = new Dictionary<int, Dictionary<string, bool>>();
        foreach (DataRow r in t.Rows)
        {
            // All eight MatrisBitleri keys are always filled, and a NULL value reads as false.
            var bits = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var (kolon, _) in MatrisBitleri)
                bits[kolon] = !(r[kolon] is DBNull) && Convert.ToBoolean(r[kolon]);
            dict[Convert.ToInt32(r["EKRANID"])] = bits;
        }
        return dict;
    }

    /// <summary>Tek bir ekran-yetki hücresi kaydedilir — satı́r yoksa oluşturulur (upsert).</summary>
    public static void YetkiYaz(int novauserid, int ekranId, string kolon, bool deger)
    {
        // kolon is inserted into the SQL text, so only the eight MatrisBitleri names get past this
        // check, matched without regard to case.
        if (!MatrisBitleri.Any(m => m.Kolon.Equals(kolon, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException("Bilinmeyen yetki kolonu: " + kolon); // UPDATE/INSERT'te SQL identifier olarak kullanı́ldı — allowlist şart
        // SubeId of the session user is written as SUBEID only when no scope is open.
        Kullanici u = Oturum.Kullanici;
        // — CyvoDor: platform mirasinda SUBEID kullanicinin kendi subesidir (baglam subquery) —
        bool yabanci = _baglam != null;
        // Example: kolon "SIL", deger true. If the row exists, only SIL is set to 1. If not, a row
        // is inserted where each CASE compares the column name, so SIL gets 1 and the other seven
        // bits get 0.
        Calistir($@"IF EXISTS (SELECT 1 FROM NOVAUSERD WHERE NOVAUSERID=@U AND EKRANID=@E)
                 UPDATE NOVAUSERD SET {kolon}=@D WHERE NOVAUSERID=@U AND EKRANID=@E;
               ELSE
                 INSERT INTO NOVAUSERD (NOVAUSERID, FIRMAID, SUBEID, EKRANID, EKRANAC, YENI, DUZELT, KAYDET, SIL, YAZDIR, RAPOR, LISTEGIRIS)
                 VALUES (@U, @F, {(yabanci ? "(SELECT SUBEID FROM NOVAUSER WHERE NOVAUSERID=@U)" : "@S")}, @E,
                     CASE WHEN '{kolon}'='EKRANAC'    THEN @D ELSE 0 END,
                     CASE WHEN '{kolon}'='YENI'       THEN @D ELSE 0 END,
                     CASE WHEN '{kolon}'='DUZELT'     THEN @D ELSE 0 END,
                     CASE WHEN '{kolon}'='KAYDET'     THEN @D ELSE 0 END,
                     CASE WHEN '{kolon}'='SIL'        THEN @D ELSE 0 END,
                     CASE WHEN '{kolon}'='YAZDIR'     THEN @D ELSE 0 END,
                     CASE WHEN '{kolon}'='RAPOR'      THEN @D ELSE 0 END,
                     CASE WHEN '{kolon}'='LISTEGIRIS' THEN @D ELSE 0 END);",
            ("@U", novauserid), ("@E", ekranId), ("@D", deger ? 1 : 0), ("@F", FirmaNo), ("@S", u.SubeId));
    }

    /// <summary>Tüm etkin ekranlar için NOVAUSERD satı́rı oluşturulur (eksik olanlar, daha önce var olanlara dokunulmaz).</summary>
    public static int ModulEkranlariEkle(int novauserid)
    {
        // Session branch is used for SUBEID only outside a scope, as in YetkiYaz.
        Kullanici u = Oturum.Kullanici;
        // Same SUBEID rule as YetkiYaz: inside a scope the target user's own branch is used.
        bool yabanci = _baglam != null;
        // Gives every grant bit 1 for each active, undeleted screen of the catalog firm and the
        // current firm that the user has no row for yet. Main and sub screens are both included,
        // and FIRMAMODUL is not checked. Existing rows keep their values, and Calistir's result is
        // returned.
        return Calistir($@"INSERT INTO NOVAUSERD (NOVAUSERID, FIRMAID, SUBEID, EKRANID, EKRANAC, YENI, DUZELT, KAYDET, SIL, YAZDIR, RAPOR, LISTEGIRIS)
              SELECT @U, @F, {(yabanci ? "(SELECT SUBEID FROM NOVAUSER WHERE NOVAUSERID=@U)" : "@S")}, E.EKRANID, 1, 1, 1, 1, 1, 1, 1, 1
              FROM EKRANLAR E WITH (NOLOCK)
              WHERE E.FIRMAID IN (@KF, @F) AND ISNULL(E.SIL,0)=0 AND ISNULL(E.AKTIF,1)=1
                AND NOT EXISTS (SELECT 1 FROM NOVAUSERD D WHERE D.NOVAUSERID=@U AND D.EKRANID=E.EKRANID)",
            ("@U", novauserid), ("@F", FirmaNo), ("@S", u.SubeId), ("@KF", KatalogFirma));
    }

    /// <summary>Mevcut NOVAUSERD yetkilerinden bir ya da tümü sıfırlanır (tür: "YENI" / "DUZELT" / "SIL" / "TUMU").</summary>
    public static void YetkileriKaldir(int novauserid, string tur)
    {
        // Only the listed type names are accepted, so the SET text is built from fixed strings;
        // "TUMU" sets all eight bits to 0.
        string kolonlar = tur switch
        {
            "YENI"   => "YENI=0",
            "DUZELT" => "DUZELT=0",
            "SIL"    => "SIL=0",
            "TUMU"   => string.Join(", ", MatrisBitleri.Select(m => m.Kolon + "=0")),
            _        => throw new ArgumentException("Bilinmeyen tür: " + tur)
        };
        // Filters only on NOVAUSERID, so the user's rows for every screen are changed.
        Calistir("UPDATE NOVAUSERD SET " + kolonlar + " WHERE NOVAUSERID=@U", ("@U", novauserid));
    }

    /// <summary>Bir kullanı́cı diğerinin TÜM matris satı́rlarını alı́r (kopyala-yapı́ştı́r).</summary>
    public static void YetkileriKopyala(int hedefId, int kaynakId)
    {
        // Deletes first, then copies, so the target ends with exactly the source's rows, including
        // the source's FIRMAID and SUBEID; a source with no rows leaves the target with none.
        Calistir(@"DELETE FROM NOVAUSERD WHERE NOVAUSERID=@HEDEF;
              INSERT INTO NOVAUSERD (NOVAUSERID, FIRMAID, SUBEID, EKRANID, EKRANAC, YENI, DUZELT, KAYDET, SIL, YAZDIR, RAPOR, LISTEGIRIS)
              SELECT @HEDEF, FIRMAID, SUBEID, EKRANID, EKRANAC, YENI, DUZELT, KAYDET, SIL, YAZDIR, RAPOR, LISTEGIRIS
              FROM NOVAUSERD WITH (NOLOCK) WHERE NOVAUSERID=@KAYNAK", ("@HEDEF", hedefId), ("@KAYNAK", kaynakId));
        // Logged against the target user's id, with the source id in the text.
        LogYaz("NOVAUSERD", "KAYDET", hedefId, $"Ekran yetkileri {kaynakId} numaralı kullanıcıdan kopyalandı");
    }

    /// <summary>
    /// Sağ taraftaki 15 özel satış yetkisi — NOVAUSER tablosunda ayrı sütunlar (sütun adı → arayüzdeki yazı).
    /// </summary>
    public static readonly (string Kolon, string Ad)[] SatisYetkileri =
    {
        ("KAPALISATIS", "Kapanmış Satışları Görebilir"),
        ("FIYAT123", "Fiyat Seçeneklerini Kullanabilir (1.2.3. fiyat gibi)"),
        ("OZELFIYAT", "Anlık Özel Fiyat verebilir"),
        ("FIYATDEGISTIR", "Stok Fiyat Listesini Güncelleyebilir"),
        ("RESIMDEGISTIR", "Stok / Manav Resimlerini Değiştirebilir"),
        ("RESIMURUNSEC", "TUŞ Grubuna Stok Seçebilir"),
        ("INDIRIMVER", "Satış İndirim Verebilir"),
        ("KASAGOREBILIR", "Günlük Kasayı Görebilir"),
        ("SATISIPTAL", "Kapanmış Satışı İptal edebilir"),
        ("SATISDUZELT", "Kapanmış Satışı Düzeltebilir"),
        ("SERBESTDEPO", "Depo Seçimi yapabilir"),
        ("TUTARSALINDIRIM", "Tutarsal İndirim Verebilir"),
        ("SATIRSIL", "Satır Silebilir"),
        ("ISLEMMENU", "İşlem Menüye Girebilir"),
        ("IKYETKI", "Sadece Kendi Kasa / Satışlarını Görebilir")
    };

    /// <summary>
    /// Sağ alt İK (İnsan Kaynakları) tablosu — NOVAUSER'daki İK yetki sütunları
    /// (eski veritabanlarında olmayan sütunlar yazılırken atlanır).
    /// </summary>
    public static readonly (string Kolon, string Ad)[] IkYetkileri =
    {
        ("IKUCRETGOR", "Personel Ücretlerini Görebilir / Değiştirebilir"),
        ("IKOZELBILGI", "Özel Nitelikli Bilgileri Görebilir (sağlık, engellilik, kan grubu, özel belgeler — KVKK)"),
        ("IKIZINYONETICI", "İzin Taleplerini YÖNETİCİ Olarak Onaylayabilir (1. kademe)"),
        ("IKIZINONAY", "İzin Taleplerini İK Olarak Onaylayabilir (2. kademe — son onay)"),
        ("IKBORDROONAY", "Bordro Onaylayabilir / Kilitleyebilir"),
        ("IKONAYGERI", "Onaylı Bordronun Onayını KALDIRABİLİR (geri alma)"),
        ("IKDONEMGERI", "Çalışma Dönemini KAPANMIŞ (onaylı) Aylara Alabilir / kapanmış ayı yeniden hesaplayabilir")
    };

    /// <summary>NOVAUSERD ekran-yetki bitlerinin sütun adları ve Türkçe açı́klamaları.</summary>
    public static readonly (string Kolon, string Ad)[] MatrisBitleri =
    {
        ("EKRANAC", "Ekran Açabilir"),
        ("YENI", "Kayıt Ekleyebilir"),
        ("DUZELT", "Düzeltebilir"),
        ("KAYDET", "Kayıt Yapabilir"),
        ("SIL", "Silebilir"),
        ("YAZDIR", "Yazdırabilir"),
        ("RAPOR", "Rapor Alabilir"),
        ("LISTEGIRIS", "Listeden Giriş Yapabilir")
    };
}
