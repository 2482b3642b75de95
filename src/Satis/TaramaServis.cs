using System.Drawing.Imaging;
using Tarayici;

namespace ElmeMex.Masaustu.Satis;

/// <summary>Tarayıcıdan tek sayfa alır ve geçici bir resim dosyasına yazar (BelgeDialog "Tarayıcıdan Ekle").</summary>
public static class TaramaServis
{
    /// <summary>
    /// Taranan sayfanın geçici dosya yolu (PNG); tarama iptal edildiyse null. Dosyayı çağıran siler.
    /// </summary>
    public static string? Tara()
    {
        if (!TarayiciCihaz.Hazir) throw new InvalidOperationException("Bağlı bir tarayıcı bulunamadı.");
        using var resim = TarayiciCihaz.SayfaTara();
        if (resim == null) return null;
        string yol = Path.Combine(Path.GetTempPath(), "Tarama_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N")[..6] + ".png");
        resim.Save(yol, ImageFormat.Png);
        return yol;
    }
}
