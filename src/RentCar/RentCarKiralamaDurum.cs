/*
 * Lists the states of a rental, with fixed values zero to four.
 */
namespace ElmeMex.Masaustu.RentCar
{
    public enum RentCarKiralamaDurum
    {
        Rezerve = 0,
        Aktif = 1,
        Tamamlandi = 2,
        Iptal = 3,
        Blokaj = 4
    }
}
