/*
 * Thin layer over the central database's MOBIL_* stored procedures for the dealer screen. Each
 * method builds named parameters, runs one procedure through SpHelper on the Merkez connection
 * string, and maps result rows by column name into BayiFirma, FirmaOdeme, BayiSecim or
 * FirmaKartBilgi. The shared static Durum, set by DurumCoz, supplies PortalId, which most calls
 * send as @ISTEYENFIRMAID, so DurumCoz must run for the right firm before the other calls. Most
 * write calls also send the session user's id as @USERID.
 */
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;
using static ElmeMex.Masaustu.Data.DbBaglanti;
using static ElmeMex.Masaustu.Data.DrUzanti;

namespace ElmeMex.Masaustu.Satis;

/// <summary>Bayi ekranı servisi (MOBIL_* SP'leri).</summary>
public static class BayiServis
{
    /// <summary>Portal firma kimliği (Durum.PortalFirmaId).</summary>
    private static int PortalId => Durum.PortalFirmaId;
    private static int UserId => Oturum.Kullanici?.NovaUserId ?? 0;
    /// <summary>
    /// Read through a property, so MerkezDizesi is called again on every access rather than cached
    /// here.
    /// </summary>
    private static string Merkez => MerkezDizesi();

    /// <summary>
    /// Shared for the whole process; only DurumCoz assigns it, and PortalId reads its firm id, so
    /// until a successful DurumCoz every request goes out with the id held by BayiDurum.Yok.
    /// </summary>
    public static BayiDurum Durum { get; private set; } = BayiDurum.Yok;

    public static void DurumCoz(string firmaKodu)
    {
        // Reset before the lookup so that an empty result or any exception leaves Yok instead of
        // the status of a previously resolved firm.
        Durum = BayiDurum.Yok;
        try
        {
            var t = SpHelper.SpTablo(Merkez, "MOBIL_BAYI_DURUM", ("@FIRMAKODU", firmaKodu));
            if (t.Rows.Count == 0) return;
            DataRow r = t.Rows[0];
            // Only the first row counts; BAYIMI and ALTBAYI become true only for the value 1, and
            // any other number reads as false.
            Durum = new BayiDurum(Tam(r, "FIRMAID"), Tam(r, "BAYIMI") == 1, Tam(r, "ALTBAYI") == 1);
        }
        catch { /* varsayılan: Yok */ }
    }

    /// <summary>
    /// Lists the firms the portal firm may see, one BayiFirma per row; DBTURU, AKTIF, ALTBAYI,
    /// SABLONMU and DEMOMODU turn into flags by comparing with 1, and date columns stay null when
    /// empty.
    /// </summary>
    public static List<BayiFirma> Firmalar()
    {
        var list = new List<BayiFirma>();
        DataTable t = SpHelper.SpTablo(Merkez, "MOBIL_BAYI_FIRMALAR",
            ("@ISTEYENFIRMAID", PortalId));
        foreach (DataRow r in t.Rows)
            list.Add(new BayiFirma
            {
                FirmaId = Tam(r, "FIRMAID"),
                Kodu = Str(r, "FIRMAKODU"),
                Unvan = Str(r, "UNVANI"),
                Yetkili = Str(r, "FIRMAYETKILI"),
                Gsm = Str(r, "CEPTEL"),
                Email = Str(r, "EMAIL"),
                Il = Str(r, "IL"),
                Bulut = Tam(r, "DBTURU") == 1,
                Aktif = Tam(r, "AKTIF") == 1,
                AltBayi = Tam(r, "ALTBAYI") == 1,
                Sablon = Tam(r, "SABLONMU") == 1,
                UyelikTarihi = Tarih(r, "UYELIKTARIHI"),
                UyelikBitis = Tarih(r, "UYELIKBITIS"),
                UyariMesaji = Str(r, "UYARIMESAJI"),
                DemoModu = Tam(r, "DEMOMODU") == 1,
                DemoBitis = Tarih(r, "DEMOBITISTARIH"),
                BayiId = Tam(r, "BAYIID"),
                BayiAdi = Str(r, "BAYIADI"),
                SonOdeme = Tarih(r, "SONODEME"),
                ToplamOdeme = Ondalik(r, "TOPLAMODEME"),
            });
        return list;
    }

