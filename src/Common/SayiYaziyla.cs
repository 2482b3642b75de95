/*
 * Spells numbers out in Turkish words. TamSayi splits a value into three-digit groups from the
 * lowest up, spells each with UcBasamak and appends the group name. Tutar rounds an amount to two
 * decimals and spells lira and kuruş separately.
 */
namespace ElmeMex.Masaustu.Common;

/// <summary>
/// Sayıları ve tutarları Türkçe yazıya çevirir; 3 hanelik gruplar (Bin/Milyon/Milyar...),
/// kuruş ayrıca yazılır.
/// </summary>
public static class SayiYaziyla
{
    private static readonly string[] Birler = { "", "Bir", "İki", "Üç", "Dört", "Beş", "Altı", "Yedi", "Sekiz", "Dokuz" };
    private static readonly string[] Onlar = { "", "On", "Yirmi", "Otuz", "Kırk", "Elli", "Altmış", "Yetmiş", "Seksen", "Doksan" };
    private static readonly string[] Gruplar = { "", "Bin", "Milyon", "Milyar", "Trilyon" };

    /// <summary>
    /// Returns words each followed by a space, or an empty string for 0, so callers trim the
    /// result; for example, 215 gives "İki Yüz On Beş ".
    /// </summary>
    static string UcBasamak(int n)
    {
        var s = "";
        var yuz = n / 100;
        var t = n % 100;
        var on = t / 10;
        var bir = t % 10;

        // 100 "Bir Yüz" değil "Yüz" yazılır
        if (yuz > 0)
            s += (yuz == 1 ? "" : Birler[yuz] + " ") + "Yüz ";
        if (on > 0) s += Onlar[on] + " ";
        if (bir > 0) s += Birler[bir] + " ";
        return s;
    }

    public static string TamSayi(long n)
    {
        // The sign is discarded, so a negative number is spelled as its absolute value.
        if (n < 0) n = -n;
        if (n == 0) return "Sıfır";

        var soz = new List<string>();
        var mample = 0;
        while (n > 0)
        {
            var u = (int)(n % 1000);
            if (u > 0)
            {
                // 1000 "Bir Bin" değil "Bin" yazılır
                var par = UcBasamak(u).Trim();
                // Only the thousands group drops "Bir", so 1000 becomes "Bin", while 1000000 stays
                // "Bir Milyon".
                if (mample == 1 && u == 1) par = "";
                var p = (par.Length > 0 ? par + " " : "") + Gruplar[mample];
                soz.Insert(0, p.Trim());
            }
            n /= 1000;
            mample++;
        }
        return string.Join(" ", soz);
    }

    public static string Tutar(decimal tutar, string paraBirimi = "Türk Lirası")
    {
        tutar = Math.Abs(Math.Round(tutar, 2, MidpointRounding.AwayFromZero));
        var lira = (long)tutar;
        // For example, 12.345 rounds to 12.35, giving lira 12 and kuruş 35; when kuruş is zero,
        // that part is left out.
        var kurus = (int)Math.Round((tutar - lira) * 100, MidpointRounding.AwayFromZero);
        var s = TamSayi(lira) + " " + paraBirimi;
        if (kurus > 0) s += " " + TamSayi(kurus) + " Kuruş";
        return s;
    }
}
