// Stand-in for Microsoft.Data.SqlClient: the work goes to PostgreSQL through Npgsql.
// This file: creates the compatibility objects (UyumNesneleri.sql) once in each database served.
using System.Reflection;
using Npgsql;

namespace Microsoft.Data.SqlClient.Ceviri;

internal static class UyumKurucu
{
    private const string Surum = "SELECT 7";
    private static readonly HashSet<string> Kurulu = new();
    private static string? _betik;

    private static string Betik()
    {
        if (_betik is not null) return _betik;
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Microsoft.Data.SqlClient.Ceviri.UyumNesneleri.sql")
            ?? throw new InvalidOperationException("UyumNesneleri.sql is not embedded.");
        using var r = new StreamReader(s);
        return _betik = r.ReadToEnd();
    }

    /// <summary>A database of this name was made or dropped: check it again on the next connection.</summary>
    public static void Unut(string veritabani)
    {
        lock (Kurulu) Kurulu.RemoveWhere(k => k.EndsWith("/" + veritabani, StringComparison.Ordinal));
        AdSozlugu.Unut(veritabani);
        TabloKatalogu.Unut();
    }

    public static void Kur(NpgsqlConnection pg)
    {
        string anahtar = pg.Host + ":" + pg.Port + "/" + pg.Database;
        lock (Kurulu) if (Kurulu.Contains(anahtar)) return;
        using (var k = new NpgsqlCommand("SELECT prosrc FROM pg_proc WHERE proname = 'tsql_uyum_surum'", pg))
        {
            if (k.ExecuteScalar() is string s && s == Surum)
            {
                lock (Kurulu) Kurulu.Add(anahtar);
                return;
            }
        }
        using (var tx = pg.BeginTransaction())
        {
            using (var kilit = new NpgsqlCommand("SELECT pg_advisory_xact_lock(14331433)", pg, tx)) kilit.ExecuteNonQuery();
            using (var k = new NpgsqlCommand(Betik(), pg, tx)) k.ExecuteNonQuery();
            tx.Commit();
        }
        // pg_type / pg_cast changes take effect in new sessions; pooled ones are dropped.
        NpgsqlConnection.ClearPool(pg);
        lock (Kurulu) Kurulu.Add(anahtar);
        AdSozlugu.Unut(pg.Database);
    }
}
