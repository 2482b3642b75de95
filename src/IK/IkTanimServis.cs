/*
 * Reads and writes the HR definition cards in the IK_* tables, always filtered to the session's
 * firm: job titles, dated payroll parameter sets with their per-overtime and per-extra-payment
 * defaults, overtime definitions, extra payments and deductions, SGK law articles, public holidays
 * and occupation codes. Each save trims and checks its input, rejects a duplicate, and then either
 * inserts and returns the new identity or updates between LogServis.Izle and DuzeltLogla. Deletes
 * are soft: SIL is set to -2. Rows that carry a MERKEZID get FIRMADEGISTI raised when they are
 * edited or deleted here, and MerkezDegerineDon clears that flag and reruns the central sync.
 * Reads of parameter details layer the stored rows over the current definitions, so definitions
 * must exist before their values mean anything.
 */
using System.Data;

using System.Globalization;

using ElmeMex.Masaustu.Auth;

using ElmeMex.Masaustu.Common;

using ElmeMex.Masaustu.Data;

using ElmeMex.Masaustu.Satis;



namespace ElmeMex.Masaustu.IK;



/// <summary>

/// İK tanım kartlarının bakım işlemleri. Ünvan, bordro parametresi,

/// mesai, ek ödeme, SGK kanun maddesi, resmî tatil ve meslek kodu — hepsi

/// IK_* tablolarında, soft-delete (SIL alanı) kuralına uygun.

/// </summary>

public static class IkTanimServis

{

    /// <summary>
    /// SQL fragment added to UPDATE SET lists. Rows with a MERKEZID get FIRMADEGISTI=1, which marks
    /// them as changed locally. Rows created locally, with a NULL MERKEZID, keep FIRMADEGISTI NULL.
    /// </summary>
    private const string FirmaDegistiSet = "FIRMADEGISTI = CASE WHEN MERKEZID IS NULL THEN NULL ELSE 1 END";

    private const string TipKosul = "((@TIP IS NULL AND ISNULL(BORDROTIPI,'')='') OR BORDROTIPI=@TIP)";



    /// <summary>
    /// Turkish culture for ToUpper, so a code typed as "fi" is stored as "Fİ" rather than "FI".
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");



    /// <summary>
    /// Read from the session on every access. Every query filters or stamps FIRMAID with it, so no
    /// method reaches another firm's rows.
    /// </summary>
    private static int FirmaId => Oturum.Kullanici.FirmaId;

    /// <summary>
    /// Stamped into ADD_USERID, EDIT_USERID and DEL_USERID, and into the detail rows' ADD_USERID.
    /// </summary>
    private static int UserId => Oturum.Kullanici.NovaUserId;



    /// <summary>Bordro Parametreleri panelindeki sayı alanlarının sırası,

    /// başlığı, birimi ve panel grubu — okuma ve kayıt da aynı

    /// listeyi kullanır.</summary>

    public static readonly (string Alan, string Baslik, string Birim, string Grup)[] ParametreAlanlari =

    {

        ("ASGARIUCRETBRUT", "Asgari Ücret (Brüt, aylık)", "TL", "Ücret ve SGK"),

        ("SGKTAVAN", "SGK Tavanı (aylık)", "TL", "Ücret ve SGK"),

        ("SGKISCI", "SGK İşçi Payı", "%", "Ücret ve SGK"),

        ("ISSIZLIKISCI", "İşsizlik İşçi Payı", "%", "Ücret ve SGK"),

        ("SGKISVEREN", "SGK İşveren Payı", "%", "Ücret ve SGK"),

        ("ISSIZLIKISVEREN", "İşsizlik İşveren Payı", "%", "Ücret ve SGK"),

        ("SGDPISCI", "SGDP İşçi (Emekli)", "%", "Ücret ve SGK"),

        ("SGDPISVEREN", "SGDP İşveren (Emekli)", "%", "Ücret ve SGK"),

        ("KISAVADELI", "Kısa Vadeli (Stajyer / Çırak)", "%", "Ücret ve SGK"),

        ("DAMGAORAN", "Damga Vergisi", "‰", "Ücret ve SGK"),

        ("KIDEMTAVAN", "Kıdem Tazminatı Tavanı", "TL", "Ücret ve SGK"),

        ("BESORAN", "BES Otomatik Katılım", "%", "Ücret ve SGK"),

        ("YEMEKISTISNA", "Yemek İstisnası", "TL/gün", "İstisna ve İndirimler"),

        ("SGKYEMEKISTISNA", "Yemek İstisnası (SGK)", "TL/gün", "İstisna ve İndirimler"),

        ("YOLISTISNA", "Yol İstisnası", "TL/gün", "İstisna ve İndirimler"),

        ("ASGARIDESTEK", "Asgari Ücret Desteği", "TL/gün", "İstisna ve İndirimler"),

        ("ENGELLI1", "Engelli İndirimi 1. Derece", "TL/ay", "İstisna ve İndirimler"),

        ("ENGELLI2", "Engelli İndirimi 2. Derece", "TL/ay", "İstisna ve İndirimler"),

        ("ENGELLI3", "Engelli İndirimi 3. Derece", "TL/ay", "İstisna ve İndirimler"),

        ("HAFTALIKSAAT", "Haftalık Çalışma Süresi", "saat", "İstisna ve İndirimler"),

        ("GUNLUKSAAT", "Günlük Çalışma Süresi", "saat", "İstisna ve İndirimler"),

        ("FMYILLIKSINIR", "Yıllık Fazla Mesai Sınırı", "saat", "İstisna ve İndirimler"),

        ("GVDILIM1", "1. Dilim Üst Sınırı", "TL", "Gelir Vergisi Dilimleri"),

        ("GVORAN1", "1. Dilim Oranı", "%", "Gelir Vergisi Dilimleri"),

        ("GVDILIM2", "2. Dilim Üst Sınırı", "TL", "Gelir Vergisi Dilimleri"),

        ("GVORAN2", "2. Dilim Oranı", "%", "Gelir Vergisi Dilimleri"),

        ("GVDILIM3", "3. Dilim Üst Sınırı", "TL", "Gelir Vergisi Dilimleri"),

        ("GVORAN3", "3. Dilim Oranı", "%", "Gelir Vergisi Dilimleri"),

        ("GVDILIM4", "4. Dilim Üst Sınırı", "TL", "Gelir Vergisi Dilimleri"),

        ("GVORAN4", "4. Dilim Oranı", "%", "Gelir Vergisi Dilimleri"),

        ("GVORAN5", "5. Dilim Oranı (aşan kısım)", "%", "Gelir Vergisi Dilimleri"),

    };



    /// <summary>
    /// Id/name pairs. The array order is the display order, and the Id is the integer value that is
    /// kept.
    /// </summary>
    public static readonly (int Id, string Adi)[] IndirimTurleri =

