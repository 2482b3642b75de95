/*
 * Each firm's record is loaded once from plain JSON into a static map and reused afterwards.
 * Setters replace parts of that cached object and then rewrite the entire file, while getters only
 * read memory. Missing or unreadable files start as an empty record, and write errors are ignored.
 */
using System.Text.Json;

namespace ElmeMex.Masaustu.Satis;

/// <summary>Tus menusu icin grup tanimlari ve grup->urun listesi yerel kaydi.</summary>
public static class YerelTusOnbellek
{
    static string Yol(int firmaId) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CyvoDor", $"tus_onbellek_{firmaId}.json");

    private static readonly Dictionary<int, Veri> _map = new();

    private static Veri Firma(int firmaId)
    {
        if (_map.TryGetValue(firmaId, out var v)) return v;
        v = Oku(firmaId);
        _map[firmaId] = v;
        return v;
    }

    public static void GruplariKaydet(int firmaId, List<TusGrup> gruplar)
    {
        var v = Firma(firmaId);
        // Stores the caller's list itself, so later changes the caller makes to that list alter
        // the cache without a disk write.
        v.Gruplar = gruplar;
        Yaz(firmaId, v);
    }

    /// <summary>
    /// Returns the cached list, not a copy.
    /// </summary>
    public static List<TusGrup> GruplariGetir(int firmaId) => Firma(firmaId).Gruplar;

    public static void GrupUrunleriKaydet(int firmaId, int grupId, List<StokBilgi> urunler)
    {
        var v = Firma(firmaId);
        // Replaces only this group's products; other groups keep theirs.
        v.GrupUrunleri[grupId] = urunler;
        Yaz(firmaId, v);
    }

    public static List<StokBilgi> GrupUrunleriGetir(int firmaId, int grupId) =>
        Firma(firmaId).GrupUrunleri.TryGetValue(grupId, out var u) ? u : new();

    /// <summary>
    /// Replaces both groups and the whole group-to-product map at once, dropping any group missing
    /// from grupUrunleri.
    /// </summary>
    public static void Kaydet(int firmaId, List<TusGrup> gruplar, Dictionary<int, List<StokBilgi>> grupUrunleri)
    {
        var v = Firma(firmaId);
        v.Gruplar = gruplar;
        v.GrupUrunleri = grupUrunleri;
        Yaz(firmaId, v);
    }

    private static Veri Oku(int firmaId)
    {
        try
        {
            var yol = Yol(firmaId);
            if (File.Exists(yol))
            {
                var v = JsonSerializer.Deserialize<Veri>(File.ReadAllText(yol));
                if (v != null) return v;
            }
        }
        catch { }
        return new Veri();
    }

    private static void Yaz(int firmaId, Veri v)
    {
        try
        {
            var yol = Yol(firmaId);
            Directory.CreateDirectory(Path.GetDirectoryName(yol)!);
            File.WriteAllText(yol, JsonSerializer.Serialize(v));
        }
        catch { }
    }

    /// <summary>
    /// Uses properties, so the default JSON options serialize it without IncludeFields.
    /// </summary>
    private sealed class Veri
    {
        public List<TusGrup> Gruplar { get; set; } = new();
        public Dictionary<int, List<StokBilgi>> GrupUrunleri { get; set; } = new();
    }
}
