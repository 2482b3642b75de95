/*
 * Reads, calculates and stores monthly payroll for each firm, year, month and workplace, and
 * manages the fixed items, period items, advances and enforcement/alimony files that feed into it.
 * A calculation first builds one HesapBaglam through BaglamKur, holding parameters, puantaj,
 * definitions, wages, cumulative bases, carryovers, items and manual corrections. KisiHesapla then
 * turns each person into an IkBordroGirdi for IkBordroMotor.Hesapla, and Yaz replaces the stored
 * header, lines and items inside one transaction. Every query is scoped by the session's FirmaId,
 * and an approved header (DURUM=1) blocks recalculation, deletion and period-item edits. Each
 * month reads earlier months' GV bases and the previous month's SGK carryover, so months must be
 * recalculated in order, which SonrakiAyUyarisi reminds the user of.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.IK;

public static class IkBordroServis
{
    #region Sorgu parçaları + yardımcılar

    /// <summary>
    /// Shared SQL fragment that expects the main table to be aliased X with PERSONELID and FIRMAID
    /// columns. It is a LEFT JOIN, so item rows whose personnel record is missing are still
    /// returned. PerAd depends on the P alias introduced here.
    /// </summary>
    private const string PerJoin = "LEFT JOIN IK_PERSONEL P WITH (NOLOCK) ON P.IK_PERSONELID=X.PERSONELID AND P.FIRMAID=X.FIRMAID";
    /// <summary>
    /// Produces the PERAD and SICIL aliases that KalemOku, Avanslar and Icralar read. LTRIM removes
    /// the leading space left when ADI is null, and SOYADI still leaves a trailing space when it is
    /// empty.
    /// </summary>
    private const string PerAd = "LTRIM(ISNULL(P.ADI,'')+' '+ISNULL(P.SOYADI,'')) PERAD, ISNULL(P.SICILNO,'') SICIL";
    /// <summary>
    /// Joins the extra-payment definition on X.EKODEMEID. KalemAd must be used together with it,
    /// because it reads the E alias and yields EKOD, EAD, ETUR, EHES and EHS, with empty or zero
    /// values when no definition matches.
    /// </summary>
    private const string KalemJoin = "LEFT JOIN IK_EKODEME_TANIM E WITH (NOLOCK) ON E.IK_EKODEME_TANIMID=X.EKODEMEID AND E.FIRMAID=X.FIRMAID";
    private const string KalemAd = "ISNULL(E.KODU,'') EKOD, ISNULL(E.ADI,'') EAD, ISNULL(E.TUR,0) ETUR, ISNULL(E.HESAPLAMA,0) EHES, ISNULL(E.HESAPSEKLI,0) EHS";

    /// <summary>Bordro DataGridView'leri / tabloları aynı kolonları okur.</summary>
    private static readonly string[] SayisalKolonlar =
    {
        "UCRET","BRUTUCRET","SGKGUN","EKSIKGUN","UCRETGUN","TEMELUCRET","MESAITUTAR","EKODEMETUTAR","TOPLAMBRUT",
        "SGKMATRAH","SGKDEVIRKULLANILAN","SGKDEVIR0","SGKDEVIR1","SGKISCI","ISSIZLIKISCI","GVMATRAH","KUMGVMATRAH",
        "GVHESAPLANAN","ASGARIGVMATRAH","GVISTISNA","GVINDIRIM","GV","ENGELLIINDIRIM","DVMATRAH","DVHESAPLANAN",
        "DVISTISNA","DV","NET","KESINTITOPLAM","AVANS","ICRA","BES","ELEGECEN","SGKISVEREN","ISSIZLIKISVEREN",
        "TESVIK","ASGARIDESTEK","MALIYET"
    };

    /// <summary>
    /// Each entry pairs a line column with its display label and a flag for whether it belongs in
    /// totals. Every Kol listed here also appears in SayisalKolonlar. A new entry must be added
    /// there as well, or Yaz will not store it and SatirOku will not read it back.
    /// </summary>
    public static readonly (string Kol, string Ad, bool ToplamlardaMi)[] Alanlar =
    {
        ("SGKGUN","SGK Gün",true),("EKSIKGUN","Eksik Gün",false),("UCRET","Ücret",false),("BRUTUCRET","Brüt Ücret",false),
        ("TEMELUCRET","Temel Ücret",true),("MESAITUTAR","Mesai",true),("EKODEMETUTAR","Ek Ödeme",true),("TOPLAMBRUT","Toplam Brüt",true),
        ("SGKMATRAH","SGK Matrahı",true),("SGKDEVIRKULLANILAN","Devirden Kul.",false),("SGKISCI","SGK İşçi",true),
        ("ISSIZLIKISCI","İşsizlik İşçi",true),("GVMATRAH","GV Matrahı",true),("KUMGVMATRAH","Küm. GV Matrahı",false),
        ("GVHESAPLANAN","Hesaplanan GV",false),("GVISTISNA","GV İstisnası",false),("GV","Gelir Vergisi",true),
        ("DVHESAPLANAN","Hesaplanan DV",false),("DVISTISNA","DV İstisnası",false),("DV","Damga Vergisi",true),
        ("NET","Net",true),("AVANS","Avans",false),("ICRA","İcra / Nafaka",false),("BES","BES",false),
        ("KESINTITOPLAM","Kesintiler",true),("ELEGECEN","Ele Geçen",true),("SGKISVEREN","SGK İşveren",true),
        ("ISSIZLIKISVEREN","İşsizlik İşveren",true),("TESVIK","Teşvik",true),("MALIYET","İşveren Maliyeti",true),
        ("ASGARIDESTEK","Asgari Ücret Desteği",false)
    };

    /// <summary>
    /// Both values are read from the session on every access, not cached. Every query and insert in
    /// this class filters or stamps rows with FirmaId, so one firm's payroll never sees another's.
    /// </summary>
    private static int FirmaId => Oturum.Kullanici.FirmaId;
    private static int UserId => Oturum.Kullanici.NovaUserId;

    /// <summary>
    /// Null becomes empty, then the value is trimmed and cut to at most n characters. For example,
    /// "  ABCDEF " with n=3 becomes "ABC", and a value already within the limit is returned
    /// unchanged.
    /// </summary>
    private static string Kirp(string? s, int n)
    {
        s = (s ?? "").Trim();
        return s.Length <= n ? s : s[..n];
    }

    /// <summary>
    /// NulStr turns a value that is empty after Kirp into DBNull, so the column gets NULL rather
    /// than ''. Nul maps null and any date with year 1900 or earlier to DBNull and drops the time
    /// part of other dates.
    /// </summary>
    private static object NulStr(string s, int n) { var t = Kirp(s, n); return t.Length == 0 ? DBNull.Value : t; }
    private static object Nul(DateTime? t) => t is { Year: > 1900 } d ? d.Date : DBNull.Value;

    /// <summary>
    /// A DBNull cell becomes null; any other value goes through Convert.ToDateTime.
    /// </summary>
    private static DateTime? Tarih(DataRow r, string kol) => r[kol] is DBNull ? null : Convert.ToDateTime(r[kol]);

    /// <summary>
    /// Throws unless the current user's HR permissions include UcretGor. The wage-reading,
    /// calculation and item-saving methods call it before they touch the database.
    /// </summary>
    private static void UcretYetkisi()
    {
        if (!IkYetki.Al().UcretGor)
            throw new Exception("Bordro / ücret bilgisi için yetkiniz yok (Kullanıcı Tanımları → İK Yetkileri → Ücret).");
    }

    #endregion

    #region Bordro başlık / satır okuma

    /// <summary>
    /// A header is keyed by firm, year, month and workplace, so at most the first returned row is
    /// used. The user names come from LEFT JOINs and are empty when the user row is missing, and
    /// null is returned when no header exists yet.
    /// </summary>
    public static IkBordroBaslik? Baslik(int yil, int ay, int isyeriId)
    {
        var t = SpHelper.SorguTablo(@"SELECT B.*, ISNULL(H.ADSOYAD,'') HESAPLAYAN, ISNULL(O.ADSOYAD,'') ONAYLAYAN FROM IK_BORDRO B WITH (NOLOCK)
              LEFT JOIN NOVAUSER H WITH (NOLOCK) ON H.NOVAUSERID=B.HESAPUSERID
              LEFT JOIN NOVAUSER O WITH (NOLOCK) ON O.NOVAUSERID=B.ONAYUSERID
              WHERE B.FIRMAID=@F AND B.YIL=@Y AND B.AY=@A AND B.ISYERIID=@I",
            ("@F", FirmaId), ("@Y", yil), ("@A", ay), ("@I", isyeriId));
        // Callers treat null as "no payroll for this period yet"; KisiBordroOlustur and Hesapla
        // then let Yaz insert a new header.
        if (t.Rows.Count == 0) return null;
        var r = t.Rows[0];
        return new IkBordroBaslik
        {
            Id = r.Tam("IK_BORDROID"), Yil = yil, Ay = ay, IsyeriId = isyeriId, Durum = r.Tam("DURUM"),
            ParametreId = r.Tam("PARAMETREID"), HesapTarihi = Tarih(r, "HESAPTARIHI"), OnayTarihi = Tarih(r, "ONAYTARIHI"),
            Hesaplayan = r.Str("HESAPLAYAN"), Onaylayan = r.Str("ONAYLAYAN")
        };
    }

    /// <summary>
    /// Looks up only the period key, then delegates to Baslik so that both lookups build the header
    /// in exactly the same way, at the cost of a second query.
    /// </summary>
    public static IkBordroBaslik? BaslikById(int bordroId)
    {
        var t = SpHelper.SorguTablo("SELECT YIL, AY, ISYERIID FROM IK_BORDRO WITH (NOLOCK) WHERE FIRMAID=@F AND IK_BORDROID=@B",
            ("@F", FirmaId), ("@B", bordroId));
        return t.Rows.Count == 0 ? null : Baslik(t.Rows[0].Tam("YIL"), t.Rows[0].Tam("AY"), t.Rows[0].Tam("ISYERIID"));
    }

    /// <summary>
    /// Checks the wage permission first, then reads every line of one payroll ordered by department
    /// and name. The joins add YIL, AY, ISYERIID, workplace name, gender, department id, position
    /// and hire/leave dates, which SatirOku picks up through its column checks.
    /// </summary>
    public static List<IkBordroSatir> Satirlar(int bordroId)
    {
        UcretYetkisi();
        return SpHelper.SorguTablo(
            @"SELECT S.*, B.YIL, B.AY, B.ISYERIID, ISNULL(I.ADI,'') ISYERIADI, ISNULL(P.CINSIYET,'') CINSIYET, ISNULL(P.DEPARTMANID,0) DEPARTMANID,
                     ISNULL(Z.ADI,'') POZISYON, P.ISEGIRISTARIHI ISEGIRIS, P.CIKISTARIHI CIKIS
              FROM IK_BORDRO_SATIR S WITH (NOLOCK)
              JOIN IK_BORDRO B WITH (NOLOCK) ON B.IK_BORDROID=S.BORDROID AND B.FIRMAID=S.FIRMAID
              LEFT JOIN IK_ISYERI I WITH (NOLOCK) ON I.IK_ISYERIID=B.ISYERIID AND I.FIRMAID=B.FIRMAID
              LEFT JOIN IK_PERSONEL P WITH (NOLOCK) ON P.IK_PERSONELID=S.PERSONELID AND P.FIRMAID=S.FIRMAID
              LEFT JOIN IK_POZISYON Z WITH (NOLOCK) ON Z.IK_POZISYONID=P.POZISYONID AND Z.FIRMAID=P.FIRMAID
              WHERE S.FIRMAID=@F AND S.BORDROID=@B ORDER BY S.DEPARTMAN, S.ADSOYAD",
            ("@F", FirmaId), ("@B", bordroId)).Rows.Cast<DataRow>().Select(SatirOku).ToList();
    }

    /// <summary>
    /// Maps one line row for both Satirlar and DonemSatirlari. Fixed columns are read
    /// unconditionally, all SayisalKolonlar values are copied by name, and the joined columns are
    /// read only when the query provided them.
    /// </summary>
    private static IkBordroSatir SatirOku(DataRow r)
    {
        var s = new IkBordroSatir
        {
            Id = r.Tam("IK_BORDRO_SATIRID"), BordroId = r.Tam("BORDROID"), PersonelId = r.Tam("PERSONELID"),
            UcretTipi = r.Tam("UCRETTIPI"), UcretBrutNet = r.Tam("UCRETBRUTNET"), SigortaTuru = r.Tam("SIGORTATURU"),
            AdSoyad = r.Str("ADSOYAD"), SicilNo = r.Str("SICILNO"), Tckn = r.Str("TCKN"), Departman = r.Str("DEPARTMAN"),
            MeslekKodu = r.Str("MESLEKKODU"), KanunKodu = r.Str("KANUNKODU"), BordroTipi = r.Str("BORDROTIPI"),
            Iban = r.Str("IBAN"), Banka = r.Str("BANKA"), EksikGunKodu = r.Str("EKSIKGUNKODU"), Uyari = r.Str("UYARI")
        };
        // The numeric columns are copied by the same name list that Yaz uses for the INSERT, so
        // the stored and the read fields always line up.
        foreach (var kol in SayisalKolonlar) s.D[kol] = r.Ondalik(kol);
        // These checks let SatirOku accept a DataTable without the joined columns; each optional
        // property keeps its default when its column is absent.
        var c = r.Table.Columns;
        if (c.Contains("CINSIYET")) s.Cinsiyet = r.Str("CINSIYET");
        if (c.Contains("ISYERIADI")) s.IsyeriAdi = r.Str("ISYERIADI");
        if (c.Contains("POZISYON")) s.Pozisyon = r.Str("POZISYON");
        if (c.Contains("DEPARTMANID")) s.DepartmanId = r.Tam("DEPARTMANID");
        if (c.Contains("ISYERIID")) s.IsyeriId = r.Tam("ISYERIID");
        if (c.Contains("YIL")) s.Yil = r.Tam("YIL");
        if (c.Contains("AY")) s.Ay = r.Tam("AY");
        if (c.Contains("ISEGIRIS")) s.IseGiris = Tarih(r, "ISEGIRIS");
        if (c.Contains("CIKIS")) s.Cikis = Tarih(r, "CIKIS");
        return s;
    }

    /// <summary>Belirli bir ayın bordro satırları (işyeri / departman / yalnız onaylı süzgeçli).</summary>
    public static List<IkBordroSatir> DonemSatirlari(int yil, int ay, int isyeriId = 0, int departmanId = 0, bool yalnizOnayli = false)
    {
        UcretYetkisi();
        return SpHelper.SorguTablo(
            $@"SELECT S.*, B.YIL, B.AY, B.ISYERIID, ISNULL(I.ADI,'') ISYERIADI, ISNULL(P.CINSIYET,'') CINSIYET, ISNULL(P.DEPARTMANID,0) DEPARTMANID,
                      ISNULL(Z.ADI,'') POZISYON, P.ISEGIRISTARIHI ISEGIRIS, P.CIKISTARIHI CIKIS
               FROM IK_BORDRO_SATIR S WITH (NOLOCK)
               JOIN IK_BORDRO B WITH (NOLOCK) ON B.IK_BORDROID=S.BORDROID AND B.FIRMAID=S.FIRMAID
               LEFT JOIN IK_ISYERI I WITH (NOLOCK) ON I.IK_ISYERIID=B.ISYERIID AND I.FIRMAID=B.FIRMAID
               LEFT JOIN IK_PERSONEL P WITH (NOLOCK) ON P.IK_PERSONELID=S.PERSONELID AND P.FIRMAID=S.FIRMAID
               LEFT JOIN IK_POZISYON Z WITH (NOLOCK) ON Z.IK_POZISYONID=P.POZISYONID AND Z.FIRMAID=P.FIRMAID
               WHERE S.FIRMAID=@F AND B.YIL=@Y AND B.AY=@A {(isyeriId > 0 ? "AND B.ISYERIID=@I" : "")} {(departmanId > 0 ? "AND P.DEPARTMANID=@D" : "")}
               {(yalnizOnayli ? "AND B.DURUM=1" : "")}
               ORDER BY S.DEPARTMAN, S.ADSOYAD",
            ("@F", FirmaId), ("@Y", yil), ("@A", ay), ("@I", isyeriId), ("@D", departmanId))
            .Rows.Cast<DataRow>().Select(SatirOku).ToList();
    }

    /// <summary>Bir personelin bordrodaki kalemleri (zarf / fiş dökümü için).</summary>
    public static List<IkBordroKalem> Kalemler(int bordroId, int personelId)
    {
        // Returns one person's stored items for one payroll, ordered by TIP and then SIRA, with
        // the same field mapping as TumKalemler.
        UcretYetkisi();
        return SpHelper.SorguTablo(
            "SELECT * FROM IK_BORDRO_KALEM WITH (NOLOCK) WHERE FIRMAID=@F AND BORDROID=@B AND PERSONELID=@P ORDER BY TIP, SIRA",
            ("@F", FirmaId), ("@B", bordroId), ("@P", personelId)).Rows.Cast<DataRow>().Select(r => new IkBordroKalem
            {
                Tip = r.Tam("TIP"), KaynakId = r.Tam("KAYNAKID"), Kodu = r.Str("KODU"), Adi = r.Str("ADI"),
                Miktar = r.Ondalik("MIKTAR"), BirimFiyat = r.Ondalik("BIRIMFIYAT"), Tutar = r.Ondalik("TUTAR"),
                SgkTabi = r.Bool("SGKTABI"), GvTabi = r.Bool("GVTABI"), DvTabi = r.Bool("DVTABI"), Sira = r.Tam("SIRA")
            }).ToList();
    }

    /// <summary>Bordronun TÜM kalemleri personele göre — PERSONELID ile eşleşir (IkBordroSatir.PersonelId ile).</summary>
    public static List<(int Per, IkBordroKalem Kalem)> TumKalemler(int bordroId)
    {
        UcretYetkisi();
        // Loads the whole payroll's items in one round trip, ordered by person, instead of calling
        // Kalemler once per line. The item mapping duplicates Kalemler's, so a new IkBordroKalem
        // field has to be added in both places.
        return SpHelper.SorguTablo(
            "SELECT * FROM IK_BORDRO_KALEM WITH (NOLOCK) WHERE FIRMAID=@F AND BORDROID=@B ORDER BY PERSONELID, TIP, SIRA",
            ("@F", FirmaId), ("@B", bordroId)).Rows.Cast<DataRow>().Select(r => (r.Tam("PERSONELID"), new IkBordroKalem
            {
                Tip = r.Tam("TIP"), KaynakId = r.Tam("KAYNAKID"), Kodu = r.Str("KODU"), Adi = r.Str("ADI"),
                Miktar = r.Ondalik("MIKTAR"), BirimFiyat = r.Ondalik("BIRIMFIYAT"), Tutar = r.Ondalik("TUTAR"),
                SgkTabi = r.Bool("SGKTABI"), GvTabi = r.Bool("GVTABI"), DvTabi = r.Bool("DVTABI"), Sira = r.Tam("SIRA")
            })).ToList();
    }

    #endregion

    #region Hesap

    /// <summary>
    /// Bir işyeri-ay bordro hesabının bağlamı: tanımlar ve dönem verileri bir kez okunur;
    /// kişi başına satır kuralı <see cref="KisiHesapla"/> içinde tek yerde.
    /// </summary>
    private sealed class HesapBaglam
    {
        /// <summary>
        /// BordroId is 0 when no header has been saved yet; in that case BaglamKur leaves Elle
        /// empty.
        /// </summary>
        public int Yil, Ay, IsyeriId, BordroId;
        /// <summary>
        /// AyBas is the first day of the month and AySon the last day, set together by BaglamKur;
        /// both serve as inclusive validity bounds throughout the calculation.
        /// </summary>
        public DateTime AyBas, AySon;
        /// <summary>
        /// The minimum wage cumulative GV base from AsgariKumulatif, which is the same for every
        /// person of the month.
        /// </summary>
        public decimal AsgariKum;
        public IkBordroParametre P = new();
        public IkPuantajVeri Puantaj = new();
        public List<IkPuantajKod> Kodlar = new();
        public List<IkMesaiTanim> Mesailer = new();
        /// <summary>
        /// Maps puantaj day codes to overtime definitions case-insensitively; when several
        /// definitions share a code, only the first is kept.
        /// </summary>
        public Dictionary<string, IkMesaiTanim> MesaiKod = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds both active and passive extra-payment definitions, so fixed, period and manual
        /// items that still refer to a deactivated definition are resolved instead of silently
        /// skipped.
        /// </summary>
        public Dictionary<int, IkEkOdemeTanim> EkTanim = new();
        public List<IkSgkKanun> Kanunlar = new();
        /// <summary>
        /// The wage in force at month end per person, from UcretlerTarihte. People missing here
        /// fall back to the wage on their personnel card in KisiHesapla.
        /// </summary>
        public Dictionary<int, (decimal Ucret, int Tip, int Net)> Ucretler = new();
        /// <summary>
        /// BesUygulama is filled as 0 by PersonelBordroBilgisi; only Engel carries data.
        /// </summary>
        public Dictionary<int, (int Engel, int BesUygulama)> EkBilgi = new();
        /// <summary>
        /// Per person, the sums of the GV base and minimum-wage GV base from lines of earlier
        /// months in the same year.
        /// </summary>
        public Dictionary<int, (decimal GvMatrah, decimal AsgariGv)> Kum = new();
        /// <summary>
        /// SGK base carryovers summed from the previous month's lines; January looks at December of
        /// the previous year.
        /// </summary>
        public Dictionary<int, (decimal Dev0, decimal Dev1)> Devir = new();
        public List<IkPersonelKalem> Sabitler = new();
        public List<IkPersonelKalem> DonemKalem = new();
        public List<IkAvans> Avanslar = new();
        public List<IkIcra> Icralar = new();
        /// <summary>
        /// IDs of personnel who have at least one day entry in the loaded puantaj; only these
        /// people take the puantaj branch of KisiHesapla.
        /// </summary>
        public HashSet<int> PuantajliPer = new();
        /// <summary>
        /// Manual corrections grouped by personnel id, read only when a header already exists.
        /// </summary>
        public Dictionary<int, List<IkBordroElle>> Elle = new();

        /// <summary>
        /// Caches the parameter detail per trimmed payroll type, so each type is fetched at most
        /// once per calculation.
        /// </summary>
        private readonly Dictionary<string, (List<IkParamMesai> M, List<IkParamEk> E)> _pm = new();

        /// <summary>Bordro tipine ait parametre detayında hiç değer yoksa genel (tip "") detaya düşer.</summary>
        public (List<IkParamMesai> M, List<IkParamEk> E) Detay(string tip)
        {
            // Trimming makes null, "" and padded type names share one cache entry.
            tip = (tip ?? "").Trim();
            if (_pm.TryGetValue(tip, out var done)) return done;
            var m = IkTanimServis.ParametreMesaileri(P.Id, tip);
            var e = IkTanimServis.ParametreEkleri(P.Id, tip);
            // A specific type falls back to the general ("") detail only when none of its overtime
            // rows has a value and none of its extra-payment rows has a gross or net amount. A
            // type with even one nonzero entry keeps its own detail, and missing entries are not
            // merged in from the general set.
            if (tip.Length > 0 && !m.Any(x => x.DegerVar) && !e.Any(x => x.Tutar != 0 || x.NetTutar != 0))
            {
                m = IkTanimServis.ParametreMesaileri(P.Id, "");
                e = IkTanimServis.ParametreEkleri(P.Id, "");
            }
            // The result, including a fallback, is stored under the requested type, so the
            // fallback queries also run only once.
            return _pm[tip] = (m, e);
        }
    }

    /// <summary>
    /// Verilen işyeri-ay için hesap bağlamı: parametre, puantaj, kodlar,
    /// mesailer, ek ödemeler, ücretler, kanunlar, kümülatifler, devirler, sabit + dönem kalemleri,
    /// avanslar / icralar.
    /// </summary>
    private static HesapBaglam BaglamKur(int yil, int ay, int isyeriId, IkBordroBaslik? mevcut, List<string> uyarilar)
    {
        // BordroId is taken from the existing header if there is one; it later decides whether
        // manual corrections are read and which payroll is excluded from enforcement totals.
        var b = new HesapBaglam { Yil = yil, Ay = ay, IsyeriId = isyeriId, BordroId = mevcut?.Id ?? 0 };
        b.AyBas = new DateTime(yil, ay, 1);
        // AySon is the day before the first of the next month, so it lands on the 28th, 29th, 30th
        // or 31st as the month requires.
        b.AySon = b.AyBas.AddMonths(1).AddDays(-1);

        // The parameter must be valid on the first day of the month; the whole calculation stops
        // without one, before puantaj or any other data is read.
        b.P = IkTanimServis.Parametre(b.AyBas)
              ?? throw new Exception($"{b.AyBas:dd.MM.yyyy} tarihinde geçerli bordro parametresi yok — Bordro Tanımları → Bordro Parametreleri → Merkezden Güncelle.");
        b.AsgariKum = AsgariKumulatif(yil, ay);

        // A workplace-specific puantaj is preferred. When none exists, a record entered for all
        // workplaces (id 0) is reused, with its personnel list narrowed to this workplace.
        b.Puantaj = IkPuantajServis.Yukle(yil, ay, isyeriId);
        // Puantaj "tümü" olarak girildiyse işyeri seçilince de ondan dolduralım
        if (b.Puantaj.Baslik == null && isyeriId > 0)
        {
            var hepsi = IkPuantajServis.Yukle(yil, ay, 0);
            if (hepsi.Baslik != null)
            {
                // Only the filtered list is kept, and IsyeriId is rewritten so later reads of this
                // puantaj see the requested workplace.
                hepsi.Personel = hepsi.Personel.Where(p => p.IsyeriId == isyeriId).ToList();
                hepsi.IsyeriId = isyeriId;
                b.Puantaj = hepsi;
                uyarilar.Add("Puantaj \"tüm işyerleri\" kaydından okundu.");
            }
        }

        if (b.Puantaj.Baslik == null)
            uyarilar.Add("Bu dönem için puantaj kaydı yok — günler parametre varsayılanlarından / 30 gün kabul edildi.");
        else
        {
            // Counts people who have at least one day key (Item1 is the personnel id). For
            // example, 10 people with 7 having days yields a warning about 3 people who will be
            // calculated as 30 days or defaults.
            var dolu = b.Puantaj.Personel.Count(p => b.Puantaj.Gun.Keys.Any(k => k.Item1 == p.Id));
            if (dolu < b.Puantaj.Personel.Count)
                uyarilar.Add($"{b.Puantaj.Personel.Count - dolu} personelin puantaj günü yok — o kişiler 30 gün / varsayılan kabul edildi (Puantaj ekranında Hesapla + Kaydet).");
            // An unlocked puantaj only produces a warning; the calculation still goes on.
            if (!b.Puantaj.Kilitli)
                uyarilar.Add("Puantaj kilitli değil — bordro onayından önce puantajı kilitleyin.");
        }

        b.Kodlar = IkPuantajServis.Kodlar();
        b.Mesailer = IkTanimServis.Mesailer(KayitDurum.Aktif);
        // Duplicate codes are collapsed to their first definition, so ToDictionary cannot throw on
        // repeated codes.
        b.MesaiKod = b.Mesailer.GroupBy(m => m.Kodu).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Active and passive lists are concatenated and deduplicated by id before building the
        // dictionary, so a definition present in both lists is kept once.
        b.EkTanim = IkTanimServis.EkOdemeler(KayitDurum.Aktif).Concat(IkTanimServis.EkOdemeler(KayitDurum.Pasif)).GroupBy(e => e.Id).ToDictionary(g => g.Key, g => g.First());
        b.Kanunlar = IkTanimServis.Kanunlar(KayitDurum.Aktif);
        // Wages are taken as of the last day of the month, so a raise dated any day within the
        // month applies to the whole month.
        b.Ucretler = UcretlerTarihte(b.AySon);
        b.EkBilgi = PersonelBordroBilgisi();            // engellilik (bir kez okunur)
        b.Kum = Kumulatifler(yil, ay);
        // Carryovers come from the previous calendar month: for ay=1 and yil=Y this reads (Y-1,
        // 12), and for ay=5 it reads (Y, 4).
        b.Devir = Devirler(ay == 1 ? yil - 1 : yil, ay == 1 ? 12 : ay - 1);
        // All people's fixed items (personelId 0) are loaded once and kept when their validity
        // overlaps the month; a null start or end counts as open.
        b.Sabitler = SabitKalemler(0).Where(s => (s.Baslangic == null || s.Baslangic <= b.AySon) && (s.Bitis == null || s.Bitis >= b.AyBas)).ToList();
        b.DonemKalem = DonemKalemleri(yil, ay);
        // All non-deleted advances of every year are loaded; the installment for this month is
        // picked later per person by Taksiti.
        b.Avanslar = Avanslar(0, false);
        // Passing BordroId leaves this payroll's own earlier deductions out of each file's KESILEN
        // total, so recalculating does not count the month's deduction against itself. Only files
        // with Durum 0 that were notified on or before month end (or have no notification date)
        // are kept.
        b.Icralar = Icralar(0, false, b.BordroId).Where(i => i.Durum == 0 && (i.TebligTarihi == null || i.TebligTarihi <= b.AySon)).ToList();
        b.PuantajliPer = new HashSet<int>(b.Puantaj.Gun.Keys.Select(k => k.Item1));
        // Corrections are grouped per person, so KisiHesapla gets an empty list for anyone without
        // them.
        if (b.BordroId > 0) b.Elle = ElleOku(b.BordroId).GroupBy(e => e.PersonelId).ToDictionary(g => g.Key, g => g.ToList());
        return b;
    }

    /// <summary>Kişi başına tam bordro satırı — toplu hesap, kişi yeniden hesap ve tek kişi bordrosu tarafından kullanılır.</summary>
    private static (IkBordroSonuc Sonuc, IkBordroGirdi Girdi, string KanunKod) KisiHesapla(HesapBaglam b, IkPersonel per)
    {
        // pm holds the overtime parameter rows and h the extra-payment parameter rows for the
        // person's payroll type; the second Detay call is served from the cache.
        var pm = b.Detay(per.BordroTipi).M;
        var h = b.Detay(per.BordroTipi).E;
        var ay = b.Ay;
        var aySon = b.AySon;
        var ayBas = b.AyBas;

        // Correction types used below: 1 overtime or hourly value, 2 extra payment, 3 SGK days, 4
        // missing days, 5 SGK law code, 6 wage. Only the first entry of types 3 to 6 is used,
        // while types 1 and 2 apply every entry.
        var elle = b.Elle.TryGetValue(per.Id, out var l) ? l : new List<IkBordroElle>();
        var g = new IkBordroGirdi { P = b.P, Yil = b.Yil, Ay = ay };

        // Wage precedence is the latest wage movement up to month end, else the personnel card. A
        // type 6 correction with Miktar > 0 then overrides all three wage fields, using KaynakId
        // as the wage type and Net as the gross/net flag.
        if (b.Ucretler.TryGetValue(per.Id, out var u)) { g.Ucret = u.Ucret; g.UcretTipi = u.Tip; g.UcretBrutNet = u.Net; }
        else { g.Ucret = per.Ucret; g.UcretTipi = per.UcretTipi; g.UcretBrutNet = per.UcretBrutNet; }
        var ucretEle = elle.FirstOrDefault(e => e.Tur == 6);
        if (ucretEle != null && ucretEle.Miktar > 0) { g.Ucret = ucretEle.Miktar; g.UcretTipi = ucretEle.KaynakId; g.UcretBrutNet = ucretEle.Net ? 1 : 0; }

        // True when the person was hired on or before the first day and did not leave before the
        // last day; such a month counts as 30 SGK days whatever its length.
        var tamAy = (per.IseGirisTarihi == null || per.IseGirisTarihi.Value.Date <= ayBas)
                    && (per.CikisTarihi == null || per.CikisTarihi.Value.Date >= aySon);
        var mesaiMap = new Dictionary<int, decimal>();
        var ekMap = new Dictionary<int, decimal>();

        // Puantaj data is used only when a header exists and this person has day entries;
        // otherwise days come from hire and leave dates and parameter defaults.
        var puantajli = b.Puantaj.Baslik != null && b.PuantajliPer.Contains(per.Id);
        if (puantajli)
        {
            // Each summarised day code is mapped through MesaiKod to a definition id; codes
            // without a matching definition are dropped from mesaiMap.
            var oz = IkPuantajServis.Ozet(b.Puantaj, per, b.Kodlar);
            g.SgkGun = oz.SgkGun;
            g.EksikGun = oz.EksikGun;
            g.EksikGunKodu = oz.EksikGunKodu;
            foreach (var (kod, gun) in oz.Gunler.ToList())
                if (b.MesaiKod.TryGetValue(kod, out var tm)) mesaiMap[tm.Id] = gun;
            // For definitions with Birim 0, a value entered in the puantaj wins even when it is 0,
            // which suppresses the parameter default for that person. The parameter's month value
            // is used only when the puantaj has no entry at all.
            foreach (var tm in b.Mesailer.Where(m => m.Birim == 0))
            {
                if (b.Puantaj.Deger.TryGetValue((per.Id, tm.Id), out var dv)) { if (dv.Deger != 0) ekMap[tm.Id] = dv.Deger; }
                else { var pk = pm.FirstOrDefault(x => x.MesaiId == tm.Id); if (pk != null && pk.AyDegeri(ay) != 0) ekMap[tm.Id] = pk.AyDegeri(ay); }
            }
        }
        else
        {
            // Without puantaj, the counted span is clipped to the month. For example, someone
            // hired on the 21st of a 31-day month and still employed counts 31-21+1 = 11 days, and
            // Clamp keeps the result between 0 and 30.
            var ilk = per.IseGirisTarihi is { } ig && ig.Date > ayBas ? ig.Date : ayBas;
            var son = per.CikisTarihi is { } ck && ck.Date < aySon ? ck.Date : aySon;
            g.SgkGun = tamAy ? 30 : Math.Clamp((decimal)(son - ilk).TotalDays + 1, 0, 30);
            // Parameter month values go to mesaiMap for Birim 1 definitions and to ekMap for any
            // other unit; values that refer to an inactive or unknown definition are skipped.
            foreach (var pk in pm.Where(x => x.AyDegeri(ay) != 0))
            {
                var tm = b.Mesailer.FirstOrDefault(m => m.Id == pk.MesaiId);
                if (tm == null) continue;
                if (tm.Birim == 1) mesaiMap[tm.Id] = pk.AyDegeri(ay);
                else ekMap[tm.Id] = pk.AyDegeri(ay);
            }
        }
        // Manual type 1 entries override what puantaj or parameters produced, and a Miktar of 0
        // removes the entry instead of storing zero.
        foreach (var e in elle.Where(x => x.Tur == 1))
        {
            var tm = b.Mesailer.FirstOrDefault(m => m.Id == e.KaynakId);
            if (tm == null) continue;
            if (tm.Birim == 1) { if (e.Miktar != 0) mesaiMap[tm.Id] = e.Miktar; else mesaiMap.Remove(tm.Id); }
            else { if (e.Miktar != 0) ekMap[tm.Id] = e.Miktar; else ekMap.Remove(tm.Id); }
        }
        // A manual SGK day count is clamped to 0–30, so 35 becomes 30 and -2 becomes 0. The manual
        // missing days (type 4) and their code replace the puantaj values without clamping.
        var sgkGunEle = elle.FirstOrDefault(e => e.Tur == 3);
        if (sgkGunEle != null) g.SgkGun = Math.Clamp(sgkGunEle.Miktar, 0, 30);
        var eksikEle = elle.FirstOrDefault(e => e.Tur == 4);
        if (eksikEle != null) { g.EksikGun = eksikEle.Miktar; g.EksikGunKodu = eksikEle.Kod; }

        // Paid days add up Ucretli definitions of Tur 3, 5, 6, 7 or 8, and worked days add up Tur
        // 3 or 5. Tur 3 entries become day items with a coefficient, and all others become
        // paid-day items.
        decimal ucretGun = 0, calisilanGun = 0;
        foreach (var (mid, gun) in mesaiMap)
        {
            // Every mesaiMap key was taken from a definition in Mesailer, so First always finds
            // one here.
            var tm = b.Mesailer.First(m => m.Id == mid);
            if (tm.Ucretli && tm.Tur is 3 or 5 or 6 or 7 or 8) ucretGun += gun;
            if (tm.Tur is 3 or 5) calisilanGun += gun;
            if (tm.Tur == 3)
            {
                // The coefficient from the type's parameter row takes precedence over the
                // coefficient on the definition.
                var kat = pm.FirstOrDefault(x => x.MesaiId == mid)?.Katsayi ?? tm.Katsayi;
                g.GunKalemleri.Add((tm, gun, kat));
            }
            else g.UcretGunleri.Add((tm, gun));
        }
        // Daily-paid pay days equal SGK days when the wage type is 0, or when there is no puantaj
        // and no paid days were summed. Otherwise the summed paid days are used, so a puantaj
        // person with UcretTipi 1 and no paid-day codes gets 0.
        g.UcretGun = g.UcretTipi == 0 || !puantajli && ucretGun == 0 ? g.SgkGun : ucretGun;
        // With puantaj the summed worked days are used even when they are 0; without puantaj an
        // empty sum falls back to the SGK days.
        g.CalisilanGun = puantajli ? calisilanGun : calisilanGun > 0 ? calisilanGun : g.SgkGun;

        foreach (var (mid, tut) in ekMap)
        {
            var tm = b.Mesailer.FirstOrDefault(m => m.Id == mid);
            // Each ekMap value becomes an hourly/amount item; definitions missing from Mesailer
            // are skipped, and the coefficient is taken the same way as for day items.
            if (tm != null) g.SaatKalemleri.Add((tm, tut, pm.FirstOrDefault(x => x.MesaiId == mid)?.Katsayi ?? tm.Katsayi));
        }

        // ---- sabit ek ödemeler (parametre + personel sabit kalemleri)
        foreach (var ph in h)
            if (b.EkTanim.TryGetValue(ph.EkOdemeId, out var et))
            {
                // Gross and net parameter amounts are added as separate entries, so one definition
                // can contribute both.
                if (ph.Tutar != 0) g.EkKalemler.Add(new IkEkGirdi(et, ph.Tutar, false, "parametre"));
                if (ph.NetTutar != 0) g.EkKalemler.Add(new IkEkGirdi(et, ph.NetTutar, true, "parametre"));
            }
        // Fixed personnel items are always added as gross amounts, and only when their definition
        // is known.
        foreach (var s in b.Sabitler.Where(s => s.PersonelId == per.Id))
            if (b.EkTanim.TryGetValue(s.EkOdemeId, out var et))
                g.EkKalemler.Add(new IkEkGirdi(et, s.Tutar, false, "sabit"));

        // ---- dönem kalemleri
        foreach (var s in b.DonemKalem.Where(s => s.PersonelId == per.Id))
            if (b.EkTanim.TryGetValue(s.EkOdemeId, out var et))
                g.EkKalemler.Add(new IkEkGirdi(et, s.Tutar, false, s.Aciklama.Length > 0 ? s.Aciklama : ""));

        // Elle ek ödeme bu kaynakların üzerine yazar (listeden çıkar, yeniden ekle)
        foreach (var e in elle.Where(e => e.Tur == 2))
        {
            // A manual extra payment first removes every entry of that definition, whatever its
            // source, then re-adds it only when the amount is nonzero; a manual 0 therefore
            // cancels the item for this person.
            g.EkKalemler.RemoveAll(x => x.Tanim.Id == e.KaynakId);
            if (e.Miktar != 0 && b.EkTanim.TryGetValue(e.KaynakId, out var et)) g.EkKalemler.Add(new IkEkGirdi(et, e.Miktar, e.Net, "elle"));
        }

        // ---- sigorta + ek kişi bilgileri
        var (engel, bes) = b.EkBilgi.TryGetValue(per.Id, out var eb2) ? eb2 : (0, 0);
        // A missing or non-positive insurance type on the card is treated as 1.
        g.SigortaTuru = per.SigortaTuru > 0 ? per.SigortaTuru : 1;
        g.Engellilik = engel;
        g.BesKatilim = per.BesKatilim;
        g.BesOran = per.BesOran;
        g.BesEkTutar = per.BesEkTutar;
        g.GvIndOran = per.GvIndOran;
        g.DvIndOran = per.DvIndOran;
        // The cumulative GV base covers months before this one of the same year, taken from stored
        // lines of all workplaces.
        if (b.Kum.TryGetValue(per.Id, out var k2)) g.KumGvMatrah = k2.GvMatrah;          // bu aya kadar
        // The year of entry comes from the transfer date, then the hire date, then the payroll
        // year. A carried-over GV base is added only when it is positive, that year equals the
        // payroll year, and the transfer date is missing or before the first of this month. So a
        // transfer within March is first counted from April's payroll.
        var firmayaGiris = per.DevirTarihi?.Year ?? per.IseGirisTarihi?.Year ?? b.Yil;
        // devreden GV matrahı, devir tarihi bu aydan önceyse (ya da tarih yoksa) kümülatife eklenir
        if (per.DevirGvMatrah > 0 && firmayaGiris == b.Yil && (per.DevirTarihi == null || per.DevirTarihi < ayBas))
            g.KumGvMatrah += per.DevirGvMatrah;
        // The minimum wage cumulative base is the same for every person and comes from the
        // context.
        g.KumAsgariGvMatrah = b.AsgariKum;
        // People without a line in the previous month get no carryover and keep the defaults.
        if (b.Devir.TryGetValue(per.Id, out var dev)) { g.Devir0 = dev.Dev0; g.Devir1 = dev.Dev1; }

        // SGK kanun kodu: teşvik dönemi içindeyse personelin kodu; elle düzeltme (tür 5) önceliklidir.
        var kanunKod = per.TesvikUygula && per.SgkKanunKodu.Length > 0
            && (per.TesvikBaslangic == null || per.TesvikBaslangic <= aySon)
            && (per.TesvikBitis == null || per.TesvikBitis >= ayBas)
            ? per.SgkKanunKodu : "";
        // A type 5 correction replaces the incentive code even when its Kod is empty, which clears
        // the law code for this person.
        var kanunEle = elle.FirstOrDefault(e => e.Tur == 5);
        if (kanunEle != null) kanunKod = kanunEle.Kod;
        // The law must match the code and be valid for some day of the month; when none matches,
        // g.Kanun is not assigned, but the code is still returned and written to the line.
        if (kanunKod.Length > 0) g.Kanun = b.Kanunlar.FirstOrDefault(x => x.Kodu == kanunKod && (x.Baslangic == null || x.Baslangic <= aySon) && (x.Bitis == null || x.Bitis >= ayBas));

        // ---- avans mahsupları ----
        foreach (var a in b.Avanslar.Where(a => a.PersonelId == per.Id))
        {
            // Only advances with a positive installment this month are added. The label shows the
            // advance date and, for more than one installment, the installment count.
            var taksit = a.Taksiti(b.Yil, ay);
            if (taksit > 0) g.Avanslar.Add((a.Id, $"Avans {a.Tarih:dd.MM.yyyy}" + (a.Taksit > 1 ? $" ({a.Taksit} taksit)" : ""), taksit));
        }

        // ---- icra / nafaka kesintileri ----
        foreach (var i in b.Icralar.Where(i => i.PersonelId == per.Id))
            g.Icralar.Add(new IkIcraGirdi(i.Id, (i.Nafaka ? "Nafaka " : "İcra ") + i.DosyaNo + (i.IcraDairesi.Length > 0 ? " — " + i.IcraDairesi : ""),
                i.Nafaka, i.AylikTutar, i.Oran, i.Kalan, i.Sira));

        // The motor computes the whole result from the input. The manual-correction warning is
        // appended afterwards, so it ends up in the line's UYARI text.
        var sonuc = IkBordroMotor.Hesapla(g);
        if (elle.Count > 0) sonuc.Uyarilar.Add("Elle düzeltilmiş değerler var.");
        // The input is returned too, because callers check Ucret and Yaz stores UcretTipi,
        // UcretBrutNet, SigortaTuru and EksikGunKodu from it.
        return (sonuc, g, kanunKod);
    }

    /// <summary>Dönemi (işyeri bazında) hesaplar + bordroya yazar. Onaylıysa işlem başlamaz. Uyarılar döner.</summary>
    public static List<string> Hesapla(int yil, int ay, int isyeriId)
    {
        UcretYetkisi();
        var uyarilar = new List<string>();
        // The header is read first so that an approved payroll is rejected before any context data
        // is loaded.
        var mevcut = Baslik(yil, ay, isyeriId);
        if (mevcut?.Onayli == true) throw new Exception("Bu bordro onaylı — yeniden hesaplamak için önce onayı kaldırın (İK Bordro Onay yetkisi).");
        // IkDonemServis.Kontrol is called before BaglamKur, so the period is checked before
        // anything is read or written.
        IkDonemServis.Kontrol(yil, ay, isyeriId);

        var b = BaglamKur(yil, ay, isyeriId, mevcut, uyarilar);
        // The people calculated are those in the loaded puantaj data, after the all-workplaces
        // fallback has narrowed it to this workplace; when the list is empty the method throws and
        // nothing is written.
        var liste = b.Puantaj.Personel;
        if (liste.Count == 0) throw new Exception("Bu işyerinde bu ay çalışan personel yok.");

        var sonuclar = new List<(IkPersonel, IkBordroSonuc, IkBordroGirdi, string)>();
        foreach (var per in liste)
        {
            var (sonuc, girdi, kod) = KisiHesapla(b, per);
            // A missing wage only adds a warning; the person's line is still calculated and
            // written.
            if (girdi.Ucret <= 0) uyarilar.Add(per.AdSoyad + ": ücret tanımlı değil.");
            sonuclar.Add((per, sonuc, girdi, kod));
        }

        // With yalnizPersonel null, Yaz replaces all lines and items of this payroll and drops
        // manual corrections for people who no longer have a line.
        Yaz(yil, ay, isyeriId, b.P.Id, mevcut, sonuclar, null);
        LogServis.Yaz("IK_BORDRO", "Bordro Hesapla", $"Bordro {ay:00}/{yil} işyeri {isyeriId}: {sonuclar.Count} personel", 0);
        // Later months of the same year and workplace are listed in the warnings, because their
        // cumulative bases and carryovers were built from this month.
        SonrakiAyUyarisi(yil, ay, isyeriId, uyarilar);
        return uyarilar;
    }

    /// <summary>Sadece bir personelin bordrosunu yeniden hesaplayıp ilgili işyeri bordrosuna yazar.</summary>
    public static List<string> KisiYenidenHesapla(IkBordroBaslik bordro, int personelId)
    {
        UcretYetkisi();
        // This checks the header as the caller loaded it; an approval made since then is caught by
        // Yaz's DURUM=0 update, which rolls back.
        if (bordro.Onayli) throw new Exception("Bu bordro onaylı — önce onayı kaldırın.");
        IkDonemServis.Kontrol(bordro.Yil, bordro.Ay, bordro.IsyeriId);
        var uyarilar = new List<string>();
        var b = BaglamKur(bordro.Yil, bordro.Ay, bordro.IsyeriId, bordro, uyarilar);

        // The person is taken from the puantaj list first, so the workplace filter applies;
        // otherwise from the personnel card, which lets someone missing from the puantaj be
        // recalculated.
        var per = b.Puantaj.Personel.FirstOrDefault(p => p.Id == personelId) ?? IkServis.PersonelGetir(personelId) ?? throw new Exception("Personel bulunamadı.");
        var (sonuc, girdi, kod) = KisiHesapla(b, per);

        // Passing personelId makes Yaz delete and rewrite only this person's line and items,
        // leaving the other lines and all manual corrections untouched.
        Yaz(bordro.Yil, bordro.Ay, bordro.IsyeriId, b.P.Id, bordro, new List<(IkPersonel, IkBordroSonuc, IkBordroGirdi, string)> { (per, sonuc, girdi, kod) }, personelId);
        LogServis.Yaz("IK_BORDRO", "Kişi Yeniden Hesapla", $"Bordro {bordro.Ay:00}/{bordro.Yil}: {per.AdSoyad}", bordro.Id);
        SonrakiAyUyarisi(bordro.Yil, bordro.Ay, bordro.IsyeriId, uyarilar);
        // Context warnings and the motor's own warnings are merged, and Distinct removes repeats
        // such as the same notice raised by both.
        return uyarilar.Concat(sonuc.Uyarilar).Distinct().ToList();
    }

    /// <summary>
    /// Tek bir kişi için — sonradan işe girmiş / bordroya girmemiş çalışan.
    /// Personelin işyeri bordrosuna yazılır; o bordro taslaksa kişi yeniden hesaplanır,
    /// onaylıysa hata; hiç yoksa yeni taslak açılır.
    /// </summary>
    public static (IkBordroBaslik Bordro, IkBordroSatir Satir, List<string> Uyarilar) KisiBordroOlustur(int yil, int ay, int personelId)
    {
        UcretYetkisi();
        var per = IkServis.PersonelGetir(personelId) ?? throw new Exception("Personel bulunamadı.");

        // The target payroll is chosen by the workplace on the personnel card, not by any puantaj
        // record.
        var isyeriId = per.IsyeriId;
        var mevcut = Baslik(yil, ay, isyeriId);
        if (mevcut?.Onayli == true)
            throw new Exception($"{per.IsyeriAdi} {ay:00}/{yil} bordrosu ONAYLI — tek kişi eklemek / yenilemek için önce onayı kaldırın.");
        IkDonemServis.Kontrol(yil, ay, isyeriId);

        var uyarilar = new List<string>();
        var b = BaglamKur(yil, ay, isyeriId, mevcut, uyarilar);

        // The person is rejected when they were hired after month end or left before month start,
        // so only someone employed on at least one day of the month gets a line.
        if (per.IseGirisTarihi is { } ig && ig.Date > b.AySon
            || per.CikisTarihi is { } ck && ck.Date < b.AyBas)
            throw new Exception($"{per.AdSoyad} bu dönemde çalışmamış (işe giriş {per.IseGirisTarihi:dd.MM.yyyy}, çıkış {per.CikisTarihi:dd.MM.yyyy}) — bordro oluşturulmadı.");

        var (sonuc, girdi, kod) = KisiHesapla(b, per);
        if (girdi.Ucret <= 0) uyarilar.Add(per.AdSoyad + ": ücret tanımlı değil.");
        // A leave date inside the month only produces a warning; severance and notice amounts are
        // not calculated here.
        if (per.CikisTarihi is { } ck2 && ck2.Date >= b.AyBas && ck2.Date <= b.AySon)
            uyarilar.Add($"İşten çıkış {ck2:dd.MM.yyyy} — kıdem / ihbar / izin ücreti için \"Kıdem / İhbar Tazminatı\" ekranından hesaplayıp bu bordroya ek kazanç olarak işleyin.");

        // With mevcut null, Yaz inserts a new draft header and this person becomes its only line.
        Yaz(yil, ay, isyeriId, b.P.Id, mevcut, new List<(IkPersonel, IkBordroSonuc, IkBordroGirdi, string)> { (per, sonuc, girdi, kod) }, personelId);
        // The header is read again because a newly inserted header's id is known only in the
        // database.
        var bordro = Baslik(yil, ay, isyeriId) ?? throw new Exception("Bordro yazıldı ama okunamadı.");
        var satir = Satirlar(bordro.Id).FirstOrDefault(x => x.PersonelId == personelId) ?? throw new Exception("Bordro satırı okunamadı.");
        // The log action names whether a new header was created or the person was added to an
        // existing one.
        LogServis.Yaz("IK_BORDRO", mevcut == null ? "Tek Kişi Bordrosu" : "Kişi Bordroya Eklendi", $"Bordro {ay:00}/{yil} işyeri {isyeriId}: {per.AdSoyad}", bordro.Id);
        SonrakiAyUyarisi(yil, ay, isyeriId, uyarilar);
        return (bordro, satir, uyarilar.Concat(sonuc.Uyarilar).Distinct().ToList());
    }

    /// <summary>Personelin o ayki işyeri bordrosu ve bordrodaki satırı; yoksa null.</summary>
    public static (IkBordroBaslik Bordro, IkBordroSatir Satir)? KisiSatir(int yil, int ay, IkPersonel per)
    {
        // Returns null both when the workplace has no payroll for that month and when the payroll
        // has no line for this person.
        var bordro = Baslik(yil, ay, per.IsyeriId);
        if (bordro == null) return null;
        var s = Satirlar(bordro.Id).FirstOrDefault(x => x.PersonelId == per.Id);
        return s == null ? null : (bordro, s);
    }

    private static void SonrakiAyUyarisi(int yil, int ay, int isyeriId, List<string> uyarilar)
    {
        // Only later months of the same year are checked; payrolls of the following year are not
        // listed.
        var sonraki = SpHelper.SorguTablo("SELECT AY FROM IK_BORDRO WITH (NOLOCK) WHERE FIRMAID=@F AND YIL=@Y AND AY>@A AND ISYERIID=@I ORDER BY AY",
            ("@F", FirmaId), ("@Y", yil), ("@A", ay), ("@I", isyeriId));
        if (sonraki.Rows.Count == 0) return;
        var tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        // Month numbers are turned into Turkish month names, so months 3 and 4 become "Mart,
        // Nisan".
        var aylar = string.Join(", ", sonraki.Rows.Cast<DataRow>().Select(r => tr.DateTimeFormat.GetMonthName(r.Tam("AY"))));
        uyarilar.Add("Sonraki ay bordroları (" + aylar + ") kümülatif matrah / SGK devri yönünden bu değişiklikten etkilenir — sırayla yeniden hesaplayın (onaylıysa önce onayı kaldırın).");
    }

    /// <summary>Verilen tarihin parametresiyle tek kişilik bordro hesabı (puantaj / kalem olmadan).</summary>
    public static IkBordroSonuc Simule(DateTime tarih, decimal ucret, bool net, int sigortaTuru,
        decimal kumMatrah, decimal kumAsgari, decimal gun, int engellilik)
    {
        // Calculates one person with no puantaj, items, carryover or corrections. The wage type is
        // 0, and the single day count is used as SGK, paid and worked days.
        var p = IkTanimServis.Parametre(tarih) ?? throw new Exception($"{tarih:dd.MM.yyyy} tarihinde geçerli bordro parametresi yok.");
        var g = new IkBordroGirdi
        {
            P = p, Yil = tarih.Year, Ay = tarih.Month, Ucret = ucret, UcretTipi = 0, UcretBrutNet = net ? 1 : 0,
            SgkGun = gun, UcretGun = gun, CalisilanGun = gun, SigortaTuru = sigortaTuru,
            KumGvMatrah = kumMatrah, KumAsgariGvMatrah = kumAsgari, Engellilik = engellilik
        };
        return IkBordroMotor.Hesapla(g);
    }

    /// <summary>Asgari ücretin GV kümülatifi: önceki ayların parametresindeki asgari ücret üzerinden (parametre yoksa bir öncekininki).</summary>
    public static decimal AsgariKumulatif(int yil, int ay)
    {
        // Sums, for months 1 to ay-1, the minimum gross wage after employee SGK and unemployment
        // shares, rounded to 2 decimals away from zero. With a gross of 1000, SGKISCI 14 and
        // ISSIZLIKISCI 1 the month adds 1000 × 0.85 = 850.00, and ay=1 returns 0.
        decimal toplam = 0;
        IkBordroParametre? onceki = null;
        for (var a = 1; a < ay; a++)
        {
            // A month without its own parameter reuses the last one found; months before the first
            // parameter of the year add nothing.
            var p = IkTanimServis.Parametre(new DateTime(yil, a, 1)) ?? onceki;
            if (p != null)
            {
                onceki = p;
                toplam += Math.Round(p["ASGARIUCRETBRUT"] * (1 - (p["SGKISCI"] + p["ISSIZLIKISCI"]) / 100m), 2, MidpointRounding.AwayFromZero);
            }
        }
        return toplam;
    }

    #endregion

    #region Elle düzeltme (IK_BORDRO_ELLE)

    public static List<IkBordroElle> ElleOku(int bordroId, int personelId = 0)
        => SpHelper.SorguTablo("SELECT * FROM IK_BORDRO_ELLE WITH (NOLOCK) WHERE FIRMAID=@F AND BORDROID=@B " + (personelId > 0 ? "AND PERSONELID=@P" : ""),
            ("@F", FirmaId), ("@B", bordroId), ("@P", personelId)).Rows.Cast<DataRow>().Select(r => new IkBordroElle
            {
                PersonelId = r.Tam("PERSONELID"), Tur = r.Tam("TUR"), KaynakId = r.Tam("KAYNAKID"),
                Miktar = r.Ondalik("MIKTAR"), Net = r.Bool("NET"), Kod = r.Str("KOD")
            }).ToList();

    /// <summary>
    /// Replaces a person's corrections as a whole: existing rows are deleted, then each entry is
    /// inserted with a separate call. An empty list just removes them all. The new values take
    /// effect only at the next calculation, through BaglamKur and KisiHesapla.
    /// </summary>
    public static void ElleKaydet(int bordroId, int personelId, IEnumerable<IkBordroElle> liste)
    {
        UcretYetkisi();
        SpHelper.SorguCalistir("DELETE FROM IK_BORDRO_ELLE WHERE FIRMAID=@F AND BORDROID=@B AND PERSONELID=@P", ("@F", FirmaId), ("@B", bordroId), ("@P", personelId));
        foreach (var e in liste)
            SpHelper.SorguCalistir(
                @"INSERT INTO IK_BORDRO_ELLE (FIRMAID, BORDROID, PERSONELID, TUR, KAYNAKID, MIKTAR, NET, KOD, EDIT_DATE, EDIT_USERID)
                  VALUES (@F, @B, @P, @T, @K, @M, @N, @KOD, GETDATE(), @U)",
                ("@F", FirmaId), ("@B", bordroId), ("@P", personelId), ("@T", e.Tur), ("@K", e.KaynakId > 0 ? (object)e.KaynakId : DBNull.Value),
                ("@M", e.Miktar), ("@N", e.Net), ("@KOD", e.Kod.Length > 0 ? (object)e.Kod : DBNull.Value), ("@U", UserId));
    }

    #endregion

    #region Bordro satırlarını yaz

    private static void Yaz(int yil, int ay, int isyeriId, int parametreId, IkBordroBaslik? mevcut,
        List<(IkPersonel Per, IkBordroSonuc Sonuc, IkBordroGirdi Girdi, string KanunKod)> sonuclar, int? yalnizPersonel)
    {
        // Everything written for one calculation goes through this connection and one transaction,
        // so the header update, deletions and inserts either all commit or none do.
        using var con = DbBaglanti.Ac(Oturum.Dize);
        SqlTransaction tx;
        // K binds each command to the connection and the transaction; it captures tx, which is
        // assigned on the next line before K is first called.
        SqlCommand K(string sql) => new(sql, con, tx);
        tx = con.BeginTransaction();
        try
        {
            int bordroId;
            // A new header starts as a draft (DURUM 0), and SCOPE_IDENTITY returns its id within
            // the same batch.
            if (mevcut == null)
            {
                using var c = K("INSERT INTO IK_BORDRO (FIRMAID, YIL, AY, ISYERIID, DURUM, PARAMETREID, HESAPTARIHI, HESAPUSERID, ADD_DATE, ADD_USERID)\r\n                              VALUES (@F, @Y, @A, @I, 0, @P, GETDATE(), @U, GETDATE(), @U); SELECT CAST(SCOPE_IDENTITY() AS INT)");
                c.Parameters.AddWithValue("@F", FirmaId); c.Parameters.AddWithValue("@Y", yil); c.Parameters.AddWithValue("@A", ay);
                c.Parameters.AddWithValue("@I", isyeriId); c.Parameters.AddWithValue("@P", parametreId); c.Parameters.AddWithValue("@U", UserId);
                bordroId = Convert.ToInt32(c.ExecuteScalar());
            }
            else
            {
                bordroId = mevcut.Id;
                // The update only matches a draft of this firm. When it affects no rows, the
                // exception leaves the transaction uncommitted, so disposing it rolls everything
                // back.
                using var c = K("UPDATE IK_BORDRO SET PARAMETREID=@P, HESAPTARIHI=GETDATE(), HESAPUSERID=@U WHERE IK_BORDROID=@ID AND FIRMAID=@F AND DURUM=0");
                c.Parameters.AddWithValue("@P", parametreId); c.Parameters.AddWithValue("@U", UserId); c.Parameters.AddWithValue("@ID", bordroId); c.Parameters.AddWithValue("@F", FirmaId);
                if (c.ExecuteNonQuery() == 0) throw new Exception("Bordro bu arada onaylanmış — yeniden hesaplanmadı.");
            }

            // önceki satır(lar) + kalemleri temizle
            foreach (var tablo in new[] { "IK_BORDRO_SATIR", "IK_BORDRO_KALEM" })
            {
                // Table names come only from the fixed array above. With yalnizPersonel set, only
                // that person's old line and items are removed.
                using var c = K($"DELETE FROM {tablo} WHERE FIRMAID=@F AND BORDROID=@B" + (yalnizPersonel != null ? " AND PERSONELID=@PER" : ""));
                c.Parameters.AddWithValue("@F", FirmaId); c.Parameters.AddWithValue("@B", bordroId);
                if (yalnizPersonel != null) c.Parameters.AddWithValue("@PER", yalnizPersonel.Value);
                c.ExecuteNonQuery();
            }

            // satırlar
            var sutunlar = new[] { "ADSOYAD","SICILNO","TCKN","DEPARTMAN","MESLEKKODU","KANUNKODU","BORDROTIPI","IBAN","BANKA","EKSIKGUNKODU","UYARI" };
            var metin = sutunlar;
            // Column order is the key ids, then the text columns, then SayisalKolonlar. Every
            // parameter name is "@" plus its column name, which lets the loops below address them
            // by name.
            var kol = new[] { "FIRMAID","BORDROID","PERSONELID","UCRETTIPI","UCRETBRUTNET","SIGORTATURU" }.Concat(sutunlar).Concat(SayisalKolonlar).ToArray();
            using (var c = K($"INSERT INTO IK_BORDRO_SATIR ({string.Join(", ", kol)}) VALUES ({string.Join(", ", kol.Select(k => "@" + k))})"))
            {
                // Parameters are created once with fixed types: text as NVarChar(500), numbers as
                // decimal(18,2), everything else as int. Only their values change for each person.
                foreach (var k in kol)
                    if (metin.Contains(k)) c.Parameters.Add("@" + k, System.Data.SqlDbType.NVarChar, 500);
                    else if (SayisalKolonlar.Contains(k)) { var p = c.Parameters.Add("@" + k, System.Data.SqlDbType.Decimal); p.Precision = 18; p.Scale = 2; }
                    else c.Parameters.Add("@" + k, System.Data.SqlDbType.Int);
                foreach (var (per, s, girdi, kod) in sonuclar)
                {
                    c.Parameters["@FIRMAID"].Value = FirmaId;
                    c.Parameters["@BORDROID"].Value = bordroId;
                    c.Parameters["@PERSONELID"].Value = per.Id;
                    c.Parameters["@UCRETTIPI"].Value = girdi.UcretTipi;
                    c.Parameters["@UCRETBRUTNET"].Value = girdi.UcretBrutNet;
                    c.Parameters["@SIGORTATURU"].Value = girdi.SigortaTuru;
                    // Each text value is trimmed and cut to its column length, and empty text is
                    // stored as NULL; for example, TCKN is cut to 11 characters.
                    object M(string ad, int an) => NulStr(ad, an);
                    c.Parameters["@ADSOYAD"].Value = M(per.AdSoyad, 120);
                    c.Parameters["@SICILNO"].Value = M(per.SicilNo, 30);
                    c.Parameters["@TCKN"].Value = M(per.Tckn, 11);
                    c.Parameters["@DEPARTMAN"].Value = M(per.DepartmanAdi, 100);
                    c.Parameters["@MESLEKKODU"].Value = M(per.EtkinMeslekKodu, 20);
                    c.Parameters["@KANUNKODU"].Value = M(kod, 10);
                    c.Parameters["@BORDROTIPI"].Value = M(per.BordroTipi, 40);
                    c.Parameters["@IBAN"].Value = M(per.Iban, 40);
                    c.Parameters["@BANKA"].Value = M(per.Banka, 100);
                    c.Parameters["@EKSIKGUNKODU"].Value = M(girdi.EksikGunKodu, 5);
                    // Warnings are joined with " · " and cut to 500 characters, so the longest
                    // warning texts may be truncated.
                    c.Parameters["@UYARI"].Value = M(string.Join(" · ", s.Uyarilar), 500);
                    // Each numeric column's value is taken from the result by column name, in the
                    // same list that SatirOku reads back.
                    foreach (var k in SayisalKolonlar) c.Parameters["@" + k].Value = s[k];
                    c.ExecuteNonQuery();
                }
            }

            // kalemler
            using (var c = K(@"INSERT INTO IK_BORDRO_KALEM (FIRMAID, BORDROID, PERSONELID, TIP, KAYNAKID, KODU, ADI, MIKTAR, BIRIMFIYAT, TUTAR, SGKTABI, GVTABI, DVTABI, SIRA)
                           VALUES (@F, @B, @P, @T, @K, @KOD, @AD, @M, @BF, @TU, @S, @G, @D, @SI)"))
            {
                // Firm and payroll ids are set once for all items. Quantities and unit prices are
                // decimal(18,4) and amounts decimal(18,2).
                c.Parameters.Add("@F", SqlDbType.Int).Value = FirmaId;
                c.Parameters.Add("@B", SqlDbType.Int).Value = bordroId;
                c.Parameters.Add("@P", SqlDbType.Int);
                c.Parameters.Add("@T", SqlDbType.SmallInt);
                c.Parameters.Add("@K", SqlDbType.Int);
                c.Parameters.Add("@KOD", SqlDbType.NVarChar, 20);
                c.Parameters.Add("@AD", SqlDbType.NVarChar, 150);
                foreach (var p in new[] { ("@M", 18, 4), ("@BF", 18, 4) })
                { var x = c.Parameters.Add(p.Item1, SqlDbType.Decimal); x.Precision = 18; x.Scale = 4; }
                { var x = c.Parameters.Add("@TU", SqlDbType.Decimal); x.Precision = 18; x.Scale = 2; }
                c.Parameters.Add("@S", SqlDbType.Bit); c.Parameters.Add("@G", SqlDbType.Bit); c.Parameters.Add("@D", SqlDbType.Bit);
                c.Parameters.Add("@SI", SqlDbType.Int);
                foreach (var (per, s, girdi, kod) in sonuclar)
                    foreach (var k in s.Kalemler)
                    {
                        c.Parameters["@P"].Value = per.Id;
                        c.Parameters["@T"].Value = k.Tip;
                        // A missing source id is stored as NULL rather than 0.
                        c.Parameters["@K"].Value = k.KaynakId > 0 ? k.KaynakId : DBNull.Value;
                        c.Parameters["@KOD"].Value = NulStr(k.Kodu, 20);
                        c.Parameters["@AD"].Value = NulStr(k.Adi, 150);
                        c.Parameters["@M"].Value = k.Miktar;
                        c.Parameters["@BF"].Value = k.BirimFiyat;
                        c.Parameters["@TU"].Value = k.Tutar;
                        c.Parameters["@S"].Value = k.SgkTabi; c.Parameters["@G"].Value = k.GvTabi; c.Parameters["@D"].Value = k.DvTabi;
                        c.Parameters["@SI"].Value = k.Sira;
                        c.ExecuteNonQuery();
                    }
            }

            // Only a full recalculation removes manual corrections of people who no longer have a
            // line in this payroll; a single-person rewrite leaves them all in place.
            if (yalnizPersonel == null)
            {
                using var c = K("DELETE FROM IK_BORDRO_ELLE WHERE FIRMAID=@F AND BORDROID=@B AND PERSONELID NOT IN (SELECT PERSONELID FROM IK_BORDRO_SATIR WHERE BORDROID=@B)");
                c.Parameters.AddWithValue("@F", FirmaId); c.Parameters.AddWithValue("@B", bordroId);
                c.ExecuteNonQuery();
            }

            // Commit is the last step. The finally block disposes the transaction, which rolls
            // back any uncommitted work when an exception has left the try block, and the
            // exception then reaches the caller.
            tx.Commit();
        }
        finally { tx.Dispose(); }
    }

    #endregion

    #region Onay / sil

    public static void OnayDegistir(IkBordroBaslik b, bool onayla)
    {
        // Both directions need BordroOnay, and removing an approval also needs OnayGeri.
        var yetki = IkYetki.Al();
        if (!yetki.BordroOnay) throw new Exception("Bordro onay yetkiniz yok (Kullanıcı Tanımları → İK Yetkileri → Bordro Onay).");
        if (!onayla && !yetki.OnayGeri) throw new Exception("Onaylı bordronun onayını kaldırma yetkiniz yok (Kullanıcı Tanımları → İK Yetkileri → \"Onay Geri\").");
        if (!onayla)
        {
            // Removing an approval is refused while an accounting voucher exists for this payroll.
            var fis = IkBordroMuhasebe.MevcutFis(b);
            if (fis != null) throw new Exception("Bu bordronun muhasebe fişi kesilmiş (Fiş No " + fis.Value.FisNo + ") — onayı kaldırmak için önce fişi Muhasebe Fişleri ekranından silin.");
        }
        // Approving and unapproving both overwrite ONAYUSERID and ONAYTARIHI with the current user
        // and time.
        SpHelper.SorguCalistir("UPDATE IK_BORDRO SET DURUM=@D, ONAYUSERID=@U, ONAYTARIHI=GETDATE() WHERE IK_BORDROID=@ID AND FIRMAID=@F",
            ("@D", onayla ? 1 : 0), ("@U", UserId), ("@ID", b.Id), ("@F", FirmaId));
        LogServis.Yaz("IK_BORDRO", onayla ? "Bordro Onayla" : "Bordro Onay Kaldır", $"Bordro {b.Ay:00}/{b.Yil} işyeri {b.IsyeriId}", b.Id);
    }

    public static void BordroSil(IkBordroBaslik b)
    {
        // The draft check uses the header as the caller loaded it. Items, then lines, then the
        // header are deleted in one batch, and the header row itself is deleted only while DURUM
        // is still 0.
        if (b.Onayli) throw new Exception("Onaylı bordro silinemez — önce onayı kaldırın.");
        IkDonemServis.Kontrol(b.Yil, b.Ay, b.IsyeriId);
        SpHelper.SorguCalistir(
            @"DELETE FROM IK_BORDRO_KALEM WHERE FIRMAID=@F AND BORDROID=@ID;
              DELETE FROM IK_BORDRO_SATIR WHERE FIRMAID=@F AND BORDROID=@ID;
              DELETE FROM IK_BORDRO WHERE FIRMAID=@F AND IK_BORDROID=@ID AND DURUM=0",
            ("@F", FirmaId), ("@ID", b.Id));
        LogServis.Yaz("IK_BORDRO", "Bordro Sil", $"Taslak bordro {b.Ay:00}/{b.Yil} işyeri {b.IsyeriId} silindi", b.Id);
    }
    #endregion

    private static Dictionary<int, (decimal Ucret, int Tip, int Net)> UcretlerTarihte(DateTime tarih)
    {
        // Only non-deleted wage movements (TIP 3) dated on or before the given day are read,
        // newest first per person, with ties broken by the higher id.
        var t = SpHelper.SorguTablo(
            @"SELECT PERSONELID, UCRET, ISNULL(UCRETTIPI,0) UT, ISNULL(UCRETBRUTNET,0) UBN FROM IK_PERSONEL_HAREKET WITH (NOLOCK)
              WHERE FIRMAID=@F AND TIP=3 AND ISNULL(SIL,0)=0 AND UCRET IS NOT NULL AND TARIH<=@T
              ORDER BY PERSONELID, TARIH DESC, IK_PERSONEL_HAREKETID DESC",
            ("@F", FirmaId), ("@T", tarih.Date));
        // TryAdd keeps the first row seen for each person, which, given the ordering, is the
        // latest wage.
        var d = new Dictionary<int, (decimal, int, int)>();
        foreach (var r in t.Rows.Cast<DataRow>())
            d.TryAdd(r.Tam("PERSONELID"), (r.Ondalik("UCRET"), r.Tam("UT"), r.Tam("UBN")));
        return d;
    }

    /// <summary>Personel engellilik bilgisi (BES uygulama alanı 0); bağlam kurulurken bir kez okunur.</summary>
    private static Dictionary<int, (int Engel, int BesUygulama)> PersonelBordroBilgisi()
        => SpHelper.SorguTablo("SELECT IK_PERSONELID, ISNULL(ENGELLILIK,0) ENG FROM IK_PERSONEL WITH (NOLOCK) WHERE FIRMAID=@F", ("@F", FirmaId))
            .Rows.Cast<DataRow>().ToDictionary(r => r.Tam("IK_PERSONELID"), r => (r.Tam("ENG"), 0));

    /// <summary>
    /// Sums across every workplace and header status, for months strictly before ay of the same
    /// year; January therefore returns nothing.
    /// </summary>
    private static Dictionary<int, (decimal GvMatrah, decimal AsgariGv)> Kumulatifler(int yil, int ay)
        => SpHelper.SorguTablo(
            @"SELECT S.PERSONELID, SUM(ISNULL(S.GVMATRAH,0)) GV, SUM(ISNULL(S.ASGARIGVMATRAH,0)) ASG
              FROM IK_BORDRO_SATIR S WITH (NOLOCK) JOIN IK_BORDRO B WITH (NOLOCK) ON B.IK_BORDROID=S.BORDROID AND B.FIRMAID=S.FIRMAID
              WHERE S.FIRMAID=@F AND B.YIL=@Y AND B.AY<@A GROUP BY S.PERSONELID", ("@F", FirmaId), ("@Y", yil), ("@A", ay))
            .Rows.Cast<DataRow>().ToDictionary(r => r.Tam("PERSONELID"), r => (r.Ondalik("GV"), r.Ondalik("ASG")));

    /// <summary>
    /// Sums the two carryover columns over all of a person's lines in exactly that month, across
    /// workplaces.
    /// </summary>
    private static Dictionary<int, (decimal Dev0, decimal Dev1)> Devirler(int yil, int ay)
        => SpHelper.SorguTablo(
            @"SELECT S.PERSONELID, SUM(ISNULL(S.SGKDEVIR0,0)) D0, SUM(ISNULL(S.SGKDEVIR1,0)) D1
              FROM IK_BORDRO_SATIR S WITH (NOLOCK) JOIN IK_BORDRO B WITH (NOLOCK) ON B.IK_BORDROID=S.BORDROID AND B.FIRMAID=S.FIRMAID
              WHERE S.FIRMAID=@F AND B.YIL=@Y AND B.AY=@A GROUP BY S.PERSONELID", ("@F", FirmaId), ("@Y", yil), ("@A", ay))
            .Rows.Cast<DataRow>().ToDictionary(r => r.Tam("PERSONELID"), r => (r.Ondalik("D0"), r.Ondalik("D1")));

    #region Avans

    // ------------------------------------------------------------ alacak yönetimi

    public static readonly (int, string)[] OdemeSekilleri = { (1, "Nakit / Kasa"), (2, "Banka"), (3, "Diğer") };
    /// <summary>
    /// KisiHesapla's context keeps only files in status 0 for deduction.
    /// </summary>
    public static readonly (int, string)[] IcraDurumlari = { (0, "Aktif"), (1, "Tamamlandı"), (2, "Durduruldu") };

    /// <summary>
    /// Serves both fixed items and period items. The idKol argument names the id column, and the
    /// date and year/month fields are filled only when the row has those columns, otherwise null or
    /// 0.
    /// </summary>
    private static IkPersonelKalem KalemOku(DataRow r, string idKol)
        => new IkPersonelKalem
        {
            Id = r.Tam(idKol), PersonelId = r.Tam("PERSONELID"), EkOdemeId = r.Tam("EKODEMEID"), Tutar = r.Ondalik("TUTAR"),
            Aciklama = r.Str("ACIKLAMA"), PersonelAdi = r.Str("PERAD"), SicilNo = r.Str("SICIL"),
            KalemKodu = r.Str("EKOD"), KalemAdi = r.Str("EAD"), KalemTur = r.Tam("ETUR"), Hesaplama = r.Tam("EHES"), HesapSekli = r.Tam("EHS"),
            Baslangic = r.Table.Columns.Contains("BASLANGIC") ? Tarih(r, "BASLANGIC") : null,
            Bitis = r.Table.Columns.Contains("BITIS") ? Tarih(r, "BITIS") : null,
            Yil = r.Table.Columns.Contains("YIL") ? r.Tam("YIL") : 0,
            Ay = r.Table.Columns.Contains("AY") ? r.Tam("AY") : 0
        };

    /// <summary>Kişi sabit ek ödemeleri. personelId 0 → hepsi.</summary>
    public static List<IkPersonelKalem> SabitKalemler(int personelId, bool silinen = false)
        => SpHelper.SorguTablo($@"SELECT X.*, {PerAd}, {KalemAd} FROM IK_PERSONEL_SABITKALEM X WITH (NOLOCK) {PerJoin} {KalemJoin}
               WHERE X.FIRMAID=@F AND {(silinen ? "ISNULL(X.SIL,0)<>0" : "ISNULL(X.SIL,0)=0")} {(personelId > 0 ? "AND X.PERSONELID=@P" : "")}
               ORDER BY PERAD, E.KODU", ("@F", FirmaId), ("@P", personelId)).Rows.Cast<DataRow>().Select(r => KalemOku(r, "IK_PERSONEL_SABITKALEMID")).ToList();

    /// <summary>
    /// Id 0 or less inserts a new row; otherwise the row is updated. LogServis.Izle runs before the
    /// UPDATE and DuzeltLogla after it.
    /// </summary>
    public static int SabitKaydet(IkPersonelKalem x)
    {
        UcretYetkisi();
        if (x.PersonelId <= 0 || x.EkOdemeId <= 0) throw new Exception("Personel ve kalem seçin.");
        if (x.Tutar == 0) throw new Exception("Tutar girin.");
        // An end date before the start date is rejected; either end may be left open.
        if (x.Baslangic is { } a && x.Bitis is { } b && b < a) throw new Exception("Bitiş başlangıçtan önce olamaz.");
        // One parameter array serves both the insert and the update; @ID is used only by the
        // update.
        var p = new[] { ("@P", x.PersonelId), ("@E", x.EkOdemeId), ("@T", (object)x.Tutar), ("@B1", Nul(x.Baslangic)), ("@B2", Nul(x.Bitis)), ("@ACK", NulStr(x.Aciklama, 250)), ("@F", FirmaId), ("@U", UserId), ("@ID", x.Id) };
        if (x.Id <= 0)
        {
            var yeni = Convert.ToInt32(SpHelper.Skaler(
                "INSERT INTO IK_PERSONEL_SABITKALEM (FIRMAID, PERSONELID, EKODEMEID, TUTAR, BASLANGIC, BITIS, ACIKLAMA, SIL, ADD_DATE, ADD_USERID)\r\n                  VALUES (@F, @P, @E, @T, @B1, @B2, @ACK, 0, GETDATE(), @U); SELECT CAST(SCOPE_IDENTITY() AS INT)", p));
            LogServis.Ekle("IK_PERSONEL_SABITKALEM", yeni, $"Sabit Kalem Eklendi \\ {x.PersonelAdi} {x.KalemAdi} {x.Tutar:N2}");
            return yeni;
        }
        var once = LogServis.Izle("IK_PERSONEL_SABITKALEM", "IK_PERSONEL_SABITKALEMID", x.Id);
        SpHelper.SorguCalistir("UPDATE IK_PERSONEL_SABITKALEM SET PERSONELID=@P, EKODEMEID=@E, TUTAR=@T, BASLANGIC=@B1, BITIS=@B2, ACIKLAMA=@ACK,\r\n                     EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE IK_PERSONEL_SABITKALEMID=@ID AND FIRMAID=@F", p);
        once.DuzeltLogla(null);
        return x.Id;
    }

    /// <summary>
    /// Soft delete with SIL=-2: SabitKalemler then returns the row only when asked for deleted
    /// items.
    /// </summary>
    public static void SabitSil(IkPersonelKalem x)
    {
        SpHelper.SorguCalistir("UPDATE IK_PERSONEL_SABITKALEM SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE IK_PERSONEL_SABITKALEMID=@ID AND FIRMAID=@F", ("@U", UserId), ("@ID", x.Id), ("@F", FirmaId));
        LogServis.Sil("IK_PERSONEL_SABITKALEM", x.Id, $"Sabit Kalem Silindi \\ {x.PersonelAdi} {x.KalemAdi}");
    }

    public static List<IkPersonelKalem> DonemKalemleri(int yil, int ay, bool silinen = false)
        => SpHelper.SorguTablo($@"SELECT X.*, {PerAd}, {KalemAd} FROM IK_BORDRO_DONEMKALEM X WITH (NOLOCK) {PerJoin} {KalemJoin}
               WHERE X.FIRMAID=@F AND X.YIL=@Y AND X.AY=@A AND {(silinen ? "ISNULL(X.SIL,0)<>0" : "ISNULL(X.SIL,0)=0")}
               ORDER BY PERAD, E.KODU", ("@F", FirmaId), ("@Y", yil), ("@A", ay)).Rows.Cast<DataRow>().Select(r => KalemOku(r, "IK_BORDRO_DONEMKALEMID")).ToList();

    /// <summary>
    /// The same checks as SabitKaydet, plus DonemAcikMi, which refuses the change when the person's
    /// line in that month's payroll is approved. On an update the check uses the new year and
    /// month.
    /// </summary>
    public static int DonemKaydet(IkPersonelKalem x)
    {
        UcretYetkisi();
        if (x.PersonelId <= 0 || x.EkOdemeId <= 0) throw new Exception("Personel ve kalem seçin.");
        if (x.Tutar == 0) throw new Exception("Tutar girin.");
        DonemAcikMi(x.Yil, x.Ay, x.PersonelId);
        var p = new[] { ("@Y", x.Yil), ("@A", x.Ay), ("@P", x.PersonelId), ("@E", x.EkOdemeId), ("@T", (object)x.Tutar), ("@ACK", NulStr(x.Aciklama, 250)), ("@F", FirmaId), ("@U", UserId), ("@ID", x.Id) };
        if (x.Id <= 0)
        {
            var yeni = Convert.ToInt32(SpHelper.Skaler(
                "INSERT INTO IK_BORDRO_DONEMKALEM (FIRMAID, YIL, AY, PERSONELID, EKODEMEID, TUTAR, ACIKLAMA, SIL, ADD_DATE, ADD_USERID)\r\n                  VALUES (@F, @Y, @A, @P, @E, @T, @ACK, 0, GETDATE(), @U); SELECT CAST(SCOPE_IDENTITY() AS INT)", p));
            LogServis.Ekle("IK_BORDRO_DONEMKALEM", yeni, $"Dönem Kalemi Eklendi \\ {x.Ay:00}/{x.Yil} {x.PersonelAdi} {x.KalemAdi} {x.Tutar:N2}");
            return yeni;
        }
        var once = LogServis.Izle("IK_BORDRO_DONEMKALEM", "IK_BORDRO_DONEMKALEMID", x.Id);
        SpHelper.SorguCalistir("UPDATE IK_BORDRO_DONEMKALEM SET YIL=@Y, AY=@A, PERSONELID=@P, EKODEMEID=@E, TUTAR=@T, ACIKLAMA=@ACK, EDIT_DATE=GETDATE(), EDIT_USERID=@U\r\n              WHERE IK_BORDRO_DONEMKALEMID=@ID AND FIRMAID=@F", p);
        once.DuzeltLogla(null);
        return x.Id;
    }

    /// <summary>
    /// Deleting is blocked the same way when that month's payroll containing the person is
    /// approved, then the row is soft-deleted with SIL=-2.
    /// </summary>
    public static void DonemSil(IkPersonelKalem x)
    {
        DonemAcikMi(x.Yil, x.Ay, x.PersonelId);
        SpHelper.SorguCalistir("UPDATE IK_BORDRO_DONEMKALEM SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE IK_BORDRO_DONEMKALEMID=@ID AND FIRMAID=@F", ("@U", UserId), ("@ID", x.Id), ("@F", FirmaId));
        LogServis.Sil("IK_BORDRO_DONEMKALEM", x.Id, $"Dönem Kalemi Silindi \\ {x.Ay:00}/{x.Yil} {x.PersonelAdi} {x.KalemAdi}");
    }

    /// <summary>Kişinin o ayki bordrosu onaylıysa döneme kalem eklenmesini / değiştirilmesini engeller.</summary>
    private static void DonemAcikMi(int yil, int ay, int personelId)
    {
        // Counts approved headers of that month in any workplace that have a line for the person;
        // a count above zero stops the edit.
        var onayli = Convert.ToInt32(SpHelper.Skaler(
            "SELECT COUNT(*) FROM IK_BORDRO B WITH (NOLOCK) JOIN IK_BORDRO_SATIR S WITH (NOLOCK) ON S.BORDROID=B.IK_BORDROID AND S.FIRMAID=B.FIRMAID\r\n              WHERE B.FIRMAID=@F AND B.YIL=@Y AND B.AY=@A AND B.DURUM=1 AND S.PERSONELID=@P",
            ("@F", FirmaId), ("@Y", yil), ("@A", ay), ("@P", personelId)));
        if (onayli > 0) throw new Exception($"{ay:00}/{yil} bordrosu onaylı — bu döneme kalem eklenemez / değiştirilemez.");
    }

    /// <summary>
    /// MAHSUP is the total of TIP 6 payroll items that refer to each advance across all payrolls. A
    /// stored installment count below 1 is read as 1, and yil 0 returns every year.
    /// </summary>
    public static List<IkAvans> Avanslar(int yil, bool silinen)
        => SpHelper.SorguTablo(
            $@"SELECT X.*, {PerAd},
                      (SELECT SUM(K.TUTAR) FROM IK_BORDRO_KALEM K WITH (NOLOCK) WHERE K.FIRMAID=X.FIRMAID AND K.TIP=6 AND K.KAYNAKID=X.IK_AVANSID) MAHSUP
               FROM IK_AVANS X WITH (NOLOCK) {PerJoin}
               WHERE X.FIRMAID=@F AND {(silinen ? "ISNULL(X.SIL,0)<>0" : "ISNULL(X.SIL,0)=0")} {(yil > 0 ? "AND YEAR(X.TARIH)=@Y" : "")}
               ORDER BY X.TARIH DESC, X.IK_AVANSID DESC", ("@F", FirmaId), ("@Y", yil)).Rows.Cast<DataRow>().Select(r => new IkAvans
               {
                   Id = r.Tam("IK_AVANSID"), PersonelId = r.Tam("PERSONELID"), Tarih = Convert.ToDateTime(r["TARIH"]), Tutar = r.Ondalik("TUTAR"),
                   OdemeSekli = r.Tam("ODEMESEKLI"), Taksit = Math.Max(1, r.Tam("TAKSIT")), MahsupYil = r.Tam("MAHSUPYIL"), MahsupAy = r.Tam("MAHSUPAY"),
                   Aciklama = r.Str("ACIKLAMA"), PersonelAdi = r.Str("PERAD"), SicilNo = r.Str("SICIL"), Mahsup = r.Ondalik("MAHSUP")
               }).ToList();

    /// <summary>
    /// Accepts 1 to 60 installments and a positive amount. Insert or update is chosen by Id, as in
    /// SabitKaydet.
    /// </summary>
    public static int AvansKaydet(IkAvans x)
    {
        UcretYetkisi();
        if (x.PersonelId <= 0) throw new Exception("Personel seçin.");
        if (x.Tutar <= 0) throw new Exception("Tutar girin.");
        if (x.Taksit < 1 || x.Taksit > 60) throw new Exception("Taksit 1-60 arası olmalı.");
        var p = new[] { ("@P", x.PersonelId), ("@T", (object)x.Tarih.Date), ("@TU", (object)x.Tutar), ("@O", x.OdemeSekli), ("@TK", x.Taksit),
                        ("@MY", x.MahsupYil), ("@MA", x.MahsupAy), ("@ACK", NulStr(x.Aciklama, 250)), ("@F", FirmaId), ("@U", UserId), ("@ID", x.Id) };
        if (x.Id <= 0)
        {
            var yeni = Convert.ToInt32(SpHelper.Skaler(
                @"INSERT INTO IK_AVANS (FIRMAID, PERSONELID, TARIH, TUTAR, ODEMESEKLI, TAKSIT, MAHSUPYIL, MAHSUPAY, ACIKLAMA, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @P, @T, @TU, @O, @TK, @MY, @MA, @ACK, 0, GETDATE(), @U); SELECT CAST(SCOPE_IDENTITY() AS INT)", p));
            LogServis.Ekle("IK_AVANS", yeni, $"Avans Eklendi \\ {x.PersonelAdi} {x.Tutar:N2}");
            return yeni;
        }
        var once = LogServis.Izle("IK_AVANS", "IK_AVANSID", x.Id);
        SpHelper.SorguCalistir("UPDATE IK_AVANS SET PERSONELID=@P, TARIH=@T, TUTAR=@TU, ODEMESEKLI=@O, TAKSIT=@TK, MAHSUPYIL=@MY, MAHSUPAY=@MA, ACIKLAMA=@ACK,\r\n                     EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE IK_AVANSID=@ID AND FIRMAID=@F", p);
        once.DuzeltLogla(null);
        return x.Id;
    }

    public static void AvansSil(IkAvans x)
    {
        // An advance that has already been offset in any payroll cannot be deleted. The check uses
        // the Mahsup value read into x, not a fresh query.
        if (x.Mahsup != 0)
            throw new Exception("Bu avanstan bordroda mahsup yapılmış — silinemez (önce ilgili bordroyu silin / yeniden hesaplayın).");
        SpHelper.SorguCalistir("UPDATE IK_AVANS SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE IK_AVANSID=@ID AND FIRMAID=@F", ("@U", UserId), ("@ID", x.Id), ("@F", FirmaId));
        LogServis.Sil("IK_AVANS", x.Id, $"Avans Silindi \\ {x.PersonelAdi} {x.Tutar:N2}");
    }

    #endregion

    #region İcra / Nafaka

    /// <param name="haricBordroId">Kesilen tutar hesabından çıkarılacak bordro — aksi halde aynı ayın kesintisi kendi kalanına yansır.</param>
    public static List<IkIcra> Icralar(int personelId, bool silinen, int haricBordroId = 0)
        => SpHelper.SorguTablo(
            $@"SELECT X.*, {PerAd},
                      (SELECT SUM(K.TUTAR) FROM IK_BORDRO_KALEM K WITH (NOLOCK)
                       WHERE K.FIRMAID=X.FIRMAID AND K.TIP=7 AND K.KAYNAKID=X.IK_ICRAID AND K.BORDROID<>@B) KESILEN
               FROM IK_ICRA X WITH (NOLOCK) {PerJoin}
               WHERE X.FIRMAID=@F AND {(silinen ? "ISNULL(X.SIL,0)<>0" : "ISNULL(X.SIL,0)=0")} {(personelId > 0 ? "AND X.PERSONELID=@P" : "")}
               ORDER BY PERAD, ISNULL(X.NAFAKA,0) DESC, ISNULL(X.SIRA,99), X.IK_ICRAID", ("@F", FirmaId), ("@P", personelId), ("@B", haricBordroId))
            .Rows.Cast<DataRow>().Select(r => new IkIcra
            {
                Id = r.Tam("IK_ICRAID"), PersonelId = r.Tam("PERSONELID"), TebligTarihi = Tarih(r, "TEBLIGTARIHI"),
                DosyaNo = r.Str("DOSYANO"), IcraDairesi = r.Str("ICRADAIRESI"), Alacakli = r.Str("ALACAKLI"), Iban = r.Str("IBAN"),
                ToplamBorc = r.Ondalik("TOPLAMBORC"), Oran = r["ORAN"] is DBNull ? 25 : r.Ondalik("ORAN"), Nafaka = r.Bool("NAFAKA"),
                AylikTutar = r.Ondalik("AYLIKTUTAR"), Sira = r.Tam("SIRA"), Durum = r.Tam("DURUM"), Aciklama = r.Str("ACIKLAMA"),
                PersonelAdi = r.Str("PERAD"), SicilNo = r.Str("SICIL"), Kesilen = r.Ondalik("KESILEN")
            }).ToList();

    /// <summary>
    /// An enforcement file needs a total debt, while alimony needs a monthly amount or a rate.
    /// Insert or update is chosen by Id, and the log calls bracket the update.
    /// </summary>
    public static int IcraKaydet(IkIcra x)
    {
        UcretYetkisi();
        if (x.PersonelId <= 0) throw new Exception("Personel seçin.");
        if (!x.Nafaka && x.ToplamBorc <= 0) throw new Exception("İcra dosyasının toplam borcunu girin.");
        if (x.Nafaka && x.AylikTutar <= 0 && x.Oran <= 0) throw new Exception("Nafaka için aylık tutar ya da oran girin.");
        var p = new[] { ("@P", x.PersonelId), ("@TT", Nul(x.TebligTarihi)), ("@DN", NulStr(x.DosyaNo, 50)), ("@ID2", NulStr(x.IcraDairesi, 150)), ("@AL", NulStr(x.Alacakli, 150)),
                        ("@IB", NulStr(x.Iban, 40)), ("@TB", (object)x.ToplamBorc), ("@OR", (object)x.Oran), ("@NF", (object)x.Nafaka), ("@AT", (object)x.AylikTutar),
                        ("@S", (object)x.Sira), ("@D", (object)x.Durum), ("@ACK", NulStr(x.Aciklama, 250)), ("@F", FirmaId), ("@U", UserId), ("@ID", x.Id) };
        if (x.Id <= 0)
        {
            var yeni = Convert.ToInt32(SpHelper.Skaler(
                @"INSERT INTO IK_ICRA (FIRMAID, PERSONELID, TEBLIGTARIHI, DOSYANO, ICRADAIRESI, ALACAKLI, IBAN, TOPLAMBORC, ORAN, NAFAKA, AYLIKTUTAR,
                                      SIRA, DURUM, ACIKLAMA, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @P, @TT, @DN, @ID2, @AL, @IB, @TB, @OR, @NF, @AT, @S, @D, @ACK, 0, GETDATE(), @U); SELECT CAST(SCOPE_IDENTITY() AS INT)", p));
            LogServis.Ekle("IK_ICRA", yeni, $"İcra / Nafaka Eklendi \\ {x.PersonelAdi} {x.DosyaNo}");
            return yeni;
        }
        var once = LogServis.Izle("IK_ICRA", "IK_ICRAID", x.Id);
        SpHelper.SorguCalistir(
            @"UPDATE IK_ICRA SET PERSONELID=@P, TEBLIGTARIHI=@TT, DOSYANO=@DN, ICRADAIRESI=@ID2, ALACAKLI=@AL, IBAN=@IB, TOPLAMBORC=@TB, ORAN=@OR,
                     NAFAKA=@NF, AYLIKTUTAR=@AT, SIRA=@S, DURUM=@D, ACIKLAMA=@ACK, EDIT_DATE=GETDATE(), EDIT_USERID=@U
              WHERE IK_ICRAID=@ID AND FIRMAID=@F", p);
        once.DuzeltLogla(null);
        return x.Id;
    }

    public static void IcraSil(IkIcra x)
    {
        // A file from which any payroll has deducted cannot be deleted; its status has to be set
        // to completed or stopped instead. Otherwise the row is soft-deleted with SIL=-2.
        if (x.Kesilen != 0)
            throw new Exception("Bu dosyadan bordroda kesinti yapılmış — silinemez; “Durum: Durduruldu / Tamamlandı” yapın.");
        SpHelper.SorguCalistir("UPDATE IK_ICRA SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE IK_ICRAID=@ID AND FIRMAID=@F", ("@U", UserId), ("@ID", x.Id), ("@F", FirmaId));
        LogServis.Sil("IK_ICRA", x.Id, $"İcra / Nafaka Silindi \\ {x.PersonelAdi} {x.DosyaNo}");
    }

    #endregion
}
