/*
 * Lists the login API base addresses and defines the reply shape that AuthApiServis builds.
 * GirisDene works through Adresler in order. Each address gets one login attempt, and the first
 * readable reply becomes an ApiGirisYaniti.
 */
namespace ElmeMex.Masaustu.Auth;

/// <summary>
/// Giriş API'sinin kök adresleri.
/// </summary>
internal static class ApiUclari
{
    /// <summary>
    /// Entries may end with or without a slash. GirisDene trims it before appending
    /// /api/auth/login.
    /// </summary>
    public static readonly string[] Adresler =
    {
        "https://app.magaza-api.example",
    };
}

/// <summary>
/// When Basarili is false, only Mesaj is set and every other property keeps its default.
/// </summary>
internal sealed class ApiGirisYaniti
{
    public bool Basarili { get; init; }
    public string Mesaj { get; init; } = "";
    public int DbTuru { get; init; }
    public string? YerelSql { get; init; }
    public string? YerelDb { get; init; }
    public string? YerelUser { get; init; }
    public string? YerelPass { get; init; }
    public string? UzakSql { get; init; }
    public bool Aktif { get; init; }
    public bool DemoModu { get; init; }
    public DateTime? DemoBitis { get; init; }
    public DateTime? UyelikBitis { get; init; }
    public string? MerkezServer { get; init; }
    public string? MerkezDatabase { get; init; }
    public string? MerkezUser { get; init; }
    public string? MerkezPassword { get; init; }
    public int? MerkezPort { get; init; }
    public string UyariMesaji { get; init; } = "";
}
