namespace ElmeMex.Masaustu.Common;

/// <summary>
/// Tartılı ürün barkodunun çözümü: stok barkodu ve miktar.
/// </summary>
public readonly record struct TartiliSonuc(string StokBarkod, decimal Miktar);

public static class Barkod
{
    public static readonly string[] VarsayilanOnekler = ["27", "28", "29"];

    public const int VarsayilanBolen = 1000;

    /// <summary>
    /// True only for exactly 13 digits whose first two match a prefix; prefixes are trimmed before
    /// comparing, and null uses 27, 28, 29.
    /// </summary>
    public static bool TartiliMi(string barkod, IEnumerable<string>? onekler = null)
    {
        if (string.IsNullOrEmpty(barkod) || barkod.Length != 13) return false;
        if (!barkod.All(char.IsDigit)) return false;
        var onek = barkod[..2];
        return (onekler ?? VarsayilanOnekler).Any(o => o.Trim() == onek);
    }

    /// <summary>
    /// İlk 7 hane stok barkodu; sonraki 5 hane miktar olup bolen'e bölünür.
    /// Örnek: "2701002003255" bolen=1000 -> ("2701002", 0.325).
    /// </summary>
    public static TartiliSonuc? Coz(string barkod, int bolen = VarsayilanBolen, IEnumerable<string>? onekler = null)
    {
        if (!TartiliMi(barkod, onekler)) return null;
        // A zero or negative divisor falls back to 1000 instead of dividing by zero.
        if (bolen <= 0) bolen = VarsayilanBolen;
        var stokBarkod = barkod[..7];
        // The quantity is digits 8-12 and the last digit is ignored. char.IsDigit also accepts
        // non-ASCII digits, which this parse rejects.
        if (!int.TryParse(barkod[7..12], System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var mikHam)) return null;
        return new TartiliSonuc(stokBarkod, (decimal)mikHam / bolen);
    }

    /// <summary>
    /// Stok kaydına yazılacak barkod: tartılı barkodda ilk 7 hane,
    /// diğerlerinde okutulan değerin kendisi.
    /// </summary>
    public static string StokKayitBarkodu(string okutulan, IEnumerable<string>? onekler = null)
    {
        if (string.IsNullOrEmpty(okutulan)) return "";
        if (!TartiliMi(okutulan, onekler)) return okutulan;
        return okutulan[..7];
    }
}
