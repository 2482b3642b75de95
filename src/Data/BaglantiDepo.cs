/*
 * Keeps one FirmaBaglanti per company code in a dictionary that is loaded lazily from a file under
 * ApplicationData. The file text is passed through KorumaliVeri.Coz on read and KorumaliVeri.Koru
 * on write. Company codes are normalized by Anahtar before every lookup and store, and each Kaydet
 * rewrites the whole dictionary.
 */
using System.IO;
using System.Text.Json;

namespace ElmeMex.Masaustu.Data;

/// <summary>Bir firma için veri tabanı bağlantı bilgileri.</summary>
public sealed class FirmaBaglanti
{
    public int DbTuru { get; set; }
    public string YerelSql { get; set; } = "";
    public string YerelDb { get; set; } = "";
    public string YerelUser { get; set; } = "";
    public string YerelPass { get; set; } = "";
    public string UzakSql { get; set; } = "";
}

/// <summary>Firma kodu → <see cref="FirmaBaglanti"/> deposu; AppData altındaki korumalı
/// <c>baglantilar.dat</c> dosyasında tutulur.</summary>
public static class BaglantiDepo
{
    /// <summary>
    /// Null until Map first calls Oku; after that all lookups share this instance.
    /// </summary>
    private static Dictionary<string, FirmaBaglanti>? _map;

    static Dictionary<string, FirmaBaglanti> Map => _map ??= Oku();

    /// <summary>
    /// A missing file, an empty decoded text or a parse error all yield an empty case-insensitive
    /// dictionary, because exceptions are swallowed.
    /// </summary>
    static Dictionary<string, FirmaBaglanti> Oku()
    {
        try
        {
            if (File.Exists(Yol))
            {
                var json = KorumaliVeri.Coz(File.ReadAllText(Yol));
                // An empty result from Coz is treated as no stored data rather than handed to the
                // JSON parser.
                if (json.Length > 0)
                    return JsonSerializer.Deserialize<Dictionary<string, FirmaBaglanti>>(json) ?? new(StringComparer.OrdinalIgnoreCase);
            }
        }
        catch { }
        return new Dictionary<string, FirmaBaglanti>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Firmanın kayıtlı bağlantısı; yoksa null.</summary>
    public static FirmaBaglanti? Al(string firmaKodu)
        => Map.TryGetValue(Anahtar(firmaKodu), out var b) ? b : null;

    /// <summary>Bağlantıyı bellekte günceller ve tüm depoyu korumalı olarak dosyaya yazar.</summary>
    public static void Kaydet(string firmaKodu, FirmaBaglanti bilgi)
    {
        // The stored object is the caller's instance, so later changes to it show up in memory
        // before the next save.
        Map[Anahtar(firmaKodu)] = bilgi;
        // Directory creation and write errors are swallowed, so the new entry lives only in memory
        // if saving fails.
        try { Directory.CreateDirectory(Path.GetDirectoryName(Yol)!); File.WriteAllText(Yol, KorumaliVeri.Koru(JsonSerializer.Serialize(Map))); }
        catch { }
    }

    /// <summary>
    /// Trims and upper-cases with the invariant culture, so " ab1 " and "AB1" map to the same key.
    /// A null code becomes the empty key.
    /// </summary>
    static string Anahtar(string firmaKodu) => (firmaKodu ?? "").Trim().ToUpperInvariant();
    static readonly string Yol = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyvoDor", "baglantilar.dat");
}
