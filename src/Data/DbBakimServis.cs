using System.Reflection;
using System.Text;
using Microsoft.Data.SqlClient;

namespace ElmeMex.Masaustu.Data;

/// <summary>
/// DB idempotent bakımları: <c>Data/Sql</c> altındaki <c>.sql</c> gömülü kaynakları
/// oturum bağlantısına (veya verilen dizeye) karşı sıralı çalıştırır.
/// </summary>
public static class DbBakimServis
{
    // Gömülü kaynak adlarında Data/Sql klasörünü ayırt eden iz.
    private const string KlasorIzi = ".Data.Sql.";

    /// <summary>Gömülü tüm .sql scriptleri (EmbeddedResource, Data/Sql altı).</summary>
    public static List<Script> Scriptler()
        => Assembly.GetExecutingAssembly()
            .GetManifestResourceNames()
            .Where(n => n.Contains(KlasorIzi, StringComparison.OrdinalIgnoreCase) && n.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
            .Select(n => new Script(n, n[(n.IndexOf(KlasorIzi, StringComparison.OrdinalIgnoreCase) + KlasorIzi.Length)..]))
            .OrderBy(s => s.Ad, StringComparer.OrdinalIgnoreCase)
            .ToList();

    public static string Oku(Script s)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(s.Kaynak)
            ?? throw new InvalidOperationException("Gömülü script bulunamadı: " + s.Kaynak);
        using var sr = new StreamReader(stream);
        return sr.ReadToEnd();
    }

    /// <summary>Bir script'i verilen bağlantıda çalıştırır (oturum dizesi varsayılan; verilen dizeyle merkezî bakım da çalışır). GO ile böler; dönüş = komut adedi.</summary>
    public static int Calistir(Script s, string? dize = null)
    {
        int adet = 0;
        using var c = DbBaglanti.Ac(dize ?? Auth.Oturum.Dize);
        foreach (var parti in GoBol(Oku(s)))
        {
            using var cmd = new SqlCommand(parti, c) { CommandTimeout = 120 };
            cmd.ExecuteNonQuery();
            adet++;
        }
        return adet;
    }

    /// <summary>T-SQL <c>GO</c> ayraçlarını satır başı (büyük/küçük harf duyarsız) ile böler.</summary>
    public static IEnumerable<string> GoBol(string sql)
    {
        var buf = new StringBuilder();
        foreach (var satir in sql.Replace("\r\n", "\n").Split('\n'))
        {
            if (satir.Trim().Equals("GO", StringComparison.OrdinalIgnoreCase))
            {
                if (buf.ToString().Trim().Length > 0) yield return buf.ToString();
                buf.Clear();
            }
            else buf.AppendLine(satir);
        }
        if (buf.ToString().Trim().Length > 0) yield return buf.ToString();
    }

    /// <summary>Bakım sonrası izleme: bu çalıştırmayı NOVA_DBBAKIM'e yazar.</summary>
    public static void BakimKaydet(int basarili, int hatali, string? dize = null)
    {
        const string sql = "INSERT INTO NOVA_DBBAKIM (SURUM, USERID, BASARILI, HATALI) VALUES (@S, @U, @B, @H)";
        try { SpHelper.SorguCalistir(dize ?? Auth.Oturum.Dize, sql,
                ("@S", "2.86"), ("@U", Auth.Oturum.Kullanici?.NovaUserId),
                ("@B", basarili), ("@H", hatali)); }
        catch { /* izleme yazımı başarısızsa bakımın sonucu bozulmasın */ }
    }

    /// <summary>Tüm script'leri sırayla; hata script başına yutulur (idempotent; biri patlarsa diğeri koşar).</summary>
    public static (int basarili, int hatali) TumunuCalistir(string dize)
    {
        int ok = 0, hatali = 0;
        foreach (var s in Scriptler())
        { try { Calistir(s, dize); ok++; } catch { hatali++; } }
        BakimKaydet(ok, hatali, dize);
        return (ok, hatali);
    }

    /// <summary>NOVA_DBBAKIM'den son bakımın özeti ("v2.88 — 18.05.2026 14:23"); tablo/kayıt yoksa null.</summary>
    public static string? SonBakim()
    {
        try
        {
            var t = SpHelper.SorguTablo("SELECT TOP 1 SURUM, TARIH FROM NOVA_DBBAKIM WITH (NOLOCK) ORDER BY BAKIMID DESC");
            return t.Rows.Count == 0 ? null : $"v{t.Rows[0]["SURUM"]} — {Convert.ToDateTime(t.Rows[0]["TARIH"]):dd.MM.yyyy HH:mm}";
        }
        catch { return null; }
    }

    public sealed record Script(string Kaynak, string Ad);

    /// <summary>
    /// Aktif oturumun bağlı olduğu sunucu ve veritabanını özetler.
    /// </summary>
    public static string BagliDb()
    {
        try
        {
            var b = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(Auth.Oturum.Dize);
            return (Auth.Oturum.DbTuru == 1 ? "Merkez (Azure)" : b.DataSource) + "  ·  " + b.InitialCatalog;
        }
        catch { return "(bağlantı çözümlenemedi)"; }
    }
}
