/*
 * Holds one item issued to a personnel record, plus its return details and display names.
 */
using Microsoft.Data.SqlClient;

namespace ElmeMex.Masaustu.IK;

public sealed class IkZimmet
{
    public int Id, PersonelId;
    public decimal Adet = 1, Deger;
    public DateTime? VerilisTarihi, IadeTarihi;
    public bool PersonelAyrildi;                // personeli ayrılırken bağlı zimmetler de işaretlenir
    /// <summary>
    /// The item counts as still issued until a return date is set.
    /// </summary>
    public bool Teslimde => IadeTarihi is null;
    public string ZimmetTuru = "", Aciklama = "", SeriNo = "", IadeAciklama = "", PersonelAdi = "", SicilNo = "", DepartmanAdi = "";
}
