/*
 * Maps a currency name to its ISO 4217 code by a case-insensitive lookup after trimming; TL, blank
 * and unmapped names all give an empty string.
 */
namespace ElmeMex.Masaustu.Common;

/// <summary>
/// Döviz adını (örn. "DOLAR", "EURO") ISO 4217 koduna çevirir.
/// TL veya boş değer için boş string döner.
/// </summary>
public static class DovizIso
{
    private static readonly Dictionary<string, string> Harita =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["EURO"] = "EUR", ["EUR"] = "EUR",
            ["DOLAR"] = "USD", ["DOLLAR"] = "USD", ["USD"] = "USD",
            ["STERLIN"] = "GBP", ["GBP"] = "GBP",
            ["RUBLE"] = "RUB", ["RUB"] = "RUB",
        };

    public static string Iso(string? ham)
    {
        if (string.IsNullOrWhiteSpace(ham)) return "";
        var t = ham.Trim();
        // The empty result cannot tell TL apart from an unmapped name; TlMi separates the two.
        return t.Equals("TL", StringComparison.OrdinalIgnoreCase) ? ""
            : Harita.TryGetValue(t, out var iso) ? iso : "";
    }

    /// <summary>
    /// A blank value counts as TL here.
    /// </summary>
    public static bool TlMi(string? ham) => string.IsNullOrWhiteSpace(ham)
                                          || ham.Trim().Equals("TL", StringComparison.OrdinalIgnoreCase);
}
