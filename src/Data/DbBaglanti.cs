using Microsoft.Data.SqlClient;

namespace ElmeMex.Masaustu.Data;

/// <summary>SQL Server bağlantı dizeleri (merkez ve yerel/şube).</summary>
public static class DbBaglanti
{
    /// <summary>Nova SQL monitöründe uygulama olarak görünsün diye atanır.</summary>
    public const string UygulamaAdi = "CyvoDor.exe";

    /// <summary>Merkez Azure SQL (sabit — kurulum gerektirmez). Veritabanı = verilen kod (lisans/portal), yoksa varsayılan.</summary>
    public static string MerkezDizesi() => MerkezDizesi(null);
    public static string MerkezDizesi(string veritabani)
    {
        var m = Config.Merkez;
        var b = new SqlConnectionStringBuilder
        {
            DataSource = $"tcp:{m.Server},{m.Port}",
            InitialCatalog = string.IsNullOrWhiteSpace(veritabani) ? m.Database : veritabani.Trim(),
            UserID = m.User,
            Password = m.Password,
            Encrypt = SqlConnectionEncryptOption.Mandatory,
            TrustServerCertificate = false,
            ConnectTimeout = 30,
            ApplicationName = UygulamaAdi
        };
        return b.ConnectionString;
    }

    /// <summary>Yerel/şube SQL bağlantı dizesi (CA\SQLEXPRESS gibi instance adları korunur).</summary>
    public static string YerelDizesi(string yerelSql, string db, string user, string pass)
    {
        // Sihirbaz sunucuyu "tcp:SUNUCU,PORT" olarak kaydediyor olabilir — SqlConnectionStringBuilder
        // DataSource'taki "tcp:" önekini TCP diye tanımaz ve yerel (Named Pipes) sanıp
        // "A network-related or instance-specific error..." atıyordu. Saf ad + ,PORT'u ayıkla.
        string sunucu = (yerelSql ?? "").Trim();
        if (sunucu.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase)) sunucu = sunucu[4..].Trim();
        int? port = null;
        var m = sunucu.Split(',');
        if (m.Length == 2 && int.TryParse(m[1].Trim(), out var p))
        {
            sunucu = m[0].Trim();
            port = p;
        }

        // Port verilmişse o porta, değilse 1433'e; instance adı varken ise (\ içeriyor ve port ayrı belirtilmemiş) port eklenmez.
        string dataSource = sunucu.Contains('\\') && port is null ? "tcp:" + sunucu : $"tcp:{sunucu},{port ?? 1433}";
        var b = new SqlConnectionStringBuilder
        {
            DataSource = dataSource,
            InitialCatalog = db,
            UserID = user,
            Password = pass,
            Encrypt = SqlConnectionEncryptOption.Mandatory,
            TrustServerCertificate = true,
            ConnectTimeout = 30,
            ApplicationName = UygulamaAdi
        };
        return b.ConnectionString;
    }

    /// <summary>Giriş (login) adımı için: uzak-erişim (<see cref="FirmaBaglanti.UzakSql"/>) varsa ve dış IP tespit edilip
    /// uzak adın host'undan farklıysa uzak ad, değilse yerel ad kullanılır.</summary>
    public static string YerelLoginDizesi(FirmaBaglanti fb)
    {
        var uzak = (fb.UzakSql ?? "").Trim();
        if (uzak.Length == 0) return YerelDizesi(fb.YerelSql, fb.YerelDb, fb.YerelUser, fb.YerelPass);
        var uzakHost = UzakSqlHost(uzak);
        var disIp = DisIpServis.Tespit();
        var uzakta = disIp is not null && !string.Equals(disIp, uzakHost, StringComparison.OrdinalIgnoreCase);
        return YerelDizesi(uzakta ? uzak : fb.YerelSql, fb.YerelDb, fb.YerelUser, fb.YerelPass);
    }

    /// <summary>"tcp:host,port" → "host".</summary>
    private static string UzakSqlHost(string uzakSql)
    {
        var s = uzakSql.Trim();
        if (s.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase)) s = s[4..].Trim();
        var p = s.IndexOf(',');
        return p < 0 ? s : s[..p].Trim();
    }

    public static SqlConnection Ac(string dize)
    {
        var c = new SqlConnection(dize);
        c.Open();
        return c;
    }
}
