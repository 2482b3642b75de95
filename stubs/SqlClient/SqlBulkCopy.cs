// Stand-in for Microsoft.Data.SqlClient (see Microsoft.Data.SqlClient.csproj): the work goes to
// PostgreSQL through Npgsql. This file: bulk copy; rows go in as multi-row INSERTs on the
// connection (and transaction) given. Without KeepIdentity the destination makes identity values
// itself; without KeepNulls a NULL takes the column's default, as SQL Server does.
using System.Collections;
using System.Data;
using System.Globalization;
using System.Text;
using Microsoft.Data.SqlClient.Ceviri;
using Npgsql;

namespace Microsoft.Data.SqlClient;

[Flags]
public enum SqlBulkCopyOptions
{
    Default = 0,
    KeepIdentity = 1,
    CheckConstraints = 2,
    TableLock = 4,
    KeepNulls = 8,
    FireTriggers = 16,
    UseInternalTransaction = 32,
    AllowEncryptedValueModifications = 64,
}

public sealed class SqlBulkCopyColumnMapping
{
    public SqlBulkCopyColumnMapping() { }
    public SqlBulkCopyColumnMapping(string sourceColumn, string destinationColumn)
    {
        SourceColumn = sourceColumn;
        DestinationColumn = destinationColumn;
    }
    public SqlBulkCopyColumnMapping(int sourceColumnOrdinal, string destinationColumn)
    {
        SourceOrdinal = sourceColumnOrdinal;
        DestinationColumn = destinationColumn;
    }
    public string? SourceColumn { get; set; }
    public int SourceOrdinal { get; set; } = -1;
    public string DestinationColumn { get; set; } = "";
}

public sealed class SqlBulkCopyColumnMappingCollection : IEnumerable<SqlBulkCopyColumnMapping>
{
    private readonly List<SqlBulkCopyColumnMapping> _l = new();
    public SqlBulkCopyColumnMapping Add(SqlBulkCopyColumnMapping m) { _l.Add(m); return m; }
    public SqlBulkCopyColumnMapping Add(string sourceColumn, string destinationColumn) => Add(new SqlBulkCopyColumnMapping(sourceColumn, destinationColumn));
    public SqlBulkCopyColumnMapping Add(int sourceColumnIndex, string destinationColumn) => Add(new SqlBulkCopyColumnMapping(sourceColumnIndex, destinationColumn));
    public int Count => _l.Count;
    public void Clear() => _l.Clear();
    public IEnumerator<SqlBulkCopyColumnMapping> GetEnumerator() => _l.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => _l.GetEnumerator();
}

public sealed class SqlBulkCopy : IDisposable
{
    private readonly SqlConnection _bag;
    private readonly SqlBulkCopyOptions _secenek;
    private readonly SqlTransaction? _tran;

    public SqlBulkCopy(SqlConnection connection) : this(connection, SqlBulkCopyOptions.Default, null) { }
    public SqlBulkCopy(SqlConnection connection, SqlBulkCopyOptions copyOptions, SqlTransaction? externalTransaction)
    {
        _bag = connection;
        _secenek = copyOptions;
        _tran = externalTransaction;
    }

    public string DestinationTableName { get; set; } = "";
    public int BulkCopyTimeout { get; set; } = 30;
    public int BatchSize { get; set; }
    /// <summary>
    /// Setting this raises no rows-copied notification, since the class has no such event, unlike
    /// SqlClient.
    /// </summary>
    public int NotifyAfter { get; set; }
    public bool EnableStreaming { get; set; }
    public SqlBulkCopyColumnMappingCollection ColumnMappings { get; } = new();
    public int RowsCopied { get; private set; }

