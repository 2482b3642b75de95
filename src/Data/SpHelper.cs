/*
 * Thin wrappers for running stored procedures and plain SQL against SQL Server. Each public call
 * opens its own connection through DbBaglanti.Ac and disposes it before returning, so no
 * connection or transaction spans two calls. The overloads without a connection string use
 * Oturum.Dize. Parameters are given as name/value tuples and bound by Cmd, and result sets are
 * fully loaded into a DataTable by CmdTablo before the connection closes.
 */
using System;
using System.Data;
using Microsoft.Data.SqlClient;
using ElmeMex.Masaustu.Auth;

namespace ElmeMex.Masaustu.Data
{
    /// <summary>
    /// Stored procedure / sorgu çağırma yardımcısı. Bağlantı dizesi oturumdan alınır.
    /// </summary>
    public static class SpHelper
    {
        // ---------------- Stored Procedure ----------------

        /// <summary>Stored procedure çağırır, sonuçları DataTable olarak döner.</summary>
        public static DataTable SpTablo(string sp, params (string ad, object? deger)[] p)
            => SpTablo(Oturum.Dize, sp, p);

        /// <summary>
        /// The results are read completely into the table before the connection is disposed, so the
        /// returned DataTable needs no open connection.
        /// </summary>
        public static DataTable SpTablo(string dize, string sp, params (string ad, object? deger)[] p)
        {
            using var con = DbBaglanti.Ac(dize);
            return CmdTablo(con, sp, CommandType.StoredProcedure, p);
        }

        /// <summary>Yazma işlemi olan stored procedure (INSERT/UPDATE/DELETE).</summary>
        public static int SpCalistir(string sp, params (string ad, object? deger)[] p)
            => SpCalistir(Oturum.Dize, sp, p);

        public static int SpCalistir(string dize, string sp, params (string ad, object? deger)[] p)
        {
            using var con = DbBaglanti.Ac(dize);
            using var cmd = Cmd(con, sp, CommandType.StoredProcedure, p);
            // Returns the affected-row count reported by SQL Server.
            return cmd.ExecuteNonQuery();
        }

        // ---------------- Düz sorgu ----------------

        public static DataTable SorguTablo(string sql, params (string ad, object? deger)[] p)
            => SorguTablo(Oturum.Dize, sql, p);

        public static DataTable SorguTablo(string dize, string sql, params (string ad, object? deger)[] p)
        {
            using var con = DbBaglanti.Ac(dize);
            return CmdTablo(con, sql, CommandType.Text, p);
        }

        public static int SorguCalistir(string sql, params (string ad, object? deger)[] p)
            => SorguCalistir(Oturum.Dize, sql, p);

        public static int SorguCalistir(string dize, string sql, params (string ad, object? deger)[] p)
        {
            using var con = DbBaglanti.Ac(dize);
            using var cmd = Cmd(con, sql, CommandType.Text, p);
            // Statements containing several commands, such as IF/UPDATE/INSERT blocks, run as a
            // single batch on this one connection.
            return cmd.ExecuteNonQuery();
        }

        /// <summary>Tek değer döner (SCALAR / @@IDENTITY / COUNT).</summary>
        public static object? Skaler(string sql, params (string ad, object? deger)[] p)
            => Skaler(Oturum.Dize, sql, p);

        public static object? Skaler(string dize, string sql, params (string ad, object? deger)[] p)
        {
            using var con = DbBaglanti.Ac(dize);
            using var cmd = Cmd(con, sql, CommandType.Text, p);
            var v = cmd.ExecuteScalar();
            // Both a database NULL and an empty result come back as null, so callers test only for
            // null.
            return v is DBNull ? null : v;
        }

        // ---------------- Yardımcı ----------------

        private static SqlCommand Cmd(SqlConnection con, string metin, CommandType tip,
                                     (string ad, object? deger)[] p)
        {
            // Every command gets a 60-second timeout regardless of which wrapper created it.
            var cmd = new SqlCommand(metin, con) { CommandType = tip, CommandTimeout = 60 };
            foreach (var (ad, deger) in p)
                cmd.Parameters.AddWithValue(ad, deger ?? DBNull.Value);
            return cmd;
        }

        private static DataTable CmdTablo(SqlConnection con, string metin, CommandType tip,
                                          (string ad, object? deger)[] p)
        {
            using var cmd = Cmd(con, metin, tip, p);
            using var dr = cmd.ExecuteReader();
            var dt = new DataTable();
            // Load consumes the whole reader, so a large result set is held in memory at once.
            dt.Load(dr);
            return dt;
        }
    }
}
