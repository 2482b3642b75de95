using System.Globalization;
using System.Net.Http;

namespace ElmeMex.Masaustu.Common;

/// <summary>
/// TCMB kur servisi.
/// </summary>
public static class TcmbKur
{
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(10),
    };

    /// <summary>
    /// Null, blank or unparseable text yields 0, indistinguishable from a real zero.
    /// </summary>
    private static decimal Sayi(string s) =>
        decimal.TryParse((s ?? "").Trim(), NumberStyles.Any,
            CultureInfo.InvariantCulture, out var r) ? r : 0;
}