    /// <summary>Şirket listesi (bayi atama seçimi).</summary>
    public static List<BayiSecim> BayiListe()
    {
        var list = new List<BayiSecim>();
        // Unlike the firm list, this procedure gets no parameters, so the choice list does not
        // depend on PortalId.
        DataTable t = SpHelper.SpTablo(Merkez, "MOBIL_BAYI_LISTE");
        foreach (DataRow r in t.Rows)
            list.Add(new BayiSecim(Tam(r, "FIRMAID"), Str(r, "FIRMAKODU"), Str(r, "UNVANI")));
        return list;
    }

    /// <summary>Kopya şablonlar.</summary>
    public static List<(BayiSecim Kaynak, int Stok, int Grup)> SablonListe()
    {
        var list = new List<(BayiSecim, int, int)>();
        // Each tuple pairs a template firm with its stock and group counts, read from STOKSAYI and
        // GRUPSAYI.
        DataTable t = SpHelper.SpTablo(Merkez, "MOBIL_SABLON_FIRMALAR");
        foreach (DataRow r in t.Rows)
            list.Add((new BayiSecim(Tam(r, "FIRMAID"), Str(r, "FIRMAKODU"), Str(r, "UNVANI")),
                      Tam(r, "STOKSAYI"), Tam(r, "GRUPSAYI")));
        return list;
    }

    /// <summary>Yeni şirket; opsiyonel şablon kopyası.</summary>
    public static (int FirmaId, int KopyaGrup, int KopyaStok, int KopyaBarkod, int KopyaConfig) Olustur(
        string firmaKodu, string unvan, string yetkili, string gsm, string email, string il, string ilce,
        int bayiId, DateTime? uyelikBitis,
        string adminKodu, string adminSifre, string adminAd, int kaynakFirmaId)
    {
        // Reads the first result row directly, so the procedure must return at least one row; an
        // empty result throws instead of returning. The admin account fields and kaynakFirmaId go
        // in the same call as the firm data.
        DataRow r = SpHelper.SpTablo(Merkez, "MOBIL_FIRMA_OLUSTUR",
            ("@ISTEYENFIRMAID", PortalId),
            ("@FIRMAKODU", firmaKodu), ("@UNVANI", unvan), ("@YETKILI", yetkili),
            ("@CEPTEL", gsm), ("@EMAIL", email), ("@IL", il), ("@ILCE", ilce),
            ("@BAYIID", bayiId), ("@UYELIKBITIS", uyelikBitis),
            ("@ADMINKODU", adminKodu), ("@ADMINSIFRE", adminSifre), ("@ADMINAD", adminAd),
            ("@KAYNAKFIRMAID", kaynakFirmaId), ("@USERID", UserId)).Rows[0];
        // Returns the new firm id plus the KOPYA* counts of groups, stock, barcodes and config
        // rows that the procedure reports.
        return (Tam(r, "FIRMAID"), Tam(r, "KOPYAGRUP"), Tam(r, "KOPYASTOK"), Tam(r, "KOPYABARKOD"), Tam(r, "KOPYACONFIG"));
    }

    /// <summary>Ödeme kaydet (yeni; odemeId=0) veya güncelle. Dönüş: UYELIKBITIS.</summary>
    public static DateTime? OdemeKaydet(int odemeId, int firmaId, DateTime odemeTarihi, DateTime? donem1,
        DateTime? donem2, decimal tutar, string odemeSekli, string alanAdi, string aciklama)
    {
        DataTable t = SpHelper.SpTablo(Merkez, "MOBIL_FIRMA_ODEME_KAYDET",
            ("@ISTEYENFIRMAID", PortalId), ("@ODEMEID", odemeId), ("@FIRMAID", firmaId),
            ("@ODEMETARIHI", odemeTarihi), ("@DONEM1", donem1), ("@DONEM2", donem2),
            ("@TUTAR", tutar), ("@ODEMESEKLI", odemeSekli), ("@ALANADI", alanAdi),
            ("@ACIKLAMA", aciklama), ("@USERID", UserId));
        // The first row's UYELIKBITIS is handed back as the firm's membership end; null when no
        // row comes back or the value is empty, so callers cannot tell those two cases apart.
        return t.Rows.Count > 0 ? Tarih(t.Rows[0], "UYELIKBITIS") : null;
    }