    {

        (0, "İşveren payından puan indirimi"),

        (1, "Asgari ücret üzerinden işveren hissesi"),

        (2, "Asgari ücret üzerinden işçi + işveren hissesi"),

        (3, "Prime esas kazanç üzerinden işveren hissesi (%)"),

        (4, "Sabit tutar"),

    };

    /// <summary>
    /// The array order differs from Id order: day-type entries come first, then the extra-hour
    /// entries. Ids 0 to 4 are the ones Mesailer treats as hour-based when a row has no BIRIM.
    /// </summary>
    public static readonly (int Id, string Adi)[] MesaiTurleri =

    {

        (5, "Normal Çalışma"), (6, "Hafta Tatili (ücretli gün)"), (7, "Resmî Tatil (çalışılmayan)"),

        (8, "Ücretli İzin"), (10, "Ücretsiz İzin"), (11, "Rapor"),

        (0, "Fazla Mesai"), (1, "Fazla Sürelerle Çalışma"), (2, "Hafta Tatili Çalışması"),

        (3, "Resmî Tatil Çalışması (UBGT)"), (4, "Gece Zammı"), (9, "Diğer"),

    };

    /// <summary>
    /// Birim values used by Mesailer: 0 means hours and 1 means days.
    /// </summary>
    public static readonly (int Id, string Adi)[] MesaiBirimleri = { (0, "Saat"), (1, "Gün") };

    public static readonly (int Id, string Adi)[] EkOdemeTurleri = { (0, "Ek Ödeme"), (1, "Kesinti") };

    public static readonly (int Id, string Adi)[] HesapSekilleri = { (0, "Brüt"), (1, "Net") };

    public static readonly (int Id, string Adi)[] HesaplamaTurleri =

        { (0, "Sabit Tutar"), (1, "Brüt Ücretin %'si"), (2, "Günlük Tutar × Çalışılan Gün") };

    public static readonly (int Id, string Adi)[] IstisnaTurleri =

        { (0, "Yok"), (1, "Yemek İstisnası"), (2, "Yol İstisnası") };



    // ---- ortak yardımcılar ----



    private static string Kirp(string? s, int n)

    {

        // Null becomes empty, and trimming happens before the cut. For example, "  ABCDEFGHIJKL "
        // with n=10 gives "ABCDEFGHIJ".
        s = (s ?? "").Trim();

        return s.Length <= n ? s : s[..n];

    }



    /// <summary>
    /// A value that is empty after trimming is written as NULL instead of ''. Nul stores only the
    /// date part and turns null, or any year of 1900 or earlier, into NULL.
    /// </summary>
    private static object NulStr(string? s, int n) { var v = Kirp(s, n); return v.Length > 0 ? v : DBNull.Value; }

    private static object Nul(DateTime? t) => t.HasValue && t.Value.Year > 1900 ? t.Value.Date : DBNull.Value;

    /// <summary>
    /// Maps a NULL column to a null DateTime rather than failing in Convert.
    /// </summary>
    private static DateTime? Tarih(DataRow r, string kol) =>

        r[kol] is DBNull ? null : Convert.ToDateTime(r[kol]);



    /// <summary>
    /// Fills the fields shared by the central-linked cards. Only the name of the key column differs
    /// per table.
    /// </summary>
    private static void MerkezliOku(IkMerkezliKayit x, DataRow r, string idKol)

    {

        x.Id = r.Tam(idKol);

        x.MerkezId = r.Tam("MERKEZID");

        x.FirmaDegisti = r.Bool("FIRMADEGISTI");

    }



    /// <summary>
    /// Shared soft delete for the central-linked tables. Because FirmaDegistiSet is applied too,
    /// deleting a row that came from the central also flags it as a local change. The log entry is
    /// written after the UPDATE.
    /// </summary>
    private static void MerkezliSil(string tablo, string idKol, int id, string log)

    {

        SpHelper.SorguCalistir(

            $"""

            UPDATE {tablo} SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U, {FirmaDegistiSet}

            WHERE {idKol}=@ID AND FIRMAID=@F

            """,

            ("@U", UserId), ("@ID", id), ("@F", FirmaId));

        LogServis.Sil(tablo, id, log);

    }



    /// <summary>Şube kartı: yerel değişiklik bayrağını ve silme işaretini

    /// kaldırır, ardından merkez senkronunu çalıştırıp özetini döndürür —

    /// kart merkezin değerine döner.</summary>

    public static string MerkezDegerineDon(string senkronAd, string tablo, string idKol, int id)

    {

        // Only rows that have a MERKEZID are reset, so a local-only card is left as it is,
        // although the sync below still runs and its summary is returned.
        SpHelper.SorguCalistir(

            $"""

            UPDATE {tablo} SET FIRMADEGISTI=0, SIL=0

            WHERE {idKol}=@ID AND FIRMAID=@F AND MERKEZID IS NOT NULL

            """, ("@ID", id), ("@F", FirmaId));

        return IkMerkezSenkron.Calistir(true, false, senkronAd).Ozet;

    }



    // ---- IKUNVAN ----



    public static List<IkUnvan> Unvanlar(KayitDurum durum = KayitDurum.Aktif)

    {

        // PSAYI counts undeleted personnel of the same firm who hold this title. UnvanSil relies
        // on it. A NULL SIRA sorts as 999, which puts it after any numbered entry.
        DataTable dt = SpHelper.SorguTablo(

            $"""

            SELECT U.*, (SELECT COUNT(*) FROM IK_PERSONEL P WITH (NOLOCK)

                        WHERE P.FIRMAID=U.FIRMAID AND P.UNVANID=U.IK_UNVANID AND ISNULL(P.SIL,0)=0) PSAYI

            FROM IK_UNVAN U WITH (NOLOCK)

            WHERE U.FIRMAID=@F AND {TanimServis.SilKosul(durum, "U")}

            ORDER BY ISNULL(U.SIRA,999), U.ADI

            """, ("@F", FirmaId));

        return dt.Rows.Cast<DataRow>().Select(r => new IkUnvan

        {

            Id = r.Tam("IK_UNVANID"),

            Kodu = r.Str("KODU"),

            Adi = r.Str("ADI"),

            Sira = r.Tam("SIRA"),

            Aciklama = r.Str("ACIKLAMA"),

            PersonelSayisi = r.Tam("PSAYI"),

        }).ToList();

    }



    /// <summary>
    /// An Id of zero or less means a new record. Otherwise the existing row is updated and its Id
    /// is returned.
    /// </summary>
    public static int UnvanKaydet(IkUnvan x)

