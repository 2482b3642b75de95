/*
 * Holds one relative of a personnel record, linked by PersonelId, with emergency and disability
 * flags.
 */
using Microsoft.Data.SqlClient;

namespace ElmeMex.Masaustu.IK;

public sealed class IkYakin
{
    public int Id, PersonelId;
    public DateTime? DogumTarihi;
    public bool AcilDurum, Calisiyor, Engelli;
    public string Yakinlik = "", AdSoyad = "", Tckn = "", Tel = "", Aciklama = "";
}
