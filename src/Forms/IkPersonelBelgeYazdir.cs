/*
 * Fills RTF document templates with personnel data and prints one page per person. Degerler builds
 * the token-to-value map for one person. Sorular lists the [?question] tokens of a template.
 * AlanlariDoldur and Degistir replace both kinds of token inside a RichTextBox. Belge repeats this
 * for every selected person and passes the pages to RtfBaski.Belge. Built-in templates come from
 * IkStandartBelgeler as plain text with line prefixes; MetindenRtf turns that text into RTF the
 * first time a template is needed, and the result is cached. Isyerleri and FirmaUnvan turn read
 * failures into empty results, so printing can continue.
 */
using System.Text.RegularExpressions;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.IK;
using ElmeMex.Masaustu.Rapor;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Personel belgeleri: RTF şablondaki [ALAN] token'ları personel bilgisiyle, [?Soru] token'ları
/// kullanıcı cevaplarıyla doldurulur ve her personel için bir sayfa basılır.
/// </summary>
public static class IkPersonelBelgeYazdir
{
    /// <summary>
    /// Group 1 is the question text between "[?" and "]", for example "[?İzin süresi]" yields "İzin
    /// süresi". Text containing a bracket inside the token does not match.
    /// </summary>
    private static readonly Regex SoruAlan = new(@"\[\?([^\[\]]+)\]", RegexOptions.Compiled);

    /// <summary>
    /// Pairs each token name with its label. Every token name listed here has a matching key in the
    /// map built by Degerler.
    /// </summary>
    public static readonly (string, string)[] AlanTanim =
    [
        ("ADSOYAD", "Adı Soyadı"),
        ("ADI", "Adı"),
        ("SOYADI", "Soyadı"),
        ("SICILNO", "Sicil No"),
        ("TCKN", "TC Kimlik No"),
        ("DOGUMTARIHI", "Doğum Tarihi"),
        ("DOGUMYERI", "Doğum Yeri"),
        ("BABAADI", "Baba Adı"),
        ("ANAADI", "Ana Adı"),
        ("CINSIYET", "Cinsiyet"),
        ("MEDENIHAL", "Medeni Hal"),
        ("UYRUK", "Uyruk"),
        ("KIMLIKSERI", "Kimlik Seri / No"),
        ("ADRES", "Adres"),
        ("ILCE", "İlçe"),
        ("IL", "İl"),
        ("CEPTEL", "Cep Telefonu"),
        ("EMAIL", "E-posta"),
        ("EGITIM", "Eğitim Durumu"),
        ("OKUL", "Okul"),
        ("BOLUM", "Bölüm"),
        ("ISYERI", "SGK İşyeri"),
        ("ISYERISGKNO", "İşyeri SGK Sicil No"),
        ("ISYERIADRES", "İşyeri Adresi"),
        ("ISYERIIL", "İşyeri İli"),
        ("ISYERIILCE", "İşyeri İlçesi"),
        ("ISVERENVEKILI", "İşveren Vekili"),
        ("SUBE", "Şube"),
        ("DEPARTMAN", "Departman"),
        ("POZISYON", "Pozisyon"),
        ("UNVAN", "Ünvan"),
        ("GOREVI", "Görevi"),
        ("YONETICI", "Yönetici"),
        ("MESLEKKODU", "SGK Meslek Kodu"),
        ("SGKKANUN", "SGK Kanun"),
        ("SIGORTATURU", "Sigorta Türü"),
        ("CALISMASEKLI", "Çalışma Şekli"),
        ("SOZLESME", "Sözleşme Türü"),
        ("SOZLESMEBITIS", "Sözleşme Bitiş"),
        ("DENEMEBITIS", "Deneme Süresi Bitiş"),
        ("ISEGIRIS", "İşe Giriş Tarihi"),
        ("KIDEMBASLANGIC", "Kıdem Başlangıcı"),
        ("KIDEM", "Kıdem (yıl / ay)"),
        ("CIKISTARIHI", "İşten Çıkış Tarihi"),
        ("CIKISKODU", "SGK Çıkış Kodu"),
        ("CIKISNEDENI", "Çıkış Nedeni"),
        ("UCRET", "Ücret"),
        ("UCRETTIPI", "Ücret Tipi (Aylık / Günlük · Brüt / Net)"),
        ("BANKA", "Banka"),
        ("IBAN", "IBAN"),
        ("GVMATRAH", "Son Ay Gelir Vergisi Matrahı (bordrodan)"),
        ("KUMGVMATRAH", "Yıl Kümülatif GV Matrahı (bordrodan)"),
        ("FIRMAUNVAN", "Firma Ünvanı"),
        ("BUGUN", "Bugünün Tarihi"),
        ("BUGUNUZUN", "Bugün (uzun: 6 Kasım 2026 Cuma)"),
    ];