    public static List<FirmaOdeme> Odemeler(int firmaId)
    {
        var list = new List<FirmaOdeme>();
        DataTable t = SpHelper.SpTablo(Merkez, "MOBIL_FIRMA_ODEMELER",
            ("@ISTEYENFIRMAID", PortalId), ("@FIRMAID", firmaId));
        // A null ODEMETARIHI becomes today's date because OdemeTarihi is not nullable, while
        // Donem1 and Donem2 keep null.
        foreach (DataRow r in t.Rows)
            list.Add(new FirmaOdeme
            {
                OdemeId = Tam(r, "ODEMEID"),
                FirmaId = Tam(r, "FIRMAID"),
                FirmaKodu = Str(r, "FIRMAKODU"),
                Unvan = Str(r, "UNVANI"),
                OdemeTarihi = Tarih(r, "ODEMETARIHI") ?? DateTime.Today,
                Donem1 = Tarih(r, "DONEM1"),
                Donem2 = Tarih(r, "DONEM2"),
                Tutar = Ondalik(r, "TUTAR"),
                OdemeSekli = Str(r, "ODEMESEKLI"),
                AlanAdi = Str(r, "ALANADI"),
                Aciklama = Str(r, "ACIKLAMA"),
                TahsilEden = Str(r, "TAHSILEDEN"),
            });
        return list;
    }

    /// <summary>
    /// Deletes one payment by id; no firm id is passed, only the requesting portal firm and the
    /// user.
    /// </summary>
    public static void OdemeSil(int odemeId) =>
        SpHelper.SpCalistir(Merkez, "MOBIL_FIRMA_ODEME_SIL",
            ("@ISTEYENFIRMAID", PortalId), ("@ODEMEID", odemeId), ("@USERID", UserId));

    /// <summary>
    /// Booleans go to the procedure as 1 or 0, the same encoding the read methods decode with == 1.
    /// </summary>
    public static void LisansGuncelle(int firmaId, DateTime? uyelikBitis, bool aktif, string uyariMesaji,
        bool demoModu, DateTime? demoBitis) =>
        SpHelper.SpCalistir(Merkez, "MOBIL_FIRMA_LISANS",
            ("@ISTEYENFIRMAID", PortalId), ("@FIRMAID", firmaId), ("@UYELIKBITIS", uyelikBitis),
            ("@AKTIF", aktif ? 1 : 0), ("@UYARIMESAJI", uyariMesaji),
            ("@DEMOMODU", demoModu ? 1 : 0), ("@DEMOBITISTARIH", demoBitis), ("@USERID", UserId));

    /// <summary>Bayi ata.</summary>
    public static void BayiAta(int firmaId, int bayiId) =>
        SpHelper.SpCalistir(Merkez, "MOBIL_FIRMA_BAYIATA",
            ("@ISTEYENFIRMAID", PortalId), ("@FIRMAID", firmaId), ("@BAYIID", bayiId), ("@USERID", UserId));

    /// <summary>Alt Bayi / Şablon bayrakları.</summary>
    public static void Isaretle(int firmaId, string alan, bool deger) =>
        SpHelper.SpCalistir(Merkez, "MOBIL_FIRMA_ISARET",
            ("@ISTEYENFIRMAID", PortalId), ("@FIRMAID", firmaId), ("@ALAN", alan), ("@DEGER", deger ? 1 : 0), ("@USERID", UserId));

    /// <summary>Firma tam kart bilgisi (bağlantı alanları dahil).</summary>
    public static FirmaKartBilgi? Kart(int firmaId)
    {
        // Returns null when the procedure yields no row, so a caller can tell that case from a
        // card whose fields are empty.
        DataTable t = SpHelper.SpTablo(Merkez, "MOBIL_FIRMA_KART",
            ("@ISTEYENFIRMAID", PortalId), ("@FIRMAID", firmaId));
        if (t.Rows.Count == 0) return null;
        DataRow r = t.Rows[0];
        return new FirmaKartBilgi
        {
            Unvan = Str(r, "UNVANI"), Yetkili = Str(r, "FIRMAYETKILI"), CepTel = Str(r, "CEPTEL"),
            IsTel = Str(r, "ISTEL"), Email = Str(r, "EMAIL"), Web = Str(r, "WEB"),
            Vd = Str(r, "VD"), VdNo = Str(r, "VDNO"), Adres1 = Str(r, "ADRES1"), Adres2 = Str(r, "ADRES2"),
            Il = Str(r, "IL"), Ilce = Str(r, "ILCE"),
            Bulut = Tam(r, "DBTURU") == 1, YerelSql = Str(r, "YERELSQL"), YerelDb = Str(r, "YERELSQLDB"),
            YerelUser = Str(r, "YERELSQLUSER"), YerelPass = Str(r, "YERELSQLPASS"), UzakSql = Str(r, "UZAKSQL"),
        };
    }