    {

        string adi = Kirp(x.Adi, 100);

        // The name is required after trimming, so a name made only of spaces is rejected.
        if (adi.Length == 0) throw new Exception("Ünvan adı boş olamaz.");

        // The same parameter array serves both the INSERT and the UPDATE. Each statement uses only
        // the names it needs.
        var p = new (string, object)[]

        {

            ("@KOD", NulStr(x.Kodu, 20)), ("@AD", adi), ("@S", x.Sira),

            ("@ACK", NulStr(x.Aciklama, 250)), ("@F", FirmaId), ("@U", UserId), ("@ID", x.Id),

        };

        if (x.Id <= 0)

        {

            // The INSERT and SCOPE_IDENTITY run in one batch, so the returned value is the
            // identity created by this statement.
            int yeniId = Convert.ToInt32(SpHelper.Skaler(

                """

                INSERT INTO IK_UNVAN (FIRMAID, KODU, ADI, SIRA, ACIKLAMA, SIL, ADD_DATE, ADD_USERID)

                  VALUES (@F, @KOD, @AD, @S, @ACK, 0, GETDATE(), @U); SELECT CAST(SCOPE_IDENTITY() AS INT)

                """, p));

            LogServis.Ekle("IK_UNVAN", yeniId, "Ünvan Eklendi \\ " + adi);

            return yeniId;

        }

        // The log watcher is opened on the row before the UPDATE and closed with DuzeltLogla after
        // it. Every save in this class keeps that bracket around its UPDATE.
        LogIzleme izleme = LogServis.Izle("IK_UNVAN", "IK_UNVANID", x.Id);

        // Titles carry no MERKEZID handling here, so neither this update nor UnvanSil touches
        // FIRMADEGISTI.
        SpHelper.SorguCalistir(

            """

            UPDATE IK_UNVAN SET KODU=@KOD, ADI=@AD, SIRA=@S, ACIKLAMA=@ACK,

                                EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE IK_UNVANID=@ID AND FIRMAID=@F

            """, p);

        izleme.DuzeltLogla();

        return x.Id;

    }



    public static void UnvanSil(IkUnvan x)

    {

        // The count comes from the object as Unvanlar loaded it and is not queried again. A title
        // shown with 3 personnel is refused even if those people have since moved.
        if (x.PersonelSayisi > 0)

            throw new Exception($"Bu ünvanda {x.PersonelSayisi} aktif personel var — önce personelin ünvanını değiştirin.");

        SpHelper.SorguCalistir(

            "UPDATE IK_UNVAN SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE IK_UNVANID=@ID AND FIRMAID=@F",

            ("@U", UserId), ("@ID", x.Id), ("@F", FirmaId));

        LogServis.Sil("IK_UNVAN", x.Id, "Ünvan Silindi \\ " + x.Adi);

    }



    // ---- IKPRM ----



    public static List<IkBordroParametre> Parametreler(KayitDurum durum = KayitDurum.Aktif) =>

        SpHelper.SorguTablo(

            $"""

            SELECT * FROM IK_BORDRO_PARAMETRE WITH (NOLOCK) WHERE FIRMAID=@F

            AND {TanimServis.SilKosul(durum)} ORDER BY GECERLILIK DESC

            """, ("@F", FirmaId))

        .Rows.Cast<DataRow>()

        .Select(ParametreOku)

        .ToList();



    /// <summary>
    /// Builds a set from one row. Fields in ParametreAlanlari whose column is absent read as 0, but
    /// ParametreKaydet names every field as a column, so writing needs all of them.
    /// </summary>
    private static IkBordroParametre ParametreOku(DataRow r)

    {

        var x = new IkBordroParametre { Gecerlilik = Convert.ToDateTime(r["GECERLILIK"]), Aciklama = r.Str("ACIKLAMA") };

        MerkezliOku(x, r, "IK_BORDRO_PARAMETREID");

        // x.D is keyed by the field names in ParametreAlanlari, the same keys that the indexer
        // x[alan] in ParametreKaydet reads.
        foreach (var (alan, _, _, _) in ParametreAlanlari) x.D[alan] = r.Table.Columns.Contains(alan) ? r.Ondalik(alan) : 0;

        return x;

    }



    /// <summary>Verilen tarihe geçerli parametre seti (yoksa null)</summary>

    public static IkBordroParametre? Parametre(DateTime tarih)

    {

        // Picks the newest undeleted set whose GECERLILIK is on or before the date. For example,
        // with sets starting in months 1 and 7 of a year, a date in month 3 returns the month-1
        // set.
        var dt = SpHelper.SorguTablo(

            """

            SELECT TOP 1 * FROM IK_BORDRO_PARAMETRE WITH (NOLOCK)

              WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 AND GECERLILIK<=@T ORDER BY GECERLILIK DESC

            """, ("@F", FirmaId), ("@T", tarih.Date));

        // A date earlier than every set returns null, so callers must handle the case of no
        // parameters.
        return dt.Rows.Count > 0 ? ParametreOku(dt.Rows[0]) : null;

    }



    public static int ParametreKaydet(IkBordroParametre x)

    {

        // Keeps one undeleted set per validity date. The record's own Id is excluded, so saving an
        // existing set again without a date change passes. A new record (Id ≤ 0) is compared
        // against all sets.
        if (Convert.ToInt32(SpHelper.Skaler(

            "SELECT COUNT(*) FROM IK_BORDRO_PARAMETRE WITH (NOLOCK) WHERE FIRMAID=@F AND GECERLILIK=@G AND ISNULL(SIL,0)=0 AND IK_BORDRO_PARAMETREID<>@ID",

            ("@F", FirmaId), ("@G", x.Gecerlilik.Date), ("@ID", x.Id))) > 0)

            throw new Exception($"{x.Gecerlilik:dd.MM.yyyy} tarihli başka bir parametre seti var.");

        var p = new List<(string, object)>

        {

            ("@GEC", x.Gecerlilik.Date), ("@ACK", NulStr(x.Aciklama, 150)), ("@F", FirmaId), ("@U", UserId), ("@ID", x.Id),

        };

        // The column list and parameter names are both generated from ParametreAlanlari. Adding an
        // entry there adds it to the INSERT and the UPDATE, and the table must have that column.
        var alanlar = ParametreAlanlari.Select(a => a.Alan).ToArray();

        foreach (string alan in alanlar) p.Add(("@" + alan, x[alan]));

        if (x.Id <= 0)

        {

            int yeniId = Convert.ToInt32(SpHelper.Skaler(

                $"""

                INSERT INTO IK_BORDRO_PARAMETRE (FIRMAID, GECERLILIK, ACIKLAMA, {string.Join(", ", alanlar)}, SIL, ADD_DATE, ADD_USERID)

                   VALUES (@F, @GEC, @ACK, {string.Join(", ", alanlar.Select(k => "@" + k))}, 0, GETDATE(), @U);

                   SELECT CAST(SCOPE_IDENTITY() AS INT)

                """, p.ToArray()));

            LogServis.Ekle("IK_BORDRO_PARAMETRE", yeniId, $"Bordro Parametresi Eklendi \\ {x.Gecerlilik:dd.MM.yyyy}");

            return yeniId;

        }

        LogIzleme izleme = LogServis.Izle("IK_BORDRO_PARAMETRE", "IK_BORDRO_PARAMETREID", x.Id);

        // The collection expression copies the list into the array that SorguCalistir takes, just
        // as p.ToArray() does above.
        SpHelper.SorguCalistir(

            $"""

            UPDATE IK_BORDRO_PARAMETRE SET GECERLILIK=@GEC, ACIKLAMA=@ACK, {string.Join(", ", alanlar.Select(k => $"{k}=@{k}"))},

                      {FirmaDegistiSet}, EDIT_DATE=GETDATE(), EDIT_USERID=@U

               WHERE IK_BORDRO_PARAMETREID=@ID AND FIRMAID=@F

            """, [.. p]);

        izleme.DuzeltLogla();

        return x.Id;

    }



