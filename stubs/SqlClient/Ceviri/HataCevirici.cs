// Stand-in for Microsoft.Data.SqlClient: the work goes to PostgreSQL through Npgsql.
// This file: PostgreSQL errors as SqlException with the number SQL Server gives for the same fault.
using Npgsql;

namespace Microsoft.Data.SqlClient.Ceviri;

/// <summary>
/// Turns exceptions from PostgreSQL work into SqlException with the error number and class SQL
/// Server would report (2627 duplicate key, 1205 deadlock, -2 timeout), so callers testing Number
/// still match. Connection failures go through Baglanti instead.
/// </summary>
internal static class HataCevirici
{
    public static SqlException Cevir(Exception ex)
    {
        if (ex is SqlException s) return s;
        if (ex is PostgresException p)
        {
            int no = p.SqlState switch
            {
                "23505" => p.ConstraintName?.StartsWith("ix", StringComparison.OrdinalIgnoreCase) == true ? 2601 : 2627,
                "23503" or "23514" => 547,
                "23502" => 515,
                "40P01" => 1205,
                "57014" => -2,
                "42P01" => 208,
                "42703" => 207,
                "42883" => 195,
                "42601" => 102,
                "42P07" => 2714,
                "22P02" or "22007" or "22008" => 245,
                "22003" => 8115,
                "22012" => 8134,
                "22001" => 8152,
                "3D000" => 4060,
                "28000" or "28P01" => 18456,
                "25P02" => 3930,
                _ => 50000,
            };
            string mesaj = no == 8152 ? "String or binary data would be truncated. (" + p.MessageText + ")" : p.MessageText;
            if (!string.IsNullOrEmpty(p.Detail) && no is 2627 or 2601 or 547) mesaj += " " + p.Detail;
            return new SqlException(mesaj, no, 16, ex);
        }
        if (ex is NpgsqlException n && (n.InnerException is TimeoutException || n.Message.Contains("Timeout")))
            return new SqlException("Execution Timeout Expired. The timeout period elapsed prior to completion of the operation or the server is not responding.", -2, 11, ex);
        if (ex is NpgsqlException ne)
            return new SqlException("A transport-level error has occurred. (" + ne.Message + ")", 10054, 20, ex);
        if (ex is InvalidOperationException or NotSupportedException or ArgumentException or FormatException or InvalidCastException or OverflowException)
            return new SqlException(ex.Message, 50000, 16, ex);
        return new SqlException(ex.Message, 50000, 16, ex);
    }

    public static SqlException Baglanti(Exception ex, string veritabani, string sunucu)
    {
        if (ex is PostgresException { SqlState: "3D000" })
            return new SqlException($"Cannot open database \"{veritabani}\" requested by the login. The login failed.", 4060, 11, ex);
        if (ex is PostgresException { SqlState: "28000" or "28P01" } p)
            return new SqlException("Login failed. " + p.MessageText, 18456, 14, ex);
        return new SqlException($"A network-related or instance-specific error occurred while establishing a connection to SQL Server ({sunucu}). The server was not found or was not accessible. ({ex.Message})", 53, 20, ex);
    }
}