    public void WriteToServer(DataTable table)
    {
        var adlar = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
        Yaz(adlar, table.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted).Select(r => r.ItemArray));
    }

    public void WriteToServer(IDataReader reader)
    {
        var adlar = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
        Yaz(adlar, Satirlar(reader));
    }

    public void WriteToServer(DataRow[] rows)
    {
        if (rows.Length == 0) return;
        var adlar = rows[0].Table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
        Yaz(adlar, rows.Select(r => r.ItemArray));
    }

    private static IEnumerable<object?[]> Satirlar(IDataReader r)
    {
        while (r.Read())
        {
            var s = new object?[r.FieldCount];
            r.GetValues(s!);
            yield return s;
        }
    }

    private void Yaz(string[] kaynakAdlar, IEnumerable<object?[]> satirlar)
    {
        if (_bag.State != ConnectionState.Open) throw new InvalidOperationException("WriteToServer requires an open and available Connection.");
        if (_bag.DisTran is not null && _tran != _bag.DisTran)
            throw new InvalidOperationException("Unexpected existing transaction.");
        var pg = _bag.Pg;
        var baglam = new Baglam();
        var parca = DestinationTableName.Split('.').Select(p => p.Trim().Trim('[', ']')).Where(p => p.Length > 0).ToList();
        string tabloAd = parca.Count == 0 ? DestinationTableName : parca[parca.Count - 1];
        string hedef = baglam.Tirnak(tabloAd);
        bool gecici = tabloAd.StartsWith("#", StringComparison.Ordinal);
        TabloBilgisi bilgi;
        try { bilgi = TabloKatalogu.Bul(pg, hedef, gecici) ?? throw new SqlException($"Cannot access destination table '{DestinationTableName}'.", 4701); }
        catch (Exception ex) when (ex is not SqlException) { throw HataCevirici.Cevir(ex); }

        var hedefKolonlar = new List<string>();
        if (bilgi.Kimlik is not null) hedefKolonlar.Add(bilgi.Kimlik);
        hedefKolonlar.AddRange(bilgi.Kolonlar);
        // (source ordinal, destination column)
        var eslesme = new List<(int kaynak, string hedef)>();
        if (ColumnMappings.Count == 0)
            for (int i = 0; i < kaynakAdlar.Length && i < hedefKolonlar.Count; i++) eslesme.Add((i, hedefKolonlar[i]));
        else
            foreach (var m in ColumnMappings)
            {
                int k = m.SourceOrdinal >= 0 ? m.SourceOrdinal : Array.FindIndex(kaynakAdlar, a => a.Equals(m.SourceColumn, StringComparison.OrdinalIgnoreCase));
                if (k < 0) throw new InvalidOperationException($"The given ColumnMapping does not match up with any column in the source or destination ({m.SourceColumn}).");
                string h = (m.DestinationColumn ?? "").Trim('[', ']').ToLowerInvariant();
                if (!hedefKolonlar.Contains(h)) throw new InvalidOperationException($"The given ColumnMapping does not match up with any column in the source or destination ({m.DestinationColumn}).");
                eslesme.Add((k, h));
            }
        // Only KeepIdentity and KeepNulls are read. CheckConstraints, TableLock, FireTriggers,
        // UseInternalTransaction and the other flags change nothing here.
        bool kimlikKoru = (_secenek & SqlBulkCopyOptions.KeepIdentity) != 0;
        if (!kimlikKoru && bilgi.Kimlik is not null) eslesme.RemoveAll(e => e.hedef == bilgi.Kimlik);
        bool nullKoru = (_secenek & SqlBulkCopyOptions.KeepNulls) != 0;
        if (eslesme.Count == 0) return;

        string bas = "INSERT INTO " + hedef + " (" + string.Join(", ", eslesme.Select(e => "\"" + e.hedef + "\"")) + ") VALUES ";
        // With BatchSize 0, rows go in statements of 500, or fewer if needed to keep each
        // statement under 60000 parameters. For example, with 200 mapped columns that is 60000 /
        // 200 = 300 rows per statement. SqlClient with BatchSize 0 sends all rows as one batch
        // instead.
        int parti = Math.Max(1, Math.Min(BatchSize > 0 ? BatchSize : 500, 60000 / eslesme.Count));
        var sb = new StringBuilder();
        var pars = new List<NpgsqlParameter>();
        int sayi = 0;
        RowsCopied = 0;

        void Gonder()
        {
            if (sayi == 0) return;
            try
            {
                using var cmd = new NpgsqlCommand(bas + sb, pg) { CommandTimeout = BulkCopyTimeout };
                cmd.Parameters.AddRange(pars.ToArray());
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { throw HataCevirici.Cevir(ex); }
            RowsCopied += sayi;
            sb.Clear();
            pars.Clear();
            sayi = 0;
        }

        foreach (var satir in satirlar)
        {
            if (sayi > 0) sb.Append(", ");
            sb.Append('(');
            for (int i = 0; i < eslesme.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                object? v = satir[eslesme[i].kaynak];
                if (v is null || v is DBNull)
                {
                    sb.Append(nullKoru ? "NULL" : "DEFAULT");
                    continue;
                }
                var (t, d) = TurEslem.Degerden(v);
                var p = new NpgsqlParameter { Value = d ?? DBNull.Value, NpgsqlDbType = t ?? NpgsqlTypes.NpgsqlDbType.Unknown };
                pars.Add(p);
                sb.Append('$').Append(pars.Count.ToString(CultureInfo.InvariantCulture));
            }
            sb.Append(')');
            sayi++;
            if (sayi >= parti) Gonder();
        }
        Gonder();

        if (kimlikKoru && bilgi.Kimlik is not null && eslesme.Any(e => e.hedef == bilgi.Kimlik))
        {
            string ad = "'" + hedef.Replace("'", "''") + "'";
            using var cmd = new NpgsqlCommand($"SELECT setval(pg_get_serial_sequence({ad}, '{bilgi.Kimlik}'), "
                + $"COALESCE((SELECT max(\"{bilgi.Kimlik}\") FROM {hedef}), 0) + 1, false)", pg);
            cmd.ExecuteNonQuery();
        }
    }

    public void Close() { }
    public void Dispose() { }
}
