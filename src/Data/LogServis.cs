using System.Text.RegularExpressions;
namespace ElmeMex.Masaustu.Data;

using System.Data;
using Auth;

/// <summary>
/// NOVALOG / NOVAERISIM tablolarına programdan açık SQL ile yazan ve bu
/// tablolardan okuyan log servisi. Kullanıcı, firma ve şube bilgisi
/// <see cref="Oturum"/>'dan alınır.
///
/// <list type="bullet">
/// <item><description><c>NOVALOG</c> — KAYNAK=tablo adı, ISLEMID=kayıt id,
///   ISLEM=işlem kodu ("KAYDET"/"SIL"...), ACIKLAMA=serbest metin,
///   KULLANICIID, BILGISAYARADI, MACADRES, IPADRES.</description></item>
/// <item><description><c>NOVAERISIM</c> — DURUMID=0:cikis/1:giris/2:yetkisizip/
///   3:zorlacalisma, USERID, SUBEID, BILGISAYARADI, IPADRESI, MACADRES,
///   ACIKLAMA, TARIH, SAAT.</description></item>
/// </list>
/// </summary>
public static class LogServis
{
    // IP/MAC bilgisayar başına değişmiyor — uygulama süresince bir kez çöz,
    // her log satırı için tekrar tekrar arama (arayüz yarat+oku) yapma.
    private static string? _ip;
    private static string? _mac;

