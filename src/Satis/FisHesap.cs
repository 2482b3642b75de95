namespace ElmeMex.Masaustu.Satis;

/// <summary>
/// Cari/kasa fişlerinde hesap seçiminde kullanılan hesap kaydı.
/// </summary>
public sealed record FisHesap(int HesapId, string Kodu, string Ad, string Doviz = "TL")
{
    /// <summary>
    /// Shows the name, or the code when the name is empty.
    /// </summary>
    public override string ToString() => Ad.Length > 0 ? Ad : Kodu;
}