    public static void ParametreSil(IkBordroParametre x) =>

        MerkezliSil("IK_BORDRO_PARAMETRE", "IK_BORDRO_PARAMETREID", x.Id,

            $"Bordro Parametresi Silindi \\ {x.Gecerlilik:dd.MM.yyyy}");



    // ---- BORDRO PARAMETRE DETAYI ----



    private static object TipParam(string? tip) =>

        !string.IsNullOrWhiteSpace(tip) ? Kirp(tip, 40) : DBNull.Value;



    /// <summary>Parametre setinin bordro tipi kapsamındaki değerleri — ay kolonu (1-12)</summary>

    public static List<IkParamMesai> ParametreMesaileri(int parametreId, string bordroTipi)

    {

        // The result has one entry per active overtime definition, whether or not a value is
        // stored. With parametreId ≤ 0, which is an unsaved set, only the definition data is
        // filled.
        var mesailer = Mesailer(KayitDurum.Aktif);

        var degerler = new Dictionary<int, DataRow>();

        // Rows are keyed by MESAIID. If one scope held two rows for the same definition, the last
        // one read would win.
        if (parametreId > 0)

            foreach (DataRow r in SpHelper.SorguTablo(

                "SELECT * FROM IK_BORDRO_PARAMETRE_MESAI WITH (NOLOCK) WHERE FIRMAID=@F AND PARAMETREID=@P AND ((@TIP IS NULL AND ISNULL(BORDROTIPI,'')='') OR BORDROTIPI=@TIP)",

                ("@F", FirmaId), ("@P", parametreId), ("@TIP", TipParam(bordroTipi))).Rows)

                degerler[r.Tam("MESAIID")] = r;



        return mesailer.Select(m =>

        {

            // TanimKatsayi keeps the definition's own multiplier, so the screen can show it next
            // to the set's override in Katsayi.
            var x = new IkParamMesai { MesaiId = m.Id, Kodu = m.Kodu, Adi = m.Adi, Tur = m.Tur, Birim = m.Birim, TanimKatsayi = m.Katsayi };

            if (degerler.TryGetValue(m.Id, out DataRow? r))

            {

                // A NULL KATSAYI stays null, meaning no override, rather than becoming 0.
                x.Katsayi = r["KATSAYI"] is DBNull ? null : r.Ondalik("KATSAYI");

                x.Varsayilan = r.Ondalik("VARSAYILAN");

                // Columns AY1 to AY12 map to Ay[0] to Ay[11]. A NULL month stays null, so "no
                // value" and 0 remain different.
                for (int i = 0; i < 12; i++) x.Ay[i] = r["AY" + (i + 1)] is DBNull ? null : r.Ondalik("AY" + (i + 1));

            }

            return x;

        }).ToList();

    }



    /// <summary>
    /// Same overlay as ParametreMesaileri, but over the active extra-payment definitions and keyed
    /// by EKODEMEID.
    /// </summary>
    public static List<IkParamEk> ParametreEkleri(int parametreId, string bordroTipi)

    {

        var ekOdemeler = EkOdemeler(KayitDurum.Aktif);

        var degerler = new Dictionary<int, DataRow>();

        if (parametreId > 0)

            foreach (DataRow r in SpHelper.SorguTablo(

                "SELECT * FROM IK_BORDRO_PARAMETRE_EK WITH (NOLOCK) WHERE FIRMAID=@F AND PARAMETREID=@P AND ((@TIP IS NULL AND ISNULL(BORDROTIPI,'')='') OR BORDROTIPI=@TIP)",

                ("@F", FirmaId), ("@P", parametreId), ("@TIP", TipParam(bordroTipi))).Rows)

                degerler[r.Tam("EKODEMEID")] = r;



        return ekOdemeler.Select(e =>

        {

            var x = new IkParamEk { EkOdemeId = e.Id, Kodu = e.Kodu, Adi = e.Adi, Tur = e.Tur };

            // Only the gross and net amounts are stored per set. Everything else comes from the
            // definition.
            if (degerler.TryGetValue(e.Id, out DataRow? r)) { x.Tutar = r.Ondalik("TUTAR"); x.NetTutar = r.Ondalik("NETTUTAR"); }

            return x;

        }).ToList();

    }



    /// <summary>Parametre setinin mesai / ek ödeme varsayılanlarını bordro tipi

    /// kapsamında yazar — kaydedilen kapsamdaki eski kayıt önce silinir (REPLACE mantığı).</summary>

    public static void ParametreDetayKaydet(int parametreId, string bordroTipi, IEnumerable<IkParamMesai> mesailer, IEnumerable<IkParamEk> ekler)

    {

        // Computed once so that the DELETEs and the INSERTs address the same scope. Other bordro
        // types of the same set are not touched.
        object tip = TipParam(bordroTipi);



        // Deleting the whole scope first means that an entry left out of the input lists is
        // removed, not kept.
        SpHelper.SorguCalistir(

            "DELETE FROM IK_BORDRO_PARAMETRE_MESAI WHERE FIRMAID=@F AND PARAMETREID=@P AND ((@TIP IS NULL AND ISNULL(BORDROTIPI,'')='') OR BORDROTIPI=@TIP)",

            ("@F", FirmaId), ("@P", parametreId), ("@TIP", tip));

        SpHelper.SorguCalistir(

            "DELETE FROM IK_BORDRO_PARAMETRE_EK WHERE FIRMAID=@F AND PARAMETREID=@P AND ((@TIP IS NULL AND ISNULL(BORDROTIPI,'')='') OR BORDROTIPI=@TIP)",

            ("@F", FirmaId), ("@P", parametreId), ("@TIP", tip));



        // Only entries whose DegerVar is true are written. The rest disappear from the scope after
        // the DELETE above.
        foreach (var m in mesailer.Where(m => m.DegerVar))

        {

            var p = new List<(string, object)>

            {

                ("@F", FirmaId), ("@P", parametreId), ("@TIP", tip), ("@M", m.MesaiId),

                ("@K", (object?)m.Katsayi ?? DBNull.Value), ("@V", (object)m.Varsayilan),

                ("@U", UserId),

            };

            // Each null month is written as NULL, so ParametreMesaileri reads it back as null.
            for (int i = 0; i < 12; i++) p.Add(($"@A{i + 1}", (object?)m.Ay[i] ?? DBNull.Value));

            SpHelper.SorguCalistir(

                """

                INSERT INTO IK_BORDRO_PARAMETRE_MESAI (FIRMAID, PARAMETREID, BORDROTIPI, MESAIID, KATSAYI, VARSAYILAN,

                                                        AY1, AY2, AY3, AY4, AY5, AY6,

                                                        AY7, AY8, AY9, AY10, AY11, AY12, ADD_DATE, ADD_USERID)

                  VALUES (@F, @P, @TIP, @M, @K, @V, @A1, @A2, @A3, @A4, @A5, @A6, @A7, @A8, @A9, @A10, @A11, @A12, GETDATE(), @U)

                """, [.. p]);

        }

        // An extra payment with both amounts at zero gets no row. ParametreEkleri then shows it
        // with no stored values.
        foreach (var e in ekler.Where(e => e.Tutar != 0 || e.NetTutar != 0))

            SpHelper.SorguCalistir(

                """

                INSERT INTO IK_BORDRO_PARAMETRE_EK (FIRMAID, PARAMETREID, BORDROTIPI, EKODEMEID, TUTAR, NETTUTAR, ADD_DATE, ADD_USERID)

                  VALUES (@F, @P, @TIP, @E, @T, @N, GETDATE(), @U)

                """,

                ("@F", FirmaId), ("@P", parametreId), ("@TIP", tip), ("@E", e.EkOdemeId),

                ("@T", e.Tutar), ("@N", e.NetTutar), ("@U", UserId));

        // A blank bordro type is logged as "Tümü", the general scope.
        LogServis.Yaz("IK_BORDRO_PARAMETRE", "Mesai / Ek Varsayılanları",

            $"Parametre seti {parametreId}, bordro tipi “{(string.IsNullOrWhiteSpace(bordroTipi) ? "Tümü" : bordroTipi)}” mesai / ek varsayılanları kaydedildi", parametreId);

    }



