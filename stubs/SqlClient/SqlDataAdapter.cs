// Stand-in for Microsoft.Data.SqlClient (see Microsoft.Data.SqlClient.csproj): the work goes to
// PostgreSQL through Npgsql. This file: the adapter; Fill comes from DbDataAdapter over the
// command's reader.
using System.Data.Common;

namespace Microsoft.Data.SqlClient;

public sealed class SqlDataAdapter : DbDataAdapter
{
    public SqlDataAdapter() { }
    public SqlDataAdapter(SqlCommand selectCommand) => SelectCommand = selectCommand;
    public SqlDataAdapter(string selectCommandText, SqlConnection selectConnection) => SelectCommand = new SqlCommand(selectCommandText, selectConnection);
    public SqlDataAdapter(string selectCommandText, string selectConnectionString)
        => SelectCommand = new SqlCommand(selectCommandText, new SqlConnection(selectConnectionString));

    public new SqlCommand? SelectCommand
    {
        get => (SqlCommand?)base.SelectCommand;
        set => base.SelectCommand = value;
    }
}
