/*
 * Finds ready-made product images in the Resimler folder under the application directory,
 * including its subfolders, and picks the one whose file name best fits a stock name. Dosyalar
 * builds the image list on its first call, sorts it by name with Turkish case-insensitive
 * comparison, and keeps it for later calls. Var also triggers that build. Parcala splits both file
 * names and stock names into uppercase word tokens. Eslestir drops unit and number tokens from the
 * stock name, then scores every file with Puan, which counts exact words and near words found by
 * Yakin. Kucuk makes 160-pixel thumbnails and caches them by path under a lock.
 */
using System.Drawing;
using System.Text;

namespace ElmeMex.Masaustu.Satis;

/// <summary>Uygulama klasöründeki Resimler altında duran hazır resimler; stok adıyla eşleştirilir.</summary>
public static class HazirResimServis
{
    static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Thumbnail cache keyed by the exact path passed to Kucuk; it is also the lock object.
    /// </summary>
    static readonly Dictionary<string, Image> _kucukler = new();

    /// <summary>uygulamanın bulunduğu yerde, Resimler</summary>
    public static string Klasor => Path.Combine(AppContext.BaseDirectory, "Resimler");
    public static bool Var => Dosyalar().Count > 0;

    /// <summary>
    /// Null until the first Dosyalar call; after that it holds the sorted list.
    /// </summary>
    static List<HazirResim>? _liste;
    public sealed record HazirResim(string Yol, string Ad, string[] Anahtar);

    public static List<HazirResim> Dosyalar()
    {
        if (_liste != null) return _liste;
        var liste = new List<HazirResim>();
        try
        {
            if (Directory.Exists(Klasor))
            {
                string[] eksenler = { ".jpg", ".jpeg", ".png", ".bmp", ".gif" };
                foreach (var yol in Directory.EnumerateFiles(Klasor, "*.*", SearchOption.AllDirectories))
                {
                    // The extension is lowercased, so ".JPG" and ".jpg" are both accepted.
                    if (!eksenler.Contains(Path.GetExtension(yol).ToLowerInvariant())) continue;
                    // Trailing punctuation is stripped, so "Ayran 200 ml." gives the name "Ayran
                    // 200 ml". A file whose name is empty after trimming is skipped.
                    var ad = Path.GetFileNameWithoutExtension(yol).Trim().TrimEnd(',', '.', '-', '_', ' ');
                    if (ad.Length == 0) continue;
                    liste.Add(new HazirResim(yol, ad, Parcala(ad)));
                }
            }
        }
        catch { }
        // If enumeration throws, the files collected before the error are still sorted and cached.
        _liste = liste.OrderBy(x => x.Ad, StringComparer.Create(Tr, true)).ToList();
        return _liste;
    }

    /// <summary>Listedeki küçük önizleme; her resim bir kez küçültülüp önbellekte tutulur.</summary>
    public static Image? Kucuk(string yol)
    {
        lock (_kucukler)
        {
            if (_kucukler.TryGetValue(yol, out var kayitli)) return kayitli;
            try
            {
                using var ham = Image.FromFile(yol);
                const int kenar = 160;
                // The longer side is scaled to 160 pixels. An 800x400 image gives a ratio of 0.2
                // and a 160x80 thumbnail. Min(1.0, …) keeps smaller images from being enlarged,
                // and Max(1, …) keeps very thin images at least one pixel wide.
                double oran = Math.Min(1.0, kenar / (double)Math.Max(ham.Width, ham.Height));
                var kucuk = new Bitmap(ham, new Size(Math.Max(1, (int)(ham.Width * oran)), Math.Max(1, (int)(ham.Height * oran))));
                // A load failure returns null and is not cached, so a bad file is tried again on
                // each call.
                _kucukler[yol] = kucuk;
                return kucuk;
            }
            catch { return null; }
        }
    }

    /// <summary>Ölçü ve adet birimleri; stok adında eşleşme için sayılmaz.</summary>
    static readonly HashSet<string> Birimler = new() { "KG", "GR", "G", "LT", "L", "ML", "CC", "ADET", "AD", "PK", "PKT", "PAKET", "KUTU", "POSET", "TANE" };