    /// <summary>
    /// Copies every bordro-type scope of the source set to the target, with the current user and
    /// time as the add stamp. Nothing is deleted first, so the copied rows are added to whatever
    /// rows the target already has.
    /// </summary>
    public static void ParametreDetayKopyala(int kaynakId, int hedefId) =>

        SpHelper.SorguCalistir(

            """

            INSERT INTO IK_BORDRO_PARAMETRE_MESAI (FIRMAID, PARAMETREID, BORDROTIPI, MESAIID, KATSAYI, VARSAYILAN,

                                                    AY1, AY2, AY3, AY4, AY5, AY6,

                                                    AY7, AY8, AY9, AY10, AY11, AY12, ADD_DATE, ADD_USERID)

              SELECT FIRMAID, @H, BORDROTIPI, MESAIID, KATSAYI, VARSAYILAN, AY1, AY2, AY3, AY4, AY5, AY6, AY7, AY8, AY9, AY10, AY11, AY12, GETDATE(), @U

              FROM IK_BORDRO_PARAMETRE_MESAI WHERE FIRMAID=@F AND PARAMETREID=@K;

              INSERT INTO IK_BORDRO_PARAMETRE_EK (FIRMAID, PARAMETREID, BORDROTIPI, EKODEMEID, TUTAR, NETTUTAR, ADD_DATE, ADD_USERID)

              SELECT FIRMAID, @H, BORDROTIPI, EKODEMEID, TUTAR, NETTUTAR, GETDATE(), @U

              FROM IK_BORDRO_PARAMETRE_EK WHERE FIRMAID=@F AND PARAMETREID=@K

            """,

            ("@F", FirmaId), ("@K", kaynakId), ("@H", hedefId), ("@U", UserId));



    /// <summary>Parametre setinin dolu olduğu bordro tipleri — ekran kapsam listesini besler</summary>

    public static List<string> ParametreTipleri(int parametreId) =>

        parametreId <= 0 ? [] :

        SpHelper.SorguTablo(

            """

            SELECT DISTINCT ISNULL(BORDROTIPI,'') T FROM IK_BORDRO_PARAMETRE_MESAI WITH (NOLOCK) WHERE FIRMAID=@F AND PARAMETREID=@P

              UNION SELECT DISTINCT ISNULL(BORDROTIPI,'') FROM IK_BORDRO_PARAMETRE_EK WITH (NOLOCK) WHERE FIRMAID=@F AND PARAMETREID=@P

            """, ("@F", FirmaId), ("@P", parametreId)).Rows.Cast<DataRow>().Select(r => r.Str("T")).ToList();



    /// <summary>Yıl takvimindeki normal iş / hafta tatili (Pazar) / resmî tatil gün sayıları (12 ay)</summary>

    public static (decimal[] NormalIs, decimal[] HaftaTatili0, decimal[] ResmiTatil) TakvimGunleri(int yil)

    {

        // Uses only the active holidays of the given year, keyed by date. TatilKaydet allows one
        // undeleted holiday per date, which keeps these keys unique.
        var tatiller = Tatiller(KayitDurum.Aktif, yil).ToDictionary(t => t.Tarih.Date, t => t.YarimGun);

        var normalIs = new decimal[12];

        var haftaTatili0 = new decimal[12];

        var resmiTatil = new decimal[12];

        for (int ay = 1; ay <= 12; ay++)

        {

            for (int g = 1; g <= DateTime.DaysInMonth(yil, ay); g++)

            {

                var d = new DateTime(yil, ay, g);

                // Sunday is always counted as a weekly rest day, even when a holiday falls on it.
                // Saturday counts as a normal working day.
                if (d.DayOfWeek == DayOfWeek.Sunday) { haftaTatili0[ay - 1]++; continue; }

                // A half-day holiday splits the day: 0.5 to holidays and 0.5 to work. For example,
                // a 30-day month with 4 Sundays, one full holiday and one half-day gives 24.5 work
                // days, 1.5 holiday days and 4 Sundays.
                if (tatiller.TryGetValue(d, out bool yarim)) { resmiTatil[ay - 1] += yarim ? 0.5m : 1; normalIs[ay - 1] += yarim ? 0.5m : 0; }

                else normalIs[ay - 1]++;

            }

        }

        return (normalIs, haftaTatili0, resmiTatil);

    }



    // ---- IKSGK ----



    public static List<IkSgkKanun> Kanunlar(KayitDurum durum = KayitDurum.Aktif) =>

        SpHelper.SorguTablo(

            $"SELECT * FROM IK_SGKKANUN WITH (NOLOCK) WHERE FIRMAID=@F AND {TanimServis.SilKosul(durum)} ORDER BY KODU",

            ("@F", FirmaId))

        .Rows.Cast<DataRow>().Select(r =>

        {

            // Empty BASLANGIC and BITIS columns become null dates through Tarih.
            var x = new IkSgkKanun

            {

                Kodu = r.Str("KODU"), Adi = r.Str("ADI"), IndirimTuru = r.Tam("INDIRIMTURU"), Oran = r.Ondalik("ORAN"),

                GvTesvik = r.Bool("GVTESVIK"), DvTesvik = r.Bool("DVTESVIK"),

                Baslangic = Tarih(r, "BASLANGIC"), Bitis = Tarih(r, "BITIS"), Aciklama = r.Str("ACIKLAMA"),

            };

            MerkezliOku(x, r, "IK_SGKKANUNID");

            return x;

        }).ToList();



