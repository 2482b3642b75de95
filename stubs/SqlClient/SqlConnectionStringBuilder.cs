// Stand-in for Microsoft.Data.SqlClient (see Microsoft.Data.SqlClient.csproj): the work goes to
// PostgreSQL through Npgsql. This file: the SQL Server connection string and its keys.
using System.Data.Common;
using System.Globalization;

namespace Microsoft.Data.SqlClient;

/// <summary>SQL Server connection string keys, with the synonyms SqlClient accepts.</summary>
public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
{
    private static readonly Dictionary<string, string> Esler = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Data Source"] = "Data Source", ["Server"] = "Data Source", ["Address"] = "Data Source", ["Addr"] = "Data Source",
        ["Network Address"] = "Data Source",
        ["Initial Catalog"] = "Initial Catalog", ["Database"] = "Initial Catalog",
        ["User ID"] = "User ID", ["UID"] = "User ID", ["User"] = "User ID",
        ["Password"] = "Password", ["PWD"] = "Password",
        ["Encrypt"] = "Encrypt",
        ["Trust Server Certificate"] = "Trust Server Certificate", ["TrustServerCertificate"] = "Trust Server Certificate",
        ["Connect Timeout"] = "Connect Timeout", ["Connection Timeout"] = "Connect Timeout", ["Timeout"] = "Connect Timeout",
        ["Application Name"] = "Application Name", ["App"] = "Application Name",
        ["Integrated Security"] = "Integrated Security", ["Trusted_Connection"] = "Integrated Security",
        ["Pooling"] = "Pooling", ["Max Pool Size"] = "Max Pool Size", ["Min Pool Size"] = "Min Pool Size",
        ["MultipleActiveResultSets"] = "MultipleActiveResultSets", ["Command Timeout"] = "Command Timeout",
    };

    public SqlConnectionStringBuilder() { }
    public SqlConnectionStringBuilder(string? connectionString) => ConnectionString = connectionString ?? "";

    private static string Anahtar(string keyword) => Esler.TryGetValue(keyword.Trim(), out var k) ? k : keyword.Trim();

    public override object this[string keyword]
    {
        get => base[Anahtar(keyword)];
        // Unknown keywords pass through Anahtar unchanged and are stored, whereas SqlClient throws
        // ArgumentException for a keyword it does not support.
        set => base[Anahtar(keyword)] = value;
    }

    public override bool ContainsKey(string keyword) => base.ContainsKey(Anahtar(keyword));
    public override bool Remove(string keyword) => base.Remove(Anahtar(keyword));
    public override bool TryGetValue(string keyword, out object value) => base.TryGetValue(Anahtar(keyword), out value!);

    private string Metin(string k) => TryGetValue(k, out var v) ? Convert.ToString(v, CultureInfo.InvariantCulture) ?? "" : "";
    private bool Bayrak(string k, bool vars)
    {
        var s = Metin(k).Trim();
        if (s.Length == 0) return vars;
        return s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("yes", StringComparison.OrdinalIgnoreCase)
            || s.Equals("sspi", StringComparison.OrdinalIgnoreCase) || s.Equals("mandatory", StringComparison.OrdinalIgnoreCase)
            || s.Equals("strict", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// A value that is not an integer silently gives the default here, while SqlClient rejects it
    /// with an exception when the connection string is set.
    /// </summary>
    private int Sayi(string k, int vars) => int.TryParse(Metin(k), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : vars;

    public string DataSource { get => Metin("Data Source"); set => this["Data Source"] = value; }
    public string InitialCatalog { get => Metin("Initial Catalog"); set => this["Initial Catalog"] = value; }
    public string UserID { get => Metin("User ID"); set => this["User ID"] = value; }
    public string Password { get => Metin("Password"); set => this["Password"] = value; }
    public bool TrustServerCertificate { get => Bayrak("Trust Server Certificate", false); set => this["Trust Server Certificate"] = value; }
    public int ConnectTimeout { get => Sayi("Connect Timeout", 15); set => this["Connect Timeout"] = value; }
    public int CommandTimeout { get => Sayi("Command Timeout", 30); set => this["Command Timeout"] = value; }
    public string ApplicationName { get => Metin("Application Name"); set => this["Application Name"] = value; }
    public bool IntegratedSecurity { get => Bayrak("Integrated Security", false); set => this["Integrated Security"] = value; }
    public bool Pooling { get => Bayrak("Pooling", true); set => this["Pooling"] = value; }
    public int MaxPoolSize { get => Sayi("Max Pool Size", 100); set => this["Max Pool Size"] = value; }

    public SqlConnectionEncryptOption Encrypt
    {
        // With no Encrypt key, Parse of an empty string gives Optional, while SqlClient's default
        // is Mandatory.
        get => SqlConnectionEncryptOption.Parse(Metin("Encrypt"));
        set => this["Encrypt"] = value.ToString();
    }
}
