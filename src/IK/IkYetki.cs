/*
 * Resolves the signed-in user's HR permission flags from NOVAUSER into an immutable record. It
 * falls back to all-false when the session or the user row is missing or the query fails. Four
 * flags come from one query, and each of the three optional ones is read by a separate guarded
 * lookup.
 */
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.IK;

public sealed record IkYetki(bool UcretGor, bool OzelBilgi, bool IzinOnay, bool BordroOnay,
                             bool IzinYonetici = false, bool DonemGeri = false, bool OnayGeri = false)
{
    public static readonly IkYetki Tam = new(true, true, true, true, true, true, true);
    public static readonly IkYetki Yok = new(false, false, false, false, false, false, false);

    /// <summary>Büyük kolon isminin (IKIZINYONETICI...) var olup olmadığı — migration henüz
    ///  çalışmamışsa hata yerine hepsi kapalı.</summary>
    private static bool EkBit(string kolon, int userId)
    {
        // The column name is spliced into both the COL_LENGTH test and the inner statement;
        // running the inner SELECT through sp_executesql keeps it from being compiled when the
        // column is absent. A null result or any exception yields false.
        try
        {
            return Convert.ToBoolean(SpHelper.Skaler(
                $"IF COL_LENGTH('NOVAUSER','{kolon}') IS NOT NULL " +
                $"EXEC sp_executesql N'SELECT ISNULL({kolon},0) FROM NOVAUSER WITH (NOLOCK) WHERE NOVAUSERID=@U', N'@U INT', @U=@U " +
                "ELSE SELECT 0",
                ("@U", userId)) ?? false);
        }
        catch { return false; }
    }

    public static IkYetki Al()
    {
        var k = Oturum.Kullanici;
        if (k == null) return Yok;
        if (k.Yetki.TamYetki) return Tam;
        try
        {
            var tablo = SpHelper.SorguTablo(
                "SELECT ISNULL(IKUCRETGOR,0) IKUCRETGOR, ISNULL(IKOZELBILGI,0) IKOZELBILGI,\r\n" +
                "                         ISNULL(IKIZINONAY,0) IKIZINONAY, ISNULL(IKBORDROONAY,0) IKBORDROONAY\r\n" +
                "                  FROM NOVAUSER WITH (NOLOCK) WHERE NOVAUSERID=@U", ("@U", k.NovaUserId));
            // A missing user row yields all-false rather than an error.
            if (tablo.Rows.Count == 0) return Yok;
            var r = tablo.Rows[0];
            return new IkYetki(DrUzanti.Bool(r, "IKUCRETGOR"), DrUzanti.Bool(r, "IKOZELBILGI"),
                               DrUzanti.Bool(r, "IKIZINONAY"), DrUzanti.Bool(r, "IKBORDROONAY"),
                               EkBit("IKIZINYONETICI", k.NovaUserId),
                               EkBit("IKDONEMGERI", k.NovaUserId),
                               EkBit("IKONAYGERI", k.NovaUserId));
        }
        catch { return Yok; }
    }
}