    public static Dictionary<string, string> Degerler(IkPersonel p, IkYetki y,
        IReadOnlyDictionary<int, IkIsyeri> isyerleri, string firmaUnvan)
    {
        // When the workplace id is not in the map, isyeri stays null. The workplace detail tokens
        // then become "", and ISYERI falls back to the name stored on the person.
        isyerleri.TryGetValue(p.IsyeriId, out var isyeri);
        // Keys are compared without regard to case. Wage tokens stay empty unless the permission
        // allows seeing wages and the wage is positive. The two GV tokens start empty and are
        // filled only further down.
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ADSOYAD"] = p.AdSoyad,
            ["ADI"] = p.Adi,
            ["SOYADI"] = p.Soyadi,
            ["SICILNO"] = p.SicilNo,
            ["TCKN"] = p.Tckn,
            ["DOGUMTARIHI"] = IkUi.T(p.DogumTarihi),
            ["DOGUMYERI"] = p.DogumYeri,
            ["BABAADI"] = p.BabaAdi,
            ["ANAADI"] = p.AnaAdi,
            ["CINSIYET"] = p.Cinsiyet == "E" ? "Erkek" : p.Cinsiyet == "K" ? "Kadın" : p.Cinsiyet,
            ["MEDENIHAL"] = p.MedeniHal,
            ["UYRUK"] = p.Uyruk,
            ["KIMLIKSERI"] = (p.SeriNo + " " + p.CuzdanNo).Trim(),
            ["ADRES"] = p.Adres,
            ["ILCE"] = p.Ilce,
            ["IL"] = p.Il,
            ["CEPTEL"] = p.CepTel,
            ["EMAIL"] = p.Email,
            ["EGITIM"] = p.EgitimDurumu,
            ["OKUL"] = p.Okul,
            ["BOLUM"] = p.Bolum,
            ["ISYERI"] = isyeri?.Adi ?? p.IsyeriAdi,
            ["ISYERISGKNO"] = isyeri?.SgkSicilNo ?? "",
            ["ISYERIADRES"] = isyeri?.Adres ?? "",
            ["ISVERENVEKILI"] = isyeri?.IsverenVekili ?? "",
            ["ISYERIIL"] = isyeri?.Il ?? "",
            ["ISYERIILCE"] = isyeri?.Ilce ?? "",
            ["SUBE"] = p.DepoAdi,
            ["DEPARTMAN"] = p.DepartmanAdi,
            ["POZISYON"] = p.PozisyonAdi,
            ["UNVAN"] = p.UnvanAdi,
            ["GOREVI"] = p.Gorevi,
            ["YONETICI"] = p.YoneticiAdi,
            ["MESLEKKODU"] = p.EtkinMeslekKodu,
            ["SGKKANUN"] = p.SgkKanunKodu,
            ["SIGORTATURU"] = dfp(IkSabit.SigortaTurleri, p.SigortaTuru),
            ["CALISMASEKLI"] = dfp(IkSabit.CalismaSekilleri, p.CalismaSekli),
            ["SOZLESME"] = dfp(IkSabit.SozlesmeTurleri, p.SozlesmeTuru),
            ["SOZLESMEBITIS"] = IkUi.T(p.SozlesmeBitis),
            ["DENEMEBITIS"] = IkUi.T(p.DenemeBitis),
            ["ISEGIRIS"] = IkUi.T(p.IseGirisTarihi),
            ["KIDEMBASLANGIC"] = IkUi.T(p.KidemBaslangic ?? p.IseGirisTarihi),
            ["KIDEM"] = IkPersonelListForm.KidemMetni(p),
            ["CIKISTARIHI"] = IkUi.T(p.CikisTarihi),
            ["CIKISKODU"] = p.CikisKodu,
            ["CIKISNEDENI"] = p.CikisNedeni,
            ["UCRET"] = y.UcretGor && p.Ucret > 0 ? IkUi.N2(p.Ucret) : "",
            ["UCRETTIPI"] = y.UcretGor && p.Ucret > 0 ? IkSabit.Ad(IkSabit.UcretTipleri, p.UcretTipi) + " " + IkSabit.Ad(IkSabit.BrutNet, p.UcretBrutNet) : "",
            ["BANKA"] = p.Banka,
            ["IBAN"] = p.Iban,
            ["FIRMAUNVAN"] = firmaUnvan,
            ["BUGUN"] = DateTime.Today.ToString("dd.MM.yyyy"),
            ["BUGUNUZUN"] = DateTime.Today.ToString("d MMMM yyyy dddd", IkUi.Tr),
            ["GVMATRAH"] = "",
            ["KUMGVMATRAH"] = "",
        };

