// Stand-in for Microsoft.Data.SqlClient: the work goes to PostgreSQL through Npgsql.
// This file: T-SQL type names, their PostgreSQL types, and the .NET values SQL Server gives for them.
using System.Data;
using System.Globalization;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using NpgsqlTypes;

namespace Microsoft.Data.SqlClient.Ceviri;

/// <summary>One T-SQL type: its PostgreSQL spelling, the parameter type and the .NET type of its values.</summary>
internal sealed record TurBilgisi(string PgAd, NpgsqlDbType? PgTur, Type ClrTur, int Uzunluk = 0)
{
    public static readonly TurBilgisi Metin = new("text", null, typeof(string));
    public static readonly TurBilgisi Tam = new("int4", NpgsqlDbType.Integer, typeof(int));

    /// <summary>Brings a value to this type, as an assignment to a variable of it does in T-SQL.</summary>
    public object? Uydur(object? v)
    {
        if (v is null || v is DBNull) return null;
        try
        {
            if (ClrTur == typeof(string))
            {
                string s = v switch
                {
                    bool b => b ? "1" : "0",
                    DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                    IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                    _ => v.ToString() ?? "",
                };
                // A char(n) value shorter than n is returned as it is, while SQL Server pads it
                // with spaces to n characters.
                return Uzunluk > 0 && s.Length > Uzunluk ? s.Substring(0, Uzunluk) : s;
            }
            if (ClrTur == typeof(bool))
                return v is string str ? str.Trim() is "1" or "true" or "True" or "TRUE" : Convert.ToDecimal(v, CultureInfo.InvariantCulture) != 0;
            if (ClrTur == typeof(Guid)) return v is Guid g ? g : Guid.Parse(v.ToString()!);
            if (ClrTur == typeof(byte[])) return v is byte[] ? v : Convert.ChangeType(v, ClrTur, CultureInfo.InvariantCulture);
            if (ClrTur == typeof(TimeSpan)) return v is TimeSpan ? v : v is DateTime dt ? dt.TimeOfDay : TimeSpan.Parse(v.ToString()!, CultureInfo.InvariantCulture);
            if (ClrTur == typeof(DateTime))
            {
                var d = v is string ds ? DateTime.Parse(ds, CultureInfo.InvariantCulture) : Convert.ToDateTime(v, CultureInfo.InvariantCulture);
                return PgAd == "date" ? d.Date : d;
            }
            // A string with a fraction, such as "1.5", is parsed as a decimal and truncated to 1
            // here, while SQL Server fails when converting that string to an integer type.
            if (ClrTur == typeof(int) || ClrTur == typeof(long) || ClrTur == typeof(short))
            {
                // T-SQL truncates a decimal assigned to an integer; strings parse as numbers.
                decimal m = v is string ns ? decimal.Parse(ns.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture)
                    : v is bool bb ? (bb ? 1 : 0) : Convert.ToDecimal(v, CultureInfo.InvariantCulture);
                return Convert.ChangeType(decimal.Truncate(m), ClrTur, CultureInfo.InvariantCulture);
            }
            if (v is string ss) return Convert.ChangeType(decimal.Parse(ss.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture), ClrTur, CultureInfo.InvariantCulture);
            if (v is bool b2) return Convert.ChangeType(b2 ? 1 : 0, ClrTur, CultureInfo.InvariantCulture);
            return Convert.ChangeType(v, ClrTur, CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            throw new SqlException($"Conversion failed when converting the value '{v}' to data type {PgAd}.", 245, 16, ex);
        }
    }
}

internal static class TurEslem
{
    /// <summary>The type of a DataTypeReference; <paramref name="cast"/> gives the length T-SQL assumes in CAST/CONVERT (30) instead of 1.</summary>
    public static TurBilgisi Bul(DataTypeReference? tur, bool cast = false)
    {
        if (tur is null) return TurBilgisi.Metin;
        if (tur is XmlDataTypeReference) return new("xml", NpgsqlDbType.Xml, typeof(string));
        if (tur is SqlDataTypeReference s)
        {
            var p = s.Parameters;
            bool max = p.Count > 0 && p[0] is MaxLiteral;
            int P(int i, int vars) => p.Count > i && p[i] is IntegerLiteral il ? int.Parse(il.Value, CultureInfo.InvariantCulture) : vars;
            int uz = max ? 0 : P(0, cast ? 30 : 1);
            // tinyint values come back as short here, while SqlClient gives byte. datetime2 keeps
            // at most 6 fractional digits, where SQL Server keeps 7. datetimeoffset comes back as
            // DateTime without its offset, while SqlClient gives DateTimeOffset.
            return s.SqlDataTypeOption switch
            {
                SqlDataTypeOption.Int => TurBilgisi.Tam,
                SqlDataTypeOption.BigInt => new("int8", NpgsqlDbType.Bigint, typeof(long)),
                SqlDataTypeOption.SmallInt or SqlDataTypeOption.TinyInt => new("int2", NpgsqlDbType.Smallint, typeof(short)),
                SqlDataTypeOption.Bit => new("boolean", NpgsqlDbType.Boolean, typeof(bool)),
                SqlDataTypeOption.Decimal or SqlDataTypeOption.Numeric =>
                    new($"numeric({P(0, 18)},{P(1, 0)})", NpgsqlDbType.Numeric, typeof(decimal)),
                SqlDataTypeOption.Money => new("numeric(19,4)", NpgsqlDbType.Numeric, typeof(decimal)),
                SqlDataTypeOption.SmallMoney => new("numeric(10,4)", NpgsqlDbType.Numeric, typeof(decimal)),
                SqlDataTypeOption.Float => P(0, 53) <= 24 ? new("float4", NpgsqlDbType.Real, typeof(float)) : new("float8", NpgsqlDbType.Double, typeof(double)),
                SqlDataTypeOption.Real => new("float4", NpgsqlDbType.Real, typeof(float)),
                SqlDataTypeOption.DateTime => new("timestamp(3)", NpgsqlDbType.Timestamp, typeof(DateTime)),
                SqlDataTypeOption.DateTime2 => new($"timestamp({Math.Min(P(0, 6), 6)})", NpgsqlDbType.Timestamp, typeof(DateTime)),
                SqlDataTypeOption.SmallDateTime => new("timestamp(0)", NpgsqlDbType.Timestamp, typeof(DateTime)),
                SqlDataTypeOption.Date => new("date", NpgsqlDbType.Date, typeof(DateTime)),
                SqlDataTypeOption.Time => new("time", NpgsqlDbType.Time, typeof(TimeSpan)),
                SqlDataTypeOption.DateTimeOffset => new("timestamptz", NpgsqlDbType.TimestampTz, typeof(DateTime)),
                SqlDataTypeOption.Char or SqlDataTypeOption.NChar => max ? TurBilgisi.Metin : new($"char({uz})", NpgsqlDbType.Char, typeof(string), uz),
                SqlDataTypeOption.VarChar or SqlDataTypeOption.NVarChar =>
                    max ? TurBilgisi.Metin : new($"varchar({uz})", NpgsqlDbType.Varchar, typeof(string), uz),
                SqlDataTypeOption.Text or SqlDataTypeOption.NText => TurBilgisi.Metin,
                SqlDataTypeOption.UniqueIdentifier => new("uuid", NpgsqlDbType.Uuid, typeof(Guid)),
                SqlDataTypeOption.VarBinary or SqlDataTypeOption.Binary or SqlDataTypeOption.Image or
                    SqlDataTypeOption.Timestamp or SqlDataTypeOption.Rowversion => new("bytea", NpgsqlDbType.Bytea, typeof(byte[])),
                SqlDataTypeOption.Sql_Variant => TurBilgisi.Metin,
                _ => TurBilgisi.Metin,
            };
        }
        string ad = tur.Name?.BaseIdentifier?.Value?.ToLowerInvariant() ?? "";
        return ad switch
        {
            "sysname" => new("varchar(128)", NpgsqlDbType.Varchar, typeof(string), 128),
            _ => TurBilgisi.Metin,
        };
    }