    /// <summary>stok adına en yakın resim; yoksa null.</summary>
    public static HazirResim? Eslestir(string stokAdi)
    {
        // "AYRAN 200 ML" splits into AYRAN, 200 and ML; 200 and ML are dropped, which leaves only
        // AYRAN.
        var stok = Parcala(stokAdi).Where(t => !Birimler.Contains(t) && !t.All(char.IsDigit)).ToArray();
        if (stok.Length == 0) return null;           // adın tamamı ölçü/adet biçimiyse ürünü ayırt edemez
        HazirResim? en = null; int enPuan = 0;
        foreach (var d in Dosyalar())
        {
            int puan = Puan(stok, d.Anahtar);
            // Because the test is strict, a tie keeps the earlier file in sorted order, and a
            // score of 0 never selects a file.
            if (puan > enPuan) { enPuan = puan; en = d; }
        }
        return en;
    }

    /// <summary>adı büyük harfe çevirip Türkçe harfleri sadeleştirerek harf/rakam sözcüklerine ayırır</summary>
    public static string[] Parcala(string ad)
    {
        var liste = new List<string>();
        var o = new StringBuilder();
        // With Turkish uppercasing, 'i' becomes 'İ' and 'ı' becomes 'I'; the switch then folds 'İ'
        // to 'I'. "Süt, 1 lt" gives SUT, 1 and LT.
        foreach (char ham in (ad ?? "").ToUpper(Tr))
        {
            char ch = ham switch
            {
                'Ç' => 'C', 'Ğ' => 'G', 'İ' => 'I', 'Ö' => 'O', 'Ş' => 'S', 'Ü' => 'U', 'Â' => 'A', 'Î' => 'I', 'Û' => 'U',
                var h => h
            };
            if (char.IsLetterOrDigit(ch)) o.Append(ch);
            else if (o.Length > 0) { liste.Add(o.ToString()); o.Clear(); }
        }
        if (o.Length > 0) liste.Add(o.ToString());
        return liste.ToArray();
    }

    /// <summary>Tam eşleşen sözcük her zaman önde; yakın sözcük (3+ harf aynı başlıyor ya da 5+ harfte
    /// tek harf farkı) de eşleşmiş sayılır.</summary>
    static int Puan(string[] stok, string[] dosya)
    {
        if (dosya.Length == 0) return 0;
        int eslesen = 0, tamEslesen = 0;
        // Each file word counts once. An exact match raises both counters, and a near match raises
        // only eslesen.
        foreach (var d in dosya) if (stok.Contains(d)) { eslesen++; tamEslesen++; } else if (stok.Any(s => Yakin(s, d))) eslesen++;
        if (eslesen == 0) return 0;
        bool dosyaTam = eslesen == dosya.Length, stokTam = stok.All(s => dosya.Contains(s) || dosya.Any(d => Yakin(s, d)));
        // ne dosyanın ne stoğun bütün sözcükleri tutuyorsa ortak sözcük yetmez
        if (!dosyaTam && !stokTam) return 0;
        // With stock [AYRAN], file [AYRAN] scores 100+20+500+50-0=670. File [AYRAN, BUYUK] is not
        // fully matched but the stock is, so it scores 100+20-1=119.
        return eslesen * 100 + tamEslesen * 20 + ((dosyaTam && stokTam) ? 500 : 0) + (dosyaTam ? 50 : 0) - Math.Abs(dosya.Length - stok.Length);
    }

    static bool Yakin(string a, string b)
    {
        if (a == b) return true;
        // Prefix rule: "CIK" and "CIKOLATA" count as near because both have at least 3 letters.
        if (a.Length >= 3 && b.Length >= 3 && (a.StartsWith(b, StringComparison.Ordinal) || b.StartsWith(a, StringComparison.Ordinal))) return true;
        // One-edit rule for words of 5 or more letters, such as "BISKUVI" and "BISKUVU".
        return a.Length >= 5 && b.Length >= 5 && Math.Abs(a.Length - b.Length) <= 1 && Lev1(a, b);
    }

    /// <summary>en çok bir tutarsızlık (silme veya değiştirme)</summary>
    static bool Lev1(string a, string b)
    {
        // On a mismatch it skips a character in the longer string, or in both strings when the
        // lengths are equal. The final check also counts any unread tail, so "ABCDE" against
        // "ABCDEF" leaves one extra character and passes.
        int i = 0, j = 0, fark = 0;
        while (i < a.Length && j < b.Length)
        {
            if (a[i] == b[j]) { i++; j++; continue; }
            if (++fark > 1) return false;
            if (a.Length == b.Length) { i++; j++; }
            else if (a.Length > b.Length) i++;
            else j++;
        }
        return fark + (a.Length - i) + (b.Length - j) <= 1;
    }
}
