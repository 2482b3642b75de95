/*
 * Stores and loads, for the session's firm, site definitions, day-code definitions, monthly
 * per-person day cells, monthly rate overrides and payments, each query filtered by FIRMAID. Yukle
 * builds an IkHakedisVeri for one year, month and site, and Doldur can fill its empty cells from
 * an attendance grid or a shift plan. Hesap turns one person's cells, overrides and payments into
 * a totals row. Kaydet writes the cells and overrides back in one transaction by deleting and
 * reinserting the rows of the loaded staff. Definitions and payments are soft-deleted with SIL=-2,
 * and a cached column check gates every use of IK_PERSONEL.PROJEID.
 */
using Microsoft.Data.SqlClient;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using System.Data;

namespace ElmeMex.Masaustu.IK;

public static class IkHakedisServis
{
    /// <summary>
    /// Both ids are read from Oturum.Kullanici on every access, so queries always use the current
    /// session's firm and user.
    /// </summary>
    private static int FirmaId => Oturum.Kullanici.FirmaId;
    private static int UserId => Oturum.Kullanici.NovaUserId;

    /// <summary>
    /// Null becomes empty, then the value is trimmed and cut to n characters, e.g. "  abcdef " with
    /// n=3 gives "abc".
    /// </summary>
    private static string Kirp(string? s, int n)
    {
        s = (s ?? "").Trim();
        return s.Length <= n ? s : s[..n];
    }
    /// <summary>
    /// A value that is empty after trimming becomes DBNull, so the column gets NULL rather than an
    /// empty string.
    /// </summary>
    private static object NulStr(string? s, int n) => Kirp(s, n) is { Length: > 0 } x ? x : DBNull.Value;
    /// <summary>
    /// Dates in year 1900 or earlier are stored as NULL, and any time of day is dropped.
    /// </summary>
    private static object Nul(DateTime? t) => t.HasValue && t.Value.Year > 1900 ? t.Value.Date : DBNull.Value;
    private static object NulD(decimal? d) => (object?)d ?? DBNull.Value;

    /// <summary>Ödeme türü — Excel ile aynı rakamlar.</summary>
    public static readonly (int Kod, string Ad)[] OdemeTurleri =
    [
        (1, "Bankadan"), (2, "Elden"), (3, "Avans"),
    ];
    /// <summary>
    /// Unknown codes come back as their number, e.g. 4 gives "4"; these names must stay in step
    /// with OdemeTurleri.
    /// </summary>
    public static string OdemeTurAdi(int t) => t switch { 1 => "Bankadan", 2 => "Elden", 3 => "Avans", _ => t.ToString() };

    // ======================================================================
    //  Şantiyeler
    // ======================================================================

    public static List<IkProje> Projeler(KayitDurum durum = KayitDurum.Aktif) =>
        SpHelper.SorguTablo($@"SELECT J.*,
                  {(PersonelProjeKolonuVar() ? "(SELECT COUNT(*) FROM IK_PERSONEL P WITH (NOLOCK) WHERE P.FIRMAID=J.FIRMAID AND P.PROJEID=J.IK_PROJEID AND ISNULL(P.SIL,0)=0)" : "0")} PSAYI
             FROM IK_PROJE J WITH (NOLOCK) WHERE J.FIRMAID=@F AND {Satis.TanimServis.SilKosul(durum, "J")} ORDER BY J.KODU, J.ADI",
            ("@F", FirmaId)).Rows.Cast<DataRow>().Select(r => new IkProje
            {
                Id = r.Tam("IK_PROJEID"), Kodu = r.Str("KODU"), Adi = r.Str("ADI"), Adres = r.Str("ADRES"),
                Baslangic = r["BASLANGIC"] is DBNull ? null : Convert.ToDateTime(r["BASLANGIC"]),
                Bitis = r["BITIS"] is DBNull ? null : Convert.ToDateTime(r["BITIS"]),
                Sorumlu = r.Str("SORUMLU"), Aciklama = r.Str("ACIKLAMA"), PersonelSayisi = r.Tam("PSAYI"),
            }).ToList();

