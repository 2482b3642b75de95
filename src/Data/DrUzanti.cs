using System.Data;

namespace ElmeMex.Masaustu.Data;

/// <summary>
/// DataRow okuma yardımcıları: null/DBNull'u boş/0/false'a düşürür, dönüşümleri tek yere alır.
/// </summary>
public static class DrUzanti
{
    private static bool Var(this DataRow r, string kolon) => r.Table.Columns.Contains(kolon) && r[kolon] != DBNull.Value;

    /// <summary>Kolon string değerini okur; yoksa veya DBNull ise <paramref name="vars"/> (boş dize varsayılan) döner.</summary>
    public static string Str(this DataRow r, string kolon, string vars = "") => Var(r, kolon) ? Convert.ToString(r[kolon], System.Globalization.CultureInfo.InvariantCulture) ?? vars : vars;
    /// <summary>Kolon tam sayı değerini okur; yoksa veya DBNull ise <paramref name="vars"/> (0) döner.</summary>
    public static int Tam(this DataRow r, string kolon, int vars = 0) => Var(r, kolon) ? Convert.ToInt32(r[kolon], System.Globalization.CultureInfo.InvariantCulture) : vars;
    /// <summary>Kolon uzun tamsayı değerini okur; yoksa veya DBNull ise <paramref name="vars"/> (0) döner.</summary>
    public static long Uzun(this DataRow r, string kolon, long vars = 0) => Var(r, kolon) ? Convert.ToInt64(r[kolon], System.Globalization.CultureInfo.InvariantCulture) : vars;
    /// <summary>Kolon <see cref="decimal"/> değerini okur; yoksa veya DBNull ise <paramref name="vars"/> (0) döner.</summary>
    public static decimal Ondalik(this DataRow r, string kolon, decimal vars = 0) => Var(r, kolon) ? Convert.ToDecimal(r[kolon], System.Globalization.CultureInfo.InvariantCulture) : vars;
    /// <summary>Kolon <see cref="double"/> değerini okur; yoksa veya DBNull ise <paramref name="vars"/> (0) döner.</summary>
    public static double Cift(this DataRow r, string kolon, double vars = 0) => Var(r, kolon) ? Convert.ToDouble(r[kolon], System.Globalization.CultureInfo.InvariantCulture) : vars;

    /// <summary>Boolean/int/string (1, "1", "true") olarak yorumlanan bayrak; yoksa veya DBNull ise false.</summary>
    public static bool Bool(this DataRow r, string kolon) => Var(r, kolon) && (r[kolon] switch
    {
        bool b => b,
        int i => i == 1,
        long l => l == 1,
        short s => s == 1,
        byte b => b == 1,
        string s => s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase),
        _ => Convert.ToInt32(r[kolon], System.Globalization.CultureInfo.InvariantCulture) == 1
    });
}