    /// <summary>The type of a command parameter: SqlDbType when set, else the value's own type.</summary>
    public static (NpgsqlDbType? tur, object? deger) Parametre(SqlParameter p)
    {
        object? v = p.Value is null || p.Value is DBNull ? null : p.Value;
        if (v is Enum) v = Convert.ToInt32(v, CultureInfo.InvariantCulture);
        if (!p.TurVerildi) return Degerden(v);
        // Any SqlDbType not listed, the character types among them, leaves the type null, so the
        // value is sent untyped, while SqlClient sends it with the declared type.
        NpgsqlDbType? t = p.SqlDbType switch
        {
            SqlDbType.Int => NpgsqlDbType.Integer, SqlDbType.BigInt => NpgsqlDbType.Bigint,
            SqlDbType.SmallInt or SqlDbType.TinyInt => NpgsqlDbType.Smallint, SqlDbType.Bit => NpgsqlDbType.Boolean,
            SqlDbType.Decimal or SqlDbType.Money or SqlDbType.SmallMoney => NpgsqlDbType.Numeric,
            SqlDbType.Float => NpgsqlDbType.Double, SqlDbType.Real => NpgsqlDbType.Real,
            SqlDbType.DateTime or SqlDbType.DateTime2 or SqlDbType.SmallDateTime => NpgsqlDbType.Timestamp,
            SqlDbType.Date => NpgsqlDbType.Date, SqlDbType.Time => NpgsqlDbType.Time,
            SqlDbType.UniqueIdentifier => NpgsqlDbType.Uuid,
            SqlDbType.VarBinary or SqlDbType.Binary or SqlDbType.Image => NpgsqlDbType.Bytea,
            _ => null,
        };
        if (v is null || t is null) return (t, v);
        var clr = t switch
        {
            NpgsqlDbType.Integer => typeof(int), NpgsqlDbType.Bigint => typeof(long), NpgsqlDbType.Smallint => typeof(short),
            NpgsqlDbType.Boolean => typeof(bool), NpgsqlDbType.Numeric => typeof(decimal), NpgsqlDbType.Double => typeof(double),
            NpgsqlDbType.Real => typeof(float), NpgsqlDbType.Timestamp or NpgsqlDbType.Date => typeof(DateTime),
            NpgsqlDbType.Time => typeof(TimeSpan), NpgsqlDbType.Uuid => typeof(Guid), _ => typeof(byte[]),
        };
        return (t, new TurBilgisi("", t, clr).Uydur(v));
    }