    public static int KanunKaydet(IkSgkKanun x)

    {

        // Law codes are cut to 10 characters but, unlike overtime and extra-payment codes, are not
        // uppercased.
        string kod = Kirp(x.Kodu, 10);

        if (kod.Length == 0) throw new Exception("Kanun kodu boş olamaz.");

        KodTekilMi("IK_SGKKANUN", "IK_SGKKANUNID", kod, x.Id);

        // Start and end dates go through Nul, so an unset or very early date is written as NULL.
        var p = new (string, object)[]

        {

            ("@KOD", kod), ("@AD", NulStr(x.Adi, 200)), ("@IT", x.IndirimTuru), ("@OR", x.Oran),

            ("@GV", x.GvTesvik), ("@DV", x.DvTesvik), ("@B1", Nul(x.Baslangic)), ("@B2", Nul(x.Bitis)),

            ("@ACK", NulStr(x.Aciklama, 500)), ("@F", FirmaId), ("@U", UserId), ("@ID", x.Id),

        };

        if (x.Id <= 0)

        {

            int yeniId = Convert.ToInt32(SpHelper.Skaler(

                """

                INSERT INTO IK_SGKKANUN (FIRMAID, KODU, ADI, INDIRIMTURU, ORAN, GVTESVIK, DVTESVIK, BASLANGIC, BITIS, ACIKLAMA, SIL, ADD_DATE, ADD_USERID)

                  VALUES (@F, @KOD, @AD, @IT, @OR, @GV, @DV, @B1, @B2, @ACK, 0, GETDATE(), @U); SELECT CAST(SCOPE_IDENTITY() AS INT)

                """, p));

            LogServis.Ekle("IK_SGKKANUN", yeniId, "SGK Kanun Maddesi Eklendi \\ " + kod);

            return yeniId;

        }

        LogIzleme izleme = LogServis.Izle("IK_SGKKANUN", "IK_SGKKANUNID", x.Id);

        // This update always adds FirmaDegistiSet, so any save of a card that came from the
        // central flags it, even if nothing changed.
        SpHelper.SorguCalistir(

            $"""

            UPDATE IK_SGKKANUN SET KODU=@KOD, ADI=@AD, INDIRIMTURU=@IT, ORAN=@OR, GVTESVIK=@GV, DVTESVIK=@DV, BASLANGIC=@B1, BITIS=@B2,

                      ACIKLAMA=@ACK, {FirmaDegistiSet}, EDIT_DATE=GETDATE(), EDIT_USERID=@U

               WHERE IK_SGKKANUNID=@ID AND FIRMAID=@F

            """, p);

        izleme.DuzeltLogla();

        return x.Id;

    }



    public static void KanunSil(IkSgkKanun x) =>

        MerkezliSil("IK_SGKKANUN", "IK_SGKKANUNID", x.Id, "SGK Kanun Maddesi Silindi \\ " + x.Kodu);



    // ---- ortak: kod tekilliği ----



    private static void KodTekilMi(string tablo, string idKol, string kod, int id)

    {

        // Only undeleted rows count, so the code of a deleted card can be reused. Excluding the
        // record's own Id lets a record keep its code when it is saved again.
        if (Convert.ToInt32(SpHelper.Skaler(

            $"SELECT COUNT(*) FROM {tablo} WITH (NOLOCK) WHERE FIRMAID=@F AND KODU=@K AND ISNULL(SIL,0)=0 AND {idKol}<>@ID",

            ("@F", FirmaId), ("@K", kod), ("@ID", id))) > 0)

            throw new Exception($"“{kod}” kodu zaten kullanılıyor.");

    }



    /// <summary>
    /// Lets the readers handle tables that may lack a newer column.
    /// </summary>
    private static bool Kolon(DataRow r, string k) => r.Table.Columns.Contains(k);



    // ---- IKPRMMSI ----



    public static List<IkMesaiTanim> Mesailer(KayitDurum durum = KayitDurum.Aktif) =>

        SpHelper.SorguTablo(

            $"SELECT * FROM IK_MESAI_TANIM WITH (NOLOCK) WHERE FIRMAID=@F AND {TanimServis.SilKosul(durum)} ORDER BY ISNULL(SIRA,999), KODU",

            ("@F", FirmaId))

        .Rows.Cast<DataRow>().Select(r =>

        {

            // Unit and paid flag are set after construction, because both depend on whether the
            // column exists.
            var x = new IkMesaiTanim

            {

                Kodu = r.Str("KODU"), Adi = r.Str("ADI"), Tur = r.Tam("TUR"), Katsayi = r.Ondalik("KATSAYI"),

                SgkTabi = r.Bool("SGKTABI"), GvTabi = r.Bool("GVTABI"), DvTabi = r.Bool("DVTABI"),

                MuhHesapKodu = r.Str("MUHHESAPKODU"), Sira = r.Tam("SIRA"), Aciklama = r.Str("ACIKLAMA"),

            };

            // Birimi tutulmayan eski kayıtlarda 0-4 arası türler saat, diğerleri gün sayılır.

            x.Birim = Kolon(r, "BIRIM") && !(r["BIRIM"] is DBNull)

                ? r.Tam("BIRIM") : (r.Tam("TUR") is >= 0 and <= 4 ? 0 : 1);

            // A missing UCRETLI column or a NULL value counts as paid. Only a stored false makes
            // the definition unpaid.
            x.Ucretli = !Kolon(r, "UCRETLI") || r["UCRETLI"] is DBNull || r.Bool("UCRETLI");

            MerkezliOku(x, r, "IK_MESAI_TANIMID");

            return x;

        }).ToList();



    public static int MesaiKaydet(IkMesaiTanim x)