    /// <summary>
    /// Genel amaçlı log satırı yazar; açık oturum yoksa hiçbir şey yazmaz. Arka
    /// planda çalışır — UI'ı ASLA beklemez ve loglama hatası çağıranı ASLA
    /// bozmaz (yutulur).
    /// </summary>
    public static void Yaz(string kaynak, string islem, string aciklama, int islemId = 0)
    {
        // With no open session nothing is written, so calls made before login or after logout are
        // silently dropped.
        var k = Oturum.Kullanici;
        if (k is null) return;
        int firmaId = k.FirmaId, subeId = k.SubeId, userId = k.NovaUserId;
        string dize = Oturum.Dize;

        // Session values are copied above, before the task starts, so a logout or session change
        // while the task waits cannot alter or null the row's firm, branch, user or connection.
        Task.Run(() =>
        {
            // Any failure, including a bad connection string or a missing table, is swallowed so
            // logging never breaks the save or delete that triggered it.
            try
            {
                MakineBilgisi();
                SpHelper.SorguCalistir(dize,
                    @"INSERT INTO NOVALOG (FIRMAID, SUBEID, TARIH, SAAT, KAYNAK, KULLANICIID,
                                           ISLEM, ISLEMID, ACIKLAMA, BILGISAYARADI, MACADRES, IPADRES)
                      VALUES (@F, @S, CAST(GETDATE() AS date), GETDATE(), @KAYNAK, @UID,
                              @ISLEM, @IID, @ACIKLAMA, @PC, @MAC, @IP)",
                    ("@F", firmaId), ("@S", subeId), ("@KAYNAK", Kes(kaynak, 60)),
                    ("@UID", userId), ("@ISLEM", Kes(islem, 40)), ("@IID", islemId),
                    ("@ACIKLAMA", Kes(aciklama, 1600)),
                    ("@PC", Kes(Environment.MachineName, 60)), ("@MAC", Kes(_mac ?? "", 40)),
                    ("@IP", Kes(_ip ?? "", 40)));
            }
            catch { /* log yazılamadı — ana işlem etkilenmez */ }
        });
    }

    /// <summary>
    /// NOVAERISIM satırı yazar (giriş/çıkış/yetkisiz-ip/zorla-çalışma); açık
    /// oturum yoksa hiçbir şey yazmaz. Hata yutulur.
    ///
    /// <para><c>senkron=true</c> ise yazım çağıran iş parçacığında yapılır ve
    /// tamamlanması beklenir; aksi halde arka planda çalışır.</para>
    /// </summary>
    /// <param name="durumId">0:cikis 1:giris 2:yetkisizip 3:zorlacalisma.</param>
    public static void ErisimYaz(int durumId, string? aciklama, bool senkron = false)
    {
        var k = Oturum.Kullanici;
        if (k is null) return;
        int firmaId = k.FirmaId, subeId = k.SubeId, userId = k.NovaUserId;
        string dize = Oturum.Dize;

        void Calistir()
        {
            try
            {
                MakineBilgisi();
                // Widths here are narrower than in NOVALOG (20 and 30 against 60, 40 and 1600), so
                // the same machine name or text may be cut shorter in this table.
                SpHelper.SorguCalistir(dize,
                    @"INSERT INTO NOVAERISIM (FIRMAID, SUBEID, TARIH, SAAT, USERID, DURUMID,
                                               BILGISAYARADI, IPADRESI, MACADRES, ACIKLAMA)
                      VALUES (@F, @S, CAST(GETDATE() AS date), GETDATE(), @UID, @DURUM,
                              @PC, @IP, @MAC, @ACIKLAMA)",
                    ("@F", firmaId), ("@S", subeId), ("@UID", userId), ("@DURUM", durumId),
                    ("@PC", Kes(Environment.MachineName, 20)), ("@IP", Kes(_ip ?? "", 20)),
                    ("@MAC", Kes(_mac ?? "", 20)), ("@ACIKLAMA", Kes(aciklama, 30)));
            }
            catch { /* log yazılamadı — ana işlem etkilenmez */ }
        }

        // Synchronous mode lets a caller such as logout wait for the row before the session or
        // process goes away; the asynchronous path may still be queued when the program exits.
        if (senkron) Calistir();
        else Task.Run(Calistir);
    }

    private static string DurumMetni(int durumId) => durumId switch
    {
        0 => "Çıkış", 1 => "Giriş", 2 => "Yetkisiz IP", 3 => "Zorla Giriş Denemesi",
        _ => "Bilinmeyen"
    };

    /// <summary>Bir tarih aralığındaki erişim kayıtları (en yeni önce). Salt-okunur.</summary>
    public static List<ErisimKaydi> ErisimKayitlari(DateTime t1, DateTime t2, int limit = 2000)
    {
        var k = Oturum.Kullanici;
        // The upper bound is the day after t2 with a strict less-than, so t2's whole day is
        // included whatever its time part; for example t1 = t2 = 5 March covers 5 March 00:00 up
        // to 6 March 00:00. NOLOCK reads may show uncommitted rows.
        var dt = SpHelper.SorguTablo(
            @"SELECT TOP (@LIMIT) e.NOVAERISIMID, e.SAAT,
                     ISNULL(NULLIF(u.ADSOYAD,''), 'Kullanıcı ' + CAST(e.USERID AS varchar(10))) AS KULLANICI,
                     ISNULL(e.DURUMID,-1) AS DURUMID,
                     ISNULL(s.SUBEADI,'') AS SUBE, ISNULL(e.BILGISAYARADI,'') AS BILGISAYARADI,
                     ISNULL(e.IPADRESI,'') AS IPADRESI, ISNULL(e.MACADRES,'') AS MACADRES,
                     ISNULL(e.ACIKLAMA,'') AS ACIKLAMA
              FROM NOVAERISIM e WITH (NOLOCK)
              LEFT JOIN NOVAUSER u WITH (NOLOCK) ON u.NOVAUSERID = e.USERID
              LEFT JOIN SUBELER s WITH (NOLOCK) ON s.SUBEID = e.SUBEID AND s.FIRMAID = e.FIRMAID
              WHERE e.FIRMAID=@F AND e.SAAT>=@T1 AND e.SAAT<@T2
              ORDER BY e.NOVAERISIMID DESC",
            ("@LIMIT", limit), ("@F", k!.FirmaId), ("@T1", t1.Date), ("@T2", t2.Date.AddDays(1)));
        // DURUMID comes back as -1 when NULL, which DurumMetni maps to "Bilinmeyen" like any other
        // unlisted code.
        return dt.Rows.Cast<DataRow>().Select(r => new ErisimKaydi(
            DrUzanti.Tam(r, "NOVAERISIMID"), Convert.ToDateTime(r["SAAT"]),
            DrUzanti.Str(r, "KULLANICI"), DurumMetni(DrUzanti.Tam(r, "DURUMID")),
            DrUzanti.Str(r, "SUBE"), DrUzanti.Str(r, "BILGISAYARADI"),
            DrUzanti.Str(r, "IPADRESI"), DrUzanti.Str(r, "MACADRES"),
            DrUzanti.Str(r, "ACIKLAMA"))).ToList();
    }

    /// <summary>Bir tarih aralığındaki tüm log kayıtları (en yeni önce). Salt-okunur.</summary>
    public static List<LogKaydi> TumKayitlar(DateTime t1, DateTime t2, int limit = 2000)
    {
        // k is dereferenced with !, so calling this without an open session throws instead of
        // returning an empty list.
        var k = Oturum.Kullanici;
        var dt = SpHelper.SorguTablo(
            @"SELECT TOP (@LIMIT) l.NOVALOGID, l.SAAT, ISNULL(l.KAYNAK,'') AS KAYNAK,
                     ISNULL(l.ISLEMID,0) AS ISLEMID, ISNULL(l.ISLEM,'') AS ISLEM,
                     ISNULL(NULLIF(u.ADSOYAD,''), 'Kullanıcı ' + CAST(l.KULLANICIID AS varchar(10))) AS KULLANICI,
                     ISNULL(l.BILGISAYARADI,'') AS BILGISAYARADI, ISNULL(l.ACIKLAMA,'') AS ACIKLAMA
              FROM NOVALOG l WITH (NOLOCK)
              LEFT JOIN NOVAUSER u WITH (NOLOCK) ON u.NOVAUSERID = l.KULLANICIID
              WHERE l.FIRMAID=@F AND l.SAAT>=@T1 AND l.SAAT<@T2
              ORDER BY l.NOVALOGID DESC",
            ("@LIMIT", limit), ("@F", k!.FirmaId), ("@T1", t1.Date), ("@T2", t2.Date.AddDays(1)));
        return dt.Rows.Cast<DataRow>().Select(r => new LogKaydi(
            DrUzanti.Tam(r, "NOVALOGID"), Convert.ToDateTime(r["SAAT"]),
            DrUzanti.Str(r, "KAYNAK"), DrUzanti.Tam(r, "ISLEMID"), DrUzanti.Str(r, "ISLEM"),
            DrUzanti.Str(r, "KULLANICI"), DrUzanti.Str(r, "BILGISAYARADI"), DrUzanti.Str(r, "ACIKLAMA"))).ToList();
    }

    /// <summary>NOVALOG satırı.</summary>
    public sealed record LogKaydi(
        int Id, DateTime Saat, string Kaynak, int IslemId, string Islem,
        string Kullanici, string Bilgisayar, string Aciklama);

    /// <summary>NOVAERISIM satırı; Durum, DURUMID'in
    /// <see cref="DurumMetni"/> ile üretilen okunur etiketidir.</summary>
    public sealed record ErisimKaydi(
        int Id, DateTime Saat, string Kullanici, string Durum,
        string Sube, string Bilgisayar, string Ip, string Mac, string Aciklama);

    /// <summary>
    /// Verilen tablodaki tek bir kayıt için <see cref="LogIzleme"/> nesnesi oluşturur.
    /// </summary>
    public static LogIzleme Izle(string tablo, string idKolon, int id) => new(tablo, idKolon, id);

    /// <summary>
    /// Tabloya eklenen/kaydedilen kayıt için "KAYDET" log satırı yazar.
    /// </summary>
    public static void Ekle(string tablo, int id, string aciklama) =>
        Yaz(tablo, "KAYDET", aciklama, id);

    /// <summary>Tablodan silinen kayıt için "SIL" log satırı yazar.</summary>
    public static void Sil(string tablo, int id, string aciklama = "Kayıt Silindi") =>
        Yaz(tablo, "SIL", aciklama, id);

    /// <summary>
    /// Cuts values to the given column width so an overlong value does not fail the insert; null
    /// and empty both become "". Example: Kes("ABCDEFG", 4) gives "ABCD".
    /// </summary>
    private static string Kes(string? s, int max)
        => string.IsNullOrEmpty(s) ? "" : (s.Length <= max ? s : s[..max]);

    /// <summary>
    /// Belirli bir satır için log geçmişi (en yeni önce, en çok 200) —
    /// izleyicinin "kim ne zaman ne yaptı" satırları buradan geliyor.
    /// </summary>
    public static DataTable Kayitlar(string kaynak, int islemId)
    {
        // Rows are matched by firm, source table and record id; the firm filter keeps one firm's
        // history out of another's view even for equal ids.
        var k = Oturum.Kullanici;
        return SpHelper.SorguTablo(
            @"SELECT TOP 200 L.NOVALOGID, L.SAAT, LTRIM(RTRIM(ISNULL(L.ISLEM,''))) AS ISLEM,
                     ISNULL(L.ACIKLAMA,'') AS ACIKLAMA, ISNULL(L.BILGISAYARADI,'') AS BILGISAYARADI,
                     ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(U.ADSOYAD,''))),''), 'Kullanıcı ' +
                            CAST(L.KULLANICIID AS varchar(10))) AS KULLANICI
              FROM NOVALOG L WITH (NOLOCK)
              LEFT JOIN NOVAUSER U WITH (NOLOCK) ON U.NOVAUSERID = L.KULLANICIID
              WHERE L.FIRMAID=@F AND L.KAYNAK=@K AND L.ISLEMID=@ID
              ORDER BY L.NOVALOGID DESC",
            ("@F", k!.FirmaId), ("@K", kaynak), ("@ID", islemId));
    }

    private static readonly Regex Tanimlayici = new(@"^[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)?$");

    /// <summary>
    /// Tek bir satırı kolon adı → değer sözlüğü olarak okur (kolon adları büyük/küçük
    /// harf duyarsız). Satır yoksa ya da okuma başarısızsa null döner.
    /// </summary>
    internal static Dictionary<string, object?>? SatirOku(string dize, string tablo, string idKolon, int id)
    {
        try
        {
            // Table and column names are spliced into the SQL text, so both must be one identifier
            // or schema.identifier made of letters, digits and underscores; anything else,
            // including null, returns null without querying.
            if (tablo is null || idKolon is null || !Tanimlayici.IsMatch(tablo) || !Tanimlayici.IsMatch(idKolon)) return null;
            // Only the first row is read; if idKolon is not unique the other matches are ignored.
            var dt = SpHelper.SorguTablo(dize, $"SELECT * FROM {tablo} WITH (NOLOCK) WHERE {idKolon}=@ID", ("@ID", id));
            if (dt.Rows.Count == 0) return null;
            var satir = dt.Rows[0];
            // Case-insensitive keys let callers look columns up without matching the database's
            // column casing.
            var d = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (DataColumn kol in dt.Columns) d[kol.ColumnName] = satir[kol];
            return d;
        }
        catch { return null; }
    }

    /// <summary>
    /// Kolon değerini karşılaştırma için tek biçimli bir metne indirger: NULL boş metin,
    /// boolean "1"/"0", sayılar tr-TR "0.####", tarihler "dd.MM.yyyy" (saat varsa
    /// "dd.MM.yyyy HH:mm"), metinler kırpılmış, ikili veri "(binary)".
    /// </summary>
    internal static string Normalize(object? v)
    {
        // NULL and DBNull both become "", so an empty string and a missing value compare as equal.
        if (v is null or DBNull) return "";
        return v switch
        {
            bool b => b ? "1" : "0",
            decimal d => d.ToString("0.####", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")),
            double d2 => ((decimal)d2).ToString("0.####", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")),
            float f => ((decimal)f).ToString("0.####", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")),
            DateTime dt => dt.TimeOfDay == TimeSpan.Zero ? dt.ToString("dd.MM.yyyy") : dt.ToString("dd.MM.yyyy HH:mm"),
            string s => s.Trim(),
            byte[] => "(binary)",
            _ => v.ToString()?.Trim() ?? ""
        };
    }

    /// <summary>
    /// IP/MAC bilgisini, loopback olmayan ilk çalışan ağ arayüzünden bir kez çözer;
    /// sonraki çağrılar hiçbir şey yapmaz.
    /// </summary>
    private static void MakineBilgisi()
    {
        if (_ip is not null) return;
        // The empty strings are set before the lookup so a failed or interface-less lookup is
        // never retried; _ip no longer null means resolved, even when the result is empty.
        _ip = _mac = "";
        try
        {
            // The first interface that is up and not loopback is used, in the order the system
            // returns them, so on machines with several adapters the chosen one can be a virtual
            // or secondary adapter.
            var ad = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                                 && n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback);
            if (ad is null) return;
            // Bytes are written as two upper-case hex digits joined by dashes, for example
            // 00-1A-2B-3C-4D-5E.
            _mac = string.Join("-", ad.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
            // Only the first IPv4 address is taken; an interface with IPv6 only leaves the IP
            // empty.
            _ip = ad.GetIPProperties().UnicastAddresses
                .FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.Address.ToString() ?? "";
        }
        catch { /* makine bilgisi alınamadı — log satırı boş adreslerle atılır */ }
    }
}
