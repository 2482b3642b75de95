/*
 * Keeps string settings in a dictionary that is read from a JSON file under the user's
 * ApplicationData folder on first access and rewritten in full after every change. The typed
 * getters parse the stored string and return the caller's default when the key is missing or
 * unparseable. The numeric Yaz overloads format with the invariant culture, so Cift reads those
 * values back the same way.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace ElmeMex.Masaustu.Data;

/// <summary>
/// Basit anahtar/değer ayar deposu — AppData altındaki <c>ayarlar.json</c> dosyasında tutulur,
/// ilk erişimde belleğe okunur ve her yazımda dosyaya kaydedilir.
/// </summary>
public static class Ayarlar
{
    /// <summary>
    /// Stays null until the first access through Map, which fills it once from the file; every
    /// later read and write goes through this same instance.
    /// </summary>
    private static Dictionary<string, string>? _map;

    /// <summary>Anahtarın değeri; yoksa null.</summary>
    public static string? Al(string anahtar) =>
        Map.TryGetValue(anahtar, out var v) ? v : null;

    /// <summary>
    /// Parses with NumberStyles.Any and the invariant culture, so "3.5" gives 3.5. A missing key
    /// makes Al return null, TryParse fails and vars is returned.
    /// </summary>
    public static double Cift(string anahtar, double vars) =>
        double.TryParse(Al(anahtar), NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : vars;

    /// <summary>
    /// A null or non-numeric stored value makes TryParse fail, so the caller gets vars.
    /// </summary>
    public static int Tam(string anahtar, int vars) =>
        int.TryParse(Al(anahtar), out var v) ? v : vars;

    /// <summary>Değeri yazar ve dosyaya kaydeder.</summary>
    public static void Yaz(string anahtar, string deger)
    {
        Map[anahtar] = deger;
        // The whole dictionary is saved on each write, not only the changed key.
        Kaydet();
    }

    public static void Yaz(string anahtar, double deger) => Yaz(anahtar, deger.ToString(CultureInfo.InvariantCulture));
    public static void Yaz(string anahtar, int deger) => Yaz(anahtar, deger.ToString(CultureInfo.InvariantCulture));

    public static void Sil(string anahtar)
    {
        // The file is rewritten only when the key actually existed.
        if (Map.Remove(anahtar)) Kaydet();
    }

    // ---- iç: bellek ön belleği + JSON dosyası

    static Dictionary<string, string> Map => _map ??= Oku();

    /// <summary>
    /// When the file is missing or cannot be parsed, the exception is swallowed and an empty
    /// case-insensitive dictionary is used. Settings then start fresh.
    /// </summary>
    static Dictionary<string, string> Oku()
    {
        try { if (File.Exists(Yol)) return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Yol)) ?? new(StringComparer.OrdinalIgnoreCase); }
        catch { }
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    static void Kaydet()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Yol)!);
            var json = JsonSerializer.Serialize(Map, new JsonSerializerOptions { WriteIndented = true });
            // The JSON is written to a .tmp sibling first and then moved over the target with
            // overwrite. An interrupted write leaves the previous file intact, and any failure is
            // swallowed while the in-memory value remains.
            var tmp = Yol + ".tmp"; File.WriteAllText(tmp, json); File.Move(tmp, Yol, true);
        }
        catch { }
    }

    static readonly string Yol = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyvoDor", "ayarlar.json");
}
