// Stand-in for Microsoft.Data.SqlClient (see Microsoft.Data.SqlClient.csproj): the work goes to
// PostgreSQL through Npgsql. This file: the reader over the result sets a command produced. The
// executor reads each PostgreSQL result in full (a batch may interleave statements the stand-in
// runs itself), so the reader walks rows kept in memory.
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace Microsoft.Data.SqlClient;

/// <summary>One result set: column names as the query wrote them, .NET types as SQL Server gives them.</summary>
internal sealed class SonucKumesi
{
    public string[] Adlar = Array.Empty<string>();
    public Type[] Turler = Array.Empty<Type>();
    public string[] TurAdlari = Array.Empty<string>();
    public List<object[]> Satirlar = new();
}

public sealed class SqlDataReader : DbDataReader
{
    private readonly List<SonucKumesi> _kumeler;
    private readonly int _etkilenen;
    private readonly SqlConnection? _kapanacak;
    private int _k;
    private int _satir = -1;
    private bool _kapali;

    internal SqlDataReader(List<SonucKumesi> kumeler, int etkilenen, SqlConnection? kapanacak)
    {
        _kumeler = kumeler;
        _etkilenen = etkilenen;
        _kapanacak = kapanacak;
    }

    private SonucKumesi? Kume => _k < _kumeler.Count ? _kumeler[_k] : null;
    private object[] Satir => Kume is { } k && _satir >= 0 && _satir < k.Satirlar.Count
        ? k.Satirlar[_satir] : throw new InvalidOperationException("Invalid attempt to read when no data is present.");

    public override bool Read()
    {
        // Read goes on working after Close in this stub, while SqlClient throws
        // InvalidOperationException once the reader is closed.
        if (Kume is null) return false;
        if (_satir < Kume.Satirlar.Count) _satir++;
        return _satir < Kume.Satirlar.Count;
    }

    /// <summary>
    /// The token is ignored and Read runs synchronously, unlike SqlClient, which reads
    /// asynchronously and honours cancellation.
    /// </summary>
    public override Task<bool> ReadAsync(CancellationToken cancellationToken) => Task.FromResult(Read());

    public override bool NextResult()
    {
        if (_k >= _kumeler.Count) return false;
        _k++;
        _satir = -1;
        return _k < _kumeler.Count;
    }

    public override int FieldCount => Kume?.Adlar.Length ?? 0;
    public override int VisibleFieldCount => FieldCount;
    public override bool HasRows => Kume is { Satirlar.Count: > 0 };
    public override bool IsClosed => _kapali;
    public override int RecordsAffected => _etkilenen;
    public override int Depth => 0;

    public override string GetName(int ordinal) => Kume!.Adlar[ordinal];
    public override Type GetFieldType(int ordinal) => Kume!.Turler[ordinal];
    public override string GetDataTypeName(int ordinal) => Kume!.TurAdlari[ordinal];

