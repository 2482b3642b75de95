// Stand-in for Microsoft.Data.SqlClient (see Microsoft.Data.SqlClient.csproj): the work goes to
// PostgreSQL through Npgsql. This file: the error the program catches, carrying SQL Server's error
// number for the PostgreSQL error it stands for (Ceviri/HataCevirici.cs maps them).
using System.Data.Common;

namespace Microsoft.Data.SqlClient;

public sealed class SqlException : DbException
{
    internal SqlException(string message, int number, byte @class = 16, Exception? inner = null)
        : base(message, inner)
    {
        Number = number;
        Class = @class;
        HResult = unchecked((int)0x80131904);
    }

    /// <summary>SQL Server's error number (2627 unique key, 547 foreign key, 1205 deadlock, -2 timeout...).</summary>
    public int Number { get; }
    public byte Class { get; }
    public byte State => 1;
    public override string ToString() => $"Microsoft.Data.SqlClient.SqlException (0x80131904): {Message} (Number {Number})";
}
