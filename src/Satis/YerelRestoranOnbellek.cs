/*
 * Saves and loads one snapshot of restaurant data for each firm as a protected JSON file:
 * departments, tables, waiters, menu groups and products, open tables with their lines, templates
 * and printer target maps. Each save replaces the previous snapshot completely. Getir returns null
 * when the file is missing, decodes to blank text or fails to read or parse, so callers must
 * handle having no snapshot.
 */
using System.Text.Json;
using ElmeMex.Masaustu.Data;
namespace ElmeMex.Masaustu.Satis;
public sealed class AcikMasaOnbellek
{
    public int MasaId, FisCounter;
    public AdisyonBaslik? Baslik;
    public List<AdisyonSatir> Satirlar = new();
}
public sealed class YerelRestoranSnapshot
{
    public DateTime SnapshotZamani;
    public List<DepartmanTanim> Departmanlar = new();
    public List<MasaTanim> Masalar = new();
    public List<GarsonTanim> Garsonlar = new();
    public List<MenuGrupTanim> MenuGruplari = new();
    public Dictionary<int, List<MenuUrunOzet>> UrunlerGrupBazli = new();
    public List<MenuUrunOzet> TumUrunler = new();
    public List<AcikMasaOnbellek> AcikMasalar = new();
    public Dictionary<string, string> Sablonlar = new();
    public Dictionary<int, List<string>> UrunYaziciHedefleri = new();
    public Dictionary<int, List<int>> UrunYaziciNoktalari = new();
    public Dictionary<int, string> NoktaYaziciAdlari = new();
    public Dictionary<string, string> DepNoktaHedefleri = new();
    public Dictionary<string, List<string>> DepYaziciHedefleri = new();
}
public static class YerelRestoranOnbellek
{
    static string Yol(int firmaId) => Path.Combine(
  Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyvoDor", $"restoran_onbellek_{firmaId}.dat");
    /// <summary>
    /// Needed because the snapshot classes expose public fields rather than properties.
    /// </summary>
    static readonly JsonSerializerOptions JsonAyar = new() { IncludeFields = true };
    public static void Kaydet(int firmaId, YerelRestoranSnapshot s)
    {
        try
        {
            var yol = Yol(firmaId);
            Directory.CreateDirectory(Path.GetDirectoryName(yol)!);
            // The time is stamped on the caller's own object before the write, so it changes even
            // if the write then fails.
            s.SnapshotZamani = DateTime.Now;
            File.WriteAllText(yol, KorumaliVeri.Koru(JsonSerializer.Serialize(s, JsonAyar)));
        }
        catch { }
    }

    public static YerelRestoranSnapshot? Getir(int firmaId)
    {
        try
        {
            var yol = Yol(firmaId);
            if (!File.Exists(yol)) return null;
            var ham = KorumaliVeri.Coz(File.ReadAllText(yol));
            if (string.IsNullOrWhiteSpace(ham)) return null;
            // A file holding the JSON literal null also yields null here.
            return JsonSerializer.Deserialize<YerelRestoranSnapshot>(ham, JsonAyar);
        }
        catch { return null; }
    }
}
