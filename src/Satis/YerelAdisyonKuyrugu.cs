/*
 * Keeps a queue of pending adisyon operations for each firm in a protected file under the user's
 * application data folder. Every public method reads the whole list from disk, changes it in
 * memory and writes all of it back, so nothing is held between calls. Any read error, a missing
 * file or blank decoded text gives an empty list, and write errors are swallowed, so an unreadable
 * file behaves like an empty queue.
 */
using System.Text.Json;
using ElmeMex.Masaustu.Data;
namespace ElmeMex.Masaustu.Satis;
public sealed class YerelAdisyonIslem
{
    /// <summary>
    /// Set on construction; when an entry is read back, the stored value replaces the new one.
    /// </summary>
    public Guid Id = Guid.NewGuid();
    public DateTime Zaman;
    public int FirmaId, FisCounter, MasaId, StokId, SilinecekCounter;
    public decimal Adet;
    public bool Ikram, Zayi;
    public string GarsonKodu = "";
    public int? KisiNo;
    public Guid? YerelGeciciId;
    public string Tur = "";
    public List<SatisOdemeRow> Kalemler = new();
    public string AdisyonTuru = "SATIS";
}
public static class YerelAdisyonKuyrugu
{
    static string Yol(int firmaId) => Path.Combine(
  Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyvoDor", $"offline_adisyon_{firmaId}.dat");
    /// <summary>
    /// YerelAdisyonIslem uses public fields, so without IncludeFields those fields would be left
    /// out of serialization.
    /// </summary>
    static readonly JsonSerializerOptions JsonAyar = new() { IncludeFields = true };
    public static void Ekle(YerelAdisyonIslem islem)
    {
        var liste = Oku(islem.FirmaId);
        liste.Add(islem);
        Yaz(islem.FirmaId, liste);
    }

    /// <summary>
    /// Sorted by Zaman so entries come back in recording order; OrderBy is stable, so equal times
    /// keep file order.
    /// </summary>
    public static List<YerelAdisyonIslem> Listele(int firmaId) => [.. Oku(firmaId).OrderBy(x => x.Zaman)];

    public static bool IptalEt(int firmaId, Guid yerelGeciciId)
    {
        var liste = Oku(firmaId);
        // Only SATIR_EKLE entries with this temporary id are removed; when none match, the file is
        // left untouched and false is returned.
        var n = liste.RemoveAll(x => x.Tur == "SATIR_EKLE" && x.YerelGeciciId == yerelGeciciId);
        if (n > 0) Yaz(firmaId, liste);
        return n > 0;
    }

    public static void Sil(int firmaId, Guid id)
    {
        var liste = Oku(firmaId);
        if (liste.RemoveAll(x => x.Id == id) > 0) Yaz(firmaId, liste);
    }

    /// <summary>
    /// The callback changes the copy just read from disk, and then the whole list is rewritten; an
    /// unknown id skips both the callback and the write.
    /// </summary>
    public static void Guncelle(int firmaId, Guid id, Action<YerelAdisyonIslem> degistir)
    {
        var liste = Oku(firmaId);
        var i = liste.FirstOrDefault(x => x.Id == id);
        if (i == null) return;
        degistir(i);
        Yaz(firmaId, liste);
    }

    public static int Sayi(int firmaId) => Oku(firmaId).Count;

    private static List<YerelAdisyonIslem> Oku(int firmaId)
    {
        try
        {
            var yol = Yol(firmaId);
            if (!File.Exists(yol)) return new();
            var ham = KorumaliVeri.Coz(File.ReadAllText(yol));
            if (string.IsNullOrWhiteSpace(ham)) return new();
            return JsonSerializer.Deserialize<List<YerelAdisyonIslem>>(ham, JsonAyar) ?? new();
        }
        catch { return new(); }
    }

    private static void Yaz(int firmaId, List<YerelAdisyonIslem> liste)
    {
        try
        {
            var yol = Yol(firmaId);
            Directory.CreateDirectory(Path.GetDirectoryName(yol)!);
            File.WriteAllText(yol, KorumaliVeri.Koru(JsonSerializer.Serialize(liste, JsonAyar)));
        }
        catch { }
    }
}
