/*
 * Contract for an item placed on a plan: a fixed Id, plus settable position, size and shape code.
 */
namespace ElmeMex.Masaustu.Satis
{
    public interface IMasaPlanOgesi
    {
        int Id { get; }
        int XPos { get; set; }
        int YPos { get; set; }
        int Genislik { get; set; }
        int Yukseklik { get; set; }
        int Sekil { get; set; }
    }
}
