/*
 * Keeps a queue of completed sales for each firm that are waiting to be sent, in a protected file
 * under application data. Each call reads the full list, changes it and rewrites the file, and
 * nothing is cached between calls. Read failures give an empty list and write failures are
 * ignored. YerelSatis uses init properties, so the default JSON options are enough here, unlike
 * the field-based adisyon queue.
 */
using System.Text.Json;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis;

public sealed class YerelSatis
{
    /// <summary>
    /// Not assigned automatically; the caller must supply a distinct value, because Sil removes
    /// every entry that shares it.
    /// </summary>
    public Guid Id { get; init; }
    public DateTime Tarih { get; init; }
    public int FirmaId { get; init; }
    public decimal Net { get; init; }
    public decimal Brut { get; init; }
    public int IslemTipi { get; init; }
    public decimal Nakit { get; init; }
    public decimal Karti { get; init; }
    public decimal Acik { get; init; }
    public decimal IndOran { get; init; }
    public decimal IndTutar { get; init; }
    public int CariId { get; init; }
    public int FiyatKademe { get; init; }
    public uint OkcFisNo { get; init; }
    public string YetkiliKodu { get; init; } = "";
    public List<SepetSatir> Sepet { get; init; } = new();
    public List<SatisOdemeRow> Kalemler { get; init; } = new();
}

public static class YerelSatisKuyrugu
{
    static string Yol(int firmaId) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CyvoDor", $"offline_satis_{firmaId}.dat");

    public static void Ekle(YerelSatis kayit)
    {
        var liste = Oku(kayit.FirmaId);
        liste.Add(kayit);
        Yaz(kayit.FirmaId, liste);
    }

    /// <summary>
    /// Oldest sale first, ordered by Tarih, with equal dates keeping file order.
    /// </summary>
    public static List<YerelSatis> Listele(int firmaId) => Oku(firmaId).OrderBy(x => x.Tarih).ToList();

    public static int Sayi(int firmaId) => Oku(firmaId).Count;

    public static void Sil(int firmaId, Guid id)
    {
        var liste = Oku(firmaId);
        // The file is rewritten only when at least one entry matched.
        if (liste.RemoveAll(x => x.Id == id) > 0) Yaz(firmaId, liste);
    }

    private static List<YerelSatis> Oku(int firmaId)
    {
        try
        {
            var yol = Yol(firmaId);
            if (!File.Exists(yol)) return new();
            var ham = KorumaliVeri.Coz(File.ReadAllText(yol));
            if (string.IsNullOrWhiteSpace(ham)) return new();
            return JsonSerializer.Deserialize<List<YerelSatis>>(ham) ?? new();
        }
        catch { return new(); }
    }

    private static void Yaz(int firmaId, List<YerelSatis> liste)
    {
        try
        {
            var yol = Yol(firmaId);
            Directory.CreateDirectory(Path.GetDirectoryName(yol)!);
            File.WriteAllText(yol, KorumaliVeri.Koru(JsonSerializer.Serialize(liste)));
        }
        catch { }
    }
}
