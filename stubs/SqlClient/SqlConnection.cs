// Stand-in for Microsoft.Data.SqlClient (see Microsoft.Data.SqlClient.csproj): the work goes to
// PostgreSQL through Npgsql. This file: the connection. Data Source gives host and port
// ("tcp:host,port", "host,port", "host\instance", "host"; port 1433 by default), Initial Catalog
// the database (lower-case in PostgreSQL; "master" is PostgreSQL's "postgres"). User and password
// are not checked: the server trusts local connections (stubs/pg-baslat.sh) and the stand-in signs
// in as postgres.
using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.SqlClient.Ceviri;
using Npgsql;

namespace Microsoft.Data.SqlClient;

public sealed class SqlConnection : DbConnection
{
    static SqlConnection()
    {
        // DateTime values go as timestamp (without time zone), as datetime columns hold them.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
    }

    private string _dize = "";
    private NpgsqlConnection? _pg;
    private string _veritabani = "";

    public SqlConnection() { }
    public SqlConnection(string connectionString) => _dize = connectionString ?? "";

    [System.Diagnostics.CodeAnalysis.AllowNull]
    public override string ConnectionString
    {
        get => _dize;
        set
        {
            if (_pg is not null) throw new InvalidOperationException("Not allowed to change the 'ConnectionString' property. The connection's current state is open.");
            _dize = value ?? "";
        }
    }

    public override string Database => _pg is not null ? _veritabani : new SqlConnectionStringBuilder(_dize).InitialCatalog;
    public override string DataSource => new SqlConnectionStringBuilder(_dize).DataSource;
    /// <summary>
    /// The version is fixed and never read from the server, while SqlClient reports the version the
    /// server sends.
    /// </summary>
    public override string ServerVersion => "16.00.1000";
    public override ConnectionState State => _pg is null ? ConnectionState.Closed : ConnectionState.Open;
    public override int ConnectionTimeout => new SqlConnectionStringBuilder(_dize).ConnectTimeout;

    // ---- state the executor keeps on the connection (as SQL Server keeps it on the session) ----
    internal NpgsqlConnection Pg => _pg ?? throw new InvalidOperationException("ExecuteReader requires an open and available Connection. The connection's current state is closed.");
    internal NpgsqlTransaction? PgTran;
    /// <summary>@@TRANCOUNT.</summary>
    internal int TranSayac;
    /// <summary>The SqlTransaction the program began, if the open transaction is its.</summary>
    internal SqlTransaction? DisTran;
    internal bool XactAbort;
    internal decimal? SonKimlik;

    internal static (string host, int port) SunucuCoz(string dataSource)
    {
        string s = (dataSource ?? "").Trim();
        if (s.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase)) s = s.Substring(4).Trim();
        int port = 1433;
        int v = s.IndexOf(',');
        if (v >= 0)
        {
            int.TryParse(s.Substring(v + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out port);
            s = s.Substring(0, v).Trim();
        }
        int ters = s.IndexOf('\\');
        if (ters >= 0) s = s.Substring(0, ters);
        if (s is "" or "." or "(local)" or "(localdb)" or "localhost") s = "127.0.0.1";
        return (s, port == 0 ? 1433 : port);
    }

    internal static string PgVeritabani(string katalog)
    {
        string k = (katalog ?? "").Trim().Trim('[', ']');
        return k.Length == 0 || k.Equals("master", StringComparison.OrdinalIgnoreCase) ? "postgres" : k.ToLowerInvariant();
    }

    internal string PgDizesi(string veritabani)
    {
        var b = new SqlConnectionStringBuilder(_dize);
        var (host, port) = SunucuCoz(b.DataSource);
        var n = new NpgsqlConnectionStringBuilder
        {
            Host = host,
            Port = port,
            Database = veritabani,
            Username = "postgres",
            Timeout = Math.Max(1, Math.Min(b.ConnectTimeout, 1024)),
            CommandTimeout = 0,
            Pooling = b.Pooling,
            MaxPoolSize = Math.Max(b.MaxPoolSize, 10),
            IncludeErrorDetail = true,
            Enlist = false,
        };
        return n.ConnectionString;
    }

    public override void Open()
    {
        if (_pg is not null) throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
        Ac(PgVeritabani(new SqlConnectionStringBuilder(_dize).InitialCatalog));
    }

    private void Ac(string veritabani)
    {
        var pg = new NpgsqlConnection(PgDizesi(veritabani));
        try { pg.Open(); }
        catch (Exception ex)
        {
            pg.Dispose();
            throw HataCevirici.Baglanti(ex, veritabani, DataSource);
        }
        try { UyumKurucu.Kur(pg); }
        catch (Exception ex)
        {
            pg.Dispose();
            throw HataCevirici.Cevir(ex);
        }
        _pg = pg;
        _veritabani = veritabani;
        PgTran = null;
        TranSayac = 0;
        DisTran = null;
        XactAbort = false;
        SonKimlik = null;
    }

    /// <summary>USE [db]: the session moves to another database.</summary>
    public override void ChangeDatabase(string databaseName)
    {
        if (TranSayac > 0) throw new SqlException("USE cannot be run inside a transaction.", 226);
        string hedef = PgVeritabani(databaseName);
        if (_pg is not null && hedef == _veritabani) return;
        // The old PostgreSQL session is disposed and a new one opened, so its temporary tables and
        // session settings are lost, whereas USE in SQL Server keeps the same session.
        _pg?.Dispose();
        _pg = null;
        Ac(hedef);
    }

    public override void Close()
    {
        if (_pg is null) return;
        try { PgTran?.Dispose(); } catch { }
        PgTran = null;
        TranSayac = 0;
        DisTran = null;
        _pg.Dispose();
        _pg = null;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) Close();
        base.Dispose(disposing);
    }

    public new SqlTransaction BeginTransaction() => BeginTransaction(IsolationLevel.ReadCommitted);
    public new SqlTransaction BeginTransaction(IsolationLevel iso) => (SqlTransaction)BeginDbTransaction(iso);
    /// <summary>
    /// The transaction name is ignored here.
    /// </summary>
    public SqlTransaction BeginTransaction(string transactionName) => BeginTransaction();

    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
    {
        if (TranSayac > 0) throw new InvalidOperationException("SqlConnection does not support parallel transactions.");
        PgTran = Pg.BeginTransaction(isolationLevel == IsolationLevel.Unspecified ? IsolationLevel.ReadCommitted : isolationLevel);
        TranSayac = 1;
        DisTran = new SqlTransaction(this, isolationLevel);
        return DisTran;
    }

    internal void TranBitir(bool onay)
    {
        var t = PgTran;
        PgTran = null;
        TranSayac = 0;
        DisTran = null;
        if (t is null) return;
        try
        {
            if (onay) t.Commit(); else t.Rollback();
        }
        catch (Exception ex) { throw HataCevirici.Cevir(ex); }
        finally { t.Dispose(); }
    }

    public new SqlCommand CreateCommand() => new() { Connection = this };
    protected override DbCommand CreateDbCommand() => CreateCommand();
}
