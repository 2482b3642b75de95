// Stand-in for Microsoft.Data.SqlClient (see Microsoft.Data.SqlClient.csproj): the work goes to
// PostgreSQL through Npgsql. This file: a command; its T-SQL text (or procedure name) is run by
// Ceviri/TsqlYurutucu.cs.
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient.Ceviri;

namespace Microsoft.Data.SqlClient;

public sealed class SqlCommand : DbCommand
{
    private SqlConnection? _bag;
    private SqlTransaction? _tran;
    private int _zaman = 30;

    public SqlCommand() { }
    public SqlCommand(string? cmdText) => CommandText = cmdText ?? "";
    public SqlCommand(string? cmdText, SqlConnection? connection) : this(cmdText) => _bag = connection;
    public SqlCommand(string? cmdText, SqlConnection? connection, SqlTransaction? transaction) : this(cmdText, connection) => _tran = transaction;

    [System.Diagnostics.CodeAnalysis.AllowNull]
    public override string CommandText { get; set; } = "";
    public override int CommandTimeout
    {
        get => _zaman;
        set => _zaman = value >= 0 ? value : throw new ArgumentException("Invalid CommandTimeout value " + value + "; the value must be >= 0.");
    }
    public override CommandType CommandType { get; set; } = CommandType.Text;
    public override bool DesignTimeVisible { get; set; }
    public override UpdateRowSource UpdatedRowSource { get; set; } = UpdateRowSource.Both;

    public new SqlConnection? Connection { get => _bag; set => _bag = value; }
    protected override DbConnection? DbConnection { get => _bag; set => _bag = (SqlConnection?)value; }
    public new SqlTransaction? Transaction { get => _tran; set => _tran = value; }
    protected override DbTransaction? DbTransaction { get => _tran; set => _tran = (SqlTransaction?)value; }

    public new SqlParameterCollection Parameters { get; } = new();
    protected override DbParameterCollection DbParameterCollection => Parameters;
    public new SqlParameter CreateParameter() => new();
    protected override DbParameter CreateDbParameter() => CreateParameter();

    /// <summary>
    /// Cancel does nothing here, so a running command is not stopped, unlike SqlClient.
    /// </summary>
    public override void Cancel() { }
    public override void Prepare() { }

    private TsqlYurutucu Yurut(string islem)
    {
        var bag = _bag ?? throw new InvalidOperationException(islem + ": Connection property has not been initialized.");
        if (bag.State != ConnectionState.Open)
            throw new InvalidOperationException(islem + " requires an open and available Connection. The connection's current state is closed.");
        if (bag.DisTran is not null && _tran != bag.DisTran)
            throw new InvalidOperationException(islem + " requires the command to have a transaction when the connection assigned to the command is in a pending local transaction. The Transaction property of the command has not been initialized.");
        if (_tran is not null && _tran.Connection != bag)
            throw new InvalidOperationException("The transaction is either not associated with the current connection or has been completed.");
        var y = new TsqlYurutucu(bag, _zaman);
        try
        {
            if (CommandType == CommandType.StoredProcedure) y.Prosedur(CommandText, Parameters);
            else y.Toplu(CommandText, Parameters);
        }
        catch (Exception ex) when (ex is not SqlException and not InvalidOperationException)
        {
            throw HataCevirici.Cevir(ex);
        }
        return y;
    }

    public override int ExecuteNonQuery() => Yurut(nameof(ExecuteNonQuery)).Etkilenen;

    public override object? ExecuteScalar()
    {
        var y = Yurut(nameof(ExecuteScalar));
        var k = y.Kumeler.FirstOrDefault();
        return k is { Satirlar.Count: > 0 } && k.Adlar.Length > 0 ? k.Satirlar[0][0] : null;
    }

    public new SqlDataReader ExecuteReader() => ExecuteReader(CommandBehavior.Default);
    public new SqlDataReader ExecuteReader(CommandBehavior behavior)
    {
        var y = Yurut(nameof(ExecuteReader));
        // The whole batch has run and every result set has been read before the reader is
        // returned, while SqlClient streams rows as the server sends them.
        return new SqlDataReader(y.Kumeler, y.Etkilenen, (behavior & CommandBehavior.CloseConnection) != 0 ? _bag : null);
    }

    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => ExecuteReader(behavior);

    public new Task<SqlDataReader> ExecuteReaderAsync() => Task.Run(() => ExecuteReader());
    public new Task<SqlDataReader> ExecuteReaderAsync(CancellationToken cancellationToken) => Task.Run(() => ExecuteReader(), cancellationToken);
    /// <summary>
    /// The token can only stop the task before it starts, and a running command is not cancelled on
    /// the server as SqlClient does.
    /// </summary>
    public override Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken) => Task.Run(ExecuteNonQuery, cancellationToken);
    public override Task<object?> ExecuteScalarAsync(CancellationToken cancellationToken) => Task.Run(ExecuteScalar, cancellationToken);
}
