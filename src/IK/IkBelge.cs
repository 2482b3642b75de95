/*
 * Holds one personnel document record with joined display names and the days left until its
 * validity date.
 */
using Microsoft.Data.SqlClient;

namespace ElmeMex.Masaustu.IK;

public sealed class IkBelge
{
    public int Id, PersonelId, DosyaSayisi;
    public DateTime? VerilisTarihi, GecerlilikTarihi;
    public bool Ozel;                                                  // Belgeler sekmesinde GİZLİ
    public string BelgeTuru = "", BelgeNo = "", Aciklama = "", PersonelAdi = "", SicilNo = "",
                  DepoAdi = "";
    /// <summary>
    /// Uses the date-only difference, so yesterday gives -1, and a missing validity date gives
    /// null.
    /// </summary>
    public int? KalanGun => GecerlilikTarihi is { } d ? (int)(d.Date - DateTime.Today).TotalDays : (int?)null;
}