        if (y.UcretGor)
        {
            // The year is taken from the exit date when there is one, otherwise from today, so
            // someone who left in an earlier year gets that year's figures.
            var (matrah, kumMatrah) = IkBelgeServis.GvMatrah(p.Id, (p.CikisTarihi ?? DateTime.Today).Year);
            // When the cumulative base is not positive, both GV tokens stay empty, even if a
            // monthly base was returned.
            if (kumMatrah > 0)
            {
                d["GVMATRAH"] = IkUi.N2(matrah);
                d["KUMGVMATRAH"] = IkUi.N2(kumMatrah);
            }
        }

        return d;
    }

    /// <summary>Düz metinden RTF üretir. Satır başındaki "#F ", "#T ", "#B ", "#K ", "#C ", "#R ", "#S "
    /// önekleri satırın yazı boyunu, kalınlığını, hizasını ve rengini belirler.</summary>
    public static string MetindenRtf(string metin)
    {
        // A temporary RichTextBox, disposed at the end of the method, does the formatting and
        // produces the RTF.
        using var rtb = new RichTextBox { Font = new Font("Segoe UI", 10.5f) };
        // The same tab stops are applied to every paragraph, so tab-aligned columns line up across
        // lines.
        var sekme = new[] { 300, 420, 540 };
        // Line endings are normalized first, so CRLF and LF text split into the same lines.
        foreach (var satIham in metin.Replace("\r\n", "\n").Split('\n'))
        {
            var s = satIham.TrimEnd();
            float boy = 10.5f;
            FontStyle stil = FontStyle.Regular;
            HorizontalAlignment hiz = HorizontalAlignment.Left;
            Color? renk = null;
            // Only the first matching prefix counts, and it needs its trailing space. For example,
            // "#T Başlık" becomes "Başlık" at 13 pt, bold and centered, while "#Tx" stays as plain
            // text.
            if (s.StartsWith("#F "))
            {
                s = s[3..];
                boy = 12f;
                stil = FontStyle.Bold;
                hiz = HorizontalAlignment.Center;
            }
            else if (s.StartsWith("#T "))
            {
                s = s[3..];
                boy = 13f;
                stil = FontStyle.Bold;
                hiz = HorizontalAlignment.Center;
            }
            else if (s.StartsWith("#B "))
            {
                s = s[3..];
                boy = 11f;
                stil = FontStyle.Bold;
            }
            else if (s.StartsWith("#K "))
            {
                s = s[3..];
                stil = FontStyle.Bold;
            }
            else if (s.StartsWith("#C "))
            {
                s = s[3..];
                hiz = HorizontalAlignment.Center;
            }
            else if (s.StartsWith("#R "))
            {
                s = s[3..];
                hiz = HorizontalAlignment.Right;
            }
            else if (s.StartsWith("#S "))
            {
                s = s[3..];
                boy = 9f;
                renk = Color.FromArgb(90, 90, 90);
            }
            var bas = rtb.TextLength;
            rtb.AppendText(s + "\n");
            // Selecting at least one character means an empty line still selects its own newline,
            // so the style applies to blank lines too.
            rtb.Select(bas, Math.Max(1, s.Length));
            rtb.SelectionFont = new Font("Segoe UI", boy, stil);
            rtb.SelectionAlignment = hiz;
            rtb.SelectionTabs = sekme;
            if (renk is { } r)
                rtb.SelectionColor = r;
        }
        // Clears the selection before reading the Rtf property.
        rtb.Select(0, 0);
        return rtb.Rtf ?? "";
    }

    /// <summary>Standart belgelerin RTF'i ilk kullanımda üretilip başlığa göre saklanır.</summary>
    private static readonly Dictionary<string, string> _standartRtf = new();

    /// <summary>
    /// Built-in templates get negative ids by position: the first is -1, the second -2. Their RTF
    /// is produced only when the content is first requested.
    /// </summary>
    public static List<IkBelgeSablon> StandartBelgeler() => IkStandartBelgeler.Tumu
        .Select((b, i) => IkBelgeSablon.Tembel(
            -(i + 1),
            b.Item1,
            b.Item2,
            "Standart Belgeler",
            () =>
            {
                // The lock makes concurrent first requests see a single cached entry per title.
                lock (_standartRtf)
                {
                    if (!_standartRtf.TryGetValue(b.Item1, out var rtf))
                        _standartRtf[b.Item1] = rtf = MetindenRtf(b.Item3);
                    return rtf;
                }
            }))
        .ToList();

    public static Dictionary<int, IkIsyeri> Isyerleri()
    {
        var d = new Dictionary<int, IkIsyeri>();
        try
        {
            // Active workplaces are read before passive ones. TryAdd keeps the first entry for an
            // id, so an active record wins over a passive one with the same id.
            foreach (var x in IkServis.Isyerleri(KayitDurum.Aktif).Concat(IkServis.Isyerleri(KayitDurum.Pasif)))
                d.TryAdd(x.Id, x);
        }
        catch
        {
            // İşyerleri okunamazsa belge yine basılır; işyeri alanları boş kalır.
        }
        return d;
    }

    /// <summary>
    /// Any failure yields an empty string, which leaves the FIRMAUNVAN token blank.
    /// </summary>
    public static string FirmaUnvan()
    {
        try
        {
            return EkstreRapor.FirmaUnvan();
        }
        catch
        {
            return "";
        }
    }

    public static void Ac(IWin32Window sahip, IReadOnlyList<IkPersonel> liste, IkYetki y, EkranYetki ekranYetki)
    {
        // With nothing selected, only an info message is shown and no form opens.
        if (liste.Count == 0)
        {
            Mesaj.Bilgi(sahip, "Belge basılacak personel seçin.", "CyvoDor");
            return;
        }
        using var form = new IkBelgeYazdirForm(liste, y, ekranYetki);
        form.ShowDialog(sahip);
    }

    /// <summary>
    /// Question texts are trimmed, empty ones are dropped, and duplicates are removed with
    /// case-sensitive equality, keeping the order of first appearance. For example, "[?Tarih] … [?
    /// Tarih ]" gives the single entry "Tarih".
    /// </summary>
    public static List<string> Sorular(string duzMetin)
    {
        var liste = new List<string>();
        foreach (Match m in SoruAlan.Matches(duzMetin))
        {
            var s = m.Groups[1].Value.Trim();
            if (s.Length > 0 && !liste.Contains(s))
                liste.Add(s);
        }
        return liste;
    }

    /// <summary>RTF şablondaki [ALAN] ve [?Soru] token'larını verilen değerlerle değiştirir;
    /// salt okunur kutu geçici olarak yazılabilir yapılır.</summary>
    public static void AlanlariDoldur(RichTextBox rtb, IReadOnlyDictionary<string, string> degerler,
        IReadOnlyDictionary<string, string>? sorular)
    {
        // The read-only flag is lifted during replacement. The finally block restores it even if a
        // replacement throws.
        var salt = rtb.ReadOnly;
        if (salt) rtb.ReadOnly = false;
        try
        {
            // Field tokens are wrapped in brackets, so "[IL]" never matches inside "[ILCE]".
            // Question tokens use the "[?" form and are replaced afterwards.
            foreach (var (ad, deger) in degerler)
                Degistir(rtb, "[" + ad + "]", deger);
            if (sorular is not null)
                foreach (var (soru, cevap) in sorular)
                    Degistir(rtb, "[?" + soru + "]", cevap);
        }
        finally
        {
            if (salt) rtb.ReadOnly = true;
        }
    }

    private static void Degistir(RichTextBox rtb, string ara, string deger)
    {
        if (ara.Length == 0) return;
        var baslangic = 0;
        var guvenlik = 0;
        // The counter caps the work at 500 replacements per token.
        while (baslangic <= rtb.TextLength && guvenlik++ < 500)
        {
            // RichTextBoxFinds.None does not match case, so "[adsoyad]" is found for the key
            // ADSOYAD.
            var yer = rtb.Find(ara, baslangic, RichTextBoxFinds.None);
            if (yer < 0) break;
            var once = rtb.TextLength;
            rtb.Select(yer, ara.Length);
            rtb.SelectedText = deger;
            // If the length stays the same even though the value and the token differ in length,
            // the text was not changed. The loop stops here instead of finding the same spot
            // again.
            if (rtb.TextLength == once && deger.Length != ara.Length) break;
            // The search continues after the inserted value, so a value is never scanned again.
            // For example, "[ADI]" at position 10 replaced by "Ali" resumes at 13.
            baslangic = yer + deger.Length;
        }
    }

    public static System.Drawing.Printing.PrintDocument Belge(IkBelgeSablon s, IReadOnlyList<IkPersonel> liste, IkYetki y,
        IReadOnlyDictionary<string, string>? sorular)
    {
        var isyerleri = Isyerleri();
        var firma = FirmaUnvan();
        var sayfalar = new List<RichTextBox>();
        foreach (var p in liste)
        {
            // Each person gets a fresh copy of the template, so values never carry over between
            // pages. An empty template gives an empty document.
            var rtb = new RichTextBox { Rtf = s.Icerik.Length > 0 ? s.Icerik : "" };
            rtb.Font = new Font("Segoe UI", 11f);
            AlanlariDoldur(rtb, Degerler(p, y, isyerleri, firma), sorular);
            sayfalar.Add(rtb);
        }
        // The print title adds the person's name only when exactly one person is printed.
        return RtfBaski.Belge(sayfalar, s.Baslik + (liste.Count == 1 ? " - " + liste[0].AdSoyad : ""));
    }

    /// <summary>
    /// A code of 0 gives an empty string when the list has no entry with code 0. For example, with
    /// codes 1 to 3, code 0 gives "". Other codes are looked up with IkSabit.Ad.
    /// </summary>
    internal static string dfp((int, string)[] liste, int kod)
        => kod == 0 && liste.All(x => x.Item1 != 0) ? "" : IkSabit.Ad(liste, kod);
}
