using System.Net.Http;

namespace ElmeMex.Masaustu.Data;

/// <summary>
/// Dış IP tespiti.
/// Birden çok herkese açık servisi sırayla denemeye alır; ilk geçerli IP döndüren kazanır. Ağ yoksa null döner.
/// </summary>
public static class DisIpServis
{
    /// <summary>Düz metin (tek satır, IP) dönen servisler; sıra öncelik sırasıdır, ilk başarı kazanır.</summary>
    private static readonly string[] Servisler =
    {
        "https://api.ipify.org",
        "https://checkip.amazonaws.com",
        "https://icanhazip.com"
    };

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(4) };

    public static string? Tespit()
    {
        foreach (var url in Servisler)
        {
            try
            {
                var yanit = Http.GetStringAsync(url).GetAwaiter().GetResult().Trim();
                if (System.Net.IPAddress.TryParse(yanit, out _)) return yanit;
            }
            catch { /* bir servis düşerse sıradakine geç */ }
        }
        return null;
    }
}
