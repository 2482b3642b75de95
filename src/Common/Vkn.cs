namespace ElmeMex.Masaustu.Common;

/// <summary>
/// VKN normalizasyonu: boşluklar silinir.
/// </summary>
public static class Vkn
{
    /// <summary>Boşluk (ve NBSP) sil.</summary>
    public static string Temizle(string vkn) =>
        string.IsNullOrEmpty(vkn) ? "" : new string(
            vkn.Where(ch => !char.IsWhiteSpace(ch)).ToArray());

    /// <summary>SQL'de tam VKN ifadesi — "VKN vardır" kontrolü BOŞLUKSUZ sayılır.</summary>
    public static string SqlIfade(string kolon) =>
        "REPLACE(REPLACE(ISNULL(" + kolon + ",''),' ',''),CHAR(160),'')";
}
