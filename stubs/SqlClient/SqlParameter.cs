// Stand-in for Microsoft.Data.SqlClient (see Microsoft.Data.SqlClient.csproj): the work goes to
// PostgreSQL through Npgsql. This file: a command parameter; the executor binds it by name
// (Ceviri/TsqlYurutucu.cs), typed from SqlDbType when set, else from the value.
using System.Data;
using System.Data.Common;

namespace Microsoft.Data.SqlClient;

public sealed class SqlParameter : DbParameter
{
    private string _ad = "";
    private SqlDbType? _sqlTur;
    private object? _deger;

    public SqlParameter() { }
    public SqlParameter(string parameterName, object? value) { ParameterName = parameterName; Value = value; }
    public SqlParameter(string parameterName, SqlDbType dbType) { ParameterName = parameterName; SqlDbType = dbType; }
    public SqlParameter(string parameterName, SqlDbType dbType, int size) : this(parameterName, dbType) => Size = size;

    public override string ParameterName { get => _ad; set => _ad = value ?? ""; }
    public override object? Value { get => _deger; set => _deger = value; }
    public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
    public override bool IsNullable { get; set; }
    public override int Size { get; set; }
    public override string SourceColumn { get; set; } = "";
    public override bool SourceColumnNullMapping { get; set; }
    public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;
    public override byte Precision { get; set; }
    public override byte Scale { get; set; }

    /// <summary>Set explicitly or inferred from the value, as SqlClient does.</summary>
    public SqlDbType SqlDbType
    {
        get => _sqlTur ?? TurCikar(_deger);
        set => _sqlTur = value;
    }

    internal bool TurVerildi => _sqlTur.HasValue;

    public override DbType DbType
    {
        // NVarChar and VarChar both give String here, and DateTime2 gives DateTime, whereas
        // SqlClient gives AnsiString for VarChar and DateTime2 for DateTime2.
        get => SqlDbType switch
        {
            SqlDbType.Int => DbType.Int32, SqlDbType.BigInt => DbType.Int64, SqlDbType.SmallInt => DbType.Int16,
            SqlDbType.TinyInt => DbType.Byte, SqlDbType.Bit => DbType.Boolean, SqlDbType.Decimal => DbType.Decimal,
            SqlDbType.Money => DbType.Currency, SqlDbType.Float => DbType.Double, SqlDbType.Real => DbType.Single,
            SqlDbType.DateTime or SqlDbType.DateTime2 or SqlDbType.SmallDateTime => DbType.DateTime,
            SqlDbType.Date => DbType.Date, SqlDbType.Time => DbType.Time, SqlDbType.UniqueIdentifier => DbType.Guid,
            SqlDbType.VarBinary or SqlDbType.Binary or SqlDbType.Image => DbType.Binary,
            _ => DbType.String,
        };
        // DbType.AnsiString maps to NVarChar, DateTime2 maps to DateTime, and unmapped types fall
        // to NVarChar here, while SqlClient gives VarChar and DateTime2 and throws
        // ArgumentException for types it cannot map, such as UInt32.
        set => _sqlTur = value switch
        {
            DbType.Int32 => SqlDbType.Int, DbType.Int64 => SqlDbType.BigInt, DbType.Int16 => SqlDbType.SmallInt,
            DbType.Byte => SqlDbType.TinyInt, DbType.Boolean => SqlDbType.Bit, DbType.Decimal => SqlDbType.Decimal,
            DbType.Currency => SqlDbType.Money, DbType.Double => SqlDbType.Float, DbType.Single => SqlDbType.Real,
            DbType.DateTime or DbType.DateTime2 => SqlDbType.DateTime, DbType.Date => SqlDbType.Date,
            DbType.Time => SqlDbType.Time, DbType.Guid => SqlDbType.UniqueIdentifier, DbType.Binary => SqlDbType.VarBinary,
            _ => SqlDbType.NVarChar,
        };
    }

    public override void ResetDbType() => _sqlTur = null;

    internal static SqlDbType TurCikar(object? v) => v switch
    {
        null or DBNull => SqlDbType.NVarChar,
        int => SqlDbType.Int, long => SqlDbType.BigInt, short => SqlDbType.SmallInt, byte => SqlDbType.TinyInt,
        bool => SqlDbType.Bit, decimal => SqlDbType.Decimal, double => SqlDbType.Float, float => SqlDbType.Real,
        DateTime => SqlDbType.DateTime, TimeSpan => SqlDbType.Time, Guid => SqlDbType.UniqueIdentifier,
        byte[] => SqlDbType.VarBinary, Enum => SqlDbType.Int,
        _ => SqlDbType.NVarChar,
    };

    /// <summary>The name with its leading @, as the T-SQL text spells it.</summary>
    internal string DegiskenAdi => _ad.StartsWith("@", StringComparison.Ordinal) ? _ad : "@" + _ad;

    public override string ToString() => _ad;
}
