/*
 * Supplies the personnel module's code lists and its validation and date helpers. Each list
 * property reads entries for a type key through IkServis.KodOnbellek and keeps those with a
 * non-empty code; if none remain, it uses the built-in defaults registered in KodTipleri for that
 * key. IntListe turns the text codes into integers and drops entries whose code is not an integer.
 * For the keys in KodGosterilen, it also puts the code in front of the name. The rest is stateless
 * arithmetic: identity-number and IBAN checks, IBAN grouping, seniority, annual leave and age.
 */
namespace ElmeMex.Masaustu.IK;

/// <summary>
/// Personel modülünün listelenebilir kod kümeleri.
/// Sabit dizi değil; kod yönetim altyapısı üzerinden okunur (KodOnbellek). Kayıt yoksa
/// <see cref="IkKodTipi"/> içindeki yerleşik varsayılanlar kullanılır. İçerik, Şube panelinde
/// (İK ▸ Kodlar) düzenlenir.
///
/// <c>CikisKodlari</c> ve <c>EksikGunKodlari</c> <c>(string,string)[]</c> döndürür.
/// </summary>
public static class IkSabit
{
    /// <summary>
    /// Nothing is stored, so each access calls IntListe again and rebuilds the array. For example,
    /// with no stored TEHLIKE entries, the default ("1", "Az Tehlikeli") becomes (1, "Az
    /// Tehlikeli"), with no prefix, because TEHLIKE is not in KodGosterilen.
    /// </summary>
    public static (int Kod, string Ad)[] TehlikeSiniflari => IntListe("TEHLIKE");
    public static (int Kod, string Ad)[] Engellilik => IntListe("ENGELLILIK");
    /// <summary>
    /// SGKBELGE is in KodGosterilen, so the default ("7", "Çırak (3308)") comes out as (7, "7 -
    /// Çırak (3308)").
    /// </summary>
    public static (int Kod, string Ad)[] SigortaTurleri => IntListe("SGKBELGE");
    public static (int Kod, string Ad)[] CalismaSekilleri => IntListe("CALISMA");
    public static (int Kod, string Ad)[] SozlesmeTurleri => IntListe("SOZLESME");
    public static (int Kod, string Ad)[] SigortaKollari => IntListe("SIGORTAKOLU");
    /// <summary>
    /// The number drops leading zeros, so "01" parses to 1, but the shown name keeps them: "01 -
    /// İşveren veya Vekili".
    /// </summary>
    public static (int Kod, string Ad)[] GorevKodlari => IntListe("GOREVKODU");
    /// <summary>
    /// String lists keep codes as text, so leading zeros such as "01" survive and exact string
    /// comparison applies. These names are never prefixed with the code.
    /// </summary>
    public static (string Kod, string Ad)[] EksikGunKodlari => StrListe("EKSIKGUN");
    public static (string Kod, string Ad)[] CikisKodlari => StrListe("CIKISKODU");

    // Bu listelerde adın yanında kod da gösterilir.
    private static readonly HashSet<string> KodGosterilen = new()
    {
        "SGKBELGE", "EKSIKGUN", "SIGORTAKOLU", "GOREVKODU"
    };
    /// <summary>Kod→Ad; kodu gösterilen alanlarda "Kod - Ad", diğerlerinde yalnız Ad.</summary>
    private static (int Kod, string Ad)[] IntListe(string tip) =>
        StrListe(tip).Select(x => (int.TryParse(x.Kod, out int n) ? n : -1,
            KodGosterilen.Contains(tip) ? x.Kod + " - " + x.Ad : x.Ad))
        .Where(x => x.Item1 >= 0).ToArray();

    /// <summary>
    /// Stored entries with an empty code are discarded before the fallback test. The fallback
    /// itself is returned unfiltered, so the name-only defaults built by Adlar come back here with
    /// "" codes; IntListe would map those to -1 and drop them.
    /// </summary>
    private static (string Kod, string Ad)[] StrListe(string tip)
    {
        (string Kod, string Ad)[] db = IkServis.KodOnbellek(tip).Where(k => k.Kodu.Length > 0)
            .Select(k => (k.Kodu, k.Adi)).ToArray();
        // Stored and default lists are never merged: a single stored entry with a code hides every
        // default. An unregistered key, for which KodTipi returns null, yields an empty array.
        return db.Length > 0 ? db : (KodTipi(tip)?.Varsayilan ?? Array.Empty<(string, string)>());
    }

