/*
 * Describes a SQL entry whose display text flags versions older than 2016 SP1.
 */
using Microsoft.Data.SqlClient;

namespace ElmeMex.Masaustu.Data;

public sealed record SqlOrnek(string Ad, string Surum, bool Uygun)
{
    /// <summary>
    /// The old-version warning is appended only when Uygun is false.
    /// </summary>
    public override string ToString()
        => $"{Ad}  (SQL {Surum}{(Uygun ? "" : " — ESKİ, en az 2016 SP1 gerekir")})";
}
