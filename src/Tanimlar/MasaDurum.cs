namespace ElmeMex.Masaustu.Tanimlar;

/// <summary>MASALAR.STATU değerleri (RestoranMasaGorsel.StatuRenkleri ile aynı sıra).</summary>
public static class MasaDurum
{
    public const int Bos = 0;
    public const int Dolu = 1;
    public const int Kirli = 2;
    public const int Rezerve = 3;
    public const int KullanDisi = 4;
}
