using System.Drawing;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Bir tema paletinin tüm yüzey renkleri.
/// Her renk alanı bilinçli bir YÜZEYE karşılık gelir (Arkaplan=boşluk, Panel=kutu, Marka=dekoratif,
/// MarkaKoyu=belirgin etiket, Vurgu/VurguKoyu aksan butonlar, Metin/MetinSoluk asıl/ikincil yazı,
/// Cizgi=çerçeve, KutuZemin=bastırılmış yüzey, GriButon/GriButonMetin=nötr buton çifti,
/// Zebra=altlığı olan bölüm şeridi).
/// </summary>
public sealed record TemaPaleti(
    string Kod,            // dosya/ayar anahtarı: "koyu", "gece-yarisi"
    string Ad,             // menüde görünen ad
    string Aciklama,       // kısa his: "Sakin lacivert, sıcak acent"
    Color Arkaplan, Color Panel,              // ana boşluk + içerik kutuları
    Color Marka, Color MarkaKoyu,             // açık marka tonu + koyu pekiştirme (SoftMenu/ikon)
    Color Vurgu, Color VurguKoyu,             // tıklanabilir ana aksan + koyu pekiştirme
    Color Metin, Color MetinSoluk,            // ana yazı + ikincil silik yazı
    Color Cizgi,                              // ince çerçeve çizgisi (ve sert oluk gölgesi için temel)
    Color KutuZemin,                          // bastırılmış yüzey (grid/çerçeve/önizleme tabanı)
    Color GriButon, Color GriButonMetin,      // nötr buton çifti (kapama + koyutma butonları)
    Color Zebra);                             // bölüm dolgusu / koyu şerit arkaplanı
