/*
 * Reads and writes the technical service data in SQL Server: service statuses, service staff,
 * service forms with their part lines, and contracts with their monthly billing periods. FirmaId,
 * SubeId and UserId are read from the current session. Most queries filter on the firm, and
 * inserts and edits record the branch and user. Rows are soft-deleted through SIL, where 0 is
 * active, -1 passive and -2 deleted. Saved records are logged through LogServis: new rows after
 * the insert, and edits through an Izle tracker that is opened before the update and closed with
 * DuzeltLogla after it. Approved forms and invoiced contract periods refuse changes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Forms;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.TeknikServis;

/// <summary>Teknik Servis veri erişimi: servis durumları, görevliler, servis formları ve sözleşmeler.</summary>
public static class TeknikServisServis
{
    /// <summary>
    /// These properties read the session each time they are used, so every call works with whoever
    /// is logged in at that moment.
    /// </summary>
    static int FirmaId => Oturum.Kullanici.FirmaId;
    static int SubeId => Oturum.Kullanici.SubeId;
    static int UserId => Oturum.Kullanici.NovaUserId;

    /// <summary>
    /// Turns null into an empty string, trims it, then cuts it to n characters so it fits its
    /// column; for example Kirp("  abcdef ", 3) gives "abc" and Kirp(null, 3) gives "".
    /// </summary>
    static string Kirp(string? s, int n)
    {
        s = (s ?? "").Trim();
        return s.Length <= n ? s : s[..n];
    }

    /// <summary>
    /// Stores "nothing selected" as SQL NULL instead of 0: Nul(0) and Nul(-1) give DBNull.Value,
    /// while Nul(7) gives 7.
    /// </summary>
    static object Nul(int id) => id <= 0 ? DBNull.Value : id;
    /// <summary>
    /// The nullable overloads send NULL when there is no value, so optional dates and times stay
    /// empty in the database.
    /// </summary>
    static object Nul(DateTime? t) => t.HasValue ? t.Value : DBNull.Value;
    static object Nul(TimeSpan? t) => t.HasValue ? t.Value : DBNull.Value;

    /// <summary>
    /// Both readers return null for a DBNull column. SaatOku casts the value directly, so the
    /// column must come back as a TimeSpan.
    /// </summary>
    static DateTime? TarihOku(System.Data.DataRow r, string k) => r[k] != DBNull.Value ? Convert.ToDateTime(r[k]) : null;
    static TimeSpan? SaatOku(System.Data.DataRow r, string k) => r[k] != DBNull.Value ? (TimeSpan)r[k] : null;

    // =================================================================
    // SERVİS DURUMLARI
    // =================================================================

    /// <summary>"#RGB" ya da düz sayı (eski VB renk tamsayısı) → Color. Geçersizse null.</summary>
    public static Color? RenkCoz(string? kod)
    {
        // Null and blank codes give null, so callers can treat "no colour" and "bad colour" the
        // same way.
        kod = (kod ?? "").Trim();
        if (kod.Length == 0) return null;
        // Codes that start with '#' are passed on to UiTema.RenkCoz, and its result is returned as
        // it is.
        if (kod.StartsWith('#')) return UiTema.RenkCoz(kod);
        // A '$' code is read as hex and rewritten as its decimal form, then decoded as an integer
        // below. If the hex part does not parse, the '$' stays in place and the long parse on the
        // next line fails, so the result is null.
        if (kod.StartsWith('$') && int.TryParse(kod[1..], System.Globalization.NumberStyles.HexNumber, null, out int sayi))
            kod = sayi.ToString();                                    // $00D4D4D4 → 13882323
        // Only 0 to 0xFFFFFF is accepted; negative or larger numbers give null. The low byte is
        // red, so 255 decodes to pure red and 16711680 decodes to pure blue.
        if (!long.TryParse(kod, out long deger) || deger < 0 || deger > 0xFFFFFF) return null;
        // VB renk tamsayısı &HBBGGRR sırasıyla kodlanır.
        return Color.FromArgb((int)(deger & 0xFF), (int)((deger >> 8) & 0xFF), (int)((deger >> 16) & 0xFF));
    }

    /// <summary>Color → eski VB tamsayısı (&H00BBGGRR).</summary>
    public static string RenkYaz(Color? c) => c == null ? "" : ((c.Value.R) | (c.Value.G << 8) | (c.Value.B << 16)).ToString();

    /// <summary>
    /// Only a request for active statuses seeds the defaults first, so listing passive or deleted
    /// statuses never creates rows. Rows are sorted by SIRA, with null read as 0, and then by id.
    /// </summary>
    public static List<ServisDurum> Durumlar(KayitDurum durum = KayitDurum.Aktif)
    {
        if (durum == KayitDurum.Aktif) VarsayilanDurumlariKur();      // ilk açılışta varsayılanlar hazır gelsin
        return SpHelper.SorguTablo(
            "SELECT SERVISDURUMID, ISNULL(SERVISDURUMU,'') SERVISDURUMU, ISNULL(RENKKODU,'') RENKKODU,\r\n" +
            "                      ISNULL(SMSMAILSABLON,'') SMSMAILSABLON, ISNULL(SMSGIDER,0) SMSGIDER, ISNULL(MAILGIDER,0) MAILGIDER,\r\n" +
            "                      ISNULL(SIRA,0) SIRA\r\n" +
            "               FROM SERVISDURUM WITH (NOLOCK)\r\n" +
            $"               WHERE FIRMAID=@F AND {TanimServis.SilKosul(durum)}\r\n" +
            "               ORDER BY ISNULL(SIRA,0), SERVISDURUMID",
            ("@F", FirmaId)).Rows.Cast<DataRow>().Select(r => new ServisDurum
            {
                Id = r.Tam("SERVISDURUMID"), Adi = r.Str("SERVISDURUMU"), RenkKodu = r.Str("RENKKODU"),
                Sablon = r.Str("SMSMAILSABLON"), SmsGider = r.Bool("SMSGIDER"), MailGider = r.Bool("MAILGIDER"), Sira = r.Tam("SIRA"),
            }).ToList();
    }

    /// <summary>Firmada hiç durum yoksa kök şablondan (FIRMAID=-1), o da yoksa 6 varsayılan
    /// durumdan kurar; firmada zaten durum varsa hiçbir şey yapmaz.</summary>
    private static void VarsayilanDurumlariKur()
    {
        // The count ignores SIL, so a firm whose statuses are all passive or deleted still counts
        // as set up and is not seeded again.
        if (Convert.ToInt32(SpHelper.Skaler("SELECT COUNT(*) FROM SERVISDURUM WITH (NOLOCK) WHERE FIRMAID=@F", ("@F", FirmaId))) > 0) return;
        // Copies the template rows of FIRMAID -1 that are not deleted into this firm. A template
        // row without SIRA takes its own SERVISDURUMID as the order value.
        int n = SpHelper.SorguCalistir(
            "INSERT INTO SERVISDURUM (FIRMAID, SUBEID, SERVISDURUMU, RENKKODU, SMSMAILSABLON, SMSGIDER, MAILGIDER, SIRA, SIL, ADD_DATE, ADD_USERID)\r\n" +
            "              SELECT @F, @S, SERVISDURUMU, RENKKODU, SMSMAILSABLON, SMSGIDER, MAILGIDER, ISNULL(SIRA, SERVISDURUMID), 0, GETDATE(), @U\r\n" +
            "              FROM SERVISDURUM WHERE FIRMAID=-1 AND ISNULL(SIL,0)=0",
            ("@F", FirmaId), ("@S", SubeId), ("@U", UserId));
        // n is the number of rows inserted. Any copied template row means the built-in list below
        // is skipped.
        if (n > 0) return;                                            // kök şablondan doldu
        (string ad, Color renk)[] segenek =
        {
            ("Servise Alındı", Color.FromArgb(59, 130, 246)), ("Arıza Tespit", Color.FromArgb(234, 179, 8)),
            ("Parça Bekliyor", Color.FromArgb(249, 115, 22)), ("Tamirde", Color.FromArgb(168, 85, 247)),
            ("Hazır", Color.FromArgb(34, 197, 94)), ("Teslim Edildi", Color.FromArgb(100, 116, 139)),
        };
        // Inserts the six built-in statuses with SIRA 10, 20 and so on up to 60. Each colour is
        // stored in the integer form made by RenkYaz, so the Color(59,130,246) entry is saved as
        // 16155195.
        for (int i = 0; i < segenek.Length; i++)
            SpHelper.SorguCalistir(
                "INSERT INTO SERVISDURUM (FIRMAID, SUBEID, SERVISDURUMU, RENKKODU, SMSGIDER, MAILGIDER, SIRA, SIL, ADD_DATE, ADD_USERID)\r\n" +
                "                  VALUES (@F, @S, @AD, @RENK, 0, 0, @SIRA, 0, GETDATE(), @U)",
                ("@F", FirmaId), ("@S", SubeId), ("@AD", segenek[i].ad), ("@RENK", RenkYaz(segenek[i].renk)),
                ("@SIRA", (i + 1) * 10), ("@U", UserId));
    }

    /// <summary>
    /// Saves one status and returns its id. Id 0 or below means a new row; otherwise the row with
    /// that id and firm is updated.
    /// </summary>
    public static int DurumKaydet(ServisDurum d)
    {
        // The name is trimmed and cut to 50 characters before the empty check, so a name of only
        // spaces is rejected.
        string ad = Kirp(d.Adi, 50); if (ad.Length == 0) throw new Exception("Servis durumu adı boş olamaz.");
        if (d.Id <= 0)
        {
            // The insert and SCOPE_IDENTITY run in one batch, which returns the identity created
            // by this insert.
            int y = Convert.ToInt32(SpHelper.Skaler(
                "INSERT INTO SERVISDURUM (FIRMAID, SUBEID, SERVISDURUMU, RENKKODU, SMSMAILSABLON, SMSGIDER, MAILGIDER, SIRA, SIL, ADD_DATE, ADD_USERID)\r\n" +
                "                  VALUES (@F, @S, @AD, @RENK, @SAB, @SMS, @MAIL, @SIRA, 0, GETDATE(), @U); SELECT CAST(SCOPE_IDENTITY() AS INT)",
                ("@F", FirmaId), ("@S", SubeId), ("@AD", ad), ("@RENK", Kirp(d.RenkKodu, 20)), ("@SAB", Kirp(d.Sablon, 90)),
                ("@SMS", d.SmsGider), ("@MAIL", d.MailGider), ("@SIRA", d.Sira), ("@U", UserId)));
            // A new row gets an add log entry instead of an edit tracker.
            LogServis.Ekle("SERVISDURUM", y, "Servis Durumu Eklendi \\ " + ad); return y;
        }
        // The tracker is created before the UPDATE and DuzeltLogla is called after it. Every edit
        // path in this class keeps this order.
        var log = LogServis.Izle("SERVISDURUM", "SERVISDURUMID", d.Id);
        SpHelper.SorguCalistir(
            "UPDATE SERVISDURUM SET SERVISDURUMU=@AD, RENKKODU=@RENK, SMSMAILSABLON=@SAB, SMSGIDER=@SMS, MAILGIDER=@MAIL,\r\n" +
            "                     SIRA=@SIRA, EDIT_DATE=GETDATE(), EDIT_USERID=@U\r\n" +
            "              WHERE SERVISDURUMID=@ID AND FIRMAID=@F",
            ("@AD", ad), ("@RENK", Kirp(d.RenkKodu, 20)), ("@SAB", Kirp(d.Sablon, 90)), ("@SMS", d.SmsGider), ("@MAIL", d.MailGider),
            ("@SIRA", d.Sira), ("@U", UserId), ("@ID", d.Id), ("@F", FirmaId));
        // Closes the edit log opened by Izle above.
        log.DuzeltLogla();
        return d.Id;
    }

    /// <summary>Formda kullanılan bir durum silinemez.</summary>
    public static void DurumSil(int id, string? adi)
    {
        // Only forms with SIL 0 count here; passive and deleted forms do not stop the status from
        // being deleted.
        object? kullanan = SpHelper.Skaler("SELECT COUNT(*) FROM SERVISFORM WITH (NOLOCK) WHERE FIRMAID=@F AND SERVISDURUMID=@ID AND ISNULL(SIL,0)=0", ("@F", FirmaId), ("@ID", id));
        // The message includes the count, for example "Bu durumda 3 servis formu var".
        if (Convert.ToInt32(kullanan) > 0) throw new Exception($"Bu durumda {kullanan} servis formu var — önce formların durumunu değiştirin.");
        // This is a soft delete. SIL -2 hides the row from the Aktif and Pasif lists, but the row
        // stays in the table.
        SpHelper.SorguCalistir("UPDATE SERVISDURUM SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE SERVISDURUMID=@ID AND FIRMAID=@F", ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        LogServis.Sil("SERVISDURUM", id, "Servis Durumu Silindi \\ " + adi);
    }

    /// <summary>
    /// Switches between passive (-1) and active (0). It does not look at forms using the status.
    /// </summary>
    public static void DurumAktifPasif(int id, bool pasif) =>
        SpHelper.SorguCalistir("UPDATE SERVISDURUM SET SIL=@SIL, EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE SERVISDURUMID=@ID AND FIRMAID=@F",
            ("@SIL", pasif ? -1 : 0), ("@U", UserId), ("@ID", id), ("@F", FirmaId));

    // =================================================================
    // SERVİS GÖREVLİLERİ
    // =================================================================

    public static List<ServisGorevli> Gorevliler(KayitDurum durum = KayitDurum.Aktif) =>
        SpHelper.SorguTablo(
            "SELECT SERVISGOREVLIID, ISNULL(ADSOYAD,'') ADSOYAD, ISNULL(GOREVI,'') GOREVI, ISNULL(TELEFON,'') TELEFON,\r\n" +
            "                      ISNULL(TELEFON2,'') TELEFON2, ISNULL(ADRESI,'') ADRESI, ISEGIRIS, ISTENAYRILIS,\r\n" +
            "                      ISNULL(MAAS,0) MAAS, ISNULL(PRIMORAN,0) PRIMORAN, ISNULL(ACIKLAMALAR,'') ACIKLAMALAR\r\n" +
            "               FROM SERVISGOREVLI WITH (NOLOCK)\r\n" +
            $"               WHERE FIRMAID=@F AND {TanimServis.SilKosul(durum)}\r\n" +
            "               ORDER BY ADSOYAD", ("@F", FirmaId)).Rows.Cast<DataRow>().Select(r => new ServisGorevli
               {
                   Id = r.Tam("SERVISGOREVLIID"), AdSoyad = r.Str("ADSOYAD"), Gorevi = r.Str("GOREVI"), Telefon = r.Str("TELEFON"),
                   Telefon2 = r.Str("TELEFON2"), Adresi = r.Str("ADRESI"), IseGiris = TarihOku(r, "ISEGIRIS"), IstenAyrilis = TarihOku(r, "ISTENAYRILIS"),
                   Maas = r.Ondalik("MAAS"), PrimOran = r.Ondalik("PRIMORAN"), Aciklama = r.Str("ACIKLAMALAR"),
               }).ToList();

    public static int GorevliKaydet(ServisGorevli g)
    {
        // Trimmed and cut to 30 characters before the empty check, so a blank name is rejected.
        string ad = Kirp(g.AdSoyad, 30); if (ad.Length == 0) throw new Exception("Ad soyad boş olamaz.");
        (string, object)[] p =
        {
            ("@AD", ad), ("@GOR", Kirp(g.Gorevi, 30)), ("@TEL", Kirp(g.Telefon, 30)), ("@TEL2", Kirp(g.Telefon2, 30)),
            ("@ADR", Kirp(g.Adresi, 250)), ("@GIR", Nul(g.IseGiris)), ("@AYR", Nul(g.IstenAyrilis)),
            ("@MAAS", g.Maas), ("@PRIM", g.PrimOran), ("@ACK", Kirp(g.Aciklama, 250)),
            ("@F", FirmaId), ("@S", SubeId), ("@U", UserId), ("@ID", g.Id),
        };
        if (g.Id <= 0)
        {
            // Returns the new identity from the same batch as the insert.
            int y = Convert.ToInt32(SpHelper.Skaler(
                "INSERT INTO SERVISGOREVLI (FIRMAID, SUBEID, ADSOYAD, GOREVI, TELEFON, TELEFON2, ADRESI, ISEGIRIS, ISTENAYRILIS,\r\n" +
                "                                            MAAS, PRIMORAN, ACIKLAMALAR, SIL, ADD_DATE, ADD_USERID)\r\n" +
                "                  VALUES (@F, @S, @AD, @GOR, @TEL, @TEL2, @ADR, @GIR, @AYR, @MAAS, @PRIM, @ACK, 0, GETDATE(), @U);\r\n" +
                "                  SELECT CAST(SCOPE_IDENTITY() AS INT)", p));
            // New staff members are logged as added, and the new id is returned at once.
            LogServis.Ekle("SERVISGOREVLI", y, "Servis Görevlisi Eklendi \\ " + ad); return y;
        }
        // Opened before the update, so the edit can be logged afterwards by DuzeltLogla.
        var log = LogServis.Izle("SERVISGOREVLI", "SERVISGOREVLIID", g.Id);
        SpHelper.SorguCalistir(
            "UPDATE SERVISGOREVLI SET ADSOYAD=@AD, GOREVI=@GOR, TELEFON=@TEL, TELEFON2=@TEL2, ADRESI=@ADR, ISEGIRIS=@GIR,\r\n" +
            "                     ISTENAYRILIS=@AYR, MAAS=@MAAS, PRIMORAN=@PRIM, ACIKLAMALAR=@ACK, EDIT_DATE=GETDATE(), EDIT_USERID=@U\r\n" +
            "              WHERE SERVISGOREVLIID=@ID AND FIRMAID=@F", p);
        // Completes the edit log for this staff member.
        log.DuzeltLogla();
        // Edits return the id that came in.
        return g.Id;
    }

    /// <summary>
    /// Soft-deletes the staff row. Forms keep their SERVISGOREVLIID, and the join in FormSelect has
    /// no SIL filter, so those forms still show the staff name.
    /// </summary>
    public static void GorevliSil(int id, string? ad)
    {
        // Sets SIL to -2 and records who deleted the row and when.
        SpHelper.SorguCalistir("UPDATE SERVISGOREVLI SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE SERVISGOREVLIID=@ID AND FIRMAID=@F", ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        LogServis.Sil("SERVISGOREVLI", id, "Servis Görevlisi Silindi \\ " + ad);
    }

    // =================================================================
    // SERVİS FORMLARI
    // =================================================================

    const string FormSelect =
        "SELECT F.SERVISFORMID, ISNULL(F.FORMNO,'') FORMNO, F.TARIH, F.SAAT, F.PLANLAMATARIH, F.PLANSAAT, F.BITISTARIH, F.BITISSAAT,\r\n" +
        "                 ISNULL(F.SERVISDURUMID,0) SERVISDURUMID, ISNULL(D.SERVISDURUMU,'') SERVISDURUMU,\r\n" +
        "                 ISNULL(D.RENKKODU, ISNULL(F.RENKKODU,'')) RENKKODU,\r\n" +
        "                 ISNULL(F.CARIID,0) CARIID, LTRIM(RTRIM(ISNULL(H.KODU,''))) CARIKODU,\r\n" +
        "                 ISNULL(F.UNVANI,'') UNVANI, ISNULL(F.ADRES,'') ADRES, ISNULL(F.VD,'') VD, ISNULL(F.VDNO,'') VDNO,\r\n" +
        "                 ISNULL(F.FIRMAYETKILI,'') FIRMAYETKILI, ISNULL(F.CEPTEL,'') CEPTEL, ISNULL(F.EMAIL,'') EMAIL,\r\n" +
        "                 ISNULL(F.MARKA,'') MARKA, ISNULL(F.MODEL,'') MODEL, ISNULL(F.PLAKANO,'') PLAKANO, ISNULL(F.RENK,'') RENK,\r\n" +
        "                 ISNULL(F.SERINO,'') SERINO, ISNULL(F.SASINO,'') SASINO, ISNULL(F.MOTORNO,'') MOTORNO,\r\n" +
        "                 ISNULL(F.EKCIHAZBILGI,'') EKCIHAZBILGI, F.KM,\r\n" +
        "                 ISNULL(F.MUSTERITALEBI,'') MUSTERITALEBI, ISNULL(F.TESPITEDILENARIZA,'') TESPITEDILENARIZA,\r\n" +
        "                 ISNULL(F.YAPILANISLEMLER,'') YAPILANISLEMLER,\r\n" +
        "                 ISNULL(F.TESLIMEDEN,'') TESLIMEDEN, ISNULL(F.TESLIMALAN,'') TESLIMALAN,\r\n" +
        "                 ISNULL(F.SERVISGOREVLIID,0) SERVISGOREVLIID, ISNULL(G.ADSOYAD,'') GOREVLIADI,\r\n" +
        "                 ISNULL(F.TOPLAM,0) TOPLAM, ISNULL(F.INDIRIM,0) INDIRIM, ISNULL(F.NETTOPLAM,0) NETTOPLAM,\r\n" +
        "                 ISNULL(F.FATID,0) FATID, ISNULL(FT.FATNO,'') FATNO, ISNULL(F.DURUMID,0) DURUMID,\r\n" +
        "                 ISNULL(U.ADSOYAD,'') EKLEYEN\r\n" +
        "          FROM SERVISFORM F WITH (NOLOCK)\r\n" +
        "          LEFT JOIN SERVISDURUM D WITH (NOLOCK) ON D.SERVISDURUMID=F.SERVISDURUMID\r\n" +
        "          LEFT JOIN MUH_HESAP H WITH (NOLOCK) ON H.HESAPID=F.CARIID\r\n" +
        "          LEFT JOIN SERVISGOREVLI G WITH (NOLOCK) ON G.SERVISGOREVLIID=F.SERVISGOREVLIID\r\n" +
        "          LEFT JOIN FATURA FT WITH (NOLOCK) ON FT.FATID=F.FATID\r\n" +
        "          LEFT JOIN NOVAUSER U WITH (NOLOCK) ON U.NOVAUSERID=F.ADD_USERID";

    /// <summary>
    /// The table name is also the log key for every form operation in this class.
    /// </summary>
    public const string BelgeTablo = "SERVISFORM";

    /// <summary>
    /// Builds a form record from a FormSelect row. A null TARIH becomes today and a null SAAT
    /// becomes midnight, but KM stays null. Onayli is true only when DURUMID is 1. Part lines are
    /// not loaded here.
    /// </summary>
    static ServisFormKayit FormOku(System.Data.DataRow r) => new()
    {
        Id = r.Tam("SERVISFORMID"), FormNo = r.Str("FORMNO"),
        Tarih = r["TARIH"] == DBNull.Value ? DateTime.Today : Convert.ToDateTime(r["TARIH"]),
        Saat = SaatOku(r, "SAAT") ?? TimeSpan.Zero,
        PlanTarih = TarihOku(r, "PLANLAMATARIH"), PlanSaat = SaatOku(r, "PLANSAAT"),
        BitisTarih = TarihOku(r, "BITISTARIH"), BitisSaat = SaatOku(r, "BITISSAAT"),
        DurumId = r.Tam("SERVISDURUMID"), DurumAdi = r.Str("SERVISDURUMU"), RenkKodu = r.Str("RENKKODU"),
        CariId = r.Tam("CARIID"), CariKodu = r.Str("CARIKODU"),
        Unvani = r.Str("UNVANI"), Adres = r.Str("ADRES"), Vd = r.Str("VD"), VdNo = r.Str("VDNO"),
        Yetkili = r.Str("FIRMAYETKILI"), CepTel = r.Str("CEPTEL"), Email = r.Str("EMAIL"),
        Marka = r.Str("MARKA"), Model = r.Str("MODEL"), PlakaNo = r.Str("PLAKANO"), Renk = r.Str("RENK"),
        SeriNo = r.Str("SERINO"), SasiNo = r.Str("SASINO"), MotorNo = r.Str("MOTORNO"),
        EkBilgi = r.Str("EKCIHAZBILGI"), Km = r["KM"] == DBNull.Value ? null : r.Tam("KM"),
        MusteriTalebi = r.Str("MUSTERITALEBI"), TespitEdilenAriza = r.Str("TESPITEDILENARIZA"),
        YapilanIslemler = r.Str("YAPILANISLEMLER"), TeslimEden = r.Str("TESLIMEDEN"), TeslimAlan = r.Str("TESLIMALAN"),
        GorevliId = r.Tam("SERVISGOREVLIID"), GorevliAdi = r.Str("GOREVLIADI"),
        Toplam = r.Ondalik("TOPLAM"), Indirim = r.Ondalik("INDIRIM"), NetToplam = r.Ondalik("NETTOPLAM"),
        FatId = r.Tam("FATID"), FaturaNo = r.Str("FATNO"), Onayli = r.Tam("DURUMID") == 1, Ekleyen = r.Str("EKLEYEN"),
    };

    /// <summary>
    /// The third case lists deleted forms: any SIL other than 0 or -1. The upper bound is "before
    /// the day after t2", so all of t2 is included and t1 = t2 lists one whole day. durumId 0 turns
    /// off the status filter.
    /// </summary>
    public static List<ServisFormKayit> Formlar(DateTime t1, DateTime t2, int durumId, KayitDurum durum)
    {
        // Picks the SIL condition that matches the requested record state.
        string silKlozu = durum switch { KayitDurum.Aktif => "ISNULL(F.SIL,0)=0", KayitDurum.Pasif => "ISNULL(F.SIL,0)=-1", _ => "ISNULL(F.SIL,0) NOT IN (0,-1)" };
        // The WHERE, date range and ordering are added to the shared FormSelect text.
        return SpHelper.SorguTablo(FormSelect +
            $"\r\n          WHERE F.FIRMAID=@F AND {silKlozu} AND F.TARIH>=@T1 AND F.TARIH<DATEADD(day,1,@T2)\r\n" +
            "                AND (@D=0 OR F.SERVISDURUMID=@D)\r\n" +
            "          ORDER BY F.TARIH DESC, F.SERVISFORMID DESC",
            ("@F", FirmaId), ("@T1", t1.Date), ("@T2", t2.Date), ("@D", durumId)).Rows.Cast<DataRow>().Select(FormOku).ToList();
    }

    /// <summary>Durum sayfa barı rozetleri için — filtrelenmiş tarih aralığındaki her durumun adeti.</summary>
    public static Dictionary<int, int> DurumSayilari(DateTime t1, DateTime t2) =>
        SpHelper.SorguTablo(
            "SELECT ISNULL(SERVISDURUMID,0) D, COUNT(*) N FROM SERVISFORM WITH (NOLOCK)\r\n" +
            "              WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 AND TARIH>=@T1 AND TARIH<DATEADD(day,1,@T2)\r\n" +
            "              GROUP BY ISNULL(SERVISDURUMID,0)", ("@F", FirmaId), ("@T1", t1.Date), ("@T2", t2.Date))
           .Rows.Cast<DataRow>().ToDictionary(r => r.Tam("D"), r => r.Tam("N"));

    /// <summary>
    /// Only this single-form read loads the part lines. Formlar leaves Parcalar as it is.
    /// </summary>
    public static ServisFormKayit? FormGetir(int id)
    {
        // Also filters on the firm, so an id from another firm returns null.
        var tablo = SpHelper.SorguTablo(FormSelect + " WHERE F.SERVISFORMID=@ID AND F.FIRMAID=@F", ("@ID", id), ("@F", FirmaId));
        // No matching row gives null instead of an exception.
        if (tablo.Rows.Count == 0) return null;
        // Reads the header with FormOku, and the next line adds the part lines.
        var f = FormOku(tablo.Rows[0]);
        // Parts are loaded with a second query.
        f.Parcalar = Parcalar(id);
        return f;
    }

    /// <summary>
    /// Returns the part lines in insert order. A line without its own unit uses the stock unit, and
    /// a null KDVDAHIL is read as 1.
    /// </summary>
    public static List<ServisParca> Parcalar(int formId) =>
        SpHelper.SorguTablo(
            "SELECT P.SERVISPARCAID, ISNULL(P.STOKID,0) STOKID, ISNULL(P.BARKOD,'') BARKOD, ISNULL(S.ADI,'') ADI,\r\n" +
            "                     ISNULL(P.ACIKLAMA,'') ACIKLAMA, ISNULL(P.BIRIM, ISNULL(S.BIRIM,'')) BIRIM,\r\n" +
            "                     ISNULL(P.MIKTAR,0) MIKTAR, ISNULL(P.BFIYAT,0) BFIYAT, ISNULL(P.KDV,0) KDV,\r\n" +
            "                     ISNULL(P.INDY,0) INDY, ISNULL(P.INDT,0) INDT, ISNULL(P.KDVDAHIL,1) KDVDAHIL\r\n" +
            "              FROM SERVISPARCA P WITH (NOLOCK)\r\n" +
            "              LEFT JOIN STOK S WITH (NOLOCK) ON S.STOKID=P.STOKID\r\n" +
            "              WHERE P.SERVISFORMID=@ID ORDER BY P.SERVISPARCAID", ("@ID", formId))
           .Rows.Cast<DataRow>().Select(r => new ServisParca
           {
               Id = r.Tam("SERVISPARCAID"), StokId = r.Tam("STOKID"), Barkod = r.Str("BARKOD"), Adi = r.Str("ADI"),
               Aciklama = r.Str("ACIKLAMA"), Birim = r.Str("BIRIM"), Miktar = r.Ondalik("MIKTAR"), BFiyat = r.Ondalik("BFIYAT"),
               Kdv = r.Ondalik("KDV"), IndYuzde = r.Ondalik("INDY"), IndTutar = r.Ondalik("INDT"), KdvDahil = r.Bool("KDVDAHIL"),
           }).ToList();

    /// <summary>Yeni form numarası — SERVISFORM üzerinden MAX+1.</summary>
    public static string YeniFormNo() =>
        Convert.ToString(SpHelper.Skaler("SELECT ISNULL(MAX(TRY_CAST(FORMNO AS INT)),0)+1 FROM SERVISFORM WITH (NOLOCK) WHERE FIRMAID=@F", ("@F", FirmaId))) ?? "1";

    /// <summary>
    /// Saves a form header and all of its parts in one transaction and returns the form id. Checks
    /// run first, then the totals are worked out, then one SQL batch is built and sent.
    /// </summary>
    public static int FormKaydet(ServisFormKayit f)
    {
        // An approved form is refused before anything else is checked or written.
        if (f.Id > 0 && OnayliMi(f.Id)) throw new Exception("Onaylı servis formu değiştirilemez — önce onayı kaldırın.");
        // The customer title must not be blank.
        if (f.Unvani.Trim().Length == 0) throw new Exception("Müşteri ünvanı / ad soyad boş olamaz.");
        // A status must be chosen; 0 or below counts as none.
        if (f.DurumId <= 0) throw new Exception("Servis durumu seçilmeli.");
        // A blank number gets the next number from YeniFormNo, which counts only FORMNO values
        // that cast to an integer.
        if (f.FormNo.Trim().Length == 0) f.FormNo = YeniFormNo();

        // Drops lines with zero quantity, and lines that have neither a stock id nor a
        // description. Only the remaining lines are totalled and saved.
        var parcalar = f.Parcalar.Where(p => p.Miktar != 0 && (p.StokId > 0 || p.Aciklama.Trim().Length > 0)).ToList();
        // The form totals come from the kept lines. Toplam sums Brut, NetToplam sums KdvliTutar,
        // and Indirim sums Brut minus Toplam. Two lines with Brut 100 and 50 and Toplam 90 and 50
        // give Toplam 150 and Indirim 10.
        f.Toplam = parcalar.Sum(p => p.Brut);
        f.NetToplam = parcalar.Sum(p => p.KdvliTutar);
        // The discount is the gross total minus the line totals.
        f.Indirim = parcalar.Sum(p => p.Brut - p.Toplam);
        // The form stores the colour of its status at save time. If the status is not among the
        // active ones, the form keeps its own RenkKodu.
        string renk = Durumlar(KayitDurum.Aktif).FirstOrDefault(d => d.Id == f.DurumId)?.RenkKodu ?? f.RenkKodu;

        // These header parameters are shared by the insert and the update, and the part parameters
        // are added to the same list below.
        var parametre = new List<(string, object)>
        {
            ("@F", FirmaId), ("@S", SubeId), ("@U", UserId), ("@ID", f.Id),
            ("@NO", Kirp(f.FormNo, 10)), ("@TARIH", f.Tarih.Date), ("@SAAT", f.Saat),
            ("@PT", Nul(f.PlanTarih)), ("@PS", Nul(f.PlanSaat)), ("@BT", Nul(f.BitisTarih)), ("@BS", Nul(f.BitisSaat)),
            ("@DUR", f.DurumId), ("@RENKK", Kirp(renk, 10)), ("@CARI", Nul(f.CariId)),
            ("@UNV", Kirp(f.Unvani, 150)), ("@ADR", Kirp(f.Adres, 150)), ("@VD", Kirp(f.Vd, 20)), ("@VDNO", Kirp(Vkn.Temizle(f.VdNo), 20)),
            ("@YET", Kirp(f.Yetkili, 30)), ("@CEP", Kirp(f.CepTel, 20)), ("@MAIL", Kirp(f.Email, 50)),
            ("@MARKA", Kirp(f.Marka, 20)), ("@MODEL", Kirp(f.Model, 20)), ("@PLAKA", Kirp(f.PlakaNo, 15)), ("@RENK", Kirp(f.Renk, 20)),
            ("@SERI", Kirp(f.SeriNo, 25)), ("@SASI", Kirp(f.SasiNo, 25)), ("@MOTOR", Kirp(f.MotorNo, 25)),
            ("@EK", Kirp(f.EkBilgi, 150)), ("@KM", f.Km ?? (object)DBNull.Value), ("@TALEP", Kirp(f.MusteriTalebi, 350)),
            ("@ARIZA", Kirp(f.TespitEdilenAriza, 350)), ("@ISLEM", Kirp(f.YapilanIslemler, 750)),
            ("@TEDEN", Kirp(f.TeslimEden, 20)), ("@TALAN", Kirp(f.TeslimAlan, 20)), ("@GOR", Nul(f.GorevliId)),
            ("@TOP", f.Toplam), ("@IND", f.Indirim), ("@NET", f.NetToplam),
        };
        // XACT_ABORT makes any failing statement roll back the whole transaction, so the header
        // and the parts are saved together or not at all. @FID carries the form id to the part
        // inserts.
        var sql = new System.Text.StringBuilder("SET XACT_ABORT ON; BEGIN TRAN; DECLARE @FID INT;\n");
        // A new form starts unapproved (DURUMID 0), and the saving user is recorded as the one who
        // started the work.
        if (f.Id <= 0)
            sql.AppendLine(
                "INSERT INTO SERVISFORM (FIRMAID, SUBEID, FORMNO, TARIH, SAAT, PLANLAMATARIH, PLANSAAT, BITISTARIH, BITISSAAT,\r\n" +
                "                     SERVISDURUMID, RENKKODU, CARIID, UNVANI, ADRES, VD, VDNO, FIRMAYETKILI, CEPTEL, EMAIL,\r\n" +
                "                     MARKA, MODEL, PLAKANO, RENK, SERINO, SASINO, MOTORNO, EKCIHAZBILGI, KM,\r\n" +
                "                     MUSTERITALEBI, TESPITEDILENARIZA, YAPILANISLEMLER, TESLIMEDEN, TESLIMALAN, SERVISGOREVLIID,\r\n" +
                "                     TOPLAM, INDIRIM, NETTOPLAM, DURUMID, SIL, ADD_DATE, ADD_USERID, ISIBASLATANUSERID)\r\n" +
                "                  VALUES (@F, @S, @NO, @TARIH, @SAAT, @PT, @PS, @BT, @BS, @DUR, @RENKK, @CARI, @UNV, @ADR, @VD, @VDNO, @YET, @CEP, @MAIL,\r\n" +
                "                     @MARKA, @MODEL, @PLAKA, @RENK, @SERI, @SASI, @MOTOR, @EK, @KM, @TALEP, @ARIZA, @ISLEM, @TEDEN, @TALAN, @GOR,\r\n" +
                "                     @TOP, @IND, @NET, 0, 0, GETDATE(), @U, @U);\r\n" +
                "                  SET @FID = CAST(SCOPE_IDENTITY() AS INT);");
        else
        {
            // An edit deletes every existing part line and inserts the kept lines again, so part
            // ids change on each save.
            sql.AppendLine(
                "UPDATE SERVISFORM SET FORMNO=@NO, TARIH=@TARIH, SAAT=@SAAT, PLANLAMATARIH=@PT, PLANSAAT=@PS, BITISTARIH=@BT, BITISSAAT=@BS,\r\n" +
                "                     SERVISDURUMID=@DUR, RENKKODU=@RENKK, CARIID=@CARI, UNVANI=@UNV, ADRES=@ADR, VD=@VD, VDNO=@VDNO,\r\n" +
                "                     FIRMAYETKILI=@YET, CEPTEL=@CEP, EMAIL=@MAIL, MARKA=@MARKA, MODEL=@MODEL, PLAKANO=@PLAKA, RENK=@RENK,\r\n" +
                "                     SERINO=@SERI, SASINO=@SASI, MOTORNO=@MOTOR, EKCIHAZBILGI=@EK, KM=@KM, MUSTERITALEBI=@TALEP,\r\n" +
                "                     TESPITEDILENARIZA=@ARIZA, YAPILANISLEMLER=@ISLEM, TESLIMEDEN=@TEDEN, TESLIMALAN=@TALAN, SERVISGOREVLIID=@GOR,\r\n" +
                "                     TOPLAM=@TOP, INDIRIM=@IND, NETTOPLAM=@NET, EDIT_DATE=GETDATE(), EDIT_USERID=@U\r\n" +
                "                  WHERE SERVISFORMID=@ID AND FIRMAID=@F;\r\n" +
                "                  SET @FID=@ID;\r\n" +
                "                  DELETE FROM SERVISPARCA WHERE SERVISFORMID=@FID;");
        }
        for (int i = 0; i < parcalar.Count; i++)
        {
            // The line currently being added to the batch.
            var pr = parcalar[i];
            // One INSERT per line, all pointing at @FID.
            sql.AppendLine(
                "INSERT INTO SERVISPARCA (SERVISFORMID, BARKOD, STOKID, ACIKLAMA, BIRIM, MIKTAR, BFIYAT, KDV, INDY, INDT, TOPLAM, KDVDAHIL)\r\n" +
                $"                   VALUES (@FID, @PB{i}, @PS{i}, @PA{i}, @PBR{i}, @PM{i}, @PF{i}, @PK{i}, @PIY{i}, @PIT{i}, @PT{i}, @PD{i});");
            // A part without a stock id stores NULL for STOKID.
            parametre.Add(($"@PB{i}", Kirp(pr.Barkod, 20))); parametre.Add(($"@PS{i}", Nul(pr.StokId)));
            parametre.Add(($"@PA{i}", Kirp(pr.Aciklama, 100))); parametre.Add(($"@PBR{i}", Kirp(pr.Birim, 20)));
            // Quantity, unit price and VAT rate are stored as they are.
            parametre.Add(($"@PM{i}", pr.Miktar)); parametre.Add(($"@PF{i}", pr.BFiyat)); parametre.Add(($"@PK{i}", pr.Kdv));
            // INDT stores the line's discount amount rounded to 2 places, worked out the same way
            // as the form's Indirim.
            parametre.Add(($"@PIY{i}", pr.IndYuzde)); parametre.Add(($"@PIT{i}", Math.Round(pr.Brut - pr.Toplam, 2)));
            // The line total and the VAT-included flag.
            parametre.Add(($"@PT{i}", pr.Toplam)); parametre.Add(($"@PD{i}", pr.KdvDahil));
        }
        // The batch commits and then selects @FID, which Skaler returns as the form id.
        sql.AppendLine("COMMIT; SELECT @FID;");
        // Only an existing form gets a tracker, and it is opened before the batch runs.
        var log = f.Id > 0 ? LogServis.Izle(BelgeTablo, "SERVISFORMID", f.Id) : null;
        // Runs the whole batch in one call and reads the returned id.
        int id = Convert.ToInt32(SpHelper.Skaler(sql.ToString(), parametre.ToArray()));
        // An edit closes its tracker. A new form is logged as added with its number, title, make
        // and model.
        if (log != null) log.DuzeltLogla();
        else LogServis.Ekle(BelgeTablo, id, $"Servis Formu Eklendi \\ No {f.FormNo} \\ {f.Unvani} \\ {f.Marka} {f.Model}".Trim());
        // The new id is written back, so saving the same object again updates it instead of
        // inserting.
        f.Id = id;
        return id;
    }

    /// <summary>
    /// A missing form or a null DURUMID reads as 0, so only a stored 1 counts as approved.
    /// </summary>
    public static bool OnayliMi(int formId) => Convert.ToInt32(SpHelper.Skaler("SELECT ISNULL(DURUMID,0) FROM SERVISFORM WITH (NOLOCK) WHERE SERVISFORMID=@ID", ("@ID", formId)) ?? 0) == 1;

    /// <summary>Liste panosundan hızlı durum değişikliği.</summary>
    public static void DurumDegistir(int formId, int durumId)
    {
        // Only an active status is accepted. Its current colour is copied onto the form along with
        // the status id.
        var durum = Durumlar(KayitDurum.Aktif).FirstOrDefault(d => d.Id == durumId) ?? throw new Exception("Durum bulunamadı.");
        // The edit is tracked around the update, in the same way as FormKaydet.
        var log = LogServis.Izle(BelgeTablo, "SERVISFORMID", formId);
        SpHelper.SorguCalistir(
            "UPDATE SERVISFORM SET SERVISDURUMID=@D, RENKKODU=@R, EDIT_DATE=GETDATE(), EDIT_USERID=@U\r\n" +
            "              WHERE SERVISFORMID=@ID AND FIRMAID=@F", ("@D", durumId), ("@R", Kirp(durum.RenkKodu, 10)), ("@U", UserId), ("@ID", formId), ("@F", FirmaId));
        // Completes the status-change log.
        log.DuzeltLogla();
    }

    /// <summary>
    /// Each form is updated and logged on its own, not inside one transaction.
    /// </summary>
    public static void OnayDegistir(IEnumerable<int> formIdler, bool onay)
    {
        // Goes through each id given.
        foreach (int id in formIdler)
        {
            // Approving records the current user as the one who finished the work. Removing
            // approval leaves the earlier finishing user in place.
            SpHelper.SorguCalistir(
                "UPDATE SERVISFORM SET DURUMID=@D, EDIT_DATE=GETDATE(), EDIT_USERID=@U,\r\n" +
                "                         ISIBITIRENUSERID = CASE WHEN @D=1 THEN @U ELSE ISIBITIRENUSERID END\r\n" +
                "                  WHERE SERVISFORMID=@ID AND FIRMAID=@F", ("@D", onay ? 1 : 0), ("@U", UserId), ("@ID", id), ("@F", FirmaId));
            // Writes a separate approve or unapprove log entry for each form.
            LogServis.Yaz(BelgeTablo, onay ? "ONAY" : "ONAYKALDIR", onay ? "Servis Formu Onaylandı" : "Servis Formu Onayı Kaldırıldı", id);
        }
    }

    /// <summary>
    /// Soft-deletes a form that is not approved.
    /// </summary>
    public static void FormSil(int id, string? aciklama)
    {
        // An approved form must have its approval removed before it can be deleted.
        if (OnayliMi(id)) throw new Exception("Onaylı servis formu silinemez — önce onayı kaldırın.");
        // Parts stay in SERVISPARCA; only the form header is marked deleted.
        SpHelper.SorguCalistir("UPDATE SERVISFORM SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE SERVISFORMID=@ID AND FIRMAID=@F", ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        // The description passed in is added to the delete log text.
        LogServis.Sil(BelgeTablo, id, "Servis Formu Silindi \\ " + aciklama);
    }

    /// <summary>Fatura kesimi sonrası servis formunu faturaya bağla.</summary>
    public static void FormFaturaBagla(int formId, int fatId)
    {
        // FATUUID comes from the first FATURADETAY row returned for the invoice, or NULL if there
        // is none.
        SpHelper.SorguCalistir(
            "UPDATE SERVISFORM SET FATID=@FAT,\r\n" +
            "                     FATUUID=(SELECT TOP 1 UUID FROM FATURADETAY WITH (NOLOCK) WHERE FATID=@FAT),\r\n" +
            "                     EDIT_DATE=GETDATE(), EDIT_USERID=@U\r\n" +
            "              WHERE SERVISFORMID=@ID AND FIRMAID=@F", ("@FAT", fatId), ("@U", UserId), ("@ID", formId), ("@F", FirmaId));
        // The link to the invoice is logged against the form.
        LogServis.Yaz(BelgeTablo, "FATURA", $"Fatura Kesildi \\ FATID {fatId}", formId);
    }

    // =================================================================
    // SÖZLEŞMELER + ABONELİK DÖNEMLERİ
    // =================================================================

    const string SozlesmeSelect =
        "SELECT S.SOZLESMEID, ISNULL(S.HESAPID,0) HESAPID, LTRIM(RTRIM(ISNULL(H.KODU,''))) HKODU, ISNULL(H.ACIKLAMA,'') HADI,\r\n" +
        "                 S.SOZLESMETARIHI, S.BITISTARIHI, S.ILKFTARIHI, ISNULL(S.AY,0) AY, ISNULL(S.AYLIKTUTAR,0) AYLIKTUTAR,\r\n" +
        "                 ISNULL(S.TOPLAMTUTAR,0) TOPLAMTUTAR, ISNULL(S.KDVDAHILMI,0) KDVDAHILMI,\r\n" +
        "                 ISNULL(S.YAZILIMBEDELI,0) YAZILIMBEDELI, ISNULL(S.DONANIMBEDELI,0) DONANIMBEDELI, ISNULL(S.DIGERBEDEL,0) DIGERBEDEL,\r\n" +
        "                 ISNULL(S.YAZILIMHESAPID,0) YAZILIMHESAPID, ISNULL(S.DONANIMHESAPID,0) DONANIMHESAPID, ISNULL(S.DIGERHESAPID,0) DIGERHESAPID,\r\n" +
        "                 ISNULL(S.YAZILIMSTOKID,0) YAZILIMSTOKID, ISNULL(S.DONANIMSTOKID,0) DONANIMSTOKID, ISNULL(S.DIGERSTOKID,0) DIGERSTOKID,\r\n" +
        "                 ISNULL(S.FISTURID,62) FISTURID, ISNULL(S.ACIKLAMA,'') ACIKLAMA,\r\n" +
        "                 (SELECT COUNT(*) FROM SOZLESMEDETAY D WITH (NOLOCK) WHERE D.SOZLESMEID=S.SOZLESMEID) DONEMSAY,\r\n" +
        "                 (SELECT COUNT(*) FROM SOZLESMEDETAY D WITH (NOLOCK) WHERE D.SOZLESMEID=S.SOZLESMEID AND ISNULL(D.FATID,0)>0) KESILENSAY\r\n" +
        "          FROM SOZLESME S WITH (NOLOCK)\r\n" +
        "          LEFT JOIN MUH_HESAP H WITH (NOLOCK) ON H.HESAPID=S.HESAPID";

    /// <summary>
    /// Dates fall back in a chain. The first invoice date falls back to the contract date and then
    /// to today, and a missing start or end date becomes today.
    /// </summary>
    static Sozlesme SozlesmeOku(System.Data.DataRow r) => new()
    {
        Id = r.Tam("SOZLESMEID"), HesapId = r.Tam("HESAPID"), HesapKodu = r.Str("HKODU"), HesapAdi = r.Str("HADI"),
        BaslangicTarihi = TarihOku(r, "SOZLESMETARIHI") ?? DateTime.Today, BitisTarihi = TarihOku(r, "BITISTARIHI") ?? DateTime.Today,
        IlkFaturaTarihi = TarihOku(r, "ILKFTARIHI") ?? TarihOku(r, "SOZLESMETARIHI") ?? DateTime.Today,
        Ay = r.Tam("AY"), AylikTutar = r.Ondalik("AYLIKTUTAR"), ToplamTutar = r.Ondalik("TOPLAMTUTAR"), KdvDahil = r.Bool("KDVDAHILMI"),
        YazilimBedeli = r.Ondalik("YAZILIMBEDELI"), DonanimBedeli = r.Ondalik("DONANIMBEDELI"), DigerBedel = r.Ondalik("DIGERBEDEL"),
        YazilimHesapId = r.Tam("YAZILIMHESAPID"), DonanimHesapId = r.Tam("DONANIMHESAPID"), DigerHesapId = r.Tam("DIGERHESAPID"),
        YazilimStokId = r.Tam("YAZILIMSTOKID"), DonanimStokId = r.Tam("DONANIMSTOKID"), DigerStokId = r.Tam("DIGERSTOKID"),
        FisTurId = r.Tam("FISTURID"), Aciklama = r.Str("ACIKLAMA"),
        DonemSayisi = r.Tam("DONEMSAY"), KesilenSayisi = r.Tam("KESILENSAY"),
    };

    /// <summary>
    /// Uses the same SIL mapping as Formlar. The newest contracts come first.
    /// </summary>
    public static List<Sozlesme> Sozlesmeler(KayitDurum durum)
    {
        // Builds the SIL condition for active, passive, or deleted contracts.
        string silKlozu = durum switch { KayitDurum.Aktif => "ISNULL(S.SIL,0)=0", KayitDurum.Pasif => "ISNULL(S.SIL,0)=-1", _ => "ISNULL(S.SIL,0) NOT IN (0,-1)" };
        // Sorted by contract date descending, then id descending.
        return SpHelper.SorguTablo(SozlesmeSelect + $" WHERE S.FIRMAID=@F AND {silKlozu} ORDER BY S.SOZLESMETARIHI DESC, S.SOZLESMEID DESC",
            ("@F", FirmaId)).Rows.Cast<DataRow>().Select(SozlesmeOku).ToList();
    }

    /// <summary>
    /// Returns null when the id does not exist for this firm.
    /// </summary>
    public static Sozlesme? SozlesmeGetir(int id)
    {
        // The firm filter keeps other firms' contracts out of the result.
        var tablo = SpHelper.SorguTablo(SozlesmeSelect + " WHERE S.SOZLESMEID=@ID AND S.FIRMAID=@F", ("@ID", id), ("@F", FirmaId));
        // Reads the single row, or gives null if there is none.
        return tablo.Rows.Count == 0 ? null : SozlesmeOku(tablo.Rows[0]);
    }

    /// <summary>
    /// Lists a contract's periods by invoice date; a null FTARIH reads as today.
    /// </summary>
    public static List<SozlesmeDonem> Donemler(int sozlesmeId) =>
        SpHelper.SorguTablo(
            "SELECT SOZLESMEDETAYID, FTARIH, ISNULL(YIL,0) YIL, ISNULL(AY,0) AY, ISNULL(YAZILIMBEDELI,0) YAZILIMBEDELI,\r\n" +
            "                     ISNULL(DONANIMBEDELI,0) DONANIMBEDELI, ISNULL(DIGERBEDELI,0) DIGERBEDELI, ISNULL(FTACIKLAMA,'') FTACIKLAMA,\r\n" +
            "                     ISNULL(FTKESILDI,0) FTKESILDI, ISNULL(FATID,0) FATID\r\n" +
            "              FROM SOZLESMEDETAY WITH (NOLOCK) WHERE SOZLESMEID=@ID ORDER BY FTARIH, SOZLESMEDETAYID", ("@ID", sozlesmeId)).Rows.Cast<DataRow>().Select(r => new SozlesmeDonem
            {
                Id = r.Tam("SOZLESMEDETAYID"), FTarih = TarihOku(r, "FTARIH") ?? DateTime.Today, Yil = r.Tam("YIL"), Ay = r.Tam("AY"),
                YazilimBedeli = r.Ondalik("YAZILIMBEDELI"), DonanimBedeli = r.Ondalik("DONANIMBEDELI"), DigerBedeli = r.Ondalik("DIGERBEDELI"),
                Aciklama = r.Str("FTACIKLAMA"), Kesildi = r.Bool("FTKESILDI"), FatId = r.Tam("FATID"),
            }).ToList();

    /// <summary>
    /// Saves the contract header only. Existing periods are not rebuilt here; DonemOlustur does
    /// that.
    /// </summary>
    public static int SozlesmeKaydet(Sozlesme s)
    {
        // A customer account is required.
        if (s.HesapId <= 0) throw new Exception("Cari hesap seçilmeli.");
        // Only fiscal types 52 and 62 are accepted.
        if (s.FisTurId is not (52 or 62)) throw new Exception("Fatura türü Stok Satış (52) ya da Hizmet Satış (62) olmalı.");
        var p = new (string, object)[]
        {
            ("@F", FirmaId), ("@S", SubeId), ("@U", UserId), ("@ID", s.Id), ("@H", s.HesapId),
            ("@ST", s.BaslangicTarihi.Date), ("@BT", s.BitisTarihi.Date), ("@IT", s.IlkFaturaTarihi.Date),
            ("@AY", s.Ay), ("@AT", s.AylikTutar), ("@TT", s.ToplamTutar), ("@KD", s.KdvDahil),
            ("@YB", s.YazilimBedeli), ("@DB", s.DonanimBedeli), ("@GB", s.DigerBedel),
            ("@YH", Nul(s.YazilimHesapId)), ("@DH", Nul(s.DonanimHesapId)), ("@GH", Nul(s.DigerHesapId)),
            ("@YS", Nul(s.YazilimStokId)), ("@DS", Nul(s.DonanimStokId)), ("@GS", Nul(s.DigerStokId)),
            ("@FT", s.FisTurId), ("@ACK", Kirp(s.Aciklama, 150)),
        };
        // A new contract is always stored with currency 'TL' and rate 1.
        if (s.Id <= 0)
        {
            // Returns the new identity from the same batch as the insert.
            int y = Convert.ToInt32(SpHelper.Skaler(
                "INSERT INTO SOZLESME (FIRMAID, SUBEID, HESAPID, SOZLESMETARIHI, BITISTARIHI, ILKFTARIHI, AY, AYLIKTUTAR, TOPLAMTUTAR,\r\n" +
                "                                       KDVDAHILMI, YAZILIMBEDELI, DONANIMBEDELI, DIGERBEDEL, YAZILIMHESAPID, DONANIMHESAPID, DIGERHESAPID,\r\n" +
                "                                       YAZILIMSTOKID, DONANIMSTOKID, DIGERSTOKID, FISTURID, DOVIZ, KUR, ACIKLAMA, SIL, ADD_DATE, ADD_USERID)\r\n" +
                "                  VALUES (@F, @S, @H, @ST, @BT, @IT, @AY, @AT, @TT, @KD, @YB, @DB, @GB, @YH, @DH, @GH, @YS, @DS, @GS, @FT, 'TL', 1,\r\n" +
                "                          @ACK, 0, GETDATE(), @U);\r\n" +
                "                  SELECT CAST(SCOPE_IDENTITY() AS INT)", p));
            // Logs the new contract, writes the id back into s and returns it.
            LogServis.Ekle("SOZLESME", y, $"Sözleşme Eklendi \\ {s.HesapAdi} \\ {s.Ay} ay \\ {s.AylikTutar:N2}"); s.Id = y; return y;
        }
        // Opened before the update so that DuzeltLogla can record the edit.
        var log = LogServis.Izle("SOZLESME", "SOZLESMEID", s.Id);
        // Updates every header field. Currency and rate are not changed.
        SpHelper.SorguCalistir(
            "UPDATE SOZLESME SET HESAPID=@H, SOZLESMETARIHI=@ST, BITISTARIHI=@BT, ILKFTARIHI=@IT, AY=@AY, AYLIKTUTAR=@AT,\r\n" +
            "                     TOPLAMTUTAR=@TT, KDVDAHILMI=@KD, YAZILIMBEDELI=@YB, DONANIMBEDELI=@DB, DIGERBEDEL=@GB,\r\n" +
            "                     YAZILIMHESAPID=@YH, DONANIMHESAPID=@DH, DIGERHESAPID=@GH, YAZILIMSTOKID=@YS, DONANIMSTOKID=@DS,\r\n" +
            "                     DIGERSTOKID=@GS, FISTURID=@FT, ACIKLAMA=@ACK, EDIT_DATE=GETDATE(), EDIT_USERID=@U\r\n" +
            "              WHERE SOZLESMEID=@ID AND FIRMAID=@F",
            p);
        // Completes the edit log.
        log.DuzeltLogla();
        // Edits return the id that came in.
        return s.Id;
    }

    /// <summary>Sözleşmenin aylık dönemlerini yeniden oluşturur; faturası kesilmiş dönem varsa
    /// reddedilir.</summary>
    public static int DonemOlustur(int sozlesmeId)
    {
        // Refuses to rebuild the periods once any of them is linked to an invoice.
        if (Convert.ToInt32(SpHelper.Skaler("SELECT COUNT(*) FROM SOZLESMEDETAY WITH (NOLOCK) WHERE SOZLESMEID=@ID AND ISNULL(FATID,0)>0", ("@ID", sozlesmeId))) > 0)
            throw new Exception("Bu sözleşmenin faturası kesilmiş dönemleri var — dönemler yeniden oluşturulamaz.");
        // In one transaction, deletes all periods and creates AY new ones numbered 0 to AY-1,
        // using sys.all_objects as a source of rows. Each period falls on the last day of its
        // month. A first invoice date in month M with AY 3 gives the ends of M, M+1 and M+2. The
        // amounts and description are copied from the contract. AY 0 leaves the contract with no
        // periods.
        SpHelper.SorguCalistir(
            "SET XACT_ABORT ON; BEGIN TRAN;\r\n" +
            "              DELETE FROM SOZLESMEDETAY WHERE SOZLESMEID=@ID;\r\n" +
            "              DECLARE @AY INT, @ILK DATE;\r\n" +
            "              SELECT @AY=ISNULL(AY,0), @ILK=ISNULL(ILKFTARIHI, SOZLESMETARIHI) FROM SOZLESME WHERE SOZLESMEID=@ID AND FIRMAID=@F;\r\n" +
            "              ;WITH N AS (SELECT TOP (ISNULL(@AY,0)) ROW_NUMBER() OVER (ORDER BY (SELECT NULL))-1 I FROM sys.all_objects)\r\n" +
            "              INSERT INTO SOZLESMEDETAY (SOZLESMEID, FTARIH, YIL, AY, YAZILIMBEDELI, DONANIMBEDELI, DIGERBEDELI, FTKESILDI, FATID, FTACIKLAMA)\r\n" +
            "              SELECT S.SOZLESMEID, EOMONTH(DATEADD(MONTH, N.I, @ILK)), YEAR(EOMONTH(DATEADD(MONTH, N.I, @ILK))),\r\n" +
            "                     MONTH(EOMONTH(DATEADD(MONTH, N.I, @ILK))), S.YAZILIMBEDELI, S.DONANIMBEDELI, S.DIGERBEDEL, 0, NULL, S.ACIKLAMA\r\n" +
            "              FROM SOZLESME S CROSS JOIN N WHERE S.SOZLESMEID=@ID AND S.FIRMAID=@F;\r\n" +
            "              COMMIT;", ("@ID", sozlesmeId), ("@F", FirmaId));
        // Logs the rebuild against the contract.
        LogServis.Yaz("SOZLESME", "DONEM", "Aylık Dönemler Oluşturuldu", sozlesmeId);
        // Returns the number of periods by reading them back.
        return Donemler(sozlesmeId).Count;
    }

    public static void DonemGuncelle(SozlesmeDonem d)
    {
        // The update matches only uninvoiced rows, so zero affected rows means the period is
        // invoiced or does not exist, and both cases throw. YIL and AY are taken from the new
        // date.
        if (SpHelper.SorguCalistir(
            "UPDATE SOZLESMEDETAY SET FTARIH=@T, YIL=YEAR(@T), AY=MONTH(@T), YAZILIMBEDELI=@Y, DONANIMBEDELI=@D, DIGERBEDELI=@G, FTACIKLAMA=@A\r\n" +
            "              WHERE SOZLESMEDETAYID=@ID AND ISNULL(FATID,0)=0",
            ("@T", d.FTarih.Date), ("@Y", d.YazilimBedeli), ("@D", d.DonanimBedeli), ("@G", d.DigerBedeli),
            ("@A", Kirp(d.Aciklama, 150)), ("@ID", d.Id)) == 0)
            throw new Exception("Faturası kesilmiş dönem değiştirilemez.");
    }

    /// <summary>Stok ya da cari hesap için görünen ad.</summary>
    public static string KarsiAdi(int id, bool stok)
    {
        // No id gives an empty name. An id with no row gives "ID 12", for example.
        if (id <= 0) return "";
        // Stock names come from STOK. Accounts are shown as code, a dash, and description from
        // MUH_HESAP.
        var tablo = stok
            ? SpHelper.SorguTablo("SELECT ISNULL(ADI,'') AD FROM STOK WITH (NOLOCK) WHERE STOKID=@ID", ("@ID", id))
            : SpHelper.SorguTablo("SELECT LTRIM(RTRIM(ISNULL(KODU,'')))+' — '+ISNULL(ACIKLAMA,'') AD FROM MUH_HESAP WITH (NOLOCK) WHERE HESAPID=@ID", ("@ID", id));
        // Uses the first row's AD value if a row was found.
        return tablo.Rows.Count > 0 ? tablo.Rows[0].Str("AD") : $"ID {id}";
    }

    public static void SozlesmeSil(int id, string? ad)
    {
        // A contract with invoiced periods cannot be deleted, but it can still be set to passive.
        if (Convert.ToInt32(SpHelper.Skaler("SELECT COUNT(*) FROM SOZLESMEDETAY WITH (NOLOCK) WHERE SOZLESMEID=@ID AND ISNULL(FATID,0)>0", ("@ID", id))) > 0)
            throw new Exception("Faturası kesilmiş dönemleri olan sözleşme silinemez — Pasif yapabilirsiniz.");
        // Soft-deletes only the header; its periods stay in SOZLESMEDETAY.
        SpHelper.SorguCalistir("UPDATE SOZLESME SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE SOZLESMEID=@ID AND FIRMAID=@F", ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        // Logs the delete together with the name passed in.
        LogServis.Sil("SOZLESME", id, "Sözleşme Silindi \\ " + ad);
    }

    /// <summary>
    /// Switches the contract between passive (-1) and active (0) without checking its periods.
    /// </summary>
    public static void SozlesmeAktifPasif(int id, bool pasif) =>
        SpHelper.SorguCalistir("UPDATE SOZLESME SET SIL=@SIL, EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE SOZLESMEID=@ID AND FIRMAID=@F",
            ("@SIL", pasif ? -1 : 0), ("@U", UserId), ("@ID", id), ("@F", FirmaId));

    /// <summary>Belirli ay içindeki (yıl,ay) sözleşme dönemleri — toplu fatura için.</summary>
    public static List<SozlesmeFaturaSatir> FaturaDonemleri(int yil, int ay) =>
        SpHelper.SorguTablo(
            "SELECT SD.SOZLESMEDETAYID, S.SOZLESMEID, SD.FTARIH, ISNULL(S.FISTURID,62) FISTURID, ISNULL(S.HESAPID,0) HESAPID,\r\n" +
            "                     LTRIM(RTRIM(ISNULL(H.KODU,''))) HKODU, ISNULL(H.ACIKLAMA,'') UNVANI, ISNULL(H.VD,'') VD,\r\n" +
            "                     REPLACE(ISNULL(H.VDNO,''),' ','') VDNO, ISNULL(H.ADRES1,'') ADRES1, ISNULL(H.ADRES2,'') ADRES2,\r\n" +
            "                     ISNULL(H.SEHIR,'') SEHIR, ISNULL(H.EMAIL,'') EMAIL,\r\n" +
            "                     ISNULL(S.YAZILIMHESAPID,0) YAZILIMHESAPID, ISNULL(S.DONANIMHESAPID,0) DONANIMHESAPID, ISNULL(S.DIGERHESAPID,0) DIGERHESAPID,\r\n" +
            "                     ISNULL(S.YAZILIMSTOKID,0) YAZILIMSTOKID, ISNULL(S.DONANIMSTOKID,0) DONANIMSTOKID, ISNULL(S.DIGERSTOKID,0) DIGERSTOKID,\r\n" +
            "                     ISNULL(SD.YAZILIMBEDELI,0) YAZILIMBEDELI, ISNULL(SD.DONANIMBEDELI,0) DONANIMBEDELI, ISNULL(SD.DIGERBEDELI,0) DIGERBEDELI,\r\n" +
            "                     ISNULL(SD.FTKESILDI,0) FTKESILDI, ISNULL(SD.FATID,0) FATID, ISNULL(F.FATNO,'') FATNO,\r\n" +
            "                     ISNULL(SD.FTACIKLAMA,'') FTACIKLAMA, ISNULL(S.KDVDAHILMI,0) KDVDAHILMI\r\n" +
            "              FROM SOZLESMEDETAY SD WITH (NOLOCK)\r\n" +
            "              JOIN SOZLESME S WITH (NOLOCK) ON S.SOZLESMEID=SD.SOZLESMEID\r\n" +
            "              LEFT JOIN MUH_HESAP H WITH (NOLOCK) ON H.HESAPID=S.HESAPID\r\n" +
            "              LEFT JOIN FATURA F WITH (NOLOCK) ON F.FATID=SD.FATID AND ISNULL(F.SIL,0)=0\r\n" +
            "              WHERE ISNULL(S.SIL,0)=0 AND S.FIRMAID=@F AND YEAR(SD.FTARIH)=@Y AND MONTH(SD.FTARIH)=@A\r\n" +
            "              ORDER BY H.ACIKLAMA",
            ("@F", FirmaId), ("@Y", yil), ("@A", ay)).Rows.Cast<DataRow>().Select(r => new SozlesmeFaturaSatir
            {
                DetayId = r.Tam("SOZLESMEDETAYID"), SozlesmeId = r.Tam("SOZLESMEID"), FTarih = Convert.ToDateTime(r["FTARIH"]),
                FisTurId = r.Tam("FISTURID"), HesapId = r.Tam("HESAPID"), HesapKodu = r.Str("HKODU"), Unvani = r.Str("UNVANI"),
                Vd = r.Str("VD"), VdNo = r.Str("VDNO"), Adres1 = r.Str("ADRES1"), Adres2 = r.Str("ADRES2"), Sehir = r.Str("SEHIR"), Email = r.Str("EMAIL"),
                YazilimHesapId = r.Tam("YAZILIMHESAPID"), DonanimHesapId = r.Tam("DONANIMHESAPID"), DigerHesapId = r.Tam("DIGERHESAPID"),
                YazilimStokId = r.Tam("YAZILIMSTOKID"), DonanimStokId = r.Tam("DONANIMSTOKID"), DigerStokId = r.Tam("DIGERSTOKID"),
                YazilimBedeli = r.Ondalik("YAZILIMBEDELI"), DonanimBedeli = r.Ondalik("DONANIMBEDELI"), DigerBedeli = r.Ondalik("DIGERBEDELI"),
                Kesildi = r.Bool("FTKESILDI"), FatId = r.Tam("FATID"), FaturaNo = r.Str("FATNO"), FtAciklama = r.Str("FTACIKLAMA"),
                KdvDahil = r.Bool("KDVDAHILMI"),
            }).ToList();

    /// <summary>
    /// A fatId of 0 or below removes the link: FATID becomes NULL and FTKESILDI 0. Any positive id
    /// sets FTKESILDI to 1.
    /// </summary>
    public static void DonemFaturaBagla(int detayId, int fatId) =>
        SpHelper.SorguCalistir("UPDATE SOZLESMEDETAY SET FATID=@FAT, FTKESILDI=CASE WHEN @FAT>0 THEN 1 ELSE 0 END WHERE SOZLESMEDETAYID=@ID",
            ("@FAT", fatId > 0 ? fatId : DBNull.Value), ("@ID", detayId));
}