    /// <summary>Firma düzelt. baglantiDahil=false → bağlantı alanları gönderilmez.</summary>
    public static void KartGuncelle(int firmaId, FirmaKartBilgi k, bool baglantiDahil = true)
    {
        // Spaces are stripped from VdNo before sending, so '123 456' goes out as '123456'; the
        // other text fields go as given.
        var p = new List<(string, object?)>
        {
            ("@ISTEYENFIRMAID", PortalId), ("@FIRMAID", firmaId),
            ("@UNVANI", k.Unvan), ("@YETKILI", k.Yetkili), ("@CEPTEL", k.CepTel),
            ("@ISTEL", k.IsTel), ("@EMAIL", k.Email), ("@WEB", k.Web),
            ("@VD", k.Vd), ("@VDNO", k.VdNo.Replace(" ", "")), ("@ADRES1", k.Adres1),
            ("@ADRES2", k.Adres2), ("@IL", k.Il), ("@ILCE", k.Ilce),
            ("@USERID", UserId),
        };
        // When false, the six connection parameters, DBTURU included, are left out of the call
        // entirely rather than sent empty.
        if (baglantiDahil)
        {
            p.Add(("@DBTURU", k.Bulut ? 1 : 0));
            p.Add(("@YERELSQL", k.YerelSql)); p.Add(("@YERELSQLDB", k.YerelDb));
            p.Add(("@YERELSQLUSER", k.YerelUser)); p.Add(("@YERELSQLPASS", k.YerelPass));
            p.Add(("@UZAKSQL", k.UzakSql));
        }
        SpHelper.SpCalistir(Merkez, "MOBIL_FIRMA_DUZELT", p.ToArray());
    }

    public static void KoduDegistir(int firmaId, string yeniKodu) =>
        SpHelper.SpCalistir(Merkez, "MOBIL_FIRMA_KODU_DEGISTIR",
            ("@ISTEYENFIRMAID", PortalId), ("@FIRMAID", firmaId), ("@YENIFIRMAKODU", yeniKodu), ("@USERID", UserId));

    public static void LogYaz(int firmaId, string islem, string aciklama)
    {
        try
        {
            Kullanici? k = Oturum.Kullanici;
            SpHelper.SpCalistir(Merkez, "MOBIL_FIRMA_LOG_EKLE",
                ("@ISTEYENFIRMAID", PortalId), ("@FIRMAID", firmaId), ("@ISLEM", islem), ("@ACIKLAMA", aciklama),
                ("@KULLANICI", k?.AdSoyad ?? ""), ("@BILGISAYARADI", Environment.MachineName));
        }
        catch { /* log hatası akışı bozmaz */ }
    }

    /// <summary>
    /// Returns the procedure's table unmapped, so its column names are whatever the procedure
    /// produces.
    /// </summary>
    public static DataTable LogOku(int firmaId) =>
        SpHelper.SpTablo(Merkez, "MOBIL_FIRMA_LOG",
            ("@ISTEYENFIRMAID", PortalId), ("@FIRMAID", firmaId));

    /// <summary>
    /// Yields null when the column is absent from the result or holds DBNull; otherwise uses
    /// Convert.ToDateTime, which throws on a value it cannot convert.
    /// </summary>
    private static DateTime? Tarih(DataRow r, string kolon) =>
        r.Table.Columns.Contains(kolon) && r[kolon] != DBNull.Value ? Convert.ToDateTime(r[kolon]) : null;

    // DrUzanti'nın uzantı yöntemleri 'using static' ile düz çağrı olarak gelmez; düz çağrılar buraya.
    private static string Str(DataRow r, string kolon) => r.Str(kolon);
    private static int Tam(DataRow r, string kolon) => r.Tam(kolon);
    private static decimal Ondalik(DataRow r, string kolon) => r.Ondalik(kolon);
}

/// <summary>Belge eki kaydı.</summary>
public sealed class BelgeKayit
{
    public int BelgelerId;
    public Guid BelgeGuid;
    public string BelgeAdi = "", BelgeTuru = "", BelgeAciklama = "";
    public DateTime EklemeZamani;
}