    {

        // Codes are cut to 10 characters and uppercased with Turkish rules before the uniqueness
        // check, so "fm" and "FM" collide.
        string kod = Kirp(x.Kodu, 10).ToUpper(Tr);

        if (kod.Length == 0) throw new Exception("Kod boş olamaz.");

        KodTekilMi("IK_MESAI_TANIM", "IK_MESAI_TANIMID", kod, x.Id);

        var p = new (string, object)[]

        {

            ("@KOD", kod), ("@AD", NulStr(x.Adi, 100)), ("@TUR", x.Tur), ("@KAT", x.Katsayi),

            ("@SGK", x.SgkTabi), ("@GV", x.GvTabi), ("@DV", x.DvTabi),

            ("@MUH", NulStr(x.MuhHesapKodu, 30)), ("@S", x.Sira), ("@ACK", NulStr(x.Aciklama, 250)),

            ("@BIR", x.Birim), ("@UCR", x.Ucretli),

            ("@F", FirmaId), ("@U", UserId), ("@ID", x.Id),

        };

        if (x.Id <= 0)

        {

            int yeniId = Convert.ToInt32(SpHelper.Skaler(

                """

                INSERT INTO IK_MESAI_TANIM (FIRMAID, KODU, ADI, TUR, KATSAYI, BIRIM, UCRETLI, SGKTABI, GVTABI, DVTABI, MUHHESAPKODU, SIRA, ACIKLAMA,

                                             SIL, ADD_DATE, ADD_USERID)

                  VALUES (@F, @KOD, @AD, @TUR, @KAT, @BIR, @UCR, @SGK, @GV, @DV, @MUH, @S, @ACK, 0, GETDATE(), @U); SELECT CAST(SCOPE_IDENTITY() AS INT)

                """, p));

            LogServis.Ekle("IK_MESAI_TANIM", yeniId, "Mesai Tanımı Eklendi \\ " + kod);

            return yeniId;

        }

        // Kayıt değişmediyse satır şube değişikliği olarak işaretlenmez.

        var dm = Mesailer(KayitDurum.Aktif).Concat(Mesailer(KayitDurum.Pasif))

             .FirstOrDefault(m => m.Id == x.Id);

        // The stored card is compared with the values as they will be written, after trimming and
        // cutting. Saving a form without changes leaves FIRMADEGISTI as it was. Changing Katsayi
        // from 1.5 to 2 sets it to 1 on a central-linked row. If the Id is not found, ayni is
        // false and the flag is set.
        bool ayni = dm != null && dm.Kodu == kod && dm.Adi == Kirp(x.Adi, 100) && dm.Tur == x.Tur && dm.Katsayi == x.Katsayi

                        && dm.SgkTabi == x.SgkTabi && dm.GvTabi == x.GvTabi && dm.DvTabi == x.DvTabi

                        && dm.Sira == x.Sira && dm.Aciklama == Kirp(x.Aciklama, 250) && dm.Birim == x.Birim && dm.Ucretli == x.Ucretli;

        LogIzleme izleme = LogServis.Izle("IK_MESAI_TANIM", "IK_MESAI_TANIMID", x.Id);

        SpHelper.SorguCalistir(

            $"""

            UPDATE IK_MESAI_TANIM SET KODU=@KOD, ADI=@AD, TUR=@TUR, KATSAYI=@KAT, BIRIM=@BIR, UCRETLI=@UCR, SGKTABI=@SGK, GVTABI=@GV, DVTABI=@DV, MUHHESAPKODU=@MUH,

                      SIRA=@S, ACIKLAMA=@ACK{(ayni ? "" : ", " + FirmaDegistiSet)}, EDIT_DATE=GETDATE(), EDIT_USERID=@U

               WHERE IK_MESAI_TANIMID=@ID AND FIRMAID=@F

            """, p);

        izleme.DuzeltLogla();

        return x.Id;

    }



    public static void MesaiSil(IkMesaiTanim x) =>

        MerkezliSil("IK_MESAI_TANIM", "IK_MESAI_TANIMID", x.Id, "Mesai Tanımı Silindi \\ " + x.Kodu);



    // ---- IKPRMEK ----



    public static List<IkEkOdemeTanim> EkOdemeler(KayitDurum durum = KayitDurum.Aktif) =>

        SpHelper.SorguTablo(

            $"SELECT * FROM IK_EKODEME_TANIM WITH (NOLOCK) WHERE FIRMAID=@F AND {TanimServis.SilKosul(durum)} ORDER BY ISNULL(TUR,0), ISNULL(SIRA,999), KODU",

            ("@F", FirmaId))

        .Rows.Cast<DataRow>().Select(r =>

        {

            // Ordered by TUR first, so type 0 (extra payment) comes before type 1 (deduction),
            // then by SIRA with NULL as 999.
            var x = new IkEkOdemeTanim

            {

                Kodu = r.Str("KODU"), Adi = r.Str("ADI"), Tur = r.Tam("TUR"), HesapSekli = r.Tam("HESAPSEKLI"),

                Hesaplama = r.Tam("HESAPLAMA"), SgkTabi = r.Bool("SGKTABI"), GvTabi = r.Bool("GVTABI"), DvTabi = r.Bool("DVTABI"),

                IstisnaTuru = r.Tam("ISTISNATURU"), VarsayilanTutar = r.Ondalik("VARSAYILANTUTAR"),

                MuhHesapKodu = r.Str("MUHHESAPKODU"), Sira = r.Tam("SIRA"), Aciklama = r.Str("ACIKLAMA"),

            };

            MerkezliOku(x, r, "IK_EKODEME_TANIMID");

            return x;

        }).ToList();



    public static int EkOdemeKaydet(IkEkOdemeTanim x)

    {

        string kod = Kirp(x.Kodu, 10).ToUpper(Tr);

        if (kod.Length == 0) throw new Exception("Kod boş olamaz.");

        KodTekilMi("IK_EKODEME_TANIM", "IK_EKODEME_TANIMID", kod, x.Id);

        // A default amount of 0 is written as NULL rather than 0.
        var p = new (string, object)[]

        {

            ("@KOD", kod), ("@AD", NulStr(x.Adi, 100)), ("@TUR", x.Tur), ("@HS", x.HesapSekli), ("@HES", x.Hesaplama),

            ("@SGK", x.SgkTabi), ("@GV", x.GvTabi), ("@DV", x.DvTabi), ("@IST", x.IstisnaTuru),

            ("@VT", x.VarsayilanTutar != 0 ? x.VarsayilanTutar : DBNull.Value), ("@MUH", NulStr(x.MuhHesapKodu, 30)),

            ("@S", x.Sira), ("@ACK", NulStr(x.Aciklama, 250)), ("@F", FirmaId), ("@U", UserId), ("@ID", x.Id),

        };

        if (x.Id <= 0)

        {

            int yeniId = Convert.ToInt32(SpHelper.Skaler(

                """

                INSERT INTO IK_EKODEME_TANIM (FIRMAID, KODU, ADI, TUR, HESAPSEKLI, HESAPLAMA, SGKTABI, GVTABI, DVTABI, ISTISNATURU,

                                               VARSAYILANTUTAR, MUHHESAPKODU, SIRA, ACIKLAMA, SIL, ADD_DATE, ADD_USERID)

                  VALUES (@F, @KOD, @AD, @TUR, @HS, @HES, @SGK, @GV, @DV, @IST, @VT, @MUH, @S, @ACK, 0, GETDATE(), @U);

                  SELECT CAST(SCOPE_IDENTITY() AS INT)

                """, p));

            LogServis.Ekle("IK_EKODEME_TANIM", yeniId, "Ek Ödeme / Kesinti Eklendi \\ " + kod);

            return yeniId;

        }

        // Kayıt değişmediyse satır şube değişikliği olarak işaretlenmez.

        var de = EkOdemeler(KayitDurum.Aktif).Concat(EkOdemeler(KayitDurum.Pasif))

             .FirstOrDefault(m => m.Id == x.Id);

        // Same unchanged-card check as MesaiKaydet, done against the extra-payment fields.
        bool ayni = de != null && de.Kodu == kod && de.Adi == Kirp(x.Adi, 100) && de.Tur == x.Tur && de.HesapSekli == x.HesapSekli

                        && de.Hesaplama == x.Hesaplama && de.SgkTabi == x.SgkTabi && de.GvTabi == x.GvTabi && de.DvTabi == x.DvTabi

                        && de.IstisnaTuru == x.IstisnaTuru && de.Sira == x.Sira && de.Aciklama == Kirp(x.Aciklama, 250);

        LogIzleme izleme = LogServis.Izle("IK_EKODEME_TANIM", "IK_EKODEME_TANIMID", x.Id);

        SpHelper.SorguCalistir(

            $"""

            UPDATE IK_EKODEME_TANIM SET KODU=@KOD, ADI=@AD, TUR=@TUR, HESAPSEKLI=@HS, HESAPLAMA=@HES, SGKTABI=@SGK, GVTABI=@GV, DVTABI=@DV,

                      ISTISNATURU=@IST, VARSAYILANTUTAR=@VT, MUHHESAPKODU=@MUH, SIRA=@S, ACIKLAMA=@ACK{(ayni ? "" : ", " + FirmaDegistiSet)},

                      EDIT_DATE=GETDATE(), EDIT_USERID=@U

               WHERE IK_EKODEME_TANIMID=@ID AND FIRMAID=@F

            """, p);

        izleme.DuzeltLogla();

        return x.Id;

    }



