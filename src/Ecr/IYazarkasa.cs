/*
 * Contract each cash register driver implements: a name, an enabled flag, a connection test
 * returning success and a message, and cash, card and split sales taking items, total discount,
 * expected total and cashier.
 */
using ElmeMex.Masaustu.Auth;

namespace ElmeMex.Masaustu.Ecr;

/// <summary>
/// Yazarkasa sürücü sözleşmesi.
/// </summary>
public interface IYazarkasa
{
    string Ad { get; }
    bool Aktif { get; }
    (bool ok, string mesaj) BaglantiTest();
    EcrSatisSonuc NakitSat(IReadOnlyList<EcrSatisKalem> kalemler, long toplamIndirimKurus, long beklenenKurus, string kasiyer);
    EcrSatisSonuc KartSat(IReadOnlyList<EcrSatisKalem> kalemler, long toplamIndirimKurus, long beklenenKurus, string kasiyer);
    EcrSatisSonuc ParcaliSat(IReadOnlyList<EcrSatisKalem> kalemler, long toplamIndirimKurus, long beklenenKurus,
                             IReadOnlyList<(EcrOdemeTipi tip, long kurus)> odemeler, string kasiyer);
}