    /// <summary>Bir listenin tanımı (Şube arayüzü için); yoksa null.</summary>
    public static IkKodTipi? KodTipi(string tip) => KodTipleri.FirstOrDefault(k => k.Tip == tip);

    /// <summary>Yalnız adlardan oluşan varsayılanlar (kod "" yazılır).</summary>
    private static (string Kod, string Ad)[] Adlar(params string[] adlar) =>
        adlar.Select(a => ("", a)).ToArray();

    /// <summary>Listede kodun adı; bulunmazsa kodun kendisi.</summary>
    public static string Ad((int Kod, string Ad)[] liste, int kod) =>
        liste.FirstOrDefault(x => x.Kod == kod).Ad ?? kod.ToString();

    /// <summary>Çıkış kodu "Kod - Ad" olarak; listede yoksa yalnız kod.</summary>
    public static string CikisKoduAdi(string kod)
    {
        // A null or whitespace-only input becomes "", and the next line returns it as "" without
        // searching.
        kod = (kod ?? "").Trim();
        if (kod.Length == 0) return "";
        (string Kod, string Ad) b = CikisKodlari.FirstOrDefault(x => x.Kod == kod);
        // When no entry matches, FirstOrDefault returns the default tuple, whose Ad is null, so
        // only the trimmed code is returned. The match is exact: "03" gives "03 - Belirsiz süreli
        // iş sözleşmesinin işçi tarafından feshi (istifa)", while "3" finds nothing and gives "3".
        return b.Ad == null ? kod : kod + " - " + b.Ad;
    }

    /// <summary>İşe giriş / işten çıkış hareket tipleri (IK_PERSONEL_HAREKET.TIP).</summary>
    public const int HareketGiris = 1, HareketCikis = 2;

    /// <summary>Personel hareket tipinin adı.</summary>
    public static string HareketTipAdi(int tip) => tip switch
    {
        1 => "İşe Giriş",
        2 => "İşten Çıkış",
        3 => "Ücret",
        4 => "Görev Değişikliği",
        5 => "Yer Değişikliği",
        9 => "Not",
        _ => tip.ToString(),
    };

