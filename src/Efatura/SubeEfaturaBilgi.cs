/*
 * Holds one branch's identity, contact and service-connection settings as public fields with no
 * logic; callers read and write them directly.
 */
namespace ElmeMex.Masaustu.Efatura;

public sealed class SubeEfaturaBilgi
{
    public int SubeId;
    /// <summary>
    /// Every string field starts empty rather than null, so reading one needs no null check unless
    /// a caller assigns null.
    /// </summary>
    public string SubeVdNo = "";
    public string SubeVd = "";
    public string YazUnvani = "";
    public string Adres1 = "";
    public string SubeIl = "";
    public string SubeIlce = "";
    public string SubeTel = "";
    public string SubeFax = "";
    public string Email = "";
    public string Web = "";

    public string EfaturaPkAdresi = "";

    public string EfaturaGondericiEtiketi = "";

    public string EfaturaAutWsdl = "";

    public string EfaturaWsdl = "";

    public string EfaturaKullanici = "";

    public string EfaturaParola = "";

    public string EfaturaPrefiks = "";

    public string EarsivWsdl = "";

    public string EarsivKullanici = "";

    public string EarsivParola = "";

    public string EarsivPrefiks = "";
}
