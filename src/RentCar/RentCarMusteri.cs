/*
 * Plain data holder for a rental customer's identity, contact and licence details and linked
 * account id; text fields default to empty strings.
 */
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.RentCar;

public sealed class RentCarMusteri
{
    public int Id;
    public string AdSoyad = "", TcKimlikNo = "", PasaportNo = "", Uyruk = "", Telefon = "", Email = "", Adres = "";
    public string EhliyetNo = "", EhliyetSinifi = "";
    public DateTime? DogumTarihi, EhliyetTarihi;
    public string Notlar = "";
    public int CariId;
}
