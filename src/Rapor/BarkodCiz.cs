using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;

namespace ElmeMex.Masaustu.Rapor;

/// <summary>
/// Barkod çizimi (etiket ve belge şablonları): EAN-13, EAN-8 ve Code 128, standartlardaki desen
/// tablolarıyla. Koordinatlar çağıranın Graphics birimindedir (şablonlarda mm); sessiz bölgeler
/// verilen dikdörtgenin içinde bırakılır, okunur yazı isteğe bağlı olarak barların altına yazılır.
/// </summary>
public static class BarkodCiz
{
    // ---- EAN (GS1 General Specifications): 7-module patterns, 1 = bar ----
    private static readonly string[] EanL =
        { "0001101", "0011001", "0010011", "0111101", "0100011", "0110001", "0101111", "0111011", "0110111", "0001011" };
    private static readonly string[] EanG =
        { "0100111", "0110011", "0011011", "0100001", "0011101", "0111001", "0000101", "0010001", "0001001", "0010111" };
    private static readonly string[] EanR =
        { "1110010", "1100110", "1101100", "1000010", "1011100", "1001110", "1010000", "1000100", "1001000", "1110100" };
    /// <summary>EAN-13: the first digit is carried by the odd (L) / even (G) parity of the left six.</summary>
    private static readonly string[] EanParite =
        { "LLLLLL", "LLGLGG", "LLGGLG", "LLGGGL", "LGLLGG", "LGGLLG", "LGGGLL", "LGLGLG", "LGLGGL", "LGGLGL" };

    // ---- Code 128 (ISO/IEC 15417): bar/space widths of symbol values 0–106 ----
    private static readonly string[] C128 =
    {
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232", "2331112",
    };
    private const int C128KodB = 100, C128KodC = 99, C128BaslaB = 104, C128BaslaC = 105, C128Dur = 106;

    /// <summary>
    /// <paramref name="metin"/>'i <paramref name="r"/> içine barkod olarak çizer. Otomatik: 12/13 rakam →
    /// EAN-13, 7/8 rakam → EAN-8, diğerleri Code 128. EAN'a uymayan metin (harf, yanlış uzunluk ya da
    /// kontrol hanesi) Code 128 ile çizilir. Boş metin çizilmez.
    /// </summary>
    public static void Ciz(Graphics g, RectangleF r, string metin, BarkodTuru tur, bool yaziGoster, Color renk, string fontAd)
    {
        metin = (metin ?? "").Trim();
        if (metin.Length == 0 || r.Width <= 0 || r.Height <= 0) return;
        if (tur is BarkodTuru.Otomatik or BarkodTuru.Ean13 && Ean(metin, 13) is string e13)
            Ean13Ciz(g, r, e13, yaziGoster, renk, fontAd);
        else if (tur is BarkodTuru.Otomatik or BarkodTuru.Ean8 && Ean(metin, 8) is string e8)
            Ean8Ciz(g, r, e8, yaziGoster, renk, fontAd);
        else
            Code128Ciz(g, r, metin, yaziGoster, renk, fontAd);
    }

    /// <summary>EAN kontrol hanesi: sağdan başlayarak 3,1,3,1… ağırlıklı toplamı 10'a tamamlayan rakam.</summary>
    private static int KontrolHanesi(string veri)
    {
        int toplam = 0;
        for (int i = 0; i < veri.Length; i++)
        {
            int rakam = veri[veri.Length - 1 - i] - '0';
            toplam += i % 2 == 0 ? rakam * 3 : rakam;
        }
        return (10 - toplam % 10) % 10;
    }

    /// <summary>
    /// Metni <paramref name="uzunluk"/> haneli EAN'a çevirir: bir eksik haneliyse kontrol hanesi eklenir,
    /// tam uzunluktaysa kontrol hanesi doğrulanır; uymazsa null.
    /// </summary>
    private static string? Ean(string metin, int uzunluk)
    {
        if (!metin.All(c => c is >= '0' and <= '9')) return null;
        if (metin.Length == uzunluk - 1) return metin + KontrolHanesi(metin);
        if (metin.Length == uzunluk && KontrolHanesi(metin.Substring(0, uzunluk - 1)) == metin[uzunluk - 1] - '0') return metin;
        return null;
    }

