/*
 * Keeps one shared, static GarsonTanim in AktifGarson and lists the order states.
 */
namespace ElmeMex.Masaustu.Satis
{
    public static class RestoranOturum
    {
        public static GarsonTanim AktifGarson;
    }

    public enum SiparisDurum
    {
        Yeni,
        Onayli,
        Hazirlaniyor,
        FaturaKesildi
    }
}
