/*
 * Shared helpers for the technical service report screens: a ten-colour palette picked by index
 * with a fallback for status colour codes, the first day of the current month, and a completion
 * time formatted as Turkish "N1 gün" text.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.TeknikServis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Teknik Servis raporlarının ortak görsel bileşenleri.</summary>
internal static class ServisRaporUi
{
    /// <summary>Otomatik renk paleti.</summary>
    private static readonly Color[] Palet =
    {
        Color.FromArgb(14, 165, 233), Color.FromArgb(16, 185, 129), Color.FromArgb(245, 158, 11),
        Color.FromArgb(139, 92, 246), Color.FromArgb(239, 68, 68), Color.FromArgb(20, 184, 166),
        Color.FromArgb(236, 72, 153), Color.FromArgb(99, 102, 241), Color.FromArgb(132, 204, 22),
        Color.FromArgb(100, 116, 139),
    };

    /// <summary>
    /// Midnight on day 1 of today's month; any date in March gives March 1, 00:00.
    /// </summary>
    public static DateTime AyBasi => new(DateTime.Today.Year, DateTime.Today.Month, 1);

    /// <summary>
    /// The index wraps around the ten colours, so i = 12 picks the third colour.
    /// </summary>
    public static Color PaletRenk(int i) => Palet[i % Palet.Length];

    /// <summary>Renk kodu → Color; çözülemezse palet rengi.</summary>
    public static Color DurumRenk(string renkKodu, int i) => TeknikServisServis.RenkCoz(renkKodu) ?? PaletRenk(i);

    /// <summary>Tamamlanma süresi ("N1 gün"; yoksa —).</summary>
    public static string Gun(decimal? d) => d.HasValue ? d.Value.ToString("N1", CultureInfo.GetCultureInfo("tr-TR")) + " gün" : "—";
}
