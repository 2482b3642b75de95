namespace ElmeMex.Masaustu.Common;

/// <summary>
/// Grid listesi için sorgu seçenekleri: kayıt durumu, arama, filtre, sıralama ve limit.
/// </summary>
public sealed class GridSorgu
{
    public KayitDurum Durum { get; init; }
    /// <summary>
    /// Defaults keep every property non-null, so an unset query has no search, filter or
    /// parameters.
    /// </summary>
    public string Arama { get; init; } = "";
    public string FiltreSql { get; init; } = "";   // "" = tüm satırlar
    public IReadOnlyList<(string Adi, object Deger)> Parametreler { get; init; } = Array.Empty<(string, object)>();
    public string SiralamaSql { get; init; } = "";
    public int Limit { get; init; } = 5000;
}
