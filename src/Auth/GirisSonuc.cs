namespace ElmeMex.Masaustu.Auth;

/// <summary>
/// Login outcome. Kullanici and Lisans default to null when they are omitted.
/// </summary>
public sealed record GirisSonuc(
    bool   Basarili,
    string Mesaj,
    Kullanici? Kullanici = null,
    LisansSonuc? Lisans  = null);