    // --- Yerleşik varsayılanlar.
    // SGK Belge Türü.
    private static readonly (string Kod, string Ad)[] VarSgkBelge =
    {
        ("1",  "Tüm Sigorta Kolları (4/a)"),
        ("2",  "Sosyal Güvenlik Destek Primi (Emekli - SGDP)"),
        ("7",  "Çırak (3308)"),
        ("12", "Yabancı Uyruklu (Sosyal Güvenlik Sözleşmesi Olmayan Ülke)"),
        ("13", "Tüm Sigorta Kolları (İşsizlik Hariç)"),
        ("24", "İntörn Öğrenci"),
        ("32", "Bursiyer"),
        ("48", "Stajyer / Meslek Lisesi Öğrencisi (5510 5/b)"),
    };
    /// <summary>
    /// These default arrays must stay above KodTipleri. Static field initializers run in textual
    /// order, so moving KodTipleri above them would make it capture null defaults.
    /// </summary>
    private static readonly (string Kod, string Ad)[] VarTehlike = { ("1", "Az Tehlikeli"), ("2", "Tehlikeli"), ("3", "Çok Tehlikeli") };
    /// <summary>
    /// Code "0" ("Yok") is a real entry. IntListe keeps any parsed value of zero or more and drops
    /// only the -1 it uses for failed parses.
    /// </summary>
    private static readonly (string Kod, string Ad)[] VarEngel = { ("0", "Yok"), ("1", "1. Derece (%80 ve üzeri)"), ("2", "2. Derece (%60-79)"), ("3", "3. Derece (%40-59)") };
    private static readonly (string Kod, string Ad)[] VarCalisma = { ("0", "Tam Süreli"), ("1", "Kısmi Süreli"), ("2", "Çağrı Üzerine") };
    private static readonly (string Kod, string Ad)[] VarSozlesme = { ("0", "Belirsiz Süreli"), ("1", "Belirli Süreli") };
    /// <summary>
    /// These codes are read as strings through EksikGunKodlari, so the two-digit text form, such as
    /// "01", is what callers compare against.
    /// </summary>
    private static readonly (string Kod, string Ad)[] VarEksikGun = new (string, string)[]
    {
        ("01", "İstirahat"),
        ("03", "Disiplin cezası"),
        ("04", "Gözaltına alınma"),
        ("05", "Tutukluluk"),
        ("06", "Kısmi istihdam"),
        ("07", "Puantaj kayıtları"),
        ("08", "Grev"),
        ("09", "Lokavt"),
        ("10", "Genel hayatı etkileyen olaylar"),
        ("11", "Doğal afet"),
        ("12", "Birden fazla neden"),
        ("13", "Diğer nedenler"),
        ("15", "Devamsızlık"),
        ("16", "Fesih tarihinde çalışmamış"),
        ("17", "Ev hizmetlerinde 30 günden az çalışma"),
        ("18", "Kısa çalışma ödeneği"),
        ("19", "Ücretsiz doğum izni"),
        ("20", "Ücretsiz yol izni"),
        ("21", "Diğer ücretsiz izin"),
        ("23", "Yarım çalışma ödeneği"),
        ("24", "Yarım çalışma ödeneği ve diğer nedenler"),
        ("25", "Diğer belge / kanun türlerinden gün tamamlama"),
        ("26", "Kısmi istihdama izin verilen yabancı uyruklu sigortalı"),
        ("27", "Kısa çalışma ödeneği ve diğer nedenler"),
    };
    /// <summary>Ücret Tipi: Aylık/Günlük/Saatlik.</summary>
    public static readonly (int Kod, string Ad)[] UcretTipleri =
        { (0, "Aylık"), (1, "Günlük"), (2, "Saatlik") };

    /// <summary>Ücret Şekli: Brüt/Net.</summary>
    public static readonly (int Kod, string Ad)[] BrutNet = { (0, "Brüt"), (1, "Net") };