    /// <summary>
    /// Okunur yazı, alanın altına ortalanmış olarak. Yazı yol (path) olarak çizilir: boyutu ve konumu
    /// Graphics biriminde kalır (şablonlar mm ile, döndürülmüş olarak da çizer).
    /// </summary>
    private static void YaziCiz(Graphics g, Brush firca, string metin, string fontAd, float em, RectangleF alan)
    {
        if (em <= 0 || alan.Width <= 0 || alan.Height <= 0) return;
        FontFamily aile;
        try { aile = new FontFamily(string.IsNullOrWhiteSpace(fontAd) ? "Arial" : fontAd); }
        catch (ArgumentException) { aile = FontFamily.GenericSansSerif; }
        using (aile)
        using (var yol = new GraphicsPath())
        using (var bicim = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Far, FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter })
        {
            yol.AddString(metin, aile, (int)FontStyle.Regular, em, alan, bicim);
            var onceki = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.FillPath(firca, yol);
            g.SmoothingMode = onceki;
        }
    }

    /// <summary>Bit dizisindeki ardışık 1'leri tek dikdörtgen olarak çizer.</summary>
    private static void BitleriCiz(Graphics g, Brush b, string bitler, float x0, float modul, float y, float h)
    {
        for (int i = 0; i < bitler.Length;)
        {
            if (bitler[i] != '1') { i++; continue; }
            int j = i;
            while (j < bitler.Length && bitler[j] == '1') j++;
            g.FillRectangle(b, x0 + i * modul, y, (j - i) * modul, h);
            i = j;
        }
    }

    private static void Ean13Ciz(Graphics g, RectangleF r, string kod, bool yazi, Color renk, string fontAd)
    {
        // 95 modules of symbol plus quiet zones of 11 (left, also holding the first digit) and 7.
        const int sol = 11, sag = 7, sembol = 95;
        float modul = r.Width / (sol + sembol + sag);
        string parite = EanParite[kod[0] - '0'];
        var sb = new StringBuilder("101");
        for (int i = 1; i <= 6; i++) sb.Append(parite[i - 1] == 'L' ? EanL[kod[i] - '0'] : EanG[kod[i] - '0']);
        sb.Append("01010");
        for (int i = 7; i <= 12; i++) sb.Append(EanR[kod[i] - '0']);
        sb.Append("101");
        EanCiz(g, r, sb.ToString(), modul, sol, yazi, renk, fontAd,
            ilkRakam: kod.Substring(0, 1), solYari: kod.Substring(1, 6), sagYari: kod.Substring(7, 6), yariModul: 42);
    }

    private static void Ean8Ciz(Graphics g, RectangleF r, string kod, bool yazi, Color renk, string fontAd)
    {
        const int sol = 7, sag = 7, sembol = 67;
        float modul = r.Width / (sol + sembol + sag);
        var sb = new StringBuilder("101");
        for (int i = 0; i < 4; i++) sb.Append(EanL[kod[i] - '0']);
        sb.Append("01010");
        for (int i = 4; i < 8; i++) sb.Append(EanR[kod[i] - '0']);
        sb.Append("101");
        EanCiz(g, r, sb.ToString(), modul, sol, yazi, renk, fontAd,
            ilkRakam: null, solYari: kod.Substring(0, 4), sagYari: kod.Substring(4, 4), yariModul: 28);
    }

    /// <summary>
    /// EAN bitlerini çizer. Yazı varsa veri barları yazı yüksekliği kadar kısalır, kılavuz (başlangıç,
    /// orta, bitiş) barları yazının yarısına kadar iner; rakamlar iki yarının altına ortalanır.
    /// </summary>
    private static void EanCiz(Graphics g, RectangleF r, string bitler, float modul, int solBolge, bool yazi, Color renk, string fontAd,
        string? ilkRakam, string solYari, string sagYari, int yariModul)
    {
        float x0 = r.X + solBolge * modul;
        float yaziH = yazi ? Math.Min(r.Height * 0.28f, modul * 9f) : 0f;
        float veriH = r.Height - yaziH;
        float kilavuzH = r.Height - yaziH / 2f;
        int ortaBas = 3 + yariModul, sonBas = ortaBas + 5 + yariModul;
        using var firca = new SolidBrush(renk);
        for (int i = 0; i < bitler.Length; i++)
        {
            if (bitler[i] != '1') continue;
            bool kilavuz = i < 3 || (i >= ortaBas && i < ortaBas + 5) || i >= sonBas;
            g.FillRectangle(firca, x0 + i * modul, r.Y, modul, kilavuz ? kilavuzH : veriH);
        }
        if (!yazi || yaziH <= 0) return;
        float yy = r.Bottom - yaziH;
        if (ilkRakam != null)
            YaziCiz(g, firca, ilkRakam, fontAd, yaziH * 0.82f, new RectangleF(r.X, yy, solBolge * modul - modul, yaziH));
        YaziCiz(g, firca, solYari, fontAd, yaziH * 0.82f, new RectangleF(x0 + 3 * modul, yy, yariModul * modul, yaziH));
        YaziCiz(g, firca, sagYari, fontAd, yaziH * 0.82f, new RectangleF(x0 + (ortaBas + 5) * modul, yy, yariModul * modul, yaziH));
    }

    /// <summary>
    /// Code 128 sembol değerleri: kod kümesi B (ASCII 32–127), en az 4 rakamlık dizilerde kod kümesi C
    /// (iki rakam bir sembol). Başlangıç, veriler, mod 103 kontrol sembolü ve dur sembolü.
    /// </summary>
    private static List<int> Code128Degerleri(string metin)
    {
        string s = Code128Metni(metin);
        var degerler = new List<int>();
        int RakamDizisi(int bas) { int j = bas; while (j < s.Length && s[j] is >= '0' and <= '9') j++; return j - bas; }

        bool kumeC = RakamDizisi(0) >= 4 || (s.Length == 2 && RakamDizisi(0) == 2);
        degerler.Add(kumeC ? C128BaslaC : C128BaslaB);
        int i = 0;
        while (i < s.Length)
        {
            if (kumeC)
            {
                if (RakamDizisi(i) >= 2)
                {
                    degerler.Add((s[i] - '0') * 10 + (s[i + 1] - '0'));
                    i += 2;
                    continue;
                }
                degerler.Add(C128KodB);
                kumeC = false;
                continue;
            }
            int dizi = RakamDizisi(i);
            // Switching to C pays off for 4 or more digits; an odd run keeps its first digit in B.
            if (dizi >= 4)
            {
                if (dizi % 2 == 1) { degerler.Add(s[i] - 32); i++; }
                degerler.Add(C128KodC);
                kumeC = true;
                continue;
            }
            degerler.Add(s[i] - 32);
            i++;
        }
        int toplam = degerler[0];
        for (int k = 1; k < degerler.Count; k++) toplam += degerler[k] * k;
        degerler.Add(toplam % 103);
        degerler.Add(C128Dur);
        return degerler;
    }

    /// <summary>Kod kümesi B'de olmayan karakterler: Türkçe harfler ASCII karşılığına, diğerleri '?' olur.</summary>
    private static string Code128Metni(string metin)
    {
        var sb = new StringBuilder(metin.Length);
        foreach (char c in metin)
        {
            char a = c switch
            {
                'ç' => 'c', 'Ç' => 'C', 'ğ' => 'g', 'Ğ' => 'G', 'ı' => 'i', 'İ' => 'I',
                'ö' => 'o', 'Ö' => 'O', 'ş' => 's', 'Ş' => 'S', 'ü' => 'u', 'Ü' => 'U',
                _ => c,
            };
            sb.Append(a is >= ' ' and <= (char)127 ? a : '?');
        }
        return sb.ToString();
    }

    private static void Code128Ciz(Graphics g, RectangleF r, string metin, bool yazi, Color renk, string fontAd)
    {
        var degerler = Code128Degerleri(metin);
        // Each symbol is 11 modules, the stop symbol 13; quiet zones of 10 modules on both sides.
        const int sessiz = 10;
        int modulSay = (degerler.Count - 1) * 11 + 13;
        float modul = r.Width / (modulSay + 2 * sessiz);
        var bitler = new StringBuilder(modulSay);
        foreach (int d in degerler)
        {
            string desen = C128[d];
            for (int k = 0; k < desen.Length; k++)
                bitler.Append(k % 2 == 0 ? '1' : '0', desen[k] - '0');
        }
        float yaziH = yazi ? Math.Min(r.Height * 0.25f, Math.Max(modul * 8f, r.Height * 0.18f)) : 0f;
        using var firca = new SolidBrush(renk);
        BitleriCiz(g, firca, bitler.ToString(), r.X + sessiz * modul, modul, r.Y, r.Height - yaziH);
        if (!yazi || yaziH <= 0) return;
        YaziCiz(g, firca, metin, fontAd, yaziH * 0.8f, new RectangleF(r.X, r.Bottom - yaziH, r.Width, yaziH));
    }
}
