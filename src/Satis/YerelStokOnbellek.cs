/*
 * Caches stock records for each firm, keyed by StokId, in a static dictionary. Each firm's records
 * are loaded from a plain JSON file on first use and kept for the rest of the process, so later
 * reads never go back to disk. Ekle and Basla update memory and then rewrite the whole file, while
 * EkleTopluBellek changes only memory until Kaydet is called. When a StokId is repeated, the later
 * record replaces the earlier one.
 */
using System.Text.Json;

namespace ElmeMex.Masaustu.Satis;

public static class YerelStokOnbellek
{
    static string Yol(int firmaId) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CyvoDor", $"stok_onbellek_{firmaId}.json");

    private static readonly Dictionary<int, Dictionary<int, StokBilgi>> _map = new();

    /// <summary>
    /// The result is cached even when the file was missing or unreadable, so an empty dictionary
    /// stays in use and a file created later is not read.
    /// </summary>
    private static Dictionary<int, StokBilgi> Firma(int firmaId)
    {
        if (_map.TryGetValue(firmaId, out var d)) return d;
        d = Oku(firmaId);
        _map[firmaId] = d;
        return d;
    }

    /// <summary>
    /// Merges the seed into whatever is already cached instead of clearing it, so stocks absent
    /// from tohum remain.
    /// </summary>
    public static void Basla(int firmaId, IEnumerable<StokBilgi> tohum)
    {
        var d = Firma(firmaId);
        foreach (var s in tohum) d[s.StokId] = s;
        Yaz(firmaId, d);
    }

    public static void Ekle(int firmaId, StokBilgi stok)
    {
        var d = Firma(firmaId);
        d[stok.StokId] = stok;
        Yaz(firmaId, d);
    }

    /// <summary>Bellegi gunceller ama diske yazmaz.</summary>
    public static void EkleTopluBellek(int firmaId, IEnumerable<StokBilgi> stoklar)
    {
        var d = Firma(firmaId);
        foreach (var s in stoklar) d[s.StokId] = s;
    }

    public static void Kaydet(int firmaId) => Yaz(firmaId, Firma(firmaId));

    /// <summary>
    /// A linear, case-insensitive scan; with duplicate barcodes, the first match in dictionary
    /// order wins.
    /// </summary>
    public static StokBilgi? BarkodBul(int firmaId, string barkod) =>
        Firma(firmaId).Values.FirstOrDefault(s => s.Barkod.Equals(barkod, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A blank term returns nothing rather than every stock; otherwise a substring match on name or
    /// barcode, capped at 200 results.
    /// </summary>
    public static List<StokBilgi> Ara(int firmaId, string terim)
    {
        if (string.IsNullOrWhiteSpace(terim)) return new();
        return Firma(firmaId).Values
            .Where(s => s.Adi.Contains(terim, StringComparison.OrdinalIgnoreCase)
                     || s.Barkod.Contains(terim, StringComparison.OrdinalIgnoreCase))
            .Take(200)
            .ToList();
    }

    private static Dictionary<int, StokBilgi> Oku(int firmaId)
    {
        try
        {
            var yol = Yol(firmaId);
            if (File.Exists(yol))
            {
                var liste = JsonSerializer.Deserialize<List<StokBilgi>>(File.ReadAllText(yol));
                // ToDictionary throws on a repeated StokId in the file; the catch then leaves the
                // firm with an empty cache.
                if (liste != null) return liste.ToDictionary(s => s.StokId);
            }
        }
        catch { }
        return new Dictionary<int, StokBilgi>();
    }

    private static void Yaz(int firmaId, Dictionary<int, StokBilgi> d)
    {
        try
        {
            var yol = Yol(firmaId);
            Directory.CreateDirectory(Path.GetDirectoryName(yol)!);
            // Only the values are written as a list, and the keys are rebuilt from StokId on read.
            File.WriteAllText(yol, JsonSerializer.Serialize(d.Values.ToList()));
        }
        catch { }
    }
}
