namespace ElmeMex.Masaustu.Rapor;

/// <summary>
/// <see cref="BaskiBelge.Tablo"/> kolonu: başlık ('\n' ile çok satırlı olabilir), genişlik ağırlığı
/// (kolonlar ağırlıklarıyla orantılı paylaşır), sağa yaslı mı (sayılar) ve kalın mı.
/// </summary>
public sealed record BaskiKolon
{
    public BaskiKolon(string baslik, float agirlik, bool saga = false, bool kalin = false)
    {
        Baslik = baslik ?? "";
        Agirlik = agirlik;
        Sag = saga;
        Kalin = kalin;
    }

    public string Baslik { get; init; }
    public float Agirlik { get; init; }
    public bool Sag { get; init; }
    public bool Kalin { get; init; }
}
