/*
 * Reads the current firm's service forms from SERVISFORM with joined status, account, technician
 * and invoice data, and maps each row into a ServisRaporForm. Formlar and AcikFormlar share the
 * Select text and the Oku mapper. The summary methods work on any form list already loaded, so a
 * caller fetches first and then summarizes in memory. ParcaKullanim separately totals part lines
 * in SQL, per stock card or per free-text description. Every query is scoped by FirmaId and skips
 * forms whose SIL flag is set.
 */
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.TeknikServis;

/// <summary>
/// Teknik servis rapor modülü veri erişimi. SERVISFORM + ilişkili tabloların (SERVISDURUM,
/// CARI=MUH_HESAP, SERVISGOREVLI, SERVISPARCA→STOK) okuma-toplama sorguları.
/// </summary>
public static class ServisRaporServis
{
    /// <summary>
    /// Evaluated again on every query, so results always follow the firm of the user in the current
    /// session.
    /// </summary>
    private static int FirmaId => Oturum.Kullanici.FirmaId;

    /// <summary>Rapor formları için ortak okuyucu.</summary>
    private static ServisRaporForm Oku(DataRow r) => new()
    {
        Id = r.Tam("SERVISFORMID"),
        FormNo = r.Str("FORMNO"),
        Tarih = r["TARIH"] == DBNull.Value ? DateTime.Today : Convert.ToDateTime(r["TARIH"]),
        PlanTarih = r["PLANLAMATARIH"] == DBNull.Value ? null : Convert.ToDateTime(r["PLANLAMATARIH"]),
        BitisTarih = r["BITISTARIH"] == DBNull.Value ? null : Convert.ToDateTime(r["BITISTARIH"]),
        DurumId = r.Tam("SERVISDURUMID"),
        DurumAdi = r.Str("SERVISDURUMU"),
        DurumSira = r.Tam("DSIRA"),
        RenkKodu = r.Str("RENKKODU"),
        CariId = r.Tam("CARIID"),
        CariKodu = r.Str("CARIKODU"),
        Unvan = r.Str("UNVANI"),
        CepTel = r.Str("CEPTEL"),
        Marka = r.Str("MARKA"),
        Model = r.Str("MODEL"),
        SeriNo = r.Str("SERINO"),
        Ariza = r.Str("ARIZA"),
        GorevliId = r.Tam("SERVISGOREVLIID"),
        Gorevli = r.Str("GOREVLIADI"),
        PrimOran = r.Ondalik("PRIMORAN"),
        Net = r.Ondalik("NETTOPLAM"),
        FatId = r.Tam("FATID"),
        FaturaNo = r.Str("FATNO"),
        Onayli = r.Tam("DURUMID") == 1
    };

    /// <summary>Tarih aralığındaki formlar (başlangıç/bitiş gün dahil, durum fark etmez).</summary>
    public static List<ServisRaporForm> Formlar(DateTime t1, DateTime t2)
    {
        // The upper bound is "before the day after t2", so a form stamped late on the end day
        // still qualifies even though TARIH has a time part; times passed in t1 and t2 are dropped
        // by .Date. Newest first, with the id breaking ties.
        var dt = SpHelper.SorguTablo(Select + @"
          WHERE F.FIRMAID=@F AND ISNULL(F.SIL,0)=0 AND F.TARIH>=@T1 AND F.TARIH<DATEADD(day,1,@T2)
          ORDER BY F.TARIH DESC, F.SERVISFORMID DESC",
            ("@F", FirmaId), ("@T1", t1.Date), ("@T2", t2.Date));
        // An empty result gives an empty list.
        return dt.Rows.Cast<DataRow>().Select(Oku).ToList();
    }

