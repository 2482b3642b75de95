// Stand-in for Microsoft.Data.SqlClient (see Microsoft.Data.SqlClient.csproj): the work goes to
// PostgreSQL through Npgsql. This file: the parameters of a command.
using System.Collections;
using System.Data;
using System.Data.Common;

namespace Microsoft.Data.SqlClient;

public sealed class SqlParameterCollection : DbParameterCollection
{
    private readonly List<SqlParameter> _liste = new();

    internal IReadOnlyList<SqlParameter> Liste => _liste;

    /// <summary>
    /// Neither Add overload checks for null or for a parameter already held by this or another
    /// collection, cases SqlClient rejects with an exception.
    /// </summary>
    public SqlParameter Add(SqlParameter value) { _liste.Add(value); return value; }
    public SqlParameter Add(string parameterName, SqlDbType sqlDbType) => Add(new SqlParameter(parameterName, sqlDbType));
    public SqlParameter Add(string parameterName, SqlDbType sqlDbType, int size) => Add(new SqlParameter(parameterName, sqlDbType, size));
    public SqlParameter AddWithValue(string parameterName, object? value) => Add(new SqlParameter(parameterName, value));

    public new SqlParameter this[int index] { get => _liste[index]; set => _liste[index] = value; }
    public new SqlParameter this[string parameterName]
    {
        get => _liste[IndexOrThrow(parameterName)];
        set => _liste[IndexOrThrow(parameterName)] = value;
    }

    private int IndexOrThrow(string ad)
    {
        int i = IndexOf(ad);
        if (i < 0) throw new IndexOutOfRangeException($"An SqlParameter with ParameterName '{ad}' is not contained by this SqlParameterCollection.");
        return i;
    }

    public override int Add(object value) { _liste.Add((SqlParameter)value); return _liste.Count - 1; }
    public override void AddRange(Array values) { foreach (var v in values) Add(v!); }
    public override void Clear() => _liste.Clear();
    public override bool Contains(object value) => value is SqlParameter p && _liste.Contains(p);
    public override bool Contains(string value) => IndexOf(value) >= 0;
    public override void CopyTo(Array array, int index) => ((ICollection)_liste).CopyTo(array, index);
    public override int Count => _liste.Count;
    public override IEnumerator GetEnumerator() => _liste.GetEnumerator();
    public override int IndexOf(object value) => value is SqlParameter p ? _liste.IndexOf(p) : -1;
    public override int IndexOf(string parameterName)
    {
        string a = parameterName.StartsWith("@", StringComparison.Ordinal) ? parameterName : "@" + parameterName;
        return _liste.FindIndex(p => string.Equals(p.DegiskenAdi, a, StringComparison.OrdinalIgnoreCase));
    }
    public override void Insert(int index, object value) => _liste.Insert(index, (SqlParameter)value);
    public override bool IsFixedSize => false;
    public override bool IsReadOnly => false;
    public override bool IsSynchronized => false;
    /// <summary>
    /// A parameter not in the list is ignored here, as List.Remove just returns false, while
    /// SqlClient throws ArgumentException.
    /// </summary>
    public override void Remove(object value) => _liste.Remove((SqlParameter)value);
    public override void RemoveAt(int index) => _liste.RemoveAt(index);
    public override void RemoveAt(string parameterName) => _liste.RemoveAt(IndexOrThrow(parameterName));
    public override object SyncRoot => ((ICollection)_liste).SyncRoot;
    protected override DbParameter GetParameter(int index) => _liste[index];
    protected override DbParameter GetParameter(string parameterName) => this[parameterName];
    protected override void SetParameter(int index, DbParameter value) => _liste[index] = (SqlParameter)value;
    protected override void SetParameter(string parameterName, DbParameter value) => this[parameterName] = (SqlParameter)value;
}
