/*
 * Holds the signed-in user's identity, organisation IDs and permission set; all properties are
 * init-only, so they are fixed once the object is built.
 */
namespace ElmeMex.Masaustu.Auth;

/// <summary>Giriş yapmış kullanıcı.</summary>
public sealed class Kullanici
{
    /// <summary>
    /// Key under which the permission matrix is cached.
    /// </summary>
    public int NovaUserId { get; init; }
    public int FirmaId { get; init; }
    public int SubeId { get; init; }
    public int DepoId { get; init; }
    public int DepId { get; init; }
    public int GarsonId { get; init; }

    /// <summary>Kullanıcının yetkisi (<see cref="Yetki"/>).</summary>
    public Yetki Yetki { get; init; } = Yetki.Bos;
    public string Kodu { get; init; } = "";
    public string AdSoyad { get; init; } = "";
    public string FirmaKodu { get; init; } = "";
}
