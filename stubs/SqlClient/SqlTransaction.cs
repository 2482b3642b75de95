// Stand-in for Microsoft.Data.SqlClient (see Microsoft.Data.SqlClient.csproj): the work goes to
// PostgreSQL through Npgsql. This file: a transaction the program begins on a connection; it is
// the PostgreSQL transaction of that connection.
using System.Data;
using System.Data.Common;

namespace Microsoft.Data.SqlClient;

public sealed class SqlTransaction : DbTransaction
{
    private SqlConnection? _bag;
    private readonly IsolationLevel _seviye;

    internal SqlTransaction(SqlConnection bag, IsolationLevel seviye)
    {
        _bag = bag;
        _seviye = seviye;
    }

    public new SqlConnection? Connection => _bag;
    protected override DbConnection? DbConnection => _bag;
    public override IsolationLevel IsolationLevel => _seviye;

    private SqlConnection Bag => _bag ?? throw new InvalidOperationException("This SqlTransaction has completed; it is no longer usable.");

    public override void Commit()
    {
        var b = Bag;
        _bag = null;
        if (b.DisTran != this) throw new InvalidOperationException("This SqlTransaction has completed; it is no longer usable.");
        b.TranBitir(true);
    }

    public override void Rollback()
    {
        var b = Bag;
        _bag = null;
        // A ROLLBACK inside a batch may already have ended it (as on SQL Server, Rollback then throws).
        if (b.DisTran != this) throw new InvalidOperationException("This SqlTransaction has completed; it is no longer usable.");
        b.TranBitir(false);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && _bag is { } b && b.DisTran == this)
        {
            _bag = null;
            try { b.TranBitir(false); } catch { }
        }
        base.Dispose(disposing);
    }
}