    // --- Kişi künyesi: sabit değer dizileri.
    public static readonly string[] Cinsiyetler = { "E", "K" };
    /// <summary>
    /// Fixed arrays like this one are not read through KodOnbellek, so edits in the code panel do
    /// not change them.
    /// </summary>
    public static readonly string[] MedeniHaller = { "Bekâr", "Evli", "Boşanmış", "Dul" };
    public static readonly string[] KanGruplari = { "0 Rh+", "0 Rh-", "A Rh+", "A Rh-", "B Rh+", "B Rh-", "AB Rh+", "AB Rh-" };
    /// <summary>SGK işten çıkış kodları (yerleşik liste).</summary>
    private static readonly (string Kod, string Ad)[] VarCikis = new (string, string)[]
    {
        ("01", "Deneme süreli iş sözleşmesinin işverence feshi"),
        ("02", "Deneme süreli iş sözleşmesinin işçi tarafından feshi"),
        ("03", "Belirsiz süreli iş sözleşmesinin işçi tarafından feshi (istifa)"),
        ("04", "Belirsiz süreli iş sözleşmesinin işveren tarafından haklı sebep bildirilmeden feshi"),
        ("05", "Belirli süreli iş sözleşmesinin sona ermesi"),
        ("08", "Emeklilik (yaşlılık) veya toptan ödeme nedeniyle"),
        ("09", "Malulen emeklilik nedeniyle"),
        ("10", "Ölüm"),
        ("11", "İş kazası sonucu ölüm"),
        ("12", "Askerlik"),
        ("13", "Kadın işçinin evlenmesi"),
        ("14", "Emeklilik için yaş dışında diğer şartların tamamlanması"),
        ("15", "Toplu işçi çıkarma"),
        ("16", "Sözleşme sona ermeden sigortalının aynı işverene ait diğer işyerine nakli"),
        ("17", "İşyerinin kapanması"),
        ("18", "İşin sona ermesi"),
        ("19", "Mevsim bitimi (iş akdinin askıya alınması)"),
        ("20", "Kampanya bitimi"),
        ("21", "Statü değişikliği"),
        ("22", "Diğer nedenler"),
        ("23", "İşçi tarafından zorunlu nedenle fesih"),
        ("24", "İşçi tarafından sağlık nedeniyle fesih"),
        ("25", "İşçi tarafından işverenin ahlak ve iyi niyet kurallarına aykırı davranışı nedeniyle fesih"),
        ("26", "Disiplin kurulu kararı ile fesih"),
        ("27", "İşveren tarafından zorunlu nedenlerle ve tutukluluk nedeniyle fesih"),
        ("28", "İşveren tarafından sağlık nedeniyle fesih"),
        ("29", "İşveren tarafından işçinin ahlak ve iyi niyet kurallarına aykırı davranışı nedeniyle fesih"),
        ("30", "Vize süresinin bitimi"),
        ("34", "İşyerinin devri, işin veya işyerinin niteliğinin değişmesi nedeniyle fesih"),
        ("38", "Doğum nedeniyle işten ayrılma"),
    };
    /// <summary>Hazır kod listeleri — Şube arayüzünde liste olarak gösterilir.</summary>
    public static readonly IkKodTipi[] KodTipleri =
    {
        new("SGKBELGE",  "SGK Belge (Sigorta) Türü", VarSgkBelge, true),
        new("CIKISKODU", "SGK İşten Çıkış Kodu",     VarCikis,    true),
        new("EKSIKGUN",  "SGK Eksik Gün Nedeni",     VarEksikGun, true),
        new("TEHLIKE",   "Tehlike Sınıfı",           VarTehlike,  true),
        new("ENGELLILIK","Engellilik Derecesi",      VarEngel,    true),
        new("CALISMA",   "Çalışma Şekli",            VarCalisma,  true),
        new("SOZLESME",  "Sözleşme Türü",            VarSozlesme, true),
        new("SIGORTAKOLU", "SGK Sigorta Kolu (işe giriş)", new (string, string)[]
        {
            ("0", "Tüm Sigorta Kolları"),
            ("7", "Çırak"),
            ("8", "Sosyal Güvenlik Destek Primi"),
            ("12", "U.Söz. Olmayan Yab. Uyrk. Sigortalı"),
            ("14", "Cezaevi Çalışanları"),
            ("16", "İşkur Kursiyerleri"),
            ("17", "İş Kaybı Tazminatı Alanlar"),
            ("18", "Yök ve ÖSYM Kısmi İstihdam"),
            ("19", "Stajyer"),
            ("24", "İntörn Öğrenci"),
            ("25", "Harp m. Vazife m. 2330 ve 3713 SK Göre Aylık Alan"),
        }, true),
        new("GOREVKODU", "SGK Görev Kodu", new (string, string)[]
        {
            ("01", "İşveren veya Vekili"),
            ("02", "İşçi"),
            ("03", "657 SK (4/b) Kapsamında Çalışanlar"),
            ("04", "657 SK (4/c) Kapsamında Çalışanlar"),
            ("05", "Çıraklar ve Stajyer Öğrenciler"),
            ("06", "Diğerleri"),
        }, true),
        new("KIMLIKTURU","Kimlik Türü", Adlar("T.C. Kimlik Kartı", "Nüfus Cüzdanı", "Pasaport", "Yabancı Kimlik Kartı", "İkamet İzni"), false),
        new("BORDROTIPI","Bordro Tipi", Adlar("Normal", "Emekli (SGDP)", "Kısmi Süreli", "Stajyer", "Çırak"), false),
        new("ODEMESEKLI","Ödeme Şekli", Adlar("Banka", "Nakit", "Çek"), false),
        new("PERSONELGRUBU","Personel Grubu", Adlar("Beyaz Yaka", "Mavi Yaka", "Yönetici"), false),
        new("BIRIM",     "Birim", Array.Empty<(string Kod, string Ad)>(), false),
        new("EHLIYET",       "Ehliyet",     Adlar("Yok", "A1", "A2", "A", "B", "BE", "C1", "C", "CE", "D1", "D", "DE", "F", "G"), false),
        new("ASKERLIK",      "Askerlik Durumu", Adlar("Yapıldı", "Muaf", "Tecilli", "Yapılmadı", "Bedelli"), false),
        new("YABANCIDIL",    "Yabancı Dil",     Adlar("İngilizce", "Almanca", "Rusça", "Arapça", "Fransızca", "İspanyolca", "İtalyanca", "Farsça"), false),
        new("EGITIM",        "Eğitim Durumu",   Adlar("Okur-yazar değil", "Okur-yazar", "İlkokul", "Ortaokul / İlköğretim", "Lise", "Meslek Lisesi", "Ön Lisans", "Lisans", "Yüksek Lisans", "Doktora"), false),
        new("BELGETURU",     "Belge Türü",      Adlar("Nüfus Cüzdanı Fotokopisi", "İkametgâh Belgesi", "Diploma", "Adli Sicil Kaydı", "Sağlık Raporu (İşe Giriş)", "Periyodik Sağlık Raporu", "İş Sözleşmesi", "SGK İşe Giriş Bildirgesi", "Askerlik Durum Belgesi", "Ehliyet", "Hijyen Eğitim Sertifikası", "İSG Eğitim Sertifikası", "Mesleki Yeterlilik Belgesi", "Vesikalık Fotoğraf", "KVKK Aydınlatma / Açık Rıza", "Banka Hesap Bilgisi", "İstifa Dilekçesi", "İbraname"), false),
        new("YAKINLIK",      "Yakınlık",        Adlar("Eş", "Çocuk", "Anne", "Baba", "Kardeş", "Diğer"), false),
        new("ZIMMETTURU",    "Zimmet Türü",     Adlar("Bilgisayar", "Telefon", "Tablet", "El Terminali", "Araç", "Anahtar", "Giriş Kartı", "İş Kıyafeti", "Kişisel Koruyucu Donanım (KKD)", "Kasa / POS Cihazı", "Diğer"), false),
        new("BANKA",         "Banka",           Adlar("Ziraat Bankası", "Halkbank", "VakıfBank", "Türkiye İş Bankası", "Garanti BBVA", "Yapı Kredi", "Akbank", "QNB", "DenizBank", "TEB", "ING", "Kuveyt Türk", "Albaraka Türk", "Vakıf Katılım", "Ziraat Katılım", "Türkiye Finans"), false),
    };

