/*
 * Caches an offline login record per company and user, so someone who once logged in online can
 * later log in without the server. Kaydet derives a salted PBKDF2 hash of the password and stores
 * it, with user, permission and license data, in an in-memory map, then rewrites the whole file.
 * Dogrula looks the record up, checks its age and compares hashes. The map is loaded lazily on
 * first use and kept for the process lifetime. File contents pass through KorumaliVeri.Koru on
 * write and KorumaliVeri.Coz on read, and each offline attempt or file problem is appended to a
 * separate diagnostic text log.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Auth;

/// <summary>Online girişte kaydedilen offline giriş kaydı: şifrenin PBKDF2 özeti, kullanıcı/yetki
/// bilgileri ve o anki lisans özeti.</summary>
public sealed class YerelGiris
{
    public string FirmaKodu { get; set; } = "";
    public string KullaniciKodu { get; set; } = "";
    public string AdSoyad { get; set; } = "";
    public int NovaUserId { get; set; }
    public int FirmaId { get; set; }
    public int SubeId { get; set; }
    public int DepoId { get; set; }
    public int DepId { get; set; }
    public int GarsonId { get; set; }
    public int DbTuru { get; set; }
    public Yetki Yetki { get; set; } = Yetki.Bos;
    public string SifreSalt { get; set; } = "";
    public string SifreHash { get; set; } = "";
    public DateTime SonGirisZamani { get; set; }
    /// <summary>Online girişteki lisans özeti.</summary>
    public bool LisansAktif { get; set; }
    public bool LisansDemoMu { get; set; }
    public DateTime? LisansBitis { get; set; }
    public DateTime? LisansDemoBitis { get; set; }
    public string LisansUyariMesaji { get; set; } = "";
    /// <summary>Online girişte gelen aktif modül listesi.</summary>
    public HashSet<int> AktifModuller { get; set; } = new();
}

/// <summary>Offline giriş önbelleği. Şifreden türetilmiş PBKDF2 özeti tutulur; dosyanın tamamı
/// KorumaliVeri.Koru ile korunur.</summary>
public static class YerelGirisDepo
{
    private static readonly string Yol = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyvoDor", "yerel_giris.dat");

    private static readonly string TanilaYol = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyvoDor", "offline_giris_log.txt");

    /// <summary>Her offline denemede dosyaya bir satır — teşhis amaçlı. Sınırsız büyümesin diye
    /// 300 satırı geçince en eskiler düşürülür.</summary>
    public static void TanilaYaz(string mesaj)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(TanilaYol)!);
            File.AppendAllText(TanilaYol, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} — {mesaj}{Environment.NewLine}");
            var satirlar = File.ReadAllLines(TanilaYol);
            // Keeps only the newest 300 lines, so 301 lines drops the first one; the file is read
            // back after every append.
            if (satirlar.Length > 300) File.WriteAllLines(TanilaYol, satirlar.Skip(satirlar.Length - 300));
        }
        catch { /* tanılama asla girişi düşürmemeli */ }
    }
    /// <summary>
    /// Null until the first access through Map; after that the file is never reread.
    /// </summary>
    private static Dictionary<string, YerelGiris>? _map;

    /// <summary>
    /// If Oku fails it returns an empty map, and that map stays cached, so the next Kaydet writes
    /// the file from it and replaces the earlier contents.
    /// </summary>
    private static Dictionary<string, YerelGiris> Map => _map ??= Oku();

    /// <summary>
    /// Both codes are trimmed, uppercased and joined by "|", so " abc" and "ali " give "ABC|ALI";
    /// Kaydet and Dogrula both build keys here.
    /// </summary>
    private static string Anahtar(string firmaKodu, string kullaniciKodu) =>
        (firmaKodu ?? "").Trim().ToUpperInvariant() + "|" + (kullaniciKodu ?? "").Trim().ToUpperInvariant();

    /// <summary>Online giriş başarılı olunca çağrılır — şifreden PBKDF2 özeti türetilip kaydedilir (düz
    /// şifre asla diske gitmez).</summary>
    public static void Kaydet(string firmaKodu, string kullaniciKodu, string sifre, Kullanici k, int dbTuru, LisansSonuc lisans, HashSet<int>? aktifModuller = null)
    {
        // The 16-byte salt, 100,000 iterations, SHA-256 and 32-byte output must match Dogrula;
        // changing any of them makes every stored record fail verification.
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] hash = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(sifre), salt, 100_000, HashAlgorithmName.SHA256).GetBytes(32);
        // Replaces any earlier record for the same key, so only the latest online login per user
        // is kept.
        Map[Anahtar(firmaKodu, kullaniciKodu)] = new YerelGiris
        {
            FirmaKodu = (firmaKodu ?? "").Trim().ToUpperInvariant(),
            KullaniciKodu = (kullaniciKodu ?? "").Trim(),
            AdSoyad = k.AdSoyad,
            NovaUserId = k.NovaUserId,
            FirmaId = k.FirmaId,
            SubeId = k.SubeId,
            DepoId = k.DepoId,
            DepId = k.DepId,
            GarsonId = k.GarsonId,
            DbTuru = dbTuru,
            Yetki = k.Yetki,
            SifreSalt = Convert.ToBase64String(salt),
            SifreHash = Convert.ToBase64String(hash),
            SonGirisZamani = DateTime.Now,
            LisansAktif = lisans.Aktif,
            LisansDemoMu = lisans.DemoMu,
            LisansBitis = lisans.Bitis,
            LisansDemoBitis = lisans.DemoBitis,
            LisansUyariMesaji = lisans.UyariMesaji ?? "",
            AktifModuller = aktifModuller ?? new()
        };
        // Saves the whole map, not just this record.
        Yaz();
    }

    /// <summary>Offline giriş denemesi — şifre burada düz metin verilir (asla önbelleğe yazılmaz,
    /// yalnızca türetilmiş özet karşılaştırılır); tazelik sınırını aşan kayıt kabul edilmez.</summary>
    public static YerelGiris? Dogrula(string firmaKodu, string kullaniciKodu, string sifre, int tazelikGunSiniri)
    {
        string anahtar = Anahtar(firmaKodu, kullaniciKodu);
        if (!Map.TryGetValue(anahtar, out var kayit))
        {
            TanilaYaz($"BAŞARISIZ [{anahtar}] — önbellekte kayıt yok (bu makine/kullanıcıda hiç online giriş yapılmamış ya da dosya okunamadı, ayrıntı için önceki satıra bak).");
            return null;
        }
        // Age is measured from the last online login: with a limit of 7, a record 7.2 days old is
        // rejected and one 6.9 days old is accepted.
        double gunOnce = (DateTime.Now - kayit.SonGirisZamani).TotalDays;
        if (gunOnce > tazelikGunSiniri)
        {
            TanilaYaz($"BAŞARISIZ [{anahtar}] — kayıt {gunOnce:F1} gün eski (sınır {tazelikGunSiniri} gün), son online giriş: {kayit.SonGirisZamani:yyyy-MM-dd HH:mm}.");
            return null;
        }

        byte[] salt, target;
        // A Base64 decode failure means a damaged record, and it is reported as a failed login
        // instead of an exception.
        try { salt = Convert.FromBase64String(kayit.SifreSalt); target = Convert.FromBase64String(kayit.SifreHash); }
        catch { TanilaYaz($"BAŞARISIZ [{anahtar}] — kayıt bozuk (salt/hash çözülemedi)."); return null; }

        // A null password is hashed as empty, so it simply fails to match.
        byte[] girilen = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(sifre ?? ""), salt, 100_000, HashAlgorithmName.SHA256).GetBytes(32);
        // FixedTimeEquals takes the same time no matter where the bytes first differ.
        if (!CryptographicOperations.FixedTimeEquals(girilen, target))
        {
            TanilaYaz($"BAŞARISIZ [{anahtar}] — şifre uyuşmadı (son online giriş: {kayit.SonGirisZamani:yyyy-MM-dd HH:mm}).");
            return null;
        }

        TanilaYaz($"BAŞARILI [{anahtar}] — offline giriş kabul edildi (son online giriş: {kayit.SonGirisZamani:yyyy-MM-dd HH:mm}).");
        return kayit;
    }

    private static Dictionary<string, YerelGiris> Oku()
    {
        try
        {
            if (File.Exists(Yol))
            {
                string sifreli = File.ReadAllText(Yol);
                string duz = KorumaliVeri.Coz(sifreli);
                // An empty decrypted result falls through to a new empty map.
                if (duz.Length > 0)
                    return JsonSerializer.Deserialize<Dictionary<string, YerelGiris>>(duz) ?? new(StringComparer.OrdinalIgnoreCase);
            }
            else
            {
                TanilaYaz($"Önbellek dosyası hiç yok ({Yol}) — bu makinede/kullanıcıda henüz hiç online giriş yapılmamış.");
            }
        }
        catch (Exception ex) { TanilaYaz($"Önbellek dosyası okunamadı/çözülemedi ({Yol}): {ex.Message}"); }
        return new(StringComparer.OrdinalIgnoreCase);
    }

    private static void Yaz()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Yol)!);
            // Serializes the whole map, passes it through KorumaliVeri.Koru and overwrites the
            // file; errors go only to the diagnostic log.
            File.WriteAllText(Yol, KorumaliVeri.Koru(JsonSerializer.Serialize(Map)));
        }
        catch (Exception ex) { TanilaYaz($"Önbellek dosyası yazılamadı ({Yol}): {ex.Message}"); }
    }
}
