namespace ElmeMex.Masaustu.Satis;

/// <summary>Restoran masa planı serbest nesnesi (yazı / çizgi / daire).
/// Masa olmadığı için durum (dolu/boş/rezerve) mantığı yok.</summary>
public sealed class RestoranPlanNesne : IMasaPlanOgesi
{
    public int Id { get; set; }
    public int Sekil { get; set; }
    public int XPos { get; set; }
    public int YPos { get; set; }
    public int Genislik { get; set; }
    public int Yukseklik { get; set; }
    /// <summary>
    /// Free object with no table state; Metin holds the text for text shapes.
    /// </summary>
    public string Metin = "";
    public int DepartmanId;
    public int Renk;
}
