// Stand-in for Microsoft.Data.SqlClient: the work goes to PostgreSQL through Npgsql.
// This file: what the stand-in remembers about a database's tables: the spelling of names as the
// schema script wrote them (PostgreSQL keeps them lower-case), and each table's identity column.
using Npgsql;

namespace Microsoft.Data.SqlClient.Ceviri;

internal static class AdSozlugu
{
    private static readonly Dictionary<string, Dictionary<string, string>> Sozluk = new();

    private static string Anahtar(NpgsqlConnection pg) => pg.Host + ":" + pg.Port + "/" + pg.Database;

    public static void Unut(string? veritabani)
    {
        lock (Sozluk)
            foreach (var k in Sozluk.Keys.Where(k => veritabani is null || k.EndsWith("/" + veritabani, StringComparison.Ordinal)).ToList())
                Sozluk.Remove(k);
    }

    private static Dictionary<string, string> Yukle(NpgsqlConnection pg)
    {
        string a = Anahtar(pg);
        lock (Sozluk) if (Sozluk.TryGetValue(a, out var d)) return d;
        var yeni = new Dictionary<string, string>(StringComparer.Ordinal);
        using (var c = new NpgsqlCommand("SELECT kucuk, ad FROM public.tsql_ad", pg))
        using (var r = c.ExecuteReader())
            while (r.Read()) yeni[r.GetString(0)] = r.GetString(1);
        lock (Sozluk) Sozluk[a] = yeni;
        return yeni;
    }

    /// <summary>The spelling the scripts gave a lower-case name, or null.</summary>
    public static string? Bul(NpgsqlConnection pg, string kucuk)
    {
        try { return Yukle(pg).TryGetValue(kucuk, out var ad) ? ad : null; }
        catch { return null; }
    }

    public static void Ekle(NpgsqlConnection pg, IEnumerable<string> adlar)
    {
        var d = Yukle(pg);
        var yeni = adlar.Where(a => !a.StartsWith("#", StringComparison.Ordinal))
            .GroupBy(a => a.ToLowerInvariant()).Select(g => g.First())
            .Where(a => !d.TryGetValue(a.ToLowerInvariant(), out var v) || v != a).ToList();
        if (yeni.Count == 0) return;
        using (var c = new NpgsqlCommand("INSERT INTO public.tsql_ad (kucuk, ad) SELECT public.tsql_kucuk(x), x FROM unnest($1::text[]) x "
            + "ON CONFLICT (kucuk) DO UPDATE SET ad = EXCLUDED.ad", pg))
        {
            c.Parameters.Add(new NpgsqlParameter { Value = yeni.ToArray() });
            c.ExecuteNonQuery();
        }
        lock (Sozluk) foreach (var a in yeni) d[a.ToLowerInvariant()] = a;
    }
}

/// <summary>A table's identity column and its other columns in order (for INSERT without a column list).</summary>
internal sealed record TabloBilgisi(string? Kimlik, string[] Kolonlar);

internal static class TabloKatalogu
{
    private static readonly Dictionary<string, TabloBilgisi?> Onbellek = new();

    public static void Unut()
    {
        lock (Onbellek) Onbellek.Clear();
    }

    /// <param name="pgAd">The name as written for PostgreSQL ("stok", pg_temp."#x").</param>
    public static TabloBilgisi? Bul(NpgsqlConnection pg, string pgAd, bool gecici)
    {
        string a = pg.Host + ":" + pg.Port + "/" + pg.Database + "/" + pgAd;
        if (!gecici) lock (Onbellek) if (Onbellek.TryGetValue(a, out var b)) return b;
        string? kimlik = null;
        var kolonlar = new List<string>();
        using (var c = new NpgsqlCommand("SELECT attname::text, attidentity <> '' FROM pg_attribute WHERE attrelid = to_regclass($1) "
            + "AND attnum > 0 AND NOT attisdropped ORDER BY attnum", pg))
        {
            c.Parameters.Add(new NpgsqlParameter { Value = pgAd });
            using var r = c.ExecuteReader();
            while (r.Read())
            {
                if (r.GetBoolean(1)) kimlik = r.GetString(0);
                else kolonlar.Add(r.GetString(0));
            }
        }
        var sonuc = kolonlar.Count == 0 && kimlik is null ? null : new TabloBilgisi(kimlik, kolonlar.ToArray());
        if (!gecici && sonuc is not null) lock (Onbellek) Onbellek[a] = sonuc;
        return sonuc;
    }
}
