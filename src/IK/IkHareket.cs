using Microsoft.Data.SqlClient;

namespace ElmeMex.Masaustu.IK;

/// <summary>İK'nin ham VERİ kayıtları — Nova'nın diğer ekranları (Dışa Aktar/ Depolar) da kullanan sözleşmeler.</summary>
public sealed class IkHareket
{
    public int Id, PersonelId, Tip, UcretTipi, UcretBrutNet;
    /// <summary>
    /// Ucret is nullable, so a movement that changes no pay can carry no amount instead of zero.
    /// </summary>
    public DateTime Tarih; public decimal? Ucret;
    public string EskiDeger = "", YeniDeger = "", Aciklama = "", Kullanici = "";
    /// <summary>
    /// The type name is looked up on every read, so it always matches the current Tip.
    /// </summary>
    public string TipAdi => IkSabit.HareketTipAdi(Tip);
}