    // --- Doğrulama yardımcıları ---
    /// <summary>TC Kimlik No: 11 hane, baştaki sıfır yok, 10. ve 11. hane kontrolleri tutarlı.</summary>
    public static bool TcknGecerli(string tc)
    {
        // A null input is treated as empty and fails the length check on the next line.
        tc = (tc ?? "").Trim();
        // An input must have exactly 11 digits and must not start with zero before any checksum
        // work is done.
        if (tc.Length != 11 || !tc.All(char.IsDigit) || tc[0] == '0') return false;
        // Each character is turned into its digit value by subtracting '0'.
        int[] d = tc.Select(c => c - '0').ToArray();
        // The sum takes the 1st, 3rd, 5th, 7th and 9th digits; b takes the 2nd, 4th, 6th and 8th.
        int a = d[0] + d[2] + d[4] + d[6] + d[8];
        int b = d[1] + d[3] + d[5] + d[7];
        // C# % keeps the sign of the dividend, so adding 10 and reducing again maps a negative
        // a*7-b into 0..9. For example, -1 gives (-1 + 10) % 10 = 9.
        int onuncu = ((a * 7 - b) % 10 + 10) % 10;
        if (onuncu != d[9]) return false;
        // Worked check for 10000000146: a = 1+0+0+0+1 = 2 and b = 0, so 14 % 10 = 4, which matches
        // the 10th digit. The first ten digits sum to 6, which matches the 11th digit.
        int sonuncu = d.Take(10).Sum() % 10;
        return sonuncu == d[10];
    }

