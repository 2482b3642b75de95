/*
 * Holds a fixed table pairing numeric module ids with display names, exposed as a static readonly
 * array of tuples.
 */
namespace ElmeMex.Masaustu.Satis;

// Ana ERP uygulamasındaki menüdeki modüllerin birebir isim haritası.
public static class AnaModulKatalogu
{
    /// <summary>
    /// Ids are neither sequential nor sorted, so lookups must match on Id, not index.
    /// </summary>
    public static readonly (int Id, string Ad)[] Moduller =
    [
        (277, "Satış"), (14, "Restoran POS"), (383, "Halı Saha"),
        (1, "Muhasebe"), (384, "İnşaat Proje"), (347, "Tur Bilet"),
        (15, "Rent a Car"), (294, "Üretim"), (240, "Teknik Servis"),
        (266, "Emlak İnşaat"), (250, "Spa"), (6, "Stok"),
        (482, "İnsan Kaynakları")
    ];
}
