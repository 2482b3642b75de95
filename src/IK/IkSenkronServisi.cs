using System.Collections.Generic;

namespace ElmeMex.Masaustu.IK;

/// <summary>
/// Bir tablo senkron tanımı — hangi tablo, hangi kolonlar eşlenir.
/// </summary>
/// <param name="Ad">Sistemdeki gerçek tablo adı</param>
/// <param name="Baslik">Ekranda gösterilecek ad</param>
/// <param name="Merkez">SQL adı||C# tipi — merkez sunucu sütunları</param>
/// <param name="Firma">SQL adı||C# tipi — firma sunucu sütunları</param>
/// <param name="IdKolon">Otomatik üretilen birincil anahtar sütunu</param>
/// <param name="Anahtar">Kesin eşleşme için iş anahtarı sütun adları</param>
/// <param name="Veri">Güncellenecek/eklenecek veri sütun adları</param>
/// <param name="FirmaFiltre">Firmadaki kayıtları filtrelemek için WHERE ifadesi (opsiyonel)</param>
/// <param name="Sabit">Yazma sırasında sabit olarak eklenecek değerler: (Sütun, Değer)</param>
public sealed record IkSenkronTanim(
    string Ad,
    string Baslik,
    string Merkez,
    string Firma,
    string IdKolon,
    string[] Anahtar,
    string[] Veri,
    string? FirmaFiltre = null,
    (string Sütun, object Değer)[]? Sabit = null);

/// <summary>
/// Senkronizasyon sonucu — kaç kayıt eklendi, güncellendi, atlandı.
/// </summary>
public sealed record IkSenkronSonuc(
    int Eklenen,
    int Guncellenen,
    int Atlanan,
    List<string> Hatalar)
{
    /// <summary>
    /// When there are errors and nothing was added or updated, the summary is only the error lines,
    /// joined by newlines. Otherwise the counts come first, with the preserved-locally count shown
    /// only when above zero. Any errors follow after a blank line. For example, 3 added, 0 updated,
    /// 2 kept and one error gives the count sentence, an empty line, then that error.
    /// </summary>
    public string Ozet => Hatalar.Count > 0 && (Eklenen + Guncellenen) == 0
        ? string.Join("\n", Hatalar)
        : $"Merkezden {Eklenen} yeni kayıt eklendi, {Guncellenen} kayıt güncellendi" +
          (Atlanan > 0 ? $", firmada değiştirilmiş {Atlanan} kayıt korundu" : "") + "." +
          (Hatalar.Count > 0 ? "\n\n" + string.Join("\n", Hatalar) : "");
}
