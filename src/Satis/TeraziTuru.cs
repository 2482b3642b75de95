/*
 * Lists two TeraziTuru kinds, Cas as 0 and CasCl3000 as 1.
 */
namespace ElmeMex.Masaustu.Satis
{
    public enum TeraziTuru
    {
        Cas,
        CasCl3000
    }
}