    /// <summary>Strings and nulls go untyped, so PostgreSQL takes the type the statement gives them, as SQL Server converts implicitly.</summary>
    public static (NpgsqlDbType? tur, object? deger) Degerden(object? v) => v switch
    {
        null or DBNull => (null, null),
        int => (NpgsqlDbType.Integer, v), long => (NpgsqlDbType.Bigint, v), short => (NpgsqlDbType.Smallint, v),
        byte b => (NpgsqlDbType.Smallint, (short)b), sbyte sb => (NpgsqlDbType.Smallint, (short)sb),
        uint u => (NpgsqlDbType.Bigint, (long)u), ushort us => (NpgsqlDbType.Integer, (int)us),
        bool => (NpgsqlDbType.Boolean, v), decimal => (NpgsqlDbType.Numeric, v), double => (NpgsqlDbType.Double, v),
        float => (NpgsqlDbType.Real, v), DateTime => (NpgsqlDbType.Timestamp, v),
        DateTimeOffset o => (NpgsqlDbType.Timestamp, o.LocalDateTime), TimeSpan => (NpgsqlDbType.Time, v),
        Guid => (NpgsqlDbType.Uuid, v), byte[] => (NpgsqlDbType.Bytea, v), char c => (null, c.ToString()),
        Enum => (NpgsqlDbType.Integer, Convert.ToInt32(v, CultureInfo.InvariantCulture)),
        _ => (null, v.ToString()),
    };
}
