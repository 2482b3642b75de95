// Stand-in for a document scanner (a device; none is attached here, and Windows' WIA is not
// available under Mono). Written from what TaramaServis needs: scan one page and get its image.
// It "scans" by drawing a page that says plainly it is a stand-in scan, with the time it was made.

using System.Drawing;

namespace Tarayici;

public static class TarayiciCihaz
{
    /// <summary>The stand-in always reports one scanner.</summary>
    public static bool Hazir => true;

    /// <summary>Scans one page (A4 at 100 dpi); null would mean the user cancelled at the device.</summary>
    public static Bitmap? SayfaTara()
    {
        var bmp = new Bitmap(827, 1169);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        using var kalem = new Pen(Color.FromArgb(148, 163, 184), 2f);
        g.DrawRectangle(kalem, 40, 40, bmp.Width - 80, bmp.Height - 80);
        using var baslik = new Font(FontFamily.GenericSansSerif, 22f, FontStyle.Bold);
        using var metin = new Font(FontFamily.GenericSansSerif, 12f);
        g.DrawString("TARAYICI STAND-IN", baslik, Brushes.Black, 80, 90);
        g.DrawString("Bu sayfa gerçek bir tarayıcıdan gelmedi:\nbir tarayıcı yerine duran yazılımın ürettiği örnek sayfadır.",
            metin, Brushes.DimGray, 80, 150);
        g.DrawString("Taranma zamanı: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"), metin, Brushes.Black, 80, 230);
        for (int i = 0; i < 18; i++)
            g.FillRectangle(Brushes.Gainsboro, 80, 300 + i * 40, 560 + (i * 37 % 110), 12);
        return bmp;
    }
}
