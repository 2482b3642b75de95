using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Models;

/// <summary>Restoran POS sipariş ekranında sepet / ürün seti ayırıcısının yerel ayarı.</summary>
public static class UrunSeti
{
    /// <summary>Ayırıcı oranının (sepet genişliği / toplam genişlik) yerel ayar anahtarı.</summary>
    public const string OranAnahtari = "restoran_split_oran";

    /// <summary>Kullanıcının bıraktığı ayırıcı konumunu genişliğe oran olarak (0,30–0,80) kaydeder.</summary>
    public static void OranYatayTanimi(int splitterDistance, int width)
    {
        if (width <= 0) return;
        Ayarlar.Yaz(OranAnahtari, Math.Clamp((double)splitterDistance / width, 0.30, 0.80));
    }

    /// <summary>Kayıtlı oran (yoksa 0,55), 0,30–0,80 aralığında.</summary>
    public static double Oran => Math.Clamp(Ayarlar.Cift(OranAnahtari, 0.55), 0.30, 0.80);
}