    /// <summary>
    /// Inserts when Id is zero or less, otherwise updates; returns the record's key either way.
    /// </summary>
    public static int ProjeKaydet(IkProje x)
    {
        var ad = Kirp(x.Adi, 100);
        // Adi is trimmed and cut to 100 characters before this check, so a name made only of
        // spaces is rejected.
        if (ad.Length == 0) throw new Exception("Şantiye / proje adı boş olamaz.");
        (string, object)[] p =
        {
            ("@KOD", NulStr(x.Kodu, 20)), ("@AD", ad), ("@ADR", NulStr(x.Adres, 250)),
            ("@B", Nul(x.Baslangic)), ("@E", Nul(x.Bitis)), ("@SOR", NulStr(x.Sorumlu, 100)),
            ("@ACK", NulStr(x.Aciklama, 250)), ("@F", FirmaId), ("@U", UserId), ("@ID", x.Id),
        };
        // The same parameter array serves both statements; the insert does not use @ID.
        if (x.Id <= 0)
        {
            // SCOPE_IDENTITY runs in the same batch as the INSERT, so it returns this row's new
            // key.
            var id = Convert.ToInt32(SpHelper.Skaler(
                @"INSERT INTO IK_PROJE (FIRMAID, KODU, ADI, ADRES, BASLANGIC, BITIS, SORUMLU, ACIKLAMA, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @KOD, @AD, @ADR, @B, @E, @SOR, @ACK, 0, GETDATE(), @U); SELECT CAST(SCOPE_IDENTITY() AS INT)", p));
            LogServis.Ekle("IK_PROJE", id, "Şantiye / Proje Eklendi \\ " + ad);
            return id;
        }
        // Izle runs before the UPDATE and DuzeltLogla after it, so the log can see both the old
        // and the new row; swapping them would lose the change record.
        var log = LogServis.Izle("IK_PROJE", "IK_PROJEID", x.Id);
        SpHelper.SorguCalistir(
            @"UPDATE IK_PROJE SET KODU=@KOD, ADI=@AD, ADRES=@ADR, BASLANGIC=@B, BITIS=@E, SORUMLU=@SOR, ACIKLAMA=@ACK, EDIT_DATE=GETDATE(), EDIT_USERID=@U
              WHERE IK_PROJEID=@ID AND FIRMAID=@F", p);
        log.DuzeltLogla();
        return x.Id;
    }

    /// <summary>
    /// Refuses when the PersonelSayisi held by the object is above zero; Projeler puts 0 there when
    /// IK_PERSONEL has no PROJEID column.
    /// </summary>
    public static void ProjeSil(IkProje x)
    {
        if (x.PersonelSayisi > 0)
            throw new Exception($"Bu şantiyede varsayılan olarak {x.PersonelSayisi} personel var — önce sicil kartlarından değiştirin.");
        SpHelper.SorguCalistir("UPDATE IK_PROJE SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE IK_PROJEID=@ID AND FIRMAID=@F", ("@U", UserId), ("@ID", x.Id), ("@F", FirmaId));
        LogServis.Sil("IK_PROJE", x.Id, "Şantiye / Proje Silindi \\ " + x.Adi);
    }

    /// <summary>IK_PERSONEL.PROJEID kolonu var mı.</summary>
    private static bool? _projeKolon;
    /// <summary>
    /// Holds the Oturum.Dize that the cached _projeKolon answer belongs to; when Dize changes, the
    /// column is checked again.
    /// </summary>
    private static string? _projeKolonDize;
    public static bool PersonelProjeKolonuVar()
    {
        // The cached answer is reused only while Oturum.Dize is the same as when it was cached.
        if (_projeKolon.HasValue && _projeKolonDize == Oturum.Dize) return _projeKolon.Value;
        var var = false;
        // COL_LENGTH gives NULL when the column is missing; a failing query also counts as
        // missing, and that false answer is cached too.
        try { var o = SpHelper.Skaler("SELECT COL_LENGTH('dbo.IK_PERSONEL','PROJEID')"); var = o != null && o is not DBNull; } catch { }
        _projeKolon = var; _projeKolonDize = Oturum.Dize;
        return var;
    }

    /// <summary>Personelin varsayılan şantiyesi (kolon yoksa 0).</summary>
    public static int PersonelProje(int personelId)
    {
        // Returns 0 for a non-positive id or a missing column; ISNULL and ?? 0 turn a NULL site or
        // a null result into 0.
        if (personelId <= 0 || !PersonelProjeKolonuVar()) return 0;
        return Convert.ToInt32(SpHelper.Skaler("SELECT ISNULL(PROJEID,0) FROM IK_PERSONEL WITH (NOLOCK) WHERE IK_PERSONELID=@P AND FIRMAID=@F", ("@P", personelId), ("@F", FirmaId)) ?? 0);
    }

    public static void PersonelProjeYaz(int personelId, int projeId)
    {
        if (personelId <= 0 || !PersonelProjeKolonuVar()) return;
        // A projeId of zero or less clears the default site to NULL.
        SpHelper.SorguCalistir("UPDATE IK_PERSONEL SET PROJEID=@J WHERE IK_PERSONELID=@P AND FIRMAID=@F", ("@J", projeId > 0 ? (object)projeId : DBNull.Value), ("@P", personelId), ("@F", FirmaId));
    }

    // ======================================================================
    //  Hakediş kodu tanımları
    // ======================================================================

    /// <summary>Varsayılan hakediş kodları (renk ARGB biçiminde).</summary>
    private static readonly (string K, string A, decimal G, decimal U, int R)[] VarsayilanKodlar =
    {
        ("X",  "Tam Gün",          1m,   1m, System.Drawing.Color.FromArgb(37, 99, 235).ToArgb()),
        ("Y",  "Yarım Gün",        0.5m, 0.5m, System.Drawing.Color.FromArgb(217, 119, 6).ToArgb()),
        ("O",  "Çalışmadı / Tatil", 0m,  0m, System.Drawing.Color.FromArgb(100, 116, 139).ToArgb()),
        ("R",  "Raporlu",           0m,  0m, System.Drawing.Color.FromArgb(219, 39, 119).ToArgb()),
        ("ÜS", "Ücretsiz İzin",     0m,  0m, System.Drawing.Color.FromArgb(124, 58, 237).ToArgb()),
        ("Üİ", "Ücretli İzin",      0m,  1m, System.Drawing.Color.FromArgb(13, 148, 136).ToArgb()),
    };

    /// <summary>
    /// Seeds the six default codes only when active codes are requested and the firm has neither
    /// active nor deleted codes, so a firm that deleted all its codes is not reseeded.
    /// </summary>
    public static List<IkHakedisKod> Kodlar(KayitDurum durum = KayitDurum.Aktif)
    {
        var liste = KodOku(durum);
        if (liste.Count == 0 && durum == KayitDurum.Aktif && KodOku(KayitDurum.Silinen).Count == 0)
        {
            // Hiç kod tanımlanmamışsa varsayılanlar eklenir
            int s = 1;
            // Each default goes through KodKaydet, so it gets the duplicate check and log entry,
            // with Sira numbered 1 to 6.
            foreach (var (K, A, G, U, R) in VarsayilanKodlar)
                KodKaydet(new IkHakedisKod { Kodu = K, Adi = A, Gun = G, Ucret = U, Renk = R, Sira = s++ });
            // The list is read again after seeding, so the returned codes carry their new keys.
            liste = KodOku(durum);
        }
        return liste;
    }
    /// <summary>
    /// Rows with no SIRA sort as 999, after numbered ones, then by code.
    /// </summary>
    private static List<IkHakedisKod> KodOku(KayitDurum durum) =>
        SpHelper.SorguTablo($"SELECT * FROM IK_HAKEDIS_KOD WITH (NOLOCK) WHERE FIRMAID=@F AND {Satis.TanimServis.SilKosul(durum, "")} ORDER BY ISNULL(SIRA,999), KODU", ("@F", FirmaId)).Rows.Cast<DataRow>().Select(r => new IkHakedisKod
        {
            Id = r.Tam("IK_HAKEDIS_KODID"), Kodu = r.Str("KODU"), Adi = r.Str("ADI"), Gun = r.Ondalik("GUN"),
            Ucret = r.Ondalik("UCRET"), Renk = r.Tam("RENK"), Sira = r.Tam("SIRA"),
        }).ToList();

    /// <summary>
    /// The code is trimmed, cut to 5 characters and upper-cased, e.g. " üs " becomes "ÜS"; Hesap
    /// and Doldur match codes by exact text, so this case rule matters.
    /// </summary>
    public static int KodKaydet(IkHakedisKod x)
    {
        var kod = Kirp(x.Kodu, 5).ToUpperInvariant();
        if (kod.Length == 0) throw new Exception("Kod boş olamaz.");
        // Duplicates count only among the firm's non-deleted codes; excluding the record's own key
        // lets an update keep its code, and a new record with key 0 or less excludes nothing.
        if (Convert.ToInt32(SpHelper.Skaler("SELECT COUNT(*) FROM IK_HAKEDIS_KOD WITH (NOLOCK) WHERE FIRMAID=@F AND KODU=@K AND ISNULL(SIL,0)=0 AND IK_HAKEDIS_KODID<>@ID",
            ("@F", FirmaId), ("@K", kod), ("@ID", x.Id))) > 0) throw new Exception("“" + kod + "” kodu zaten var.");
        (string, object)[] p =
        {
            ("@K", kod), ("@AD", NulStr(x.Adi, 60)), ("@G", x.Gun), ("@UC", x.Ucret), ("@R", x.Renk), ("@S", x.Sira),
            ("@F", FirmaId), ("@U", UserId), ("@ID", x.Id),
        };
        // Zero or a negative Id means a new code.
        if (x.Id <= 0)
        {
            var id = Convert.ToInt32(SpHelper.Skaler(
                @"INSERT INTO IK_HAKEDIS_KOD (FIRMAID, KODU, ADI, GUN, UCRET, RENK, SIRA, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @K, @AD, @G, @UC, @R, @S, 0, GETDATE(), @U); SELECT CAST(SCOPE_IDENTITY() AS INT)", p));
            LogServis.Ekle("IK_HAKEDIS_KOD", id, "Hakediş Kodu Eklendi \\ " + kod);
            return id;
        }
        // As in ProjeKaydet, the old row is captured before the UPDATE so DuzeltLogla can log the
        // difference.
        var log = LogServis.Izle("IK_HAKEDIS_KOD", "IK_HAKEDIS_KODID", x.Id);
        SpHelper.SorguCalistir(
            @"UPDATE IK_HAKEDIS_KOD SET KODU=@K, ADI=@AD, GUN=@G, UCRET=@UC, RENK=@R, SIRA=@S, EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE IK_HAKEDIS_KODID=@ID AND FIRMAID=@F", p);
        log.DuzeltLogla();
        return x.Id;
    }
    /// <summary>
    /// Day cells already holding this code stay; when Hesap is given only active codes, those cells
    /// add no days.
    /// </summary>
    public static void KodSil(IkHakedisKod x)
    {
        SpHelper.SorguCalistir("UPDATE IK_HAKEDIS_KOD SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE IK_HAKEDIS_KODID=@ID AND FIRMAID=@F", ("@U", UserId), ("@ID", x.Id), ("@F", FirmaId));
        LogServis.Sil("IK_HAKEDIS_KOD", x.Id, "Hakediş Kodu Silindi \\ " + x.Kodu);
    }

    // ======================================================================
    //  Hakediş yükleme / varsayılan / hesap / kaydetme
    // ======================================================================

    /// <summary>Seçilen ay ve şantiye için hakediş verisini yükler.</summary>
    public static IkHakedisVeri Yukle(int yil, int ay, int projeId)
    {
        // AyBas and AySon serve as the inclusive date range for every query and loop below.
        var v = new IkHakedisVeri { Yil = yil, Ay = ay, ProjeId = projeId };

        // Keeps staff employed at any point in the month: exit on or after AyBas and start on or
        // before AySon, with a missing date counting as open.
        var personel = IkServis.TumPersonel().Where(p => (!p.CikisTarihi.HasValue || p.CikisTarihi.Value.Date >= v.AyBas)
            && (!p.IseGirisTarihi.HasValue || p.IseGirisTarihi.Value.Date <= v.AySon)).ToList();

        // Default sites of all the firm's staff, loaded only when the PROJEID column exists;
        // otherwise PersonelProje stays as built.
        if (PersonelProjeKolonuVar())
            foreach (DataRow r in SpHelper.SorguTablo("SELECT IK_PERSONELID, ISNULL(PROJEID,0) J FROM IK_PERSONEL WITH (NOLOCK) WHERE FIRMAID=@F", ("@F", FirmaId)).Rows)
                v.PersonelProje[r.Tam("IK_PERSONELID")] = r.Tam("J");

        // Cells are keyed by (person, date), with a NULL code read as "" and a NULL site as 0.
        foreach (DataRow r in SpHelper.SorguTablo(
            @"SELECT PERSONELID, TARIH, ISNULL(KOD,'') KOD, ISNULL(PROJEID,0) PROJEID, ISNULL(FMSAAT,0) FMSAAT FROM IK_HAKEDIS_GUN WITH (NOLOCK)
                       WHERE FIRMAID=@F AND TARIH BETWEEN @B AND @E", ("@F", FirmaId), ("@B", v.AyBas), ("@E", v.AySon)).Rows)
            v.Gun[(r.Tam("PERSONELID"), Convert.ToDateTime(r["TARIH"]).Date)] = new IkHakedisHucre(r.Str("KOD"), r.Tam("PROJEID"), r.Ondalik("FMSAAT"));

        // Nullable rates stay null when the column is NULL, so Hesap can fall back to derived
        // values.
        foreach (DataRow r in SpHelper.SorguTablo("SELECT * FROM IK_HAKEDIS_AY WITH (NOLOCK) WHERE FIRMAID=@F AND YIL=@Y AND AY=@A", ("@F", FirmaId), ("@Y", yil), ("@A", ay)).Rows)
            v.AyDeger[r.Tam("PERSONELID")] = new IkHakedisAyDeger
            {
                Yevmiye = r["YEVMIYE"] is DBNull ? null : r.Ondalik("YEVMIYE"),
                SaatUcreti = r["SAATUCRETI"] is DBNull ? null : r.Ondalik("SAATUCRETI"),
                FmKatsayi = r["FMKATSAYI"] is DBNull ? null : r.Ondalik("FMKATSAYI"),
                EkPrim = r.Ondalik("EKPRIM"), GayriResmi = r.Ondalik("GAYRIRESMI"), Aciklama = r.Str("ACIKLAMA"),
            };

        // Payments of all staff for the month, not only the listed ones.
        v.Odemeler = Odemeler(yil, ay);

        // People who have at least one cell in the month on the chosen site, or any cell when
        // projeId is 0.
        var gunluPersonel = v.Gun.Where(g => projeId == 0 || g.Value.ProjeId == projeId).Select(g => g.Key.Item1).ToHashSet();
        // With projeId 0 everyone kept above is listed; otherwise a person whose default site
        // equals projeId is listed, and anyone else only if they have a cell on that site. The
        // list is sorted by department, then name.
        v.Personel = personel.Where(p => projeId != 0 ? (!v.PersonelProje.TryGetValue(p.Id, out var j) || j != projeId) ? gunluPersonel.Contains(p.Id) : true : true)
                             .OrderBy(p => p.DepartmanAdi).ThenBy(p => p.AdSoyad, StringComparer.CurrentCulture).ToList();
        return v;
    }

    /// <summary>Ücret tipinden türetilen yevmiye.</summary>
    public static decimal VarsayilanYevmiye(IkPersonel p) => p.UcretTipi switch
    {
        1 => p.Ucret,                       // Günlük
        2 => Math.Round(p.Ucret * 7.5m, 2), // Saatlik → 7,5 saat
        _ => Math.Round(p.Ucret / 30m, 2),  // Aylık Net → 30 güne böl
    };

    /// <summary>
    /// Walks each day of the month; a cell whose code is in kodlar adds that code's Gun and Ucret,
    /// and every cell adds its overtime hours. E.g. 20 "X", 2 "Üİ" and 1 "Y" with the default codes
    /// give Gun 20.5 and UcretliGun 22.5.
    /// </summary>
    public static IkHakedisSatir Hesap(IkHakedisVeri v, IkPersonel p, IReadOnlyList<IkHakedisKod> kodlar, decimal fmVarsayilanKatsayi)
    {
        var s = new IkHakedisSatir();
        // A person with no stored override gets a fresh IkHakedisAyDeger, so the fallbacks below
        // apply.
        var a = v.AyDeger.TryGetValue(p.Id, out var d) ? d : new IkHakedisAyDeger();

        for (var t = v.AyBas; t <= v.AySon; t = t.AddDays(1))
        {
            if (!v.Gun.TryGetValue((p.Id, t), out var h)) continue;
            // Exact text match; an empty or unknown code adds no days, but its FmSaat is still
            // counted below.
            var k = kodlar.FirstOrDefault(x => x.Kodu == h.Kod);
            if (k != null)
            {
                s.Gun += k.Gun;
                s.UcretliGun += k.Ucret;
                // ProjeGun is counted only when a specific site is chosen and the cell is on it.
                if (v.ProjeId > 0 && h.ProjeId == v.ProjeId) s.ProjeGun += k.Gun;
            }
            s.FmSaat += h.FmSaat;
        }

        // Without an override the daily rate comes from VarsayilanYevmiye, i.e. from the person's
        // wage type.
        s.Yevmiye = a.Yevmiye ?? VarsayilanYevmiye(p);
        // E.g. 22.5 paid days at 800 give 18000.00.
        s.GunTutari = Math.Round(s.UcretliGun * s.Yevmiye, 2);
        // Without an override the hourly rate is the daily rate over 7.5 hours, e.g. 800 / 7.5 =
        // 106.67.
        s.SaatUcreti = a.SaatUcreti ?? Math.Round(s.Yevmiye / 7.5m, 2);
        s.FmKatsayi = a.FmKatsayi ?? fmVarsayilanKatsayi;
        // E.g. 10 overtime hours at 106.67 with factor 1.5 give 1600.05.
        s.FmTutari = Math.Round(s.FmSaat * s.SaatUcreti * s.FmKatsayi, 2);
        s.EkPrim = a.EkPrim;
        s.GayriResmi = a.GayriResmi;

        // Tur 1 goes to Banka and 3 to Avans; 2 and any other value go to Elden.
        foreach (var o in v.Odemeler.Where(o => o.PersonelId == p.Id))
        {
            if (o.Tur == 1) s.Banka += o.Tutar;
            else if (o.Tur == 3) s.Avans += o.Tutar;
            else s.Elden += o.Tutar;
        }
        return s;
    }

    /// <summary>Hakedişi kaydeder — aralıktaki günler silinip yeniden yazılır.</summary>
    public static void Kaydet(IkHakedisVeri v)
    {
        // Only people in v.Personel are written; with none, nothing is deleted, inserted or
        // logged.
        var pidler = v.Personel.Select(p => p.Id).ToList();
        if (pidler.Count == 0) return;

        // All statements share one connection and transaction; if one throws before Commit,
        // disposing the uncommitted transaction rolls the whole save back.
        using var cn = DbBaglanti.Ac(Oturum.Dize);
        using var tx = cn.BeginTransaction();

        // The IN list is the integer ids joined with commas, e.g. "12,15,40"; cells of people
        // outside it are left alone.
        using (var c = new SqlCommand("DELETE FROM IK_HAKEDIS_GUN WHERE FIRMAID=@F AND TARIH BETWEEN @B AND @E AND PERSONELID IN (" + string.Join(",", pidler) + ")", cn, tx))
        {
            c.Parameters.AddWithValue("@F", FirmaId); c.Parameters.AddWithValue("@B", v.AyBas); c.Parameters.AddWithValue("@E", v.AySon); c.ExecuteNonQuery();
        }
        // One command is reused for every cell, with only the parameter values changed per row.
        using (var c = new SqlCommand(
            @"INSERT INTO IK_HAKEDIS_GUN (FIRMAID, PERSONELID, TARIH, KOD, PROJEID, FMSAAT, EDIT_DATE, EDIT_USERID)
                     VALUES (@F, @P, @T, @K, @J, @FM, GETDATE(), @U)", cn, tx))
        {
            c.Parameters.Add("@F", SqlDbType.Int).Value = FirmaId;
            c.Parameters.Add("@U", SqlDbType.Int).Value = UserId;
            c.Parameters.Add("@P", SqlDbType.Int); c.Parameters.Add("@T", SqlDbType.Date); c.Parameters.Add("@K", SqlDbType.NVarChar, 5);
            // Overtime hours are sent as decimal(9,2).
            c.Parameters.Add("@J", SqlDbType.Int); c.Parameters.Add("@FM", SqlDbType.Decimal).Precision = 9; c.Parameters["@FM"].Scale = 2;
            var pset = pidler.ToHashSet();
            foreach (var ((p, t), h) in v.Gun)
            {
                // Cells of people outside the list or outside the month are skipped, so the
                // inserts cover the same set the DELETE cleared.
                if (!pset.Contains(p) || t < v.AyBas || t > v.AySon) continue;
                // A cell with no code and no overtime gets no row, so a cleared cell is saved as
                // the absence of a row.
                if (h.Kod.Length == 0 && h.FmSaat == 0) continue;
                c.Parameters["@P"].Value = p; c.Parameters["@T"].Value = t;
                c.Parameters["@K"].Value = h.Kod.Length > 0 ? h.Kod : DBNull.Value;
                c.Parameters["@J"].Value = h.ProjeId > 0 ? h.ProjeId : DBNull.Value;
                c.Parameters["@FM"].Value = h.FmSaat;
                c.ExecuteNonQuery();
            }
        }

        // Month overrides are replaced the same way: delete for the listed people, then reinsert.
        using (var c = new SqlCommand("DELETE FROM IK_HAKEDIS_AY WHERE FIRMAID=@F AND YIL=@Y AND AY=@A AND PERSONELID IN (" + string.Join(",", pidler) + ")", cn, tx))
        {
            c.Parameters.AddWithValue("@F", FirmaId); c.Parameters.AddWithValue("@Y", v.Yil); c.Parameters.AddWithValue("@A", v.Ay); c.ExecuteNonQuery();
        }
        foreach (var (pid, a) in v.AyDeger.Where(x => pidler.Contains(x.Key)))
        {
            // An override with every value at its default is not stored; Yukle then finds no row
            // and Hesap falls back to the same defaults.
            if (a.Yevmiye == null && a.SaatUcreti == null && a.FmKatsayi == null && a.EkPrim == 0 && a.GayriResmi == 0 && a.Aciklama.Length == 0) continue;
            using var c = new SqlCommand(
                @"INSERT INTO IK_HAKEDIS_AY (FIRMAID, PERSONELID, YIL, AY, YEVMIYE, SAATUCRETI, FMKATSAYI, EKPRIM, GAYRIRESMI, ACIKLAMA, EDIT_DATE, EDIT_USERID)
                  VALUES (@F, @P, @Y, @A, @YV, @SU, @FK, @EK, @GR, @ACK, GETDATE(), @U)", cn, tx);
            c.Parameters.AddWithValue("@F", FirmaId); c.Parameters.AddWithValue("@P", pid); c.Parameters.AddWithValue("@Y", v.Yil); c.Parameters.AddWithValue("@A", v.Ay);
            c.Parameters.AddWithValue("@YV", NulD(a.Yevmiye)); c.Parameters.AddWithValue("@SU", NulD(a.SaatUcreti)); c.Parameters.AddWithValue("@FK", NulD(a.FmKatsayi));
            c.Parameters.AddWithValue("@EK", a.EkPrim); c.Parameters.AddWithValue("@GR", a.GayriResmi); c.Parameters.AddWithValue("@ACK", NulStr(a.Aciklama, 250));
            c.Parameters.AddWithValue("@U", UserId);
            c.ExecuteNonQuery();
        }

        tx.Commit();
        // The log entry is written only after the commit succeeds.
        LogServis.Yaz("IK_HAKEDIS", "Kaydet", $"Hakediş {v.Ay:00}/{v.Yil}: {pidler.Count} personel", 0);
    }

    /// <summary>Vardiya planı veya puantaj ızgarasından boş hücreleri doldurur. Dönüş: doldurulan hücre sayısı.</summary>
    public static int Doldur(IkHakedisVeri v, int kaynak, IReadOnlyList<IkHakedisKod> kodlar)
    {
        // Returns the code only if the firm has it defined, so a deleted or renamed default leaves
        // the cell unfilled.
        string? Bul(string k) => kodlar.Any(x => x.Kodu == k) ? k : null;
        var gelen = new Dictionary<(int P, DateTime T), string?>();
        // kaynak 1 reads the attendance grid; any other value reads the shift plan.
        if (kaynak == 1)
        {
            var mesai = IkTanimServis.Mesailer().ToDictionary(m => m.Kodu, m => m.Tur);
            foreach (DataRow r in SpHelper.SorguTablo(
                @"SELECT PERSONELID, TARIH, KOD FROM IK_PUANTAJ_GUN WITH (NOLOCK) WHERE FIRMAID=@F AND TARIH BETWEEN @B AND @E",
                ("@F", FirmaId), ("@B", v.AyBas), ("@E", v.AySon)).Rows)
            {
                var kod = r.Str("KOD");
                // "DEVAMSIZ" maps to -1, a known shift code to its Tur, and anything else to -2,
                // which fills nothing.
                int tur = kod == "DEVAMSIZ" ? -1 : mesai.TryGetValue(kod, out var t) ? t : -2;
                // Types 3 and 5 give "X", 8 "Üİ", 11 "R", 10 "ÜS", and -1, 6 and 7 give "O"; other
                // types give null and the cell is skipped.
                gelen[(r.Tam("PERSONELID"), Convert.ToDateTime(r["TARIH"]).Date)] = tur switch
                {
                    3 or 5 => Bul("X"), 8 => Bul("Üİ"), 11 => Bul("R"), 10 => Bul("ÜS"), -1 or 6 or 7 => Bul("O"), _ => null,
                };
            }
        }
        else
        {
            // A GunTip of 1 gives "O", an assigned shift gives "X", and otherwise nothing.
            foreach (var ((p, t), h) in IkVardiyaServis.Plan(v.AyBas, v.AySon))
                gelen[(p, t)] = h.GunTip == 1 ? Bul("O") : h.VardiyaId > 0 ? Bul("X") : null;
        }

        int say = 0;
        foreach (var p in v.Personel)
            for (var t = v.AyBas; t <= v.AySon; t = t.AddDays(1))
            {
                // A cell that already has a code is never overwritten; a cell holding only
                // overtime hours can still get a code.
                if (v.Gun.TryGetValue((p.Id, t), out var mevcut) && mevcut.Kod.Length > 0) continue;
                // Days before the start date or after the exit date are skipped.
                if (p.IseGirisTarihi.HasValue && t < p.IseGirisTarihi.Value.Date) continue;
                if (p.CikisTarihi.HasValue && t > p.CikisTarihi.Value.Date) continue;
                if (!gelen.TryGetValue((p.Id, t), out var kod) || kod == null) continue;
                // Site order: the chosen site, else the person's default, else 0; an existing
                // cell's site wins over both.
                var proje = v.ProjeId > 0 ? v.ProjeId : (v.PersonelProje.TryGetValue(p.Id, out var j) ? j : 0);
                // Existing overtime hours are kept. E.g. a person who started on the 10th of a
                // 31-day month with "X" planned daily and no cells gets 22 new cells.
                v.Gun[(p.Id, t)] = new IkHakedisHucre(kod, mevcut != null && mevcut.ProjeId > 0 ? mevcut.ProjeId : proje, mevcut?.FmSaat ?? 0);
                say++;
            }
        // Only the in-memory cells change; Kaydet must be called to store them.
        return say;
    }

    // ======================================================================
    //  Ödemeler
    // ======================================================================

    /// <summary>Ay içindeki ödemeler (personelId 0 ise tüm personel).</summary>
    public static List<IkHakedisOdeme> Odemeler(int yil, int ay, int personelId = 0) =>
        SpHelper.SorguTablo(
            @"SELECT * FROM IK_HAKEDIS_ODEME WITH (NOLOCK) WHERE FIRMAID=@F AND YIL=@Y AND AY=@A AND ISNULL(SIL,0)=0 AND (@P=0 OR PERSONELID=@P)
              ORDER BY TARIH, IK_HAKEDIS_ODEMEID", ("@F", FirmaId), ("@Y", yil), ("@A", ay), ("@P", personelId)).Rows.Cast<DataRow>()
            .Select(r => new IkHakedisOdeme
            {
                Id = r.Tam("IK_HAKEDIS_ODEMEID"), PersonelId = r.Tam("PERSONELID"), Yil = yil, Ay = ay, Tur = r.Tam("TUR"),
                Tarih = Convert.ToDateTime(r["TARIH"]), Tutar = r.Ondalik("TUTAR"), Aciklama = r.Str("ACIKLAMA"),
            }).ToList();

    /// <summary>
    /// A zero amount is rejected, but negative amounts are accepted.
    /// </summary>
    public static int OdemeKaydet(IkHakedisOdeme x)
    {
        if (x.Tutar == 0) throw new Exception("Tutar girin.");
        (string, object)[] p = { ("@P", x.PersonelId), ("@T", x.Tarih.Date), ("@Y", x.Yil), ("@A", x.Ay), ("@TUR", x.Tur), ("@TUT", x.Tutar), ("@ACK", NulStr(x.Aciklama, 250)), ("@F", FirmaId), ("@U", UserId), ("@ID", x.Id) };
        // The insert stores person, year and month; the UPDATE below does not change them.
        if (x.Id <= 0)
        {
            var id = Convert.ToInt32(SpHelper.Skaler(
                @"INSERT INTO IK_HAKEDIS_ODEME (FIRMAID, PERSONELID, TARIH, YIL, AY, TUR, TUTAR, ACIKLAMA, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @P, @T, @Y, @A, @TUR, @TUT, @ACK, 0, GETDATE(), @U); SELECT CAST(SCOPE_IDENTITY() AS INT)", p));
            LogServis.Ekle("IK_HAKEDIS_ODEME", id, $"Hakediş Ödemesi Eklendi \\ {x.TurAdi} \\ {x.Tutar:N2}");
            return id;
        }
        var log = LogServis.Izle("IK_HAKEDIS_ODEME", "IK_HAKEDIS_ODEMEID", x.Id);
        SpHelper.SorguCalistir("UPDATE IK_HAKEDIS_ODEME SET TARIH=@T, TUR=@TUR, TUTAR=@TUT, ACIKLAMA=@ACK, EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE IK_HAKEDIS_ODEMEID=@ID AND FIRMAID=@F", p);
        log.DuzeltLogla();
        return x.Id;
    }
    /// <summary>
    /// Soft delete; Odemeler filters out SIL rows, so the payment drops out of Hesap totals on the
    /// next load.
    /// </summary>
    public static void OdemeSil(IkHakedisOdeme x)
    {
        SpHelper.SorguCalistir("UPDATE IK_HAKEDIS_ODEME SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE IK_HAKEDIS_ODEMEID=@ID AND FIRMAID=@F", ("@U", UserId), ("@ID", x.Id), ("@F", FirmaId));
        LogServis.Sil("IK_HAKEDIS_ODEME", x.Id, $"Hakediş Ödemesi Silindi \\ {x.TurAdi} \\ {x.Tutar:N2}");
    }
}