    /// <summary>IBAN-TR (26 hane, mod97-1).</summary>
    public static bool IbanGecerli(string iban)
    {
        // Whitespace is removed and letters are uppercased, so "tr33 0006 ..." is checked the same
        // way as its compact form.
        string n = new string((iban ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        // Only Turkish IBANs are accepted: "TR" followed by 24 characters.
        if (n.Length != 26 || !n.StartsWith("TR")) return false;
        // The country code and the two check digits are moved to the end, as the mod-97 check
        // requires.
        string tasinmis = n.Substring(4) + n.Substring(0, 4);
        int kalan = 0;
        foreach (char ch in tasinmis)
        {
            // Letters become two-digit numbers (A=10 … Z=35), so "TR" contributes 29 and 27. Any
            // other character yields "" and fails the check on the next line.
            string s = char.IsLetter(ch) ? (ch - 'A' + 10).ToString() : char.IsDigit(ch) ? ch.ToString() : "";
            if (s.Length == 0) return false;
            // The remainder is reduced after every digit, so kalan stays below 97. The converted
            // number has about 30 digits, and this avoids overflow.
            foreach (char d in s) kalan = (kalan * 10 + (d - '0')) % 97;
        }
        // Only a final remainder of exactly 1 counts as valid.
        return kalan == 1;
    }

    /// <summary>IBAN'ı dört hanelik bloklara böler (girişi okunur kılar).</summary>
    public static string IbanBicim(string iban)
    {
        // The input is only normalized here, not validated, so invalid text is grouped too.
        string s = new string((iban ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        // The group count rounds up, so a 26-character IBAN gives 7 groups and the last holds 2
        // characters. An empty input gives Range(0, 0) and returns "".
        return string.Join(" ", Enumerable.Range(0, (s.Length + 3) / 4)
            .Select(i => s.Substring(i * 4, Math.Min(4, s.Length - i * 4))));
    }

    /// <summary>Kıdem (yıl-ay-gün), verilen tarih itibarıyla.</summary>
    public static (int Yil, int Ay, int Gun) Kidem(DateTime bas, DateTime itibar)
    {
        // A reference date before the start date gives zero seniority instead of negative parts.
        if (itibar < bas) return (0, 0, 0);
        int yil = itibar.Year - bas.Year;
        int ay = itibar.Month - bas.Month;
        int gun = itibar.Day - bas.Day;
        // A negative day count borrows the length of the month before itibar. This step must run
        // before the month check, because it can make ay negative. For example, 2020-03-20 to
        // 2021-02-10 gives yil 1, ay -1, gun -10; borrowing January's 31 days gives ay -2, gun 21.
        if (gun < 0) { ay--; gun += DateTime.DaysInMonth(itibar.AddMonths(-1).Year, itibar.AddMonths(-1).Month); }
        // Continuing that example, the month borrow turns yil 1, ay -2 into (0, 10, 21).
        if (ay < 0) { yil--; ay += 12; }
        return (yil, ay, gun);
    }

    /// <summary>Yıllık izin hakkı: 1-5 yıl 14, 5-15 yıl 20, 15+ 26 gün; 18 yaş altı ve 50 yaş üstünde en az 20.</summary>
    public static int YillikIzinHakki(int kidemYil, int? yas)
    {
        // Seniority under one full year earns no leave.
        if (kidemYil < 1) return 0;
        // The boundaries are inclusive upward: 4 years gives 14, exactly 5 gives 20, and exactly
        // 15 gives 26.
        int hak = kidemYil < 5 ? 14 : kidemYil < 15 ? 20 : 26;
        // A null age matches neither pattern, so no floor applies. For example, 2 years of
        // seniority at age 17 gives max(14, 20) = 20, while 16 years at age 55 keeps 26.
        if (yas is < 18 or >= 50) hak = Math.Max(hak, 20);
        return hak;
    }

    /// <summary>
    /// Returns whole years completed as of itibar, or null when no usable birth date is given.
    /// </summary>
    public static int? Yas(DateTime? dogum, DateTime itibar)
    {
        // A missing birth date, or one before 1900, gives null; dg binds the unwrapped value.
        if (dogum is not { Year: >= 1900 } dg) return null;
        // This first guess counts calendar years and may be one too high.
        int yas = itibar.Year - dg.Year;
        // The guess is reduced by one if the birthday in itibar's year has not arrived yet. For
        // example, born 2000-06-15 and checked on 2024-06-14: 24 becomes 23.
        if (itibar < dg.AddYears(yas)) yas--;
        return yas;
    }
}