    /// <summary>Henüz sonuçlanmamış (BITISTARIH boş) formlar — tarih sınırsız.</summary>
    public static List<ServisRaporForm> AcikFormlar()
    {
        // A form counts as open only while BITISTARIH is NULL. Oldest first, so the
        // longest-waiting forms lead.
        var dt = SpHelper.SorguTablo(Select + @"
          WHERE F.FIRMAID=@F AND ISNULL(F.SIL,0)=0 AND F.BITISTARIH IS NULL
          ORDER BY F.TARIH, F.SERVISFORMID", ("@F", FirmaId));
        return dt.Rows.Cast<DataRow>().Select(Oku).ToList();
    }

    /// <summary>
    /// Shared column list; ISNULL defaults hand the mapper blanks and zeros, except the three
    /// dates, which stay nullable and are checked in Oku. Color falls back from the status to the
    /// form, the title from the form's trimmed UNVANI to the account description, and ARIZA from
    /// the diagnosed fault to the customer request. All joins are LEFT, so a form with no status,
    /// account, technician or invoice still appears.
    /// </summary>
    private const string Select = @"SELECT F.SERVISFORMID, ISNULL(F.FORMNO,'') FORMNO, F.TARIH, F.PLANLAMATARIH, F.BITISTARIH,
                 ISNULL(F.SERVISDURUMID,0) SERVISDURUMID, ISNULL(D.SERVISDURUMU,'') SERVISDURUMU, ISNULL(D.SIRA,0) DSIRA,
                 ISNULL(D.RENKKODU, ISNULL(F.RENKKODU,'')) RENKKODU,
                 ISNULL(F.CARIID,0) CARIID, LTRIM(RTRIM(ISNULL(H.KODU,''))) CARIKODU,
                 ISNULL(NULLIF(LTRIM(RTRIM(F.UNVANI)),''), ISNULL(H.ACIKLAMA,'')) UNVANI, ISNULL(F.CEPTEL,'') CEPTEL,
                 LTRIM(RTRIM(ISNULL(F.MARKA,''))) MARKA, LTRIM(RTRIM(ISNULL(F.MODEL,''))) MODEL, ISNULL(F.SERINO,'') SERINO,
                 ISNULL(NULLIF(F.TESPITEDILENARIZA,''), ISNULL(F.MUSTERITALEBI,'')) ARIZA,
                 ISNULL(F.SERVISGOREVLIID,0) SERVISGOREVLIID, ISNULL(G.ADSOYAD,'') GOREVLIADI, ISNULL(G.PRIMORAN,0) PRIMORAN,
                 ISNULL(F.NETTOPLAM,0) NETTOPLAM, ISNULL(F.FATID,0) FATID, ISNULL(FT.FATNO,'') FATNO, ISNULL(F.DURUMID,0) DURUMID
          FROM SERVISFORM F WITH (NOLOCK)
          LEFT JOIN SERVISDURUM D WITH (NOLOCK) ON D.SERVISDURUMID=F.SERVISDURUMID
          LEFT JOIN MUH_HESAP H WITH (NOLOCK) ON H.HESAPID=F.CARIID
          LEFT JOIN SERVISGOREVLI G WITH (NOLOCK) ON G.SERVISGOREVLIID=F.SERVISGOREVLIID
          LEFT JOIN FATURA FT WITH (NOLOCK) ON FT.FATID=F.FATID";

    /// <summary>Formları bir anahtara göre gruplayıp özet satırlarına indirger — 4 özet raporun
    /// (durum/cari/görevli/marka) tekil gruplama mantığı.</summary>
    public static List<ServisOzetSatir> Ozetle(IEnumerable<ServisRaporForm> formlar,
        Func<ServisRaporForm, string> anahtar, Func<ServisRaporForm, (string kod, string ad, string ek)> etiket)
    {
        // Materialized once so that grouping and the total count see the same snapshot; toplam is
        // the denominator for each group's Oran.
        var liste = formlar.ToList();
        int toplam = liste.Count;
        return liste.GroupBy(anahtar).Select(g =>
        {
            // Label, color, sort order and PrimOran come from the group's first form, so when
            // members differ (such as brand spellings merged by an uppercased key), the first
            // one's values are shown.
            var ilk = g.First();
            var (kod, ad, ek) = etiket(ilk);
            var tml = g.Where(x => x.Tamamlandi).ToList();
            // Each completed form's commission is rounded to 2 decimals before summing: Net 155.55
            // at rate 10 gives 15.555, which becomes 15.56.
            decimal prim = tml.Sum(x => Math.Round(x.Net * x.PrimOran / 100m, 2, MidpointRounding.AwayFromZero));
            // Faturalanan sums every invoiced form, but Faturasiz sums only completed uninvoiced
            // ones. OrtSure averages over completed forms, treating a null duration as 0, and is
            // null when there are none. Oran is the share of all forms: 3 of 8 gives 37.5.
            return new ServisOzetSatir
            {
                Kodu = kod, Adi = ad, Ek = ek, RenkKodu = ilk.RenkKodu, Sira = ilk.DurumSira,
                Adet = g.Count(), Acik = g.Count(x => !x.Tamamlandi), Tamamlanan = tml.Count,
                Geciken = g.Count(x => x.Gecikti), Faturali = g.Count(x => x.Faturali),
                Tutar = g.Sum(x => x.Net),
                Faturalanan = g.Where(x => x.Faturali).Sum(x => x.Net),
                Faturasiz = tml.Where(x => !x.Faturali).Sum(x => x.Net),
                OrtSure = tml.Count > 0 ? Math.Round((decimal)tml.Average(x => x.SureGun ?? 0), 1) : (decimal?)null,
                IlkServis = g.Min(x => x.Tarih), SonServis = g.Max(x => x.Tarih),
                PrimOran = ilk.PrimOran, Prim = prim,
                Oran = toplam > 0 ? Math.Round((decimal)g.Count() * 100m / toplam, 1) : 0
            };
        }).ToList();
    }

    /// <summary>
    /// Forms without a status fall under id 0 and the "(Durumsuz)" label; rows follow the status
    /// sequence, then the name.
    /// </summary>
    public static List<ServisOzetSatir> DurumOzeti(IEnumerable<ServisRaporForm> f) =>
        Ozetle(f, x => x.DurumId.ToString(), x => ("", x.DurumAdi.Length > 0 ? x.DurumAdi : "(Durumsuz)", ""))
            .OrderBy(x => x.Sira).ThenBy(x => x.Adi).ToList();

    /// <summary>
    /// Rows with the most forms come first; equal counts are ordered by higher total amount.
    /// </summary>
    public static List<ServisOzetSatir> CariOzeti(IEnumerable<ServisRaporForm> f) =>
        Ozetle(f, x => x.CariAnahtar, x => (x.CariKodu, x.Unvan.Length > 0 ? x.Unvan : "(Ünvansız)", x.CepTel))
            .OrderByDescending(x => x.Adet).ThenByDescending(x => x.Tutar).ToList();

    /// <summary>
    /// Unassigned forms share id 0 and appear as one "(Atanmamış)" row.
    /// </summary>
    public static List<ServisOzetSatir> GorevliOzeti(IEnumerable<ServisRaporForm> f) =>
        Ozetle(f, x => x.GorevliId.ToString(), x => ("", x.Gorevli.Length > 0 ? x.Gorevli : "(Atanmamış)", ""))
            .OrderByDescending(x => x.Adet).ToList();

    /// <summary>
    /// The key is uppercased with the invariant culture so brands differing only in case merge;
    /// with modelBazinda, brand and model are joined with "|" so each model gets its own row.
    /// </summary>
    public static List<ServisOzetSatir> MarkaOzeti(IEnumerable<ServisRaporForm> f, bool modelBazinda) =>
        Ozetle(f, x => modelBazinda ? (x.Marka + "|" + x.Model).ToUpperInvariant() : x.Marka.ToUpperInvariant(),
               x => ("", x.Marka.Length > 0 ? x.Marka : "(Markasız)", modelBazinda ? x.Model : ""))
            .OrderByDescending(x => x.Adet).ThenBy(x => x.Adi).ToList();

    /// <summary>Parça kullanımı: kartlı parçalar STOKID ile, kart dışı döküman-içi parçalar
    /// serbest ifade (aynı ifadeyi gruplar) ile toplanır. Silinmemiş formlar; satır tutarı
    /// KDV dâhil hesaplanır.</summary>
    public static List<ServisParcaRaporSatir> ParcaKullanim(DateTime t1, DateTime t2)
    {
        // Each part line is quantity times unit price less the INDY percent, rounded to 2
        // decimals, with KDV added only when KDVDAHIL is not 1 (a NULL counts as 1). Carded parts
        // all get an empty GRUP and so group by STOKID. Uncarded parts have STOKID 0 and group by
        // their trimmed, uppercased description. MAX picks one barcode, name and unit per group.
        // FORMSAYISI counts distinct forms.
        var dt = SpHelper.SorguTablo(@"SELECT X.STOKID, MAX(X.BARKOD) BARKOD, MAX(X.ADI) ADI, MAX(X.BIRIM) BIRIM,
                     SUM(X.MIKTAR) MIKTAR, SUM(X.TUTAR) TUTAR, COUNT(DISTINCT X.SERVISFORMID) FORMSAYISI
              FROM (
                SELECT ISNULL(P.STOKID,0) STOKID, ISNULL(P.BARKOD,'') BARKOD,
                       ISNULL(NULLIF(S.ADI,''), ISNULL(P.ACIKLAMA,'')) ADI,
                       ISNULL(NULLIF(P.BIRIM,''), ISNULL(S.BIRIM,'')) BIRIM,
                       CASE WHEN ISNULL(P.STOKID,0)=0 THEN UPPER(LTRIM(RTRIM(ISNULL(P.ACIKLAMA,'')))) ELSE '' END GRUP,
                       ISNULL(P.MIKTAR,0) MIKTAR, P.SERVISFORMID,
                       ROUND(ISNULL(P.MIKTAR,0)*ISNULL(P.BFIYAT,0)*(100-ISNULL(P.INDY,0))/100, 2)
                         * CASE WHEN ISNULL(P.KDVDAHIL,1)=1 THEN 1 ELSE (100+ISNULL(P.KDV,0))/100 END TUTAR
                FROM SERVISPARCA P WITH (NOLOCK)
                JOIN SERVISFORM F WITH (NOLOCK) ON F.SERVISFORMID=P.SERVISFORMID
                LEFT JOIN STOK S WITH (NOLOCK) ON S.STOKID=P.STOKID
                WHERE F.FIRMAID=@F AND ISNULL(F.SIL,0)=0 AND F.TARIH>=@T1 AND F.TARIH<DATEADD(day,1,@T2)
              ) X
              GROUP BY X.STOKID, X.GRUP
              ORDER BY SUM(X.TUTAR) DESC", ("@F", FirmaId), ("@T1", t1.Date), ("@T2", t2.Date));
        // The summed amount is rounded to 2 decimals again, since the KDV multiplication can add
        // further decimals.
        return dt.Rows.Cast<DataRow>().Select(r => new ServisParcaRaporSatir
        {
            StokId = r.Tam("STOKID"), Barkod = r.Str("BARKOD"), Adi = r.Str("ADI"), Birim = r.Str("BIRIM"),
            Miktar = r.Ondalik("MIKTAR"), Tutar = Math.Round(r.Ondalik("TUTAR"), 2),
            FormSayisi = r.Tam("FORMSAYISI")
        }).ToList();
    }
}