    public override int GetOrdinal(string name)
    {
        var a = Kume?.Adlar ?? throw new IndexOutOfRangeException(name);
        int i = Array.FindIndex(a, x => string.Equals(x, name, StringComparison.Ordinal));
        if (i < 0) i = Array.FindIndex(a, x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
        return i >= 0 ? i : throw new IndexOutOfRangeException(name);
    }

    public override object GetValue(int ordinal) => Satir[ordinal];
    public override int GetValues(object[] values)
    {
        int n = Math.Min(values.Length, FieldCount);
        Array.Copy(Satir, values, n);
        return n;
    }
    public override object this[int ordinal] => GetValue(ordinal);
    public override object this[string name] => GetValue(GetOrdinal(name));
    public override bool IsDBNull(int ordinal) => Satir[ordinal] is DBNull;

    private T Al<T>(int ordinal)
    {
        object v = Satir[ordinal];
        if (v is T t) return t;
        if (v is DBNull) throw new InvalidCastException("Data is Null. This method or property cannot be called on Null values.");
        // Convert.ChangeType turns, for example, a stored long into an int, so the typed getters
        // convert between types here, while SqlClient's typed getters throw InvalidCastException
        // when the column's type differs.
        return (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture);
    }

    public override bool GetBoolean(int ordinal) => Al<bool>(ordinal);
    public override byte GetByte(int ordinal) => Al<byte>(ordinal);
    /// <summary>
    /// SqlClient does not support GetChar and throws NotSupportedException, while this stub returns
    /// the first character of the string, and an empty string throws IndexOutOfRangeException.
    /// </summary>
    public override char GetChar(int ordinal) => Al<string>(ordinal)[0];
    public override DateTime GetDateTime(int ordinal) => Al<DateTime>(ordinal);
    public override decimal GetDecimal(int ordinal) => Al<decimal>(ordinal);
    public override double GetDouble(int ordinal) => Al<double>(ordinal);
    public override float GetFloat(int ordinal) => Al<float>(ordinal);
    public override Guid GetGuid(int ordinal) => Satir[ordinal] is Guid g ? g : Guid.Parse(Al<string>(ordinal));
    public override short GetInt16(int ordinal) => Al<short>(ordinal);
    public override int GetInt32(int ordinal) => Al<int>(ordinal);
    public override long GetInt64(int ordinal) => Al<long>(ordinal);
    public override string GetString(int ordinal) => Satir[ordinal] is string s ? s : Al<string>(ordinal);
    public override T GetFieldValue<T>(int ordinal) => Al<T>(ordinal);

    public override long GetBytes(int ordinal, long dataOffset, byte[]? buffer, int bufferOffset, int length)
    {
        var b = Al<byte[]>(ordinal);
        if (buffer is null) return b.Length;
        int n = (int)Math.Max(0, Math.Min(length, b.Length - dataOffset));
        Array.Copy(b, dataOffset, buffer, bufferOffset, n);
        return n;
    }

    public override long GetChars(int ordinal, long dataOffset, char[]? buffer, int bufferOffset, int length)
    {
        var s = GetString(ordinal);
        if (buffer is null) return s.Length;
        int n = (int)Math.Max(0, Math.Min(length, s.Length - dataOffset));
        s.CopyTo((int)dataOffset, buffer, bufferOffset, n);
        return n;
    }

    public override IEnumerator GetEnumerator() => new DbEnumerator(this, closeReader: false);

    /// <summary>A plain schema: names, types and ordinals (no key or length information, which
    /// SQL Server too gives only when CommandBehavior.KeyInfo is asked for).</summary>
    public override DataTable GetSchemaTable()
    {
        var t = new DataTable("SchemaTable") { Locale = CultureInfo.InvariantCulture };
        t.Columns.Add("ColumnName", typeof(string));
        t.Columns.Add("ColumnOrdinal", typeof(int));
        t.Columns.Add("ColumnSize", typeof(int));
        t.Columns.Add("NumericPrecision", typeof(short));
        t.Columns.Add("NumericScale", typeof(short));
        t.Columns.Add("DataType", typeof(Type));
        t.Columns.Add("ProviderType", typeof(int));
        t.Columns.Add("IsLong", typeof(bool));
        t.Columns.Add("AllowDBNull", typeof(bool));
        t.Columns.Add("IsReadOnly", typeof(bool));
        t.Columns.Add("IsRowVersion", typeof(bool));
        t.Columns.Add("IsUnique", typeof(bool));
        t.Columns.Add("IsKey", typeof(bool));
        t.Columns.Add("IsAutoIncrement", typeof(bool));
        t.Columns.Add("BaseSchemaName", typeof(string));
        t.Columns.Add("BaseCatalogName", typeof(string));
        t.Columns.Add("BaseTableName", typeof(string));
        t.Columns.Add("BaseColumnName", typeof(string));
        t.Columns.Add("DataTypeName", typeof(string));
        for (int i = 0; i < FieldCount; i++)
            t.Rows.Add(GetName(i), i, -1, DBNull.Value, DBNull.Value, GetFieldType(i), 0, false, true, false, false, false, false, false,
                DBNull.Value, DBNull.Value, DBNull.Value, GetName(i), GetDataTypeName(i));
        return t;
    }

    public override void Close()
    {
        if (_kapali) return;
        _kapali = true;
        _kapanacak?.Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) Close();
        base.Dispose(disposing);
    }
}