    public static void EkOdemeSil(IkEkOdemeTanim x) =>

        MerkezliSil("IK_EKODEME_TANIM", "IK_EKODEME_TANIMID", x.Id, "Ek Ödeme / Kesinti Silindi \\ " + x.Kodu);



    // ---- IKPRMRST ----



    public static List<IkResmiTatil> Tatiller(KayitDurum durum = KayitDurum.Aktif, int yil = 0) =>

        SpHelper.SorguTablo(

            $"""

            SELECT * FROM IK_RESMITATIL WITH (NOLOCK) WHERE FIRMAID=@F AND {TanimServis.SilKosul(durum)}

               {(yil > 0 ? "AND YEAR(TARIH)=@Y" : "")} ORDER BY TARIH

            """, ("@F", FirmaId), ("@Y", yil))

        .Rows.Cast<DataRow>().Select(r =>

        {

            // YarimGun marks a half-day holiday, which TakvimGunleri counts as 0.5.
            var x = new IkResmiTatil

            {

                Tarih = Convert.ToDateTime(r["TARIH"]), Adi = r.Str("ADI"), YarimGun = r.Bool("YARIMGUN"),

            };

            // Tatiller is also what TakvimGunleri reads, with a year filter.
            MerkezliOku(x, r, "IK_RESMITATILID");

            return x;

        }).ToList();



    public static int TatilKaydet(IkResmiTatil x)

    {

        string adi = Kirp(x.Adi, 100);

        if (adi.Length == 0) throw new Exception("Tatil adı boş olamaz.");

        // One undeleted holiday per date. This keeps the dictionary in TakvimGunleri free of
        // duplicate keys.
        if (Convert.ToInt32(SpHelper.Skaler(

            "SELECT COUNT(*) FROM IK_RESMITATIL WITH (NOLOCK) WHERE FIRMAID=@F AND TARIH=@T AND ISNULL(SIL,0)=0 AND IK_RESMITATILID<>@ID",

            ("@F", FirmaId), ("@T", x.Tarih.Date), ("@ID", x.Id))) > 0)

            throw new Exception($"{x.Tarih:dd.MM.yyyy} için zaten bir tatil kaydı var.");

        var p = new (string, object)[]

        {

            ("@T", x.Tarih.Date), ("@AD", adi), ("@Y", x.YarimGun), ("@F", FirmaId), ("@U", UserId), ("@ID", x.Id),

        };

        if (x.Id <= 0)

        {

            int yeniId = Convert.ToInt32(SpHelper.Skaler(

                """

                INSERT INTO IK_RESMITATIL (FIRMAID, TARIH, ADI, YARIMGUN, SIL, ADD_DATE, ADD_USERID)

                  VALUES (@F, @T, @AD, @Y, 0, GETDATE(), @U); SELECT CAST(SCOPE_IDENTITY() AS INT)

                """, p));

            LogServis.Ekle("IK_RESMITATIL", yeniId, $"Resmî Tatil Eklendi \\ {x.Tarih:dd.MM.yyyy} {adi}");

            return yeniId;

        }

        LogIzleme izleme = LogServis.Izle("IK_RESMITATIL", "IK_RESMITATILID", x.Id);

        // Every holiday edit applies FirmaDegistiSet, so a central-linked holiday becomes flagged.
        SpHelper.SorguCalistir(

            $"UPDATE IK_RESMITATIL SET TARIH=@T, ADI=@AD, YARIMGUN=@Y, {FirmaDegistiSet}, EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE IK_RESMITATILID=@ID AND FIRMAID=@F", p);

        izleme.DuzeltLogla();

        return x.Id;

    }



    public static void TatilSil(IkResmiTatil x) =>

        MerkezliSil("IK_RESMITATIL", "IK_RESMITATILID", x.Id, $"Resmî Tatil Silindi \\ {x.Tarih:dd.MM.yyyy} {x.Adi}");



    // ---- IKMSLKOD ----



    public static List<IkMeslekKodu> MeslekKodlari(string? arama = null, int enCok = 0)

    {

        // A blank search lists every code. Otherwise the text is matched as a substring of the
        // code or the name, and any % or _ in it acts as a LIKE wildcard.
        string k = (arama ?? "").Trim();

        // enCok is an int, so only digits go into TOP. This table is queried without a FIRMAID
        // filter.
        return SpHelper.SorguTablo(

            $"""

            SELECT {(enCok > 0 ? $"TOP {enCok}" : "")} KODU, ISNULL(ADI,'') ADI FROM IK_MESLEKKODU WITH (NOLOCK)

               {(k.Length > 0 ? "WHERE KODU LIKE @A OR ADI LIKE @A" : "")} ORDER BY KODU

            """, ("@A", "%" + k + "%"))

        .Rows.Cast<DataRow>().Select(r => new IkMeslekKodu { Kodu = r.Str("KODU"), Adi = r.Str("ADI") })

        .ToList();

    }



    public static string MeslekAdi(string? kod)

    {

        // A blank code returns an empty string without querying.
        kod = (kod ?? "").Trim();

        if (kod.Length == 0) return "";

        // A NULL name or a failing query both give an empty string, so callers never receive null.
        try { return Convert.ToString(SpHelper.Skaler("SELECT ADI FROM IK_MESLEKKODU WITH (NOLOCK) WHERE KODU=@K", ("@K", kod))) ?? ""; }

        catch { return ""; }

    }

}
